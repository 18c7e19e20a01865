// Stand-in for the engine's GUIUtility: control ids, keyboard focus and the hot (pressed)
// control, per-control state objects, and GUI <-> screen points. Ids are handed out in drawing
// order, afresh for each event of the OnGUI pass, so a control keeps its id from pass to pass.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class GUIUtility
	{
		/// <summary>The last id handed out in this event.</summary>
		internal static int s_nextId;
		private static int s_keyboardControl;
		private static int s_hotControl;
		private static readonly Dictionary<int, object> s_stateObjects = new Dictionary<int, object>();
		/// <summary>The names set with GUI.SetNextControlName, by control id.</summary>
		internal static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
		internal static string s_nextName;
		internal static string s_focusRequest;
		/// <summary>Where the current window or area starts on the screen (GUI coordinates).</summary>
		internal static Vector2 s_offset;

		public static int keyboardControl
		{
			get { return s_keyboardControl; }
			set { s_keyboardControl = value; }
		}

		public static int hotControl
		{
			get { return s_hotControl; }
			set { s_hotControl = value; }
		}

		public static int GetControlID(FocusType focus)
		{
			int id = ++s_nextId;
			string name = s_nextName;
			s_nextName = null;
			if (name != null)
				s_names[id] = name;
			else
				s_names.Remove(id);
			if (name != null && name == s_focusRequest)
			{
				s_keyboardControl = id;
				s_focusRequest = null;
			}
			return id;
		}

		public static int GetControlID(int hint, FocusType focus)
		{
			return GetControlID(focus);
		}

		public static object GetStateObject(Type t, int controlID)
		{
			object state;
			if (!s_stateObjects.TryGetValue(controlID, out state) || state == null || state.GetType() != t)
			{
				state = Activator.CreateInstance(t);
				s_stateObjects[controlID] = state;
			}
			return state;
		}

		internal static object QueryStateObject(Type t, int controlID)
		{
			object state;
			return s_stateObjects.TryGetValue(controlID, out state) && state != null && state.GetType() == t ? state : null;
		}

		public static Vector2 GUIToScreenPoint(Vector2 guiPoint)
		{
			return guiPoint + s_offset;
		}

		public static Vector2 ScreenToGUIPoint(Vector2 screenPoint)
		{
			return screenPoint - s_offset;
		}

		/// <summary>A new event of the OnGUI pass: ids start again.</summary>
		internal static void BeginEvent()
		{
			// names of ids the last event did not reach belong to controls no longer drawn
			List<int> gone = new List<int>();
			foreach (int id in s_names.Keys)
			{
				if (id > s_nextId)
					gone.Add(id);
			}
			foreach (int id in gone)
				s_names.Remove(id);
			s_nextId = 0;
			s_nextName = null;
			s_offset = Vector2.zero;
		}

		[StandIn.Boot]
		internal static void Boot()
		{
			s_nextId = s_keyboardControl = s_hotControl = 0;
			s_stateObjects.Clear();
			s_names.Clear();
			s_nextName = s_focusRequest = null;
			s_offset = Vector2.zero;
		}
	}
}
