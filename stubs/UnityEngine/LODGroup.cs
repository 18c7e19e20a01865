// Stand-in for the engine's LODGroup: the size that picks a model's level of detail, kept.
namespace UnityEngine
{
	public class LODGroup : Component
	{
		private float m_size = 1f;

		public float size
		{
			get { return m_size; }
			set { m_size = value; }
		}
	}
}
