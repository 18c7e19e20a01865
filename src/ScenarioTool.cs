/*
 * Implements an in-game editor for the current scenario: a panel for the map, the rule flags, the
 * ruleset and a list of objectives, each with activations, a giver, texts, a prize, locations and
 * tasks. Awake builds every dropdown label list and its parallel value list once. CheckScenario
 * runs first in OnToolGUI, OnBackgroundGUI and LateUpdate; it creates a scenario when none exists
 * and resets the selection when the scenario instance changes. Placing a location is shared
 * between OnGUI (mouse keys), LateUpdate (raycast into m_hitPosition and m_posFound) and
 * OnBackgroundGUI (markers), all keyed by m_pickObjective and m_pickLocation, where -1 means
 * nothing is being placed. Picking the objective giver switches the asset browser to person data
 * stores until LateUpdate sees a new selection.
 */
using System;
using System.IO;
using UnityEngine;
using Ionic.Zlib;

public class ScenarioTool : ToolBaseAnchored
{
	/// <summary>
	/// Found by tag in Awake; it projects location positions to the screen and casts the mouse ray
	/// for placement.
	/// </summary>
	[NonSerialized]
	private Camera m_mainCamera;
	private Vector2 m_scrollPos;
	/// <summary>
	/// Array index into the current scenario's objectives. CheckScenario resets it to 0 whenever
	/// the scenario instance changes.
	/// </summary>
	private int m_selectedObjective;
	/// <summary>
	/// Objective that owns the location being placed; it only means something while m_pickLocation
	/// is not -1.
	/// </summary>
	private int m_pickObjective;
	private int m_pickLocation;
	/// <summary>
	/// Rebuilt on every OnToolGUI pass from the objective names, so renames show at once; it also
	/// feeds the ObjectiveFinished activation dropdown.
	/// </summary>
	private string[] m_objectiveStrings;
	private string[] m_activationStrings;
	private string[] m_taskTypeStrings;
	private string[] m_locationTypeStrings;
	private string[] m_buildingTypeStrings;
	/// <summary>
	/// One row per area type. Slot 0 of each row is the "any building" label, followed by the
	/// building IDs of that type in data store order.
	/// </summary>
	private string[][] m_buildingIDStrings;
	private string[] m_weekOffsetStrings;
	private string[] m_dayOffsetStrings;
	private string[] m_weekdayStrings;
	private string[] m_timeStrings;
	private string[] m_socialGroupStrings;
	private string[] m_lineSelectStrings;
	private string[] m_vehicleTypeStrings;
	/// <summary>
	/// Parallel to m_vehicleTypeStrings. Slot 0 holds an empty string for "any"; the other slots
	/// hold vehicle type IDs.
	/// </summary>
	private string[] m_vehicleTypes;
	private string[] m_rulesetNames;
	/// <summary>
	/// Slot 0 is null and stands for "no ruleset"; it lines up with the "none" label in
	/// m_rulesetNames.
	/// </summary>
	private string[] m_rulesetFileNames;
	private string[] m_mapNames;
	/// <summary>
	/// Built-in map names come first, then workshop entries, then user maps prefixed with "*".
	/// CheckScenario builds a scenario's map name in the same three forms.
	/// </summary>
	private string[] m_mapFileNames;
	/// <summary>
	/// The scenario instance CheckScenario saw last; a reference mismatch marks a newly loaded or
	/// created scenario.
	/// </summary>
	private ScenarioData m_lastScenario;
	/// <summary>
	/// Written by LateUpdate's raycast and read by OnGUI to commit a placement and by
	/// OnBackgroundGUI to draw the marker under the mouse.
	/// </summary>
	private FixedVector3D m_hitPosition;
	private bool m_posFound;
	/// <summary>
	/// True while the asset browser lists persons for choosing the selected objective's giver.
	/// </summary>
	private bool m_selectObjectiveGiver;
	/// <summary>
	/// Cached lookup of the selected objective's m_person; OnToolGUI refreshes it only when the
	/// name differs.
	/// </summary>
	private PersonDataStore.PersonInfo m_personInfo;
	private string m_previewText = string.Empty;
	private int m_selectedRuleset;
	private int m_selectedMap;

