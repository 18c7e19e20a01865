// Stand-in for the engine's MeshCollider: the triangles of a mesh in the object's local space.
namespace UnityEngine
{
	public class MeshCollider : Collider
	{
		private Mesh m_sharedMesh;

		public Mesh sharedMesh
		{
			get { return m_sharedMesh; }
			set { m_sharedMesh = value; }
		}

		public override Bounds bounds
		{
			get
			{
				if (m_sharedMesh == null)
					return base.bounds;
				return m_sharedMesh.bounds.Transformed(transform.localToWorldMatrix);
			}
		}

		internal override bool RaycastShape(Ray ray, out RaycastHit hit, float maxDistance)
		{
			if (m_sharedMesh == null)
			{
				hit = new RaycastHit();
				return false;
			}
			return RaycastLocal(ray, maxDistance, TestMesh, out hit);
		}

		/// <summary>
		/// Back faces are hit too, unlike the engine, whose raycasts skip them unless
		/// Physics.queriesHitBackfaces is set.
		/// </summary>
		private bool TestMesh(Vector3 origin, Vector3 direction, out float t)
		{
			Vector3[] v = m_sharedMesh.vertices;
			int[] tris = m_sharedMesh.triangles;
			t = float.MaxValue;
			bool found = false;
			for (int i = 0; i + 2 < tris.Length; i += 3)
			{
				float ti;
				if (RayTriangle(origin, direction, v[tris[i]], v[tris[i + 1]], v[tris[i + 2]], out ti) && ti < t)
				{
					t = ti;
					found = true;
				}
			}
			return found;
		}

		/// <summary>Moeller-Trumbore, both faces.</summary>
		internal static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
		{
			t = 0f;
			Vector3 e1 = b - a, e2 = c - a;
			Vector3 p = Vector3.Cross(d, e2);
			float det = Vector3.Dot(e1, p);
			if (det > -1e-9f && det < 1e-9f)
				return false;
			float inv = 1f / det;
			Vector3 s = o - a;
			float u = Vector3.Dot(s, p) * inv;
			if (u < 0f || u > 1f)
				return false;
			Vector3 q = Vector3.Cross(s, e1);
			float w = Vector3.Dot(d, q) * inv;
			if (w < 0f || u + w > 1f)
				return false;
			t = Vector3.Dot(e2, q) * inv;
			return t >= 0f;
		}
	}
}
