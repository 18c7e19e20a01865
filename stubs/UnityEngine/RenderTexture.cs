// Stand-in for the engine's RenderTexture: a render target. Nothing is drawn into it; a camera
// rendering into it clears it to its background colour, which is what ReadPixels then reads.
namespace UnityEngine
{
	public class RenderTexture : Texture
	{
		private static RenderTexture s_active;

		private bool m_created;
		internal Color m_clearColor = new Color(0f, 0f, 0f, 0f);

		public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
		{
			m_width = width;
			m_height = height;
		}

		public RenderTexture(int width, int height, int depth)
			: this(width, height, depth, RenderTextureFormat.ARGB32)
		{
		}

		internal RenderTexture()
			: this(256, 256, 24)
		{
		}

		public static RenderTexture active
		{
			get { return s_active; }
			set
			{
				s_active = value;
				if (value != null)
					value.m_created = true;
			}
		}

		public bool Create()
		{
			m_created = true;
			return true;
		}

		public bool IsCreated()
		{
			return m_created;
		}

		public void Release()
		{
			m_created = false;
			m_clearColor = new Color(0f, 0f, 0f, 0f);
		}
	}
}
