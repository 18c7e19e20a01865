/*
 * Runs a multiplayer lobby over Unity's legacy Network API. One peer listens as host and the
 * others connect to it by NAT GUID or by IP and port, either only peeking at the lobby or joining
 * it. Every peer keeps its own copy of m_players, and RPCs name players by array index. Those
 * indices stay in step only while each peer applies the same PlayerJoined and PlayerLeft calls in
 * the same order. The host decides on joins and company choices. The flow runs from players
 * marking ready, to StartLoading once all are ready, to StartSession once all have loaded.
 */
using UnityEngine;
using ManagedSteam;
using ManagedSteam.SteamTypes;

/// <summary>
/// Host and clients run the same component and branch on Network.isServer to decide who has
/// authority.
/// </summary>
public class Networking : Singleton<Networking>
{
	/// <summary>
	/// Disconnected takes the implicit value 4. After a disconnect, OnDisconnectedFromServer sets
	/// the status back to None.
	/// </summary>
	public enum ConnectionStatus
	{
		Failed = -1,
		None = 0,
		Listening = 1,
		Connecting = 2,
		Connected = 3,
		Disconnected,
	}
	
	/// <summary>
	/// m_lastError is reset to Unknown by Listen, Connect and Peek, and is set to ServerIsFull only
	/// by the ServerIsFull RPC.
	/// </summary>
	public enum Error
	{
		// No reason
		Unknown,
		// If there is too many connections, reply with this reason code 
		ServerIsFull,
	}
	
	public enum GoalType { CompanyValue = 1 }
	// Which NAT punchthrough method should we use
	public enum NatPunchthrough
	{
		Never,
		Automatic,
		Always,
	}
	
	// RPC view
	[System.NonSerialized]
	private NetworkView m_networkView;
	
	// Players
	public class Player
	{
		/// <summary>
		/// Identifies the connection, so the host can kick it in DisconnectPlayer and match it in
		/// OnPlayerDisconnected.
		/// </summary>
		[System.NonSerialized]
		public NetworkPlayer m_networkPlayer;
		public bool m_connected;
		
		public int m_gender;
		public int m_headStyle;
		public int m_clothStyle;
		
		public string m_name = "Player";
		public string m_id = "Player";
		
		/// <summary>
		/// The colour literals exceed int.MaxValue, so the cast must be unchecked to store them in
		/// an int.
		/// </summary>
		public int m_skinColor = unchecked((int)0xFFF0C080);
		public int m_hairColor = unchecked((int)0xFF402000);
		public int m_shirtColor = unchecked((int)0xFFff0000);
		public int m_hatColor = unchecked((int)0xFFff0000);
		
		public string m_companyName = "Company";
		public string m_companyLogo = "arrow";
		public int m_color1 = unchecked((int)0xFFff0000);
		public int m_color2 = unchecked((int)0xFFffffff);
		
		/// <summary>
		/// -1 means no company yet. JoinServer picks one for joiners, and the host's own player
		/// gets 0.
		/// </summary>
		public int m_companyIndex = -1;
		
		public object m_data;
		
		/// <summary>
		/// m_local marks the entries this peer controls, and the LocalPlayer* methods act only on
		/// those. m_ready and m_loaded drive the move to loading and to the session.
		/// </summary>
		public bool m_local;
		public bool m_loaded;
		public bool m_ready;
	}
	/// <summary>
	/// Whenever the size changes, the array is replaced instead of resized, so indices held during
	/// a loop are not shifted under it.
	/// </summary>
	[System.NonSerialized]
	public Player[] m_players;
	
	// Status
	[System.NonSerialized]
	public bool m_loadingStarted;
	/// <summary>
	/// Set by StartSession. It stops ServerStartSession from starting a session twice.
	/// </summary>
	[System.NonSerialized]
	public bool m_sessionStarted;
	
	// Level
	public string m_levelName;
	/// <summary>
	/// A '|'-separated list of ruleset files, split by SetLevel.
	/// </summary>
	public string m_rulesets;
	public int m_companyCount;
	/// <summary>
	/// The per-company cap. The host's join limit is m_companyCount times this value.
	/// </summary>
	public int m_playersPerCompany;
	public int m_cityGrowth;
	
	public int m_goalType;
	public int m_goalTarget;
	public int m_timelimit;
	public int m_loans;
	
	// Connecting
	public string m_connectAddress;
	public int m_connectPort;
	public string m_connectGUID;
	
	/// <summary>
	/// The serialized and Deflate-compressed combined ruleset, or null when there is none.
	/// </summary>
	[System.NonSerialized]
	public byte[] m_rulesetData;
	
