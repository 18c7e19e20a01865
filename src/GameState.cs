using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Ionic.Zlib;
using UnityEngine;

/// <summary>
/// The root of a running game or editor session, on the GameObject tagged "GameState" beside the
/// managers. While the Loading scene counts up it loads what SessionData names (a map, a saved
/// game, or a scenario's map), creates the players and companies, then runs the lockstep: each
/// step closes the input frame, applies the actions of the output frame and simulates
/// m_simulationSpeed frames, on its own thread where m_useSimulationThread says so, else in Update.
/// EnterSimulationData/ExitSimulationData guard the simulation data between the two threads.
/// A file is the metadata (block size 4096, so the menus read it alone), then, for maps, the
/// terrain, then the game data; each of the last two deflated and preceded by its length.
/// </summary>
public class GameState : MonoBehaviour
{
	/// <summary>
	/// The header of a map or a saved game, read by the menus without loading the rest. A saved
	/// game carries its players and takes its terrain from its original map.
	/// </summary>
	[Serializable]
	public class SerializableMetaData : IDataContainer
	{
		public bool m_hasTerrainData;
		public byte[] m_minimapData;
		public string m_originalMapName;
		public PlayerData[] m_players;
		public string[] m_rulesetNames;

		public void Serialize(DataSerializer s)
		{
			s.WriteBool(m_hasTerrainData);
			s.WriteInt32(m_minimapData != null ? m_minimapData.Length : -1);
			if (m_minimapData != null)
			{
				for (int i = 0; i < m_minimapData.Length; i++)
				{
					s.WriteUInt8(m_minimapData[i]);
				}
			}
			s.WriteUniqueString(m_originalMapName);
			s.WriteObjectArray<PlayerData>(m_players);
			s.WriteUniqueStringArray(m_rulesetNames);
		}

		public void Deserialize(DataSerializer s)
		{
			m_hasTerrainData = s.ReadBool();
			int length = s.ReadInt32();
			m_minimapData = length < 0 ? null : new byte[length];
			for (int i = 0; i < length; i++)
			{
				m_minimapData[i] = (byte)s.ReadUInt8();
			}
			m_originalMapName = s.ReadUniqueString();
			m_players = s.ReadObjectArray<PlayerData>();
			m_rulesetNames = s.ReadUniqueStringArray();
		}

		public void AfterDeserialize(DataSerializer s)
		{
		}
	}

	/// <summary>
	/// A map's terrain: texture names and resolution, then the base heights and alphas.
	/// </summary>
	[Serializable]
	public class SerializableTerrainData : IDataContainer
	{
		public TerrainManager.SerializableData m_data;

		public void Serialize(DataSerializer s)
		{
			m_data.Serialize(s);
			int resolution = m_data.m_resolution;
			for (int z = 0; z < resolution; z++)
			{
				for (int x = 0; x < resolution; x++)
				{
					s.WriteInt32(m_data.m_baseHeights[z, x]);
				}
			}
			for (int z = 0; z < resolution - 1; z++)
			{
				for (int x = 0; x < resolution - 1; x++)
				{
					s.WriteUInt32(m_data.m_baseAlphas[z, x]);
				}
			}
		}

		public void Deserialize(DataSerializer s)
		{
			m_data.Deserialize(s);
			int resolution = m_data.m_resolution;
			m_data.m_baseHeights = new int[resolution, resolution];
			m_data.m_baseAlphas = new uint[resolution - 1, resolution - 1];
			for (int z = 0; z < resolution; z++)
			{
				for (int x = 0; x < resolution; x++)
				{
					m_data.m_baseHeights[z, x] = s.ReadInt32();
				}
			}
			for (int z = 0; z < resolution - 1; z++)
			{
				for (int x = 0; x < resolution - 1; x++)
				{
					m_data.m_baseAlphas[z, x] = s.ReadUInt32();
				}
			}
		}

		public void AfterDeserialize(DataSerializer s)
		{
		}
	}

	/// <summary>
	/// The game itself: clock, session values, players, companies, city and the managers' data.
	/// The managers' parts are applied once the whole graph is read.
	/// </summary>
	[Serializable]
	public class SerializableData : IDataContainer
	{
		public DateTime m_simulationStart;
		public DateTime m_simulationTime;
		public uint m_simulationFrame;
		public TimeSpan m_playTime;
		public TimeSpan m_playTimeDeterministic;
		public int m_spendMultiplier;
		public int m_incomeMultiplier;
		public int m_randomObjectives;
		public int m_loans;
		public int m_goalType;
		public int m_goalTarget;
		public int m_timelimit;
		public int m_gameWinner;
		public PlayerData[] m_players;
		public CompanyData[] m_companies;
		public CityData m_cityData;
		public EconomyData m_economyData;
		public ObjectManager.SerializableData m_objectData;
		public TransportManager.SerializableData m_transportData;
		public DataManager.SerializableData m_historyData;
		public ScenarioManager.SerializableData m_scenarioData;
		public RulesetManager.SerializableData m_rulesetData;
		public bool m_hasWeatherData;
		public Weather.SerializableData m_weatherData;

		public void Serialize(DataSerializer s)
		{
			s.WriteLong64(m_simulationStart.Ticks);
			s.WriteLong64(m_simulationTime.Ticks);
			s.WriteUInt32(m_simulationFrame);
			s.WriteLong64(m_playTime.Ticks);
			s.WriteLong64(m_playTimeDeterministic.Ticks);
			s.WriteInt32(m_spendMultiplier);
			s.WriteInt32(m_incomeMultiplier);
			s.WriteInt32(m_randomObjectives);
			s.WriteInt32(m_loans);
			s.WriteInt32(m_goalType);
			s.WriteInt32(m_goalTarget);
			s.WriteInt32(m_timelimit);
			s.WriteInt32(m_gameWinner);
			s.WriteObjectArray<PlayerData>(m_players);
			s.WriteObjectArray<CompanyData>(m_companies);
			s.WriteObject(m_cityData);
			s.WriteObject(m_economyData);
			m_objectData.Serialize(s);
			m_transportData.Serialize(s);
			m_historyData.Serialize(s);
			m_scenarioData.Serialize(s);
			m_rulesetData.Serialize(s);
			s.WriteBool(m_hasWeatherData);
			if (m_hasWeatherData)
			{
				m_weatherData.Serialize(s);
			}
		}

