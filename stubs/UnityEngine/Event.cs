// Stand-in for the engine's Event, EventType, EventModifiers and FocusType: the events of the
// immediate-mode GUI pass. Each frame the OnGUI pass gets a Layout event, then the input events
// the Player's script queued for this frame (see Input), then a Repaint event.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum EventType
	{
		MouseDown = 0,
		MouseUp = 1,
		MouseMove = 2,
		MouseDrag = 3,
		KeyDown = 4,
		KeyUp = 5,
		ScrollWheel = 6,
		Repaint = 7,
		Layout = 8,
		DragUpdated = 9,
		DragPerform = 10,
		Ignore = 11,
		Used = 12,
		ValidateCommand = 13,
		ExecuteCommand = 14,
		DragExited = 15,
		ContextClick = 16,
		mouseDown = 0,
		mouseUp = 1,
		mouseMove = 2,
		mouseDrag = 3,
		keyDown = 4,
		keyUp = 5,
		scrollWheel = 6,
		repaint = 7,
		layout = 8,
		used = 12
	}

	[System.Flags]
	public enum EventModifiers
	{
		None = 0,
		Shift = 1,
		Control = 2,
		Alt = 4,
		Command = 8,
		Numeric = 16,
		CapsLock = 32,
		FunctionKey = 64
	}

	public enum FocusType
	{
		Native = 0,
		Keyboard = 1,
		Passive = 2
	}

	public sealed class Event
	{
		private static Event s_current;
		/// <summary>The input events of this frame, filled by Input at the start of the frame.</summary>
		internal static readonly List<Event> s_frameEvents = new List<Event>();

		private EventType m_type;
		private KeyCode m_keyCode;
		private char m_character;
		private EventModifiers m_modifiers;
		private Vector2 m_mousePosition;
		private Vector2 m_delta;
		private int m_button;
		/// <summary>For a click the script made on a GUI control by its caption.</summary>
		internal string m_clickCaption;

		public Event()
		{
		}

		public static Event current
		{
			get { return s_current; }
			set { s_current = value; }
		}

		public EventType type { get { return m_type; } set { m_type = value; } }
		public KeyCode keyCode { get { return m_keyCode; } set { m_keyCode = value; } }
		public char character { get { return m_character; } set { m_character = value; } }
		public EventModifiers modifiers { get { return m_modifiers; } set { m_modifiers = value; } }
		/// <summary>GUI coordinates: origin top-left.</summary>
		public Vector2 mousePosition { get { return m_mousePosition; } set { m_mousePosition = value; } }
		public Vector2 delta { get { return m_delta; } set { m_delta = value; } }
		public int button { get { return m_button; } set { m_button = value; } }

		public bool shift
		{
			get { return (m_modifiers & EventModifiers.Shift) != 0; }
		}

		public bool control
		{
			get { return (m_modifiers & EventModifiers.Control) != 0; }
		}

		public bool isKey
		{
			get { return m_type == EventType.KeyDown || m_type == EventType.KeyUp; }
		}

		public bool isMouse
		{
			get { return m_type >= EventType.MouseDown && m_type <= EventType.MouseDrag; }
		}

		public void Use()
		{
			if (m_type != EventType.Repaint && m_type != EventType.Layout)
				m_type = EventType.Used;
		}

		/// <summary>The type as one control sees it: key events reach only the control with the
		/// keyboard focus, mouse-up and drag events only the hot control while one is hot.</summary>
		public EventType GetTypeForControl(int controlID)
		{
			if (isKey && GUIUtility.keyboardControl != controlID)
				return EventType.Ignore;
			if ((m_type == EventType.MouseUp || m_type == EventType.MouseDrag) && GUIUtility.hotControl != 0 && GUIUtility.hotControl != controlID)
				return EventType.Ignore;
			return m_type;
		}

		public override string ToString()
		{
			return "Event:" + m_type + (isKey ? " " + m_keyCode + " '" + m_character + "' " + m_modifiers : string.Empty);
		}

		internal static Event Key(EventType type, KeyCode key, char character, EventModifiers modifiers)
		{
			Event e = new Event();
			e.m_type = type;
			e.m_keyCode = key;
			e.m_character = character;
			e.m_modifiers = modifiers;
			return e;
		}

		/// <summary>A mouse event at a screen position (origin bottom-left, as Input has it).</summary>
		internal static Event Mouse(EventType type, int button, Vector3 screenPosition, Vector2 delta)
		{
			Event e = new Event();
			e.m_type = type;
			e.m_button = button;
			e.m_mousePosition = new Vector2(screenPosition.x, Screen.height - screenPosition.y);
			e.m_delta = delta;
			return e;
		}

		/// <summary>The events of this frame for the OnGUI pass; each becomes current in turn.</summary>
		internal static IEnumerable<Event> StandInGuiEvents()
		{
			List<Event> events = new List<Event>();
			events.Add(Mouse(EventType.Layout, 0, Input.mousePosition, Vector2.zero));
			events.AddRange(s_frameEvents);
			events.AddRange(GUI.ClickEvents());
			events.Add(Mouse(EventType.Repaint, 0, Input.mousePosition, Vector2.zero));
			s_frameEvents.Clear();
			foreach (Event e in events)
			{
				GUI.BeginEvent(e);
				s_current = e;
				yield return e;
			}
			s_current = null;
			GUI.EndFrame();
		}
	}
}
