// Stand-in for the engine's RaycastHit: what Physics.Raycast found.
namespace UnityEngine
{
	public struct RaycastHit
	{
		internal Vector3 m_point;
		internal Vector3 m_normal;
		internal float m_distance;
		internal Collider m_collider;

		public Vector3 point { get { return m_point; } set { m_point = value; } }
		public Vector3 normal { get { return m_normal; } set { m_normal = value; } }
		public float distance { get { return m_distance; } set { m_distance = value; } }
		public Collider collider { get { return m_collider; } }

		public Transform transform
		{
			get { return m_collider == null ? null : m_collider.transform; }
		}
	}
}