		public void Deserialize(DataSerializer s)
		{
			// The objects read below check the format version of the data being read.
			if (s.gameState != null)
			{
				s.gameState.m_dataFormatVersion = s.dataFormatVersion;
			}
			m_simulationStart = new DateTime(s.ReadLong64());
			m_simulationTime = new DateTime(s.ReadLong64());
			m_simulationFrame = s.ReadUInt32();
			m_playTime = new TimeSpan(s.ReadLong64());
			m_playTimeDeterministic = new TimeSpan(s.ReadLong64());
			m_spendMultiplier = s.ReadInt32();
			m_incomeMultiplier = s.ReadInt32();
			m_randomObjectives = s.ReadInt32();
			m_loans = s.ReadInt32();
			m_goalType = s.ReadInt32();
			m_goalTarget = s.ReadInt32();
			m_timelimit = s.ReadInt32();
			m_gameWinner = s.ReadInt32();
			m_players = s.ReadObjectArray<PlayerData>();
			m_companies = s.ReadObjectArray<CompanyData>();
			m_cityData = (CityData)s.ReadObject();
			m_economyData = (EconomyData)s.ReadObject();
			m_objectData.Deserialize(s);
			m_transportData.Deserialize(s);
			m_historyData.Deserialize(s);
			m_scenarioData.Deserialize(s);
			m_rulesetData.Deserialize(s);
			m_hasWeatherData = s.ReadBool();
			if (m_hasWeatherData)
			{
				m_weatherData.Deserialize(s);
			}
		}

		public void AfterDeserialize(DataSerializer s)
		{
		}
	}

	private class Message
	{
		public string m_text;
		public ObjectData m_target;
		public float m_time;
	}

	/// <summary>
	/// Milliseconds a lock waits before its caller tries again.
	/// </summary>
	public const int SYNCHRONIZE_TIMEOUT = 100;
	/// <summary>
	/// Major, minor and patch in decimal digits (see MainMenu): 1.0.0.
	/// </summary>
	public const uint GAME_VERSION = 1000000u;
	/// <summary>
	/// The data format version written into every file and stream.
	/// </summary>
	public const uint FILE_VERSION = 2013050600u;
	/// <summary>
	/// The engine's NAT facilitator: a setting pointing at this machine, never contacted here.
	/// </summary>
	public static string NAT_FACILITATOR_IP = "127.0.0.1";
	public static int NAT_FACILITATOR_PORT = 50005;

	private const int METADATA_BUFFER_SIZE = 4096;
	private const int DATA_BUFFER_SIZE = 4096;
	private const int MINIMAP_SIZE = 256;
	private const int LOADING_STATE_LOAD = 10;
	private const int LOADING_STATE_DONE = 20;
	private const float MESSAGE_TIME = 10f;
	private const int MESSAGE_COUNT = 5;
	private const double TIMEOUT_DIALOG_SECONDS = 5.0;
	private const double TIMEOUT_SECONDS = 60.0;
	/// <summary>
	/// One lockstep step at normal speed, as play time.
	/// </summary>
	private static readonly TimeSpan STEP_TIME = new TimeSpan(TimeSpan.TicksPerSecond / 30);

	public bool m_useSimulationThread;
	public ErrorDialog m_errorDialogPrefab;
	public ProgressionDialog m_progressionDialogPrefab;
	public TimeoutDialog m_timeoutDialogPrefab;
	public MultiplayerEndDialog m_multiplayerEndDialogPrefab;

	[NonSerialized]
	public ActionManager m_actionManager;
	[NonSerialized]
	public ObjectManager m_objectManager;
	[NonSerialized]
	public TerrainManager m_terrainManager;
	[NonSerialized]
	public TransportManager m_transportManager;
	[NonSerialized]
	public PathManager m_pathManager;
	[NonSerialized]
	public DataManager m_dataManager;
	[NonSerialized]
	public ScenarioManager m_scenarioManager;
	[NonSerialized]
	public CityManager m_cityManager;
	[NonSerialized]
	public MinimapRenderer m_minimapRenderer;
	[NonSerialized]
	public LodManager m_lodManager;
	[NonSerialized]
	public InstancePool m_instancePool;
	[NonSerialized]
	public LightManager m_lightManager;
	[NonSerialized]
	public BillboardManager m_billboardManager;
	[NonSerialized]
	public HudOrganizer m_hudOrganizer;
	[NonSerialized]
	private RulesetManager m_rulesetManager;

	[NonSerialized]
	public LocalPlayer m_localPlayer;
	[NonSerialized]
	public PlayerBase[] m_players;
	[NonSerialized]
	public CompanyData[] m_companies;

	[NonSerialized]
	public DateTime m_simulationStart;
	[NonSerialized]
	public DateTime m_simulationTime;
	[NonSerialized]
	public uint m_simulationFrame;
	[NonSerialized]
	public int m_simulationSpeed;
	/// <summary>
	/// Game time of one simulation frame, in ticks; the ruleset sets it.
	/// </summary>
	[NonSerialized]
	public int m_frameTimeSpan = 5000000;
	[NonSerialized]
	public DateTime m_startupTime;
	[NonSerialized]
	public TimeSpan m_playTime;
	[NonSerialized]
	public TimeSpan m_playTimeDeterministic;
	[NonSerialized]
	public uint m_dataFormatVersion = FILE_VERSION;
	[NonSerialized]
	public bool m_gameStarted;
	/// <summary>
	/// Lockstep steps owed to the simulation; cleared while it waits for other players, so a wait
	/// is not caught up afterwards.
	/// </summary>
	[NonSerialized]
	public int m_updateCounter;

	[NonSerialized]
	public int m_spendMultiplier = 100;
	[NonSerialized]
	public int m_incomeMultiplier = 100;
	[NonSerialized]
	public int m_randomObjectives = 100;
	[NonSerialized]
	public int m_loans = 100;
	[NonSerialized]
	public int m_goalType;
	[NonSerialized]
	public int m_goalTarget;
	[NonSerialized]
	public int m_timelimit;
	[NonSerialized]
	public int m_gameWinner = -1;

	// Set by the ruleset (RulesetData.Apply).
	[NonSerialized]
	public int m_maxCatchmentArea;
	[NonSerialized]
	public int m_nonlinearTime = 1024;
	[NonSerialized]
	public int m_playerGrowthEffect;
	[NonSerialized]
	public int m_privateMotoring = 100;
	[NonSerialized]
	public int m_privateCarAcceleration = 100;
	[NonSerialized]
	public int m_homeMultiplier = 512;
	[NonSerialized]
	public int m_workplaceMultiplier = 512;
	[NonSerialized]
	public int m_citizenSpeed = 100;

