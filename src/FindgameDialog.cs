/*
 * Builds the multiplayer game browser and a few small menu widgets. FindgameDialog browses in one
 * of two ways: it peeks at one server whose address the user typed, or it sends a filtered Steam
 * lobby request. Update calls Refresh every frame, and Refresh rebuilds the row grid only when the
 * row count changes or m_forceListUpdate is set. The selected row's "ip:port:guid" string is
 * passed to the lobby dialog on OK. FindgameDialogRow copies its materials so each row can hold
 * its own textures. LanguageDialog previews locales live, LinkButton opens a URL, and
 * LobbyCompanySlot shows a company from its first player slot.
 */
using UnityEngine;
using System.IO;
using System.Collections.Generic;
using ManagedSteam.SteamTypes;

/// <summary>
/// Start registers this instance with GlobalSettings using LoadOnStart and SaveOnEnd, and OnOK also
/// saves it explicitly before the dialog is destroyed.
/// </summary>
[SettingsTarget]
public class FindgameDialog : DialogWindow
{
	//################################
	// Read-only fields			   #
	//################################
	
	public DialogWindow m_errorDialog;
	public DialogWindow m_confirmDialog;
	public DialogWindow m_lobbyDialog;
	
	public InputDialog m_inputDialog;
	
	public UILabel m_titleLabel;
	
	public ControlGrid m_gamesArea;
	
	public DropdownBox m_modeDropdown;
	public DropdownBox m_playersDropdown;
	
	public Button m_joinButton;
	
	//################################
	// Private fields				#
	//################################

	private string m_currentAddress = string.Empty;
	private string m_currentGUID = string.Empty;
	private int m_currentPort = 31183;
	
	/// <summary>
	/// Both caches are keyed by the raw level string and are filled together in GenerateMapTexture.
	/// One holds the minimap texture, which may be null, and the other the display name, so each
	/// level is read at most once per dialog.
	/// </summary>
	private Dictionary<string, Texture2D> m_mapCache;
	private Dictionary<string, string> m_mapCache2;
	
	/// <summary>
	/// The game picked by clicking a row, parsed from the checkbox parameter. The join button is
	/// enabled only while the address or the GUID is non-empty.
	/// </summary>
	private string m_selectedAddress = string.Empty;
	private string m_selectedGUID = string.Empty;
	private int m_selectedPort = 31183;
		
	/// <summary>
	/// The last lobby array taken from SteamManager. Refresh compares it by reference to notice a
	/// new result set even when the count is unchanged.
	/// </summary>
	private SteamID[] m_lobbies;
	
	private bool m_forceListUpdate;
	
	/// <summary>
	/// Index into the mode dropdown: 0 adds no filter, 1 is "vs", 2 is "teams", 3 is "coop".
	/// </summary>
	[Setting]
	private int m_selectedMode;

	/// <summary>
	/// Index into the players dropdown: 0 means any, and 1 to 4 stand for 2, 3, 4 and 6 players.
	/// </summary>
	[Setting]
	private int m_selectedPlayers;
	
	/// <summary>
	/// Most recent address first, capped at 32 entries by AddToAddressHistory.
	/// </summary>
	[Setting]
	private string[] m_addressHistory;
	
	//################################
	// Unity methods				#
	//################################
	
	private void Start()
	{
		// The dropdowns below are set from m_selectedMode and m_selectedPlayers, which are
		// [Setting] fields, only after this registration call.
		GlobalSettings.Register(this, SettingFlags.LoadOnStart | SettingFlags.SaveOnEnd);
		
		m_mapCache = new Dictionary<string, Texture2D>();
		m_mapCache2 = new Dictionary<string, string>();
		
		if (m_modeDropdown != null)
		{
			// The option order must match the index mapping in UpdateGameList, or the filter sent
			// to Steam would differ from the label shown.
			m_modeDropdown.m_options = new string[4];
			m_modeDropdown.m_options[0] = Locale.Get("MENU_FINDGAME_MODE_0");
			m_modeDropdown.m_options[1] = Locale.Get("MENU_FINDGAME_MODE_1");
			m_modeDropdown.m_options[2] = Locale.Get("MENU_FINDGAME_MODE_2");
			m_modeDropdown.m_options[3] = Locale.Get("MENU_FINDGAME_MODE_3");
			m_modeDropdown.SetValue(m_selectedMode);
		}
		
		if (m_playersDropdown != null)
		{
			string pattern = Locale.Get("MENU_FINDGAME_PLAYERNUM_PATTERN");
			
			m_playersDropdown.m_options = new string[5];
			m_playersDropdown.m_options[0] = Locale.Get("MENU_FINDGAME_PLAYERNUM_ANY");
			// Indexes 1 to 4 show 2, 3, 4 and 6 players. UpdateGameList maps the same indexes to
			// the "num" filter values "2", "3", "4" and "6".
			m_playersDropdown.m_options[1] = string.Format(pattern, 2);
			m_playersDropdown.m_options[2] = string.Format(pattern, 3);
			m_playersDropdown.m_options[3] = string.Format(pattern, 4);
			m_playersDropdown.m_options[4] = string.Format(pattern, 6);
			m_playersDropdown.SetValue(m_selectedPlayers);
		}

		// Join starts dimmed at alpha 0.25 and disabled until OnSelectGame receives a row with an
		// address or a GUID.
		foreach (var widget in m_joinButton.GetComponentsInChildren<UIWidget>())
		{
			widget.color = new Color(1f, 1f, 1f, 0.25f);
		}
		m_joinButton.Enabled = false;

		// Sends the first request: a peek when an address is already set, otherwise a Steam lobby
		// list request.
		UpdateGameList();
	}
	
