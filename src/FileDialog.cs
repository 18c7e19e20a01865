using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Dialog that picks a file in the player's data folder. Options: ok=message sent to the receiver
/// with the chosen path, type=open or save, dir=folder under the data folder, ext=extension. The
/// files found are listed (clicking one takes its name); a save may go to the cloud, which marks
/// the path with a leading '!'. An empty name is refused with the invalidfilename error.
/// </summary>
public class FileDialog : DialogWindow
{
	public UILabel m_titleLabel;
	public ControlGrid m_fileGrid;
	public UIInput m_nameInput;
	public Checkbox m_cloudCheckbox;
	public DialogWindow m_errorDialog;

	private string m_okAction;
	private bool m_save;
	private string m_dir = string.Empty;
	private string m_ext = string.Empty;
	private string[] m_files;
	private bool[] m_cloudFiles;

	void Start()
	{
		if (m_options != null) {
			foreach (string opt in Utilities.StringSplit(m_options, ',')) {
				if (opt.StartsWith("ok=")) {
					m_okAction = opt.Substring(3);
				} else if (opt.StartsWith("type=")) {
					m_save = opt.Substring(5) == "save";
				} else if (opt.StartsWith("dir=")) {
					m_dir = opt.Substring(4).Replace('<', ',');
				} else if (opt.StartsWith("ext=")) {
					m_ext = opt.Substring(4);
				}
			}
		}
		m_titleLabel.text = Locale.Get(m_save ? "MENU_SAVEFILE_TITLE" : "MENU_OPENFILE_TITLE");
		m_files = Singleton<CloudManager>.instance.GetFiles(Application.persistentDataPath + "/" + m_dir, m_ext, out m_cloudFiles);
		m_fileGrid.m_number = m_files.Length;
		m_fileGrid.Refresh();
		for (int i = 0; i < m_files.Length; i++) {
			m_files[i] = Path.GetFileNameWithoutExtension(m_files[i]);
			Button button = m_fileGrid.m_controls[i].GetComponent<Button>();
			button.m_target = gameObject;
			button.m_event = "OnFilePress";
			button.m_parameter = i.ToString();
			button.GetComponentInChildren<UILabel>().text = m_files[i];
		}
		if (m_cloudCheckbox != null)
			m_cloudCheckbox.gameObject.SetActiveRecursively(m_save);
		UICamera.selectedObject = m_nameInput.gameObject;
	}

	void OnFilePress(string parameter)
	{
		int i = int.Parse(parameter);
		m_nameInput.text = m_files[i];
		if (m_cloudCheckbox != null)
			m_cloudCheckbox.isChecked = m_cloudFiles[i];
	}

	void OnOK()
	{
		string name = StripName(m_nameInput.text).Trim();
		if (name.Length == 0) {
			m_errorDialog.CreateInstance(gameObject, "text=invalidfilename");
			return;
		}
		string path = Application.persistentDataPath + "/" + m_dir + "/" + name + m_ext;
		if (m_save && m_cloudCheckbox != null && m_cloudCheckbox.isChecked)
			path = "!" + path;
		if (m_receiver != null && m_okAction != null)
			m_receiver.SendMessage(m_okAction, path, SendMessageOptions.DontRequireReceiver);
		Destroy(gameObject);
	}

	void OnCancel()
	{
		Destroy(gameObject);
	}

	/// <summary>
	/// The ids of the session's players, sorted and joined by '-', to name the files of this group
	/// of players.
	/// </summary>
	public static string GetPlayerIDs()
	{
		List<string> ids = new List<string>();
		Networking.Player[] players = Singleton<Networking>.instance.m_players;
		if (players != null) {
			foreach (Networking.Player player in players) {
				if (player != null)
					ids.Add(StripName(player.m_id));
			}
		}
		ids.Sort(string.CompareOrdinal);
		return string.Join("-", ids.ToArray());
	}

	/// <summary>The name without the characters a file name may not hold here: path characters,
	/// '!' (the cloud mark) and ':' (the workshop mark) among them.</summary>
	private static string StripName(string name)
	{
		string result = string.Empty;
		foreach (char c in name) {
			if ("\\/:*?!\"<>|{}".IndexOf(c) < 0)
				result += c;
		}
		return result;
	}
}