	[NonSerialized]
	public int m_carPathFindWaitCount;
	[NonSerialized]
	public int m_walkPathFindWaitCount;
	[NonSerialized]
	public int m_transportPathFindWaitCount;

	[NonSerialized]
	public Transform[] m_poolRoadObjects;
	[NonSerialized]
	public Transform[] m_poolPropObjects;
	[NonSerialized]
	public Transform[] m_poolVehicleObjects;
	[NonSerialized]
	public Transform[] m_poolCharacterObjects;
	[NonSerialized]
	public Transform[] m_poolHudObjects;
	[NonSerialized]
	public Transform[] m_lodBuildingObjects;
	[NonSerialized]
	public Transform[] m_lodRoadObjects;
	[NonSerialized]
	public Transform m_stopStaticObjects;
	[NonSerialized]
	public int m_nextRoadPoolIndex;
	[NonSerialized]
	public int m_nextPropPoolIndex;
	[NonSerialized]
	public int m_nextVehiclePoolIndex;
	[NonSerialized]
	public int m_nextCharacterPoolIndex;
	[NonSerialized]
	public int m_nextHudPoolIndex;

	[NonSerialized]
	public bool m_saveRequested;
	[NonSerialized]
	public string m_saveFileName;
	[NonSerialized]
	public string m_lastMapName;
	[NonSerialized]
	public string m_errorMessage;
	[NonSerialized]
	public DialogWindow m_progressDialog;

	[NonSerialized]
	private bool m_loaded;
	[NonSerialized]
	private string m_originalMapName;
	[NonSerialized]
	private object m_dataLock;
	[NonSerialized]
	private int m_dataWaiters;
	[NonSerialized]
	private object m_updatedLock;
	[NonSerialized]
	private ObjectData m_firstUpdated;
	[NonSerialized]
	private ObjectData m_lastUpdated;
	[NonSerialized]
	private Threading.ActionThread m_simulationThread;
	[NonSerialized]
	private volatile bool m_shutdownThreads;
	[NonSerialized]
	private NetworkView m_networkView;
	[NonSerialized]
	private List<Message> m_messages;
	[NonSerialized]
	private DialogWindow m_timeoutDialog;
	[NonSerialized]
	private bool m_endDialogShown;

	private void Awake()
	{
		m_dataLock = new object();
		m_updatedLock = new object();
		m_messages = new List<Message>();
		m_startupTime = DateTime.Now;

		m_actionManager = GetComponent<ActionManager>();
		m_objectManager = GetComponent<ObjectManager>();
		m_terrainManager = GetComponent<TerrainManager>();
		m_transportManager = GetComponent<TransportManager>();
		m_pathManager = GetComponent<PathManager>();
		m_dataManager = GetComponent<DataManager>();
		m_scenarioManager = GetComponent<ScenarioManager>();
		m_rulesetManager = GetComponent<RulesetManager>();
		m_cityManager = GetComponent<CityManager>();
		m_minimapRenderer = GetComponent<MinimapRenderer>();
		m_lodManager = GetComponent<LodManager>();
		m_instancePool = GetComponent<InstancePool>();
		m_lightManager = GetComponent<LightManager>();
		m_billboardManager = GetComponent<BillboardManager>();
		// The trees' billboards: a group for each cell of the map's 8 by 8 grid (TreeData).
		m_billboardManager.Initialize(64);
		m_hudOrganizer = GetComponent<HudOrganizer>();

		// Parents for the pooled map objects, spread round-robin by the objects that use them.
		m_poolRoadObjects = CreateParents("RoadObjects", 32);
		m_poolPropObjects = CreateParents("PropObjects", 64);
		m_poolVehicleObjects = CreateParents("VehicleObjects", 32);
		m_poolCharacterObjects = CreateParents("CharacterObjects", 16);
		m_poolHudObjects = CreateParents("HudObjects", 16);
		m_lodBuildingObjects = CreateParents("BuildingLods", 32);
		m_lodRoadObjects = CreateParents("RoadLods", 32);
		m_stopStaticObjects = CreateParents("StopStaticObjects", 1)[0];

		m_networkView = gameObject.AddComponent<NetworkView>();
		m_networkView.stateSynchronization = NetworkStateSynchronization.Off;

		m_simulationStart = new DateTime(2013, 1, 7, 8, 0, 0);
		m_simulationTime = m_simulationStart;
		m_simulationSpeed = SessionData.m_editorMode ? 0 : 1;
		// The session's rules hold before the load too, so the HUD's first reading shows them
		// (unlimited money as such); a saved game brings its own on load.
		m_spendMultiplier = SessionData.m_spendMultiplier;
		m_incomeMultiplier = SessionData.m_incomeMultiplier;

		// Until the session is loaded the local player runs a company of its own, so whatever
		// reads it meanwhile finds one.
		m_localPlayer = GameObject.FindGameObjectWithTag("Player").GetComponent<LocalPlayer>();
		m_localPlayer.m_gameState = this;
		m_localPlayer.m_playerData = CreateLocalPlayerData();
		m_players = new PlayerBase[] { m_localPlayer };
		m_companies = new CompanyData[] { m_localPlayer.m_playerData.m_companyData };
		m_localPlayer.m_playerData.m_companyData.m_localPlayer = m_localPlayer.m_playerData;
		m_localPlayer.m_playerData.m_companyData.m_playerCount = 1;
	}

	private Transform[] CreateParents(string name, int count)
	{
		Transform[] parents = new Transform[count];
		for (int i = 0; i < count; i++)
		{
			GameObject go = new GameObject(name + i);
			go.transform.parent = transform;
			parents[i] = go.transform;
		}
		return parents;
	}

	private void OnDestroy()
	{
		OnShutdownThreads();
	}

	private void OnApplicationQuit()
	{
		OnShutdownThreads();
	}

	/// <summary>
	/// Sent before the scene is left: the simulation thread stops.
	/// </summary>
	private void OnShutdownThreads()
	{
		m_shutdownThreads = true;
		m_simulationThread = null;
	}

	// ########## LOADING ##########