	protected override void OnDestroy()
	{
		GlobalSettings.Unregister(this);
		base.OnDestroy();
	}
	
	/// <summary>
	/// Counts the rows needed: one for a connected peeked server, otherwise one per lobby. If the
	/// count matches the grid and no update is forced, it returns early, so content changes with an
	/// equal count stay hidden until a forced update. Otherwise it fills the rows in order, then
	/// clears a selection that no longer appears.
	/// </summary>
	public void Refresh()
	{
		int numItems = 0;
		
		bool networkFound = false;
		// A peeked server takes a row only once it is connected and reports at least one player.
		if (Singleton<Networking>.instance.m_connectionStatus == Networking.ConnectionStatus.Connected && Singleton<Networking>.instance.m_players.Length > 0)
		{
			networkFound = true;
			numItems++;
		}
		
		// don't show lobbies if we've already selected an address
		if (m_currentAddress == string.Empty && !networkFound &&
			!Singleton<SteamManager>.instance.Failed)
		{
			// A new array instance from SteamManager forces a rebuild even at the same length. For
			// example, three old lobbies replaced by three new ones would otherwise hit the early
			// return below.
			if (m_lobbies != Singleton<SteamManager>.instance.Lobbies)
			{
				m_forceListUpdate = true;
				m_lobbies = Singleton<SteamManager>.instance.Lobbies;
			}
			numItems += (m_lobbies != null ? m_lobbies.Length : 0);
		}
				
		if (numItems == m_gamesArea.m_number && !m_forceListUpdate)
		{
			return;
		}
		m_forceListUpdate = false;
		m_gamesArea.m_number = numItems;
		m_gamesArea.Refresh();
		
		// Tracks whether the current selection is among the rebuilt rows. If not, the block near
		// the end clears it and disables join.
		bool selectedVisible = false;
		
		int index = 0;
		if (networkFound)
		{
			var row = m_gamesArea.m_controls[index++].GetComponent<FindgameDialogRow>();
			row.Initialize();
			
			string mapName;
			// The level string's prefix picks how it is shown. "?" is a save, shown through the
			// load pattern with the file name minus its extension. "*" is shown raw. ":" shows the
			// third colon-separated field when there is one. Anything else is a localization key.
			// GetFileName maps the same prefixes to paths.
			if (Singleton<Networking>.instance.m_levelName.StartsWith("?"))
			{
				mapName = string.Format(Locale.Get("MENU_FINDGAME_LOAD_PATTERN"), Path.GetFileNameWithoutExtension(Singleton<Networking>.instance.m_levelName.Substring(1)));
			}
			else if (Singleton<Networking>.instance.m_levelName.StartsWith("*"))
			{
				mapName = Singleton<Networking>.instance.m_levelName;
			}
			else if (Singleton<Networking>.instance.m_levelName.StartsWith(":"))
			{
				var split = Singleton<Networking>.instance.m_levelName.Split(':');
				if (split.Length >= 3)
				{
					mapName = split[2];
				}
				else
				{
					mapName = Singleton<Networking>.instance.m_levelName;
				}
			}
			else
			{
				mapName = Locale.Get("MAP_NAME_" + Singleton<Networking>.instance.m_levelName);
			}
			
			var fileName = GetFileName(Singleton<Networking>.instance.m_levelName);
			var exists = Singleton<CloudManager>.instance.FileExists(fileName);
			
			// If the level file is not found locally, the name is wrapped in red color markup, and
			// the checkbox below is disabled so the game cannot be chosen.
			if (!exists)
			{
				mapName = "[FF0000]" + mapName + "[-]";
			}
			
			Networking.Player[] players = Singleton<Networking>.instance.m_players;
			
			row.m_modeLabel.text = GetModeString(
				Singleton<Networking>.instance.m_companyCount,
				Singleton<Networking>.instance.m_playersPerCompany);
			row.m_mapNameLabel.text = mapName;
			// Shows current players against capacity. For example, 3 players with 2 companies × 2
			// per company gives 3 and 4.
			row.m_playerNumLabel.text = string.Format(Locale.Get("MENU_FINDGAME_PLAYERS_PATTERN"), players.Length, Singleton<Networking>.instance.m_companyCount*Singleton<Networking>.instance.m_playersPerCompany);
			
			// The labels are already set, so only the tooltip below sees any name
			// GenerateMapTexture writes back through ref, either from save metadata or from its
			// cache.
			row.m_minimapTexture.material.mainTexture = GenerateMapTexture(Singleton<Networking>.instance.m_levelName, ref mapName);
			
			var checkbox = row.GetComponent<Checkbox>();
			checkbox.eventReceiver = gameObject;
			// Built in the same "ip:port:guid" form that SplitAddress parses in OnSelectGame.
			checkbox.parameter = m_currentAddress + ":" + m_currentPort + ":" + m_currentGUID;
			checkbox.ForceChecked(exists);
			selectedVisible = exists;
			checkbox.Enabled = exists;
			
			var tooltip = row.GetComponent<Tooltip>();
			tooltip.m_tooltipText = GetTooltipText(
				Singleton<Networking>.instance.m_companyCount,
				Singleton<Networking>.instance.m_playersPerCompany,
				mapName,
				Singleton<Networking>.instance.m_rulesets,
				Singleton<Networking>.instance.m_goalType,
				Singleton<Networking>.instance.m_goalTarget,
				Singleton<Networking>.instance.m_cityGrowth,
				Singleton<Networking>.instance.m_timelimit,
				Singleton<Networking>.instance.m_loans);
			tooltip.m_texture = row.m_minimapTexture.material.mainTexture;
			
			// Portrait slots beyond the reported player count are hidden.
			for (int j = 0; j < row.m_playerPortraits.Length; j++)
			{
				if (j < players.Length)
				{
					row.m_playerPortraits[j].gameObject.SetActiveRecursively(true);
					SetPortrait(row.m_playerPortraits[j],
						players[j].m_name,
						players[j].m_gender,
						players[j].m_headStyle,
						players[j].m_clothStyle,
						players[j].m_skinColor,
						players[j].m_hairColor,
						players[j].m_shirtColor,
						players[j].m_hatColor);
				}
				else
				{
					row.m_playerPortraits[j].gameObject.SetActiveRecursively(false);
				}
			}
		}
		
		// don't show lobbies if we've already selected an address
		if (m_currentAddress == string.Empty && !networkFound &&
			!Singleton<SteamManager>.instance.Failed &&
			m_lobbies != null)
		{
			// Lobby metadata is read by string key. int.TryParse leaves 0 for missing or malformed
			// values, so an absent "companies" gives a capacity of 0.
			var matchmaking = Singleton<SteamManager>.instance.SteamInterface.Matchmaking;
			for (int i = 0; i < m_lobbies.Length; i++)
			{
				var lobby = m_lobbies[i];
				var address = matchmaking.GetLobbyData(lobby, "address");
				var level = matchmaking.GetLobbyData(lobby, "level");
				var rules = matchmaking.GetLobbyData(lobby, "rules");
				int companies, players, growth, goalType, goalTarget, timelimit, loans;
				int.TryParse(matchmaking.GetLobbyData(lobby, "companies"), out companies);
				int.TryParse(matchmaking.GetLobbyData(lobby, "players"), out players);
				int.TryParse(matchmaking.GetLobbyData(lobby, "growth"), out growth);
				int.TryParse(matchmaking.GetLobbyData(lobby, "goalType"), out goalType);
				int.TryParse(matchmaking.GetLobbyData(lobby, "goalTarget"), out goalTarget);
				int.TryParse(matchmaking.GetLobbyData(lobby, "timelimit"), out timelimit);
				int.TryParse(matchmaking.GetLobbyData(lobby, "loans"), out loans);
				
				var row = m_gamesArea.m_controls[index++].GetComponent<FindgameDialogRow>();
				row.Initialize();
				int playersVisible = 0;
				for (int j = 0; j < row.m_playerPortraits.Length; j++)
				{
					var data = matchmaking.GetLobbyData(lobby, "player" + j);
					// Each player entry has at least 8 '|'-separated fields: name, gender, skin,
					// hair, shirt and hat colors, then head style and cloth style. Any shorter
					// entry hides that portrait. The colors are parsed as uint and cast to int,
					// and SetPortrait casts them back to uint, so the bits are kept.
					string[] split = (data != null && data != string.Empty) ? Utilities.StringSplit(data, '|') : null;
					if (split != null && split.Length >= 8)
					{
						var name = split[0];
						int gender, headStyle, clothStyle;
						uint skinColor, hairColor, shirtColor, hatColor;
						int.TryParse(split[1], out gender);
						uint.TryParse(split[2], out skinColor);
						uint.TryParse(split[3], out hairColor);
						uint.TryParse(split[4], out shirtColor);
						uint.TryParse(split[5], out hatColor);
						int.TryParse(split[6], out headStyle);
						int.TryParse(split[7], out clothStyle);

						row.m_playerPortraits[j].gameObject.SetActiveRecursively(true);
						SetPortrait(row.m_playerPortraits[j],
							name,
							gender,
							headStyle,
							clothStyle,
							(int)skinColor,
							(int)hairColor,
							(int)shirtColor,
							(int)hatColor);
						// Only entries that parse count toward the shown player number.
						playersVisible++;
					}
					else
					{
						row.m_playerPortraits[j].gameObject.SetActiveRecursively(false);
					}
				}
				
				string mapName;
				if (level.StartsWith("?"))
				{
					mapName = string.Format(Locale.Get("MENU_FINDGAME_LOAD_PATTERN"), Path.GetFileNameWithoutExtension(level.Substring(1)));
				}
				else if (level.StartsWith("*"))
				{
					mapName = level;
				}
				else if (level.StartsWith(":"))
				{
					var split = level.Split(':');
					if (split.Length >= 3)
					{
						mapName = split[2];
					}
					else
					{
						mapName = level;
					}
				}
				else
				{
					mapName = Locale.Get("MAP_NAME_" + level);
				}
				
				var fileName = GetFileName(level);
				var exists = Singleton<CloudManager>.instance.FileExists(fileName);
				if (!exists)
				{
					mapName = "[FF0000]" + mapName + "[-]";
				}
				
				row.m_modeLabel.text = GetModeString(companies, players);
				row.m_mapNameLabel.text = mapName;
				row.m_playerNumLabel.text = string.Format(Locale.Get("MENU_FINDGAME_PLAYERS_PATTERN"), playersVisible, companies * players);

				row.m_minimapTexture.material.mainTexture = GenerateMapTexture(level, ref mapName);
				
				var checkbox = row.GetComponent<Checkbox>();
				checkbox.eventReceiver = gameObject;
				checkbox.parameter = address;
				// A lobby row is checked only when its "address" value equals the selection
				// rebuilt as ip:port:guid and the level file exists. For example, "host", 31183
				// and an empty GUID give "host:31183:" with a trailing colon, and the match must
				// be exact.
				var ischecked = address == (m_selectedAddress + ":" + m_selectedPort + ":" + m_selectedGUID) && exists;
				checkbox.ForceChecked(ischecked);
				if (ischecked)
				{
					selectedVisible = true;
				}
				checkbox.Enabled = exists;
				
				var tooltip = row.GetComponent<Tooltip>();
				tooltip.m_tooltipText = GetTooltipText(companies, players, mapName, rules, goalType, goalTarget, growth, timelimit, loans);
				tooltip.m_texture = row.m_minimapTexture.material.mainTexture;
			}
		}
		
		// m_selectedPort is left as it is. Join is gated on the address or GUID alone, so clearing
		// those two is enough.
		if (!selectedVisible)
		{
			m_selectedAddress = string.Empty;
			m_selectedGUID = string.Empty;
			foreach (var widget in m_joinButton.GetComponentsInChildren<UIWidget>())
			{
				widget.color = new Color(1f, 1f, 1f, 0.25f);
			}
			m_joinButton.Enabled = false;
		}
		
		// hack to force the scroll bar to update
		var panel = m_gamesArea.GetComponent<UIPanel>();
		panel.enabled = false;
		panel.enabled = true;
	}
	
