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

		public float GetDistanceToPoint(Vector3 inPt)
		{
			return Vector3.Dot(m_normal, inPt) + m_distance;
		}

		public bool GetSide(Vector3 inPt)
		{
			return GetDistanceToPoint(inPt) > 0f;
		}
	}
}
