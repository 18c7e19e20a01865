// Stand-in for the engine's Projector: projects a material onto the scene (nothing is drawn);
// its settings are kept.
namespace UnityEngine
{
	public sealed class Projector : Behaviour
	{
		private Material m_material;
		private float m_aspectRatio = 1f;
		private float m_orthographicSize = 10f;

		public Material material { get { return m_material; } set { m_material = value; } }
		public float aspectRatio { get { return m_aspectRatio; } set { m_aspectRatio = value; } }
		public float orthographicSize { get { return m_orthographicSize; } set { m_orthographicSize = value; } }
	}
}