	/// <summary>
	/// headStyle packs eight 4-bit indexes: bits 0–3 are head, 4–7 hair, 8–11 eyes, and so on up to
	/// bits 28–31 for glasses. Each index is clamped to the last available asset. For example, 0x21
	/// gives head 1 and hair 2. clothStyle is clamped only from above.
	/// </summary>
	private void SetPortrait(GameObject o, string name, int gender, int headStyle, int clothStyle, int skinColor, int hairColor, int shirtColor, int hatColor)
	{
		var texture = o.GetComponentInChildren<UITexture>();
		
		var info = DataStoreManager.GetPersonInfo(gender == 0 ? "player-male" : "player-female");
		var head = Mathf.Min(headStyle & 0x0F, info.m_head.Length - 1);
		var hair = Mathf.Min((headStyle >> 4) & 0x0F, info.m_hair.Length - 1);
		var eyes = Mathf.Min((headStyle >> 8) & 0x0F, info.m_eyes.Length - 1);
		var eyeBrows = Mathf.Min((headStyle >> 12) & 0x0F, info.m_eyeBrows.Length - 1);
		var mouth = Mathf.Min((headStyle >> 16) & 0x0F, info.m_mouth.Length - 1);
		var moustaches = Mathf.Min((headStyle >> 20) & 0x0F, info.m_moustaches.Length - 1);
		var nose = Mathf.Min((headStyle >> 24) & 0x0F, info.m_nose.Length - 1);
		var glasses = Mathf.Min((headStyle >> 28) & 0x0F, info.m_glasses.Length - 1);
		var shirt = Mathf.Min(clothStyle, info.m_shirt.Length - 1);

		texture.material.SetTexture("_MainTex", info.m_head[head]);
		texture.material.SetTexture("_MaskTex", info.m_headMask[head]);
		texture.material.SetTexture("_MainTexB", info.m_hair[hair]);
		texture.material.SetTexture("_MaskTexB", info.m_hairMask[hair]);
		texture.material.SetTexture("_MainTexC", info.m_eyes[eyes]);
		texture.material.SetTexture("_MainTexD", info.m_eyeBrows[eyeBrows]);
		texture.material.SetTexture("_MainTexE", info.m_mouth[mouth]);
		texture.material.SetTexture("_MainTexF", info.m_moustaches[moustaches]);
		texture.material.SetTexture("_MaskTexF", info.m_moustachesMask[moustaches]);
		texture.material.SetTexture("_MainTexG", info.m_nose[nose]);
		texture.material.SetTexture("_MainTexH", info.m_glasses[glasses]);
		texture.material.SetTexture("_MainTexI", info.m_shirt[shirt]);
		texture.material.SetTexture("_MaskTexI", info.m_shirtMask[shirt]);
		
		// The colors come back to uint here. The int casts in Refresh keep the bits, so values
		// above int.MaxValue survive.
		texture.material.SetColor("_MaskedColorB0", FixedMath.ConvertColor((uint)skinColor));
		texture.material.SetColor("_MaskedColorG0", FixedMath.ConvertColor((uint)hairColor));
		texture.material.SetColor("_MaskedColorR1", FixedMath.ConvertColor((uint)shirtColor));
		texture.material.SetColor("_MaskedColorB1", FixedMath.ConvertColor((uint)hatColor));
		
		var tooltip = o.GetComponent<Tooltip>();
		tooltip.m_tooltipText = name;
	}
	
