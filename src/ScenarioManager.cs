/*
 * Runs a scenario's objectives during the simulation: SimulationTick spreads per-tick work across
 * the active objectives and the scenario's (plus optional random) activation candidates using
 * accumulating timers. The serializableData property snapshots progress for saving, and its setter
 * rebuilds state on load, either restoring saved progress, switching to a scenario named in
 * SessionData, or resetting everything while a tutorial runs. Console commands set force flags
 * that the next objective or activation tick consumes by reference. Awake must run before the
 * setter or SimulationTick, since both read the GameState it fetches.
 */
using System;
using UnityEngine;
using ColossalFramework;

public class ScenarioManager : MonoBehaviour
{
	public bool m_canActivateObjectives;

	[NonSerialized]
	private GameState m_gameState;
	[NonSerialized]
	public ScenarioData.Objective[] m_objectives;
	[NonSerialized]
	public ScenarioData m_scenario;
	[NonSerialized]
	public ScenarioData m_randomScenario;
	[NonSerialized]
	public string m_campaignFileName;
	[NonSerialized]
	public string m_scenarioFileName;

	/// <summary>
	/// Index into the combined list of scenario objectives followed by random objectives, used for
	/// activation checks.
	/// </summary>
	private int m_currentScenarioObjective;
	private int m_currentActiveObjective;
	/// <summary>
	/// Round-robin budgets: each tick adds the objective count, and every 64 units tick one
	/// objective, so a full cycle takes about 64 ticks whatever the count.
	/// </summary>
	private int m_scenarioObjectiveTimer;
	private int m_activeObjectiveTimer;
	[NonSerialized]
	public int m_colorSeed;
	/// <summary>
	/// Force flags written by console commands and handed by ref to objective ticks; they are not
	/// part of SerializableData.
	/// </summary>
	private int m_forcedPass;
	private int m_forcedActivate;

	public SerializableData serializableData
	{
		get
		{
			SerializableData data = new SerializableData();
			data.m_objectives = this.m_objectives;
			data.m_scenarioFileName = this.m_scenarioFileName;
			data.m_currentScenarioObjective = this.m_currentScenarioObjective;
			data.m_currentActiveObjective = this.m_currentActiveObjective;
			data.m_scenarioObjectiveTimer = this.m_scenarioObjectiveTimer;
			data.m_activeObjectiveTimer = this.m_activeObjectiveTimer;
			data.m_colorSeed = this.m_colorSeed;
			return data;
		}
		set
		{
			this.m_scenarioFileName = value.m_scenarioFileName;

			// Reload random objectives
			if (!SessionData.m_editorMode && !SessionData.m_multiPlayer && (SessionData.m_tutorialStep == -1) && (this.m_gameState.m_randomObjectives != 0))
			{
				this.m_randomScenario = ScenarioData.LoadFromFolder (Application.dataPath + "/Data/Scenarios/random", "?/random");
			}

			// Override current scenario/objectives if specified in session data
			if ((SessionData.m_scenario != null) && (SessionData.m_scenario != string.Empty) && (SessionData.m_tutorialStep == -1))
			{
				this.m_scenarioFileName = SessionData.m_scenario;
				this.m_objectives = null;
				this.m_currentScenarioObjective = 0;
				this.m_currentActiveObjective = 0;
				this.m_scenarioObjectiveTimer = 0;
				this.m_activeObjectiveTimer = 0;
				this.m_colorSeed = 0;
				// Name prefixes pick the source: "local/" reads
				// <persistentDataPath>/Scenarios/<rest>.scenario, "workshop/" uses the remainder
				// as the path itself, anything else reads the bundled Data/Scenarios folder.
				if (this.m_scenarioFileName.StartsWith("local/"))
				{
					this.m_scenario = ScenarioData.LoadFromFile(Application.persistentDataPath + "/Scenarios/" + this.m_scenarioFileName.Substring(6) + ".scenario", this.m_scenarioFileName);
				}
				else if (this.m_scenarioFileName.StartsWith("workshop/"))
				{
					this.m_scenario = ScenarioData.LoadFromFile(this.m_scenarioFileName.Substring(9), this.m_scenarioFileName);
				}
				else
				{
					this.m_scenario = ScenarioData.LoadFromFile(Application.dataPath + "/Data/Scenarios/" + this.m_scenarioFileName + ".scenario", this.m_scenarioFileName);
				}
				// Starting the timer at minus the total count delays the first activation by one
				// tick: with 3 scenario and 2 random objectives it starts at -5, the first tick
				// brings it to 0, and activations begin once it reaches 64.
				if ((this.m_scenario != null) && (this.m_scenario.m_objectives != null))
				{
					this.m_scenarioObjectiveTimer -= this.m_scenario.m_objectives.Length;
				}
				if ((this.m_randomScenario != null) && (this.m_randomScenario.m_objectives != null))
				{
					this.m_scenarioObjectiveTimer -= this.m_randomScenario.m_objectives.Length;
				}
			}

			// Restore saved state
			else if (SessionData.m_tutorialStep == -1)
			{
				this.m_objectives = value.m_objectives;
				this.m_currentScenarioObjective = value.m_currentScenarioObjective;
				this.m_currentActiveObjective = value.m_currentActiveObjective;
				this.m_scenarioObjectiveTimer = value.m_scenarioObjectiveTimer;
				this.m_activeObjectiveTimer = value.m_activeObjectiveTimer;
				this.m_colorSeed = value.m_colorSeed;
				if ((this.m_scenarioFileName != null) && (this.m_scenarioFileName != string.Empty))
				{
					if (this.m_scenarioFileName.StartsWith("local/"))
					{
						this.m_scenario = ScenarioData.LoadFromFile(Application.persistentDataPath + "/Scenarios/" + this.m_scenarioFileName.Substring(6) + ".scenario", this.m_scenarioFileName);
					}
					else if (this.m_scenarioFileName.StartsWith("workshop/"))
					{
						this.m_scenario = ScenarioData.LoadFromFile(this.m_scenarioFileName.Substring(9), this.m_scenarioFileName);
					}
					else
					{
						this.m_scenario = ScenarioData.LoadFromFile(Application.dataPath + "/Data/Scenarios/" + this.m_scenarioFileName + ".scenario", this.m_scenarioFileName);
					}
				}
				else
				{
					this.m_scenario = null;
				}
			}

			// Reset state
			else
			{
				this.m_objectives = null;
				this.m_currentScenarioObjective = 0;
				this.m_currentActiveObjective = 0;
				this.m_scenarioObjectiveTimer = 0;
				this.m_activeObjectiveTimer = 0;
				this.m_colorSeed = 0;
				this.m_scenario = null;
			}
		}
	}

