using UnityEngine;

/// <summary>
/// A column of stacked quads, one per entry, drawn bottom to top over the unit square of the
/// transform (GraphPanel scales it to the column): entry i is |heights[i]| of the height in
/// colors[i].
/// </summary>
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class SpriteArray : MonoBehaviour
{
	private float[] m_heights;
	private Color[] m_colors;
	private bool m_changed;
	private Mesh m_mesh;

	public float[] heights {
		get { return m_heights; }
		set { m_heights = value; m_changed = true; }
	}

	public Color[] colors {
		get { return m_colors; }
		set { m_colors = value; m_changed = true; }
	}

	void LateUpdate()
	{
		if (!m_changed)
			return;
		m_changed = false;
		int count = m_heights != null ? m_heights.Length : 0;
		Vector3[] vertices = new Vector3[count * 4];
		Color[] vertexColors = new Color[count * 4];
		int[] triangles = new int[count * 6];
		float y = -0.5f;
		for (int i = 0; i < count; i++) {
			float top = y + Mathf.Abs(m_heights[i]);
			vertices[i * 4] = new Vector3(-0.5f, y, 0.0f);
			vertices[i * 4 + 1] = new Vector3(-0.5f, top, 0.0f);
			vertices[i * 4 + 2] = new Vector3(0.5f, top, 0.0f);
			vertices[i * 4 + 3] = new Vector3(0.5f, y, 0.0f);
			Color c = m_colors != null && i < m_colors.Length ? m_colors[i] : Color.white;
			for (int v = 0; v < 4; v++)
				vertexColors[i * 4 + v] = c;
			Quad(triangles, i);
			y = top;
		}
		Apply(ref m_mesh, GetComponent<MeshFilter>(), vertices, vertexColors, triangles);
	}

	/// <summary>Two triangles over vertices 4i..4i+3, listed around the quad.</summary>
	internal static void Quad(int[] triangles, int i)
	{
		triangles[i * 6] = i * 4;
		triangles[i * 6 + 1] = i * 4 + 1;
		triangles[i * 6 + 2] = i * 4 + 2;
		triangles[i * 6 + 3] = i * 4;
		triangles[i * 6 + 4] = i * 4 + 2;
		triangles[i * 6 + 5] = i * 4 + 3;
	}

	internal static void Apply(ref Mesh mesh, MeshFilter filter, Vector3[] vertices, Color[] colors, int[] triangles)
	{
		if (mesh == null) {
			mesh = new Mesh();
			filter.mesh = mesh;
		}
		mesh.Clear();
		mesh.vertices = vertices;
		mesh.colors = colors;
		mesh.triangles = triangles;
		mesh.RecalculateBounds();
	}

	void OnDestroy()
	{
		if (m_mesh != null)
			Destroy(m_mesh);
	}
}
