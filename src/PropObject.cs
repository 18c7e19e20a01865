/*
 * Prop prefab that creates PropData placement records, destroys its runtime material along with
 * itself, and derives a collision radius and height from its child meshes.
 */
using UnityEngine;

public class PropObject : PlaceableObject {

	public GeneratedPropInfo m_generatedInfo;

	[System.NonSerialized] public Material m_mainMaterial;
	[System.NonSerialized] public Light[] m_lights;

	public PropObject() {
		// Props default to optional, while the base class leaves this false.
		m_optional = true;
	}

	private void OnDestroy()
	{
		if (m_mainMaterial != null)
		{
			Destroy(m_mainMaterial);
			m_mainMaterial = null;
		}
		m_lights = null;
	}

	public override void FinalizeMesh()
	{
		base.FinalizeMesh();
	}

	public override void UnFinalizeMesh()
	{
		base.UnFinalizeMesh();
	}

	public override PlacementData CreatePlacementData()
	{
		var data = new PropData();
		data.m_prefabObject = this;
		return data;
	}

	public void CalculateCollisionArea()
	{
		var meshes = GetComponentsInChildren<MeshFilter>();
		float radiusSq = 0.0f;
		float height = 0.0f;
		for (int i = 0; i < meshes.Length; i++)
		{
			var verts = meshes[i].sharedMesh.vertices;
			for (int j = 0; j < verts.Length; j++)
			{
				// Vertices within 0.1 of y = 0 set the footprint radius in the XZ plane; all other
				// vertices set the height as the largest y. Both are stored multiplied by
				// FixedMath.ONE.
				if (verts[j].y > -0.1f && verts[j].y < 0.1f)
				{
					radiusSq = Mathf.Max(radiusSq, verts[j].x * verts[j].x + verts[j].z * verts[j].z);
				}
				else
				{
					height = Mathf.Max(height, verts[j].y);
				}
			}
		}
		m_generatedInfo.m_radius = (int)(Mathf.Sqrt(radiusSq) * FixedMath.ONE);
		m_generatedInfo.m_height = (int)(height * FixedMath.ONE);
	}

}
