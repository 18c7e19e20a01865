/*
 * Shows a modal OK/Cancel box. Show stores the texts, raises m_show and resets m_result to 0.
 * LockGUI disables the GUI drawn after it while the box is up. Display draws the window with the
 * GUI re-enabled, and a click sets m_result to 1 for OK or −1 for Cancel and hides the box.
 * Callers poll m_result.
 */
using UnityEngine;

public static class MessageBox
{
	public static bool m_show = false;
	private static string m_title;
	private static string m_text;
	private static bool m_cancel = false;
	private static System.Collections.IEnumerator m_callback = null;
	public static int m_result = 0;
	public static class ResultType { public const int None = 0; }

	public static void LockGUI()
	{
		bool guiEnabled = GUI.enabled;
		if (m_show)
		{
			GUI.enabled = false;
		}
		else
		{
			GUI.enabled &= guiEnabled;
		}
	}

	public static bool IsShowing()
	{
		return m_show;
	}

	public static void Show(string title, string text, bool cancel)
	{
		m_title = title;
		m_text = text;
		m_cancel = cancel;
		m_show = true;
		m_result = 0;
	}

	public static void Display()
	{
		if (m_show)
		{
			bool guiEnabled = GUI.enabled;
			GUI.enabled = true;
			// Centres a 460 × 130 window in the screen area left of a 310-wide strip on the right.
			Rect l_rect = new Rect((Screen.width - 310 - 460) * 0.5f, (Screen.height - 130) * 0.5f, 460, 130);
			GUILayout.BeginArea(l_rect, m_title, GUI.skin.window);
			GUILayout.BeginVertical();
			GUILayout.FlexibleSpace();
			GUILayout.Label(m_text);
			if (GUILayout.Button(Locale.Get("ID_OK")))
			{
				m_show = false;
				m_result = 1;
			}
			// The Cancel button exists only when Show was called with cancel set.
			if (m_cancel && GUILayout.Button(Locale.Get("ID_CANCEL")))
			{
				m_show = false;
				m_result = -1;
			}
			GUILayout.EndVertical();
			GUILayout.EndArea();
			GUI.enabled = guiEnabled;
		}
	}
}
