// Stand-in for the engine's Rigidbody: no physics simulation runs; the body stays where its
// transform puts it.
namespace UnityEngine
{
	public class Rigidbody : Component
	{
		private Vector3 m_centerOfMass = Vector3.zero;

		public Vector3 centerOfMass
		{
			get { return m_centerOfMass; }
			set { m_centerOfMass = value; }
		}

		public Vector3 worldCenterOfMass
		{
			get { return transform.TransformPoint(m_centerOfMass); }
		}
	}
}