	// Connection status
	public Networking.ConnectionStatus m_connectionStatus;
	public Networking.Error m_lastError;
	
	/// <summary>
	/// True while connected only to read lobby info. Connect and Peek reuse such a connection
	/// instead of reconnecting.
	/// </summary>
	private bool m_peeking;
	
	// Init
	void Awake()
	{
		// Add console commands
		ConsoleCommand command = new ConsoleCommand("network", "listen <port> | connect <ip> <port> | disconnect | message <message>", new ConsoleCommand[]
		{
			new ConsoleCommand("listen", Command_Listen, "Starts listening port - listen <port>", new ConsoleCommand[]
				{ 
					ConsoleCommand.UserParameter 
				}),
			new ConsoleCommand("connect", Command_Connect, "Connects to address - connect <ip> <port>", new ConsoleCommand[] 
				{ 
					ConsoleCommand.UserParameters(2) 
				}),
			new ConsoleCommand("disconnect", Command_Disconnect, "Stops listening / Disconnects"),
			new ConsoleCommand("message", Command_Message, "Sends message to all connections - message <message>", new ConsoleCommand[]
				{
					ConsoleCommand.UserParameter
				}),
			new ConsoleCommand("start", Command_Start, "Start session"),
		});
		Console.RegisterCommand(command);
		
		// No players
		m_players = new Player[0];
		
		// Setup NAT facilitator
		Network.natFacilitatorIP = GameState.NAT_FACILITATOR_IP;
		Network.natFacilitatorPort = GameState.NAT_FACILITATOR_PORT;
		
		// Add a new networkview
		m_networkView = gameObject.AddComponent<NetworkView>();
		// The view only carries RPCs. There is no state to synchronise.
		m_networkView.stateSynchronization = NetworkStateSynchronization.Off;
	}
	
	// /network listen <port>
	private string Command_Listen(params string[] args)
	{
		// A hint query passes the parameter position in args[1]. Real calls carry the user's words
		// from args[2] on.
		if(args[0] == ConsoleCommand.QueryParameters)
		{
			if(args[1] == "2")
				return "1234";
			else if(args[1] == "3")
				return "never auto always";
			return null;
		}
			
		int port;
		Networking.NatPunchthrough nat = Networking.NatPunchthrough.Never;
		// With no third word, or any word other than "auto" or "forced", punchthrough stays Never.
		if(args.Length <= 3)
			nat = Networking.NatPunchthrough.Never;
		else if(args[3] == "auto")
			nat = Networking.NatPunchthrough.Automatic;
		else if(args[3] == "forced")
			nat = Networking.NatPunchthrough.Always;
		
		if(int.TryParse(args[2], out port))
		{
			string guid, ip;
			if(Listen(port, nat, out guid, out ip))
				return "Started listening (IP: " + ip + ", GUID: " + guid + ")";
			else
				return "Operation failed";
		}
		else 
			return "Invalid port";
	}
	
	// /network connect <ip> <port>
	private string Command_Connect(params string[] args)
	{
		if(args[0] == ConsoleCommand.QueryParameters)
		{
			if(args[1] == "2")
				return "127.0.0.1";
			else if(args[1] == "3")
				return "1234";
			return null;
		}
		
		int port = 1234;
		if(int.TryParse(args[3], out port))
		{
			// An empty GUID makes TryConnect use the address and port.
			if(Connect(args[2], port, string.Empty))
				return "Started connecting on port " + port;
			else
				return "Operation failed";
		}
		else 
			return "Invalid port";
	}
	
	// /network disconnect
	private string Command_Disconnect(params string[] args)
	{
		if(Disconnect())
			return "Disconnected";
		else
			return "Operation failed";
	}
	
	// /network message <message>
	private string Command_Message(params string[] args)
	{
		if(args[0] == ConsoleCommand.QueryParameters)
			return null;
		
		m_networkView.RPC("DebugMessage", RPCMode.Others, args[2]);
		return args[2];
	}
	
	// /network start
	private string Command_Start(params string[] args)
	{
		if(args[0] == ConsoleCommand.QueryParameters)
			return null;
		
		// On a client this only asks the host. The flag changes once the host's StartSession RPC
		// arrives.
		ServerStartSession();
		return "Starting session";
	}
	