	protected override void Awake()
	{
		base.Awake();

		m_mainCamera = GameObject.FindGameObjectWithTag("MainCamera").GetComponent<Camera>();

		// Directory.CreateDirectory does nothing when the folder already exists, so this is safe
		// to run on every Awake.
		Directory.CreateDirectory(Application.persistentDataPath + "/Scenarios");

		// The dropdown index is stored directly as Activation.m_type, so label i must describe
		// activation type i.
		m_activationStrings = new string[8];
		for(int i = 0; i < 8; i++)
			m_activationStrings[i] = Locale.Get("ID_OBJECTIVE_ACTIVATION_" + i);

		m_taskTypeStrings = new string[10];
		for(int i = 0; i < 10; i++)
			m_taskTypeStrings[i] = Locale.Get("ID_TASK_TYPE_" + i);

		m_locationTypeStrings = new string[2];
		for(int i = 0; i < 2; i++)
			m_locationTypeStrings[i] = Locale.Get("ID_LOCATION_TYPE_" + i);

		// First pass: count the buildings of each area type. Type None and depots are skipped, and
		// the array size matches the area type indices 0..11.
		int[] areaCounts = new int[12];

		PlaceableDataStore[] dataStores = DataStoreManager.placeableDataStores;
		foreach(PlaceableDataStore dataStore in dataStores)
		{
			foreach(PlaceableDataStore.PlaceableInfo prefabInfo in dataStore.m_placeableInfo)
			{
				BuildingObject building = prefabInfo.m_gameObject as BuildingObject;
				if(building != null && building.m_areaType != CityData.AreaType.None && !(building is DepotObject))
					areaCounts[(int)building.m_areaType]++;
			}
		}

		// Each row gets count + 1 slots so that slot 0 can hold "any building"; type 0 has only
		// that entry.
		m_buildingTypeStrings = new string[12];
		m_buildingIDStrings = new string[12][];
		m_buildingTypeStrings[0] = Locale.Get("GUI_ITEM_AnyBuilding");
		m_buildingIDStrings[0] = new string[1]{ Locale.Get("GUI_ITEM_AnyBuilding") };
		for(int i = 1; i < 12; i++)
		{
			m_buildingTypeStrings[i] = Locale.Get("GUI_ITEM_" + (CityData.AreaType)i);
			m_buildingIDStrings[i] = new string[areaCounts[i] + 1];
			m_buildingIDStrings[i][0] = Locale.Get("GUI_ITEM_AnyBuilding");
			// The count becomes a write cursor that starts just past the "any" slot.
			areaCounts[i] = 1;
		}

		// Second pass: it must apply the same filter as the first pass, or the writes would no
		// longer fit the row sizes counted there.
		foreach(PlaceableDataStore dataStore in dataStores)
		{
			foreach(PlaceableDataStore.PlaceableInfo prefabInfo in dataStore.m_placeableInfo)
			{
				BuildingObject building = prefabInfo.m_gameObject as BuildingObject;
				if(building != null && building.m_areaType != CityData.AreaType.None && !(building is DepotObject))
				{
					int areaType = (int)building.m_areaType;
					m_buildingIDStrings[areaType][areaCounts[areaType]++] = building.m_id;
				}
			}
		}

		// The labels read 1..20 weeks, so dropdown index = param - 1. For example, param 3 is
		// index 2, labelled "3 weeks".
		m_weekOffsetStrings = new string[20];
		for(int i = 0; i < 20; i++)
			m_weekOffsetStrings[i] = string.Format(Locale.Get("ID_WEEKS_PATTERN"), i + 1);

		m_dayOffsetStrings = new string[7];
		for(int i = 0; i < 7; i++)
			m_dayOffsetStrings[i] = string.Format(Locale.Get("ID_DAYS_PATTERN"), i + 1);

		m_weekdayStrings = new string[7];
		for(int i = 0; i < 7; i++)
			m_weekdayStrings[i] = ((DayOfWeek)i).ToString();

		// Hourly labels for 0..23, with the argument given in minutes (i * 60). A GameTime param
		// is the hour index itself.
		m_timeStrings = new string[24];
		for(int i = 0; i < 24; i++)
			m_timeStrings[i] = Locale.FormatTimeHourMin(i * 60);

		// Social groups run from -1 to 5 and are stored at index group + 1, so index 0 is group
		// -1.
		m_socialGroupStrings = new string[7];
		for(int i = -1; i < 6; i++)
			m_socialGroupStrings[i + 1] = Locale.Get("GUI_ITEM_" + (CitizenData.SocialGroup)i);

		m_lineSelectStrings = new string[3];
		for(int i = 0; i < 3; i++)
			m_lineSelectStrings[i] = Locale.Get("ID_LINE_SELECT_" + i);

		// Starts at 1 to reserve slot 0 for "any vehicle type".
		int publicTransportCount = 1;
		VehicleTypeDataStore[] vehicleDataStores = DataStoreManager.vehicleTypeDataStores;
		foreach(VehicleTypeDataStore dataStore in vehicleDataStores)
		{
			foreach(VehicleTypeDataStore.VehicleTypeInfo typeInfo in dataStore.m_vehicleTypeInfo)
			{
				if(typeInfo.m_typeObject.m_publicTransport)
					publicTransportCount++;
			}
		}

		m_vehicleTypeStrings = new string[publicTransportCount];
		m_vehicleTypes = new string[publicTransportCount];
		m_vehicleTypes[0] = string.Empty;
		m_vehicleTypeStrings[0] = Locale.Get("GUI_ITEM_ANY");
		// Reset so the second pass can reuse it as the write cursor, starting after slot 0.
		publicTransportCount = 1;
		foreach(VehicleTypeDataStore dataStore in vehicleDataStores)
		{
			foreach(VehicleTypeDataStore.VehicleTypeInfo typeInfo in dataStore.m_vehicleTypeInfo)
			{
				if(typeInfo.m_typeObject.m_publicTransport)
				{
					m_vehicleTypes[publicTransportCount] = typeInfo.m_typeObject.m_id;
					m_vehicleTypeStrings[publicTransportCount] = Locale.Get("GUI_ITEM_" + typeInfo.m_typeObject.m_id);
					publicTransportCount++;
				}
			}
		}

		bool[] binary;
		string[] mapFiles = Singleton<CloudManager>.instance.GetFiles(Application.persistentDataPath + "/Maps", ".map", out binary);
		bool[] leafUpdate;
		string[] leafMapFiles = Singleton<CloudManager>.instance.GetFiles(Application.dataPath + "/Data/Maps", ".map", out leafUpdate);
		string[] workshopMapFiles = Singleton<CloudManager>.instance.GetWorkshopFiles("map");

		// The order is built-in maps, then workshop maps, then user maps. User entries keep the
		// "*" prefix in both the file name and the label.
		m_mapNames = new string[mapFiles.Length + leafMapFiles.Length + workshopMapFiles.Length];
		m_mapFileNames = new string[mapFiles.Length + leafMapFiles.Length + workshopMapFiles.Length];
		int fileIndex = 0;
		for(int i = 0; i < leafMapFiles.Length; i++)
		{
			string assetName = Path.GetFileNameWithoutExtension(leafMapFiles[i]);
			m_mapFileNames[fileIndex] = assetName;
			string locName = Locale.TryGet("MAP_NAME_" + assetName);
			m_mapNames[fileIndex] = locName != null ? locName : assetName;
			fileIndex++;
		}

		for(int i = 0; i < workshopMapFiles.Length; i++)
		{
			m_mapFileNames[fileIndex] = workshopMapFiles[i];
			// A workshop entry is split on ':'; when it has at least three fields the third is the
			// label, otherwise the whole string is shown. For example, "x:y:z" is shown as "z".
			string[] workshopID = workshopMapFiles[i].Split(new char[] { ':' });
			m_mapNames[fileIndex] = (workshopID.Length >= 3 ? workshopID[2] : workshopMapFiles[i]);
			fileIndex++;
		}

		for(int i = 0; i < mapFiles.Length; i++)
		{
			string assetName = Path.GetFileNameWithoutExtension(mapFiles[i]);
			m_mapFileNames[fileIndex] = "*" + assetName;
			m_mapNames[fileIndex] = "*" + assetName;
			fileIndex++;
		}

		// mapFiles and workshopMapFiles are reused here for ruleset files.
		mapFiles = Singleton<CloudManager>.instance.GetFiles(Application.persistentDataPath + "/Rulesets", ".ruleset", out binary);
		workshopMapFiles = Singleton<CloudManager>.instance.GetWorkshopFiles("ruleset");

		// One extra slot at index 0 for "no ruleset".
		m_rulesetNames = new string[1 + mapFiles.Length + workshopMapFiles.Length];
		m_rulesetFileNames = new string[1 + mapFiles.Length + workshopMapFiles.Length];
		fileIndex = 0;

		m_rulesetNames[fileIndex] = Locale.Get("ID_SCENARIO_RULESET_NONE");
		m_rulesetFileNames[fileIndex] = null;
		fileIndex++;

		for(int i = 0; i < workshopMapFiles.Length; i++)
		{
			m_rulesetFileNames[fileIndex] = workshopMapFiles[i];
			string[] workshopID = workshopMapFiles[i].Split(new char[] { ':' });
			m_rulesetNames[fileIndex] = (workshopID.Length >= 3 ? workshopID[2] : workshopMapFiles[i]);
			fileIndex++;
		}

		for(int i = 0; i < mapFiles.Length; i++)
		{
			string assetName = Path.GetFileNameWithoutExtension(mapFiles[i]);
			// Unlike user maps, a user ruleset's stored file name has no "*"; only its label does.
			m_rulesetFileNames[fileIndex] = assetName;
			m_rulesetNames[fileIndex] = "*" + assetName;
			fileIndex++;
		}
	}

