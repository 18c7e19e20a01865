/*
 * Provides a modal file picker for opening or saving. Show fetches the matching files from
 * CloudManager, strips their extensions and preselects a given name. Display draws the list, plus
 * a name field and cloud toggle when saving. On OK it hands confirmation to MessageBox, or sets
 * MessageBox.m_result to 1 directly when no prompt is needed. While waiting it draws only the
 * message box. A positive result returns true with an OpenSaveInfo and closes the panel, while
 * Cancel in the box returns to the list.
 */
using System.IO;
using UnityEngine;

public static class OpenSavePanel
{
	public class OpenSaveInfo
	{
		public string m_fileName;
		public string m_extension;
		public bool m_open;
		public bool m_cloud;
	}

	public static bool m_show = false;
	private static bool m_open;
	private static string m_path;
	private static string m_extension;
	private static bool m_cloud = false;

	/// <summary>
	/// Parallel to m_fileNames: entry i tells whether file i is in the cloud.
	/// </summary>
	private static bool[] m_cloudFiles;
	private static string[] m_fileNames;
	/// <summary>
	/// −1 means nothing is selected.
	/// </summary>
	private static int m_selected = -1;
	private static string m_text = string.Empty;
	private static Vector2 m_scroll = Vector2.zero;
	/// <summary>
	/// 0 while browsing, 1 while waiting for the MessageBox result.
	/// </summary>
	private static int m_okPressed = 0;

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

	public static void Show(bool open, string path, string extension, string selected)
	{
		m_text = string.Empty;
		m_selected = -1;
		m_path = path;
		m_extension = extension;
		m_show = true;
		m_open = open;
		m_scroll = Vector2.zero;
		m_cloud = false;
		m_okPressed = 0;
		m_fileNames = Singleton<CloudManager>.instance.GetFiles(m_path, m_extension, out m_cloudFiles);
		for (int i = 0; i < m_fileNames.Length; i++)
		{
			m_fileNames[i] = Path.GetFileNameWithoutExtension(m_fileNames[i]);
			// If several entries share the name, the last one wins.
			if (m_fileNames[i] == selected)
			{
				m_selected = i;
				m_text = m_fileNames[i];
				m_cloud = m_cloudFiles[i];
			}
		}
	}

	public static void Hide()
	{
		m_show = false;
	}

	public static bool Display(out OpenSaveInfo info)
	{
		info = null;

		if (m_show)
		{
			bool guiEnabled = GUI.enabled;
			GUI.enabled = true;
			if (m_okPressed == 0)
			{
				Rect l_rect = new Rect((Screen.width - 310 - 460) * 0.5f, (Screen.height - 630) * 0.5f, 460, 630);
				GUILayout.BeginArea(l_rect, Locale.Get(m_open ? "MENU_OPENFILE_TITLE" : "MENU_SAVEFILE_TITLE"), GUI.skin.window);
				m_scroll = GUILayout.BeginScrollView(m_scroll);
				if (m_fileNames.Length > 0)
				{
					int oldSelected = m_selected;
					// Forcing index 0 while oldSelected is −1 makes the change check below copy
					// the first file's name and cloud flag.
					if (m_selected == -1)
					{
						m_selected = 0;
					}
					m_selected = GUILayout.SelectionGrid(m_selected, m_fileNames, 1, "SelectionGrid");
					if (m_selected != oldSelected)
					{
						m_text = m_fileNames[m_selected];
						m_cloud = m_cloudFiles[m_selected];
					}
				}
				GUILayout.EndScrollView();

				GUILayout.BeginHorizontal();
				if (!m_open)
				{
					// Limits the name to 64 characters.
					string l_fileName = GUILayout.TextField(m_text, 64, GUILayout.Width(150));
					if (l_fileName != m_text)
					{
						// remove invalid path characters in the filename
						l_fileName = l_fileName.Replace("\\", string.Empty);
						l_fileName = l_fileName.Replace("/", string.Empty);
						l_fileName = l_fileName.Replace(":", string.Empty);
						l_fileName = l_fileName.Replace("*", string.Empty);
						l_fileName = l_fileName.Replace("?", string.Empty);
						l_fileName = l_fileName.Replace("!", string.Empty);
						l_fileName = l_fileName.Replace("\"", string.Empty);
						l_fileName = l_fileName.Replace("<", string.Empty);
						l_fileName = l_fileName.Replace(">", string.Empty);
						l_fileName = l_fileName.Replace("|", string.Empty);
						l_fileName = l_fileName.Replace("{", string.Empty);
						l_fileName = l_fileName.Replace("}", string.Empty);
						m_text = l_fileName;
					}
					m_cloud = GUILayout.Toggle(m_cloud, Locale.Get("UILABEL_Save to cloud"));
				}
				if (GUILayout.Button(Locale.Get("UILABEL_CancelButton")))
				{
					m_show = false;
				}
				if (GUILayout.Button(Locale.Get("UILABEL_OK")))
				{
					if (m_text == string.Empty)
					{
						MessageBox.Show(Locale.Get("UILABEL_ERROR"), Locale.Get("GUI_dialog-invalidfilename"), false);
					}
					else
					{
						if (m_open)
						{
							// Opening always asks for confirmation.
							MessageBox.Show(Locale.Get("ID_LOAD_FILE"), Locale.Get("ID_CHANGES_WILL_BE_LOST"), true);
						}
						else if (Singleton<CloudManager>.instance.FileExists(m_path + "/" + m_text + m_extension))
						{
							MessageBox.Show(Locale.Get("ID_OVERWRITE_FILE"), Locale.Get("ID_PREVIOUS_CONTENT_WILL_BE_LOST"), true);
						}
						else
						{
							// No prompt is needed, so a faked OK lets the block below finish in
							// this same frame.
							MessageBox.m_result = 1;
						}
						m_okPressed = 1;
					}
				}
				GUILayout.EndHorizontal();

				GUILayout.EndArea();
			}

			if (m_okPressed != 0)
			{
				MessageBox.Display();
				// After Show, m_result is 0 until a button is clicked, so neither branch runs
				// while the box is open.
				if (MessageBox.m_result > 0)
				{
					info = new OpenSaveInfo();
					info.m_open = m_open;
					info.m_extension = m_extension;
					info.m_fileName = m_text;
					// The cloud flag is only meaningful for saves.
					info.m_cloud = m_cloud && !m_open;
					m_okPressed = 0;
					m_show = false;
					// Restores the caller's GUI.enabled before the early return.
					GUI.enabled = guiEnabled;
					return true;
				}
				else if (MessageBox.m_result < 0)
				{
					// Cancel goes back to the file list and keeps the typed name.
					m_okPressed = 0;
				}
			}

			GUI.enabled = guiEnabled;
		}
		return false;
	}
}
