/*
 * Holds a scenario, made of a list of objective templates plus a map name and scenario-wide
 * settings, and reads and writes it through DataSerializer, either from one file or by merging the
 * .scenario files in a folder. At run time, ActivationTick on a template checks its activation
 * rules for each company. When they pass, it builds a per-company Objective copy with resolved
 * locations and activated copies of its Tasks, and appends that copy to the scenario manager's
 * objective list. Objective.SimulationTick then advances the copy's tasks in order, each Task
 * measuring its progress from game state, while CitizenTransported feeds transport events to the
 * active tasks. When every task completes, the objective pays its prize and records statistics.
 * Serialize and Deserialize in each type must keep the same field order.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;

[System.Serializable]
public class ScenarioData : IDataContainer
{
    /// <summary>
    /// Objective templates of the scenario; LoadFromFolder concatenates the arrays of several files
    /// and renumbers their m_index values.
    /// </summary>
    public ScenarioData.Objective[] m_objectives;
    public string m_mapFileName;
    /// <summary>
    /// Number of objectives with m_mandatory set; SaveToFile and both loaders recount it from the
    /// objectives rather than relying on the stored value.
    /// </summary>
    public int m_mandatoryCount;
    /// <summary>
    /// Set to DateTime.Now by SaveToFile and stored as ticks; Deserialize reads it back only from
    /// data at or above its format threshold.
    /// </summary>
    public DateTime m_saveTime;
    /// <summary>
    /// These four settings default to 100 in the constructor and for older data, and Serialize
    /// writes them as 16-bit values.
    /// </summary>
    public int m_randomObjectives;
    public int m_spendMultiplier;
    public int m_cityGrowth;
    public int m_loans;
    /// <summary>
    /// Optional ruleset object, null by default. It is read back with an 'as' cast, so an object of
    /// another type in the stream also yields null.
    /// </summary>
    public RulesetData m_ruleset;

    // The scenario editor's names for the task, activation and objective state numbers.
    public enum TaskType { UseService = Task.Type_BuildLines, UseTransport = Task.Type_TransportCitizens, ServicePercentage = Task.Type_Reputation, CityFunds = Task.Type_HaveMoney, CityBudget = Task.Type_PurchaseVehicles, ServiceBudget = Task.Type_Coverage, CityApproval = Task.Type_CitizenCount, CityMoralLive = Task.Type_CompanyValue }
    public enum ActivationType { GameStart = Objective.Activation_Immediately, MissionFinished = Objective.Activation_Randomly, ObjectiveFinished = Objective.Activation_After, GameNWeeks = Objective.Activation_WeekOffset, GameNDays = Objective.Activation_DayOffset, GameWeekday = Objective.Activation_WeekDay, GameTime = Objective.Activation_Time }
    public static class ObjectiveState { public const int Incomplete = Objective.State_Waiting; }

    /// <summary>
    /// Starts a new scenario with one unnamed objective of index 1, which activates immediately and
    /// has one empty task (see Objective(int, string)), and sets the four settings to 100.
    /// </summary>
    public ScenarioData()
    {
        m_objectives = new ScenarioData.Objective[1];
        m_objectives[0] = new ScenarioData.Objective(1, "<Unnamed>");
        m_randomObjectives = 100;
        m_spendMultiplier = 100;
        m_cityGrowth = 100;
        m_loans = 100;
        m_ruleset = null;
    }

    /// <summary>
    /// Field order here is the file layout. Deserialize reads the same order and gates the later
    /// fields by dataFormatVersion, so a new field belongs at the end with a matching version check
    /// on the reading side.
    /// </summary>
    public void Serialize(DataSerializer s)
    {
        s.WriteObjectArray(m_objectives);
        s.WriteUniqueString(m_mapFileName);
        s.WriteInt24(m_mandatoryCount);
        s.WriteLong64(m_saveTime.Ticks);
        s.WriteInt16(m_randomObjectives);
        s.WriteInt16(m_spendMultiplier);
        s.WriteInt16(m_cityGrowth);
        s.WriteInt16(m_loans);
        s.WriteObject(m_ruleset);
    }

    public void Deserialize(DataSerializer s)
    {
        // A stream reporting format version 0 is treated as the oldest recognised layout. It is
        // set on the serializer before the objective array is read because the nested Objective
        // and Location readers check the same property, so none of their version-gated fields are
        // read either.
        if (s.dataFormatVersion == 0)
        {
            s.dataFormatVersion = 2013021300;
        }
        m_objectives = s.ReadObjectArray<ScenarioData.Objective>();
        m_mapFileName = s.ReadUniqueString();
        m_mandatoryCount = s.ReadInt24();
        // The save time exists only from this format threshold on; below it, Deserialize does not
        // assign m_saveTime.
        if (s.dataFormatVersion >= 2013031400)
        {
            m_saveTime = new DateTime(s.ReadLong64());
        }
        // The four settings and the ruleset are read as one block above this threshold; below it
        // they get the same defaults as the constructor.
        if (s.dataFormatVersion >= 2013041900)
        {
            m_randomObjectives = s.ReadInt16();
            m_spendMultiplier = s.ReadInt16();
            m_cityGrowth = s.ReadInt16();
            m_loans = s.ReadInt16();
            m_ruleset = s.ReadObject() as RulesetData;
        }
        else
        {
            m_randomObjectives = 100;
            m_spendMultiplier = 100;
            m_cityGrowth = 100;
            m_loans = 100;
            m_ruleset = null;
        }
    }

    public void AfterDeserialize(DataSerializer s)
    {
    }

    /// <summary>
    /// Linear search by the objective's m_index. It returns the array position of the first match,
    /// or -1 when nothing matches. Example: objectives with indices 1, 2 and 5, searched for 5,
    /// give 2.
    /// </summary>
    public int FindObjective(int index)
    {
        for (int i = 0; i < m_objectives.Length; i++)
        {
            if (m_objectives[i].m_index == index)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Writes through the cloud manager's stream. Any exception during preparation or serialization
    /// is logged and the stream is cancelled; the stream is closed in every case, and no exception
    /// reaches the caller.
    /// </summary>
    public static void SaveToFile(ScenarioData scenario, string name, bool cloud)
    {
        AllaNia.Log(LogLevel.Core, "Saving scenario to: " + name);
        CloudStream stream = Singleton<CloudManager>.instance.WriteFile(name, cloud);
        try
        {
            try
            {
                // Each objective is stamped with the bare file name before writing, so
                // "saves/intro.scenario" gives "intro.scenario".
                string fileName = Path.GetFileName(name);
                int mandatoryCount = 0;
                foreach (ScenarioData.Objective objective in scenario.m_objectives)
                {
                    objective.m_scenarioName = fileName;
                    if (objective.m_mandatory)
                    {
                        mandatoryCount++;
                    }
                }
                // The mandatory count and save time are refreshed on the passed object itself, so
                // the caller's scenario is changed even if writing then fails.
                scenario.m_mandatoryCount = mandatoryCount;
                scenario.m_saveTime = DateTime.Now;
                DataSerializer.Serialize(stream, false, 1024, GameState.FILE_VERSION, null, scenario);
            }
            catch (Exception e)
            {
                AllaNia.Error(LogLevel.Core, "Saving scenario failed: " + e.Message + "\n" + e.StackTrace);
                stream.Cancel();
            }
        }
        finally
        {
            stream.Close();
        }
    }

    /// <summary>
    /// Reads one serialized scenario. It returns null when the file cannot be opened or
    /// deserializing throws, and logs either case.
    /// </summary>
    public static ScenarioData LoadFromFile(string name, string scenarioName)
    {
        AllaNia.Log(LogLevel.Core, "Loading scenario from: " + name);
        CloudStream stream = Singleton<CloudManager>.instance.ReadFile(name, 0);
        if (stream == null)
        {
            AllaNia.Error(LogLevel.Core, "File not found: " + name);
            return null;
        }
        try
        {
            try
            {
                // The cast throws if the stream's root object is another type; that exception
                // lands in the catch below and yields null.
                ScenarioData scenario = (ScenarioData)DataSerializer.Deserialize(stream, false, 1024, null);
                int mandatoryCount = 0;
                foreach (ScenarioData.Objective objective in scenario.m_objectives)
                {
                    // Objectives take the caller's scenarioName, not the name stored in the file,
                    // and the mandatory count is recomputed from the loaded flags.
                    objective.m_scenarioName = scenarioName;
                    if (objective.m_mandatory)
                    {
                        mandatoryCount++;
                    }
                }
                scenario.m_mandatoryCount = mandatoryCount;
                return scenario;
            }
            catch (Exception e)
            {
                AllaNia.Error(LogLevel.Core, "Loading scenario failed: " + e.Message + "\n" + e.StackTrace);
                stream.Cancel();
                return null;
            }
        }
        finally
        {
            stream.Close();
        }
    }

    /// <summary>
    /// Builds one scenario from the .scenario files in a folder. Files are read in sorted name
    /// order; the first file supplies the scenario object with its map and settings, and later
    /// files contribute only their objectives. It returns null when no file matches. Unlike
    /// LoadFromFile, it does not catch exceptions from reading; each stream is closed on the way
    /// out.
    /// </summary>
    public static ScenarioData LoadFromFolder(string name, string scenarioName)
    {
        AllaNia.Log(LogLevel.Core, "Loading scenario from: " + name);
        bool[] cloudFlags;
        string[] files = Singleton<CloudManager>.instance.GetFiles(name, ".scenario", out cloudFlags);
        // Sorting fixes the merge order, and with it the renumbered indices, whatever order the
        // cloud manager lists the files in.
        Array.Sort<string>(files);
        ScenarioData result = null;
        int mandatoryCount = 0;
        int objectiveIndex = 0;
        for (int i = 0; i < files.Length; i++)
        {
            // The path is rebuilt from the folder name and the bare file name, whatever form
            // GetFiles returned.
            CloudStream stream = Singleton<CloudManager>.instance.ReadFile(name + "/" + Path.GetFileName(files[i]), 0);
            try
            {
                ScenarioData scenario = (ScenarioData)DataSerializer.Deserialize(stream, false, 1024, null);
                foreach (ScenarioData.Objective objective in scenario.m_objectives)
                {
                    objective.m_scenarioName = scenarioName;
                    // Indices are reassigned consecutively across files, keeping m_index unique in
                    // the merged scenario. Example: files with three and two objectives give
                    // indices 1 to 5 in file order.
                    objective.m_index = ++objectiveIndex;
                    if (objective.m_mandatory)
                    {
                        mandatoryCount++;
                    }
                }
                // The first loaded file becomes the result; the non-objective fields of later
                // files are dropped.
                if (result == null)
                {
                    result = scenario;
                }
                else if (result.m_objectives == null)
                {
                    // If the result has no objective array yet, the new file's array is taken as
                    // it is.
                    result.m_objectives = scenario.m_objectives;
                }
                else if (scenario.m_objectives != null)
                {
                    // Otherwise a new array holds the existing objectives followed by the new
                    // ones; a later file with a null array adds nothing.
                    int existingCount = result.m_objectives.Length;
                    int addedCount = scenario.m_objectives.Length;
                    ScenarioData.Objective[] merged = new ScenarioData.Objective[existingCount + addedCount];
                    for (int j = 0; j < existingCount; j++)
                    {
                        merged[j] = result.m_objectives[j];
                    }
                    for (int j = 0; j < addedCount; j++)
                    {
                        merged[existingCount + j] = scenario.m_objectives[j];
                    }
                    result.m_objectives = merged;
                }
            }
            finally
            {
                stream.Close();
            }
        }
        // The mandatory count covers the objectives of all merged files.
        if (result != null)
        {
            result.m_mandatoryCount = mandatoryCount;
        }
        return result;
    }

    /// <summary>
    /// One activation rule of an objective. m_type is an Objective.Activation_* value and m_param
    /// is its argument, which ActivationTick reads as an objective index, a week or day count, a
    /// weekday number or an hour. They are written as 8 and 32 bits.
    /// </summary>
    [System.Serializable]
    public struct Activation
    {

        public int m_type;
        public int m_param;

        public void Serialize(DataSerializer s)
        {
            s.WriteInt8(m_type);
            s.WriteInt32(m_param);
        }

        public void Deserialize(DataSerializer s)
        {
            m_type = s.ReadInt8();
            m_param = s.ReadInt32();
        }
    }

    /// <summary>
    /// A place an objective refers to. It is either a fixed position set in data (Select_Custom)
    /// or, at activation, a randomly chosen building that matches m_buildingType and m_buildingID
    /// (Select_Random). Tasks test closeness to m_position.
    /// </summary>
    [System.Serializable]
    public class Location : IDataContainer
    {

        public const int Select_Random = 0;
        public const int Select_Custom = 1;

        public int m_select;

        /// <summary>
        /// Cast to CityData.AreaType by GetRandomBuilding; AreaType.None accepts any area type.
        /// </summary>
        public int m_buildingType;
        public FixedVector3D m_position;
        /// <summary>
        /// Assigned to each activated objective's copy from the scenario manager's colour seed in
        /// ActivationTick.
        /// </summary>
        public uint m_color;

        /// <summary>
        /// Prefab id of the building. A null id lets GetRandomBuilding accept any prefab; after a
        /// random pick, it holds the chosen building's id.
        /// </summary>
        public string m_buildingID;

        public Location()
        {
        }

        /// <summary>
        /// Field-by-field copy, so an activated objective can overwrite its own position, id and
        /// colour without touching the template.
        /// </summary>
        public ScenarioData.Location Copy()
        {
            return new ScenarioData.Location()
            {
                m_select = m_select,
                m_buildingType = m_buildingType,
                m_position = m_position,
                m_color = m_color,
                m_buildingID = m_buildingID
            };
        }

        public void Serialize(DataSerializer s)
        {
            s.WriteInt8(m_select);

            s.WriteInt8(m_buildingType);
            m_position.Serialize24(s);
            s.WriteUInt32(m_color);

            s.WriteSharedString(m_buildingID);
        }

        public void Deserialize(DataSerializer s)
        {
            m_select = s.ReadInt8();

            m_buildingType = s.ReadInt8();
            m_position.Deserialize24(s);
            m_color = s.ReadUInt32();

            // The building id is present only from this format threshold; older data leaves it
            // unassigned.
            if (s.dataFormatVersion >= 2013031900)
            {
                m_buildingID = s.ReadSharedString();
            }
        }

        public void AfterDeserialize(DataSerializer s)
        {
        }
    }

    /// <summary>
    /// One measurable goal inside an objective; its m_state uses the Objective.State_* numbers.
    /// Activate fixes the start and target numbers. SimulationTick, or CitizenTransported for
    /// transport tasks, updates m_completionNumber, which is clamped into the start–target range
    /// and turned into a 0–100 m_completion. Reaching the target completes the task.
    /// </summary>
    [System.Serializable]
    public class Task : IDataContainer
    {
        public const int Type_None = 0;
        public const int Type_BuildLines = 1;
        public const int Type_TransportCitizens = 2;
        public const int Type_Reputation = 3;
        public const int Type_HaveMoney = 4;
        public const int Type_PurchaseVehicles = 5;
        public const int Type_Coverage = 6;
        public const int Type_CitizenCount = 7;
        public const int Type_CompanyValue = 8;
        public const int Type_ScenarioCompleted = 9;

        /// <summary>
        /// Which vehicles a transport task accepts: any, only lines recorded on the objective by a
        /// line-building task, or only vehicles recorded by a vehicle-purchase task.
        /// </summary>
        public const int Use_Any = 0;
        public const int Use_LineFromTask = 1;
        public const int Use_VehicleFromTask = 2;
        // A task with nothing to do: its objective is accepted at once and pays its prize.
        public static class TaskType { public const int PayBonus = Type_None; }

        /// <summary>
        /// The defaults describe a task of type None with target 1 and no target factor, which
        /// completes on its first tick.
        /// </summary>
        public Task()
        {
            m_type = Type_None;
            m_fromLocations = 0;
            m_toLocations = 0;
            m_startNumber = 0;
            m_targetNumber = 1;
            m_targetFactor = -1;
            m_completionNumber = 0;
            m_state = 0;
            m_socialGroup = -1;
            m_vehicleType = null;
            m_selectType = Use_Any;
        }

        public int m_type;
        /// <summary>
        /// Bit masks over the objective's m_locations, where bit j refers to m_locations[j]; a zero
        /// mask imposes no location condition.
        /// </summary>
        public int m_fromLocations;
        public int m_toLocations;
        /// <summary>
        /// The start is the value at which completion is 0 and the target is the value that counts
        /// as done. The target may be below the start, in which case progress is measured
        /// downwards.
        /// </summary>
        public int m_startNumber;
        public int m_targetNumber;
        /// <summary>
        /// When not -1, Activate derives the start from the current game value and the target from
        /// this factor; when -1, the stored start and target are used as they are.
        /// </summary>
        public int m_targetFactor;
        /// <summary>
        /// Current measured value, kept within the start–target range after each tick.
        /// </summary>
        public int m_completionNumber;
        /// <summary>
        /// Percentage from 0 to 100, derived from m_completionNumber.
        /// </summary>
        public int m_completion;
        public int m_state;
        /// <summary>
        /// -1 means all social groups; any other value indexes the per-group reputation, coverage
        /// and citizen data.
        /// </summary>
        public int m_socialGroup;
        /// <summary>
        /// Vehicle or line type id to match; null or empty matches any type.
        /// </summary>
        public string m_vehicleType;
        public int m_selectType;

        /// <summary>
        /// Byte layout shared with Deserialize. Type, state, social group and select type are
        /// written as 8-bit values, the numbers as 32-bit values.
        /// </summary>
        public void Serialize(DataSerializer s)
        {
            s.WriteInt8(m_type);

            s.WriteInt32(m_fromLocations);
            s.WriteInt32(m_toLocations);
            s.WriteInt32(m_startNumber);
            s.WriteInt32(m_targetNumber);
            s.WriteInt32(m_targetFactor);
            s.WriteInt32(m_completionNumber);
            s.WriteInt32(m_completion);

            s.WriteInt8(m_state);

            s.WriteInt8(m_socialGroup);
            s.WriteSharedString(m_vehicleType);
            s.WriteInt8(m_selectType);
        }

        public void Deserialize(DataSerializer s)
        {
            m_type = s.ReadInt8();

            m_fromLocations = s.ReadInt32();
            m_toLocations = s.ReadInt32();
            m_startNumber = s.ReadInt32();
            m_targetNumber = s.ReadInt32();
            m_targetFactor = s.ReadInt32();
            m_completionNumber = s.ReadInt32();
            m_completion = s.ReadInt32();

            m_state = s.ReadInt8();

            m_socialGroup = s.ReadInt8();
            m_vehicleType = s.ReadSharedString();
            m_selectType = s.ReadInt8();
        }

        public void AfterDeserialize(DataSerializer s)
        {
        }

        /// <summary>
        /// Copy of the template task, made when an objective is activated, before Activate runs on
        /// it.
        /// </summary>
        public ScenarioData.Task Copy()
        {
            return new ScenarioData.Task()
            {
                m_type = m_type,
                m_fromLocations = m_fromLocations,
                m_toLocations = m_toLocations,
                m_startNumber = m_startNumber,
                m_targetNumber = m_targetNumber,
                m_targetFactor = m_targetFactor,
                m_completion = m_completion,
                m_state = m_state,
                m_socialGroup = m_socialGroup,
                m_vehicleType = m_vehicleType,
                m_selectType = m_selectType
            };
        }

        /// <summary>
        /// Recomputes m_completionNumber for the task type from current game state, then derives
        /// m_completion. It marks the task completed when the target is reached or a pass is
        /// forced. Type_TransportCitizens has no case here, so its count grows only through
        /// CitizenTransported and this method just clamps it.
        /// </summary>
        public void SimulationTick(GameState gameState, ScenarioData.Objective objective, uint frame, ref int forcedPass)
        {
            switch (m_type)
            {
                case Type_BuildLines:
                    {
                        TransportManager transportManager = gameState.m_transportManager;
                        int linesCompleted = 0;
                        for (LineData line = transportManager.m_firstLine; line != null; line = line.m_nextLine)
                        {
                            // Counted lines belong to the objective's company, have stops, are
                            // complete and were built at or after the objective activated, so
                            // lines that existed earlier do not count.
                            if (line.m_owner == objective.m_company &&
                                line.m_stops != null &&
                                line.m_complete &&
                                line.m_buildTime >= objective.m_activationTime)
                            {
                                if (m_vehicleType == null || m_vehicleType == "" || line.m_type.m_id == m_vehicleType)
                                {
                                    // The from-locations must all be passed first. Each stop
                                    // clears the bits of the from-locations that lie close to it,
                                    // and the search stops as soon as the mask is empty.
                                    int locationMask = m_fromLocations;
                                    int stopIndex = 0;
                                    // stopIndex is kept after this loop. The breaks leave it on
                                    // the stop that cleared the last from-bit, so the to-location
                                    // search starts at that same stop.
                                    for (; stopIndex < line.m_stops.Length && locationMask != 0; stopIndex++)
                                    {
                                        for (int j = 0; j < objective.m_locations.Length; j++)
                                        {
                                            if ((locationMask & (1 << j)) != 0)
                                            {
                                                FixedVector3D stopPosition = line.m_stops[stopIndex].m_stop.m_position;
                                                // Closeness is a squared-length comparison against a
                                                // fixed constant, which avoids a square root;
                                                // CitizenTransported uses the same constant.
                                                if (FixedMath.VectorLengthSq3D(objective.m_locations[j].m_position - stopPosition) < 23592960000L)
                                                {
                                                    locationMask &= ~(1 << (j & 0x1F));
                                                    if (locationMask == 0)
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        if (locationMask == 0)
                                        {
                                            break;
                                        }
                                    }
                                    if (locationMask == 0)
                                    {
                                        // To-locations are searched only among the remaining
                                        // stops, so stop order matters. Example: with from mask 1
                                        // and to mask 2, stops A near location 0, then B, then C
                                        // near location 1 clear the from-bit at A and the to-bit
                                        // at C, so the line counts; with C before A it would not.
                                        locationMask = m_toLocations;
                                        for (; stopIndex < line.m_stops.Length && locationMask != 0; stopIndex++)
                                        {
                                            for (int k = 0; k < objective.m_locations.Length; k++)
                                            {
                                                if ((locationMask & (1 << k)) != 0)
                                                {
                                                    FixedVector3D stopPosition2 = line.m_stops[stopIndex].m_stop.m_position;
                                                    if (FixedMath.VectorLengthSq3D(objective.m_locations[k].m_position - stopPosition2) < 23592960000L)
                                                    {
                                                        locationMask &= ~(1 << (k & 0x1F));
                                                    }
                                                }
                                            }
                                        }
                                        if (locationMask == 0)
                                        {
                                            // The recorded-lines array is sized to m_targetNumber
                                            // and reallocated whenever its length differs. Only
                                            // the first m_targetNumber matching lines are stored,
                                            // while linesCompleted keeps counting past that.
                                            if (objective.m_lines == null || objective.m_lines.Length != m_targetNumber)
                                            {
                                                objective.m_lines = new LineData[m_targetNumber];
                                            }
                                            if (linesCompleted < objective.m_lines.Length)
                                            {
                                                objective.m_lines[linesCompleted] = line;
                                            }
                                            linesCompleted++;
                                        }
                                    }
                                }
                            }
                        }
                        // The result is a fresh count over the whole line list on every tick, not
                        // an increment.
                        m_completionNumber = linesCompleted;
                    }
                    break;
                // Reputation is held on a scale where 1048576 is full. Multiplying by 100 and
                // shifting right by 20 turns it into a whole percentage, so 524288 gives 50.
                case Type_Reputation:
                    if (m_socialGroup == -1)
                    {
                        m_completionNumber = (objective.m_company.m_reputation * 0x64) >> 20;
                    }
                    else
                    {
                        m_completionNumber = (objective.m_company.m_reputations[m_socialGroup] * 0x64) >> 20;
                    }
                    break;
                // Money is compared in units of 100, so 1,234,567 gives 12,345; the int cast
                // applies after the division.
                case Type_HaveMoney:
                    m_completionNumber = (int)(objective.m_company.m_money / 100L);
                    break;
                // Counts vehicles in the company's depots of the matching depot type that were
                // purchased at or after activation. The first m_targetNumber of them are recorded
                // in objective.m_vehicles, the same way line building records lines.
                case Type_PurchaseVehicles:
                    {
                        TransportManager transportManager2 = gameState.m_transportManager;
                        int vehiclesCompleted = 0;
                        for (DepotData depot = transportManager2.m_firstDepot; depot != null; depot = depot.m_nextDepot)
                        {
                            if (depot.m_owner == objective.m_company && depot.m_vehicles != null)
                            {
                                if (m_vehicleType == null || m_vehicleType == "" || ((DepotObject)depot.m_prefabObject).m_type.m_id == m_vehicleType)
                                {
                                    for (int i2 = 0; i2 < depot.m_vehicles.Length; i2++)
                                    {
                                        if (depot.m_vehicles[i2].m_purchaseTime >= objective.m_activationTime)
                                        {
                                            if (objective.m_vehicles == null || objective.m_vehicles.Length != m_targetNumber)
                                            {
                                                objective.m_vehicles = new DepotData.Vehicle[m_targetNumber];
                                            }
                                            if (vehiclesCompleted < objective.m_vehicles.Length)
                                            {
                                                objective.m_vehicles[vehiclesCompleted] = depot.m_vehicles[i2];
                                            }
                                            vehiclesCompleted++;
                                        }
                                    }
                                }
                            }
                        }
                        m_completionNumber = vehiclesCompleted;
                    }
                    break;
                // Reads the company's "coverage" history and converts it with the same ×100 >> 20
                // step as reputation; when no history exists, the previous completion number is
                // kept.
                case Type_Coverage:
                    {
                        HistoryData history = gameState.m_dataManager.GetHistoryData(objective.m_company, "coverage", false);
                        if (history != null)
                        {
                            if (m_socialGroup == -1)
                            {
                                m_completionNumber = (history.GetData(0, 1, 20) * 0x64) >> 20;
                            }
                            else
                            {
                                m_completionNumber = (history.GetData(((CitizenData.SocialGroup)m_socialGroup).ToString(), 0, 1, 20) * 0x64) >> 20;
                            }
                        }
                    }
                    break;
                // Citizen counts come from city data rather than the company, so every company's
                // objective sees the same value.
                case Type_CitizenCount:
                    if (m_socialGroup == -1)
                    {
                        m_completionNumber = gameState.m_cityManager.m_cityData.m_totalCitizenCount;
                    }
                    else
                    {
                        m_completionNumber = gameState.m_cityManager.m_cityData.m_groupData[m_socialGroup].m_citizenCount;
                    }
                    break;
                // Company value in units of 100, as for money.
                case Type_CompanyValue:
                    m_completionNumber = (int)(objective.m_company.m_companyValue / 100L);
                    break;
                // Both of these types are done on their first tick, because the completion number
                // is set straight to the target.
                case Type_ScenarioCompleted:
                    m_completionNumber = m_targetNumber;
                    break;
                case Type_None:
                    m_completionNumber = m_targetNumber;
                    break;
            }
            // A target at or above the start measures upward progress. Example: start 0, target 20
            // and current 5 give 25. Max(1, …) keeps a start equal to the target from dividing by
            // zero.
            if (m_targetNumber >= m_startNumber)
            {
                m_completionNumber = Mathf.Clamp(m_completionNumber, m_startNumber, m_targetNumber);
                // The product is formed in 64 bits, so large money or value counts multiplied by
                // 100 do not overflow int.
                m_completion = (int)(((long)(m_completionNumber - m_startNumber) * 0x64L) / (long)Mathf.Max(1, m_targetNumber - m_startNumber));
            }
            else
            {
                // A target below the start measures a fall. Example: start 100, target 40 and
                // current 70 give (100 − 70) × 100 / 60 = 50.
                m_completionNumber = Mathf.Clamp(m_completionNumber, m_targetNumber, m_startNumber);
                m_completion = (int)(((long)(m_startNumber - m_completionNumber) * 0x64L) / (long)Mathf.Max(1, m_startNumber - m_targetNumber));
            }
            // A non-zero forcedPass completes the task whatever its progress.
            if (m_completionNumber == m_targetNumber || forcedPass != 0)
            {
                if (m_type == Type_ScenarioCompleted)
                {
                    // The group is the scenario name up to its first '/', so "campaign/level2"
                    // gives "campaign"; a name with no '/' gives an empty group.
                    string scenariosKeyGroup = objective.m_scenarioName.Substring(0, Mathf.Max(0, objective.m_scenarioName.IndexOf('/')));
                    string scenariosKey = scenariosKeyGroup + "/";
                    // Stat updates happen between Lock and Unlock, with Unlock in a finally block
                    // so an exception does not leave the stats locked.
                    StatManager.Lock();
                    try
                    {
                        // Increments the overall and per-scenario completion counters. It then
                        // counts the entries of that array with a positive value, and among them
                        // the entries whose key starts with the group prefix, for the
                        // unique-completion stats below.
                        StatManager.Array scenariostats = StatManager.Get<StatManager.Array>("scenarios-completed");
                        scenariostats.Get<StatManager.Long>("").Modify(false, 1L);
                        scenariostats.Get<StatManager.Long>(objective.m_scenarioName).Modify(false, 1L);
                        int scenariosTotal = 0;
                        int scenariosGroup = 0;
                        foreach (KeyValuePair<string, StatManager.StatBase> stattype in scenariostats.m_items)
                        {
                            StatManager.Long stat = stattype.Value as StatManager.Long;
                            if (stat != null && stat.m_value > 0L)
                            {
                                scenariosTotal++;
                                if (stattype.Key.StartsWith(scenariosKey))
                                {
                                    scenariosGroup++;
                                }
                            }
                        }
                        // Play time ticks are recorded for all scenarios and for this one; then
                        // the two counts from the loop are stored under the empty key and under
                        // the group key.
                        scenariostats = StatManager.Get<StatManager.Array>("time-complete-scenario");
                        scenariostats.Get<StatManager.Long>("").Modify(true, gameState.m_playTime.Ticks);
                        scenariostats.Get<StatManager.Long>(objective.m_scenarioName).Modify(true, gameState.m_playTime.Ticks);
                        scenariostats = StatManager.Get<StatManager.Array>("unique-scenarios-completed");
                        scenariostats.Get<StatManager.Long>("").Modify(true, scenariosTotal);
                        scenariostats.Get<StatManager.Long>(scenariosKeyGroup).Modify(true, scenariosGroup);
                    }
                    finally
                    {
                        StatManager.Unlock();
                    }
                }

                m_state = Objective.State_Completed;

                // A forcedPass of 1 is consumed by the first task it completes. Other non-zero
                // values are left for the caller; Objective.SimulationTick clears a value of 2
                // once the whole objective passes.
                if (forcedPass == 1)
                {
                    forcedPass = 0;
                }
            }
        }

        /// <summary>
        /// Called on each task copy when an objective is activated. It marks the task active and,
        /// for a task with a target factor, sets the start and target from current game state.
        /// Types without a case here keep their stored start and target.
        /// </summary>
        public void Activate(GameState gameState, ScenarioData.Objective objective, uint frame)
        {
            m_state = Objective.State_Active;
            if (m_targetFactor != -1)
            {
                switch (m_type)
                {
                    // The target is the factor as a percentage of the current value. Example:
                    // money of 1,234,500 gives start 12,345; factor 200 gives 24,690, which the
                    // rounding below raises to 25,000.
                    case Type_HaveMoney:
                        m_startNumber = (int)(objective.m_company.m_money / 100L);
                        m_targetNumber = (int)(((long)m_startNumber * m_targetFactor) / 100L);
                        break;
                    case Type_CitizenCount:
                        {
                            CityData cityData = gameState.m_cityManager.m_cityData;
                            // Within the first two simulated hours, the start is the larger of
                            // citizens and homes; after that it is the citizen count alone. The
                            // target is again start × factor / 100.
                            if (gameState.m_simulationTime - gameState.m_simulationStart > new TimeSpan(2, 0, 0))
                            {
                                if (m_socialGroup == -1)
                                {
                                    m_startNumber = cityData.m_totalCitizenCount;
                                }
                                else
                                {
                                    m_startNumber = cityData.m_groupData[m_socialGroup].m_citizenCount;
                                }
                            }
                            else
                            {
                                if (m_socialGroup == -1)
                                {
                                    m_startNumber = Mathf.Max(cityData.m_totalCitizenCount, cityData.m_totalHomeCount);
                                }
                                else
                                {
                                    m_startNumber = Mathf.Max(cityData.m_groupData[m_socialGroup].m_citizenCount, cityData.m_groupData[m_socialGroup].m_homeCount);
                                }
                            }
                            m_targetNumber = (m_startNumber * m_targetFactor) / 100;
                        }
                        break;
                    case Type_CompanyValue:
                        m_startNumber = (int)(objective.m_company.m_companyValue / 100L);
                        m_targetNumber = (int)(((long)m_startNumber * m_targetFactor) / 100L);
                        break;
                    // For percentage types the factor is an offset around 100: the target is start
                    // + factor − 100, clamped to 0–100. Example: start 40 with factor 120 gives
                    // 60; with factor 80 it gives 20.
                    case Type_Reputation:
                        if (m_socialGroup == -1)
                        {
                            m_startNumber = (objective.m_company.m_reputation * 0x64) >> 20;
                        }
                        else
                        {
                            m_startNumber = (objective.m_company.m_reputations[m_socialGroup] * 0x64) >> 20;
                        }
                        m_targetNumber = Mathf.Clamp(m_startNumber + m_targetFactor - 100, 0, 100);
                        break;
                    case Type_Coverage:
                        {
                            // If no coverage history exists, the start keeps its copied value, but
                            // the target is still recomputed from it.
                            HistoryData history = gameState.m_dataManager.GetHistoryData(objective.m_company, "coverage", false);
                            if (history != null)
                            {
                                if (m_socialGroup == -1)
                                {
                                    m_startNumber = (history.GetData(0, 1, 20) * 100) >> 20;
                                }
                                else
                                {
                                    m_startNumber = (history.GetData(((CitizenData.SocialGroup)m_socialGroup).ToString(), 0, 1, 20) * 100) >> 20;
                                }
                            }
                            m_targetNumber = Mathf.Clamp(m_startNumber + m_targetFactor - 100, 0, 100);
                        }
                        break;
                }

                // Large targets are rounded up to a step that grows with their size, and a value
                // already on a step rises by a whole step. Example: 2,345,678 falls in the
                // over-2,000,000 band and becomes 2,350,000; 75,000 becomes 76,000. Targets of 200
                // or less stay unchanged.
                if (m_targetNumber > 5000000)
                {
                    m_targetNumber += 100000 - (m_targetNumber % 100000);
                }
                else if (m_targetNumber > 2000000)
                {
                    m_targetNumber += 50000 - (m_targetNumber % 50000);
                }
                else if (m_targetNumber > 500000)
                {
                    m_targetNumber += 10000 - (m_targetNumber % 10000);
                }
                else if (m_targetNumber > 200000)
                {
                    m_targetNumber += 5000 - (m_targetNumber % 5000);
                }
                else if (m_targetNumber > 50000)
                {
                    m_targetNumber += 1000 - (m_targetNumber % 1000);
                }
                else if (m_targetNumber > 20000)
                {
                    m_targetNumber += 500 - (m_targetNumber % 500);
                }
                else if (m_targetNumber > 5000)
                {
                    m_targetNumber += 100 - (m_targetNumber % 100);
                }
                else if (m_targetNumber > 2000)
                {
                    m_targetNumber += 50 - (m_targetNumber % 50);
                }
                else if (m_targetNumber > 500)
                {
                    m_targetNumber += 10 - (m_targetNumber % 10);
                }
                else if (m_targetNumber > 200)
                {
                    m_targetNumber += 5 - (m_targetNumber % 5);
                }
            }
        }

        /// <summary>
        /// Counts one transported citizen for an active transport task. The trip must pass the
        /// social group, vehicle type and selection filters, start near a from-location and end
        /// near a to-location. SimulationTick later turns the count into a percentage.
        /// </summary>
        public void CitizenTransported(CitizenData citizen, LineData.Vehicle vehicle, ScenarioData.Objective objective, FixedVector3D source, FixedVector3D target, bool final)
        {
            if (m_type == Type_TransportCitizens)
            {
                if (m_socialGroup == -1 || m_socialGroup == (int)citizen.m_socialGroup)
                {
                    // With no vehicle type and no line or vehicle restriction, only trips reported
                    // as final count; any restriction makes every reported leg count.
                    bool checkFinal = true;
                    if (m_vehicleType != null &&
                        m_vehicleType != "")
                    {
                        checkFinal = false;
                        if (vehicle.m_line.m_type.m_id != m_vehicleType)
                        {
                            return;
                        }
                    }
                    // Use_LineFromTask accepts only lines recorded in objective.m_lines, which a
                    // line-building task on the same objective fills; while that array is null,
                    // nothing passes.
                    if (m_selectType == Use_LineFromTask)
                    {
                        checkFinal = false;
                        bool lineIsFromTask = false;
                        if (objective.m_lines != null)
                        {
                            for (int j = 0; j < objective.m_lines.Length; j++)
                            {
                                if (objective.m_lines[j] == vehicle.m_line)
                                {
                                    lineIsFromTask = true;
                                }
                            }
                        }
                        if (!lineIsFromTask)
                        {
                            return;
                        }
                    }
                    // Likewise, Use_VehicleFromTask accepts only vehicles recorded in
                    // objective.m_vehicles by a vehicle-purchase task.
                    if (m_selectType == Use_VehicleFromTask)
                    {
                        checkFinal = false;
                        bool vehicleIsFromTask = false;
                        if (objective.m_vehicles != null)
                        {
                            for (int j = 0; j < objective.m_vehicles.Length; j++)
                            {
                                if (objective.m_vehicles[j] == vehicle.m_depotVehicle)
                                {
                                    vehicleIsFromTask = true;
                                }
                            }
                        }
                        if (!vehicleIsFromTask)
                        {
                            return;
                        }
                    }

                    if (final || !checkFinal)
                    {
                        // Unlike line building, one nearby from-location is enough here, because
                        // any matching bit empties the whole mask; a zero mask passes at once.
                        int locationMask = m_fromLocations;
                        for (int j = 0; j < objective.m_locations.Length; j++)
                        {
                            if ((locationMask & (1 << j)) != 0)
                            {
                                if (FixedMath.VectorLengthSq3D(objective.m_locations[j].m_position - source) < 23592960000L)
                                {
                                    locationMask = 0;
                                }
                            }
                        }
                        // The trip's end is checked the same way against the to-locations.
                        if (locationMask == 0)
                        {
                            locationMask = m_toLocations;
                            for (int j = 0; j < objective.m_locations.Length; j++)
                            {
                                if ((locationMask & (1 << j)) != 0)
                                {
                                    if (FixedMath.VectorLengthSq3D(objective.m_locations[j].m_position - target) < 23592960000L)
                                    {
                                        locationMask = 0;
                                    }
                                }
                            }
                            if (locationMask == 0)
                            {
                                // Adds one citizen, but never past the target.
                                m_completionNumber = Mathf.Min(m_completionNumber + 1, m_targetNumber);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A scenario objective. The same type serves as a template in ScenarioData.m_objectives and as
    /// the per-company running copy made by ActivationTick. The copy carries the company, the
    /// resolved locations, the activated tasks, and the lines and vehicles its tasks recorded.
    /// </summary>
    [System.Serializable]
    public class Objective : IDataContainer
    {
        /// <summary>
        /// Objective life-cycle values, also used for Task.m_state.
        /// </summary>
        public const int State_Waiting = 0;
        public const int State_Rejected = 1;
        public const int State_Active = 2;
        public const int State_Completed = 3;
        public const int State_Failed = 4;

        /// <summary>
        /// Kinds of activation rule for Activation.m_type; ActivationTick shows how each kind uses
        /// its parameter.
        /// </summary>
        public const int Activation_Never = 0;
        public const int Activation_Immediately = 1;
        public const int Activation_Randomly = 2;
        public const int Activation_After = 3;
        public const int Activation_WeekOffset = 4;
        public const int Activation_DayOffset = 5;
        public const int Activation_WeekDay = 6;
        public const int Activation_Time = 7;

        public string m_scenarioName;
        public int m_state;
        public string m_name;
        public int m_index;
        public string m_person;
        public bool m_mandatory;
        /// <summary>
        /// Money prize. The copy made at activation already holds the template value scaled by the
        /// income multiplier.
        /// </summary>
        public long m_prizeMoney;
        /// <summary>
        /// Reputation prize in percentage points, added on completion to each of six per-group
        /// reputations of the company.
        /// </summary>
        public int m_prizeReputation;
        /// <summary>
        /// Simulation ticks at activation. Tasks count only lines and vehicles from this moment on,
        /// and the random-activation limits compare against it.
        /// </summary>
        public long m_activationTime;
        /// <summary>
        /// Activation_After rules use this as the base time for any week or day offsets that follow
        /// them.
        /// </summary>
        public long m_finishTime;
        public int m_completion;
        public ulong m_randomSeed;
        public CompanyData m_company;
        public ScenarioData.Location[] m_locations;
        public ScenarioData.Activation[] m_activations;
        public ScenarioData.Task[] m_tasks;
        /// <summary>
        /// Lines and vehicles recorded by this objective's tasks; they are cleared when the
        /// objective completes or fails.
        /// </summary>
        public LineData[] m_lines;
        public DepotData.Vehicle[] m_vehicles;
        public string m_descriptionText;
        public string m_completionText;

        [System.NonSerialized]
        public float m_visibilityTimer;
        /// <summary>
        /// Set to 1 when the objective completes; not serialized.
        /// </summary>
        [System.NonSerialized]
        public int m_passedMessageState;

        public Objective()
        {
        }

        /// <summary>
        /// Creates an objective in the waiting state that activates immediately, with no locations
        /// and one default task of type None.
        /// </summary>
        public Objective(int index, string name)
        {
            m_state = State_Waiting;
            m_index = index;
            m_person = "default";
            m_name = name;
            m_activations = new ScenarioData.Activation[1];
            m_activations[0].m_type = Activation_Immediately;
            m_activations[0].m_param = 0;
            m_locations = new ScenarioData.Location[0];
            m_tasks = new ScenarioData.Task[1];
            m_tasks[0] = new ScenarioData.Task();
        }

        /// <summary>
        /// Eight base colours; ActivationTick picks one with the low three bits of the colour seed
        /// and adjusts it with higher seed bits.
        /// </summary>
        private static uint[] m_locationColors = new uint[]
        {
            0xFFE00000,
            0xFF00E000,
            0xFF0000E0,
            0xFFE0E000,
            0xFF00E0E0,
            0xFFE000E0,
            0xFFE07000,
            0xFF0070E0
        };

        /// <summary>
        /// Activations are structs, so they are written as a 16-bit count followed by each entry; a
        /// null array is written as count 0.
        /// </summary>
        public void Serialize(DataSerializer s)
        {
            s.WriteSharedString(m_scenarioName);
            s.WriteInt8(m_state);
            s.WriteUniqueString(m_name);
            s.WriteInt24(m_index);
            s.WriteSharedString(m_person);
            s.WriteBool(m_mandatory);
            s.WriteLong64(m_prizeMoney);
            s.WriteInt32(m_prizeReputation);
            s.WriteLong64(m_activationTime);
            s.WriteLong64(m_finishTime);
            s.WriteInt32(m_completion);
            s.WriteLong64((long)m_randomSeed);
            s.WriteObject(m_company);
            s.WriteObjectArray(m_locations);
            int activationsLength = (m_activations != null) ? m_activations.Length : 0;
            s.WriteInt16(activationsLength);
            for (int i = 0; i < activationsLength; i++)
            {
                m_activations[i].Serialize(s);
            }
            s.WriteObjectArray(m_tasks);
            s.WriteObjectArray(m_lines);
            s.WriteObjectArray(m_vehicles);
            s.WriteUniqueString(m_descriptionText);
            s.WriteUniqueString(m_completionText);
        }

        /// <summary>
        /// Reads fields in the order Serialize writes them. The seed, the line and vehicle arrays
        /// and the two texts depend on format thresholds. A zero activation count yields an empty,
        /// non-null array.
        /// </summary>
        public void Deserialize(DataSerializer s)
        {
            m_scenarioName = s.ReadSharedString();
            m_state = s.ReadInt8();
            m_name = s.ReadUniqueString();
            m_index = s.ReadInt24();
            m_person = s.ReadSharedString();
            m_mandatory = s.ReadBool();
            m_prizeMoney = s.ReadLong64();
            m_prizeReputation = s.ReadInt32();
            m_activationTime = s.ReadLong64();
            m_finishTime = s.ReadLong64();
            m_completion = s.ReadInt32();
            // Below this threshold the seed is not read, and Deserialize leaves it unassigned.
            if (s.dataFormatVersion >= 2013022100)
            {
                m_randomSeed = (ulong)s.ReadLong64();
            }
            m_company = (CompanyData)s.ReadObject();
            m_locations = s.ReadObjectArray<ScenarioData.Location>();
            int activationsLength = s.ReadInt16();
            m_activations = new ScenarioData.Activation[activationsLength];
            for (int i = 0; i < activationsLength; i++)
            {
                m_activations[i].Deserialize(s);
            }
            m_tasks = s.ReadObjectArray<ScenarioData.Task>();
            if (s.dataFormatVersion >= 2013022000)
            {
                m_lines = s.ReadObjectArray<LineData>();
                m_vehicles = s.ReadObjectArray<DepotData.Vehicle>();
            }
            else
            {
                // Older data stored at most one line and one vehicle as single objects. They are
                // wrapped into one-element arrays, or null when absent, so later code sees only
                // the array form.
                LineData line = (LineData)s.ReadObject();
                if (line != null)
                {
                    m_lines = new LineData[1];
                    m_lines[0] = line;
                }
                else
                {
                    m_lines = null;
                }
                DepotData.Vehicle vehicle = (DepotData.Vehicle)s.ReadObject();
                if (vehicle != null)
                {
                    m_vehicles = new DepotData.Vehicle[1];
                    m_vehicles[0] = vehicle;
                }
                else
                {
                    m_vehicles = null;
                }
            }
            if (s.dataFormatVersion >= 2013031300)
            {
                m_descriptionText = s.ReadUniqueString();
                m_completionText = s.ReadUniqueString();
            }
        }

        public void AfterDeserialize(DataSerializer s)
        {
        }

        /// <summary>
        /// Advances an active objective. Tasks are ticked in order, stopping after the first one
        /// that is not completed, so later tasks wait for earlier ones. The objective completes and
        /// pays out when all tasks are completed, or fails when a task it checks is in the failed
        /// state.
        /// </summary>
        public void SimulationTick(GameState gameState, uint frame, ref int forcedPass)
        {
            if (m_state != State_Active)
            {
                return;
            }

            int completion = 0;
            bool passed = true;
            bool failed = false;
            bool visibleTask = false;

            // The loop condition stops at the first unfinished task; tasks after it are neither
            // ticked nor added to the completion sum.
            for (int i = 0; i < m_tasks.Length && passed; i++)
            {
                // Only active tasks are ticked; a task completed on an earlier tick is just
                // counted.
                if (m_tasks[i].m_state == State_Active)
                {
                    m_tasks[i].SimulationTick(gameState, this, frame, ref forcedPass);
                }

                if (m_tasks[i].m_state != State_Completed)
                {
                    passed = false;
                }
                if (m_tasks[i].m_state == State_Failed)
                {
                    failed = true;
                }
                // visibleTask is set by any examined task that is not of the scenario-completed
                // type. If all tasks are of that type, passing leaves the objective active, with
                // no stats, prize or message.
                if (m_tasks[i].m_type != Task.Type_ScenarioCompleted)
                {
                    visibleTask = true;
                }
                completion += m_tasks[i].m_completion;
            }

            // The summed percentages are averaged over all tasks, including those not reached.
            // Example: three tasks at 100, 40 and not reached give 140 / 3 = 46.
            m_completion = completion / Mathf.Max(1, m_tasks.Length);

            if (passed)
            {
                // A forcedPass of 2 keeps completing every task reached on this tick, and is
                // cleared once the objective passes.
                if (forcedPass == 2)
                {
                    forcedPass = 0;
                }

                if (visibleTask)
                {
                    StatManager.Lock();
                    try
                    {
                        // Counts completions overall and per objective, keyed by scenario name and
                        // index, such as "intro:3".
                        StatManager.Array objStats = StatManager.Get<StatManager.Array>("objectives-completed");
                        objStats.Get<StatManager.Long>("").Modify(false, 1L);
                        objStats.Get<StatManager.Long>(m_scenarioName + ":" + m_index).Modify(false, 1L);
                    }
                    finally
                    {
                        StatManager.Unlock();
                    }

                    m_state = State_Completed;
                    m_passedMessageState = 1;
                    // Recorded lines and vehicles are released once the objective is over.
                    m_vehicles = null;
                    m_lines = null;

                    // Prize money is scaled again here by the spend multiplier: a stored prize of
                    // 15,000 at 80 pays 12,000. The messages below show the stored prize, not the
                    // spend-scaled amount.
                    m_company.m_money += m_prizeMoney * gameState.m_spendMultiplier / 100L;
                    for (int i = 0; i < 6; i++)
                    {
                        // The percentage prize is converted to the 1048576-for-full scale and
                        // added, with clamping, to six group reputations. Example: 5 adds 5 ×
                        // 1048576 / 100 = 52428.
                        m_company.m_reputations[i] = Mathf.Clamp(m_company.m_reputations[i] + ((m_prizeReputation << 20) / 100), 0, 1048576);
                    }

                    // Messages go only to a company with a local player, and the wording depends
                    // on which prizes are non-zero.
                    if (m_company.m_localPlayer != null)
                    {
                        gameState.AddMessage(Locale.Get("GUI_MESSAGE_OBJECTIVE_COMPLETED"), null);
                        if (m_prizeMoney != 0L && m_prizeReputation != 0)
                        {
                            gameState.AddMessage(string.Format(Locale.Get("GUI_MESSAGE_AWARDED_CASH_REP"), Locale.FormatMoneyShort(m_prizeMoney), Locale.FormatPercentage(m_prizeReputation)), null);
                        }
                        else if (m_prizeMoney != 0L)
                        {
                            gameState.AddMessage(string.Format(Locale.Get("GUI_MESSAGE_AWARDED_CASH"), Locale.FormatMoneyShort(m_prizeMoney)), null);
                        }
                        else if (m_prizeReputation != 0)
                        {
                            gameState.AddMessage(string.Format(Locale.Get("GUI_MESSAGE_AWARDED_REP"), Locale.FormatPercentage(m_prizeReputation)), null);
                        }
                    }
                }
            }
            else if (failed)
            {
                // A failed task fails the objective, but only when the objective did not pass.
                m_state = State_Failed;
                m_vehicles = null;
                m_lines = null;
            }
        }

        /// <summary>
        /// Runs on a template with the scenario's shared seed. For each company it evaluates the
        /// activation rules in order, applies repeat limits, and on success builds a per-company
        /// copy with resolved locations and activated tasks, which it appends to the scenario
        /// manager's objective list. A forcedActivate of 1 makes the random rule pass and is
        /// consumed by the first successful activation.
        /// </summary>
        public void ActivationTick(GameState gameState, uint frame, ref ulong seed, ref int forcedActivate)
        {
            for (int i = 0; i < gameState.m_companies.Length; i++)
            {
                // One 20-bit draw, from 0 to 1048575, is taken per company whether or not a random
                // rule exists.
                int activateChance = FixedMath.RandomBits(ref seed, 20);
                if (forcedActivate == 1)
                {
                    activateChance = 0;
                }

                CompanyData company = gameState.m_companies[i];
                // The manager's list is fetched again for each company, so an objective appended
                // for an earlier company is already seen here.
                ScenarioData.Objective[] scenarioObjectives = gameState.m_scenarioManager.m_objectives;

                bool checkLimits = false;
                bool activate = true;
                // Offsets are measured from simulation start unless an Activation_After rule moved
                // the base to a later finish time.
                long activateDelay = gameState.m_simulationStart.Ticks;
                // Random activation passes when the draw is below this range, which is 10 out of
                // 1048576 per check. A weekday rule widens it ×7 and an hour rule ×24, but only
                // when it comes before the random rule, because the range is read when the random
                // rule is reached. Example: an hour rule followed by a random rule gives 240.
                int activateRange = 10;
                // Rules are combined with AND: the loop ends at the first rule that fails.
                for (int j = 0; j < m_activations.Length && activate; j++)
                {
                    int type = m_activations[j].m_type;
                    int param = m_activations[j].m_param;

                    // Activation_After needs the objective with index param, of the same scenario
                    // and company, to be completed or failed; it moves the offset base to that
                    // objective's finish time if that is later.
                    if (type == Activation_After)
                    {
                        activate = false;
                        if (scenarioObjectives != null)
                        {
                            for (int k = 0; k < scenarioObjectives.Length; k++)
                            {
                                if (scenarioObjectives[k].m_company == company && scenarioObjectives[k].m_scenarioName == m_scenarioName && scenarioObjectives[k].m_index == param)
                                {
                                    if (scenarioObjectives[k].m_state == Objective.State_Completed || scenarioObjectives[k].m_state == Objective.State_Failed)
                                    {
                                        activate = true;
                                        if (scenarioObjectives[k].m_finishTime > activateDelay)
                                        {
                                            activateDelay = scenarioObjectives[k].m_finishTime;
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else if (type == Activation_Randomly)
                    {
                        activate = (activateChance < activateRange);
                        checkLimits = true;
                    }
                    else if (type == Activation_WeekOffset)
                    {
                        // Week and day offsets add to the base, so successive rules accumulate.
                        // Example: after objective 3 finishes on day 10, a DayOffset of 2 passes
                        // from day 12 onward.
                        activateDelay += (TimeSpan.TicksPerDay * 7L) * param;
                        activate = (activateDelay <= gameState.m_simulationTime.Ticks);
                    }
                    else if (type == Activation_DayOffset)
                    {
                        activateDelay += TimeSpan.TicksPerDay * param;
                        activate = (activateDelay <= gameState.m_simulationTime.Ticks);
                    }
                    else if (type == Activation_WeekDay)
                    {
                        // The weekday rule compares DayOfWeek as an int, where Sunday is 0, to the
                        // parameter.
                        activate = ((int)gameState.m_simulationTime.DayOfWeek == param);
                        activateRange *= 7;
                    }
                    else if (type == Activation_Time)
                    {
                        // The hour rule passes during simulation hour param.
                        activate = (gameState.m_simulationTime.Hour == param);
                        activateRange *= 24;
                    }
                    else if (type == Activation_Never)
                    {
                        activate = false;
                    }
                }

                // The limits differ by kind. Objectives with a random rule are rate-limited; the
                // others may exist only once per company.
                if (activate)
                {
                    if (scenarioObjectives != null)
                    {
                        int activeScenarioCount = 0;
                        int activeCount = 0;
                        for (int k = 0; k < scenarioObjectives.Length; k++)
                        {
                            if (scenarioObjectives[k].m_company == company)
                            {
                                if (checkLimits)
                                {
                                    // Any objective of this company activated within the last 10
                                    // hours blocks a random activation.
                                    if (gameState.m_simulationTime.Ticks - scenarioObjectives[k].m_activationTime < TimeSpan.TicksPerHour * 10L)
                                    {
                                        activate = false;
                                        break;
                                    }
                                    // Among the company's unfinished objectives, the same
                                    // objective already running blocks. Another one from the same
                                    // scenario is allowed, but a second blocks, and objectives
                                    // from other scenarios block at the third.
                                    if (scenarioObjectives[k].m_state != Objective.State_Completed &&
                                        scenarioObjectives[k].m_state != Objective.State_Failed &&
                                        scenarioObjectives[k].m_state != Objective.State_Rejected)
                                    {
                                        if (scenarioObjectives[k].m_scenarioName == m_scenarioName)
                                        {
                                            if (scenarioObjectives[k].m_index == m_index || ++activeCount >= 2)
                                            {
                                                activate = false;
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            if (++activeScenarioCount >= 3)
                                            {
                                                activate = false;
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A finished or rejected copy of the same objective blocks
                                        // a repeat for 30 days from its activation.
                                        if (scenarioObjectives[k].m_index == m_index &&
                                            scenarioObjectives[k].m_scenarioName == m_scenarioName &&
                                            gameState.m_simulationTime.Ticks - scenarioObjectives[k].m_activationTime < TimeSpan.TicksPerDay * 30L)
                                        {
                                            activate = false;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    // Without a random rule, any existing copy for this company,
                                    // in any state, blocks, so such objectives activate at most
                                    // once per company.
                                    if (scenarioObjectives[k].m_index == m_index && scenarioObjectives[k].m_scenarioName == m_scenarioName)
                                    {
                                        activate = false;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if (activate)
                    {
                        // The copy starts in the waiting state with the template's fields, and its
                        // activation time is now.
                        ScenarioData.Objective objective = new ScenarioData.Objective(m_index, m_name);
                        objective.m_scenarioName = m_scenarioName;
                        objective.m_state = State_Waiting;
                        objective.m_company = company;
                        objective.m_mandatory = m_mandatory;
                        objective.m_person = m_person;
                        // Prize money is scaled by the income multiplier at activation, so 10,000
                        // at 150 gives 15,000.
                        objective.m_prizeMoney = m_prizeMoney * gameState.m_incomeMultiplier / 100L;
                        objective.m_prizeReputation = m_prizeReputation;
                        objective.m_activationTime = gameState.m_simulationTime.Ticks;
                        // Locations are copied so the random picks and colours stay on this copy.
                        objective.m_locations = new ScenarioData.Location[m_locations.Length];
                        for (int k = 0; k < m_locations.Length; k++)
                        {
                            objective.m_locations[k] = m_locations[k].Copy();
                        }
                        // Random locations are resolved in index order. GetRandomBuilding weighs
                        // those placed earlier, so each location is placed relative to the ones
                        // before it. The loop stops at the first location with no candidate
                        // building.
                        for (int k = 0; k < m_locations.Length && activate; k++)
                        {
                            if (objective.m_locations[k].m_select == ScenarioData.Location.Select_Random)
                            {
                                BuildingData building = objective.GetRandomBuilding(gameState, k, ref seed);
                                if (building == null)
                                {
                                    activate = false;
                                }
                                else
                                {
                                    objective.m_locations[k].m_position = building.m_position;
                                    objective.m_locations[k].m_buildingID = building.m_prefabObject.m_id;
                                }
                            }
                            // The colour seed advances for each location and wraps at 0x40000,
                            // even if the activation is later abandoned.
                            uint seed2 = (uint)gameState.m_scenarioManager.m_colorSeed;
                            gameState.m_scenarioManager.m_colorSeed = (gameState.m_scenarioManager.m_colorSeed + 1) & 0x3FFFF;
                            // The low three bits pick the base colour. Bits 3–7 add 0–31 to the
                            // lowest byte, bits 8–12 add 0–31 to the second byte, and bits 13–17,
                            // shifted up three, add 0–31 to the third byte.
                            uint colorIndex = ScenarioData.Objective.m_locationColors[seed2 & 0x07];
                            colorIndex += (seed2 & 0xF8) >> 3;
                            colorIndex += seed2 & 0x1F00;
                            colorIndex += (seed2 & 0x3E000) << 3;
                            objective.m_locations[k].m_color = colorIndex;
                        }
                        // The copy stores the shared seed as it stands after its random picks.
                        objective.m_randomSeed = seed;
                        objective.m_descriptionText = m_descriptionText;
                        objective.m_completionText = m_completionText;

                        // If a random location found no building, nothing is added and
                        // forcedActivate stays set for another attempt.
                        if (activate)
                        {
                            if (forcedActivate == 1)
                            {
                                forcedActivate = 0;
                            }

                            objective.m_tasks = new ScenarioData.Task[m_tasks.Length];
                            for (int k = 0; k < m_tasks.Length; k++)
                            {
                                objective.m_tasks[k] = m_tasks[k].Copy();
                                // Each task copy is activated against this new objective, which
                                // sets its state to active and computes its targets from current
                                // values. The objective itself is left in the waiting state here.
                                objective.m_tasks[k].Activate(gameState, objective, frame);
                            }

                            // The manager's array is replaced by a copy that is one entry longer,
                            // so an array reference held elsewhere, such as scenarioObjectives
                            // here, keeps the old contents.
                            if (scenarioObjectives == null)
                            {
                                ScenarioData.Objective[] newObjectives = new ScenarioData.Objective[1];
                                newObjectives[0] = objective;
                                gameState.m_scenarioManager.m_objectives = newObjectives;
                            }
                            else
                            {
                                ScenarioData.Objective[] newObjectives = new ScenarioData.Objective[scenarioObjectives.Length + 1];
                                for (int k = 0; k < scenarioObjectives.Length; k++)
                                {
                                    newObjectives[k] = scenarioObjectives[k];
                                }
                                newObjectives[scenarioObjectives.Length] = objective;
                                gameState.m_scenarioManager.m_objectives = newObjectives;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forwards a transport event to every active task of an active objective, including tasks
        /// that SimulationTick has not reached yet.
        /// </summary>
        public void CitizenTransported(CitizenData citizen, LineData.Vehicle vehicle, FixedVector3D source, FixedVector3D target, bool final)
        {
            if (m_state != State_Active)
            {
                return;
            }
            for (int i = 0; i < m_tasks.Length; i++)
            {
                if (m_tasks[i].m_state == State_Active)
                {
                    m_tasks[i].CitizenTransported(citizen, vehicle, this, source, target, final);
                }
            }
        }

        /// <summary>
        /// Chooses a building for a random location by scanning the 128×128 division grid.
        /// Candidates match the location's area type and prefab id, and get a weight from their
        /// distance to already placed locations and from their capacity; the highest random draw
        /// among them wins. Returns null when no building qualifies.
        /// </summary>
        private BuildingData GetRandomBuilding(GameState gameState, int locationIndex, ref ulong seed)
        {
            BuildingData buildingFound = null;
            int buildingFoundChance = -1;
            CityData.AreaType buildingType = (CityData.AreaType)m_locations[locationIndex].m_buildingType;
            string buildingID = m_locations[locationIndex].m_buildingID;
            for (int j = 0; j < 128; j++)
            {
                for (int k = 0; k < 128; k++)
                {
                    MapDivision division = gameState.m_objectManager.m_divisions[j, k];
                    for (int l = 0; l < division.m_largeObjectNum; l++)
                    {
                        ObjectData objectData = division.m_largeObjects[l];
                        if (objectData is BuildingData)
                        {
                            BuildingData buildingData = (BuildingData)objectData;
                            if (buildingType == CityData.AreaType.None || buildingData.m_prefabObject.m_areaType == buildingType)
                            {
                                if (buildingID == null || buildingData.m_prefabObject.m_id == buildingID)
                                {
                                    // The weight starts at 1000 and is scaled by a factor for each
                                    // reference location; a factor at or below zero excludes the
                                    // building.
                                    int chance = 1000;
                                    for (int m = 0; m < m_locations.Length; m++)
                                    {
                                        // Reference locations are the fixed custom ones and the
                                        // random ones placed earlier; the location being chosen is
                                        // not one of them.
                                        if (m_locations[m].m_select == ScenarioData.Location.Select_Custom || m < locationIndex)
                                        {
                                            // Squared distance shifted down 20 bits. A result of 0
                                            // means the same spot, which excludes the building.
                                            int dist = (int)(FixedMath.VectorLengthSq3D(buildingData.m_position - m_locations[m].m_position) >> 20);
                                            if (dist > 0)
                                            {
                                                if (dist < 0x0F4240)
                                                {
                                                    // Near range: the factor is 1000 − 100,000,000 / d,
                                                    // which is zero or negative up to d = 100,000, so
                                                    // very close buildings are excluded. At d = 500,000
                                                    // it is 800.
                                                    dist = 1000 - (100000000 / dist);
                                                }
                                                else
                                                {
                                                    // Far range: the factor is 1000 − d / 10,000,
                                                    // reaching zero at d = 10,000,000. Both ranges give
                                                    // 900 at d = 1,000,000, and d = 2,000,000 gives 800.
                                                    dist = 1000 - (dist / 10000);
                                                }
                                            }
                                            if (dist <= 0)
                                            {
                                                chance = 0;
                                                break;
                                            }
                                            // Dividing by 900 makes a factor of 900 neutral; a
                                            // factor of 800 gives 1000 × 800 / 900 = 888.
                                            chance = (chance * dist) / 900;
                                        }
                                    }
                                    if (chance != 0)
                                    {
                                        // Capacity, the sum of workplaces, homes and recreation
                                        // value, multiplies the weight, so larger buildings are
                                        // favoured.
                                        chance *= (buildingData.m_prefabObject.m_workPlaceCount + buildingData.m_prefabObject.m_homeCount + buildingData.m_prefabObject.m_recreationValue);
                                        // The shared seed advances for each candidate, so the
                                        // choice depends on scan order as well as on the weights.
                                        chance = FixedMath.Random(ref seed, (uint)chance);
                                        // Keeps the building with the largest draw so far,
                                        // starting from −1.
                                        if (chance > buildingFoundChance)
                                        {
                                            buildingFound = buildingData;
                                            buildingFoundChance = chance;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return buildingFound;
        }
    }
}
