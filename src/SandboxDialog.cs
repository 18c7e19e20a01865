/*
 * Lets the player pick a map and game settings, then turns them into one comma-separated option
 * string and hands it on. Start registers the dialog's [Setting] fields with GlobalSettings and
 * calls Refresh. Refresh lists built-in, workshop and cloud maps as checkbox tiles with minimap
 * thumbnails, and sets every control from those fields. Choosing a tile goes through OnSelectFile,
 * which records m_selected and shows that map's minimap, while the mode, goal and limit handlers
 * update their fields as the controls change. OnSuccess reads the other controls back into the
 * fields, sends the options to the lobby dialog or to the receiver, saves settings and destroys
 * the dialog.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;

[SettingsTarget]
public class SandboxDialog : DialogWindow
{
	// ########## SUBSCENES #########

	public DialogWindow m_errorDialog;
	public DialogWindow m_confirmDialog;
	public DialogWindow m_lobbyDialog;

	// ########## VISUAL/UI COMPONENTS #########
	
	public UILabel m_titleLabel;

	public UITexture m_minimapTexture;
	
	public ControlGrid m_filesArea;

	/// <summary>
	/// Refresh labels indices 0 to 8 and OnSuccess maps the same index to company and player
	/// counts, so the array order must match both.
	/// </summary>
	public Checkbox[] m_modeButtons;
	
	public UILabel m_mapNameLabel;

	public DropdownBox m_goalDropdown;

	public DropdownBox m_limitDropdown;

	public DropdownBox m_difficultyDropdown;

	public DropdownMultiBox m_rulesetDropdown;

	public SliderBar m_goalSlider;

	public Checkbox m_growthCheckbox;

	public Checkbox m_loansCheckbox;

	public Checkbox m_objectivesCheckbox;

	public Checkbox m_unlimitedCheckbox;

	public Checkbox m_privateCheckbox;
	
	// ########## INTERNAL VARIABLES #########
	
	public bool m_multiplayer = false;
	
	/// <summary>
	/// Reused for every preview; LoadImage in GenerateMapTexture replaces its contents and size
	/// with the file's minimap.
	/// </summary>
	private Texture2D m_mapTexture;
	private Material m_material;
	private UIPanel m_panel;
	private UIPanel m_filesPanel;
	/// <summary>
	/// Runs parallel to the ruleset dropdown options: workshop entries keep their full string and
	/// cloud entries keep their bare file name. These keys are what m_rulesets stores.
	/// </summary>
	private string[] m_rulesetFileNames;

	[Setting]
	private string m_selected = string.Empty;

	[Setting]
	private int m_selectedMode = 0;

	[Setting]
	private int m_selectedGoal = 1;

	[Setting]
	private int m_goalTarget = 200000;

	/// <summary>
	/// Values offered by the limit dropdown, where 0 shows the 'none' label. m_selectedLimit stores
	/// a value from this table, not an index.
	/// </summary>
	private int[] m_timeLimits = new int[] {
		0, 5, 10, 15, 20, 30, 45, 60, 90, 120
	};

	[Setting]
	private int m_selectedLimit = 0;

	/// <summary>
	/// This field and the other 0/100 fields below hold 100 normally and 0 when the matching
	/// checkbox is ticked.
	/// </summary>
	[Setting]
	private int m_cityGrowth = 100;

	[Setting]
	private int m_spendMultiplier = 100;

	/// <summary>
	/// Holds 150, 100 or 50 from the difficulty dropdown; Refresh derives the dropdown choice back
	/// from it.
	/// </summary>
	[Setting]
	private int m_incomeMultiplier = 100;

	[Setting]
	private int m_randomObjectives = 100;

	[Setting]
	private int m_loans = 100;

	/// <summary>
	/// Ticked entries of m_rulesetFileNames, joined with '|'.
	/// </summary>
	[Setting]
	private string m_rulesets = string.Empty;

	[Setting]
	private int m_private = 0;

	// ########## PROPERTIES #########
	
	public string m_successAction = "OnStart";
	
	// ########## MONOBEHAVIOUR METHODS #########

	private void Start()
	{
		// Registration happens before Refresh, which reads the [Setting] fields to preselect
		// controls; OnDestroy unregisters.
		GlobalSettings.Register(this, SettingFlags.Global | SettingFlags.Storage);	

		m_mapTexture = new Texture2D(256, 256, TextureFormat.RGBA32, false);

		m_panel = this.GetComponent<UIPanel>();
		m_filesPanel = m_filesArea.GetComponent<UIPanel>();

		Refresh();
	}
	
	protected override void OnDestroy()
	{
		GlobalSettings.Unregister(this);

		base.OnDestroy();
	}

	// ########## REFRESHING TOOLS #########

	public void Refresh()
	{
		string[] mapLocalNames;
		bool[] mapLocalWorkshopped;
		bool[] mapEmbeddedWorkshopped;
		string[] mapCloudNames;
		string[] mapWorkshopNames;

		// The tile count is the sum of the three sources, and ControlGrid.Refresh runs before the
		// loops below index m_controls.
		m_filesArea.m_number = 0;

		mapCloudNames = Singleton<CloudManager>.instance.GetFiles(Application.persistentDataPath + "/Maps", ".map", out mapLocalWorkshopped);
		m_filesArea.m_number += mapCloudNames.Length;

		mapLocalNames = Singleton<CloudManager>.instance.GetFiles(Application.dataPath + "/Data/Maps", ".map", out mapEmbeddedWorkshopped);
		m_filesArea.m_number += mapLocalNames.Length;
		
		mapWorkshopNames = Singleton<CloudManager>.instance.GetWorkshopFiles("map");
		m_filesArea.m_number += mapWorkshopNames.Length;
		
		m_filesArea.Refresh();

		// One tile index shared by all three loops, so tiles run built-in first, then workshop,
		// then cloud.
		int x = 0;
		bool found = false;
		if (mapLocalNames != null)
		{
			for (int i = 0; i < mapLocalNames.Length; i++) {
				string name = Path.GetFileNameWithoutExtension(mapLocalNames[i]);

				Checkbox cb = m_filesArea.m_controls[x].GetComponent<Checkbox>();
				// The tile's map key becomes its parameter, the same string that OnSelectFile
				// stores in m_selected.
				cb.eventReceiver = gameObject;
				cb.parameter = name;
				
				UILabel label = m_filesArea.m_controls[x].GetComponentInChildren<UILabel>();
				label.text = Locale.Get("MAP_NAME_" + name);

				UITexture texture = m_filesArea.m_controls[x].GetComponentInChildren<UITexture>();
				// Each tile gets its own material copy, so setting mainTexture changes only this
				// thumbnail.
				texture.material = Object.Instantiate(texture.material) as Material;
				
				Texture2D map = new Texture2D(32, 32, TextureFormat.RGBA32, true);
				if (GenerateMapTexture(Application.dataPath + "/Data/Maps/" + mapLocalNames[i], map))
				{
					texture.material.mainTexture = map;
				}
				else
				{
					texture.material.mainTexture = null;
				}
				
				// A stored selection that still exists is selected again, which also rebuilds the
				// large preview.
				if (name == m_selected)
				{
					OnSelectFile(name);
					found = true;
				}
				
				cb.ForceChecked(name == m_selected);
				
				x++;
			}
		}

		if (mapWorkshopNames != null)
		{
			for (int i = 0; i < mapWorkshopNames.Length; i++) {
				// Workshop entries are colon-separated; the third field is the label when present,
				// otherwise the whole string is. The whole string is both the key and the path.
				string[] details = mapWorkshopNames[i].Split(':');
				string file = mapWorkshopNames[i];

				Checkbox cb = m_filesArea.m_controls[x].GetComponent<Checkbox>();
				cb.eventReceiver = gameObject;
				cb.parameter = file;
				
				UILabel label = m_filesArea.m_controls[x].GetComponentInChildren<UILabel>();
				label.text = details.Length >= 3 ? details[2] : file;

				UITexture texture = m_filesArea.m_controls[x].GetComponentInChildren<UITexture>();
				texture.material = Object.Instantiate(texture.material) as Material;
				
				Texture2D map = new Texture2D(32, 32, TextureFormat.RGBA32, true);
				if (GenerateMapTexture(file, map))
				{
					texture.material.mainTexture = map;
				}
				else
				{
					texture.material.mainTexture = null;
				}
				
				if (file == m_selected)
				{
					OnSelectFile(file);
					found = true;
				}
				
				cb.ForceChecked(file == m_selected);
				
				x++;
			}
		}

		if (mapCloudNames != null)
		{
			for (int i = 0; i < mapCloudNames.Length; i++) {
				// The '*' prefix marks a cloud map in both key and label; GetFileName strips it to
				// rebuild the path, e.g. "*mine" becomes persistentDataPath + "/Maps/mine.map".
				string name = "*" + Path.GetFileNameWithoutExtension(mapCloudNames[i]);

				Checkbox cb = m_filesArea.m_controls[x].GetComponent<Checkbox>();
				cb.eventReceiver = gameObject;
				cb.parameter = name;
				
				UILabel label = m_filesArea.m_controls[x].GetComponentInChildren<UILabel>();
				label.text = name;
				
				UITexture texture = m_filesArea.m_controls[x].GetComponentInChildren<UITexture>();
				texture.material = Object.Instantiate(texture.material) as Material;
				
				Texture2D map = new Texture2D(32, 32, TextureFormat.RGBA32, true);
				if (GenerateMapTexture(Application.persistentDataPath + "/Maps/" + mapCloudNames[i], map))
				{
					texture.material.mainTexture = map;
				}
				else
				{
					texture.material.mainTexture = null;
				}
				
				if (name == m_selected)
				{
					OnSelectFile(name);
					found = true;
				}
				
				cb.ForceChecked(name == m_selected);
				
				x++;
			}
		}

		// When the stored key matched no tile, the first tile is selected instead.
		if (!found)
		{
			Checkbox cb = m_filesArea.m_controls[0].GetComponent<Checkbox>();
			OnSelectFile(cb.parameter);
			cb.ForceChecked(true);
		}

		// mode setup
		if (m_modeButtons != null && m_modeButtons.Length > 0)
		{
			// Assumes at least nine buttons whenever the array is non-empty.
			m_modeButtons[0].GetComponentInChildren<UILabel>().text = string.Format(Locale.Get("MENU_MODE_COMPETITIVE_PATTERN"), 2);
			m_modeButtons[1].GetComponentInChildren<UILabel>().text = string.Format(Locale.Get("MENU_MODE_COMPETITIVE_PATTERN"), 3);
			m_modeButtons[2].GetComponentInChildren<UILabel>().text = string.Format(Locale.Get("MENU_MODE_COMPETITIVE_PATTERN"), 4);
			m_modeButtons[3].GetComponentInChildren<UILabel>().text = string.Format(Locale.Get("MENU_MODE_TEAMPLAY2_PATTERN"), 2);
			m_modeButtons[4].GetComponentInChildren<UILabel>().text = string.Format(Locale.Get("MENU_MODE_TEAMPLAY3_PATTERN"), 2);
			m_modeButtons[5].GetComponentInChildren<UILabel>().text = string.Format(Locale.Get("MENU_MODE_TEAMPLAY2_PATTERN"), 3);
			m_modeButtons[6].GetComponentInChildren<UILabel>().text = string.Format(Locale.Get("MENU_MODE_COOPERATIVE_PATTERN"), 2);
			m_modeButtons[7].GetComponentInChildren<UILabel>().text = string.Format(Locale.Get("MENU_MODE_COOPERATIVE_PATTERN"), 3);
			m_modeButtons[8].GetComponentInChildren<UILabel>().text = string.Format(Locale.Get("MENU_MODE_COOPERATIVE_PATTERN"), 4);

			for (int i = 0; i < m_modeButtons.Length; i++) {
				m_modeButtons[i].ForceChecked(i == m_selectedMode);
			}
		}

		if (m_goalDropdown != null)
		{
			m_goalDropdown.m_options = new string[2];
			m_goalDropdown.m_options[0] = Locale.Get("MENU_HOSTGAME_GOAL_0");
			m_goalDropdown.m_options[1] = Locale.Get("MENU_HOSTGAME_GOAL_1");
			m_goalDropdown.SetValue(m_selectedGoal);
		}

		if (m_goalSlider != null)
		{
			// The stored target is clamped into the slider range, and OnSuccess saves the clamped
			// value back.
			m_goalSlider.m_value = Mathf.Clamp(m_goalTarget, m_goalSlider.m_min, m_goalSlider.m_max);
		}

		if (m_limitDropdown != null)
		{
			// Fallback index: a stored limit missing from the table, e.g. 25, matches no entry, so
			// the dropdown shows entry 5 and m_selectedLimit becomes 30.
			int index = 5;
			m_limitDropdown.m_options = new string[m_timeLimits.Length];
			string labelPattern = Locale.Get("MENU_SANDBOX_TIMELIMIT_PATTERN");
			for (int j = 0; j < m_timeLimits.Length; j++)
			{
				if (m_timeLimits[j] == 0)
				{
					m_limitDropdown.m_options[j] = Locale.Get("MENU_SANDBOX_TIMELIMIT_NONE");
				}
				else
				{
					m_limitDropdown.m_options[j] = string.Format(labelPattern, m_timeLimits[j]);
				}

				if (m_timeLimits[j] == m_selectedLimit)
				{
					index = j;
				}
			}

			m_selectedLimit = m_timeLimits[index];
			m_limitDropdown.SetValue(index);
		}

		if (m_difficultyDropdown != null)
		{
			m_difficultyDropdown.m_options = new string[3];
			m_difficultyDropdown.m_options[0] = Locale.Get("MENU_DIFFICULTY_EASY");
			m_difficultyDropdown.m_options[1] = Locale.Get("MENU_DIFFICULTY_NORMAL");
			m_difficultyDropdown.m_options[2] = Locale.Get("MENU_DIFFICULTY_HARD");

			// Difficulty is kept only as an income multiplier: above 100 shows easy, below shows
			// hard, exactly 100 normal.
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
		
		if (m_rulesetDropdown != null)
		{	
			bool[] mapCloud;
			// Reuses the map arrays for the ruleset lists.
			mapCloudNames = Singleton<CloudManager>.instance.GetFiles(Application.persistentDataPath + "/Rulesets", ".ruleset", out mapCloud);
			mapWorkshopNames = Singleton<CloudManager>.instance.GetWorkshopFiles("ruleset");

			string[] labels = new string[mapCloudNames.Length + mapWorkshopNames.Length];
			bool[] selections = new bool[mapCloudNames.Length + mapWorkshopNames.Length];
			m_rulesetFileNames = new string[mapCloudNames.Length + mapWorkshopNames.Length];

			// Workshop rulesets fill the first slots and cloud rulesets follow with '*' added to
			// their labels, keeping labels, selections and m_rulesetFileNames aligned.
			int k = 0;
			for (int i = 0; i < mapWorkshopNames.Length; i++)
			{
				m_rulesetFileNames[k] = mapWorkshopNames[i];

				string[] details = mapWorkshopNames[i].Split(':');
				labels[k] = details.Length >= 3 ? details[2] : mapWorkshopNames[i];

				k++;
			}

			for (int i = 0; i < mapCloudNames.Length; i++)
			{
				string name = Path.GetFileNameWithoutExtension(mapCloudNames[i]);

				m_rulesetFileNames[k] = name;

				labels[k] = "*" + name;

				k++;
			}

			if (m_rulesets != null)
			{
				// An option is ticked only if its key appears in the saved '|' list. Saved keys
				// with no current option are dropped when OnSuccess rebuilds m_rulesets.
				HashSet<string> hashset = new HashSet<string>(Utilities.StringSplit(m_rulesets, '|'));
				for (int i = 0; i < selections.Length; i++)
				{
					selections[i] = hashset.Contains(m_rulesetFileNames[i]);
				}
			}

			m_rulesetDropdown.m_options = labels;
			m_rulesetDropdown.m_selected = selections;
			m_rulesetDropdown.UpdateValue();
		}

		if (m_growthCheckbox != null)
		{
			// These checkboxes show the disabling state, so ticked means the field is 0; the
			// private checkbox is the reverse.
			m_growthCheckbox.ForceChecked(m_cityGrowth == 0);
		}

		if (m_objectivesCheckbox != null)
		{
			m_objectivesCheckbox.ForceChecked(m_randomObjectives == 0);
		}

		if (m_unlimitedCheckbox != null)
		{
			m_unlimitedCheckbox.ForceChecked(m_spendMultiplier == 0);
		}

		if (m_loansCheckbox != null)
		{
			m_loansCheckbox.ForceChecked(m_loans == 0);
		}

		if (m_privateCheckbox != null)
		{
			m_privateCheckbox.ForceChecked(m_private != 0);
		}

		// The files panel is toggled off and on after its tiles were relabeled and retextured.
		m_filesPanel.enabled = false;
		m_filesPanel.enabled = true;
	}

	// ########## SUPPORT METHODS #########

	private bool GenerateMapTexture(string filename, Texture2D texture)
	{
		bool result = false;
		// Returns false without reading when no stream comes back.
		CloudStream stream = Singleton<CloudManager>.instance.ReadFile(filename, 524288);
		if (stream != null)
		{
			try {
				// If the data is not metadata, the cast yields null and the access below throws;
				// that is logged and the result stays false.
				GameState.SerializableMetaData loaded = DataSerializer.Deserialize(stream, true) as GameState.SerializableMetaData;

				byte[] minimap = loaded.m_minimapData;
				if (minimap != null)
				{
					// LoadImage replaces the texture's size and pixels with the encoded minimap
					// bytes.
					texture.LoadImage(minimap);
					result = true;
				}
			}
			catch (System.Exception exception)
			{
				AllaNia.Error(LogLevel.Core, "Generate map texture with sandbox dialog failed: " + exception.Message + "\n" + exception.StackTrace);
			}
			finally {
				// The stream is closed on success and on failure.
				stream.Close();
			}
		}

		return result;
	}
	

	// ########## EVENT METHODS #########

	private void OnSelectFile(string name)
	{
		m_selected = name;
		if (m_mapNameLabel != null)
		{
			// The label follows the same three key forms as GetFileName: cloud keys are shown as
			// they are, workshop keys by their third field, and built-in keys by their localized
			// name.
			if (name.StartsWith("*"))
			{
				m_mapNameLabel.text = name;
			}
			else if (name.StartsWith(":"))
			{
				string[] details = name.Split(':');
				m_mapNameLabel.text = details.Length >= 3 ? details[2] : name;				
			}
			else
			{
				m_mapNameLabel.text = Locale.Get("MAP_NAME_" + name);
			}
		}

		string filename = GetFileName();
		
		if (m_minimapTexture != null)
		{
			if (m_material == null)
			{
				// clone material to work independent from shared instance
				m_material = Object.Instantiate(m_minimapTexture.material) as Material;
				m_minimapTexture.material = m_material;
			}


			// A map without a readable minimap clears the preview instead of keeping the previous
			// map's image.
			if (GenerateMapTexture(filename, m_mapTexture))
			{
				m_material.mainTexture = m_mapTexture;
			}
			else
			{
				m_material.mainTexture = null;
			}
		}

		if (m_panel != null)
		{
			// The panel is toggled so it picks up the new label and texture.
			m_panel.enabled = false;
			m_panel.enabled = true;
		}
	}
	
	private void OnSelectMode(string parameter)
	{
		// The mode checkbox parameter must be a number; int.Parse throws on anything else.
		m_selectedMode = int.Parse(parameter);
	}

	private void OnGoalChange()
	{
		m_selectedGoal = m_goalDropdown.m_selected;

		// Any goal other than 0 re-enables the target slider; goal 0 disables it and dims the
		// handle and label to a quarter alpha.
		if (m_selectedGoal != 0)
		{
			m_goalSlider.enabled = true;
			m_goalSlider.m_handle.GetComponent<UISprite>().color = Color.white;
			m_goalSlider.m_label.color = Color.white;
		}
		else
		{
			m_goalSlider.enabled = false;
			m_goalSlider.m_handle.GetComponent<UISprite>().color = new Color(1f, 1f, 1f, 0.25f);
			m_goalSlider.m_label.color = new Color(1f, 1f, 1f, 0.25f);
		}
	}

	private void OnLimitChange()
	{
		// Converts the dropdown index to the stored value, e.g. index 3 gives 15.
		m_selectedLimit = m_timeLimits[m_limitDropdown.m_selected];
	}

	private void OnSubmit()
	{
		OnOK();
	}

	private string GetFileName()
	{
		string filename;
		if (m_selected.StartsWith("*"))
		{
			filename = Application.persistentDataPath + "/Maps/" + m_selected.Substring(1) + ".map";
		}
		else if (m_selected.StartsWith(":"))
		{
			filename = m_selected;
		}
		else
		{
			filename = Application.dataPath + "/Data/Maps/" + m_selected + ".map";
		}

		return filename;
	}

	private void OnOK()
	{
		OnSuccess();
	}

	private void OnSuccess()
	{
		// Single player always keeps 1 company and 1 player, and so does any mode index outside 0
		// to 8.
		int companies = 1;
		int players = 1;

		if (m_multiplayer)
		{
			switch (m_selectedMode)
			{
			// Modes 0 to 2 set 2 to 4 companies with 1 player; modes 3 to 5 set teams; modes 6 to
			// 8 set 1 company with 2 to 4 players, matching the button labels in Refresh.
			case 0:
				companies = 2;
				players = 1;
				break;

			case 1:
				companies = 3;
				players = 1;
				break;
				
			case 2:
				companies = 4;
				players = 1;
				break;

			case 3:
				companies = 2;
				players = 2;
				break;

			case 4:
				companies = 3;
				players = 2;
				break;

			case 5:
				companies = 2;
				players = 3;
				break;

			case 6:
				companies = 1;
				players = 2;
				break;

			case 7:
				companies = 1;
				players = 3;
				break;

			case 8:
				companies = 1;
				players = 4;
				break;
			}
		}

		// Controls are read back into the [Setting] fields here, so SaveSettings below stores what
		// the player confirmed.
		if (m_growthCheckbox != null)
		{
			m_cityGrowth = m_growthCheckbox.isChecked ? 0 : 100;
		}

		if (m_objectivesCheckbox != null)
		{
			m_randomObjectives = m_objectivesCheckbox.isChecked ? 0 : 100;
		}

		if (m_unlimitedCheckbox != null)
		{
			m_spendMultiplier = m_unlimitedCheckbox.isChecked ? 0 : 100;
		}

		if (m_loansCheckbox != null)
		{
			m_loans = m_loansCheckbox.isChecked ? 0 : 100;
		}

		if (m_privateCheckbox != null)
		{
			m_private = m_privateCheckbox.isChecked ? 1 : 0;
		}

		if (m_goalSlider != null)
		{
			m_goalTarget = m_goalSlider.m_value;
		}

		if (m_difficultyDropdown != null)
		{
			// Inverse of the mapping in Refresh: easy gives 150, normal gives 100, and hard or any
			// other index gives 50.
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

		string filename = GetFileName();

		// Rebuilt from the current ticks, e.g. ticks at 0 and 2 give "a|c" for keys a, b, c.
		m_rulesets = string.Empty;
		if (m_rulesetDropdown != null)
		{
			for (int i = 0; i < m_rulesetDropdown.m_selected.Length; i++)
			{
				if (m_rulesetDropdown.m_selected[i])
				{
					if (m_rulesets != string.Empty)
					{
						m_rulesets = m_rulesets + "|" + m_rulesetFileNames[i];
					}
					else
					{
						m_rulesets = m_rulesetFileNames[i];
					}
				}
			}
		}

		// Values with commas have them replaced by '<' so they survive a split on ','; ShareDialog
		// reverses that for its filename.
		string options = "mapname=" + m_selected.Replace(',', '<') + ",filename=" + filename.Replace(',', '<') + ",companies=" + companies + ",players=" + players + ",iamhost,goaltype=" + m_selectedGoal + ",goaltarget=" + m_goalTarget
			+ ",growth=" + m_cityGrowth + ",timelimit=" + m_selectedLimit + ",loans=" + m_loans + ",income=" + m_incomeMultiplier + ",spend=" + m_spendMultiplier + ",objectives=" + m_randomObjectives + ",private=" + m_private
			+ ",rulesets=" + m_rulesets.Replace(',', '<');

		// The lobby dialog takes precedence; the receiver gets the message only when no lobby
		// dialog is set.
		if (m_lobbyDialog != null)
		{
			m_lobbyDialog.CreateInstance(null, options);
		}
		else if (m_receiver != null)
		{
			m_receiver.SendMessage(m_successAction, options, SendMessageOptions.DontRequireReceiver);
		}

		// Saves before the dialog destroys itself.
		GlobalSettings.SaveSettings(this);

		Destroy(gameObject);
	}

	private void OnCancel()
	{
		Destroy(gameObject);
	}
}
