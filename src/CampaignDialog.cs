using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Dialog listing every campaign plus a trailing "custom" entry. On success it sends a
/// comma-separated option string to m_receiver and destroys itself.
/// </summary>
[SettingsTarget]
public class CampaignDialog : DialogWindow
{
	public string m_successAction = "OnStart";

	public DialogWindow m_errorDialog;

	public DialogWindow m_confirmDialog;

	public DialogWindow m_okDialog;

	public UITexture m_imageTexture;

	public DropdownBox m_campaignDropdown;

	public DropdownBox m_difficultyDropdown;

	public ControlGrid m_scenarioArea;

	public UILabel m_scenarioLabel;

	[Setting]
	private string m_selectedCampaign;

	private string m_selectedScenario;

	private string[] m_campaignIDs;

	private Texture2D m_texture;

	private UIPanel m_panel;

	[Setting]
	private int m_incomeMultiplier = 100;

	private void Start()
	{
		GlobalSettings.Register(this, SettingFlags.SessionOnly | SettingFlags.RangeCheck);
		// Works on a copy of the material so assigning m_texture does not change the shared
		// material asset used by other widgets.
		m_imageTexture.material = (Material)UnityEngine.Object.Instantiate(m_imageTexture.material);
		// LoadImage later resizes this texture to the loaded image, so 256x256 is only the
		// starting size.
		m_texture = new Texture2D(256, 256, TextureFormat.ARGB32, false, false);
		m_imageTexture.material.mainTexture = m_texture;
		m_panel = GetComponent<UIPanel>();
		if (m_options != null)
		{
			string text = m_options;
			char[] separator = new char[1]
			{
				','
			};
			string[] array = Utilities.StringSplit(text, separator);
			foreach (string text2 in array)
			{
				// "transition=" preselects a campaign; 11 is the length of that prefix. '<' is
				// turned back into ',' because the options themselves are comma-separated,
				// matching the encoding in OnSuccess.
				if (text2.StartsWith("transition="))
				{
					m_selectedCampaign = text2.Substring(11).Replace('<', ',');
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
		// Starts at 1 to reserve the last slot for "custom". For example, stores holding 3 and 2
		// campaigns give 6 entries.
		int num = 1;
		CampaignDataStore[] campaignDataStores = DataStoreManager.campaignDataStores;
		foreach (CampaignDataStore campaignDataStore in campaignDataStores)
		{
			num += campaignDataStore.m_campaignInfo.Length;
		}
		m_campaignIDs = new string[num];
		string[] array = new string[num];
		// num2 stays 0 when the saved campaign is unknown or null, so the first campaign is
		// selected.
		num = 0;
		int num2 = 0;
		CampaignDataStore[] campaignDataStores2 = DataStoreManager.campaignDataStores;
		foreach (CampaignDataStore campaignDataStore2 in campaignDataStores2)
		{
			CampaignDataStore.CampaignInfo[] campaignInfo = campaignDataStore2.m_campaignInfo;
			foreach (CampaignDataStore.CampaignInfo campaignInfo2 in campaignInfo)
			{
				m_campaignIDs[num] = campaignInfo2.m_name;
				array[num] = Locale.Get("CAMPAIGN_NAME_" + campaignInfo2.m_name);
				if (m_selectedCampaign == campaignInfo2.m_name)
				{
					num2 = num;
				}
				num++;
			}
		}
		m_campaignIDs[num] = "custom";
		array[num] = Locale.Get("CAMPAIGN_NAME_custom");
		if (m_selectedCampaign == "custom")
		{
			num2 = num;
		}
		num++;
		// Normalises the saved value to an existing ID so RefreshCampaign never looks up a missing
		// campaign.
		m_selectedCampaign = m_campaignIDs[num2];
		m_campaignDropdown.m_options = array;
		m_campaignDropdown.SetValue(num2);
		if (m_difficultyDropdown != null)
		{
			m_difficultyDropdown.m_options = new string[3]
			{
				Locale.Get("MENU_DIFFICULTY_EASY"),
				Locale.Get("MENU_DIFFICULTY_NORMAL"),
				Locale.Get("MENU_DIFFICULTY_HARD")
			};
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
		// Stats stay locked while completion flags are read; finally releases the lock even if a
		// row throws.
		StatManager.Lock();
		try
		{
			StatManager.Array array = StatManager.Get<StatManager.Array>("scenarios-completed");
			// The row count must be final before m_scenarioArea.Refresh(), which creates
			// m_controls. Workshop rows fill indices first, then local files continue from num.
			m_scenarioArea.m_number = 0;
			bool[] os;
			string[] files = Singleton<CloudManager>.instance.GetFiles(Application.persistentDataPath + "/Scenarios", ".scenario", out os);
			m_scenarioArea.m_number += files.Length;
			string[] workshopFiles = Singleton<CloudManager>.instance.GetWorkshopFiles("scenario");
			m_scenarioArea.m_number += workshopFiles.Length;
			m_scenarioArea.Refresh();
			int num = 0;
			int num2 = -1;
			for (int i = 0; i < workshopFiles.Length; i++)
			{
				CampaignDialogRow component = m_scenarioArea.m_controls[num].GetComponent<CampaignDialogRow>();
				string text = workshopFiles[i];
				char[] separator = new char[1]
				{
					':'
				};
				string[] array2 = text.Split(separator);
				bool flag = array.Get<StatManager.Long>("workshop/" + text).m_value > 0;
				// Preselects the first unfinished scenario across both lists, or the very last row
				// if all are finished.
				if (num2 == -1 && (!flag || num == m_scenarioArea.m_number - 1))
				{
					num2 = num;
				}
				component.m_checkbox.eventReceiver = base.gameObject;
				component.m_checkbox.parameter = text;
				component.m_checkbox.ForceChecked(num2 == num);
				// Workshop IDs are ':'-separated; the third field is the display name when
				// present.
				component.m_nameLabel.text = ((array2.Length >= 3) ? array2[2] : text);
				component.m_icon.spriteName = (flag ? "scenario-finished" : "scenario-notfinished");
				num++;
			}
			for (int j = 0; j < files.Length; j++)
			{
				CampaignDialogRow component2 = m_scenarioArea.m_controls[num].GetComponent<CampaignDialogRow>();
				string text2 = Path.GetFileNameWithoutExtension(files[j]);
				bool flag2 = array.Get<StatManager.Long>("local/" + text2).m_value > 0;
				if (num2 == -1 && (!flag2 || num == m_scenarioArea.m_number - 1))
				{
					num2 = num;
				}
				component2.m_checkbox.eventReceiver = base.gameObject;
				component2.m_checkbox.parameter = text2;
				component2.m_checkbox.ForceChecked(num2 == num);
				component2.m_nameLabel.text = "*" + text2;
				component2.m_icon.spriteName = (flag2 ? "scenario-finished" : "scenario-notfinished");
				num++;
			}
		}
		finally
		{
			StatManager.Unlock();
		}
	}

	/// <summary>
	/// The requirement test runs twice and must stay identical. The first pass sizes the grid, the
	/// second fills m_controls[num], which would go out of range if the passes disagreed.
	/// </summary>
	private void RefreshRealCampaign()
	{
		CampaignDataStore.CampaignInfo campaignInfo = DataStoreManager.GetCampaignInfo(m_selectedCampaign);
		StatManager.Lock();
		try
		{
			StatManager.Array array = StatManager.Get<StatManager.Array>("scenarios-completed");
			StatManager.Array array2 = StatManager.Get<StatManager.Array>("campaigns-completed");
			m_scenarioArea.m_number = 0;
			for (int i = 0; i < campaignInfo.m_scenarios.Length; i++)
			{
				CampaignDataStore.ScenarioInfo scenarioInfo = campaignInfo.m_scenarios[i];
				bool flag = true;
				// m_requirePassed holds 1-based scenario indices, for example "1,3" needs
				// scenarios[0] and scenarios[2] completed. int.Parse throws on a non-numeric
				// entry.
				if (scenarioInfo.m_requirePassed != string.Empty)
				{
					string text = scenarioInfo.m_requirePassed;
					char[] separator = new char[1]
					{
						','
					};
					string[] array3 = Utilities.StringSplit(text, separator);
					foreach (string obj in array3)
					{
						string key = campaignInfo.m_scenarios[int.Parse(obj) - 1].m_name;
						if (array.Get<StatManager.Long>(m_selectedCampaign + "/" + key).m_value <= 0)
						{
							flag = false;
						}
					}
				}
				if (flag)
				{
					m_scenarioArea.m_number++;
				}
			}
			m_scenarioArea.Refresh();
			int num = 0;
			int num2 = -1;
			for (int k = 0; k < campaignInfo.m_scenarios.Length; k++)
			{
				CampaignDataStore.ScenarioInfo scenarioInfo2 = campaignInfo.m_scenarios[k];
				bool flag2 = true;
				if (scenarioInfo2.m_requirePassed != string.Empty)
				{
					string text2 = scenarioInfo2.m_requirePassed;
					char[] separator2 = new char[1]
					{
						','
					};
					string[] array4 = Utilities.StringSplit(text2, separator2);
					foreach (string obj2 in array4)
					{
						string key2 = campaignInfo.m_scenarios[int.Parse(obj2) - 1].m_name;
						if (array.Get<StatManager.Long>(m_selectedCampaign + "/" + key2).m_value <= 0)
						{
							flag2 = false;
						}
					}
				}
				if (!flag2)
				{
					continue;
				}
				CampaignDialogRow component = m_scenarioArea.m_controls[num].GetComponent<CampaignDialogRow>();
				bool flag3 = array.Get<StatManager.Long>(m_selectedCampaign + "/" + scenarioInfo2.m_name).m_value > 0;
				if (num2 == -1 && (!flag3 || num == m_scenarioArea.m_number - 1))
				{
					num2 = num;
					// Reached only when every visible scenario is finished and this is the last
					// row. Completion is counted once: per campaign, and in the total under the
					// empty key. The <= 0 check stops the dialog from repeating.
					if (flag3)
					{
						StatManager.Long @long = array2.Get<StatManager.Long>(m_selectedCampaign);
						if (@long.m_value <= 0)
						{
							array2.Get<StatManager.Long>(string.Empty).Modify(false, 1L);
							@long.Modify(false, 1L);
							m_okDialog.CreateInstance(null, "title=congratulations,text=campaigncompleted");
						}
					}
				}
				component.m_checkbox.eventReceiver = base.gameObject;
				component.m_checkbox.parameter = scenarioInfo2.m_name;
				component.m_checkbox.ForceChecked(num2 == num);
				component.m_nameLabel.text = Locale.Get("SCENARIO_NAME_" + campaignInfo.m_name + "-" + scenarioInfo2.m_name);
				component.m_icon.spriteName = (flag3 ? "scenario-finished" : "scenario-notfinished");
				num++;
			}
		}
		finally
		{
			StatManager.Unlock();
		}
	}

	private void OnCampaignChange()
	{
		// m_campaignIDs is index-aligned with the dropdown options built in Refresh.
		m_selectedCampaign = m_campaignIDs[m_campaignDropdown.m_selected];
		RefreshCampaign();
	}

	private void OnSelectScenario(string scenario)
	{
		m_selectedScenario = scenario;
		if (m_selectedCampaign != "custom")
		{
			CampaignDataStore.CampaignInfo campaignInfo = DataStoreManager.GetCampaignInfo(m_selectedCampaign);
			// The preview image is optional; without it the texture keeps the previous image.
			string path = Application.dataPath + "/Data/Scenarios/" + m_selectedCampaign + "/" + scenario + ".png";
			if (File.Exists(path))
			{
				byte[] data = File.ReadAllBytes(path);
				m_texture.LoadImage(data);
			}
			string empty = string.Empty;
			for (int i = 0; i < campaignInfo.m_scenarios.Length; i++)
			{
				CampaignDataStore.ScenarioInfo scenarioInfo = campaignInfo.m_scenarios[i];
				if (scenarioInfo.m_name == scenario)
				{
					empty = scenarioInfo.m_mapName;
				}
			}
			string text = string.Format(Locale.Get("MENU_CAMPAIGN_SCENARIO_PATTERN"), Locale.Get("SCENARIO_NAME_" + campaignInfo.m_name + "-" + scenario));
			string text2 = string.Format(Locale.Get("MENU_CAMPAIGN_LOCATION_PATTERN"), Locale.Get("MAP_NAME_" + empty));
			m_scenarioLabel.text = text + "\n" + text2;
		}
		else
		{
			string empty2 = scenario;
			string mapname = string.Empty;
			// Workshop scenarios start with ':' and the whole ID is passed as the file name. Local
			// ones are resolved under persistentDataPath/Scenarios.
			if (scenario.StartsWith(":"))
			{
				char[] separator = new char[1]
				{
					':'
				};
				string[] array = scenario.Split(separator);
				if (array.Length >= 3)
				{
					empty2 = array[2];
				}
				GenerateMapTexture(scenario, out mapname, m_texture);
			}
			else
			{
				GenerateMapTexture(Application.persistentDataPath + "/Scenarios/" + scenario + ".scenario", out mapname, m_texture);
			}
			string text3 = string.Format(Locale.Get("MENU_CAMPAIGN_SCENARIO_PATTERN"), empty2);
			string text4 = string.Format(Locale.Get("MENU_CAMPAIGN_LOCATION_PATTERN"), mapname);
			m_scenarioLabel.text = text3 + "\n" + text4;
		}
		m_panel.enabled = false;
		m_panel.enabled = true;
	}

	/// <summary>
	/// Reads the scenario to find its map, then loads that map's minimap into texture. A '*' prefix
	/// means a user map, ':' a workshop ID (third field shown as name), otherwise a bundled map
	/// with a localized name when one exists. Failures are logged and leave texture unchanged.
	/// </summary>
	private void GenerateMapTexture(string filename, out string mapname, Texture2D texture)
	{
		string path = null;
		mapname = string.Empty;
		CloudStream cloudStream = Singleton<CloudManager>.instance.ReadFile(filename, 0);
		if (cloudStream != null)
		{
			try
			{
				ScenarioData scenarioData = (ScenarioData)DataSerializer.Deserialize(cloudStream, false, 1024, null);
				mapname = scenarioData.m_mapFileName;
				if (mapname.StartsWith("*"))
				{
					path = Application.persistentDataPath + "/Maps/" + mapname.Substring(1) + ".map";
				}
				else if (mapname.StartsWith(":"))
				{
					path = mapname;
					string[] array = mapname.Split(':');
					if (array.Length >= 3)
					{
						mapname = array[2];
					}
				}
				else
				{
					path = Application.dataPath + "/Data/Maps/" + mapname + ".map";
					string text = Locale.TryGet("MAP_NAME_" + mapname);
					if (text != null)
					{
						mapname = text;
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
		// path stays null when the scenario could not be read or parsed.
		if (path == null)
		{
			return;
		}
		CloudStream cloudStream2 = Singleton<CloudManager>.instance.ReadFile(path, 524288);
		if (cloudStream2 == null)
		{
			return;
		}
		try
		{
			GameState.SerializableMetaData serializableMetaData = (GameState.SerializableMetaData)DataSerializer.Deserialize(cloudStream2, true, 4096, null);
			byte[] minimapData = serializableMetaData.m_minimapData;
			if (minimapData != null)
			{
				texture.LoadImage(minimapData);
			}
		}
		catch (Exception ex2)
		{
			AllaNia.Error(LogLevel.Core, "Generate map texture with file dialog failed: " + ex2.Message + "\n" + ex2.StackTrace);
		}
		finally
		{
			cloudStream2.Close();
		}
	}

	private void OnSubmit()
	{
		OnOK();
	}

	private void OnOK()
	{
		OnSuccess();
	}

	private void OnSuccess()
	{
		string text;
		string text2;
		if (m_selectedCampaign != "custom")
		{
			text = m_selectedCampaign;
			CampaignDataStore.CampaignInfo campaignInfo = DataStoreManager.GetCampaignInfo(m_selectedCampaign);
			string empty = string.Empty;
			for (int i = 0; i < campaignInfo.m_scenarios.Length; i++)
			{
				CampaignDataStore.ScenarioInfo scenarioInfo = campaignInfo.m_scenarios[i];
				if (scenarioInfo.m_name == m_selectedScenario)
				{
					empty = scenarioInfo.m_mapName;
				}
			}
			text2 = Application.dataPath + "/Data/Maps/" + empty + ".map";
			// Continues a campaign: if an earlier scenario on the same map left a save, play
			// starts from it instead of the fresh map. The loop stops at the selected scenario, so
			// the latest earlier save wins.
			for (int j = 0; j < campaignInfo.m_scenarios.Length; j++)
			{
				CampaignDataStore.ScenarioInfo scenarioInfo2 = campaignInfo.m_scenarios[j];
				if (scenarioInfo2.m_name == m_selectedScenario)
				{
					break;
				}
				if (scenarioInfo2.m_mapName == empty)
				{
					string path = Application.persistentDataPath + "/Campaign/" + m_selectedCampaign + "/" + scenarioInfo2.m_name + ".save";
					if (Singleton<CloudManager>.instance.FileExists(path))
					{
						text2 = path;
					}
				}
			}
			if (m_difficultyDropdown != null)
			{
				// Easy sends 150, Normal 100, Hard 50.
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
			// Custom scenarios report "workshop" or "local" as the campaign and pass no map file.
			text = (m_selectedScenario.StartsWith(":") ? "workshop" : "local");
			text2 = string.Empty;
		}
		// Values get ',' replaced by '<' because the receiver splits on commas, e.g.
		// "filename=/x/a.map,income=100,scenario=camp/s1".
		string text3 = "filename=" + text2.Replace(',', '<') + ",income=" + m_incomeMultiplier + ",scenario=" + (text + "/" + m_selectedScenario).Replace(',', '<');
		if (m_receiver != null)
		{
			m_receiver.SendMessage(m_successAction, text3, SendMessageOptions.DontRequireReceiver);
		}
		UnityEngine.Object.Destroy(base.gameObject);
	}

	private void OnCancel()
	{
		UnityEngine.Object.Destroy(base.gameObject);
	}
}
