/*
 * Lets the player pick a campaign, a difficulty and a scenario, then sends the choice to a
 * receiver as a comma-separated option string and destroys itself. Start reads an optional
 * preselected campaign from m_options and calls Refresh. Refresh fills the campaign dropdown and
 * hands off to RefreshCampaign. RefreshCampaign builds the scenario grid from campaign data and
 * completion stats, or, for "custom", from local and workshop scenario files. Selecting a row goes
 * through OnSelectScenario, which updates the preview image and description text. OnSuccess turns
 * m_selectedCampaign and m_selectedScenario into a map file, an income multiplier and a scenario
 * key.
 */
using System;
using System.IO;
using UnityEngine;

[SettingsTarget]
public class CampaignDialog : DialogWindow
{
	/// <summary>
	/// Name of the message that OnSuccess sends to m_receiver, carrying the option string.
	/// </summary>
	public string m_successAction = "OnStart";

	public DialogWindow m_errorDialog;

	public DialogWindow m_confirmDialog;

	/// <summary>
	/// Opened when the last unlocked scenario of a campaign is found finished and that campaign has
	/// not yet been counted as completed.
	/// </summary>
	public DialogWindow m_okDialog;

	/// <summary>
	/// Shows m_texture, which holds either a built-in scenario's preview image or a scenario map's
	/// minimap.
	/// </summary>
	public UITexture m_imageTexture;

	public DropdownBox m_campaignDropdown;

	public DropdownBox m_difficultyDropdown;

	public ControlGrid m_scenarioArea;

	public UILabel m_scenarioLabel;

	/// <summary>
	/// Either one of m_campaignIDs or "custom"; Refresh replaces an unknown or null value with the
	/// first listed campaign.
	/// </summary>
	[Setting]
	private string m_selectedCampaign;

	/// <summary>
	/// The row parameter of the chosen scenario: a scenario name for real campaigns, a workshop
	/// string starting with ':' or a local file name without extension for custom.
	/// </summary>
	private string m_selectedScenario;

	/// <summary>
	/// Kept parallel to the campaign dropdown's options, so the dropdown's selected index maps
	/// straight to an ID.
	/// </summary>
	private string[] m_campaignIDs;

	private Texture2D m_texture;

	private UIPanel m_panel;

	/// <summary>
	/// Income percentage: OnSuccess writes 150 for easy, 100 for normal and 50 for hard, and
	/// Refresh maps any value above or below 100 back to easy or hard.
	/// </summary>
	[Setting]
	private int m_incomeMultiplier = 100;

	private void Start()
	{
		GlobalSettings.Register(this, SettingFlags.SessionOnly | SettingFlags.RangeCheck);
		// Copies the material so that assigning m_texture below changes only this dialog's image
		// and not other widgets that share the material.
		m_imageTexture.material = (Material)UnityEngine.Object.Instantiate(m_imageTexture.material);
		m_texture = new Texture2D(256, 256, TextureFormat.ARGB32, false, false);
		m_imageTexture.material.mainTexture = m_texture;
		m_panel = GetComponent<UIPanel>();
		if (m_options != null)
		{
			char[] separator = new char[1]
			{
				','
			};
			string[] options = Utilities.StringSplit(m_options, separator);
			foreach (string option in options)
			{
				// "transition=a<b" preselects campaign "a,b"; 11 is the length of the prefix, and
				// '<' is turned back into a comma because commas separate the options, the same
				// escaping OnSuccess uses.
				if (option.StartsWith("transition="))
				{
					m_selectedCampaign = option.Substring(11).Replace('<', ',');
				}
			}
		}
		Refresh();
	}

	protected override void OnDestroy()
	{
		GlobalSettings.Unregister(this);
		base.OnDestroy();
	}