	/// <summary>
	/// Builds one line each for mode, map, rulesets, goal, growth, loans and time limit. Rulesets
	/// are '|'-separated. Entries starting with ":" become their third field if present, and the
	/// others get a "*" prefix. The entries are folded through DROPDOWN_GROUP_PATTERN, so A|B|C
	/// becomes pattern(pattern(*A,*B),*C).
	/// </summary>
	private string GetTooltipText(int companyCount, int playersPerCompany, string levelName, string rulesets, int goalType, int goalTarget, int citygrowth, int timelimit, int loans)
	{
		string tooltip = string.Empty;
		tooltip += string.Format(Locale.Get("MENU_FINDGAME_MODE_PATTERN"), GetModeString(companyCount, playersPerCompany));
		tooltip += "\n" + string.Format(Locale.Get("MENU_FINDGAME_MAP_PATTERN"), levelName);
		if (rulesets != null && rulesets != string.Empty)
		{
			var rules = Utilities.StringSplit(rulesets, '|');
			var pattern = Locale.Get("DROPDOWN_GROUP_PATTERN");
			string result = null;
			for (int i = 0; i < rules.Length; i++)
			{
				var rule = rules[i];
				if (rule.StartsWith(":"))
				{
					string[] split = rule.Split(':');
					if (split.Length >= 3)
					{
						rule = split[2];
					}
				}
				else
				{
					rule = "*" + rule;
				}
				if (result != null)
				{
					result = string.Format(pattern, result, rule);
				}
				else
				{
					result = rule;
				}
			}
			tooltip += "\n" + string.Format(Locale.Get("MENU_FINDGAME_RULESET_PATTERN"), result);
		}
		// A goal line appears only for the company-value goal type. goalTarget is multiplied by
		// 100L, so the arithmetic is done in long and cannot overflow int.
		if (goalType == (int)Networking.GoalType.CompanyValue)
		{
			var goalPattern = Locale.Get("MENU_FINDGAME_GOAL_PATTERN");
			var goalString = string.Format(Locale.Get("MENU_FINDGAME_GOAL_COMPANYVALUE"), Locale.FormatMoneyShort(goalTarget * 100L));
			tooltip += "\n" + string.Format(goalPattern, goalString);
		}
		tooltip += "\n" + string.Format(Locale.Get("MENU_FINDGAME_GROWTH_PATTERN"), Locale.Get(citygrowth != 0 ? "GUI_ITEM_ENABLED" : "GUI_ITEM_DISABLED"));
		tooltip += "\n" + string.Format(Locale.Get("MENU_FINDGAME_LOANS_PATTERN"), Locale.Get(loans != 0 ? "GUI_ITEM_ENABLED" : "GUI_ITEM_DISABLED"));
		// A time limit of 0 adds no line.
		if (timelimit != 0)
		{
			tooltip += "\n" + string.Format(Locale.Get("MENU_FINDGAME_TIMELIMIT_PATTERN"), timelimit);
		}
		return tooltip;
	}
	
