// Stand-in for the engine's GUIContent: what a GUI control shows (text, image, tooltip).
namespace UnityEngine
{
	public class GUIContent
	{
		private string m_text = string.Empty;
		private Texture m_image;
		private string m_tooltip = string.Empty;

		public GUIContent()
		{
		}

		public GUIContent(string text)
			: this(text, null, string.Empty)
		{
		}

		public GUIContent(Texture image)
			: this(string.Empty, image, string.Empty)
		{
		}

		public GUIContent(string text, Texture image)
			: this(text, image, string.Empty)
		{
		}

		public GUIContent(string text, string tooltip)
			: this(text, null, tooltip)
		{
		}

		public GUIContent(Texture image, string tooltip)
			: this(string.Empty, image, tooltip)
		{
		}

		public GUIContent(string text, Texture image, string tooltip)
		{
			this.text = text;
			m_image = image;
			this.tooltip = tooltip;
		}

		public GUIContent(GUIContent src)
			: this(src.m_text, src.m_image, src.m_tooltip)
		{
		}

		public string text
		{
			get { return m_text; }
			set { m_text = value ?? string.Empty; }
		}

		public Texture image
		{
			get { return m_image; }
			set { m_image = value; }
		}

		public string tooltip
		{
			get { return m_tooltip; }
			set { m_tooltip = value ?? string.Empty; }
		}

		/// <summary>What a person reads on the control: its text, else its tooltip, else the
		/// image's name.</summary>
		internal string Caption
		{
			get
			{
				if (m_text.Length > 0)
					return m_text;
				if (m_tooltip.Length > 0)
					return m_tooltip;
				return m_image != null ? m_image.name : string.Empty;
			}
		}
	}
}
