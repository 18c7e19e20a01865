// Stand-in for the engine's Bounds: an axis-aligned bounding box.
using System;

namespace UnityEngine
{
	public struct Bounds
	{
		private Vector3 m_center;
		private Vector3 m_extents;

		public Bounds(Vector3 center, Vector3 size)
		{
			m_center = center;
			m_extents = size * 0.5f;
		}

		public Vector3 center { get { return m_center; } set { m_center = value; } }
		public Vector3 extents { get { return m_extents; } set { m_extents = value; } }

		public Vector3 size
		{
			get { return m_extents * 2f; }
			set { m_extents = value * 0.5f; }
		}

		public Vector3 min
		{
			get { return m_center - m_extents; }
			set { SetMinMax(value, max); }
		}

		public Vector3 max
		{
			get { return m_center + m_extents; }
			set { SetMinMax(min, value); }
		}

		public void SetMinMax(Vector3 min, Vector3 max)
		{
			m_extents = (max - min) * 0.5f;
			m_center = min + m_extents;
		}

		public void Encapsulate(Vector3 point)
		{
			SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
		}

		public void Expand(Vector3 amount)
		{
			m_extents += amount * 0.5f;
		}

		public bool Contains(Vector3 point)
		{
			Vector3 lo = min, hi = max;
			return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
		}

		public bool Intersects(Bounds bounds)
		{
			Vector3 aMin = min, aMax = max, bMin = bounds.min, bMax = bounds.max;
			return aMin.x <= bMax.x && aMax.x >= bMin.x && aMin.y <= bMax.y && aMax.y >= bMin.y && aMin.z <= bMax.z && aMax.z >= bMin.z;
		}

		public float SqrDistance(Vector3 point)
		{
			Vector3 lo = min, hi = max;
			float dx = Math.Max(Math.Max(lo.x - point.x, 0f), point.x - hi.x);
			float dy = Math.Max(Math.Max(lo.y - point.y, 0f), point.y - hi.y);
			float dz = Math.Max(Math.Max(lo.z - point.z, 0f), point.z - hi.z);
			return dx * dx + dy * dy + dz * dz;
		}

		/// <summary>Slab test; distance is where the ray enters the box (0 when it starts inside).</summary>
		public bool IntersectRay(Ray ray, out float distance)
		{
			Vector3 lo = min, hi = max, o = ray.origin, d = ray.direction;
			float tMin = 0f, tMax = float.PositiveInfinity;
			distance = 0f;
			for (int i = 0; i < 3; i++)
			{
				if (Math.Abs(d[i]) < 1e-12f)
				{
					if (o[i] < lo[i] || o[i] > hi[i])
						return false;
					continue;
				}
				float t1 = (lo[i] - o[i]) / d[i];
				float t2 = (hi[i] - o[i]) / d[i];
				if (t1 > t2)
				{
					float t = t1;
					t1 = t2;
					t2 = t;
				}
				tMin = Math.Max(tMin, t1);
				tMax = Math.Min(tMax, t2);
				if (tMin > tMax)
					return false;
			}
			distance = tMin;
			return true;
		}

		/// <summary>The axis-aligned box around this box's corners transformed by m.</summary>
		internal Bounds Transformed(Matrix4x4 m)
		{
			Vector3 e = m_extents;
			Bounds b = new Bounds(m.MultiplyPoint3x4(m_center), Vector3.zero);
			for (int i = 0; i < 8; i++)
			{
				Vector3 corner = m_center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
				b.Encapsulate(m.MultiplyPoint3x4(corner));
			}
			return b;
		}

		public override string ToString()
		{
			return "Center: " + m_center + ", Extents: " + m_extents;
		}
	}
}
