// Stand-in for the engine's RaycastHit: what Physics.Raycast found.
namespace UnityEngine
{
	public struct RaycastHit
	{
		internal Vector3 m_point;
		internal float m_distance;
		internal Collider m_collider;

		public Vector3 point { get { return m_point; } }
		public float distance { get { return m_distance; } }
		public Collider collider { get { return m_collider; } }
	}
}