	public void Refresh()
	{
		// Starts at 1 to reserve the final slot for the "custom" entry; stores holding 3 and 2
		// campaigns give 6 slots, with custom at index 5.
		int count = 1;
		foreach (CampaignDataStore campaignDataStore in DataStoreManager.campaignDataStores)
		{
			count += campaignDataStore.m_campaignInfo.Length;
		}
		m_campaignIDs = new string[count];
		string[] campaignNames = new string[count];
		// selectedIndex stays 0 when the saved campaign is unknown or null, so the first campaign is
		// selected.
		count = 0;
		int selectedIndex = 0;
		foreach (CampaignDataStore campaignDataStore in DataStoreManager.campaignDataStores)
		{
			foreach (CampaignDataStore.CampaignInfo campaignInfo in campaignDataStore.m_campaignInfo)
			{
				m_campaignIDs[count] = campaignInfo.m_name;
				campaignNames[count] = Locale.Get("CAMPAIGN_NAME_" + campaignInfo.m_name);
				if (m_selectedCampaign == campaignInfo.m_name)
				{
					selectedIndex = count;
				}
				count++;
			}
		}
		m_campaignIDs[count] = "custom";
		campaignNames[count] = Locale.Get("CAMPAIGN_NAME_custom");
		if (m_selectedCampaign == "custom")
		{
			selectedIndex = count;
		}
		count++;
		// Normalizes the selection to the ID actually shown, so RefreshCampaign never looks up an
		// unknown campaign.
		m_selectedCampaign = m_campaignIDs[selectedIndex];
		m_campaignDropdown.m_options = campaignNames;
		m_campaignDropdown.SetValue(selectedIndex);
		if (m_difficultyDropdown != null)
		{
			m_difficultyDropdown.m_options = new string[3]
			{
				Locale.Get("MENU_DIFFICULTY_EASY"),
				Locale.Get("MENU_DIFFICULTY_NORMAL"),
				Locale.Get("MENU_DIFFICULTY_HARD")
			};
			// Maps the saved multiplier to a dropdown index, the reverse of OnSuccess: 150 gives 0
			// (easy), 100 gives 1 (normal) and 50 gives 2 (hard).
			if (m_incomeMultiplier > 100)
			{
				m_difficultyDropdown.SetValue(0);
			}
			else if (m_incomeMultiplier < 100)
			{
				m_difficultyDropdown.SetValue(2);
			}
			else
			{
				m_difficultyDropdown.SetValue(1);
			}
		}
		RefreshCampaign();
	}

	private void RefreshCampaign()
	{
		if (m_selectedCampaign == "custom")
		{
			RefreshCustomCampaign();
		}
		else
		{
			RefreshRealCampaign();
		}
	}

	private void RefreshCustomCampaign()
	{
		// The lock is held for the whole refresh, and the finally block releases it even if
		// filling a row throws.
		StatManager.Lock();
		try
		{
			StatManager.Array scenariosCompleted = StatManager.Get<StatManager.Array>("scenarios-completed");
			// The row count must be final before m_scenarioArea.Refresh(), which creates
			// m_controls. Workshop rows fill indices first, then local files continue from rowIndex.
			m_scenarioArea.m_number = 0;
			bool[] os;
			string[] files = Singleton<CloudManager>.instance.GetFiles(Application.persistentDataPath + "/Scenarios", ".scenario", out os);
			m_scenarioArea.m_number += files.Length;
			string[] workshopFiles = Singleton<CloudManager>.instance.GetWorkshopFiles("scenario");
			m_scenarioArea.m_number += workshopFiles.Length;
			m_scenarioArea.Refresh();
			int rowIndex = 0;
			int selectedRow = -1;
			for (int i = 0; i < workshopFiles.Length; i++)
			{
				CampaignDialogRow row = m_scenarioArea.m_controls[rowIndex].GetComponent<CampaignDialogRow>();
				string workshopFile = workshopFiles[i];
				char[] separator = new char[1]
				{
					':'
				};
				// Workshop entries are ':'-separated and their third field is the display name;
				// entries with fewer fields show the raw string.
				string[] fields = workshopFile.Split(separator);
				// Completion keys carry a "workshop/" or "local/" prefix, matching the campaign
				// part of the scenario key that OnSuccess sends for custom scenarios.
				bool finished = scenariosCompleted.Get<StatManager.Long>("workshop/" + workshopFile).m_value > 0;
				// Checks the first unfinished row, or the last row if all are finished; with rows
				// finished, unfinished, unfinished, row 1 is checked.
				if (selectedRow == -1 && (!finished || rowIndex == m_scenarioArea.m_number - 1))
				{
					selectedRow = rowIndex;
				}
				row.m_checkbox.eventReceiver = base.gameObject;
				// Keeps the full workshop string; OnSelectScenario and OnSuccess tell workshop
				// entries from local ones by the leading ':'.
				row.m_checkbox.parameter = workshopFile;
				row.m_checkbox.ForceChecked(selectedRow == rowIndex);
				row.m_nameLabel.text = ((fields.Length >= 3) ? fields[2] : workshopFile);
				row.m_icon.spriteName = (finished ? "scenario-finished" : "scenario-notfinished");
				rowIndex++;
			}
			for (int j = 0; j < files.Length; j++)
			{
				CampaignDialogRow row = m_scenarioArea.m_controls[rowIndex].GetComponent<CampaignDialogRow>();
				string fileName = Path.GetFileNameWithoutExtension(files[j]);
				bool finished = scenariosCompleted.Get<StatManager.Long>("local/" + fileName).m_value > 0;
				if (selectedRow == -1 && (!finished || rowIndex == m_scenarioArea.m_number - 1))
				{
					selectedRow = rowIndex;
				}
				row.m_checkbox.eventReceiver = base.gameObject;
				row.m_checkbox.parameter = fileName;
				row.m_checkbox.ForceChecked(selectedRow == rowIndex);
				// A leading '*' marks local scenarios in the list.
				row.m_nameLabel.text = "*" + fileName;
				row.m_icon.spriteName = (finished ? "scenario-finished" : "scenario-notfinished");
				rowIndex++;
			}
		}
		finally
		{
			StatManager.Unlock();
		}
	}