	private void Update()
	{
		if (!m_loaded)
		{
			// The terrain initializes once the loading screen passes state 6.
			if (SessionData.m_loadingState >= LOADING_STATE_LOAD)
			{
				Load();
			}
			return;
		}

		if (!m_gameStarted)
		{
			if (SessionData.m_loadingState >= LOADING_STATE_DONE && (!SessionData.m_multiPlayer || Singleton<Networking>.instance.m_sessionStarted))
			{
				StartGame();
			}
		}
		else
		{
			if (SessionData.m_multiPlayer)
			{
				CheckTimeouts();
			}
			if (!SessionData.m_multiPlayer || m_gameWinner == -1)
			{
				if (m_simulationSpeed != 0)
				{
					m_playTime += TimeSpan.FromSeconds(Time.deltaTime);
				}
				if (m_useSimulationThread)
				{
					Interlocked.Increment(ref m_updateCounter);
				}
				else
				{
					m_updateCounter++;
					while (m_updateCounter > 0)
					{
						if (!SimulationStep(false))
						{
							m_updateCounter = 0;
							break;
						}
						m_updateCounter--;
					}
				}
			}
			else if (!m_endDialogShown)
			{
				m_endDialogShown = true;
				m_multiplayerEndDialogPrefab.CreateInstance(gameObject, null);
			}
			if (m_saveRequested)
			{
				m_saveRequested = false;
				string error = SaveToFile(m_saveFileName);
				if (error != null)
				{
					m_errorDialogPrefab.CreateInstance(gameObject, "text=savefailedpattern,parameter=" + error.Replace(',', '<'));
				}
			}
			m_minimapRenderer.Tick();
		}

		ProcessUpdatedObjects();

		if (m_errorMessage != null)
		{
			string message = m_errorMessage;
			m_errorMessage = null;
			AllaNia.Error(LogLevel.Core, message);
			m_errorDialogPrefab.CreateInstance(gameObject, "message=" + message.Replace(',', '<'));
		}
	}

	private void LateUpdate()
	{
		if (m_loaded)
		{
			m_objectManager.UpdateGameObjects(m_simulationFrame);
		}
	}

	/// <summary>
	/// Loads the map, saved game or scenario map that SessionData names; a missing or broken file
	/// leaves a new map and an error message.
	/// </summary>
	private void Load()
	{
		m_loaded = true;
		string fileName = SessionData.m_mapToLoad;
		if (string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(SessionData.m_scenario))
		{
			fileName = GetScenarioMap(SessionData.m_scenario);
		}
		if (fileName == string.Empty)
		{
			fileName = null;
		}
		m_lastMapName = fileName;

		SerializableMetaData metaData = null;
		SerializableTerrainData terrainData = null;
		SerializableData data = null;
		if (fileName != null)
		{
			if (!ReadFile(fileName, true, out metaData, out terrainData, out data))
			{
				metaData = null;
				terrainData = null;
				data = null;
			}
		}
		// A saved game carries its players; a map does not.
		bool savedGame = metaData != null && metaData.m_players != null && data != null;
		if (metaData != null && !metaData.m_hasTerrainData && !string.IsNullOrEmpty(metaData.m_originalMapName))
		{
			SerializableMetaData originalMetaData;
			SerializableData originalData;
			if (!ReadFile(GetMapPath(metaData.m_originalMapName), false, out originalMetaData, out terrainData, out originalData))
			{
				terrainData = null;
			}
		}
		if (savedGame)
		{
			m_originalMapName = metaData.m_originalMapName;
		}
		else
		{
			m_originalMapName = fileName != null ? GetMapName(fileName) : null;
		}

		EnterSimulationData();
		try
		{
			if (savedGame)
			{
				m_simulationStart = data.m_simulationStart;
				m_simulationTime = data.m_simulationTime;
				m_simulationFrame = data.m_simulationFrame;
				m_playTime = data.m_playTime;
				m_playTimeDeterministic = data.m_playTimeDeterministic;
				m_spendMultiplier = data.m_spendMultiplier;
				// A campaign's scenario continued from a save runs at the income its dialog sent.
				m_incomeMultiplier = SessionData.m_scenario != null ? SessionData.m_incomeMultiplier : data.m_incomeMultiplier;
				m_randomObjectives = data.m_randomObjectives;
				m_loans = data.m_loans;
				m_goalType = data.m_goalType;
				m_goalTarget = data.m_goalTarget;
				m_timelimit = data.m_timelimit;
				m_gameWinner = data.m_gameWinner;
			}
			else
			{
				m_spendMultiplier = SessionData.m_spendMultiplier;
				m_incomeMultiplier = SessionData.m_incomeMultiplier;
				m_randomObjectives = SessionData.m_randomObjectives;
				m_loans = SessionData.m_loans;
				m_goalType = SessionData.m_goalType;
				m_goalTarget = SessionData.m_goalTarget;
				m_timelimit = SessionData.m_timelimit;
				m_gameWinner = -1;
			}
			CreatePlayers(savedGame ? data : null);

			if (m_cityManager != null)
			{
				if (savedGame && data.m_cityData != null)
				{
					m_cityManager.m_cityData = data.m_cityData;
					m_cityManager.m_economyData = data.m_economyData ?? new EconomyData();
				}
				else
				{
					m_cityManager.m_cityData = new CityData();
					m_cityManager.m_economyData = new EconomyData();
				}
				m_cityManager.Loaded();
			}
			if (data != null)
			{
				m_objectManager.serializableData = data.m_objectData;
				m_transportManager.serializableData = data.m_transportData;
			}
			// The terrain comes after the objects, which shape its final heights; no heights
			// generate a new terrain.
			m_terrainManager.serializableData = terrainData != null ? terrainData.m_data : default(TerrainManager.SerializableData);
			m_dataManager.serializableData = savedGame ? data.m_historyData : default(DataManager.SerializableData);
			m_rulesetManager.serializableData = savedGame ? data.m_rulesetData : default(RulesetManager.SerializableData);
			if (!savedGame && !SessionData.m_editorMode && m_cityManager != null)
			{
				// A map's objects become the city's, with homes and work places by the ruleset.
				m_objectManager.ResetOwners(m_cityManager.m_cityData);
			}
			m_scenarioManager.serializableData = savedGame ? data.m_scenarioData : default(ScenarioManager.SerializableData);
			Weather weather = FindWeather();
			if (weather != null && data != null && data.m_hasWeatherData)
			{
				weather.serializableData = data.m_weatherData;
			}
			m_minimapRenderer.InitZones(m_localPlayer.m_playerData.m_companyData.m_zones);
		}
		finally
		{
			ExitSimulationData();
		}
		// Actions and their objects are written in the current format from now on.
		m_dataFormatVersion = FILE_VERSION;
		if (SessionData.m_multiPlayer)
		{
			Singleton<Networking>.instance.LocalPlayerLoaded();
		}
	}

	private void StartGame()
	{
		m_actionManager.Reset();
		m_updateCounter = 0;
		m_gameStarted = true;
		if (m_useSimulationThread)
		{
			m_shutdownThreads = false;
			m_simulationThread = ThreadHelper.CreateThread(SimulationThread);
		}
	}

