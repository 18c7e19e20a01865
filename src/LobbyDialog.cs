/*
 * Runs the multiplayer lobby screen for both host and joining client, on top of the Networking and
 * SteamManager singletons. Start parses the dialog's comma-separated options; as host it listens,
 * publishes the level settings and opens a Steam lobby, and as client it connects to the given
 * address. Each frame, Update maps networked players onto company and player slot widgets, and the
 * host mirrors the players into the Steam lobby data. When Networking reports that loading
 * started, Update fills SessionData and loads the loading scene. For saved multiplayer games
 * (level names starting with "?"), save metadata fixes the company layout and players are matched
 * to their saved identities.
 */
using System;
using System.Collections.Generic;
using ManagedSteam;
using SteamTypes = ManagedSteam.SteamTypes;
using UnityEngine;

public class LobbyDialog : DialogWindow
{
	private string m_levelName = string.Empty;
	private bool m_iamHost;
	private string m_connectAddress = string.Empty;
	private string m_connectGUID = string.Empty;
	/// <summary>
	/// Defaults used when the options give no value; the host overwrites them from save metadata
	/// when resuming a save.
	/// </summary>
	private int m_companyCount = 1;
	private int m_playersPerTeam = 1;
	private int m_growth = 100;
	private int m_loans = 100;
	private int m_connectPort = 31183;
	private int m_private;
	private int m_goalType;
	private int m_goalTarget;
	private int m_timelimit;
	private string m_rulesets = string.Empty;
	/// <summary>
	/// Slot prefabs indexed by players per company minus one, so entry 0 is the one-player layout.
	/// </summary>
	public LobbyCompanySlot[] m_companyPrefabs;
	private LobbyCompanySlot[] m_companySlots;
	public DialogWindow m_errorDialog;
	public DialogWindow m_confirmDialog;
	public Checkbox m_readyCheckbox;
	public GameObject m_companyArea;
	public UILabel m_connectingLabel;
	public Button m_inviteButton;
	/// <summary>
	/// Set by the "loadmenu" option; closing or starting a game then also shuts down GameState
	/// threads.
	/// </summary>
	private bool m_loadMenu;
	/// <summary>
	/// Once set, Update does nothing more, so an error dialog or scene load is triggered only once.
	/// </summary>
	private bool m_closing;
	private UIPanel m_panel;
	/// <summary>
	/// Non-null only for saved games; Update and the invite handlers use its presence to tell a
	/// resumed save from a new game.
	/// </summary>
	private GameState.SerializableMetaData m_metaData;
	/// <summary>
	/// Company from the save mapped to how many saved players belong to it.
	/// </summary>
	private Dictionary<CompanyData, int> m_companies;
	/// <summary>
	/// Company from the save mapped to its slot index, in the order companies first appear in the
	/// player list.
	/// </summary>
	private Dictionary<CompanyData, int> m_companyIndex;

	/// <summary>
	/// Holds the privacy value from the options, before the host forces private mode for saved
	/// games.
	/// </summary>
	public static int m_lastPrivate;