	/// <summary>
	/// The requirement test runs twice and must stay identical. The first pass sizes the grid, the
	/// second fills m_controls[rowIndex], which would go out of range if the passes disagreed.
	/// </summary>
	private void RefreshRealCampaign()
	{
		CampaignDataStore.CampaignInfo campaignInfo = DataStoreManager.GetCampaignInfo(m_selectedCampaign);
		StatManager.Lock();
		try
		{
			StatManager.Array scenariosCompleted = StatManager.Get<StatManager.Array>("scenarios-completed");
			StatManager.Array campaignsCompleted = StatManager.Get<StatManager.Array>("campaigns-completed");
			m_scenarioArea.m_number = 0;
			for (int i = 0; i < campaignInfo.m_scenarios.Length; i++)
			{
				CampaignDataStore.ScenarioInfo scenarioInfo = campaignInfo.m_scenarios[i];
				bool unlocked = true;
				// m_requirePassed lists 1-based indices into m_scenarios; "1,3" keeps this
				// scenario hidden until scenarios[0] and scenarios[2] both have a count above 0
				// under "campaign/name".
				if (scenarioInfo.m_requirePassed != string.Empty)
				{
					char[] separator = new char[1]
					{
						','
					};
					string[] requiredIndices = Utilities.StringSplit(scenarioInfo.m_requirePassed, separator);
					foreach (string requiredIndex in requiredIndices)
					{
						string key = campaignInfo.m_scenarios[int.Parse(requiredIndex) - 1].m_name;
						if (scenariosCompleted.Get<StatManager.Long>(m_selectedCampaign + "/" + key).m_value <= 0)
						{
							unlocked = false;
						}
					}
				}
				if (unlocked)
				{
					m_scenarioArea.m_number++;
				}
			}
			m_scenarioArea.Refresh();
			int rowIndex = 0;
			int selectedRow = -1;
			for (int k = 0; k < campaignInfo.m_scenarios.Length; k++)
			{
				CampaignDataStore.ScenarioInfo scenarioInfo = campaignInfo.m_scenarios[k];
				bool unlocked = true;
				if (scenarioInfo.m_requirePassed != string.Empty)
				{
					char[] separator = new char[1]
					{
						','
					};
					string[] requiredIndices = Utilities.StringSplit(scenarioInfo.m_requirePassed, separator);
					foreach (string requiredIndex in requiredIndices)
					{
						string key = campaignInfo.m_scenarios[int.Parse(requiredIndex) - 1].m_name;
						if (scenariosCompleted.Get<StatManager.Long>(m_selectedCampaign + "/" + key).m_value <= 0)
						{
							unlocked = false;
						}
					}
				}
				if (!unlocked)
				{
					continue;
				}
				CampaignDialogRow row = m_scenarioArea.m_controls[rowIndex].GetComponent<CampaignDialogRow>();
				bool finished = scenariosCompleted.Get<StatManager.Long>(m_selectedCampaign + "/" + scenarioInfo.m_name).m_value > 0;
				// Uses the same selection rule as the custom list, so a selected row that is
				// finished means every unlocked scenario is finished.
				if (selectedRow == -1 && (!finished || rowIndex == m_scenarioArea.m_number - 1))
				{
					selectedRow = rowIndex;
					if (finished)
					{
						// Completion is counted once: the total under the empty key and the
						// per-campaign counter each rise by one, and the dialog opens only while
						// the per-campaign counter is 0 or less.
						StatManager.Long completedCounter = campaignsCompleted.Get<StatManager.Long>(m_selectedCampaign);
						if (completedCounter.m_value <= 0)
						{
							campaignsCompleted.Get<StatManager.Long>(string.Empty).Modify(false, 1L);
							completedCounter.Modify(false, 1L);
							m_okDialog.CreateInstance(null, "title=congratulations,text=campaigncompleted");
						}
					}
				}
				row.m_checkbox.eventReceiver = base.gameObject;
				row.m_checkbox.parameter = scenarioInfo.m_name;
				row.m_checkbox.ForceChecked(selectedRow == rowIndex);
				row.m_nameLabel.text = Locale.Get("SCENARIO_NAME_" + campaignInfo.m_name + "-" + scenarioInfo.m_name);
				row.m_icon.spriteName = (finished ? "scenario-finished" : "scenario-notfinished");
				rowIndex++;
			}
		}
		finally
		{
			StatManager.Unlock();
		}
	}