	/// <summary>
	/// The file of the map the scenario is played on.
	/// </summary>
	private static string GetScenarioMap(string scenarioName)
	{
		ScenarioData scenario;
		if (scenarioName.StartsWith("local/"))
		{
			scenario = ScenarioData.LoadFromFile(Application.persistentDataPath + "/Scenarios/" + scenarioName.Substring(6) + ".scenario", scenarioName);
		}
		else if (scenarioName.StartsWith("workshop/"))
		{
			scenario = ScenarioData.LoadFromFile(scenarioName.Substring(9), scenarioName);
		}
		else
		{
			scenario = ScenarioData.LoadFromFile(Application.dataPath + "/Data/Scenarios/" + scenarioName + ".scenario", scenarioName);
		}
		if (scenario == null || string.IsNullOrEmpty(scenario.m_mapFileName))
		{
			return null;
		}
		return GetMapPath(scenario.m_mapFileName);
	}

	/// <summary>
	/// A map's name as scenarios and saved games keep it: "*name" for the user's maps, the
	/// workshop id as it is, the bare name for the game's own maps.
	/// </summary>
	private static string GetMapName(string fileName)
	{
		if (fileName.StartsWith(":"))
		{
			return fileName;
		}
		if (fileName.StartsWith(Application.persistentDataPath + "/Maps/"))
		{
			return "*" + Path.GetFileNameWithoutExtension(fileName);
		}
		return Path.GetFileNameWithoutExtension(fileName);
	}

	private static string GetMapPath(string mapName)
	{
		if (mapName.StartsWith("*"))
		{
			return Application.persistentDataPath + "/Maps/" + mapName.Substring(1) + ".map";
		}
		if (mapName.StartsWith(":"))
		{
			return mapName;
		}
		return Application.dataPath + "/Data/Maps/" + mapName + ".map";
	}

	private bool ReadFile(string fileName, bool readData, out SerializableMetaData metaData, out SerializableTerrainData terrainData, out SerializableData data)
	{
		metaData = null;
		terrainData = null;
		data = null;
		AllaNia.Log(LogLevel.Core, "Loading from: " + fileName);
		CloudStream stream = Singleton<CloudManager>.instance.ReadFile(fileName, 0);
		if (stream == null)
		{
			m_errorMessage = "File not found: " + fileName;
			return false;
		}
		try
		{
			metaData = (SerializableMetaData)DataSerializer.Deserialize(stream, true, METADATA_BUFFER_SIZE, null);
			stream.NextPart();
			if (metaData.m_hasTerrainData)
			{
				terrainData = (SerializableTerrainData)ReadPart(stream);
				stream.NextPart();
			}
			if (readData)
			{
				data = (SerializableData)ReadPart(stream);
			}
			return true;
		}
		catch (Exception e)
		{
			m_errorMessage = "Loading " + fileName + " failed: " + e.Message;
			AllaNia.Error(LogLevel.Core, e.Message + "\n" + e.StackTrace);
			return false;
		}
		finally
		{
			stream.Close();
		}
	}

	private static IDataContainer ReadPart(Stream stream)
	{
		byte[] header = ReadBytes(stream, 4);
		int length = header[0] << 24 | header[1] << 16 | header[2] << 8 | header[3];
		byte[] data = DeflateStream.UncompressBuffer(ReadBytes(stream, length));
		MemoryStream memoryStream = new MemoryStream(data);
		try
		{
			return DataSerializer.Deserialize(memoryStream, false, DATA_BUFFER_SIZE, null);
		}
		finally
		{
			memoryStream.Close();
		}
	}

	private static byte[] ReadBytes(Stream stream, int count)
	{
		byte[] buffer = new byte[count];
		int offset = 0;
		while (offset < count)
		{
			int read = stream.Read(buffer, offset, count - offset);
			if (read <= 0)
			{
				throw new EndOfStreamException("The file ends too early");
			}
			offset += read;
		}
		return buffer;
	}

	private static void WritePart(Stream stream, IDataContainer part, PlayerBase player)
	{
		MemoryStream memoryStream = new MemoryStream();
		byte[] data;
		try
		{
			DataSerializer.Serialize(memoryStream, false, DATA_BUFFER_SIZE, FILE_VERSION, player, part);
			data = DeflateStream.CompressBuffer(memoryStream.ToArray());
		}
		finally
		{
			memoryStream.Close();
		}
		stream.WriteByte((byte)(data.Length >> 24));
		stream.WriteByte((byte)(data.Length >> 16));
		stream.WriteByte((byte)(data.Length >> 8));
		stream.WriteByte((byte)data.Length);
		stream.Write(data, 0, data.Length);
	}

	private Weather FindWeather()
	{
		GameObject go = GameObject.FindGameObjectWithTag("Weather");
		return go != null ? go.GetComponent<Weather>() : null;
	}

	// ########## PLAYERS ##########

	private PlayerData CreateLocalPlayerData()
	{
		PlayerData playerData = new PlayerData();
		playerData.m_name = SettingsManager.playerName;
		playerData.m_id = Networking.GetPlayerID();
		playerData.m_gender = SettingsManager.playerGender;
		playerData.m_headStyle = SettingsManager.headStyles;
		playerData.m_clothStyle = SettingsManager.clothStyles;
		playerData.m_skinColor = FixedMath.ConvertColor(SettingsManager.skinColor);
		playerData.m_hairColor = FixedMath.ConvertColor(SettingsManager.hairColor);
		playerData.m_shirtColor = FixedMath.ConvertColor(SettingsManager.shirtColor);
		playerData.m_hatColor = FixedMath.ConvertColor(SettingsManager.hatColor);
		playerData.m_companyName = SettingsManager.companyName;
		playerData.m_companyLogo = SettingsManager.companyLogo;
		playerData.m_color1 = FixedMath.ConvertColor(SettingsManager.companyColor1);
		playerData.m_color2 = FixedMath.ConvertColor(SettingsManager.companyColor2);
		playerData.m_companyData = new CompanyData(playerData.m_companyName, playerData.m_companyLogo, SessionData.m_startingMoney, playerData.m_color1, playerData.m_color2);
		return playerData;
	}

