// Stand-in for the engine's Input: keys, mouse buttons, the mouse position and axes, as the
// Player's input script drives them (lines `key NAME`, `type TEXT`, `mouse X Y`, `mousedown N`,
// `mouseup N`). A key pressed by the script is down (GetKeyDown) in the next frame, held (GetKey)
// in that frame, and up (GetKeyUp) in the frame after; the OnGUI pass of those frames gets the
// KeyDown and KeyUp events.
using System;
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
	public sealed class Input
	{
		private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
		private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
		private static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
		// what the script asked for since the last frame, applied at the start of the next one
		private static readonly List<KeyCode> s_pendingDown = new List<KeyCode>();
		private static readonly List<KeyCode> s_pendingUp = new List<KeyCode>();
		// keys tapped by `key`: pending, then down (this frame), then released (the next frame)
		private static readonly List<KeyCode> s_pendingTaps = new List<KeyCode>();
		private static readonly List<KeyCode> s_release = new List<KeyCode>();
		// events for the next OnGUI pass, and for the pass after it (the KeyUp of a tapped key)
		private static readonly List<Event> s_pendingEvents = new List<Event>();
		private static readonly List<Event> s_pendingLaterEvents = new List<Event>();
		private static readonly List<Event> s_laterEvents = new List<Event>();
		private static Vector3 s_mousePosition;
		private static Vector3 s_pendingMousePosition;
		private static Vector2 s_mouseDelta;

		public static Vector3 mousePosition
		{
			get { return s_mousePosition; }
		}

		public static bool anyKeyDown
		{
			get { return s_down.Count > 0; }
		}

		public static bool GetKey(KeyCode key)
		{
			return s_held.Contains(key);
		}

		public static bool GetKeyDown(KeyCode key)
		{
			return s_down.Contains(key);
		}

		public static bool GetKeyUp(KeyCode key)
		{
			return s_up.Contains(key);
		}

		/// <summary>The mouse axes move by a tenth of the pixels moved this frame; the scroll wheel
		/// is never turned.</summary>
		public static float GetAxis(string axisName)
		{
			switch (axisName)
			{
				case "Mouse X":
					return s_mouseDelta.x * 0.1f;
				case "Mouse Y":
					return s_mouseDelta.y * 0.1f;
				case "Mouse ScrollWheel":
					return 0f;
				default:
					throw new ArgumentException("Input Axis " + axisName + " is not setup.");
			}
		}

		public static void ResetInputAxes()
		{
			s_held.Clear();
			s_down.Clear();
			s_up.Clear();
			s_release.Clear();
			s_mouseDelta = Vector2.zero;
		}

		[Boot]
		internal static void Boot()
		{
			ResetInputAxes();
			s_pendingDown.Clear();
			s_pendingUp.Clear();
			s_pendingTaps.Clear();
			s_pendingEvents.Clear();
			s_pendingLaterEvents.Clear();
			s_laterEvents.Clear();
			s_mousePosition = s_pendingMousePosition = Vector3.zero;
			Engine.RegisterCommand("key", PressKey);
			Engine.RegisterCommand("type", TypeText);
			Engine.RegisterCommand("mouse", MoveMouse);
			Engine.RegisterCommand("mousedown", delegate(string n) { MouseButton(n, true); });
			Engine.RegisterCommand("mouseup", delegate(string n) { MouseButton(n, false); });
			Engine.BeforeFrame += NextFrame;
		}

		/// <summary>Advances the key states by one frame and hands this frame's events to Event.</summary>
		private static void NextFrame()
		{
			s_down.Clear();
			s_up.Clear();
			foreach (KeyCode key in s_release)
			{
				s_held.Remove(key);
				s_up.Add(key);
			}
			s_release.Clear();
			foreach (KeyCode key in s_pendingUp)
			{
				if (s_held.Remove(key))
					s_up.Add(key);
			}
			s_pendingUp.Clear();
			foreach (KeyCode key in s_pendingDown)
			{
				s_held.Add(key);
				s_down.Add(key);
			}
			s_pendingDown.Clear();
			foreach (KeyCode key in s_pendingTaps)
			{
				s_held.Add(key);
				s_down.Add(key);
				s_release.Add(key);
			}
			s_pendingTaps.Clear();
			s_mouseDelta = new Vector2(s_pendingMousePosition.x - s_mousePosition.x, s_pendingMousePosition.y - s_mousePosition.y);
			s_mousePosition = s_pendingMousePosition;
			Event.s_frameEvents.Clear();
			Event.s_frameEvents.AddRange(s_laterEvents);
			Event.s_frameEvents.AddRange(s_pendingEvents);
			s_laterEvents.Clear();
			s_laterEvents.AddRange(s_pendingLaterEvents);
			s_pendingEvents.Clear();
			s_pendingLaterEvents.Clear();
		}

		/// <summary>`key [shift+][ctrl+][alt+]NAME`: a press and, a frame later, a release.</summary>
		private static void PressKey(string rest)
		{
			string[] parts = rest.Trim().Split('+');
			EventModifiers modifiers = EventModifiers.None;
			List<KeyCode> keys = new List<KeyCode>();
			for (int i = 0; i < parts.Length - 1; i++)
			{
				switch (parts[i].Trim().ToLowerInvariant())
				{
					case "shift": modifiers |= EventModifiers.Shift; keys.Add(KeyCode.LeftShift); break;
					case "ctrl":
					case "control": modifiers |= EventModifiers.Control; keys.Add(KeyCode.LeftControl); break;
					case "alt": modifiers |= EventModifiers.Alt; keys.Add(KeyCode.LeftAlt); break;
					case "cmd":
					case "command": modifiers |= EventModifiers.Command; keys.Add(KeyCode.LeftCommand); break;
					default: Engine.Log("key: unknown modifier " + parts[i]); return;
				}
			}
			KeyCode key;
			string name = parts[parts.Length - 1].Trim();
			if (name.Length == 0 || char.IsDigit(name[0]) || !Enum.TryParse<KeyCode>(name, true, out key))
			{
				Engine.Log("key: unknown key " + name);
				return;
			}
			keys.Add(key);
			if (key >= KeyCode.F1 && key <= KeyCode.F15)
				modifiers |= EventModifiers.FunctionKey;
			s_pendingTaps.AddRange(keys);
			char character = CharacterOf(key, (modifiers & EventModifiers.Shift) != 0);
			s_pendingEvents.Add(Event.Key(EventType.KeyDown, key, character, modifiers));
			s_pendingLaterEvents.Add(Event.Key(EventType.KeyUp, key, character, modifiers));
		}

		/// <summary>The character a key types, or none.</summary>
		private static char CharacterOf(KeyCode key, bool shift)
		{
			if (key >= KeyCode.A && key <= KeyCode.Z)
				return shift ? char.ToUpperInvariant((char)key) : (char)key;
			if (key >= KeyCode.Space && key <= KeyCode.BackQuote && !shift)
				return (char)key;
			if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9)
				return (char)('0' + (key - KeyCode.Keypad0));
			switch (key)
			{
				case KeyCode.Return:
				case KeyCode.KeypadEnter: return '\n';
				case KeyCode.Tab: return '\t';
				default: return '\0';
			}
		}

		/// <summary>`type TEXT`: one KeyDown event with the character for each character.</summary>
		private static void TypeText(string text)
		{
			foreach (char c in text)
				s_pendingEvents.Add(Event.Key(EventType.KeyDown, KeyCode.None, c, char.IsUpper(c) ? EventModifiers.Shift : EventModifiers.None));
		}

		/// <summary>`mouse X Y`: screen pixels, origin bottom-left.</summary>
		private static void MoveMouse(string rest)
		{
			string[] parts = rest.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			float x, y;
			if (parts.Length != 2 || !float.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)
				|| !float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y))
			{
				Engine.Log("mouse: expected X Y, got " + rest);
				return;
			}
			Vector2 delta = new Vector2(x - s_pendingMousePosition.x, y - s_pendingMousePosition.y);
			s_pendingMousePosition = new Vector3(x, y, 0f);
			int button = -1;
			for (int b = 2; b >= 0; b--)
				if (s_held.Contains(KeyCode.Mouse0 + b) || s_pendingDown.Contains(KeyCode.Mouse0 + b))
					button = b;
			s_pendingEvents.Add(Event.Mouse(button >= 0 ? EventType.MouseDrag : EventType.MouseMove, Math.Max(button, 0), s_pendingMousePosition, new Vector2(delta.x, -delta.y)));
		}

		/// <summary>`mousedown N` / `mouseup N`: button N pressed or released at the mouse.</summary>
		private static void MouseButton(string rest, bool down)
		{
			int button;
			if (!int.TryParse(rest.Trim(), out button) || button < 0 || button > 6)
			{
				Engine.Log("mouse button: expected 0..6, got " + rest);
				return;
			}
			KeyCode key = KeyCode.Mouse0 + button;
			if (down)
				s_pendingDown.Add(key);
			else
				s_pendingUp.Add(key);
			s_pendingEvents.Add(Event.Mouse(down ? EventType.MouseDown : EventType.MouseUp, button, s_pendingMousePosition, Vector2.zero));
		}
	}
}
