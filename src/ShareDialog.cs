/*
 * Collects a title, description and visibility for sharing one file to the Steam Workshop, then
 * publishes it or updates an earlier upload. Start reads the filename and type from m_options, and
 * when a published file already points at this file's workshop copy, it prefills the fields from
 * it. Update follows the color reported by m_colorTest to track hovering over the link text, and
 * UpdateInfoText recolors that text. OnOK checks the title, then either publishes or asks for
 * confirmation and updates through OnConfirmOK.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;

public class ShareDialog : DialogWindow
{
	// ########## SUBSCENES #########

	public DialogWindow m_errorDialog;
	public DialogWindow m_confirmDialog;

	// ########## VISUAL/UI COMPONENTS #########
	
	public UIInput m_nameInput;
	
	public UIInput m_descInput;
	
	public Button m_okButton;
	
	public Button m_cancelButton;
	
	public DropdownBox m_visibilityDropdown;
	
	public UILabel m_infoLabel;

	public VertexColorTest m_colorTest;
	
	// ########## INTERNAL VARIABLES #########
	
	private string m_fileName = string.Empty;

	private string m_type = string.Empty;

	private ulong m_fileID = 0;

	private bool m_alreadyShared = false;
	
	/// <summary>
	/// OnOK rejects any title that contains one of these characters.
	/// </summary>
	private char[] m_invalidChars = new char[]{ '\\', '/', ':', '*', '?', '!', '"', '<', '>', '|', '{', '}' };

	private bool m_hoverLink = false;

	// ########## MONOBEHAVIOUR METHODS #########
	
	private void Start()
	{
		if (m_options != null)
		{
			string[] parameters = Utilities.StringSplit(m_options, ',');
			foreach (string parameter in parameters)
			{
				if (parameter.StartsWith("filename="))
				{
					// '<' turns back into commas, which the sender replaced so the value survives
					// the split on ','.
					m_fileName = parameter.Substring(9).Replace('<', ',');
				}
				else if (parameter.StartsWith("type="))
				{
					m_type = parameter.Substring(5);
				}
			}
		}

		m_nameInput.text = Path.GetFileNameWithoutExtension(m_fileName);

		m_visibilityDropdown.m_options = new string[3];
		for (int i = 0; i < 3; i++)
		{
			m_visibilityDropdown.m_options[i] = Locale.Get("SHARING_VISIBILITY_" + i);
		}
		m_visibilityDropdown.SetValue(0);

		// Published files are matched by their copy path under Workshop/<user id>/, so only the
		// file-name part of m_fileName matters.
		string workshopFileName = Application.persistentDataPath + "/Workshop/" + Singleton<SteamManager>.instance.SteamInterface.User.GetSteamID().AsUInt64 + "/" + Path.GetFileName(m_fileName);
		foreach (KeyValuePair<ulong, SteamManager.WorkshopFile> current in Singleton<SteamManager>.instance.PublishedFiles)
		{
			if (current.Value.m_file == workshopFileName)
			{
				m_fileID = current.Key;
				m_alreadyShared = true;

				m_nameInput.text = current.Value.m_name;
				m_descInput.text = current.Value.m_desc;
				m_visibilityDropdown.SetValue((int)current.Value.m_visibility);

				break;
			}
		}

		UpdateInfoText();
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
	}

	private void Update()
	{
		bool hover = m_hoverLink;

		if (m_colorTest.m_currentColor.a != 0f)
		{
			// Each channel is rounded to 0..255 (e.g. 0.5 becomes 128) and packed as 0xRRGGBB, to
			// compare against the two link colors that UpdateInfoText writes.
			uint red = (uint)(m_colorTest.m_currentColor.r * 255f + 0.5f);
			uint green = (uint)(m_colorTest.m_currentColor.g * 255f + 0.5f);
			uint blue = (uint)(m_colorTest.m_currentColor.b * 255f + 0.5f);

			uint pixel = (red << 16) | (green << 8) | blue;
			if (pixel == 0x00ff00)
			{
				hover = true;
			}
			else if (pixel == 0x00ffff)
			{
				hover = true;
			}
			else
			{
				hover = false;
			}
		}
		else
		{
			hover = false;
		}

		// The label is rebuilt only when the hover state changes, not on every frame.
		if (m_hoverLink != hover)
		{
			m_hoverLink = hover;
			UpdateInfoText();
		}
	}

	private void UpdateInfoText()
	{
		string info = Locale.Get("SHARING_INFO_TEXT");
		info = info.Replace("{b}", m_hoverLink ? "[00FFFF]" : "[00FF00]");
		info = info.Replace("{/b}", "[-]");

		m_infoLabel.text = info;
	}

	// ########## EVENT METHODS #########


	private void OnInfoAreaClick()
	{
		if (m_hoverLink)
		{
			Singleton<SteamManager>.instance.SteamInterface.Friends.ActivateGameOverlayToWebPage("http://steamcommunity.com/sharedfiles/workshoplegalagreement");
		}
	}

	private void OnOK()
	{
		string name = m_nameInput.text;
		string desc = m_descInput.text;

		if (name.Trim() == string.Empty || (name.IndexOfAny(m_invalidChars) != -1))
		{
			m_errorDialog.CreateInstance(gameObject, "text=invalidsharetitle");
			return;
		}

		string workshopDir = Application.persistentDataPath + "/Workshop/" + Singleton<SteamManager>.instance.SteamInterface.User.GetSteamID().AsUInt64 + "/";
		string workshopFile = workshopDir + Path.GetFileName(m_fileName);
		string previewFile = workshopDir + m_type + ".png";

		// An earlier upload needs confirmation first; OnConfirmOK then updates it by m_fileID with
		// the current inputs.
		if (m_alreadyShared)
		{
			m_confirmDialog.CreateInstance(gameObject, "text=alreadyshared,ok=OnConfirmOK");
		}
		else
		{
			SteamManager.WorkshopFile info;
			info.m_name = name;
			info.m_desc = desc;
			info.m_file = workshopFile;
			info.m_previewFile = previewFile;
			info.m_publishState = 0;
			// A new upload starts with empty handle and IDs; its preview path is <type>.png in the
			// same workshop folder.
			info.m_handle = ManagedSteam.SteamTypes.UGCHandle.Invalid;
			info.m_tags = m_type;
			info.m_visibility = (ManagedSteam.SteamTypes.RemoteStoragePublishedFileVisibility)m_visibilityDropdown.m_selected;
			info.m_publishID = 0;

			Singleton<SteamManager>.instance.PublishFile(m_fileName, info);

			Destroy(gameObject);
		}
	}

	private void OnConfirmOK()
	{
		string name = m_nameInput.text;
		string desc = m_descInput.text;
		ManagedSteam.SteamTypes.RemoteStoragePublishedFileVisibility visibility = (ManagedSteam.SteamTypes.RemoteStoragePublishedFileVisibility)m_visibilityDropdown.m_selected;

		Singleton<SteamManager>.instance.UpdatePublishedFile(m_fileName, m_fileID, name, desc, visibility);
		
		Destroy(gameObject);
	}
	
	private void OnCancel()
	{
		Destroy(gameObject);
	}
}