	// Start listening
	public bool Listen(int port, Networking.NatPunchthrough nat, out string guid, out string ip)
	{
		// Resets the per-session flags. The host's own player is added later, in
		// OnServerInitialized.
		m_peeking = false;
		m_loadingStarted = false;
		m_lastError = Networking.Error.Unknown;
		
		bool natEnabled = false;
		if(nat == Networking.NatPunchthrough.Automatic)
			natEnabled = !Network.HavePublicAddress();
		else if(nat == Networking.NatPunchthrough.Always)
			natEnabled = true;
		
		// The 32 caps raw connections. The lobby size is enforced separately in JoinServer.
		NetworkConnectionError err = Network.InitializeServer(32, port, natEnabled);
		if(err != NetworkConnectionError.NoError)
		{
			AllaNia.Error(LogLevel.Network, err.ToString());
			m_connectionStatus = Networking.ConnectionStatus.Failed;
			guid = string.Empty;
			ip = string.Empty;
			return false;
		}
		else
		{
			m_connectionStatus = Networking.ConnectionStatus.Listening;
			ip = Network.player.ipAddress;
			// The GUID is reported only with punchthrough, since clients given an empty GUID
			// connect by IP in TryConnect.
			if(natEnabled)
				guid = Network.player.guid;
			else
				guid = string.Empty;
			
			AllaNia.Log(LogLevel.Network, "Listening for connections (IP: " + ip + ", PORT: " + port + ", GUID: " + guid + ")");
			return true;
		}
	}
	
	// Connect to server
	public bool Connect(string ip, int port, string guid)
	{
		// Drops ruleset data from any earlier host. JoinServer always answers with SetRulesetData
		// or ClearRulesetData.
		m_rulesetData = null;

		// Joining from an open peek connection sends JoinServer straight away. The list is cleared
		// because the host resends every player.
		if(m_peeking && m_connectionStatus == Networking.ConnectionStatus.Connected)
		{
			// Already connected, join
			m_players = new Networking.Player[0];
			m_peeking = false;
			
			m_networkView.RPC("JoinServer", RPCMode.Server, Network.player, SettingsManager.playerName, GetPlayerID(), SettingsManager.playerGender, SettingsManager.headStyles, SettingsManager.clothStyles, (int)SettingsManager.skinColor.ConvertColor(), (int)SettingsManager.hairColor.ConvertColor(), (int)SettingsManager.shirtColor.ConvertColor(), (int)SettingsManager.hatColor.ConvertColor(), SettingsManager.companyName, SettingsManager.companyLogo, (int)SettingsManager.companyColor1.ConvertColor(), (int)SettingsManager.companyColor2.ConvertColor());
			return true;
		}
		
		m_connectAddress = ip;
		m_connectPort = port;
		m_connectGUID = guid;
		
		m_peeking = false;
		m_loadingStarted = false;
		
		m_lastError = Networking.Error.Unknown;
		
		// True only means the attempt started. The outcome arrives in OnConnectedToServer or
		// OnFailedToConnect.
		NetworkConnectionError err = TryConnect();
		return err == NetworkConnectionError.NoError;
	}
	
	private NetworkConnectionError TryConnect()
	{
		NetworkConnectionError err;
		// The GUID is preferred whenever it is set. OnFailedToConnect clears it to fall back to
		// the address.
		if(m_connectGUID != string.Empty)
			err = Network.Connect(m_connectGUID);
		else
			err = Network.Connect(m_connectAddress, m_connectPort);
		
		if(err != NetworkConnectionError.NoError)
		{
			AllaNia.Error(LogLevel.Network, err.ToString());
			m_connectionStatus = Networking.ConnectionStatus.Failed;
		}
		else
			m_connectionStatus = Networking.ConnectionStatus.Connecting;
		
		return err;
	}
	
	// Peek server
	public bool Peek(string ip, int port, string guid)
	{
		// An open peek connection is reused to ask again. The host replies with the level and
		// player list but does not add this peer.
		if(m_peeking && m_connectionStatus == Networking.ConnectionStatus.Connected)
		{
			// Already connected, peek
			m_players = new Networking.Player[0];
			
			m_networkView.RPC("PeekServer", RPCMode.Server, Network.player);
			return true;
		}
		
		m_connectAddress = ip;
		m_connectPort = port;
		m_connectGUID = guid;
		
		m_peeking = true;
		m_loadingStarted = false;
		
		m_lastError = Networking.Error.Unknown;
		
		NetworkConnectionError err = TryConnect();
		return err == NetworkConnectionError.NoError;
	}
	
	// Stop
	public bool Disconnect()
	{
		// Always returns true. The connection status is reset in OnDisconnectedFromServer.
		Network.Disconnect();
		
		m_players = new Networking.Player[0];
		m_loadingStarted = false;
		m_peeking = false;
		return true;
	}
	