	/// <summary>
	/// Makes sure a scenario exists and keeps the UI indices in step with it. When the instance
	/// changes, the selected objective, pick state, preview, ruleset index and map index are all
	/// re-derived. Callers then rely on m_lastScenario being non-null.
	/// </summary>
	private void CheckScenario()
	{
		if(m_gameState.m_scenarioManager.m_scenario == null)
		{
			m_gameState.m_scenarioManager.m_scenario = new ScenarioData();
			if(m_gameState.m_lastMapName != null)
			{
				// The three branches produce the three name forms built in Awake: workshop strings
				// are kept as is, files under the persistent Maps folder become "*" + name
				// (".../Maps/Foo.map" gives "*Foo"), and any other path becomes the bare file
				// name.
				if(m_gameState.m_lastMapName.StartsWith(":"))
					m_gameState.m_scenarioManager.m_scenario.m_mapFileName = m_gameState.m_lastMapName;
				else if(m_gameState.m_lastMapName.StartsWith(Application.persistentDataPath + "/Maps"))
					m_gameState.m_scenarioManager.m_scenario.m_mapFileName = "*" + Path.GetFileNameWithoutExtension(m_gameState.m_lastMapName);
				else
					m_gameState.m_scenarioManager.m_scenario.m_mapFileName = Path.GetFileNameWithoutExtension(m_gameState.m_lastMapName);
			}
			else
				m_gameState.m_scenarioManager.m_scenario.m_mapFileName = string.Empty;
		}

		// Reference comparison: editing the current scenario never triggers this reset, only a
		// different instance does.
		if(m_lastScenario != m_gameState.m_scenarioManager.m_scenario)
		{
			m_lastScenario = m_gameState.m_scenarioManager.m_scenario;
			m_selectedObjective = 0;
			m_pickLocation = -1;
			// Without objectives the previous preview text is left as it was.
			if(m_lastScenario.m_objectives != null && m_lastScenario.m_objectives.Length > 0)
				m_previewText = PetitionPanel.GenerateObjectiveText(m_lastScenario.m_objectives[0], -1, false);

			m_selectedRuleset = 0;
			if(m_lastScenario.m_ruleset != null)
			{
				// The ruleset name is matched against the file names. On a match the ruleset is
				// reloaded from that file and replaces the stored instance. With no match the
				// index stays 0 ("none") while m_ruleset itself is left unchanged.
				for(int i = 0; i < m_rulesetFileNames.Length; i++)
				{
					if(m_rulesetFileNames[i] == m_lastScenario.m_ruleset.m_name)
					{
						m_selectedRuleset = i;
						m_lastScenario.m_ruleset = RulesetData.LoadFromFile(m_rulesetFileNames[i]);
						break;
					}
				}
			}

			// If the map name is not in the list, index 0 is shown but m_mapFileName keeps its
			// value until the user picks a map.
			m_selectedMap = 0;
			for(int i = 0; i < m_mapFileNames.Length; i++)
			{
				if(m_mapFileNames[i] == m_lastScenario.m_mapFileName)
				{
					m_selectedMap = i;
					break;
				}
			}
		}
	}

