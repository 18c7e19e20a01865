// Stand-in for the engine's Plane: a normal and a distance from the origin (dot(n, p) + d = 0).
namespace UnityEngine
{
	public struct Plane
	{
		private Vector3 m_normal;
		private float m_distance;

		public Plane(Vector3 inNormal, Vector3 inPoint)
		{
			m_normal = inNormal.normalized;
			m_distance = -Vector3.Dot(m_normal, inPoint);
		}

		public Plane(Vector3 inNormal, float d)
		{
			m_normal = inNormal.normalized;
			m_distance = d;
		}

		public Plane(Vector3 a, Vector3 b, Vector3 c)
		{
			m_normal = Vector3.Normalize(Vector3.Cross(b - a, c - a));
			m_distance = -Vector3.Dot(m_normal, a);
		}

		public Vector3 normal { get { return m_normal; } set { m_normal = value; } }
		public float distance { get { return m_distance; } set { m_distance = value; } }

		public float GetDistanceToPoint(Vector3 inPt)
		{
			return Vector3.Dot(m_normal, inPt) + m_distance;
		}

		public bool GetSide(Vector3 inPt)
		{
			return GetDistanceToPoint(inPt) > 0f;
		}

		public bool Raycast(Ray ray, out float enter)
		{
			float vdot = Vector3.Dot(ray.direction, m_normal);
			float ndot = -Vector3.Dot(ray.origin, m_normal) - m_distance;
			if (Mathf.Approximately(vdot, 0f))
			{
				enter = 0f;
				return false;
			}
			enter = ndot / vdot;
			return enter > 0f;
		}
	}
}
