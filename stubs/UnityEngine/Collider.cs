// Stand-in for the engine's Collider: the base of the shapes Physics.Raycast tests against.
namespace UnityEngine
{
	public class Collider : Component
	{
		private bool m_enabled = true;

		public bool enabled
		{
			get { return m_enabled; }
			set { m_enabled = value; }
		}

		/// <summary>The world-space box around the shape.</summary>
		public virtual Bounds bounds
		{
			get { return new Bounds(transform.position, Vector3.zero); }
		}

		/// <summary>The nearest hit of the ray with this shape within maxDistance (world units).</summary>
		internal virtual bool RaycastShape(Ray ray, out RaycastHit hit, float maxDistance)
		{
			hit = new RaycastHit();
			return false;
		}

		/// <summary>Tests a world ray against a shape given in local space: the ray goes into local
		/// space, the local hit comes back to world space.</summary>
		internal bool RaycastLocal(Ray ray, float maxDistance, LocalShapeTest test, out RaycastHit hit)
		{
			hit = new RaycastHit();
			Matrix4x4 toLocal = transform.worldToLocalMatrix;
			Matrix4x4 toWorld = transform.localToWorldMatrix;
			Vector3 origin = toLocal.MultiplyPoint3x4(ray.origin);
			Vector3 direction = toLocal.MultiplyVector(ray.direction);
			if (direction.sqrMagnitude == 0f)
				return false;
			float t;
			if (!test(origin, direction, out t))
				return false;
			Vector3 worldPoint = toWorld.MultiplyPoint3x4(origin + direction * t);
			float distance = Vector3.Distance(ray.origin, worldPoint);
			if (distance > maxDistance)
				return false;
			hit.m_point = worldPoint;
			hit.m_distance = distance;
			hit.m_collider = this;
			return true;
		}

		internal delegate bool LocalShapeTest(Vector3 origin, Vector3 direction, out float t);
	}
}