	/// <summary>
	/// Draws the editor panel on each GUI pass and writes every edit straight into the scenario's
	/// objects. Buttons that change structure set GUI.changed so the objective preview is
	/// regenerated at the end.
	/// </summary>
	public override void OnToolGUI()
	{
		if(!enabled)
			return;

		// Cleared first so the check at the end reflects only this pass's edits.
		GUI.changed = false;
		GUILayout.BeginHorizontal(GUI.skin.box);
		GUILayout.BeginVertical();
		CheckScenario();
		ScenarioData scenario = m_gameState.m_scenarioManager.m_scenario;

		GUILayout.BeginHorizontal();
		GUILayout.Label(Locale.Get("ID_SCENARIO_MAP_NAME"));
		// The second argument is a dropdown id; ids 0, 1 and 2 keep the three dropdowns owned by
		// this tool apart.
		int newMap = DropDownMenu.Show(this, 2, m_selectedMap, m_mapNames);
		if(newMap != m_selectedMap)
		{
			scenario.m_mapFileName = m_mapFileNames[newMap];
			m_selectedMap = newMap;
		}

		GUILayout.EndHorizontal();
		GUILayout.BeginHorizontal();
		// These flags are stored as integers 0 or 100; each toggle writes back 100 when checked
		// and 0 when not.
		scenario.m_randomObjectives = GUILayout.Toggle(scenario.m_randomObjectives != 0, Locale.Get("ID_SCENARIO_RANDOM_OBJECTIVES")) ? 100 : 0;
		scenario.m_cityGrowth = GUILayout.Toggle(scenario.m_cityGrowth != 0, Locale.Get("ID_SCENARIO_CITY_GROWTH")) ? 100 : 0;

		GUILayout.EndHorizontal();
		GUILayout.BeginHorizontal();
		// Inverted flag: a spend multiplier of 0 means unlimited money, so checking the box writes
		// 0 and unchecking it writes 100.
		scenario.m_spendMultiplier = GUILayout.Toggle(scenario.m_spendMultiplier == 0, Locale.Get("ID_SCENARIO_UNLIMITED_MONEY")) ? 0 : 100;
		scenario.m_loans = GUILayout.Toggle(scenario.m_loans != 0, Locale.Get("ID_SCENARIO_LOANS")) ? 100 : 0;

		GUILayout.EndHorizontal();
		GUILayout.BeginHorizontal();
		GUILayout.Label(Locale.Get("ID_SCENARIO_RULESET"));
		int newRuleset = DropDownMenu.Show(this, 1, m_selectedRuleset, m_rulesetNames);
		if(newRuleset != m_selectedRuleset)
		{
			// Index 0 maps to no ruleset; any other choice loads the ruleset file at once.
			if(newRuleset == 0)
				scenario.m_ruleset = null;
			else
				scenario.m_ruleset = RulesetData.LoadFromFile(m_rulesetFileNames[newRuleset]);
			m_selectedRuleset = newRuleset;
		}

		GUILayout.EndHorizontal();
		GUILayout.EndVertical();
		GUILayout.EndHorizontal();

		ScenarioData.Objective[] objectives = m_gameState.m_scenarioManager.m_scenario.m_objectives;
		// The array is reallocated only when the count changes; the labels themselves are
		// refreshed every pass.
		if(m_objectiveStrings == null || m_objectiveStrings.Length != objectives.Length)
			m_objectiveStrings = new string[objectives.Length];

		string pattern = Locale.Get("ID_OBJECTIVE_PATTERN");
		for(int i = 0; i < objectives.Length; i++)
			m_objectiveStrings[i] = string.Format(pattern, i + 1, objectives[i].m_name);

		GUILayout.BeginHorizontal();
		GUILayout.Label(Locale.Get("ID_SELECTED_OBJECTIVE"));
		int prevObjective = m_selectedObjective;
		m_selectedObjective = DropDownMenu.Show(this, 0, m_selectedObjective, m_objectiveStrings);
		// The new objective gets an m_index one above the largest existing index, so indices stay
		// unique after deletions. For example, existing indices 1 and 3 give 4. The new objective
		// is selected.
		if(GUILayout.Button("+", "MiniButton", GUILayout.Width(16.0f)))
		{
			if(objectives == null)
				m_gameState.m_scenarioManager.m_scenario.m_objectives = objectives = new ScenarioData.Objective[] { new ScenarioData.Objective(1, "<" + Locale.Get("ID_UNNAMED") + ">") };
			else
			{
				ScenarioData.Objective[] newObjectives = new ScenarioData.Objective[objectives.Length + 1];
				int newIndex = 1;
				for(int i = 0; i < objectives.Length; i++)
				{
					newObjectives[i] = objectives[i];
					if(objectives[i].m_index >= newIndex)
						newIndex = objectives[i].m_index + 1;
				}

				newObjectives[objectives.Length] = new ScenarioData.Objective(newIndex, "<" + Locale.Get("ID_UNNAMED") + ">");
				m_gameState.m_scenarioManager.m_scenario.m_objectives = objectives = newObjectives;
			}

			m_selectedObjective = objectives.Length - 1;
			GUI.changed = true;
		}

		// Deleting is offered only while more than one objective exists. The copy skips the
		// selected slot: with 3 objectives and selection 1, the new array is [0, 2] and the
		// selection clamps to min(1, 1) = 1.
		if(objectives.Length > 1 && GUILayout.Button("X", "MiniButton", GUILayout.Width(16.0f)))
		{
			ScenarioData.Objective[] newObjectives = new ScenarioData.Objective[objectives.Length - 1];
			for(int i = 0; i < newObjectives.Length; i++)
				newObjectives[i] = objectives[(i < m_selectedObjective) ? i : (i + 1)];

			m_gameState.m_scenarioManager.m_scenario.m_objectives = objectives = newObjectives;
			m_selectedObjective = Mathf.Min(m_selectedObjective, objectives.Length - 1);
			GUI.changed = true;
		}

		// A selection change cancels any placement or giver pick, because both refer to the
		// previously selected objective.
		if(m_selectedObjective != prevObjective)
		{
			m_pickLocation = -1;
			m_selectObjectiveGiver = false;
			RefreshAssetBrowser();
			m_assetBrowser.ResetGuiContent();
		}

		GUILayout.EndHorizontal();

		ScenarioData.Objective objective = objectives[m_selectedObjective];
		m_scrollPos = GUILayout.BeginScrollView(m_scrollPos);
		GUILayout.BeginVertical();

		GUILayout.BeginHorizontal(GUI.skin.box);
		GUILayout.BeginVertical();
		GUILayout.BeginHorizontal();
		GUILayout.Label(Locale.Get("ID_OBJECTIVE_NAME"));
		objective.m_name = GUILayout.TextField(objective.m_name, 24);
		GUILayout.EndHorizontal();

		GUILayout.BeginHorizontal();
		GUILayout.Label(Locale.Get("ID_OBJECTIVE_ACTIVATION"));
		GUILayout.BeginVertical();
		// The activation list resizes while it is iterated. A non-last entry set to a type at or
		// below MissionFinished cuts the list off after itself. A last entry above MissionFinished
		// appends a GameStart entry. The loop re-reads Length on each pass, so a shortened list
		// ends the loop.
		for(int i = 0; i < objective.m_activations.Length; i++)
		{
			GUILayout.BeginHorizontal();
			// The ids i * 2 and i * 2 + 1 give each activation row two distinct dropdown ids under
			// the same owner array.
			objective.m_activations[i].m_type = DropDownMenu.Show(objective.m_activations, i * 2, objective.m_activations[i].m_type, m_activationStrings);
			if(i <= objective.m_activations.Length - 2)
			{
				if(objective.m_activations[i].m_type <= (int)ScenarioData.ActivationType.MissionFinished)
				{
					ScenarioData.Activation[] newActivations = new ScenarioData.Activation[i + 1];
					for(int j = 0; j < newActivations.Length; j++)
						newActivations[j] = objective.m_activations[j];

					objective.m_activations = newActivations;
				}
			}
			else if(i == objective.m_activations.Length - 1 && objective.m_activations[i].m_type > (int)ScenarioData.ActivationType.MissionFinished)
			{
				ScenarioData.Activation[] newActivations = new ScenarioData.Activation[objective.m_activations.Length + 1];
				for(int j = 0; j < objective.m_activations.Length; j++)
					newActivations[j] = objective.m_activations[j];

				newActivations[objective.m_activations.Length].m_type = (int)ScenarioData.ActivationType.GameStart;
				objective.m_activations = newActivations;
			}

			if(objective.m_activations[i].m_type == (int)ScenarioData.ActivationType.ObjectiveFinished)
			{
				// The param stores the target objective's m_index, not its array position;
				// FindObjective maps it back. When no objective is found, the default is the
				// objective before the selected one, or 0.
				int objectiveIndex = m_gameState.m_scenarioManager.m_scenario.FindObjective(objective.m_activations[i].m_param);
				if(objectiveIndex == -1)
					objectiveIndex = Mathf.Max(m_selectedObjective - 1, 0);

				objectiveIndex = DropDownMenu.Show(objective.m_activations, i * 2 + 1, objectiveIndex, m_objectiveStrings);
				objective.m_activations[i].m_param = m_gameState.m_scenarioManager.m_scenario.m_objectives[objectiveIndex].m_index;
			}
			else if(objective.m_activations[i].m_type == (int)ScenarioData.ActivationType.GameNWeeks)
				objective.m_activations[i].m_param = DropDownMenu.Show(objective.m_activations, i * 2 + 1, Mathf.Max(0, objective.m_activations[i].m_param - 1), m_weekOffsetStrings) + 1;
			else if(objective.m_activations[i].m_type == (int)ScenarioData.ActivationType.GameNDays)
				objective.m_activations[i].m_param = DropDownMenu.Show(objective.m_activations, i * 2 + 1, Mathf.Max(0, objective.m_activations[i].m_param - 1), m_dayOffsetStrings) + 1;
			else if(objective.m_activations[i].m_type == (int)ScenarioData.ActivationType.GameWeekday)
				objective.m_activations[i].m_param = DropDownMenu.Show(objective.m_activations, i * 2 + 1, objective.m_activations[i].m_param, m_weekdayStrings);
			else if(objective.m_activations[i].m_type == (int)ScenarioData.ActivationType.GameTime)
				objective.m_activations[i].m_param = DropDownMenu.Show(objective.m_activations, i * 2 + 1, objective.m_activations[i].m_param, m_timeStrings);

			GUILayout.EndHorizontal();
		}

		GUILayout.EndVertical();
		GUILayout.EndHorizontal();
		GUILayout.BeginHorizontal();
		GUILayout.BeginVertical();
		GUILayout.Label(string.Format(Locale.Get("ID_OBJECTIVE_GIVER"), objective.m_person));
		objective.m_mandatory = GUILayout.Toggle(objective.m_mandatory, Locale.Get("ID_OBJECTIVE_MANDATORY"));
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();

		if(m_personInfo == null || m_personInfo.m_name != objective.m_person)
			m_personInfo = DataStoreManager.GetPersonInfo(objective.m_person);

		bool selectObjectiveGiver;
		if(m_personInfo != null)
			selectObjectiveGiver = GUILayout.Toggle(m_selectObjectiveGiver, ThumbnailManager.GetPreview(m_personInfo, m_personInfo), GUI.skin.button, GUILayout.Width(48.0f), GUILayout.Height(48.0f));
		else
			selectObjectiveGiver = GUILayout.Toggle(m_selectObjectiveGiver, "...", GUI.skin.button, GUILayout.Width(48.0f), GUILayout.Height(48.0f));

		// Turning the toggle on switches the asset browser to persons and preselects the current
		// giver. The choice is applied later in LateUpdate.
		if(selectObjectiveGiver != m_selectObjectiveGiver)
		{
			m_selectObjectiveGiver = selectObjectiveGiver;

			RefreshAssetBrowser();
			m_assetBrowser.ResetGuiContent();
			if(selectObjectiveGiver && m_personInfo != null)
				m_assetBrowser.SetSelected(m_personInfo.m_name);
		}

		GUILayout.EndHorizontal();
		GUILayout.EndVertical();
		GUILayout.EndHorizontal();

		GUILayout.BeginHorizontal(GUI.skin.box);
		GUILayout.BeginVertical();
		GUILayout.Label(Locale.Get("ID_OBJECTIVE_DESCRIPTION"));
		// An empty text is stored as null, and null is shown as an empty field.
		string text = objective.m_descriptionText != null ? objective.m_descriptionText : string.Empty;
		text = GUILayout.TextArea(text);
		objective.m_descriptionText = (text != string.Empty) ? text : null;
		GUILayout.Label(Locale.Get("ID_OBJECTIVE_COMPLETION"));
		text = objective.m_completionText != null ? objective.m_completionText : string.Empty;
		text = GUILayout.TextArea(text);
		objective.m_completionText = (text != string.Empty) ? text : null;
		GUILayout.EndVertical();
		GUILayout.EndHorizontal();

		GUILayout.BeginHorizontal(GUI.skin.box);
		GUILayout.BeginVertical();
		GUILayout.Label(Locale.Get("ID_OBJECTIVE_PRIZE"));
		GUILayout.BeginHorizontal();
		GUILayout.Label(string.Format(Locale.Get("ID_OBJECTIVE_PRIZEMONEY"), Locale.FormatMoneyShort(objective.m_prizeMoney)), GUILayout.MinWidth(128.0f));
		// The slider works in units of 100 over the range 0..10000, so the prize is 0..1,000,000.
		// The next line rounds down to a multiple of 10000. Example: the slider returns 1234.5,
		// which becomes 1234 * 100 = 123400 and then 120000.
		objective.m_prizeMoney = ((long)GUILayout.HorizontalSlider((float)(objective.m_prizeMoney / 100), 0.0f, 10000.0f)) * 100;
		objective.m_prizeMoney -= objective.m_prizeMoney % 10000;
		GUILayout.EndHorizontal();
		GUILayout.EndVertical();
		GUILayout.EndHorizontal();

		GUILayout.BeginHorizontal(GUI.skin.box);
		GUILayout.BeginVertical();
		GUILayout.BeginHorizontal();
		GUILayout.Label(Locale.Get("ID_LOCATIONS"), GUILayout.MinWidth(176.0f));
		// The cap of 16 keeps every location index inside the low 16 bits of the task location
		// masks; bit 16 (0x10000) has its own meaning there.
		if(objective.m_locations.Length < 16 && GUILayout.Button(Locale.Get("ID_CREATE_LOCATION"), "MiniButton"))
		{
			ScenarioData.Location[] newLocations = new ScenarioData.Location[objective.m_locations.Length + 1];
			for(int i = 0; i < objective.m_locations.Length; i++)
				newLocations[i] = objective.m_locations[i];
			newLocations[objective.m_locations.Length] = new ScenarioData.Location();
			objective.m_locations = newLocations;
			m_pickLocation = -1;
			GUI.changed = true;
		}

		GUILayout.EndHorizontal();
		for(int i = 0; i < objective.m_locations.Length; i++)
		{
			ScenarioData.Location location = objective.m_locations[i];
			GUILayout.BeginHorizontal();
			// 65 + i gives the location letter: 0 is 'A', 1 is 'B'.
			GUILayout.Label(string.Format(Locale.Get("ID_LOCATION_PATTERN"), (char)(65 + i)));
			// Select 1 shows a toggle to place a world position on the map; select 0 shows a
			// building type and building ID instead.
			location.m_select = DropDownMenu.Show(location, 0, location.m_select, m_locationTypeStrings);
			if(location.m_select == 1)
			{
				// Checking the toggle starts placing this location. Unchecking it cancels only if
				// this location was the one being placed.
				if(GUILayout.Toggle(m_pickLocation == i && m_pickObjective == m_selectedObjective, Locale.Get("ID_LOCATION_PICK"), "MiniButton"))
				{
					m_pickObjective = m_selectedObjective;
					m_pickLocation = i;
				}
				else if(m_pickLocation == i && m_pickObjective == m_selectedObjective)
					m_pickLocation = -1;
			}
			else if(location.m_select == 0)
			{
				location.m_buildingType = DropDownMenu.Show(location, 1, location.m_buildingType, m_buildingTypeStrings);
				if(location.m_buildingType != 0)
				{
					// The stored ID is searched from slot 1 on; an ID that is not found shows as
					// slot 0 ("any"), and keeping it writes null back.
					string[] buildingIDs = m_buildingIDStrings[location.m_buildingType];
					int buildingID = 0;
					if(location.m_buildingID != null)
					{
						for(int j = 1, jcnt = buildingIDs.Length; j < jcnt; j++)
						{
							if(buildingIDs[j] == location.m_buildingID)
							{
								buildingID = j;
								break;
							}
						}
					}

					buildingID = DropDownMenu.Show(location, 2, buildingID, buildingIDs);
					if(buildingID != 0)
						location.m_buildingID = buildingIDs[buildingID];
					else
						location.m_buildingID = null;
				}
				else
					location.m_buildingID = null;
			}

			// Removing a location also rewrites every task's from and to masks, so the bits of
			// later locations move down one place and stay on the same locations.
			if(GUILayout.Button("X", "MiniButton", GUILayout.Width(16.0f)))
			{
				ScenarioData.Location[] newLocations = new ScenarioData.Location[objective.m_locations.Length - 1];
				for(int j = 0; j < newLocations.Length; j++)
					newLocations[j] = objective.m_locations[(j < i) ? j : (j + 1)];

				for(int j = 0; j < objective.m_tasks.Length; j++)
				{
					objective.m_tasks[j].m_fromLocations = RemoveLocationBit(objective.m_tasks[j].m_fromLocations, i);
					objective.m_tasks[j].m_toLocations = RemoveLocationBit(objective.m_tasks[j].m_toLocations, i);
				}

				objective.m_locations = newLocations;
				m_pickLocation = -1;
				GUI.changed = true;
			}

			GUILayout.EndHorizontal();
		}

		GUILayout.EndVertical();
		GUILayout.EndHorizontal();

		for(int i = 0; i < objective.m_tasks.Length; i++)
		{
			ScenarioData.Task task = objective.m_tasks[i];
			GUILayout.BeginHorizontal(GUI.skin.box);
			GUILayout.BeginVertical();
			GUILayout.BeginHorizontal();
			GUILayout.Label(string.Format(Locale.Get("ID_TASK_PATTERN"), i + 1));
			task.m_type = DropDownMenu.Show(task, 0, task.m_type, m_taskTypeStrings);
			// A task can be removed only while more than one exists. The current `task` reference
			// is still drawn for the rest of this pass.
			if(objective.m_tasks.Length > 1 && GUILayout.Button("X", "MiniButton", GUILayout.Width(16.0f)))
			{
				ScenarioData.Task[] newTasks = new ScenarioData.Task[objective.m_tasks.Length - 1];
				for(int j = 0; j < newTasks.Length; j++)
					newTasks[j] = objective.m_tasks[(j < i) ? j : (j + 1)];

				objective.m_tasks = newTasks;
				GUI.changed = true;
			}

			GUILayout.EndHorizontal();
			bool relativeTarget = false;
			// For these types a target factor of -1 means an absolute target. Turning the relative
			// toggle on starts the factor at 125.
			if(task.m_type == (int)ScenarioData.TaskType.CityFunds || task.m_type == (int)ScenarioData.TaskType.CityApproval || task.m_type == (int)ScenarioData.TaskType.CityMoralLive || task.m_type == (int)ScenarioData.TaskType.ServicePercentage || task.m_type == (int)ScenarioData.TaskType.ServiceBudget)
			{
				relativeTarget = GUILayout.Toggle(task.m_targetFactor != -1, Locale.Get("ID_TASK_RELATIVETARGET"));
				if(relativeTarget)
				{
					if(task.m_targetFactor == -1)
						task.m_targetFactor = 125;
				}
				else
					task.m_targetFactor = -1;
			}

			if(relativeTarget)
			{
				GUILayout.BeginHorizontal();
				GUILayout.Label(string.Format(Locale.Get("ID_TASK_TARGETFACTOR"), Locale.FormatPercentageLarge(task.m_targetFactor)), GUILayout.MinWidth(128.0f));
				// The slider moves in steps of 5 over 0..500. For example, a factor of 125 is
				// slider 25, which writes 125 back.
				task.m_targetFactor = ((int)GUILayout.HorizontalSlider((float)(task.m_targetFactor / 5), 0.0f, 100.0f)) * 5;
				GUILayout.EndHorizontal();
			}
			else if(task.m_type == (int)ScenarioData.TaskType.UseService || task.m_type == (int)ScenarioData.TaskType.UseTransport || task.m_type == (int)ScenarioData.TaskType.CityFunds || task.m_type == (int)ScenarioData.TaskType.CityBudget || task.m_type == (int)ScenarioData.TaskType.CityApproval || task.m_type == (int)ScenarioData.TaskType.CityMoralLive)
			{
				GUILayout.BeginHorizontal();
				GUILayout.Label(string.Format(Locale.Get("ID_TASK_TARGETNUMBER"), Locale.FormatNumberLarge(task.m_targetNumber)), GUILayout.MinWidth(128.0f));
				// The target number is mapped onto a slider from 1 to 94 using steps that grow
				// with the value: 1..19 in steps of 1, 20..45 in 5s, 50..190 in 10s, 200..450 in
				// 50s, 500..1900 in 100s, 2000..4500 in 500s, 5000..19000 in 1000s, 20000..45000
				// in 5000s and 50000..100000 in 10000s. The second ladder below inverts the first.
				int targetFactor = task.m_targetNumber;
				// Funds and the other scaled type are divided by 1000 first and multiplied back
				// afterwards, so their range is 1000 times larger.
				if(task.m_type == (int)ScenarioData.TaskType.CityFunds || task.m_type == (int)ScenarioData.TaskType.CityMoralLive)
					targetFactor /= 1000;

				if(targetFactor >= 50000)
					targetFactor = ((targetFactor - 50000) / 10000) + 89;
				else if(targetFactor >= 20000)
					targetFactor = ((targetFactor - 20000) / 5000) + 83;
				else if(targetFactor >= 5000)
					targetFactor = ((targetFactor - 5000) / 1000) + 68;
				else if(targetFactor >= 2000)
					targetFactor = ((targetFactor - 2000) / 500) + 62;
				else if(targetFactor >= 500)
					targetFactor = ((targetFactor - 500) / 100) + 47;
				else if(targetFactor >= 200)
					targetFactor = ((targetFactor - 200) / 50) + 41;
				else if(targetFactor >= 50)
					targetFactor = ((targetFactor - 50) / 10) + 26;
				else if(targetFactor >= 20)
					targetFactor = ((targetFactor - 20) / 5) + 20;

				// Round trip example: 7300 maps to (7300 - 5000) / 1000 + 68 = 70, and 70 maps
				// back to (70 - 68) * 1000 + 5000 = 7000. Values off the step grid snap down.
				targetFactor = (int)GUILayout.HorizontalSlider((float)targetFactor, 1.0f, 94.0f);
				if(targetFactor >= 89)
					targetFactor = ((targetFactor - 89) * 10000) + 50000;
				else if(targetFactor >= 83)
					targetFactor = ((targetFactor - 83) * 5000) + 20000;
				else if(targetFactor >= 68)
					targetFactor = ((targetFactor - 68) * 1000) + 5000;
				else if(targetFactor >= 62)
					targetFactor = ((targetFactor - 62) * 500) + 2000;
				else if(targetFactor >= 47)
					targetFactor = ((targetFactor - 47) * 100) + 500;
				else if(targetFactor >= 41)
					targetFactor = ((targetFactor - 41) * 50) + 200;
				else if(targetFactor >= 26)
					targetFactor = ((targetFactor - 26) * 10) + 50;
				else if(targetFactor >= 20)
					targetFactor = ((targetFactor - 20) * 5) + 20;

				if(task.m_type == (int)ScenarioData.TaskType.CityFunds || task.m_type == (int)ScenarioData.TaskType.CityMoralLive)
					targetFactor *= 1000;

				task.m_targetNumber = targetFactor;
				GUILayout.EndHorizontal();
			}
			else if(task.m_type == (int)ScenarioData.TaskType.ServicePercentage || task.m_type == (int)ScenarioData.TaskType.ServiceBudget)
			{
				GUILayout.BeginHorizontal();
				GUILayout.Label(string.Format(Locale.Get("ID_TASK_TARGETFACTOR"), Locale.FormatPercentage(task.m_targetNumber)), GUILayout.MinWidth(128.0f));
				task.m_targetNumber = (int)GUILayout.HorizontalSlider((float)task.m_targetNumber, 0.0f, 100.0f);
				GUILayout.EndHorizontal();
			}
			else
				task.m_targetNumber = 0;

			if(task.m_type == (int)ScenarioData.TaskType.UseTransport)
			{
				GUILayout.BeginHorizontal();
				GUILayout.Label(Locale.Get("ID_TASK_LINE_SELECT"));
				task.m_selectType = DropDownMenu.Show(task, 1, task.m_selectType, m_lineSelectStrings);
				GUILayout.EndHorizontal();
			}
			else
				task.m_selectType = 0;

			if(task.m_type == (int)ScenarioData.TaskType.UseService || task.m_type == (int)ScenarioData.TaskType.UseTransport || task.m_type == (int)ScenarioData.TaskType.CityBudget)
			{
				if(task.m_selectType == 0)
				{
					GUILayout.BeginHorizontal();
					GUILayout.Label(Locale.Get("ID_TASK_VEHICLE_TYPE"));
					int vehicleType = 0;
					// m_vehicleTypes[0] is an empty string, so a null stored type matches no entry
					// and stays at index 0, "any". Choosing 0 stores null.
					for(int j = 0; j < m_vehicleTypes.Length; j++)
					{
						if(task.m_vehicleType == m_vehicleTypes[j])
							vehicleType = j;
					}

					vehicleType = DropDownMenu.Show(task, 2, vehicleType, m_vehicleTypeStrings);
					task.m_vehicleType = (vehicleType == 0) ? null : m_vehicleTypes[vehicleType];
					GUILayout.EndHorizontal();
				}
				else
					task.m_vehicleType = null;
			}

			if(task.m_type == (int)ScenarioData.TaskType.UseTransport || task.m_type == (int)ScenarioData.TaskType.ServicePercentage || task.m_type == (int)ScenarioData.TaskType.ServiceBudget || task.m_type == (int)ScenarioData.TaskType.CityApproval)
			{
				GUILayout.BeginHorizontal();
				GUILayout.Label(Locale.Get("ID_TASK_SOCIAL_GROUP"));
				// Shifted by one so that group -1 occupies dropdown index 0.
				task.m_socialGroup = DropDownMenu.Show(task, 3, task.m_socialGroup + 1, m_socialGroupStrings) - 1;
				GUILayout.EndHorizontal();
			}

			if(task.m_type == (int)ScenarioData.TaskType.UseService || task.m_type == (int)ScenarioData.TaskType.UseTransport)
			{
				// Bit i of a mask means location i. A mask of 0 means any location, and bit 16
				// alone marks a specific selection with no location ticked. Rows hold 4 locations
				// each, so 5 locations need (5 + 3) / 4 = 2 rows.
				int rowCount = (objective.m_locations.Length + 3) / 4;
				GUILayout.BeginHorizontal(GUI.skin.box);
				GUILayout.Label(Locale.Get("ID_FROM_LOCATIONS"), GUILayout.MinWidth(64.0f));
				GUILayout.BeginVertical();
				GUILayout.BeginHorizontal();
				// Unchecking "any" stores 0x10000 so the mask is non-zero and the "any" toggle
				// stays off on the next pass.
				bool newToggle = GUILayout.Toggle(task.m_fromLocations == 0, Locale.Get("ID_ANY_LOCATION"));
				if(newToggle)
					task.m_fromLocations = 0;
				else if(task.m_fromLocations == 0)
					task.m_fromLocations = 0x10000;

				GUILayout.EndHorizontal();
				for(int l = 0; l < rowCount; l++)
				{
					GUILayout.BeginHorizontal();
					for(int j = 0; j < 4; j++)
					{
						int locationIndex = (l << 2) + j;
						if(locationIndex < objective.m_locations.Length)
						{
							newToggle = GUILayout.Toggle((task.m_fromLocations & (1 << locationIndex)) != 0, ((char)(65 + locationIndex)).ToString(), GUILayout.Width(32.0f));
							// Only bit locationIndex is set or cleared; bit 16 is kept. For
							// example, 0x10000 with B ticked becomes 0x10002.
							task.m_fromLocations = (task.m_fromLocations & ~(1 << locationIndex)) | (newToggle ? (1 << locationIndex) : 0);
						}
					}

					GUILayout.EndHorizontal();
				}

				GUILayout.Space(6.0f);
				GUILayout.EndVertical();
				GUILayout.EndHorizontal();
				GUILayout.BeginHorizontal(GUI.skin.box);
				GUILayout.Label(Locale.Get("ID_TO_LOCATIONS"), GUILayout.MinWidth(64.0f));
				GUILayout.BeginVertical();
				GUILayout.BeginHorizontal();
				newToggle = GUILayout.Toggle(task.m_toLocations == 0, Locale.Get("ID_ANY_LOCATION"));
				if(newToggle)
					task.m_toLocations = 0;
				else if(task.m_toLocations == 0)
					task.m_toLocations = 0x10000;

				GUILayout.EndHorizontal();
				for(int l = 0; l < rowCount; l++)
				{
					GUILayout.BeginHorizontal();
					for(int j = 0; j < 4; j++)
					{
						int locationIndex = (l << 2) + j;
						if(locationIndex < objective.m_locations.Length)
						{
							newToggle = GUILayout.Toggle((task.m_toLocations & (1 << locationIndex)) != 0, ((char)(65 + locationIndex)).ToString(), GUILayout.Width(32.0f));
							task.m_toLocations = (task.m_toLocations & ~(1 << locationIndex)) | (newToggle ? (1 << locationIndex) : 0);
						}
					}

					GUILayout.EndHorizontal();
				}

				GUILayout.Space(6.0f);
				GUILayout.EndVertical();
				GUILayout.EndHorizontal();
			}
			else
			{
				// Types without location filters always store "any" for both masks.
				task.m_fromLocations = 0;
				task.m_toLocations = 0;
			}

			GUILayout.EndVertical();
			GUILayout.EndHorizontal();
		}

		if(objective.m_tasks.Length < 32 && GUILayout.Button(Locale.Get("ID_CREATE_TASK"), "MiniButton"))
		{
			ScenarioData.Task[] newTasks = new ScenarioData.Task[objective.m_tasks.Length + 1];
			for(int i = 0; i < objective.m_tasks.Length; i++)
				newTasks[i] = objective.m_tasks[i];
			newTasks[objective.m_tasks.Length] = new ScenarioData.Task();
			objective.m_tasks = newTasks;
			GUI.changed = true;
		}

		// Regenerates the preview when any control or button above changed something in this pass.
		if(GUI.changed)
			m_previewText = PetitionPanel.GenerateObjectiveText(objective, -1, false);

		if(m_previewText != null && m_previewText != string.Empty)
		{
			GUILayout.Label(Locale.Get("ID_PREVIEW"));
			GUILayout.BeginHorizontal(GUI.skin.box);
			GUILayout.BeginVertical();
			GUILayout.Label(m_previewText);
			GUILayout.EndVertical();
			GUILayout.EndHorizontal();
		}

		GUILayout.EndVertical();
		GUILayout.EndScrollView();
	}

