// Stand-in for the engine's GUILayoutUtility and GUILayoutOption: automatic layout, plainly done.
// Controls are placed one after another, down a vertical group or across a horizontal one, each
// as big as its content (or its fixed size); rects are relative to the current window or area.
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class GUILayoutOption
	{
		internal enum Kind
		{
			Width,
			Height,
			MinWidth,
			MinHeight,
			ExpandWidth
		}

		internal readonly Kind m_kind;
		internal readonly float m_value;

		internal GUILayoutOption(Kind kind, float value)
		{
			m_kind = kind;
			m_value = value;
		}
	}

	public class GUILayoutUtility
	{
		private const float Spacing = 4f;

		private sealed class Group
		{
			public Rect m_rect;
			public bool m_horizontal;
			public float m_cursor;
			public float m_extent;
		}

		private static readonly List<Group> s_groups = new List<Group>();
		private static Rect s_lastRect;

		private static Group Current
		{
			get
			{
				if (s_groups.Count == 0)
					Push(new Rect(0f, 0f, Screen.width, Screen.height), false);
				return s_groups[s_groups.Count - 1];
			}
		}

		private static void Push(Rect rect, bool horizontal)
		{
			Group g = new Group();
			g.m_rect = rect;
			g.m_horizontal = horizontal;
			s_groups.Add(g);
		}

		/// <summary>A new event of the OnGUI pass: layout starts at the top left again.</summary>
		internal static void BeginEvent()
		{
			s_groups.Clear();
			s_lastRect = new Rect(0f, 0f, 0f, 0f);
		}

		/// <summary>A window or area: a new vertical group at its own origin.</summary>
		internal static void BeginArea(float width, float height)
		{
			Push(new Rect(0f, 0f, width, height), false);
		}

		internal static void EndArea()
		{
			if (s_groups.Count > 0)
				s_groups.RemoveAt(s_groups.Count - 1);
		}

		internal static void BeginGroup(bool horizontal, GUILayoutOption[] options)
		{
			Group parent = Current;
			Rect r = parent.m_horizontal
				? new Rect(parent.m_rect.x + parent.m_cursor, parent.m_rect.y, parent.m_rect.width - parent.m_cursor, parent.m_rect.height)
				: new Rect(parent.m_rect.x, parent.m_rect.y + parent.m_cursor, parent.m_rect.width, parent.m_rect.height - parent.m_cursor);
			float w = Fixed(options, GUILayoutOption.Kind.Width);
			if (w > 0f)
				r.width = w;
			Push(r, horizontal);
		}

		internal static void EndGroup()
		{
			if (s_groups.Count <= 1)
				return;
			Group g = s_groups[s_groups.Count - 1];
			s_groups.RemoveAt(s_groups.Count - 1);
			float size = g.m_cursor > 0f ? g.m_cursor - Spacing : 0f;
			Rect r = g.m_horizontal ? new Rect(g.m_rect.x, g.m_rect.y, size, g.m_extent) : new Rect(g.m_rect.x, g.m_rect.y, g.m_rect.width, size);
			Advance(Current, r);
		}

		internal static void Space(float pixels)
		{
			Current.m_cursor += pixels;
		}

		private static float Fixed(GUILayoutOption[] options, GUILayoutOption.Kind kind)
		{
			if (options != null)
			{
				foreach (GUILayoutOption o in options)
				{
					if (o != null && o.m_kind == kind)
						return o.m_value;
				}
			}
			return 0f;
		}

		private static void Advance(Group g, Rect r)
		{
			if (g.m_horizontal)
			{
				g.m_cursor += r.width + Spacing;
				g.m_extent = Mathf.Max(g.m_extent, r.height);
			}
			else
			{
				g.m_cursor += r.height + Spacing;
				g.m_extent = Mathf.Max(g.m_extent, r.width);
			}
			s_lastRect = r;
		}

		/// <summary>Places a control of the given content size in the current group.</summary>
		internal static Rect Place(Vector2 size, GUILayoutOption[] options)
		{
			Group g = Current;
			float w = Fixed(options, GUILayoutOption.Kind.Width);
			float h = Fixed(options, GUILayoutOption.Kind.Height);
			if (w <= 0f)
				w = g.m_horizontal ? Mathf.Max(size.x, Fixed(options, GUILayoutOption.Kind.MinWidth)) : g.m_rect.width;
			if (h <= 0f)
				h = Mathf.Max(size.y, Fixed(options, GUILayoutOption.Kind.MinHeight));
			Rect r = g.m_horizontal
				? new Rect(g.m_rect.x + g.m_cursor, g.m_rect.y, w, h)
				: new Rect(g.m_rect.x, g.m_rect.y + g.m_cursor, w, h);
			Advance(g, r);
			return r;
		}

		public static Rect GetRect(GUIContent content, GUIStyle style)
		{
			return Place((style ?? GUI.skin.label).CalcSize(content), null);
		}

		public static Rect GetAspectRect(float aspect)
		{
			return GetAspectRect(aspect, null);
		}

		/// <summary>As wide as the group, as high as the aspect asks.</summary>
		public static Rect GetAspectRect(float aspect, params GUILayoutOption[] options)
		{
			float w = Fixed(options, GUILayoutOption.Kind.Width);
			if (w <= 0f)
				w = Current.m_rect.width;
			return Place(new Vector2(w, aspect > 0f ? w / aspect : w), new GUILayoutOption[] { new GUILayoutOption(GUILayoutOption.Kind.Width, w) });
		}

		public static Rect GetLastRect()
		{
			return s_lastRect;
		}
	}
}
