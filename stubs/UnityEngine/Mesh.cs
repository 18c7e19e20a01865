// Stand-in for the engine's Mesh: vertex arrays and triangles, kept (the accessors copy, as the
// engine's do), with bounds and normals computed for real.
using System;

namespace UnityEngine
{
	public sealed class Mesh : Object
	{
		private Vector3[] m_vertices = new Vector3[0];
		private Vector3[] m_normals = new Vector3[0];
		private Vector4[] m_tangents = new Vector4[0];
		private Vector2[] m_uv = new Vector2[0];
		private Vector2[] m_uv1 = new Vector2[0];
		private Color[] m_colors = new Color[0];
		private int[] m_triangles = new int[0];
		private Bounds m_bounds;

		public Mesh()
		{
		}

		private static T[] Copy<T>(T[] a)
		{
			return a == null ? new T[0] : (T[])a.Clone();
		}

		public Vector3[] vertices
		{
			get { return Copy(m_vertices); }
			// Existing triangles are not checked against the new vertex count here; the engine
			// reports an error when the array is too small.
			set
			{
				m_vertices = Copy(value);
				RecalculateBounds();
			}
		}

		public Vector3[] normals { get { return Copy(m_normals); } set { m_normals = Copy(value); } }
		public Vector4[] tangents { get { return Copy(m_tangents); } set { m_tangents = Copy(value); } }
		public Vector2[] uv { get { return Copy(m_uv); } set { m_uv = Copy(value); } }
		public Vector2[] uv1 { get { return Copy(m_uv1); } set { m_uv1 = Copy(value); } }
		public Color[] colors { get { return Copy(m_colors); } set { m_colors = Copy(value); } }

		public int[] triangles
		{
			get { return Copy(m_triangles); }
			set
			{
				foreach (int i in value)
				{
					if (i < 0 || i >= m_vertices.Length)
						throw new ArgumentException("Mesh.triangles: some indices are referencing out of bounds vertices.");
				}
				m_triangles = Copy(value);
			}
		}

		public int vertexCount
		{
			get { return m_vertices.Length; }
		}

		public Bounds bounds
		{
			get { return m_bounds; }
			set { m_bounds = value; }
		}

		public void Clear()
		{
			m_vertices = new Vector3[0];
			m_normals = new Vector3[0];
			m_tangents = new Vector4[0];
			m_uv = new Vector2[0];
			m_uv1 = new Vector2[0];
			m_colors = new Color[0];
			m_triangles = new int[0];
			m_bounds = new Bounds();
		}

		public void RecalculateBounds()
		{
			if (m_vertices.Length == 0)
			{
				m_bounds = new Bounds();
				return;
			}
			Bounds b = new Bounds(m_vertices[0], Vector3.zero);
			foreach (Vector3 v in m_vertices)
				b.Encapsulate(v);
			m_bounds = b;
		}

		/// <summary>Area-weighted face normals summed at each vertex.</summary>
		public void RecalculateNormals()
		{
			Vector3[] normals = new Vector3[m_vertices.Length];
			for (int i = 0; i + 2 < m_triangles.Length; i += 3)
			{
				int a = m_triangles[i], b = m_triangles[i + 1], c = m_triangles[i + 2];
				Vector3 n = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
				normals[a] += n;
				normals[b] += n;
				normals[c] += n;
			}
			for (int i = 0; i < normals.Length; i++)
				normals[i] = normals[i].normalized;
			m_normals = normals;
		}
	}
}