	/// <summary>
	/// Draws a button-styled marker for every placed location (select 1) of every objective, at its
	/// screen position.
	/// </summary>
	public override void OnBackgroundGUI()
	{
		if(!m_gameState.m_gameStarted)
			return;

		CheckScenario();

		for(int i = 0; i < m_lastScenario.m_objectives.Length; i++)
		{
			// Draw order permutation that puts the selected objective last, so its markers are
			// drawn on top. With 4 objectives and selection 1, the order is 0, 2, 3, 1.
			int drawObj = (i < m_selectedObjective) ? i : ((i == m_lastScenario.m_objectives.Length - 1) ? m_selectedObjective : (i + 1));
			GUI.backgroundColor = (drawObj == m_selectedObjective) ? Color.red : new Color(0.5f, 0.5f, 0.5f, 0.5f);
			ScenarioData.Location[] locations = m_lastScenario.m_objectives[drawObj].m_locations;
			for(int j = 0; j < locations.Length; j++)
			{
				if(locations[j].m_select == 1)
				{
					// While a location is being placed and the ray hit something, its marker
					// follows the hit position instead of the stored one.
					FixedVector3D pos = (m_pickLocation == j && m_pickObjective == drawObj && m_posFound && m_toolsController.m_enableMouseInput) ? m_hitPosition : locations[j].m_position;
					Vector3 screenPos = m_mainCamera.WorldToScreenPoint((Vector3)pos);
					// Screen coordinates start at the bottom left while GUI coordinates start at
					// the top left, so y is flipped before conversion.
					Vector2 guiPos = GUIUtility.ScreenToGUIPoint(new Vector2(screenPos.x, Screen.height - screenPos.y));
					Rect rect = new Rect(guiPos.x - 16.0f, guiPos.y - 12.0f, 32.0f, 24.0f);
					// The label is the 1-based objective number and the location letter; for
					// example "2-C" is objective 2, location C.
					GUI.Label(rect, string.Format("{0}-{1}", drawObj + 1, (char)(65 + j)), GUI.skin.button);
				}
			}
		}

		// Restores the default tint so that later GUI drawing is not colored by the marker tint.
		GUI.backgroundColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);
	}

	/// <summary>
	/// Turns the tool's primary and secondary mouse actions into placement steps. Pressing primary
	/// on a marker starts placing it, and releasing or pressing primary again commits the position
	/// under the mouse. Secondary cancels.
	/// </summary>
	protected void OnGUI()
	{
		if(!m_gameState.m_gameStarted)
			return;

		Event e = Event.current;
		if(SettingsManager.GetKeyDown(SettingsManager.InputKeyType.ToolActionPrimary, e))
		{
			if(m_toolsController.m_enableMouseInput)
			{
				if(m_pickLocation != -1)
				{
					// Called directly so the raycast reflects the current mouse position before
					// the position is committed.
					LateUpdate();
					if(m_posFound)
					{
						m_lastScenario.m_objectives[m_pickObjective].m_locations[m_pickLocation].m_position = m_hitPosition;
						m_pickLocation = -1;
					}
				}
				else
				{
					// Hit-testing follows the same order as the drawing, and later matches
					// overwrite earlier ones. Where markers overlap, the one drawn on top wins.
					for(int i = 0; i < m_lastScenario.m_objectives.Length; i++)
					{
						int drawObj = (i < m_selectedObjective) ? i : ((i == m_lastScenario.m_objectives.Length - 1) ? m_selectedObjective : (i + 1));
						ScenarioData.Location[] locations = m_lastScenario.m_objectives[drawObj].m_locations;
						for(int j = 0; j < locations.Length; j++)
						{
							if(locations[j].m_select == 1)
							{
								Vector3 screenPos = m_mainCamera.WorldToScreenPoint((Vector3)locations[j].m_position);
								Vector2 guiPos = GUIUtility.ScreenToGUIPoint(new Vector2(screenPos.x, Screen.height - screenPos.y));
								Rect rect = new Rect(guiPos.x - 16.0f, guiPos.y - 12.0f, 32.0f, 24.0f);
								if(rect.Contains(Event.current.mousePosition))
								{
									m_pickObjective = drawObj;
									m_pickLocation = j;
								}
							}
						}
					}
				}
			}
		}
		else if(SettingsManager.GetKeyDown(SettingsManager.InputKeyType.ToolActionSecondary, e))
		{
			if(m_toolsController.m_enableMouseInput)
				m_pickLocation = -1;
		}
		else if(SettingsManager.GetKeyUp(SettingsManager.InputKeyType.ToolActionPrimary, e))
		{
			// Committing on release lets a press on a marker followed by a drag and release move
			// that location in one gesture.
			if(m_toolsController.m_enableMouseInput && m_pickLocation != -1)
			{
				LateUpdate();
				if(m_posFound)
				{
					m_lastScenario.m_objectives[m_pickObjective].m_locations[m_pickLocation].m_position = m_hitPosition;
					m_pickLocation = -1;
				}
			}
		}
		else if(SettingsManager.GetKeyUp(SettingsManager.InputKeyType.ToolActionSecondary, e))
		{
			if(m_toolsController.m_enableMouseInput)
				m_pickLocation = -1;
		}
	}

	/// <summary>
	/// Runs every frame and also on demand from OnGUI. While placing, it casts the mouse ray
	/// against roads, buildings and props visible to the camera up to 20000 units. If that misses,
	/// it falls back to terrain up to 100000 units. It also applies a giver picked in the asset
	/// browser.
	/// </summary>
	private void LateUpdate()
	{
		if(!m_gameState.m_gameStarted)
			return;

		CheckScenario();
		// The tool reports no error state on any frame.
		setError(null, null, ToolBase.ToolError.NoError, Vector3.zero);

		if(m_pickLocation != -1)
		{
			Vector3 mousePos = Input.mousePosition;
			Ray ray = m_mainCamera.ScreenPointToRay(mousePos);

			m_posFound = false;

			object hitObject;
			Vector3 hitPos;
			m_posFound = m_gameState.m_objectManager.Raycast(ray, out hitObject, out hitPos, 20000.0f, (1 << LayerMask.NameToLayer("Roads") | 1 << LayerMask.NameToLayer("Buildings") | 1 << LayerMask.NameToLayer("Props")) & m_mainCamera.cullingMask);
			if(!m_posFound)
			{
				RaycastHit hit;
				m_posFound = Physics.Raycast(ray, out hit, 100000.0f, (1 << LayerMask.NameToLayer("Terrain")));
				// If the terrain cast also misses, these hold default values, but m_posFound is
				// false so they are not used.
				hitObject = hit.collider;
				hitPos = hit.point;
			}

			if(m_posFound)
			{
				m_hitPosition = (FixedVector3D)hitPos;
				ObjectData data = null;
				Component component = hitObject as Component;
				if(component != null)
				{
					MapObject mapObject = component.GetComponent<MapObject>();
					if(mapObject != null)
						data = mapObject.m_objectData;
				}
				else
					data = hitObject as ObjectData;

				// A hit on a placed object snaps to the object's position, with y halved from its
				// position y plus its bounds maxY by a right shift. For example, y 100 and maxY
				// 300 give 200.
				if(data is PlacementData)
				{
					PlacementData placement = (PlacementData)data;
					m_hitPosition = placement.m_position;
					m_hitPosition.y = (placement.m_position.y + placement.m_bounds.maxY) >> 1;
				}
			}
		}

		// A browser selection that differs from the cached giver becomes the selected objective's
		// giver by name, and giver selection mode ends.
		if(m_selectObjectiveGiver && m_assetBrowser.GetSelectedAsPersonInfo() != m_personInfo)
		{
			m_personInfo = m_assetBrowser.GetSelectedAsPersonInfo();
			m_selectObjectiveGiver = false;
			m_lastScenario.m_objectives[m_selectedObjective].m_person = m_personInfo.m_name;
			RefreshAssetBrowser();
			m_assetBrowser.ResetGuiContent();
		}
	}

	// Drops the bit of a removed location and moves the bits of later locations down by one;
	// a mask that had only that location keeps its "not any" bit.
	private static int RemoveLocationBit(int mask, int index)
	{
		if(mask == 0)
			return 0;

		// Three parts are kept: the bits below index, the bits above index moved down by one, and
		// the flag bits from 16 up. Example: mask 0b1011 (A, B, D) with index 1 gives 0b1 | 0b100
		// = 0b101, which is A and C, the old D.
		int result = (mask & ((1 << index) - 1)) | (((mask & 0xFFFF) >> (index + 1)) << index) | (mask & ~0xFFFF);
		return result != 0 ? result : 0x10000;
	}

	public override void Clear()
	{
		// Ends any placement or giver pick before the base clears the tool.
		m_pickLocation = -1;
		m_selectObjectiveGiver = false;
		base.Clear();
	}

	public override string GetToolTip(object o, Material icon)
	{
		return base.GetToolTip(o, icon);
	}

	/// <summary>
	/// The asset browser lists persons only while giver selection is active; otherwise its data
	/// stores are emptied.
	/// </summary>
	public override void RefreshAssetBrowser()
	{
		if(m_selectObjectiveGiver)
			m_assetBrowser.ReplaceDataStores(DataStoreManager.personDataStores);
		else
			m_assetBrowser.ClearDataStores();
	}
}