	/// <summary>
	/// Reads the scope word from args[2], matching the leaf names registered in Awake; 1, 2 and 3
	/// mean task, objective and scenario.
	/// </summary>
	private string Command_Pass(params string[] args)
	{
		if (args[2] == "task")
		{
			this.m_forcedPass = 1;
		}
		if (args[2] == "objective")
		{
			this.m_forcedPass = 2;
		}
		if (args[2] == "scenario")
		{
			this.m_forcedPass = 3;
		}
		return null;
	}

	private string Command_Activate(params string[] args)
	{
		if (args[2] == "random")
		{
			this.m_forcedActivate = 1;
		}
		return null;
	}

	/// <summary>
	/// Fetches the GameState from the same GameObject; objective ticks and the random-objective
	/// check both depend on it.
	/// </summary>
	void Awake()
	{
		SingletonGameObject<Console>.Ensure();
		this.m_gameState = this.GetComponent<GameState>();
		Console.RegisterCommand(new ConsoleCommand("scenario", "pass", new ConsoleCommand[]
		{
			new ConsoleCommand("pass", "pass <scope>", new ConsoleCommand[]
			{
				new ConsoleCommand("task", Command_Pass, "Pass current task - task"),
				new ConsoleCommand("objective", Command_Pass, "Pass current objective - objective"),
				new ConsoleCommand("scenario", Command_Pass, "Pass current scenario - scenario")
			}),
			new ConsoleCommand("activate", "activate <objective>", new ConsoleCommand[]
			{
				new ConsoleCommand("random", Command_Activate, "Activate random objective - random")
			})
		}));
	}

	void OnDestroy()
	{
		Console.UnregisterCommand("scenario");
		this.m_objectives = null;
		this.m_scenario = null;
	}