	/// <summary>
	/// One player for each networking player (the local one alone in a single player game). A
	/// saved game's companies are numbered in the order its players first name them, as the
	/// lobby numbers them; a new game makes one company for each company index taken.
	/// </summary>
	private void CreatePlayers(SerializableData data)
	{
		List<CompanyData> companies = new List<CompanyData>();
		if (data != null && data.m_players != null)
		{
			foreach (PlayerData savedPlayer in data.m_players)
			{
				if (savedPlayer.m_companyData != null && !companies.Contains(savedPlayer.m_companyData))
				{
					companies.Add(savedPlayer.m_companyData);
				}
			}
		}

		if (SessionData.m_multiPlayer)
		{
			Networking.Player[] networkPlayers = Singleton<Networking>.instance.m_players;
			m_players = new PlayerBase[networkPlayers.Length];
			for (int i = 0; i < networkPlayers.Length; i++)
			{
				Networking.Player networkPlayer = networkPlayers[i];
				PlayerBase player;
				if (networkPlayer.m_local)
				{
					player = m_localPlayer;
				}
				else
				{
					GameObject go = new GameObject("RemotePlayer" + i);
					go.transform.parent = transform;
					player = go.AddComponent<RemotePlayer>();
				}
				PlayerData playerData = new PlayerData();
				playerData.m_name = networkPlayer.m_name;
				playerData.m_id = networkPlayer.m_id;
				playerData.m_gender = networkPlayer.m_gender;
				playerData.m_headStyle = networkPlayer.m_headStyle;
				playerData.m_clothStyle = networkPlayer.m_clothStyle;
				playerData.m_skinColor = (uint)networkPlayer.m_skinColor;
				playerData.m_hairColor = (uint)networkPlayer.m_hairColor;
				playerData.m_shirtColor = (uint)networkPlayer.m_shirtColor;
				playerData.m_hatColor = (uint)networkPlayer.m_hatColor;
				playerData.m_companyName = networkPlayer.m_companyName;
				playerData.m_companyLogo = networkPlayer.m_companyLogo;
				playerData.m_color1 = (uint)networkPlayer.m_color1;
				playerData.m_color2 = (uint)networkPlayer.m_color2;
				playerData.m_index = i;
				int companyIndex = Mathf.Max(0, networkPlayer.m_companyIndex);
				while (companies.Count <= companyIndex)
				{
					companies.Add(null);
				}
				if (companies[companyIndex] == null)
				{
					companies[companyIndex] = new CompanyData(playerData.m_companyName, playerData.m_companyLogo, SessionData.m_startingMoney, playerData.m_color1, playerData.m_color2);
				}
				playerData.m_companyData = companies[companyIndex];
				player.m_gameState = this;
				player.m_playerData = playerData;
				m_players[i] = player;
			}
		}
		else
		{
			PlayerData playerData = null;
			if (data != null && data.m_players != null && data.m_players.Length != 0)
			{
				string id = Networking.GetPlayerID();
				foreach (PlayerData savedPlayer in data.m_players)
				{
					if (savedPlayer.m_id == id)
					{
						playerData = savedPlayer;
					}
				}
				if (playerData == null)
				{
					playerData = data.m_players[0];
				}
			}
			else
			{
				playerData = CreateLocalPlayerData();
				companies.Add(playerData.m_companyData);
			}
			playerData.m_index = 0;
			m_localPlayer.m_gameState = this;
			m_localPlayer.m_playerData = playerData;
			m_players = new PlayerBase[] { m_localPlayer };
		}

		// A saved game keeps every company it had, those without players too.
		if (data != null && data.m_companies != null)
		{
			foreach (CompanyData company in data.m_companies)
			{
				if (!companies.Contains(company))
				{
					companies.Add(company);
				}
			}
		}
		companies.RemoveAll(delegate(CompanyData company) { return company == null; });
		m_companies = companies.ToArray();
		// The views bar, awake since the scene's start, takes the session's own company when it
		// next opens, not the one the local player ran until now.
		m_dataManager.m_dataviewCompanyInitialized = false;
		foreach (CompanyData company in m_companies)
		{
			company.m_playerCount = 0;
			company.m_localPlayer = null;
		}
		foreach (PlayerBase player in m_players)
		{
			player.m_playerData.m_companyData.m_playerCount++;
		}
		m_localPlayer.m_playerData.m_companyData.m_localPlayer = m_localPlayer.m_playerData;
	}

	// ########## SIMULATION ##########

	/// <summary>
	/// One lockstep step: closes the input frame, applies the actions of the output frame and
	/// simulates m_simulationSpeed frames. False when other players' frames are still awaited.
	/// </summary>
	private bool SimulationStep(bool block)
	{
		if (!m_actionManager.UpdateFrame(block))
		{
			return false;
		}
		EnterSimulationData();
		try
		{
			m_actionManager.ApplyFrame();
			for (int i = 0; i < m_simulationSpeed; i++)
			{
				SimulationFrame();
			}
			if (m_simulationSpeed != 0)
			{
				m_playTimeDeterministic += STEP_TIME;
			}
		}
		finally
		{
			ExitSimulationData();
		}
		return true;
	}

	private void SimulationFrame()
	{
		uint frame = m_simulationFrame;
		m_objectManager.SimulationTick(frame);
		m_transportManager.PathFindTick(frame);
		m_transportManager.SimulationTick(frame);
		if (m_cityManager != null)
		{
			m_cityManager.SimulationTick(frame);
		}
		// Each company is ticked once every 64 frames.
		for (int i = 0; i < m_companies.Length; i++)
		{
			if ((frame & 63) == (i & 63))
			{
				WaitIfNeeded();
				ulong seed = FixedMath.CalculateSeed((int)frame + i);
				m_companies[i].SimulationTick(this, i, frame, ref seed);
			}
		}
		m_dataManager.SimulationTick(frame);
		m_scenarioManager.SimulationTick(frame);
		m_simulationTime = new DateTime(m_simulationTime.Ticks + m_frameTimeSpan);
		m_simulationFrame = frame + 1;
	}

	private void SimulationThread()
	{
		while (!m_shutdownThreads)
		{
			if (m_updateCounter <= 0)
			{
				Thread.Sleep(1);
				continue;
			}
			Interlocked.Decrement(ref m_updateCounter);
			try
			{
				SimulationStep(true);
			}
			catch (Exception e)
			{
				AllaNia.Error(LogLevel.Core, e.Message + "\n" + e.StackTrace);
			}
		}
	}

	/// <summary>
	/// Takes the simulation data; the simulation thread lets a waiting thread in at its next
	/// WaitIfNeeded.
	/// </summary>
	public void EnterSimulationData()
	{
		Interlocked.Increment(ref m_dataWaiters);
		while (!Monitor.TryEnter(m_dataLock, SYNCHRONIZE_TIMEOUT))
		{
		}
		Interlocked.Decrement(ref m_dataWaiters);
	}

