// Stand-in for the engine's Light: its settings are kept; nothing is lit.
namespace UnityEngine
{
	public class Light : Behaviour
	{
		private LightType m_type = LightType.Point;
		private Color m_color = Color.white;
		private float m_intensity = 1f;
		private float m_range = 10f;
		private float m_spotAngle = 30f;
		private LightShadows m_shadows = LightShadows.None;
		private int m_cullingMask = -1;

		public LightType type { get { return m_type; } set { m_type = value; } }
		public Color color { get { return m_color; } set { m_color = value; } }
		public float intensity { get { return m_intensity; } set { m_intensity = value; } }
		public float range { get { return m_range; } set { m_range = value; } }
		public float spotAngle { get { return m_spotAngle; } set { m_spotAngle = value; } }
		public LightShadows shadows { get { return m_shadows; } set { m_shadows = value; } }
		public int cullingMask { get { return m_cullingMask; } set { m_cullingMask = value; } }
	}
}
