// Stand-in for the engine's GUIStyle and RectOffset: how a GUI control looks (its spacing is
// kept and used to size contents; nothing is drawn).
namespace UnityEngine
{
	public class RectOffset
	{
		private int m_left, m_right, m_top, m_bottom;

		public RectOffset()
		{
		}

		public RectOffset(int left, int right, int top, int bottom)
		{
			m_left = left;
			m_right = right;
			m_top = top;
			m_bottom = bottom;
		}

		public int left { get { return m_left; } set { m_left = value; } }
		public int right { get { return m_right; } set { m_right = value; } }
		public int top { get { return m_top; } set { m_top = value; } }
		public int bottom { get { return m_bottom; } set { m_bottom = value; } }
		public int horizontal { get { return m_left + m_right; } }
		public int vertical { get { return m_top + m_bottom; } }
	}

	public sealed class GUIStyle
	{
		/// <summary>The width of a character and the height of a line of the stand-in's font.</summary>
		internal const float CharWidth = 7f;
		internal const float LineHeight = 16f;

		private string m_name = string.Empty;
		private RectOffset m_border = new RectOffset();
		private RectOffset m_padding = new RectOffset();
		private RectOffset m_margin = new RectOffset();
		private float m_fixedWidth;

		public GUIStyle()
		{
		}

		internal GUIStyle(string name, int border, int padding, int margin)
		{
			m_name = name;
			m_border = new RectOffset(border, border, border, border);
			m_padding = new RectOffset(padding, padding, padding, padding);
			m_margin = new RectOffset(margin, margin, margin, margin);
		}

		public static implicit operator GUIStyle(string str)
		{
			return GUI.skin.GetStyle(str);
		}

		public string name { get { return m_name; } set { m_name = value ?? string.Empty; } }
		public RectOffset border { get { return m_border; } set { m_border = value; } }
		public RectOffset padding { get { return m_padding; } set { m_padding = value; } }
		public RectOffset margin { get { return m_margin; } set { m_margin = value; } }
		public float fixedWidth { get { return m_fixedWidth; } set { m_fixedWidth = value; } }

		/// <summary>The size the content takes in this style: its text on one line per line
		/// break, or its image, plus the padding.</summary>
		public Vector2 CalcSize(GUIContent content)
		{
			float w = 0f, h = 0f;
			if (content != null)
			{
				if (content.image != null)
				{
					w = content.image.width;
					h = content.image.height;
				}
				string[] lines = content.text.Split('\n');
				float longest = 0f;
				foreach (string line in lines)
					longest = Mathf.Max(longest, line.Length * CharWidth);
				if (content.text.Length > 0)
				{
					w += longest;
					h = Mathf.Max(h, lines.Length * LineHeight);
				}
			}
			w += m_padding.horizontal;
			h = Mathf.Max(h, LineHeight) + m_padding.vertical;
			if (m_fixedWidth > 0f)
				w = m_fixedWidth;
			return new Vector2(w, h);
		}

		public override string ToString()
		{
			return "GUIStyle '" + m_name + "'";
		}
	}
}
