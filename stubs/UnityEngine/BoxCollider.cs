// Stand-in for the engine's BoxCollider: a box in the object's local space.
namespace UnityEngine
{
	public class BoxCollider : Collider
	{
		private Vector3 m_center = Vector3.zero;
		private Vector3 m_size = Vector3.one;

		public Vector3 center
		{
			get { return m_center; }
			set { m_center = value; }
		}

		public Vector3 size
		{
			get { return m_size; }
			set { m_size = value; }
		}

		public override Bounds bounds
		{
			get { return new Bounds(m_center, m_size).Transformed(transform.localToWorldMatrix); }
		}

		internal override bool RaycastShape(Ray ray, out RaycastHit hit, float maxDistance)
		{
			return RaycastLocal(ray, maxDistance, TestBox, out hit);
		}

		/// <summary>The slab test on a unit-length direction, scaled back to the parameter of
		/// direction.</summary>
		private bool TestBox(Vector3 origin, Vector3 direction, out float t)
		{
			if (!new Bounds(m_center, m_size).IntersectRay(new Ray(origin, direction), out t))
				return false;
			t /= direction.magnitude;
			return true;
		}
	}
}
