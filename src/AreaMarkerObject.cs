/*
 * Marker prefab whose placement data is an AreaMarkerData and whose collision size comes from its
 * child meshes; the material it holds is destroyed with it.
 */
using System;
using UnityEngine;

public class AreaMarkerObject : PlaceableObject
{
	public GeneratedPropInfo m_generatedInfo;

	[NonSerialized]
	public Material m_mainMaterial;

	private void OnDestroy()
	{
		if ((UnityEngine.Object)this.m_mainMaterial != (UnityEngine.Object)null)
		{
			UnityEngine.Object.Destroy(this.m_mainMaterial);
			this.m_mainMaterial = null;
		}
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
		return new AreaMarkerData
		{
			m_prefabObject = this
		};
	}

	public void CalculateCollisionArea()
	{
		MeshFilter[] componentsInChildren = base.GetComponentsInChildren<MeshFilter>();
		float num = 0f;
		float num2 = 0f;
		for (int i = 0; i < componentsInChildren.Length; i++)
		{
			Vector3[] vertices = componentsInChildren[i].sharedMesh.vertices;
			for (int j = 0; j < vertices.Length; j++)
			{
				// Vertices within 0.1 of y = 0 set the radius as the farthest horizontal distance
				// from the mesh origin, all others set the height as the greatest y, and both are
				// stored times 1024, so a flat vertex at (3,0,4) gives radius 5120; positions are
				// taken in each mesh's own space.
				if (vertices[j].y > -0.1f && vertices[j].y < 0.1f)
				{
					num = Mathf.Max(num, vertices[j].x * vertices[j].x + vertices[j].z * vertices[j].z);
				}
				else
				{
					num2 = Mathf.Max(num2, vertices[j].y);
				}
			}
		}
		this.m_generatedInfo.m_radius = (int)(Mathf.Sqrt(num) * 1024f);
		this.m_generatedInfo.m_height = (int)(num2 * 1024f);
	}
}
