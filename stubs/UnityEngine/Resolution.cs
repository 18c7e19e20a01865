// Stand-in for the engine's Resolution: a display mode.
namespace UnityEngine
{
	public struct Resolution
	{
		private int m_width;
		private int m_height;
		private int m_refreshRate;

		public int width { get { return m_width; } set { m_width = value; } }
		public int height { get { return m_height; } set { m_height = value; } }
		public int refreshRate { get { return m_refreshRate; } set { m_refreshRate = value; } }

		public override string ToString()
		{
			return m_width + " x " + m_height + " @ " + m_refreshRate + "Hz";
		}
	}
}
