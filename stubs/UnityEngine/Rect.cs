// Stand-in for the engine's Rect: a 2D rectangle (screen and GUI coordinates).
namespace UnityEngine
{
	public struct Rect
	{
		private float m_x;
		private float m_y;
		private float m_width;
		private float m_height;

		public Rect(float left, float top, float width, float height)
		{
			m_x = left;
			m_y = top;
			m_width = width;
			m_height = height;
		}

		public float x { get { return m_x; } set { m_x = value; } }
		public float y { get { return m_y; } set { m_y = value; } }
		public float width { get { return m_width; } set { m_width = value; } }
		public float height { get { return m_height; } set { m_height = value; } }

		public float xMin
		{
			get { return m_x; }
			set
			{
				float max = xMax;
				m_x = value;
				m_width = max - m_x;
			}
		}

		public float yMin
		{
			get { return m_y; }
			set
			{
				float max = yMax;
				m_y = value;
				m_height = max - m_y;
			}
		}

		public float xMax
		{
			get { return m_x + m_width; }
			set { m_width = value - m_x; }
		}

		public float yMax
		{
			get { return m_y + m_height; }
			set { m_height = value - m_y; }
		}

		public bool Contains(Vector2 point)
		{
			return point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
		}

		public bool Contains(Vector3 point)
		{
			return Contains(new Vector2(point.x, point.y));
		}

		public static bool operator ==(Rect a, Rect b)
		{
			return a.m_x == b.m_x && a.m_y == b.m_y && a.m_width == b.m_width && a.m_height == b.m_height;
		}

		public static bool operator !=(Rect a, Rect b)
		{
			return !(a == b);
		}

		public override bool Equals(object other)
		{
			return other is Rect && this == (Rect)other;
		}

		public override int GetHashCode()
		{
			return m_x.GetHashCode() ^ (m_width.GetHashCode() << 2) ^ (m_y.GetHashCode() >> 2) ^ (m_height.GetHashCode() >> 1);
		}

		public override string ToString()
		{
			return "(x:" + m_x.ToString("F2") + ", y:" + m_y.ToString("F2") + ", width:" + m_width.ToString("F2") + ", height:" + m_height.ToString("F2") + ")";
		}
	}
}