	private void OnCampaignChange()
	{
		// m_campaignIDs matches the dropdown options set in Refresh index for index.
		m_selectedCampaign = m_campaignIDs[m_campaignDropdown.m_selected];
		RefreshCampaign();
	}

	private void OnSelectScenario(string scenario)
	{
		m_selectedScenario = scenario;
		if (m_selectedCampaign != "custom")
		{
			CampaignDataStore.CampaignInfo campaignInfo = DataStoreManager.GetCampaignInfo(m_selectedCampaign);
			// A built-in scenario may have a PNG preview next to its data; without one, the
			// texture keeps its previous image.
			string path = Application.dataPath + "/Data/Scenarios/" + m_selectedCampaign + "/" + scenario + ".png";
			if (File.Exists(path))
			{
				byte[] data = File.ReadAllBytes(path);
				m_texture.LoadImage(data);
			}
			string mapName = string.Empty;
			// If several scenarios share a name, the map of the last match is used.
			for (int i = 0; i < campaignInfo.m_scenarios.Length; i++)
			{
				CampaignDataStore.ScenarioInfo scenarioInfo = campaignInfo.m_scenarios[i];
				if (scenarioInfo.m_name == scenario)
				{
					mapName = scenarioInfo.m_mapName;
				}
			}
			string scenarioLine = string.Format(Locale.Get("MENU_CAMPAIGN_SCENARIO_PATTERN"), Locale.Get("SCENARIO_NAME_" + campaignInfo.m_name + "-" + scenario));
			string locationLine = string.Format(Locale.Get("MENU_CAMPAIGN_LOCATION_PATTERN"), Locale.Get("MAP_NAME_" + mapName));
			m_scenarioLabel.text = scenarioLine + "\n" + locationLine;
		}
		else
		{
			string scenarioName = scenario;
			string mapname = string.Empty;
			// Workshop parameters start with ':' and go to the cloud reader as they are; local
			// ones are expanded to a path in the persistent Scenarios folder.
			if (scenario.StartsWith(":"))
			{
				char[] separator = new char[1]
				{
					':'
				};
				string[] fields = scenario.Split(separator);
				if (fields.Length >= 3)
				{
					scenarioName = fields[2];
				}
				GenerateMapTexture(scenario, out mapname, m_texture);
			}
			else
			{
				GenerateMapTexture(Application.persistentDataPath + "/Scenarios/" + scenario + ".scenario", out mapname, m_texture);
			}
			string scenarioLine = string.Format(Locale.Get("MENU_CAMPAIGN_SCENARIO_PATTERN"), scenarioName);
			string locationLine = string.Format(Locale.Get("MENU_CAMPAIGN_LOCATION_PATTERN"), mapname);
			m_scenarioLabel.text = scenarioLine + "\n" + locationLine;
		}
		// Toggling enabled runs the panel's disable and enable handling after the texture and
		// label have changed.
		m_panel.enabled = false;
		m_panel.enabled = true;
	}