	/// <summary>
	/// The order of checks decides overlapping cases. One company is always cooperative, even 1×1.
	/// Otherwise one player per company is competitive. Two or three companies with several players
	/// are team play, and anything else, such as 4×2, is unsupported.
	/// </summary>
	private string GetModeString(int companyCount, int playersPerCompany)
	{
		if (companyCount == 1)
		{
			return string.Format(Locale.Get("MENU_MODE_COOPERATIVE_PATTERN"), playersPerCompany);
		}
		else if (playersPerCompany == 1)
		{
			return string.Format(Locale.Get("MENU_MODE_COMPETITIVE_PATTERN"), companyCount);
		}
		else if (companyCount == 2)
		{
			return string.Format(Locale.Get("MENU_MODE_TEAMPLAY2_PATTERN"), playersPerCompany);
		}
		else if (companyCount == 3)
		{
			return string.Format(Locale.Get("MENU_MODE_TEAMPLAY3_PATTERN"), playersPerCompany);
		}
		return Locale.Get("MENU_MODE_UNSUPPORTED");
	}
	
	public void Update()
	{
		// This runs every frame. Refresh's early return keeps it cheap while nothing changes.
		Refresh();
	}
	
	/// <summary>
	/// Drops the manual address and disconnects the peek, so the dialog goes back to listing Steam
	/// lobbies.
	/// </summary>
	private void OnRefresh()
	{
		if (m_currentAddress != string.Empty)
		{
			m_currentAddress = string.Empty;
			Singleton<Networking>.instance.Disconnect();
		}
		UpdateGameList();
	}
	
