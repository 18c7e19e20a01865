using UnityEngine;

/// <summary>
/// A polyline through points (local units, the graph's pixels), drawn one unit thick in color.
/// </summary>
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class LineWidget : MonoBehaviour
{
	private Vector2[] m_points;
	private Color m_color = Color.white;
	private bool m_changed;
	private Mesh m_mesh;

	public Vector2[] points {
		get { return m_points; }
		set { m_points = value; m_changed = true; }
	}

	public Color color {
		get { return m_color; }
		set { m_color = value; m_changed = true; }
	}

	/// <summary>
	/// Rebuilds only after points or color is assigned. Changing the array's elements in place does
	/// not set m_changed, so assign the array again.
	/// </summary>
	void LateUpdate()
	{
		if (!m_changed)
			return;
		m_changed = false;
		// Null or fewer than two points gives zero segments and an empty mesh. Five points give
		// four quads: 16 vertices and 24 triangle indices.
		int count = m_points != null && m_points.Length > 1 ? m_points.Length - 1 : 0;
		Vector3[] vertices = new Vector3[count * 4];
		Color[] vertexColors = new Color[count * 4];
		int[] triangles = new int[count * 6];
		for (int i = 0; i < count; i++) {
			Vector2 a = m_points[i];
			Vector2 b = m_points[i + 1];
			Vector2 d = b - a;
			// Half a unit to each side of the segment.
			Vector2 n = d.sqrMagnitude > 0.0f ? new Vector2(-d.y, d.x).normalized * 0.5f : new Vector2(0.0f, 0.5f);
			vertices[i * 4] = a - n;
			vertices[i * 4 + 1] = a + n;
			vertices[i * 4 + 2] = b + n;
			vertices[i * 4 + 3] = b - n;
			for (int v = 0; v < 4; v++)
				vertexColors[i * 4 + v] = m_color;
			SpriteArray.Quad(triangles, i);
		}
		SpriteArray.Apply(ref m_mesh, GetComponent<MeshFilter>(), vertices, vertexColors, triangles);
	}

	void OnDestroy()
	{
		// Destroying the GameObject does not free a Mesh, so the one kept in m_mesh is destroyed
		// here.
		if (m_mesh != null)
			Destroy(m_mesh);
	}
}