	// Kick player
	public void DisconnectPlayer(int playerIndex)
	{
		// Only the host can close a connection. Its OnPlayerDisconnected then removes the player
		// and tells the clients.
		if(playerIndex < 0 || m_players.Length <= playerIndex)
			return;
		
		if(Network.isServer)
			Network.CloseConnection(m_players[playerIndex].m_networkPlayer, true);
	}
	
	// Select local player company
	public void LocalPlayerCompany(int index)
	{
		// The host applies the change directly. A client only asks, and its own entry changes when
		// the host echoes PlayerCompany to Others.
		for(int i = 0; i < m_players.Length; i++)
		{
			Player player = m_players[i];
			if(player.m_local)
			{
				if(Network.isServer)
					PlayerCompany(i, index);
				else
					m_networkView.RPC("PlayerCompany", RPCMode.Server, i, index);
			}
		}
	}
	
	// Say that local player is ready
	public void LocalPlayerReady()
	{
		// Sets the flag locally and broadcasts it, so the host's copy of PlayerReady can run the
		// all-ready check.
		for(int i = 0; i < m_players.Length; i++)
		{
			Player player = m_players[i];
			if(player.m_local)
			{
				PlayerReady(i);
				m_networkView.RPC("PlayerReady", RPCMode.Others, i);
			}
		}
	}
	
	// Say that local player is very not ready
	public void LocalPlayerNotReady()
	{
		// Once loading has begun, readiness can no longer be withdrawn.
		if(m_loadingStarted)
			return;
		
		for(int i = 0; i < m_players.Length; i++)
		{
			Player player = m_players[i];
			if(player.m_local)
			{
				PlayerNotReady(i);
				m_networkView.RPC("PlayerNotReady", RPCMode.Others, i);
			}
		}
	}
	
	// Local player has loaded
	public void LocalPlayerLoaded()
	{
		for(int i = 0; i < m_players.Length; i++)
		{
			Player player = m_players[i];
			// The m_loaded test keeps repeated calls from broadcasting again.
			if(player.m_local && !m_players[i].m_loaded)
			{
				PlayerLoaded(i);
				m_networkView.RPC("PlayerLoaded", RPCMode.Others, i);
			}
		}
	}
	
	// Cast kick vote
	public void KickVote(int playerIndex, int vote)
	{
	}
	
	// Select plugins to use
	public void SetLevel(string levelName, string rulesets, int companyCount, int playersPerCompany, int cityGrowth, int goalType, int goalTarget, int timelimit, int loans)
	{
		// Applied locally, then sent with this host's Steam lobby ID as a decimal string, so
		// joined clients can enter the lobby.
		SetLevelName(levelName, rulesets, companyCount, playersPerCompany, cityGrowth, goalType, goalTarget, timelimit, loans, string.Empty);
		m_networkView.RPC("SetLevelName", RPCMode.Others, levelName, rulesets, companyCount, playersPerCompany, cityGrowth, goalType, goalTarget, timelimit, loans, Singleton<SteamManager>.instance.LobbyID.AsUInt64.ToString());
		
		// Compute ruleset data
		string[] map = Utilities.StringSplit(rulesets, '|');
		RulesetData[] rulesetData = new RulesetData[map.Length];
		for(int i = 0; i < rulesetData.Length; i++)
		{
			rulesetData[i] = RulesetData.LoadFromFile(map[i]);
			if(rulesetData[i] == null)
			{
				rulesetData = null;
				break;
			}
		}
		
		RulesetData combinedRulesetData = RulesetData.CombineRulesets(rulesetData);
		if(combinedRulesetData == null)
			m_rulesetData = null;
		else
		{
			try
			{
				using(System.IO.MemoryStream stream = new System.IO.MemoryStream())
				{
					// Serialization and compression happen together, so any exception leaves
					// m_rulesetData null instead of half-built.
					DataSerializer.Serialize(stream, true, 128, GameState.FILE_VERSION, null, combinedRulesetData);
					m_rulesetData = Ionic.Zlib.DeflateStream.CompressBuffer(stream.ToArray());
				}
			}
			catch(System.Exception e)
			{
				AllaNia.Error(LogLevel.Core, "Serializing ruleset failed: " + e.Message + "\n" + e.StackTrace);
				m_rulesetData = null;
			}
		}
		
		// Send to clients
		if(m_rulesetData == null)
			m_networkView.RPC("ClearRulesetData", RPCMode.Others);
		else
			m_networkView.RPC("SetRulesetData", RPCMode.Others, m_rulesetData);
	}
	