	/// <summary>
	/// Either peeks the manual server or adds Steam lobby filters and requests the list. Refresh
	/// reads the results back from SteamManager.Lobbies. The version filter is always added, so
	/// only lobbies with GameState.GAME_VERSION are listed.
	/// </summary>
	public void UpdateGameList()
	{
		if (m_currentAddress != string.Empty)
		{
			Singleton<Networking>.instance.Peek(m_currentAddress, m_currentPort, m_currentGUID);
		}
		else if (!Singleton<SteamManager>.instance.Failed)
		{
			AllaNia.Log(LogLevel.Core, "Requesting steam lobbies...");
			var matchmaking = Singleton<SteamManager>.instance.SteamInterface.Matchmaking;
			// Mode 1, and any index not handled below, maps to "vs".
			if (m_selectedMode != 0)
			{
				string mode;
				if (m_selectedMode == 2)
				{
					mode = "teams";
				}
				else if (m_selectedMode == 3)
				{
					mode = "coop";
				}
				else
				{
					mode = "vs";
				}
				matchmaking.AddRequestLobbyListStringFilter("mode", mode, LobbyComparison.Equal);
			}
			// Maps the player index to the "num" string: 1 gives "2", 2 gives "3", 3 gives "4" and
			// 4 gives "6", matching the dropdown labels.
			if (m_selectedPlayers != 0)
			{
				string num;
				if (m_selectedPlayers == 2)
				{
					num = "3";
				}
				else if (m_selectedPlayers == 3)
				{
					num = "4";
				}
				else if (m_selectedPlayers == 4)
				{
					num = "6";
				}
				else
				{
					num = "2";
				}
				matchmaking.AddRequestLobbyListStringFilter("num", num, LobbyComparison.Equal);
			}
			matchmaking.AddRequestLobbyListStringFilter("version", GameState.GAME_VERSION.ToString(), LobbyComparison.Equal);
			matchmaking.RequestLobbyList();
		}
	}
	
	/// <summary>
	/// "?" names a save under persistentDataPath/Multiplayer and "*" a map under
	/// persistentDataPath/Maps, each with its prefix removed. Names starting with ":" are used
	/// unchanged as the path. Any other name is a built-in map under dataPath/Data/Maps.
	/// </summary>
	private string GetFileName(string levelName)
	{
		string fileName;
		if (levelName.StartsWith("?"))
		{
			fileName = Application.persistentDataPath + "/Multiplayer/" + levelName.Substring(1) + ".save";
		}
		else if (levelName.StartsWith("*"))
		{
			fileName = Application.persistentDataPath + "/Maps/" + levelName.Substring(1) + ".map";
		}
		else if (levelName.StartsWith(":"))
		{
			fileName = levelName;
		}
		else
		{
			fileName = Application.dataPath + "/Data/Maps/" + levelName + ".map";
		}
		return fileName;
	}
	
	/// <summary>
	/// On a cache miss, reads up to 0x80000 bytes, deserializes the metadata, and turns the
	/// embedded minimap bytes into a texture. If the save names an original map and holds no
	/// terrain data, that name is resolved like a level name and returned through mapName. The
	/// result and the name are cached even when null or after an exception, so a failed file is not
	/// read again.
	/// </summary>
	private Texture2D GenerateMapTexture(string filename, ref string mapName)
	{
		Texture2D result = null;
		if (m_mapCache.TryGetValue(filename, out result))
		{
			m_mapCache2.TryGetValue(filename, out mapName);
			return result;
		}

		string fileName = GetFileName(filename);
		var stream = Singleton<CloudManager>.instance.ReadFile(fileName, 0x80000);
		if (stream != null)
		{
			try
			{
				GameState.SerializableMetaData data = (GameState.SerializableMetaData)DataSerializer.Deserialize(stream, true, 4096, null);
				byte[] mapData = data.m_minimapData;
				if (data.m_originalMapName != null && data.m_originalMapName != string.Empty && !data.m_hasTerrainData)
				{
					mapName = data.m_originalMapName;
					if (mapName.StartsWith("*"))
					{
					}
					else if (mapName.StartsWith(":"))
					{
						var split = mapName.Split(':');
						if (split.Length >= 3)
						{
							mapName = split[2];
						}
					}
					else
					{
						mapName = Locale.Get("MAP_NAME_" + mapName);
					}
				}
				if (mapData != null)
				{
					// The 32×32 size is only a starting size, because Texture2D.LoadImage resizes
					// the texture to the decoded image.
					result = new Texture2D(32, 32, TextureFormat.ARGB32, true);
					result.LoadImage(mapData);
				}
			}
			catch (System.Exception e)
			{
				AllaNia.Error(LogLevel.Core, "Generate map texture with find game dialog failed: " + e.Message + "\n" + e.StackTrace);
			}
			finally
			{
				// The stream is closed whether deserialization succeeds or throws.
				stream.Close();
			}
		}
		m_mapCache.Add(filename, result);
		m_mapCache2.Add(filename, mapName);
		return result;
	}
	
