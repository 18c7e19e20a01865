// Stand-in for the engine's GUISkin: the styles of the immediate-mode GUI. A blank skin has every
// style it is asked for, with plain spacing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class GUISkin : ScriptableObject
	{
		private readonly Dictionary<string, GUIStyle> m_styles = new Dictionary<string, GUIStyle>(StringComparer.OrdinalIgnoreCase);

		public GUISkin()
		{
			Add(new GUIStyle("box", 6, 4, 4));
			Add(new GUIStyle("button", 6, 4, 4));
			Add(new GUIStyle("toggle", 14, 3, 4));
			Add(new GUIStyle("label", 0, 3, 4));
			Add(new GUIStyle("textfield", 3, 3, 4));
			Add(new GUIStyle("textarea", 3, 3, 4));
			Add(new GUIStyle("window", 8, 18, 0));
			Add(new GUIStyle("horizontalslider", 3, 0, 4));
			GUIStyle scrollbar = new GUIStyle("verticalscrollbar", 6, 0, 4);
			scrollbar.fixedWidth = 15f;
			Add(scrollbar);
			m_styles["window"].padding.top = 20;
		}

		private void Add(GUIStyle style)
		{
			m_styles[style.name] = style;
		}

		public GUIStyle box { get { return GetStyle("box"); } }
		public GUIStyle button { get { return GetStyle("button"); } }
		public GUIStyle toggle { get { return GetStyle("toggle"); } }
		public GUIStyle label { get { return GetStyle("label"); } }
		public GUIStyle textField { get { return GetStyle("textfield"); } }
		public GUIStyle textArea { get { return GetStyle("textarea"); } }
		public GUIStyle window { get { return GetStyle("window"); } }
		public GUIStyle horizontalSlider { get { return GetStyle("horizontalslider"); } }
		public GUIStyle verticalScrollbar { get { return GetStyle("verticalscrollbar"); } }

		public GUIStyle GetStyle(string styleName)
		{
			return FindStyle(styleName);
		}

		/// <summary>The named style; a blank skin makes a plain one for a custom name.</summary>
		public GUIStyle FindStyle(string styleName)
		{
			GUIStyle style;
			if (!m_styles.TryGetValue(styleName ?? string.Empty, out style))
			{
				style = new GUIStyle(styleName ?? string.Empty, 4, 4, 4);
				m_styles[style.name] = style;
			}
			return style;
		}
	}
}
