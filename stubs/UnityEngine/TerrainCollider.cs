// Stand-in for the engine's TerrainCollider: the heightfield of a TerrainData as a ray target.
namespace UnityEngine
{
	public class TerrainCollider : Collider
	{
		private TerrainData m_terrainData;

		public TerrainData terrainData
		{
			get { return m_terrainData; }
			set { m_terrainData = value; }
		}

		public override Bounds bounds
		{
			get
			{
				if (m_terrainData == null)
					return base.bounds;
				Vector3 size = m_terrainData.size;
				return new Bounds(transform.position + size * 0.5f, size);
			}
		}

		/// <summary>Marches the ray across the heightfield a half cell at a time and refines the
		/// first crossing by bisection.</summary>
		internal override bool RaycastShape(Ray ray, out RaycastHit hit, float maxDistance)
		{
			hit = new RaycastHit();
			if (m_terrainData == null)
				return false;
			Bounds box = bounds;
			float enter;
			if (!box.IntersectRay(ray, out enter) || enter > maxDistance)
				return false;
			Vector3 scale = m_terrainData.heightmapScale;
			// Ground narrower than one step can be missed here, where the engine tests the
			// heightfield exactly.
			float step = Mathf.Max(Mathf.Min(scale.x, scale.z) * 0.5f, 0.01f);
			float exit = enter;
			while (box.Contains(ray.GetPoint(exit + step)) && exit < maxDistance)
				exit += step;
			exit = Mathf.Min(exit + step, maxDistance);
			float t0 = enter;
			float d0 = Above(ray.GetPoint(t0));
			if (d0 <= 0f)
				return Hit(ray, t0, out hit);
			for (float t1 = t0 + step; t0 < exit; t1 += step)
			{
				t1 = Mathf.Min(t1, exit);
				float d1 = Above(ray.GetPoint(t1));
				if (d1 <= 0f)
				{
					for (int i = 0; i < 24; i++)
					{
						float mid = (t0 + t1) * 0.5f;
						if (Above(ray.GetPoint(mid)) > 0f)
							t0 = mid;
						else
							t1 = mid;
					}
					return Hit(ray, t1, out hit);
				}
				t0 = t1;
			}
			return false;
		}

		/// <summary>How far a world point is above the ground (negative: below).</summary>
		private float Above(Vector3 p)
		{
			Vector3 local = p - transform.position;
			Vector3 scale = m_terrainData.heightmapScale;
			return local.y - m_terrainData.InterpolatedHeight(local.x / scale.x, local.z / scale.z);
		}

		private bool Hit(Ray ray, float t, out RaycastHit hit)
		{
			hit = new RaycastHit();
			Vector3 p = ray.GetPoint(t);
			Vector3 local = p - transform.position;
			Vector3 scale = m_terrainData.heightmapScale;
			hit.m_point = new Vector3(p.x, transform.position.y + m_terrainData.InterpolatedHeight(local.x / scale.x, local.z / scale.z), p.z);
			hit.m_distance = Vector3.Distance(ray.origin, hit.m_point);
			hit.m_collider = this;
			return true;
		}
	}
}