	private void OnModeChange()
	{
		// This only stores the index. The new filter takes effect at the next UpdateGameList, for
		// example from OnRefresh.
		m_selectedMode = m_modeDropdown.m_selected;
	}
	
	private void OnPlayerNumChange()
	{
		m_selectedPlayers = m_playersDropdown.m_selected;
	}
	
	private void OnSelectGame(string address)
	{
		// The selection is overwritten even when parsing yields an empty address and GUID. In that
		// case the join button keeps its previous state.
		SplitAddress(address, out m_selectedAddress, out m_selectedGUID, out m_selectedPort);
		if (m_selectedAddress != string.Empty || m_selectedGUID != string.Empty)
		{
			foreach (var widget in m_joinButton.GetComponentsInChildren<UIWidget>())
			{
				widget.color = new Color(1f, 1f, 1f, 1f);
			}
			m_joinButton.Enabled = true;
		}
	}

	private void OnOK()
	{
		if (m_selectedAddress != string.Empty || m_selectedGUID != string.Empty)
		{
			// Arguments are comma-separated key=value pairs, so commas in values are replaced with
			// '<'.
			string s = "address=" + m_selectedAddress.Replace(',','<') + ",port=" + m_selectedPort + ",guid=" + m_selectedGUID.Replace(',','<');
			m_lobbyDialog.CreateInstance(null, s);
			GlobalSettings.SaveSettings<FindgameDialog>(this);
			Destroy(gameObject);
		}
	}
	
	/// <summary>
	/// Moves an existing address to the front, or prepends a new one and drops the oldest past 32
	/// entries. For example, [a,b,c] plus c gives [c,a,b], and plus d gives [d,a,b,c].
	/// </summary>
	private void AddToAddressHistory(string address)
	{
		int index = -1;
		if (m_addressHistory != null)
		{
			for (int i = 0; i < m_addressHistory.Length; i++)
			{
				if (m_addressHistory[i] == address)
				{
					index = i;
					break;
				}
			}
		}
		if (index != -1)
		{
			for (int i = index; i > 0; i--)
			{
				m_addressHistory[i] = m_addressHistory[i - 1];
			}
			m_addressHistory[0] = address;
		}
		else
		{
			var newHistory = new string[
				(m_addressHistory != null) ? Mathf.Min(32, m_addressHistory.Length + 1) : 1];
			for (int i = 1; i < newHistory.Length; i++)
			{
				newHistory[i] = m_addressHistory[i - 1];
			}
			newHistory[0] = address;
			m_addressHistory = newHistory;
		}
	}

	private void OnManualAddress()
	{
		string address = "127.0.0.1";
		string history = string.Empty;
		
		// With a history, the input is prefilled with the most recent address, and the whole
		// history is passed '|'-joined, with commas escaped as in OnOK.
		if (m_addressHistory != null && m_addressHistory.Length > 0)
		{
			address = m_addressHistory[0];
			history = string.Join("|", m_addressHistory);
		}

		m_inputDialog.CreateInstance(this.gameObject, "ok=OnAddressOK,title=joinipaddress,type=ip-port,max-length=256,input=" + address.Replace(',','<') + ",history=" + history.Replace(',','<'));
	}

	/// <summary>
	/// Splits on ':'. For example, "host:4000:abc" gives ip "host", port 4000 and GUID "abc".
	/// "host" alone gives port 31183 and an empty GUID, and an unparsable port also falls back to
	/// 31183.
	/// </summary>
	private void SplitAddress(string address, out string ip, out string guid, out int port)
	{
		var args = Utilities.StringSplit(address, ':');
		ip = string.Empty;
		guid = string.Empty;
		port = 31183;
		if (args.Length >= 1)
		{
			ip = args[0];
		}
		if (args.Length >= 2)
		{
			if (!int.TryParse(args[1], out port))
			{
				port = 31183;
			}
		}
		if (args.Length >= 3)
		{
			guid = args[2];
		}
	}

	/// <summary>
	/// Records the address, switches to peeking it, and forces a row rebuild so the old lobby rows
	/// are replaced even at the same count.
	/// </summary>
	private void OnAddressOK(string address)
	{
		AddToAddressHistory(address);
		
		SplitAddress(address, out m_currentAddress, out m_currentGUID, out m_currentPort);
		
		// force "new" connection
		Singleton<Networking>.instance.Disconnect();
		m_forceListUpdate = true;
		UpdateGameList();
	}
	
	private void OnCancel()
	{
		// Ends any peek connection before closing.
		Singleton<Networking>.instance.Disconnect();
		Destroy(gameObject);
	}
}

/// <summary>
/// Initialize is idempotent. It copies the minimap and portrait materials once, so textures and
/// colors set on one row do not change rows that shared the original material.
/// </summary>
public class FindgameDialogRow : MonoBehaviour
{
	public UITexture m_minimapTexture;
	public UILabel m_modeLabel;
	public UILabel m_mapNameLabel;
	public UILabel m_playerNumLabel;
	public GameObject[] m_playerPortraits;
	
	private bool m_initialized;
	