	private void GenerateMapTexture(string filename, out string mapname, Texture2D texture)
	{
		string path = null;
		// Set first, so callers get an empty name when the scenario cannot be read or parsed.
		mapname = string.Empty;
		CloudStream cloudStream = Singleton<CloudManager>.instance.ReadFile(filename, 0);
		if (cloudStream != null)
		{
			try
			{
				ScenarioData scenarioData = (ScenarioData)DataSerializer.Deserialize(cloudStream, false, 1024, null);
				mapname = scenarioData.m_mapFileName;
				// "*name" is a map in the persistent Maps folder; a ':' string is a workshop path
				// used directly, with its third field as the name; a plain name is a built-in map,
				// localized when a MAP_NAME_ key exists.
				if (mapname.StartsWith("*"))
				{
					path = Application.persistentDataPath + "/Maps/" + mapname.Substring(1) + ".map";
				}
				else if (mapname.StartsWith(":"))
				{
					path = mapname;
					string[] fields = mapname.Split(':');
					if (fields.Length >= 3)
					{
						mapname = fields[2];
					}
				}
				else
				{
					path = Application.dataPath + "/Data/Maps/" + mapname + ".map";
					string localizedName = Locale.TryGet("MAP_NAME_" + mapname);
					if (localizedName != null)
					{
						mapname = localizedName;
					}
				}
			}
			catch (Exception ex)
			{
				AllaNia.Error(LogLevel.Core, "Loading scenario with file dialog failed: " + ex.Message + "\n" + ex.StackTrace);
			}
			finally
			{
				cloudStream.Close();
			}
		}
		// path stays null when the scenario could not be opened or failed before its map reference
		// was resolved, so no map is read.
		if (path == null)
		{
			return;
		}
		CloudStream mapStream = Singleton<CloudManager>.instance.ReadFile(path, 524288);
		if (mapStream == null)
		{
			return;
		}
		try
		{
			GameState.SerializableMetaData serializableMetaData = (GameState.SerializableMetaData)DataSerializer.Deserialize(mapStream, true, 4096, null);
			byte[] minimapData = serializableMetaData.m_minimapData;
			// Without minimap data, the texture keeps its previous image.
			if (minimapData != null)
			{
				texture.LoadImage(minimapData);
			}
		}
		catch (Exception ex)
		{
			AllaNia.Error(LogLevel.Core, "Generate map texture with file dialog failed: " + ex.Message + "\n" + ex.StackTrace);
		}
		finally
		{
			mapStream.Close();
		}
	}

	private void OnSubmit()
	{
		// Submitting and pressing OK both finish the dialog through OnSuccess.
		OnOK();
	}

	private void OnOK()
	{
		OnSuccess();
	}

	private void OnSuccess()
	{
		string campaign;
		string filename;
		if (m_selectedCampaign != "custom")
		{
			campaign = m_selectedCampaign;
			// The map comes from the selected scenario's m_mapName; if no scenario matches,
			// mapName stays empty.
			CampaignDataStore.CampaignInfo campaignInfo = DataStoreManager.GetCampaignInfo(m_selectedCampaign);
			string mapName = string.Empty;
			for (int i = 0; i < campaignInfo.m_scenarios.Length; i++)
			{
				CampaignDataStore.ScenarioInfo scenarioInfo = campaignInfo.m_scenarios[i];
				if (scenarioInfo.m_name == m_selectedScenario)
				{
					mapName = scenarioInfo.m_mapName;
				}
			}
			filename = Application.dataPath + "/Data/Maps/" + mapName + ".map";
			// Scenarios before the selected one that use the same map can supply a save in the
			// persistent Campaign folder, and the last save found wins; with A, B and C on one
			// map, C selected and saves for A and B, B's save loads.
			for (int j = 0; j < campaignInfo.m_scenarios.Length; j++)
			{
				CampaignDataStore.ScenarioInfo scenarioInfo = campaignInfo.m_scenarios[j];
				if (scenarioInfo.m_name == m_selectedScenario)
				{
					break;
				}
				if (scenarioInfo.m_mapName == mapName)
				{
					string path = Application.persistentDataPath + "/Campaign/" + m_selectedCampaign + "/" + scenarioInfo.m_name + ".save";
					if (Singleton<CloudManager>.instance.FileExists(path))
					{
						filename = path;
					}
				}
			}
			// Difficulty is written back only for real campaigns; custom scenarios send the
			// current multiplier.
			if (m_difficultyDropdown != null)
			{
				if (m_difficultyDropdown.m_selected == 0)
				{
					m_incomeMultiplier = 150;
				}
				else if (m_difficultyDropdown.m_selected == 1)
				{
					m_incomeMultiplier = 100;
				}
				else
				{
					m_incomeMultiplier = 50;
				}
			}
		}
		else
		{
			// Custom scenarios send an empty filename, and the scenario key alone identifies them,
			// prefixed like their completion stats.
			campaign = (m_selectedScenario.StartsWith(":") ? "workshop" : "local");
			filename = string.Empty;
		}
		// Commas inside values become '<' because commas separate options, giving for example
		// "filename=<path>,income=150,scenario=local/name".
		string options = "filename=" + filename.Replace(',', '<') + ",income=" + m_incomeMultiplier + ",scenario=" + (campaign + "/" + m_selectedScenario).Replace(',', '<');
		if (m_receiver != null)
		{
			m_receiver.SendMessage(m_successAction, options, SendMessageOptions.DontRequireReceiver);
		}
		// The dialog is destroyed whether or not a receiver exists.
		UnityEngine.Object.Destroy(base.gameObject);
	}

	private void OnCancel()
	{
		UnityEngine.Object.Destroy(base.gameObject);
	}
}