	/// <summary>
	/// Without Steam, the ID falls back to the player name.
	/// </summary>
	public static string GetPlayerID()
	{
		if(Singleton<SteamManager>.instance.Failed)
			return SettingsManager.playerName;
		else
			return Singleton<SteamManager>.instance.SteamInterface.User.GetSteamID().AsUInt64.ToString();
	}
	
	/// <summary>
	/// Only logs. The player is added when its JoinServer or PeekServer RPC arrives.
	/// </summary>
	void OnPlayerConnected(NetworkPlayer player)
	{
		AllaNia.Log(LogLevel.Network, "Player connected: " + player.ipAddress);
	}
	
	/// <summary>
	/// The host becomes index 0, local, in company 0, and the whole list is replaced.
	/// </summary>
	void OnServerInitialized()
	{
		AllaNia.Log(LogLevel.Network, "Server initialized");
		
		Networking.Player localPlayer = new Networking.Player();
		localPlayer.m_networkPlayer = Network.player;
		localPlayer.m_connected = true;
		localPlayer.m_name = SettingsManager.playerName;
		localPlayer.m_id = GetPlayerID();
		localPlayer.m_gender = SettingsManager.playerGender;
		localPlayer.m_headStyle = SettingsManager.headStyles;
		localPlayer.m_clothStyle = SettingsManager.clothStyles;
		localPlayer.m_skinColor = (int)SettingsManager.skinColor.ConvertColor();
		localPlayer.m_hairColor = (int)SettingsManager.hairColor.ConvertColor();
		localPlayer.m_shirtColor = (int)SettingsManager.shirtColor.ConvertColor();
		localPlayer.m_hatColor = (int)SettingsManager.hatColor.ConvertColor();
		localPlayer.m_companyName = SettingsManager.companyName;
		localPlayer.m_companyLogo = SettingsManager.companyLogo;
		localPlayer.m_color1 = (int)SettingsManager.companyColor1.ConvertColor();
		localPlayer.m_color2 = (int)SettingsManager.companyColor2.ConvertColor();
		localPlayer.m_local = true;
		localPlayer.m_companyIndex = 0;
		
		m_players = new Networking.Player[1];
		m_players[0] = localPlayer;
	}
	
	/// <summary>
	/// The list is cleared because the host resends every player, with this peer's own entry coming
	/// last when joining.
	/// </summary>
	void OnConnectedToServer()
	{
		m_connectionStatus = Networking.ConnectionStatus.Connected;
		m_players = new Networking.Player[0];
		
		AllaNia.Log(LogLevel.Network, "Connected to server");
		
		if(m_peeking)
		{
			m_networkView.RPC("PeekServer", RPCMode.Server, Network.player);
		}
		else
		{
			m_networkView.RPC("JoinServer", RPCMode.Server, Network.player, SettingsManager.playerName, GetPlayerID(), SettingsManager.playerGender, SettingsManager.headStyles, SettingsManager.clothStyles, (int)SettingsManager.skinColor.ConvertColor(), (int)SettingsManager.hairColor.ConvertColor(), (int)SettingsManager.shirtColor.ConvertColor(), (int)SettingsManager.hatColor.ConvertColor(), SettingsManager.companyName, SettingsManager.companyLogo, (int)SettingsManager.companyColor1.ConvertColor(), (int)SettingsManager.companyColor2.ConvertColor());
		}
	}
	
	void OnPlayerDisconnected(NetworkPlayer player)
	{
		AllaNia.Log(LogLevel.Network, "Player disconnected: " + player.ipAddress);
		
		if(Network.isServer)
		{
			// Scans the whole list. If two entries matched, the later index would win.
			int playerIndex = -1;
			for(int i = 0; i < m_players.Length; i++)
			{
				Player onlinePlayer = m_players[i];
				
				if(onlinePlayer.m_networkPlayer == player)
					playerIndex = i;
			}
			
			if(playerIndex != -1)
			{
				PlayerLeft(playerIndex);
				// Broadcast with the same index so that each client removes the same entry.
				m_networkView.RPC("PlayerLeft", RPCMode.Others, playerIndex);
			}
		}
	}
	