	public void ExitSimulationData()
	{
		Monitor.Exit(m_dataLock);
	}

	/// <summary>
	/// Called by the simulation in its long loops: while another thread waits for the data, the
	/// data is handed over and taken back once that thread is done.
	/// </summary>
	public void WaitIfNeeded()
	{
		if (m_dataWaiters == 0 || !Monitor.IsEntered(m_dataLock))
		{
			return;
		}
		Monitor.Exit(m_dataLock);
		while (m_dataWaiters != 0)
		{
			Thread.Sleep(0);
		}
		while (!Monitor.TryEnter(m_dataLock, SYNCHRONIZE_TIMEOUT))
		{
		}
	}

	private void CheckTimeouts()
	{
		DateTime now = DateTime.Now;
		bool waiting = false;
		for (int i = 0; i < m_players.Length; i++)
		{
			PlayerBase player = m_players[i];
			if (!player.m_waitingForFrame || player.m_kicked || player.m_disconnected)
			{
				continue;
			}
			double seconds = (now - player.m_lastReceivedFrame).TotalSeconds;
			if (seconds >= TIMEOUT_SECONDS)
			{
				// The timeout dialog's countdown has run out: the game goes on without the player.
				player.m_disconnected = true;
				AddMessage(string.Format(Locale.Get("GUI_MESSAGE_PLAYER_LEFT"), player.m_playerData.m_name), null);
			}
			else if (seconds >= TIMEOUT_DIALOG_SECONDS)
			{
				waiting = true;
			}
		}
		if (waiting && m_timeoutDialog == null)
		{
			m_timeoutDialog = m_timeoutDialogPrefab.CreateInstance(gameObject, null);
		}
	}

	private void OnTimeoutDialogClosed()
	{
		m_timeoutDialog = null;
	}

	// ########## MAP OBJECTS ##########

