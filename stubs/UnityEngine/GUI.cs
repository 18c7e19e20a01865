// Stand-in for the engine's GUI: the immediate-mode controls. Nothing is drawn: in the Repaint
// event each control adds what a person would read to StandIn.Engine.GuiLines (labels and boxes
// as their text, buttons as [caption], toggles as [x] / [ ] caption, text fields as their text or
// _ when empty, windows and areas as their title, grids as their captions with the selected one in
// *stars*). Controls react to the OnGUI pass's events: a text field with the keyboard focus takes
// typed characters, a button at a rect takes mouse presses, and any button, toggle, grid cell or
// text field can be clicked by its caption (StandInClick).
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
	public class GUI
	{
		public delegate void WindowFunction(int id);

		private static GUISkin s_skin;
		private static GUISkin s_defaultSkin;
		private static Color s_color = Color.white;
		private static Color s_backgroundColor = Color.white;
		private static Color s_contentColor = Color.white;
		private static bool s_enabled = true;
		private static bool s_changed;
		private static string s_tooltip = string.Empty;
		private static readonly List<Vector2> s_offsets = new List<Vector2>();
		// captions the script clicked since the last frame; captions drawn in the last frame
		private static readonly List<string> s_clicks = new List<string>();
		private static readonly HashSet<string> s_drawnCaptions = new HashSet<string>();
		private static readonly HashSet<string> s_lastDrawnCaptions = new HashSet<string>();

		public static GUISkin skin
		{
			get
			{
				if (s_skin != null)
					return s_skin;
				if (s_defaultSkin == null)
					s_defaultSkin = new GUISkin();
				return s_defaultSkin;
			}
			set { s_skin = value; }
		}

		public static Color color { get { return s_color; } set { s_color = value; } }
		public static Color backgroundColor { get { return s_backgroundColor; } set { s_backgroundColor = value; } }
		public static Color contentColor { get { return s_contentColor; } set { s_contentColor = value; } }
		public static bool enabled { get { return s_enabled; } set { s_enabled = value; } }
		public static bool changed { get { return s_changed; } set { s_changed = value; } }

		/// <summary>The tooltip of the control under the mouse: there is no pointer hovering here.</summary>
		public static string tooltip { get { return s_tooltip; } set { s_tooltip = value ?? string.Empty; } }

		// ---- the stand-in's own plumbing ----

		[Boot]
		internal static void Boot()
		{
			s_skin = null;
			s_color = s_backgroundColor = s_contentColor = Color.white;
			s_enabled = true;
			s_changed = false;
			s_offsets.Clear();
			s_clicks.Clear();
			s_drawnCaptions.Clear();
			s_lastDrawnCaptions.Clear();
		}

		/// <summary>Clicks the control with this caption in the next frame's OnGUI pass; false when
		/// no button, toggle or grid cell showed that caption in the last frame.</summary>
		internal static bool StandInClick(string caption)
		{
			if (!s_lastDrawnCaptions.Contains(caption))
				return false;
			s_clicks.Add(caption);
			return true;
		}

		/// <summary>The clicks queued for this frame, as mouse-up events naming their caption.</summary>
		internal static IEnumerable<Event> ClickEvents()
		{
			List<Event> events = new List<Event>();
			foreach (string caption in s_clicks)
			{
				Event e = Event.Mouse(EventType.MouseUp, 0, new Vector3(-10000f, -10000f, 0f), Vector2.zero);
				e.m_clickCaption = caption;
				events.Add(e);
			}
			s_clicks.Clear();
			return events;
		}

		/// <summary>What the engine resets before each script's OnGUI: the skin, colours and enabled.</summary>
		internal static void BeginScript()
		{
			s_skin = null;
			s_color = s_backgroundColor = s_contentColor = Color.white;
			s_enabled = true;
		}

		internal static void BeginEvent(Event e)
		{
			GUIUtility.BeginEvent();
			GUILayoutUtility.BeginEvent();
			s_offsets.Clear();
			s_changed = false;
			if (e.type == EventType.Repaint)
				s_drawnCaptions.Clear();
		}

		internal static void EndFrame()
		{
			s_lastDrawnCaptions.Clear();
			s_lastDrawnCaptions.UnionWith(s_drawnCaptions);
		}

		private static bool Repainting
		{
			get { return Event.current != null && Event.current.type == EventType.Repaint; }
		}

		/// <summary>What a person reads, added in the Repaint event when it is not transparent.</summary>
		internal static void Show(string text)
		{
			if (Repainting && !string.IsNullOrEmpty(text) && s_color.a > 0f && s_contentColor.a > 0f)
				Engine.GuiLines.Add(text);
		}

		/// <summary>A clickable caption: shown, and true in the event that clicks it.</summary>
		internal static bool Clickable(string caption)
		{
			if (Repainting && s_color.a > 0f)
				s_drawnCaptions.Add(caption);
			Event e = Event.current;
			if (e != null && e.type == EventType.MouseUp && e.m_clickCaption != null && e.m_clickCaption == caption && s_enabled)
			{
				e.Use();
				return true;
			}
			return false;
		}

		private static void PushOffset(Rect rect)
		{
			s_offsets.Add(GUIUtility.s_offset);
			GUIUtility.s_offset += new Vector2(rect.x, rect.y);
		}

		private static void PopOffset()
		{
			if (s_offsets.Count == 0)
				return;
			GUIUtility.s_offset = s_offsets[s_offsets.Count - 1];
			s_offsets.RemoveAt(s_offsets.Count - 1);
		}

		internal static void BeginArea(Rect rect, string title)
		{
			Show(title);
			PushOffset(rect);
			GUILayoutUtility.BeginArea(rect.width, rect.height);
		}

		internal static void EndArea()
		{
			GUILayoutUtility.EndArea();
			PopOffset();
		}

		internal static GUIContent Content(string text)
		{
			return new GUIContent(text);
		}

		internal static GUIContent Content(Texture image)
		{
			return new GUIContent(image);
		}

		internal static GUIContent[] Contents(string[] texts)
		{
			GUIContent[] result = new GUIContent[texts.Length];
			for (int i = 0; i < texts.Length; i++)
				result[i] = new GUIContent(texts[i]);
			return result;
		}

		internal static GUIContent[] Contents(Texture[] images)
		{
			GUIContent[] result = new GUIContent[images.Length];
			for (int i = 0; i < images.Length; i++)
				result[i] = new GUIContent(images[i]);
			return result;
		}

		/// <summary>A button: clicked by its caption, or pressed and released by the mouse inside
		/// its rect (when it has one).</summary>
		internal static bool DoButton(Rect? rect, GUIContent content)
		{
			int id = GUIUtility.GetControlID(FocusType.Passive);
			string caption = content.Caption;
			Show("[" + caption + "]");
			Event e = Event.current;
			if (Clickable(caption))
			{
				// The pointer that clicked it is over it.
				if (rect != null)
					e.mousePosition = GUIUtility.GUIToScreenPoint(new Vector2(rect.Value.x + rect.Value.width * 0.5f, rect.Value.y + rect.Value.height * 0.5f));
				return true;
			}
			if (rect == null || e == null || !s_enabled)
				return false;
			Vector2 mouse = GUIUtility.ScreenToGUIPoint(e.mousePosition);
			if (e.type == EventType.MouseDown && e.button == 0 && rect.Value.Contains(mouse))
			{
				GUIUtility.hotControl = id;
				e.Use();
			}
			else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
			{
				GUIUtility.hotControl = 0;
				e.Use();
				return rect.Value.Contains(mouse);
			}
			return false;
		}

		internal static bool DoToggle(bool value, GUIContent content)
		{
			GUIUtility.GetControlID(FocusType.Passive);
			string caption = content.Caption;
			Show((value ? "[x] " : "[ ] ") + caption);
			if (Clickable(caption))
			{
				s_changed = true;
				return !value;
			}
			return value;
		}

		internal static int DoSelection(int selected, GUIContent[] contents)
		{
			GUIUtility.GetControlID(FocusType.Passive);
			List<string> shown = new List<string>();
			int result = selected;
			for (int i = 0; i < contents.Length; i++)
			{
				string caption = contents[i].Caption;
				shown.Add(i == selected ? "*" + caption + "*" : caption);
				if (Clickable(caption))
				{
					result = i;
					s_changed = true;
				}
			}
			Show(string.Join(" | ", shown.ToArray()));
			return result;
		}

		/// <summary>A text field: clicked (by its text, or _ when empty) it takes the keyboard
		/// focus; with the focus it takes the characters typed (KeyDown events) at its cursor,
		/// Backspace and Delete; a single-line field ignores line breaks.</summary>
		internal static string DoTextField(string text, int maxLength, bool multiline)
		{
			text = text ?? string.Empty;
			int id = GUIUtility.GetControlID(FocusType.Keyboard);
			string caption = text.Length > 0 ? text : "_";
			Show(caption);
			if (Clickable(caption))
			{
				GUIUtility.keyboardControl = id;
				return text;
			}
			Event e = Event.current;
			if (e == null || e.type != EventType.KeyDown || GUIUtility.keyboardControl != id || !s_enabled)
				return text;
			TextEditor editor = (TextEditor)GUIUtility.QueryStateObject(typeof(TextEditor), id);
			if (editor == null || editor.content.text != text)
			{
				editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id);
				if (editor.content.text != text)
					editor.pos = editor.selectPos = text.Length;
				editor.content.text = text;
			}
			int pos = Mathf.Clamp(editor.pos, 0, text.Length);
			string result = text;
			char c = e.character;
			if (e.keyCode == KeyCode.Backspace)
			{
				if (pos > 0)
				{
					result = text.Remove(pos - 1, 1);
					pos--;
				}
			}
			else if (e.keyCode == KeyCode.Delete)
			{
				if (pos < text.Length)
					result = text.Remove(pos, 1);
			}
			else if (c != '\0' && (c >= ' ' || (multiline && c == '\n')) && (maxLength <= 0 || text.Length < maxLength))
			{
				result = text.Insert(pos, c.ToString());
				pos++;
			}
			else
			{
				return text;
			}
			e.Use();
			editor.content.text = result;
			editor.pos = editor.selectPos = pos;
			s_changed = true;
			return result;
		}

		// ---- the engine's GUI ----

		public static void Label(Rect position, string text)
		{
			Show(text);
		}

		public static void Label(Rect position, string text, GUIStyle style)
		{
			Show(text);
		}

		public static void Label(Rect position, GUIContent content)
		{
			Show(content.Caption);
		}

		public static void Box(Rect position, string text)
		{
			Show(text);
		}

		public static void Box(Rect position, string text, GUIStyle style)
		{
			Show(text);
		}

		public static void Box(Rect position, Texture image)
		{
		}

		public static bool Button(Rect position, string text, GUIStyle style)
		{
			return DoButton(position, Content(text));
		}

		public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount)
		{
			return DoSelection(selected, Contents(texts));
		}

		public static int SelectionGrid(Rect position, int selected, GUIContent[] content, int xCount, GUIStyle style)
		{
			return DoSelection(selected, content);
		}

		public static int SelectionGrid(Rect position, int selected, Texture[] images, int xCount, GUIStyle style)
		{
			return DoSelection(selected, Contents(images));
		}

		public static void DrawTexture(Rect position, Texture image)
		{
		}

		/// <summary>Calls the window's function now, inside the window's rect.</summary>
		public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
		{
			BeginArea(clientRect, text);
			try
			{
				func(id);
			}
			finally
			{
				EndArea();
			}
			return clientRect;
		}

		/// <summary>Windows are not dragged: there is no pointer to drag them with.</summary>
		public static void DragWindow(Rect position)
		{
		}

		public static void SetNextControlName(string name)
		{
			GUIUtility.s_nextName = name;
		}

		public static string GetNameOfFocusedControl()
		{
			string name;
			if (GUIUtility.keyboardControl != 0 && GUIUtility.s_names.TryGetValue(GUIUtility.keyboardControl, out name))
				return name;
			return string.Empty;
		}

		/// <summary>Gives the keyboard focus to the control of that name: now if it was drawn
		/// before, and again when it is next drawn, since controls drawn before it may change its
		/// id.</summary>
		public static void FocusControl(string name)
		{
			GUIUtility.s_focusRequest = null;
			if (string.IsNullOrEmpty(name))
			{
				GUIUtility.keyboardControl = 0;
				return;
			}
			foreach (KeyValuePair<int, string> entry in GUIUtility.s_names)
			{
				if (entry.Value == name && entry.Key <= GUIUtility.s_nextId)
					GUIUtility.keyboardControl = entry.Key;
			}
			GUIUtility.s_focusRequest = name;
		}

		public static void UnfocusWindow()
		{
			GUIUtility.keyboardControl = 0;
		}
	}
}