	void OnDisconnectedFromServer(NetworkDisconnection info)
	{
		m_connectionStatus = Networking.ConnectionStatus.None;
		m_sessionStarted = false;
		
		if(Network.isServer)
			AllaNia.Log(LogLevel.Network, "Local server connection disconnected");
		else
		{
			if(info == NetworkDisconnection.LostConnection)
				AllaNia.Error(LogLevel.Network, "Lost connection to the server");
			else
				AllaNia.Log(LogLevel.Network, "Successfully diconnected from the server");
		}
	}
	
	/// <summary>
	/// For example, with a GUID and an address both set, the GUID attempt fails, the GUID is
	/// cleared and TryConnect retries by address. A second failure then reaches the else branch and
	/// sets Failed.
	/// </summary>
	void OnFailedToConnect(NetworkConnectionError error)
	{
		if(m_connectGUID != string.Empty)
		{
			AllaNia.Error(LogLevel.Network, "Connection to server with GUID failed: " + error);
			m_connectGUID = string.Empty;
			
			if(m_connectAddress != string.Empty)
			{
				AllaNia.Log(LogLevel.Network, "trying with IP instead...");
				TryConnect();
			}
			else
				m_connectionStatus = Networking.ConnectionStatus.Failed;
		}
		else
		{
			m_connectionStatus = Networking.ConnectionStatus.Failed;
			AllaNia.Error(LogLevel.Network, "Could not connect to server: " + error);
		}
	}

	[RPC]
	void DebugMessage(string message)
	{
		AllaNia.Log(LogLevel.Network, message);
	}
	
	[RPC]
	void SetLevelName(string levelName, string rulesets, int companyCount, int playersPerCompany, int cityGrowth, int goalType, int goalTarget, int timelimit, int loans, string lobbyID)
	{
		m_levelName = levelName;
		m_rulesets = rulesets;
		m_companyCount = companyCount;
		m_playersPerCompany = playersPerCompany;
		m_cityGrowth = cityGrowth;
		
		m_goalType = goalType;
		m_goalTarget = goalTarget;
		m_timelimit = timelimit;
		m_loans = loans;
		
		// Try to join the host lobby
		ulong lobbyUlong = 0;
		// Only a joining client with working Steam enters the lobby. PeekServer sends an empty ID,
		// and the host skips this.
		if(!m_peeking && !Network.isServer && lobbyID != string.Empty && !Singleton<SteamManager>.instance.Failed && ulong.TryParse(lobbyID, out lobbyUlong))
		{
			Singleton<SteamManager>.instance.JoinLobby(new SteamID(lobbyUlong));
		}
	}
	
	[RPC]
	void PlayerCompany(int playerIndex, int companyIndex)
	{
		if(playerIndex < 0 || m_players.Length <= playerIndex)
			return;
		
		if(Network.isServer)
		{
			// The count includes the requester if it is already in that company. For example, with
			// two per company and two members, the request is dropped and nothing is broadcast.
			int count = 0;
			for(int i = 0; i < m_players.Length; i++)
			{
				if(m_players[i].m_companyIndex == companyIndex)
					count++;
			}
			
			if(count >= m_playersPerCompany || m_loadingStarted)
				return;
			
			m_players[playerIndex].m_companyIndex = companyIndex;
			m_networkView.RPC("PlayerCompany", RPCMode.Others, playerIndex, companyIndex);
		}
		else
			m_players[playerIndex].m_companyIndex = companyIndex;
	}
	
	[RPC]
	void PlayerReady(int playerIndex)
	{
		if(playerIndex < 0 || m_players.Length <= playerIndex)
			return;
		
		m_players[playerIndex].m_ready = true;
		
		// Needs more than one player, so a lone host never starts loading on its own.
		if(Network.isServer && m_players.Length > 1)
		{
			bool allReady = true;
			for(int i = 0; i < m_players.Length; i++)
			{
				Player onlinePlayer = m_players[i];
				
				if(!onlinePlayer.m_ready)
					allReady = false;
			}
			
			if(allReady)
			{
				StartLoading();
				m_networkView.RPC("StartLoading", RPCMode.Others);
			}
		}
	}
	
	[RPC]
	void PlayerNotReady(int playerIndex)
	{
		// With more than one player, an un-ready is ignored once all are ready. With three players
		// all ready, the call does nothing; with two of three ready, the flag is cleared. A lone
		// player can always un-ready.
		if(playerIndex < 0 || m_players.Length <= playerIndex || m_loadingStarted)
			return;
		
		bool allReady = true;
		for(int i = 0; i < m_players.Length; i++)
		{
			Player onlinePlayer = m_players[i];
			
			if(!onlinePlayer.m_ready)
				allReady = false;
		}
		
		if(!allReady || m_players.Length <= 1)
			m_players[playerIndex].m_ready = false;
	}
	
