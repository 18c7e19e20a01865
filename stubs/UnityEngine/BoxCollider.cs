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

		private bool TestBox(Vector3 origin, Vector3 direction, out float t, out Vector3 normal)
		{
			normal = Vector3.zero;
			Bounds box = new Bounds(m_center, m_size);
			// the slab test on a unit-length direction, scaled back to the parameter of direction
			float length = direction.magnitude;
			if (!box.IntersectRay(new Ray(origin, direction), out t))
				return false;
			t /= length;
			Vector3 p = origin + direction * t - m_center;
			Vector3 e = m_size * 0.5f;
			float best = float.MaxValue;
			for (int i = 0; i < 3; i++)
			{
				float d = Mathf.Abs(Mathf.Abs(p[i]) - e[i]);
				if (d < best)
				{
					best = d;
					normal = Vector3.zero;
					normal[i] = p[i] < 0f ? -1f : 1f;
				}
			}
			return true;
		}
	}
}