	/// <summary>
	/// Queues an object whose map object must follow its data; reset also rebuilds its meshes.
	/// </summary>
	public void AddUpdatedObject(ObjectData o, bool reset)
	{
		while (!Monitor.TryEnter(m_updatedLock, SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			if (reset)
			{
				o.m_requireGenerate = true;
			}
			if (!o.m_inUpdateQueue)
			{
				o.m_inUpdateQueue = true;
				o.m_nextUpdated = null;
				if (m_lastUpdated != null)
				{
					m_lastUpdated.m_nextUpdated = o;
				}
				else
				{
					m_firstUpdated = o;
				}
				m_lastUpdated = o;
			}
		}
		finally
		{
			Monitor.Exit(m_updatedLock);
		}
	}

	public void AddUpdatedObject(ObjectData o)
	{
		AddUpdatedObject(o, false);
	}

	private void ProcessUpdatedObjects()
	{
		if (m_firstUpdated == null)
		{
			return;
		}
		EnterSimulationData();
		try
		{
			ObjectData first;
			while (!Monitor.TryEnter(m_updatedLock, SYNCHRONIZE_TIMEOUT))
			{
			}
			try
			{
				first = m_firstUpdated;
				m_firstUpdated = null;
				m_lastUpdated = null;
				for (ObjectData o = first; o != null; o = o.m_nextUpdated)
				{
					o.m_inUpdateQueue = false;
				}
			}
			finally
			{
				Monitor.Exit(m_updatedLock);
			}
			ObjectData next;
			for (ObjectData o = first; o != null; o = next)
			{
				next = o.m_nextUpdated;
				o.m_nextUpdated = null;
				bool requireGenerate = o.m_requireGenerate;
				o.m_requireGenerate = false;
				// A failing object is logged, so the others are still updated.
				try
				{
					ObjectData updated = o.GetUpdatedObject(ref requireGenerate);
					UpdateMapObject(updated, requireGenerate);
				}
				catch (Exception e)
				{
					AllaNia.Error(LogLevel.Core, e.Message + "\n" + e.StackTrace);
				}
			}
		}
		finally
		{
			ExitSimulationData();
		}
	}

	private void UpdateMapObject(ObjectData o, bool generate)
	{
		// Objects taken out of the simulation, or hidden, lose their map objects.
		if (o.m_objectID == 0 || !o.m_visible)
		{
			o.DestroyMapObject();
			return;
		}
		o.CreateMapObject(true);
		if (generate)
		{
			GenerateMeshes(o);
		}
	}

	private void GenerateMeshes(ObjectData o)
	{
		try
		{
			o.GenerateMesh();
		}
		catch (Exception e)
		{
			AllaNia.Error(LogLevel.Core, e.Message + "\n" + e.StackTrace);
		}
		o.FinalizeMesh();
		for (ObjectData child = o.m_children; child != null; child = child.m_nextChild)
		{
			if (child.m_visible)
			{
				GenerateMeshes(child);
			}
		}
	}

	// ########## SAVING ##########

	/// <summary>
	/// Writes the session to a file: in the editor a map with its terrain, in a game a saved game
	/// whose terrain is its original map's. A leading "!" keeps the file in the cloud too; a
	/// relative name is in the user's folder. Returns null, or what went wrong.
	/// </summary>
	public string SaveToFile(string fileName)
	{
		bool cloud = fileName.StartsWith("!");
		if (cloud)
		{
			fileName = fileName.Substring(1);
		}
		if (!Path.IsPathRooted(fileName))
		{
			fileName = Application.persistentDataPath + "/" + fileName;
		}
		AllaNia.Log(LogLevel.Core, "Saving to: " + fileName);
		string error = null;
		EnterSimulationData();
		try
		{
			string directory = Path.GetDirectoryName(fileName);
			if (!string.IsNullOrEmpty(directory))
			{
				Directory.CreateDirectory(directory);
			}
			bool editor = SessionData.m_editorMode;
			SerializableMetaData metaData = new SerializableMetaData();
			metaData.m_hasTerrainData = editor || string.IsNullOrEmpty(m_originalMapName);
			metaData.m_minimapData = m_minimapRenderer.RenderPNG(MINIMAP_SIZE);
			metaData.m_originalMapName = editor ? null : m_originalMapName;
			metaData.m_rulesetNames = m_rulesetManager.m_rulesetNames;
			if (!editor)
			{
				metaData.m_players = GetPlayerData();
			}

			CloudStream stream = Singleton<CloudManager>.instance.WriteFile(fileName, cloud);
			try
			{
				DataSerializer.Serialize(stream, true, METADATA_BUFFER_SIZE, FILE_VERSION, m_localPlayer, metaData);
				stream.NextPart();
				if (metaData.m_hasTerrainData)
				{
					SerializableTerrainData terrainData = new SerializableTerrainData();
					terrainData.m_data = m_terrainManager.serializableData;
					WritePart(stream, terrainData, m_localPlayer);
					stream.NextPart();
				}
				WritePart(stream, GetSerializableData(), m_localPlayer);
			}
			catch (Exception e)
			{
				AllaNia.Error(LogLevel.Core, "Saving failed: " + e.Message + "\n" + e.StackTrace);
				error = e.Message;
				stream.Cancel();
			}
			finally
			{
				stream.Close();
			}
		}
		catch (Exception e)
		{
			AllaNia.Error(LogLevel.Core, "Saving failed: " + e.Message + "\n" + e.StackTrace);
			error = e.Message;
		}
		finally
		{
			ExitSimulationData();
		}
		if (error == null && SessionData.m_editorMode)
		{
			// The map saved is the one being edited from now on.
			m_lastMapName = fileName;
		}
		return error;
	}

	private PlayerData[] GetPlayerData()
	{
		PlayerData[] players = new PlayerData[m_players.Length];
		for (int i = 0; i < m_players.Length; i++)
		{
			players[i] = m_players[i].m_playerData;
		}
		return players;
	}

	private SerializableData GetSerializableData()
	{
		SerializableData data = new SerializableData();
		data.m_simulationStart = m_simulationStart;
		data.m_simulationTime = m_simulationTime;
		data.m_simulationFrame = m_simulationFrame;
		data.m_playTime = m_playTime;
		data.m_playTimeDeterministic = m_playTimeDeterministic;
		data.m_spendMultiplier = m_spendMultiplier;
		data.m_incomeMultiplier = m_incomeMultiplier;
		data.m_randomObjectives = m_randomObjectives;
		data.m_loans = m_loans;
		data.m_goalType = m_goalType;
		data.m_goalTarget = m_goalTarget;
		data.m_timelimit = m_timelimit;
		data.m_gameWinner = m_gameWinner;
		data.m_players = GetPlayerData();
		data.m_companies = m_companies;
		if (m_cityManager != null)
		{
			data.m_cityData = m_cityManager.m_cityData;
			data.m_economyData = m_cityManager.m_economyData;
		}
		data.m_objectData = m_objectManager.serializableData;
		data.m_transportData = m_transportManager.serializableData;
		data.m_historyData = m_dataManager.serializableData;
		data.m_scenarioData = m_scenarioManager.serializableData;
		data.m_rulesetData = m_rulesetManager.serializableData;
		Weather weather = FindWeather();
		if (weather != null)
		{
			data.m_hasWeatherData = true;
			data.m_weatherData = weather.serializableData;
		}
		return data;
	}

	/// <summary>
	/// Sent by the progression dialog once it shows.
	/// </summary>
	private void OnStartSave(string fileName)
	{
		string error = SaveToFile(fileName);
		if (m_progressDialog != null)
		{
			UnityEngine.Object.Destroy(m_progressDialog.gameObject);
			m_progressDialog = null;
		}
		if (error != null)
		{
			m_errorDialogPrefab.CreateInstance(gameObject, "text=savefailedpattern,parameter=" + error.Replace(',', '<'));
		}
	}

	// ########## MESSAGES AND NETWORK ##########

	/// <summary>
	/// A message to the player, shown for a while over the game.
	/// </summary>
	public void AddMessage(string text, ObjectData target)
	{
		AllaNia.Log(LogLevel.Core, text);
		Message message = new Message();
		message.m_text = text;
		message.m_target = target;
		message.m_time = MESSAGE_TIME;
		lock (m_messages)
		{
			m_messages.Add(message);
			if (m_messages.Count > MESSAGE_COUNT)
			{
				m_messages.RemoveAt(0);
			}
		}
	}

	public void AddMessage(string text)
	{
		AddMessage(text, null);
	}

	private void OnGUI()
	{
		if (Event.current.type == EventType.Repaint)
		{
			lock (m_messages)
			{
				for (int i = m_messages.Count - 1; i >= 0; i--)
				{
					m_messages[i].m_time -= Time.deltaTime;
					if (m_messages[i].m_time <= 0f)
					{
						m_messages.RemoveAt(i);
					}
				}
			}
		}
		lock (m_messages)
		{
			for (int i = 0; i < m_messages.Count; i++)
			{
				GUI.Label(new Rect(10f, 40f + i * 20f, Screen.width - 20f, 20f), m_messages[i].m_text);
			}
		}
	}

	/// <summary>
	/// Tells the other players that a player's input frame holds no actions.
	/// </summary>
	public void SendPlayerFrame(int playerIndex, int type, int frameIndex)
	{
		m_networkView.RPC("PlayerFrame", RPCMode.Others, playerIndex, type, frameIndex);
	}

	/// <summary>
	/// Sends a player's actions (compressed) to the other players.
	/// </summary>
	public void SendPlayerData(int playerIndex, int type, byte[] data)
	{
		m_networkView.RPC("PlayerDataReceived", RPCMode.Others, playerIndex, type, data);
	}

	[RPC]
	private void PlayerFrame(int playerIndex, int type, int frameIndex)
	{
		if (m_players != null && playerIndex >= 0 && playerIndex < m_players.Length)
		{
			m_players[playerIndex].DataAvailable(type, frameIndex, null);
		}
	}

	[RPC]
	private void PlayerDataReceived(int playerIndex, int type, byte[] data)
	{
		if (m_players != null && playerIndex >= 0 && playerIndex < m_players.Length)
		{
			m_players[playerIndex].DataAvailable(type, -1, data);
		}
	}

	/// <summary>
	/// Turns the water's reflection on or off as the settings and the camera's underground view
	/// want it.
	/// </summary>
	public static void UpdateReflectionSettings()
	{
		GameObject water = GameObject.FindGameObjectWithTag("Water");
		if (water == null)
		{
			return;
		}
		PlanarReflection reflection = water.GetComponent<PlanarReflection>();
		if (reflection == null)
		{
			return;
		}
		bool underground = false;
		GameObject mainCamera = GameObject.FindGameObjectWithTag("MainCamera");
		if (mainCamera != null)
		{
			CameraController cameraController = mainCamera.GetComponent<CameraController>();
			underground = cameraController != null && cameraController.undergroundMode;
		}
		reflection.enabled = SettingsManager.reflection != 0 && !underground;
	}
}