	/// <summary>
	/// Nothing runs until m_canActivateObjectives is set. An empty objective array adds nothing to
	/// the timer, so the loop and its modulo never run.
	/// </summary>
	public void SimulationTick(uint frame)
	{
		if (!this.m_canActivateObjectives)
		{
			return;
		}
		if (this.m_objectives != null)
		{
			this.m_activeObjectiveTimer += this.m_objectives.Length;
			while (this.m_activeObjectiveTimer >= 64)
			{
				// Assumes the restored m_currentActiveObjective is within the array; the modulo
				// keeps it in range from here on.
				this.m_objectives[this.m_currentActiveObjective].SimulationTick(this.m_gameState, frame, ref this.m_forcedPass);
				this.m_currentActiveObjective = (this.m_currentActiveObjective + 1) % this.m_objectives.Length;
				this.m_activeObjectiveTimer -= 64;
			}
		}
		bool hasScenarioObjs = (this.m_scenario != null) && (this.m_scenario.m_objectives != null);
		bool hasRandomObjs = (this.m_randomScenario != null) && (this.m_randomScenario.m_objectives != null);
		if (hasScenarioObjs || hasRandomObjs)
		{
			// One seed per tick from startup time plus frame, passed by ref so each ActivationTick
			// in this tick continues from the value the previous one left.
			ulong seed = FixedMath.CalculateSeed((int)this.m_gameState.m_startupTime.Ticks + (int)frame);
			int scenarioObjs = hasScenarioObjs ? this.m_scenario.m_objectives.Length : 0;
			int randomObjs = hasRandomObjs ? this.m_randomScenario.m_objectives.Length : 0;
			this.m_scenarioObjectiveTimer += scenarioObjs + randomObjs;
			// Clamps an index left over from a longer list, such as after switching scenarios.
			if (this.m_currentScenarioObjective >= (scenarioObjs + randomObjs))
			{
				this.m_currentScenarioObjective = 0;
			}
			while (this.m_scenarioObjectiveTimer >= 64)
			{
				// Combined index space: with 3 scenario and 2 random objectives, indices 0 to 2
				// hit the scenario and 3 to 4 hit random entries 0 to 1.
				if (this.m_currentScenarioObjective < scenarioObjs)
				{
					this.m_scenario.m_objectives[this.m_currentScenarioObjective].ActivationTick(this.m_gameState, frame, ref seed, ref this.m_forcedActivate);
				}
				else if (this.m_currentScenarioObjective - scenarioObjs < randomObjs)
				{
					this.m_randomScenario.m_objectives[this.m_currentScenarioObjective - scenarioObjs].ActivationTick(this.m_gameState, frame, ref seed, ref this.m_forcedActivate);
				}
				if (++this.m_currentScenarioObjective >= (scenarioObjs + randomObjs))
				{
					this.m_currentScenarioObjective = 0;
				}
				// After each loop both timers are below 64, which is the range the 8-bit save
				// fields hold.
				this.m_scenarioObjectiveTimer -= 64;
			}
		}
	}

	public void CitizenTransported(CitizenData citizen, LineData.Vehicle vehicle, FixedVector3D source, FixedVector3D target, bool final)
	{
		if (this.m_objectives != null)
		{
			foreach (ScenarioData.Objective objective in this.m_objectives)
			{
				// Casting to object forces a reference comparison, so only objectives owned by the
				// same company instance as the vehicle's line receive the event.
				if ((object)objective.m_company == (object)vehicle.m_line.m_owner)
				{
					objective.CitizenTransported(citizen, vehicle, source, target, final);
				}
			}
		}
	}

	/// <summary>
	/// Save record; Deserialize must read the fields in the same order and widths that Serialize
	/// writes them, or every later field shifts.
	/// </summary>
	[Serializable]
	public struct SerializableData
	{
		public ScenarioData.Objective[] m_objectives;
		public string m_campaignFileName;
		public string m_scenarioFileName;
		public int m_currentScenarioObjective;
		public int m_currentActiveObjective;
		public int m_scenarioObjectiveTimer;
		public int m_activeObjectiveTimer;
		public int m_colorSeed;
		public int m_mandatoryPassed;
		public void Serialize(DataSerializer s)
		{
			s.WriteObjectArray<ScenarioData.Objective>(m_objectives);
			s.WriteUniqueString(m_campaignFileName);
			s.WriteSharedString(m_scenarioFileName);
			s.WriteInt24(m_currentScenarioObjective);
			s.WriteInt24(m_currentActiveObjective);
			s.WriteInt8(m_scenarioObjectiveTimer);
			s.WriteInt8(m_activeObjectiveTimer);
			s.WriteInt24(m_colorSeed);
			s.WriteInt24(this.m_mandatoryPassed);
		}
		public void Deserialize(DataSerializer s)
		{
			this.m_objectives = s.ReadObjectArray<ScenarioData.Objective>();
			this.m_campaignFileName = s.ReadUniqueString();
			this.m_scenarioFileName = s.ReadSharedString();
			this.m_currentScenarioObjective = s.ReadInt24();
			this.m_currentActiveObjective = s.ReadInt24();
			this.m_scenarioObjectiveTimer = s.ReadInt8();
			this.m_activeObjectiveTimer = s.ReadInt8();
			this.m_colorSeed = s.ReadInt24();
			this.m_mandatoryPassed = s.ReadInt24();
		}
	}
}
