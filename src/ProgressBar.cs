/*
 * Shows a modal progress window. Show opens or updates the title, message and completion fraction,
 * but the start time is recorded only on the first Show. Increment adds either a given step or the
 * one stored by SetIncrementStep. Hide logs the elapsed seconds and closes the window, and Display
 * draws a bar texture scaled by the fraction. The fraction and step are volatile, so they can be
 * updated from other threads while the GUI reads them.
 */
using System;
using System.Security.Cryptography;
using UnityEngine;

public static class ProgressBar
{
	public static bool m_show = false;
	private static string m_title;
	private static string m_display;
	/// <summary>
	/// A fraction of the bar width, so 0.5 fills half of it.
	/// </summary>
	private static volatile float m_percentComplete;
	private static volatile float m_step;
	private static Texture m_progressBarTex = null;
	private static int m_timeStart;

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

	public static void Show(string titleString, string displayString, float percentComplete)
	{
		if (!m_show)
		{
			// Milliseconds. A Show call while the bar is already up keeps the original start time.
			m_timeStart = Environment.TickCount;
		}
		m_title = titleString;
		m_display = displayString;
		m_percentComplete = percentComplete;
		m_show = true;
	}

	public static void Show(string titleString, string displayString)
	{
		if (!m_show)
		{
			m_timeStart = Environment.TickCount;
		}
		m_title = titleString;
		m_display = displayString;
		m_percentComplete = 0;
		m_show = true;
	}

	public static void Increment(float step)
	{
		m_percentComplete += step;
	}

	public static void SetIncrementStep(float step)
	{
		m_step = step;
	}

	public static void Increment()
	{
		m_percentComplete += m_step;
	}

	public static void Hide()
	{
		if (m_show)
		{
			// Converts milliseconds to seconds, e.g. 2500 becomes 2.5.
			AllaNia.Log(LogLevel.Editor, "Processing took " + (Environment.TickCount - m_timeStart) / 1000.0f + " seconds");
		}
		m_show = false;
	}

	public static void Display()
	{
		// The texture loads on the first Display call, even when the bar is hidden.
		if (m_progressBarTex == null)
		{
			m_progressBarTex = (Texture)Resources.Load("Editors/ProgressBar");
		}

		if (m_show)
		{
			bool guiEnabled = GUI.enabled;
			GUI.enabled = true;
			Rect l_rect = new Rect((Screen.width - 310 - 460) * 0.5f, (Screen.height - 130) * 0.5f, 460, 130);
			GUILayout.BeginArea(l_rect, m_title, GUI.skin.window);
			GUILayout.BeginVertical();
			GUILayout.FlexibleSpace();
			GUILayout.Label(m_display);
			GUILayout.FlexibleSpace();
			GUILayout.Box(string.Empty);
			// Draws the fill inside the layout rectangle of the empty box, shrunk by
			// Utilities.ShrinkRect.
			Rect l_progressRect = GUILayoutUtility.GetLastRect();
			l_progressRect = Utilities.ShrinkRect(l_progressRect, 3);
			l_progressRect.width *= m_percentComplete;
			GUI.DrawTexture(l_progressRect, m_progressBarTex);
			GUILayout.FlexibleSpace();
			GUILayout.EndVertical();
			GUILayout.EndArea();
			GUI.enabled = guiEnabled;
		}
	}
}