	private void Start()
	{
		// Each option is "key=value" or a bare flag; int.Parse throws on a malformed number, and
		// unknown keys are ignored.
		foreach (string option in Utilities.StringSplit(base.m_options, ','))
		{
			if (option == "iamhost")
			{
				this.m_iamHost = true;
			}
			else if (option.StartsWith("mapname="))
			{
				// Values cannot contain commas because commas split the options, so callers encode
				// them as '<' and they are turned back here.
				this.m_levelName = option.Substring(8).Replace('<', ',');
			}
			else if (option.StartsWith("companies="))
			{
				this.m_companyCount = int.Parse(option.Substring(10));
			}
			else if (option.StartsWith("players="))
			{
				this.m_playersPerTeam = int.Parse(option.Substring(8));
			}
			else if (option.StartsWith("growth="))
			{
				this.m_growth = int.Parse(option.Substring(7));
			}
			else if (option.StartsWith("address="))
			{
				this.m_connectAddress = option.Substring(8).Replace('<', ',');
			}
			else if (option.StartsWith("guid="))
			{
				this.m_connectGUID = option.Substring(5).Replace('<', ',');
			}
			else if (option.StartsWith("port="))
			{
				this.m_connectPort = int.Parse(option.Substring(5));
			}
			else if (option.StartsWith("goaltype="))
			{
				this.m_goalType = int.Parse(option.Substring(9));
			}
			else if (option.StartsWith("goaltarget="))
			{
				this.m_goalTarget = int.Parse(option.Substring(11));
			}
			else if (option.StartsWith("timelimit="))
			{
				this.m_timelimit = int.Parse(option.Substring(10));
			}
			else if (option.StartsWith("loans="))
			{
				this.m_loans = int.Parse(option.Substring(6));
			}
			else if (option.StartsWith("private="))
			{
				this.m_private = int.Parse(option.Substring(8));
			}
			else if (option.StartsWith("rulesets="))
			{
				this.m_rulesets = option.Substring(9).Replace('<', ',');
			}
			else if (option == "loadmenu")
			{
				this.m_loadMenu = true;
			}
		}
		LobbyDialog.m_lastPrivate = this.m_private;
		this.m_panel = base.GetComponent<UIPanel>();
		// The host starts listening first, because Listen yields the GUID and address that go into
		// the Steam lobby's "address" entry.
		if (this.m_iamHost)
		{
			Networking.NatPunchthrough natPunchthrough = Networking.NatPunchthrough.Never;
			if (SettingsManager.natPunchthrough == "auto")
			{
				natPunchthrough = Networking.NatPunchthrough.Automatic;
			}
			else if (SettingsManager.natPunchthrough == "always")
			{
				natPunchthrough = Networking.NatPunchthrough.Always;
			}
			this.m_connectPort = SettingsManager.hostGamePort;
			if (Singleton<Networking>.instance.Listen(this.m_connectPort, natPunchthrough, out this.m_connectGUID, out this.m_connectAddress))
			{
				// A saved game is always made private, and its metadata must load before SetLevel,
				// because LoadMetaData replaces the company count, players per team and rulesets.
				if (this.m_levelName.StartsWith("?"))
				{
					this.m_private = 2;
					this.LoadMetaData(this.m_levelName);
				}
				Singleton<Networking>.instance.SetLevel(this.m_levelName, this.m_rulesets, this.m_companyCount, this.m_playersPerTeam, this.m_growth, this.m_goalType, this.m_goalTarget, this.m_timelimit, this.m_loans);
				this.Refresh();
				// Steam lobby creation is skipped when Steam failed; the networked game still
				// runs.
				if (!Singleton<SteamManager>.instance.Failed)
				{
					SteamTypes.LobbyType lobbyType = SteamTypes.LobbyType.Public;
					if (this.m_private == 1)
					{
						lobbyType = SteamTypes.LobbyType.FriendsOnly;
					}
					if (this.m_private == 2)
					{
						lobbyType = SteamTypes.LobbyType.Private;
					}
					string mode;
					// Mode is derived from the counts: 2 companies of 2 players gives "teams", 1
					// company of 3 gives "coop", 4 companies of 1 gives "vs".
					if (this.m_playersPerTeam >= 2 && this.m_companyCount >= 2)
					{
						mode = "teams";
					}
					else if (this.m_playersPerTeam >= 2)
					{
						mode = "coop";
					}
					else
					{
						mode = "vs";
					}
					// Lobby data is a flat key/value list. "player0" is the host's own look,
					// joined with '|', and "num" is the total slot count, e.g. 3 companies × 2
					// players = 6.
					Singleton<SteamManager>.instance.CreateLobby(lobbyType, 32, new string[]
					{
						"level",
						this.m_levelName,
						"companies",
						this.m_companyCount.ToString(),
						"players",
						this.m_playersPerTeam.ToString(),
						"growth",
						this.m_growth.ToString(),
						"goalType",
						this.m_goalType.ToString(),
						"goalTarget",
						this.m_goalTarget.ToString(),
						"timelimit",
						this.m_timelimit.ToString(),
						"loans",
						this.m_loans.ToString(),
						"address",
						this.m_connectAddress + ":" + this.m_connectPort + ":" + this.m_connectGUID,
						"player0",
						string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}", new object[]
						{
							SettingsManager.playerName,
							SettingsManager.playerGender,
							FixedMath.ConvertColor(SettingsManager.skinColor),
							FixedMath.ConvertColor(SettingsManager.hairColor),
							FixedMath.ConvertColor(SettingsManager.shirtColor),
							FixedMath.ConvertColor(SettingsManager.hatColor),
							SettingsManager.headStyles,
							SettingsManager.clothStyles
						}),
						"mode",
						mode,
						"num",
						(this.m_companyCount * this.m_playersPerTeam).ToString(),
						"version",
						GameState.GAME_VERSION.ToString(),
						"rules",
						this.m_rulesets
					});
				}
			}
		}
		else
		{
			// Disconnecting first drops any existing connection before connecting to the host.
			Singleton<Networking>.instance.Disconnect();
			Singleton<Networking>.instance.Connect(this.m_connectAddress, this.m_connectPort, this.m_connectGUID);
		}
		// The invite button starts dimmed to a quarter alpha and disabled; Update enables it once
		// a Steam lobby ID exists.
		foreach (UIWidget uiwidget in this.m_inviteButton.GetComponentsInChildren<UIWidget>())
		{
			uiwidget.color = new Color(1f, 1f, 1f, 0.25f);
		}
		this.m_inviteButton.Enabled = false;
	}

	/// <summary>
	/// Reads a saved game's metadata and derives the company layout from its player list. A missing
	/// or unreadable file opens the "level not found" error dialog. Empty metadata is still
	/// created, so callers can rely on m_metaData being non-null afterwards.
	/// </summary>
	private void LoadMetaData(string levelName)
	{
		string fileName = this.GetFileName(levelName);
		CloudStream cloudStream = Singleton<CloudManager>.instance.ReadFile(fileName, 524288);
		if (cloudStream != null)
		{
			try
			{
				this.m_metaData = (GameState.SerializableMetaData)DataSerializer.Deserialize(cloudStream, true, 4096, null);
			}
			catch (Exception ex)
			{
				AllaNia.Error(LogLevel.Core, "Loading metadata failed: " + ex.Message + "\n" + ex.StackTrace);
				this.m_closing = true;
				this.m_errorDialog.CreateInstance(base.gameObject, "text=lobbylevelnotfound,ok=OnCancel");
			}
			finally
			{
				cloudStream.Close();
			}
		}
		else
		{
			this.m_closing = true;
			this.m_errorDialog.CreateInstance(base.gameObject, "text=lobbylevelnotfound,ok=OnCancel");
		}
		if (this.m_metaData == null)
		{
			this.m_metaData = new GameState.SerializableMetaData();
		}
		// Example: saved players in companies A, A, B give m_companies {A:2, B:1}, m_companyIndex
		// {A:0, B:1}, 2 companies and 2 players per team. With no saved players the company count
		// becomes 0.
		int maxPlayers = 1;
		this.m_companies = new Dictionary<CompanyData, int>();
		this.m_companyIndex = new Dictionary<CompanyData, int>();
		if (this.m_metaData.m_players != null)
		{
			foreach (PlayerData playerData in this.m_metaData.m_players)
			{
				int count;
				if (this.m_companies.TryGetValue(playerData.m_companyData, out count))
				{
					maxPlayers = Mathf.Max(maxPlayers, ++count);
					this.m_companies[playerData.m_companyData] = count;
				}
				else
				{
					this.m_companies.Add(playerData.m_companyData, 1);
					this.m_companyIndex.Add(playerData.m_companyData, this.m_companyIndex.Count);
				}
			}
			// The button's label is changed only when the save lists players.
			this.m_inviteButton.GetComponentInChildren<UILabel>().text = Locale.Get("UILABEL_INVITE PLAYERS");
		}
		this.m_companyCount = this.m_companies.Count;
		this.m_playersPerTeam = maxPlayers;
		if (this.m_metaData.m_rulesetNames != null)
		{
			this.m_rulesets = string.Join("|", this.m_metaData.m_rulesetNames);
		}
		else
		{
			this.m_rulesets = string.Empty;
		}
	}

	/// <summary>
	/// Builds one slot per company from Networking's counts and stacks them downward from the top
	/// of the company area. Example: area height 400 and slot height 100 put the first slot's
	/// centre at 150, the second at 50, and so on.
	/// </summary>
	private void Refresh()
	{
		float y = ((BoxCollider)this.m_companyArea.collider).size.y * 0.5f;
		this.m_companySlots = new LobbyCompanySlot[Singleton<Networking>.instance.m_companyCount];
		for (int i = 0; i < Singleton<Networking>.instance.m_companyCount; i++)
		{
			// The prefab is chosen by players per company, so that value must be at least 1 and no
			// greater than the number of prefabs.
			this.m_companySlots[i] = ((GameObject)UnityEngine.Object.Instantiate(this.m_companyPrefabs[Singleton<Networking>.instance.m_playersPerCompany - 1].gameObject)).GetComponent<LobbyCompanySlot>();
			this.m_companySlots[i].transform.parent = this.m_companyArea.transform;
			this.m_companySlots[i].transform.localScale = Vector3.one;
			float height = ((BoxCollider)this.m_companySlots[i].collider).size.y;
			y -= height * 0.5f;
			this.m_companySlots[i].transform.localPosition = new Vector3(0f, y, 0f);
			y -= height * 0.5f;
			this.m_companySlots[i].m_companyIndex = i;
		}
		this.m_connectingLabel.text = string.Empty;
	}

	/// <summary>
	/// Maps a level name to a path by its prefix: "?" is a multiplayer save under persistent data,
	/// "*" is a user map there, ":" is used unchanged, and anything else is a built-in map under
	/// the game data folder.
	/// </summary>
	private string GetFileName(string levelName)
	{
		string result;
		if (levelName.StartsWith("?"))
		{
			result = Application.persistentDataPath + "/Multiplayer/" + levelName.Substring(1) + ".save";
		}
		else if (levelName.StartsWith("*"))
		{
			result = Application.persistentDataPath + "/Maps/" + levelName.Substring(1) + ".map";
		}
		else if (levelName.StartsWith(":"))
		{
			result = levelName;
		}
		else
		{
			result = Application.dataPath + "/Data/Maps/" + levelName + ".map";
		}
		return result;
	}

	/// <summary>
	/// Pairs each networked player with one saved player and copies the saved data over. There are
	/// three passes: first by matching id, then by matching name among those still unpaired, then
	/// any leftover players and records in list order. The bitmasks mark used players and records,
	/// so no record is assigned twice.
	/// </summary>
	private void MatchPlayerIndex(Networking.Player[] players, PlayerData[] data)
	{
		uint matchedPlayers = 0U;
		uint matchedData = 0U;
		for (int i = 0; i < players.Length; i++)
		{
			if ((matchedPlayers & 1U << (i & 31)) == 0U)
			{
				for (int j = 0; j < data.Length; j++)
				{
					if ((matchedData & 1U << (j & 31)) == 0U)
					{
						if (data[j].m_id == players[i].m_id)
						{
							this.UpdatePlayerData(players[i], data[j]);
							matchedPlayers |= 1U << (i & 31);
							matchedData |= 1U << (j & 31);
							break;
						}
					}
				}
			}
		}
		for (int k = 0; k < players.Length; k++)
		{
			if ((matchedPlayers & 1U << (k & 31)) == 0U)
			{
				for (int l = 0; l < data.Length; l++)
				{
					if ((matchedData & 1U << (l & 31)) == 0U)
					{
						if (data[l].m_name == players[k].m_name)
						{
							this.UpdatePlayerData(players[k], data[l]);
							matchedPlayers |= 1U << (k & 31);
							matchedData |= 1U << (l & 31);
							break;
						}
					}
				}
			}
		}
		for (int m = 0; m < players.Length; m++)
		{
			if ((matchedPlayers & 1U << (m & 31)) == 0U)
			{
				for (int n = 0; n < data.Length; n++)
				{
					if ((matchedData & 1U << (n & 31)) == 0U)
					{
						this.UpdatePlayerData(players[m], data[n]);
						matchedPlayers |= 1U << (m & 31);
						matchedData |= 1U << (n & 31);
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Writes the saved company slot and appearance onto the network player; the company must be
	/// one counted by LoadMetaData.
	/// </summary>
	private void UpdatePlayerData(Networking.Player player, PlayerData data)
	{
		player.m_companyIndex = this.m_companyIndex[data.m_companyData];
		player.m_clothStyle = data.m_clothStyle;
		player.m_color1 = (int)data.m_color1;
		player.m_color2 = (int)data.m_color2;
		player.m_companyLogo = data.m_companyLogo;
		player.m_companyName = data.m_companyName;
		player.m_gender = data.m_gender;
		player.m_hairColor = (int)data.m_hairColor;
		player.m_hatColor = (int)data.m_hatColor;
		player.m_headStyle = data.m_headStyle;
		player.m_name = data.m_name;
		player.m_shirtColor = (int)data.m_shirtColor;
		player.m_skinColor = (int)data.m_skinColor;
	}

	private void Update()
	{
		if (!this.m_closing)
		{
			// A failed or dropped connection shows a "server full" or "connection lost" dialog,
			// whose OK runs OnCancel.
			if (Singleton<Networking>.instance.m_connectionStatus == Networking.ConnectionStatus.Failed || Singleton<Networking>.instance.m_connectionStatus == Networking.ConnectionStatus.Disconnected)
			{
				this.m_closing = true;
				if (Singleton<Networking>.instance.m_lastError == Networking.Error.ServerIsFull)
				{
					this.m_errorDialog.CreateInstance(base.gameObject, "text=serverisfull,ok=OnCancel");
				}
				else
				{
					this.m_errorDialog.CreateInstance(base.gameObject, "text=connectionlost,ok=OnCancel");
				}
			}
			// Loading has begun, so the Steam lobby is left and the session settings are copied
			// from Networking before switching scenes.
			if (Singleton<Networking>.instance.m_loadingStarted)
			{
				if (!Singleton<SteamManager>.instance.Failed)
				{
					Singleton<SteamManager>.instance.LeaveLobby();
				}
				this.m_closing = true;
				if (this.m_loadMenu)
				{
					GameObject gameObject = GameObject.FindGameObjectWithTag("GameState");
					gameObject.SendMessage("OnShutdownThreads");
				}
				string[] rulesetNames = Utilities.StringSplit(Singleton<Networking>.instance.m_rulesets, '|');
				// An empty ruleset list is stored as null rather than as an empty array.
				if (rulesetNames != null && rulesetNames.Length == 0)
				{
					rulesetNames = null;
				}
				SessionData.m_editorMode = false;
				SessionData.m_mapToLoad = this.GetFileName(Singleton<Networking>.instance.m_levelName);
				SessionData.m_scenario = null;
				SessionData.m_multiPlayer = true;
				SessionData.m_startingMoney = 10000000L;
				SessionData.m_loadingState = LoadingState.Loading;
				SessionData.m_cityGrowth = Singleton<Networking>.instance.m_cityGrowth;
				SessionData.m_goalType = Singleton<Networking>.instance.m_goalType;
				SessionData.m_goalTarget = Singleton<Networking>.instance.m_goalTarget;
				SessionData.m_timelimit = Singleton<Networking>.instance.m_timelimit;
				SessionData.m_spendMultiplier = 100;
				SessionData.m_incomeMultiplier = 100;
				SessionData.m_randomObjectives = 0;
				SessionData.m_loans = Singleton<Networking>.instance.m_loans;
				SessionData.m_tutorialStep = -1;
				SessionData.m_rulesetNames = rulesetNames;
				SessionData.m_ruleset = null;
				Application.LoadLevel("Loading");
			}
			else
			{
				Networking.Player[] players = Singleton<Networking>.instance.m_players;
				bool changed = false;
				if (players.Length != 0)
				{
					// Slots are rebuilt only after players exist and the company count differs,
					// e.g. once a client has received the host's level settings.
					if (this.m_companySlots == null || this.m_companySlots.Length != Singleton<Networking>.instance.m_companyCount)
					{
						this.Refresh();
					}
				}
				// Clients learn a saved game only from the level name, so they load its metadata
				// here on first sight and re-match players every frame.
				if (Singleton<Networking>.instance.m_levelName != null && Singleton<Networking>.instance.m_levelName.StartsWith("?"))
				{
					if (this.m_metaData == null)
					{
						this.LoadMetaData(Singleton<Networking>.instance.m_levelName);
					}
					if (Singleton<Networking>.instance.m_players != null && this.m_metaData.m_players != null)
					{
						this.MatchPlayerIndex(Singleton<Networking>.instance.m_players, this.m_metaData.m_players);
					}
				}
				if (this.m_companySlots != null)
				{
					// Each slot's previous occupant is remembered and the slot cleared before
					// reassignment, so occupant changes can be detected. Empty slots of a saved
					// game cannot be joined.
					foreach (LobbyCompanySlot lobbyCompanySlot in this.m_companySlots)
					{
						foreach (LobbyPlayerSlot lobbyPlayerSlot in lobbyCompanySlot.m_playerSlots)
						{
							lobbyPlayerSlot.m_lastPlayerIndex = lobbyPlayerSlot.m_playerIndex;
							lobbyPlayerSlot.m_playerIndex = -1;
							lobbyPlayerSlot.m_enableJoin = (this.m_metaData == null);
						}
					}
					// Each player takes the first free slot in its company. Players with an
					// out-of-range company, or whose company is full, get no slot.
					for (int j = 0; j < players.Length; j++)
					{
						if (players[j].m_companyIndex >= 0 && players[j].m_companyIndex < this.m_companySlots.Length)
						{
							LobbyCompanySlot companySlot = this.m_companySlots[players[j].m_companyIndex];
							for (int k = 0; k < companySlot.m_playerSlots.Length; k++)
							{
								if (companySlot.m_playerSlots[k].m_playerIndex == -1)
								{
									companySlot.m_playerSlots[k].m_playerIndex = j;
									break;
								}
							}
						}
					}
					foreach (LobbyCompanySlot slot in this.m_companySlots)
					{
						foreach (LobbyPlayerSlot playerSlot in slot.m_playerSlots)
						{
							if (playerSlot.m_lastPlayerIndex != playerSlot.m_playerIndex)
							{
								changed = true;
							}
							playerSlot.Refresh();
						}
						slot.Refresh();
					}
				}
				if (!Singleton<SteamManager>.instance.Failed && Singleton<SteamManager>.instance.LobbyID != SteamTypes.SteamID.Invalid)
				{
					// On a saved game, only the host gets the invite button.
					if (this.m_metaData == null || this.m_iamHost)
					{
						foreach (UIWidget uiwidget in this.m_inviteButton.GetComponentsInChildren<UIWidget>())
						{
							uiwidget.color = new Color(1f, 1f, 1f, 1f);
						}
						this.m_inviteButton.Enabled = true;
					}
					// The host republishes "playerN" entries only when a slot's occupant changed.
					// Entries from the current player count up to companies × players per team are
					// blanked, so departed players vanish from the lobby data.
					if (this.m_iamHost && changed)
					{
						for (int n = 0; n < players.Length; n++)
						{
							Networking.Player player = players[n];
							string pKey = "player" + n;
							string pValue = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}", new object[]
							{
								player.m_name,
								player.m_gender,
								(uint)player.m_skinColor,
								(uint)player.m_hairColor,
								(uint)player.m_shirtColor,
								(uint)player.m_hatColor,
								player.m_headStyle,
								player.m_clothStyle
							});
							Singleton<SteamManager>.instance.SteamInterface.Matchmaking.SetLobbyData(Singleton<SteamManager>.instance.LobbyID, pKey, pValue);
						}
						int slotCount = this.m_companyCount * this.m_playersPerTeam;
						int index = players.Length;
						while (index < slotCount)
						{
							string pKey2 = "player" + index;
							string pValue2 = string.Empty;
							Singleton<SteamManager>.instance.SteamInterface.Matchmaking.SetLobbyData(Singleton<SteamManager>.instance.LobbyID, pKey2, pValue2);
							index++;
						}
					}
				}
				// The panel is disabled and re-enabled only when a slot's occupant changed.
				if (changed)
				{
					this.m_panel.enabled = false;
					this.m_panel.enabled = true;
				}
			}
		}
	}

	private void OnReadyPressed(bool ready)
	{
		if (ready)
		{
			Singleton<Networking>.instance.LocalPlayerReady();
		}
		else
		{
			Singleton<Networking>.instance.LocalPlayerNotReady();
		}
	}

	/// <summary>
	/// With a save, asks for confirmation, listing the save's other players whose ids parse as
	/// Steam IDs. Otherwise it opens the Steam overlay invite dialog and sends the button an
	/// OnPress(false) message.
	/// </summary>
	private void OnInvitePressed()
	{
		if (!Singleton<SteamManager>.instance.Failed && Singleton<SteamManager>.instance.LobbyID != SteamTypes.SteamID.Invalid)
		{
			if (this.m_metaData != null && this.m_metaData.m_players != null)
			{
				string playerList = string.Empty;
				SteamTypes.SteamID steamID = Singleton<SteamManager>.instance.SteamInterface.User.GetSteamID();
				foreach (PlayerData playerData in this.m_metaData.m_players)
				{
					ulong value;
					if (ulong.TryParse(playerData.m_id, out value))
					{
						SteamTypes.SteamID otherID = new SteamTypes.SteamID(value);
						if (otherID != steamID)
						{
							playerList = string.Concat(new string[]
							{
								playerList,
								"\t· [00FF00]",
								playerData.m_name,
								"[-]\n"
							});
						}
					}
				}
				// The player list goes in as a dialog option, so its commas are encoded as '<'
				// like other option values.
				this.m_confirmDialog.CreateInstance(base.gameObject, "text=inviteplayers,ok=OnInviteOK,parameter=" + playerList.Replace(',', '<'));
			}
			else
			{
				Singleton<SteamManager>.instance.SteamInterface.Friends.ActivateGameOverlayInviteDialog(Singleton<SteamManager>.instance.LobbyID);
				this.m_inviteButton.SendMessage("OnPress", false, SendMessageOptions.DontRequireReceiver);
			}
		}
	}

	/// <summary>
	/// Sends a Steam lobby invite to every saved player whose id parses as a Steam ID, skipping the
	/// local user.
	/// </summary>
	private void OnInviteOK()
	{
		if (!Singleton<SteamManager>.instance.Failed && Singleton<SteamManager>.instance.LobbyID != SteamTypes.SteamID.Invalid)
		{
			if (this.m_metaData != null && this.m_metaData.m_players != null)
			{
				SteamTypes.SteamID steamID = Singleton<SteamManager>.instance.SteamInterface.User.GetSteamID();
				foreach (PlayerData playerData in this.m_metaData.m_players)
				{
					ulong value;
					if (ulong.TryParse(playerData.m_id, out value))
					{
						SteamTypes.SteamID otherID = new SteamTypes.SteamID(value);
						if (otherID != steamID)
						{
							Singleton<SteamManager>.instance.SteamInterface.Matchmaking.InviteUserToLobby(Singleton<SteamManager>.instance.LobbyID, otherID);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Leaves the lobby and disconnects. With "loadmenu" it shuts down GameState threads and
	/// returns to the main menu; otherwise it only destroys this dialog.
	/// </summary>
	private void OnCancel()
	{
		this.m_closing = true;
		if (!Singleton<SteamManager>.instance.Failed)
		{
			Singleton<SteamManager>.instance.LeaveLobby();
		}
		Singleton<Networking>.instance.Disconnect();
		if (this.m_loadMenu)
		{
			GameObject gameObject = GameObject.FindGameObjectWithTag("GameState");
			gameObject.SendMessage("OnShutdownThreads");
			Application.LoadLevel("MainMenu");
		}
		else
		{
			UnityEngine.Object.Destroy(base.gameObject);
		}
	}
}