	public void Initialize()
	{
		if (m_initialized)
		{
			return;
		}
		
		m_minimapTexture.material = (Material)Instantiate(m_minimapTexture.material);
		for (int i = 0; i < m_playerPortraits.Length; i++)
		{
			var texture = m_playerPortraits[i].GetComponentInChildren<UITexture>();
			texture.material = (Material)Instantiate(texture.material);
		}
		
		m_initialized = true;
	}
}

public class LanguageDialog : DialogWindow
{
	//################################
	// Read-only fields			   #
	//################################
	
	public UILabel m_titleLabel;
	public ControlGrid m_languagesArea;
	
	public Button m_okButton;
	
	//################################
	// Private fields				#
	//################################

	private string m_language;
	/// <summary>
	/// While true, OnSelectLanguage ignores the selection events that come while Refresh is setting
	/// checkbox states.
	/// </summary>
	private bool m_refreshing = true;
	
	//################################
	// Unity methods				#
	//################################

	private void Start()
	{
		m_language = SettingsManager.language;
		m_refreshing = true;
		Refresh();
	}
	
	public void Refresh()
	{
		m_refreshing = true;
		var locales = Locale.GetLocales();
		m_languagesArea.m_number = locales.Length;
		m_languagesArea.Refresh();
		for (int i = 0; i < m_languagesArea.m_number; i++)
		{
			var checkbox = m_languagesArea.m_controls[i].GetComponent<Checkbox>();
			checkbox.parameter = locales[i];
			checkbox.eventReceiver = gameObject;
			
			var label = checkbox.GetComponentInChildren<UILabel>();
			label.text = locales[i];
			
			checkbox.ForceChecked(locales[i] == SettingsManager.language);
		}
		m_refreshing = false;
	}
	
	/// <summary>
	/// Switches the locale at once for preview and relocalizes the title and OK label.
	/// SettingsManager.language is written only in OnOK.
	/// </summary>
	private void OnSelectLanguage(string name)
	{
		if (m_refreshing)
		{
			return;
		}
		
		m_language = name;
		Locale.SetLocale(name);

		m_titleLabel.text = Locale.Get("UILABEL_Language:");
		m_okButton.GetComponentInChildren<UILabel>().text = Locale.Get("UILABEL_OK");
	}

	private void OnOK()
	{
		SettingsManager.language = m_language;
		// DontRequireReceiver means a receiver without OnLanguageSet raises no error.
		m_receiver.SendMessage("OnLanguageSet", SendMessageOptions.DontRequireReceiver);
		Destroy(gameObject);
	}
}

public class LinkButton : MonoBehaviour
{
	/// <summary>
	/// Opens whatever URL arrives with the message through Application.OpenURL.
	/// </summary>
	private void OnLinkPress(string url)
	{
		Application.OpenURL(url);
	}
}

/// <summary>
/// Shows the company of the player in its first slot, or an empty placeholder when that slot's
/// index is outside m_players.
/// </summary>
public class LobbyCompanySlot : MonoBehaviour
{
	public LobbyPlayerSlot[] m_playerSlots;
	public UITexture m_logoTexture;
	public UILabel m_nameLabel;

	public int m_companyIndex;
	
	private MenuDataStore.Menu m_companyLogos;
	
	private void Initialize()
	{
		m_logoTexture.material = (Material)Instantiate(m_logoTexture.material);
		m_companyLogos = DataStoreManager.GetMenu("company-logo");
	}
	
	public void Refresh()
	{
		// A null logo menu triggers lazy setup on the first Refresh, which also gives the logo
		// texture its own copy of the material.
		if (m_companyLogos == null)
		{
			Initialize();
		}
		if (m_playerSlots[0].m_playerIndex < 0 || m_playerSlots[0].m_playerIndex >= Singleton<Networking>.instance.m_players.Length)
		{
			m_logoTexture.enabled = false;
			m_nameLabel.text = "<" + Locale.Get("MENU_LOBBY_EMPTY_COMPANY") + ">";
			m_nameLabel.color = new Color(0.5f, 0.5f, 0.5f, 1f);
		}
		else
		{
			var player = Singleton<Networking>.instance.m_players[m_playerSlots[0].m_playerIndex];
			// An unknown logo key leaves the previous texture in place, but the two colors are
			// still applied.
			if (m_companyLogos.m_subMenus.ContainsKey(player.m_companyLogo))
			{
				m_logoTexture.material.mainTexture = m_companyLogos.m_subMenus[player.m_companyLogo].m_item.m_texture;
			}
			m_logoTexture.material.SetColor("_Color", FixedMath.ConvertColor((uint)player.m_color1));
			m_logoTexture.material.SetColor("_Color2", FixedMath.ConvertColor((uint)player.m_color2));
			m_logoTexture.enabled = true;
			
			m_nameLabel.text = player.m_companyName;
			m_nameLabel.color = Color.white;
		}
	}
	
	private void OnPlayerPress(string parameter)
	{
		// Pressing any player slot in this company moves the local player to it. The parameter is
		// not used.
		Singleton<Networking>.instance.LocalPlayerCompany(m_companyIndex);
	}
}