	[RPC]
	void PlayerLoaded(int playerIndex)
	{
		if(playerIndex < 0 || m_players.Length <= playerIndex)
			return;
		
		m_players[playerIndex].m_loaded = true;
		
		// Only the host decides. Disconnected players count as loaded through PlayerLeft.
		if(Network.isServer)
		{
			bool allLoaded = true;
			for(int i = 0; i < m_players.Length; i++)
			{
				Player onlinePlayer = m_players[i];
				
				if(!onlinePlayer.m_loaded)
					allLoaded = false;
			}
			
			if(allLoaded)
			{
				StartSession();
				m_networkView.RPC("StartSession", RPCMode.Others);
			}
		}
	}
	
	[RPC]
	void ServerStartSession()
	{
		// Clients forward the request to the host, which starts the session once and broadcasts
		// it.
		if(!m_sessionStarted)
		{
			if(Network.isServer)
			{
				StartSession();
				m_networkView.RPC("StartSession", RPCMode.Others);
			}
			else
				m_networkView.RPC("ServerStartSession", RPCMode.Server);
		}
	}
	
	[RPC]
	void StartLoading()
	{
		// Sets the flag that freezes readiness, company changes, joins and removals on every peer.
		m_loadingStarted = true;
	}

	[RPC]
	void StartSession()
	{
		m_sessionStarted = true;
	}
	
	[RPC]
	void ServerIsFull()
	{
		// Received by a refused joiner. The reason stays in m_lastError after the disconnect.
		m_lastError = Networking.Error.ServerIsFull;
		AllaNia.Error(LogLevel.Network, "Server is already full");
		
		Disconnect();
	}
	
	// When client peeks you
	[RPC]
	void PeekServer(NetworkPlayer player)
	{
		// A peeker gets an empty lobby ID and the full list, but is neither added nor given a
		// local index.
		m_networkView.RPC("SetLevelName", player, m_levelName, m_rulesets, m_companyCount, m_playersPerCompany, m_cityGrowth, m_goalType, m_goalTarget, m_timelimit, m_loans, string.Empty);
		
		for(int i = 0; i < m_players.Length; i++)
		{
			m_networkView.RPC("PlayerJoined", player, m_players[i].m_networkPlayer, m_players[i].m_name, m_players[i].m_id, m_players[i].m_gender, m_players[i].m_headStyle, m_players[i].m_clothStyle, m_players[i].m_skinColor, m_players[i].m_hairColor, m_players[i].m_shirtColor, m_players[i].m_hatColor, m_players[i].m_companyName, m_players[i].m_companyLogo, m_players[i].m_color1, m_players[i].m_color2, m_players[i].m_companyIndex, m_players[i].m_ready);
		}
	}
	
	// When client joins you (even after peeking)
	[RPC]
	void JoinServer(NetworkPlayer player, string name, string id, int gender, int headStyle, int clothStyle, int skinColor, int hairColor, int shirtColor, int hatColor, string companyName, string companyLogo, int color1, int color2)
	{
		// For example, 2 companies times 2 players gives 4 places, so a fifth join is refused.
		// Joins are also refused once loading has begun.
		if(m_players.Length >= m_companyCount * m_playersPerCompany || m_loadingStarted)
		{
			m_networkView.RPC("ServerIsFull", player);
			return;
		}
		
		// Find company index
		int companyIndex = -1;
		// Picks the smallest company. A tie goes to the lower index because the test is strict:
		// counts [1,0] give company 1, and [1,1] give 0.
		int minSize = 1000;
		for(int i = 0; i < m_companyCount; i++)
		{
			int count = 0;
			for(int j = 0; j < m_players.Length; j++)
			{
				if(m_players[j].m_companyIndex == i)
					count++;
			}
			
			if(count < minSize)
			{
				companyIndex = i;
				minSize = count;
			}
		}
		
		// The player is added on the host first, so it is last. The loop below stops before it,
		// and RPCMode.Others then delivers it to everyone, the joiner included, after the existing
		// entries.
		PlayerJoined(player, name, id, gender, headStyle, clothStyle, skinColor, hairColor, shirtColor, hatColor, companyName, companyLogo, color1, color2, companyIndex, false);
		m_networkView.RPC("SetLevelName", player, m_levelName, m_rulesets, m_companyCount, m_playersPerCompany, m_cityGrowth, m_goalType, m_goalTarget, m_timelimit, m_loans, Singleton<SteamManager>.instance.LobbyID.AsUInt64.ToString());
		
		for(int i = 0; i < m_players.Length - 1; i++)
		{
			// Send all existing players to new player
			m_networkView.RPC("PlayerJoined", player, m_players[i].m_networkPlayer, m_players[i].m_name, m_players[i].m_id, m_players[i].m_gender, m_players[i].m_headStyle, m_players[i].m_clothStyle, m_players[i].m_skinColor, m_players[i].m_hairColor, m_players[i].m_shirtColor, m_players[i].m_hatColor, m_players[i].m_companyName, m_players[i].m_companyLogo, m_players[i].m_color1, m_players[i].m_color2, m_players[i].m_companyIndex, m_players[i].m_ready);
		}
		
		// Send new player to all old players
		m_networkView.RPC("PlayerJoined", RPCMode.Others, player, name, id, gender, headStyle, clothStyle, skinColor, hairColor, shirtColor, hatColor, companyName, companyLogo, color1, color2, companyIndex, false);
		
		// Mark new player as local
		m_networkView.RPC("SetLocalPlayer", player, m_players.Length - 1);

		// Send ruleset
		if(m_rulesetData == null)
			m_networkView.RPC("ClearRulesetData", player);
		else
			m_networkView.RPC("SetRulesetData", player, m_rulesetData);
	}
	
