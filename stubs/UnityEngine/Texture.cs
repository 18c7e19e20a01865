// Stand-in for the engine's Texture: the base of images (size and sampling settings).
namespace UnityEngine
{
	public class Texture : Object
	{
		internal int m_width;
		internal int m_height;
		private FilterMode m_filterMode = FilterMode.Bilinear;
		private TextureWrapMode m_wrapMode = TextureWrapMode.Repeat;
		private int m_anisoLevel = 1;

		/// <summary>Settable on render textures (a released one takes a new size).</summary>
		public int width
		{
			get { return m_width; }
			set { m_width = value; }
		}

		public int height
		{
			get { return m_height; }
			set { m_height = value; }
		}

		public FilterMode filterMode
		{
			get { return m_filterMode; }
			set { m_filterMode = value; }
		}

		public TextureWrapMode wrapMode
		{
			get { return m_wrapMode; }
			set { m_wrapMode = value; }
		}

		public int anisoLevel
		{
			get { return m_anisoLevel; }
			set { m_anisoLevel = value; }
		}
	}
}