	[RPC]
	void PlayerJoined(NetworkPlayer player, string name, string id, int gender, int headStyle, int clothStyle, int skinColor, int hairColor, int shirtColor, int hatColor, string companyName, string companyLogo, int color1, int color2, int companyIndex, bool ready)
	{
		AllaNia.Log(LogLevel.Network, "Player joined: " + name);
		
		// Appends a new entry. Its index equals the list length before the call.
		Networking.Player remotePlayer = new Networking.Player();
		remotePlayer.m_networkPlayer = player;
		remotePlayer.m_connected = true;
		remotePlayer.m_name = name;
		remotePlayer.m_id = id;
		remotePlayer.m_gender = gender;
		remotePlayer.m_headStyle = headStyle;
		remotePlayer.m_clothStyle = clothStyle;
		remotePlayer.m_skinColor = skinColor;
		remotePlayer.m_hairColor = hairColor;
		remotePlayer.m_shirtColor = shirtColor;
		remotePlayer.m_hatColor = hatColor;
		remotePlayer.m_companyName = companyName;
		remotePlayer.m_companyLogo = companyLogo;
		remotePlayer.m_color1 = color1;
		remotePlayer.m_color2 = color2;
		remotePlayer.m_companyIndex = companyIndex;
		remotePlayer.m_ready = ready;
		
		// Add to players
		Networking.Player[] newPlayers = new Player[m_players.Length + 1];
		m_players.CopyTo(newPlayers, 0);
		newPlayers[m_players.Length] = remotePlayer;
		m_players = newPlayers;
	}
	
	[RPC]
	void PlayerLeft(int playerIndex)
	{
		if(playerIndex < 0 || m_players.Length <= playerIndex)
			return;
		
		AllaNia.Log(LogLevel.Network, "Player left: " + m_players[playerIndex].m_name);
		
		// While loading, the entry is kept so indices stay stable, and it is only marked
		// disconnected.
		if(m_loadingStarted)
		{
			m_players[playerIndex].m_connected = false;
			// One who left loads no more: the others' session starts without waiting for them.
			if(!m_players[playerIndex].m_loaded)
				PlayerLoaded(playerIndex);
		}
		else
		{
			// For example, removing index 1 from [A,B,C] gives [A,C], and C becomes index 1 on
			// every peer.
			Networking.Player[] newPlayers = new Networking.Player[m_players.Length - 1];
			for(int i = 0; i < playerIndex; i++)
				newPlayers[i] = m_players[i];
			
			for(int i = playerIndex + 1; i < m_players.Length; i++)
				newPlayers[i - 1] = m_players[i];
			
			m_players = newPlayers;
		}
	}
	
	[RPC]
	void SetLocalPlayer(int playerIndex)
	{
		if(playerIndex < 0 || m_players.Length <= playerIndex)
			return;
		
		// Marks the entry the host assigned to this client, so the LocalPlayer* methods act on it.
		m_players[playerIndex].m_local = true;
	}
	
	[RPC]
	void ClearRulesetData()
	{
		m_rulesetData = null;
	}
	
	[RPC]
	void SetRulesetData(byte[] data)
	{
		// Replaces the data with the host's compressed ruleset bytes.
		m_rulesetData = data;
	}
}
