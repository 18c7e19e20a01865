/*
 * Simulates one city resident as a tick-driven state machine. SimulationTick runs the handler for
 * m_status: TickInit takes the next trip from a bit-packed daily plan, TickIdle queues walking,
 * car and public-transport path requests over successive timer steps and scores them, and the
 * Init*, Walk* and riding states move the resident on foot, by car or on line vehicles until
 * ArrivedAtDestination resets it to Init. All path requests share m_pathFindAction and are
 * collected with WaitUntilReady at a later step, so the countdown order of m_timer matters.
 * AddCitizen, SetHome and SetWorkPlace keep the resident in per-group intrusive linked lists, with
 * matching counters in CityData, and fares, happiness and mode choices feed back into company
 * price estimates, reputations and history data. State is saved both through ISerializable and
 * through DataSerializer, each with its own fixed field order.
 */
using System;
using System.Runtime.Serialization;
using UnityEngine;

// CitizenData is a citizen who has a home, may have a work place and travels around the city.
// Each citizen belongs to one of 6 social groups: blue collar, white collar, student, business people, pensioner, tourist.
[Serializable]
public class CitizenData : OwnerBase, ISerializable
{
    // Citizen social groups
    public enum SocialGroup {
        /// <summary>
        /// Set to -1 so the six real groups take the values 0 to 5 and can index the per-group
        /// arrays and CityData.m_groupData directly; -1 itself is not a valid index for any of
        /// them.
        /// </summary>
        AnySocialGroup = -1,
        BlueCollar, WhiteCollar, Student, BusinessPeople, Pensioner, Tourist
    }
    /// <summary>
    /// Equals the number of real SocialGroup members; each per-group array below holds exactly this
    /// many entries, listed in enum order from BlueCollar to Tourist.
    /// </summary>
    public const int SocialGroupCount = 6;

    // Some social group properties
    public static Color[] SocialGroupColors = new Color[]{Color.blue, Color.white, Color.green, Color.gray, Color.yellow, Color.red};
    /// <summary>
    /// Per-group weight applied to speed scores in TickIdle as score * weight / 10 before clamping
    /// to -100..100, so 10 keeps a score and 5 halves it: a raw score of 60 becomes 30 for
    /// BlueCollar and stays 60 for BusinessPeople.
    /// </summary>
    public static int[] TimeImportance = new int[]{ 5, 7, 3, 10, 2, 1 };
    /// <summary>
    /// Per-group weight for cost scores. TickIdle first rescales it by the city economy (see
    /// moneyImportance there), and the unscaled value is also handed to the public-transport path
    /// request in TickIdle.
    /// </summary>
    public static int[] MoneyImportance = new int[]{ 5, 3, 10, 1, 4, 2 };
    /// <summary>
    /// Per-group weight for quality scores, applied with the same / 10 scaling as TimeImportance,
    /// and also passed to the public-transport path request together with MoneyImportance.
    /// </summary>
    public static int[] QualityImportance = new int[]{ 3, 6, 2, 10, 7, 9 };
    /// <summary>
    /// Per-group base for car ownership. TickInit multiplies it by the city's
    /// m_privateCarMultiplier and the game's m_privateMotoring and compares the product with a
    /// number from 0 to 996093 taken from the citizen ID, so the effective share depends on both
    /// multipliers too.
    /// </summary>
    public static int[] CarProbability = new int[]{ 40, 50, 20, 60, 30, 10 };

    public enum Gender { Male, Female }
    /// <summary>
    /// States handled by SimulationTick. Init plans and Idle prepares a trip; each travel mode then
    /// has an Init state that finds a walking leg, and driving and transport each add a walking
    /// state and a riding state. ArrivedAtDestination returns every mode to Init; Removed is final.
    /// </summary>
    public enum Status { Init, Idle, InitWalking, Walking, InitDriving, WalkDriving, Driving, InitTransport, WalkTransport, Transport, Removed }
    /// <summary>
    /// Stored with m_currentHappiness by SetHappiness; None goes with resets and with a fresh
    /// boarding, the other values with the negative happiness set while waiting or riding.
    /// </summary>
    public enum HappinessReason { None, Ignored, Delay, CannotFit, Overcrowded, WaitingTime }

    // Citizen state
    [NonSerialized]
    public GameState m_gameState;
    /// <summary>
    /// Appearance template of the walking figure. It is saved as its m_id string and found again
    /// through DataStoreManager on load. TickInit picks one when missing, and walking, transport
    /// and CreateCharacter all need it set.
    /// </summary>
    [NonSerialized]
    public CharacterObject m_characterPrefab;
    /// <summary>
    /// Model of the citizen's own car, or null for none. TickInit sets or clears it on every
    /// planning step from the ownership test, and the car branch of TickIdle runs only when it is
    /// set or the trip is restricted to the work vehicle.
    /// </summary>
    [NonSerialized]
    public VehicleObject m_vehiclePrefab;
    /// <summary>
    /// Home building, claimed through SetHome, which also keeps the free-home counters; plan code 1
    /// targets it and a new day is planned only while the citizen starts from here. Although marked
    /// [NonSerialized], it is still written by GetObjectData, since with ISerializable that method
    /// decides which fields are saved, as for the other marked fields.
    /// </summary>
    [NonSerialized]
    public BuildingData m_home;
    /// <summary>
    /// Work building, claimed through SetWorkPlace. Plan code 2 targets it, plan code 4 uses its
    /// prefab's vehicle, and a home-to-work or work-to-home trip may be paid with a monthly ticket.
    /// </summary>
    [NonSerialized]
    public BuildingData m_workPlace;
    /// <summary>
    /// Used as an index into every per-group table and into CityData.m_groupData, so it must hold
    /// one of the six real groups and never AnySocialGroup.
    /// </summary>
    public SocialGroup m_socialGroup;
    /// <summary>
    /// Chooses between the male and female name keys in GetName and filters the portraits in
    /// GetIcon.
    /// </summary>
    public Gender m_gender;
    /// <summary>
    /// Next node of the group's homeless list, whose head is SocialGroupData.m_homeless. AddCitizen
    /// and SetHome push at the head and SetHome unlinks by search; null at the end of the list or
    /// when not listed.
    /// </summary>
    [NonSerialized]
    public CitizenData m_nextHomeless;
    /// <summary>
    /// Next node of the group's unemployed list headed by SocialGroupData.m_unemployed; only
    /// citizens of groups whose m_wantWorkPlace entry is set ever join it.
    /// </summary>
    [NonSerialized]
    public CitizenData m_nextUnemployed;
    /// <summary>
    /// Next node of the city-wide citizen list headed by CityData.m_firstCitizen, pushed at the
    /// head by AddCitizen.
    /// </summary>
    [NonSerialized]
    public CitizenData m_nextCitizen;
    /// <summary>
    /// Selects the handler SimulationTick runs; handlers change it themselves and usually set
    /// m_timer at the same time.
    /// </summary>
    public Status m_status;
    /// <summary>
    /// One counter reused by every state with a different meaning: in Init the ticks left to wait,
    /// in Idle and the Init states a countdown whose decremented value picks the step, in the
    /// walking states a small stage counter, and at a stop a count that goes negative while
    /// waiting.
    /// </summary>
    public int m_timer;
    /// <summary>
    /// Building the trip starts from. It stays null until TickInit places the citizen, and on
    /// arrival the target becomes the new source.
    /// </summary>
    [NonSerialized]
    public BuildingData m_sourceLocation;
    /// <summary>
    /// Trip destination; set while a trip is prepared or under way and cleared by
    /// ArrivedAtDestination after the citizen has entered it.
    /// </summary>
    [NonSerialized]
    public BuildingData m_targetLocation;
    /// <summary>
    /// Car route and its end points; m_path stays null until the request is collected, and TickIdle
    /// reads a null route as no car option.
    /// </summary>
    [NonSerialized]
    public PathData m_carPath;
    /// <summary>
    /// Walking route, reused for each walking leg: the whole trip on foot, the walk to or from the
    /// car, or the walk between a building and a stop.
    /// </summary>
    [NonSerialized]
    public PathData m_walkPath;
    /// <summary>
    /// Public-transport route; its segments are TransportPathSegment items, and m_transportIndex
    /// moves through them ride by ride.
    /// </summary>
    [NonSerialized]
    public PathData m_transportPath;
    /// <summary>
    /// The single outstanding path request. Walk, car and transport requests all go through this
    /// field, so each is collected with WaitUntilReady before the next one is made.
    /// </summary>
    [NonSerialized]
    public PathManager.PathFindAction m_pathFindAction;
    /// <summary>
    /// Vehicle driven on this trip: the own car, a newly created own car, or a work vehicle.
    /// </summary>
    [NonSerialized]
    public VehicleData m_car;
    /// <summary>
    /// The citizen's own car. A parked own car survives ArrivedAtDestination and is reused by
    /// TickInitDriving; it is removed when a trip goes on foot or by transport.
    /// </summary>
    [NonSerialized]
    public VehicleData m_myCar;
    /// <summary>
    /// Walking figure in the world; created for walking legs and removed on boarding a vehicle or
    /// on reaching a building.
    /// </summary>
    [NonSerialized]
    public CharacterData m_character;
    /// <summary>
    /// Seeds all fixed per-citizen randomness (name, looks, colours, door, waiting patience), so
    /// the same ID always gives the same results; bits 11 to 18 also decide car ownership in
    /// TickInit.
    /// </summary>
    public int m_citizenID;
    /// <summary>
    /// Position in the trip. For transport, the index of the next path segment to ride, so 0 before
    /// the first ride and m_path.Length after the last; for driving, 0 while walking to the car and
    /// 1 after parking.
    /// </summary>
    public int m_transportIndex;
    /// <summary>
    /// Stop the citizen waits at; changed only through SetCurrentStop so the stop's passenger
    /// counts stay in step.
    /// </summary>
    [NonSerialized]
    public LineData.Stop m_currentStop;
    /// <summary>
    /// Line vehicle the citizen is boarding or riding; changed only through SetCurrentTransport,
    /// which keeps the vehicle's passenger count.
    /// </summary>
    [NonSerialized]
    public LineData.Vehicle m_currentTransport;
    /// <summary>
    /// Simulation time in ticks at which the travel mode was chosen; ArrivedAtDestination turns the
    /// difference to now into trip minutes.
    /// </summary>
    public long m_departureTime;
    /// <summary>
    /// Happiness about the current service, set by SetHappiness. The code uses values from -1024 to
    /// 1024: new citizens start at 512, waiting and delays push it to -256, -512, -640 or -1024,
    /// and -1024 makes a waiting citizen give up.
    /// </summary>
    public int m_currentHappiness;
    [NonSerialized]
    public CompanyData m_blameCompany;
    public HappinessReason m_happinessReason;
    /// <summary>
    /// Queue of 3-bit trip codes read from the lowest bits: TickInit takes the low 3 bits and
    /// shifts the rest down. Codes 1 to 4 are trips, 7 ends the day and is followed by the day
    /// number it stores. Example: work, home, end, planned on a Tuesday, packs as 2 | 1 &lt;&lt; 3
    /// | 7 &lt;&lt; 6 | 3 &lt;&lt; 9 = 1994.
    /// </summary>
    public uint m_dailyPlan;
    /// <summary>
    /// Allowed travel modes by nibble: bits 0xF walking, 0xF0 car, 0xF00 public transport. 0x111
    /// allows all three; 0x20 sets only the car nibble and marks a trip that must use the
    /// work-place vehicle.
    /// </summary>
    public uint m_methodFilter;

    // Serialization
    public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        // Prefabs are stored as their m_id string, an empty string standing for none, and turned
        // back into objects through DataStoreManager by the loading constructor. Each key here
        // must match the key the constructor reads.
        info.AddValue("characterPrefabID", (m_characterPrefab != null) ? m_characterPrefab.m_id : string.Empty);
        info.AddValue("vehiclePrefabID", (m_vehiclePrefab != null) ? m_vehiclePrefab.m_id : string.Empty);
        // Object references go into the formatter's object graph, which rebuilds the links between
        // citizens, buildings and vehicles on load.
        info.AddValue("home", m_home);
        info.AddValue("workPlace", m_workPlace);
        // Enums go in as int so the constructor's GetInt32 reads them back.
        info.AddValue("socialGroup", (int)m_socialGroup);
        info.AddValue("gender", (int)m_gender);
        info.AddValue("nextHomeless", m_nextHomeless);
        info.AddValue("nextUnemployed", m_nextUnemployed);
        info.AddValue("nextCitizen", m_nextCitizen);
        info.AddValue("status", (int)m_status);
        info.AddValue("timer", m_timer);
        info.AddValue("sourceLocation", m_sourceLocation);
        info.AddValue("targetLocation", m_targetLocation);
        info.AddValue("carPath", m_carPath);
        info.AddValue("walkPath", m_walkPath);
        info.AddValue("transportPath", m_transportPath);
        info.AddValue("pathFindAction", m_pathFindAction);
        info.AddValue("car", m_car);
        info.AddValue("myCar", m_myCar);
        info.AddValue("character", m_character);
        info.AddValue("citizenID", m_citizenID);
        info.AddValue("transportIndex", m_transportIndex);
        info.AddValue("currentStop", m_currentStop);
        info.AddValue("currentTransport", m_currentTransport);
        // The departure time and every entry after it are read back only for format versions at or
        // above those tested in the constructor.
        info.AddValue("departureTime", m_departureTime);
        info.AddValue("currentHappiness", m_currentHappiness);
        info.AddValue("blameCompany", m_blameCompany);
        info.AddValue("happinessReason", (int)m_happinessReason);
        info.AddValue("dailyPlan", m_dailyPlan);
        info.AddValue("methodFilter", m_methodFilter);
    }

    /// <summary>
    /// Writes the binary record for DataSerializer: the OwnerBase part first, then the fields in a
    /// fixed order and width that Deserialize must read back in the same order.
    /// </summary>
    public override void Serialize(DataSerializer s)
    {
        base.Serialize(s);
        // Prefabs are written as shared strings of their m_id; an empty string stands for none.
        s.WriteSharedString((m_characterPrefab != null) ? m_characterPrefab.m_id : string.Empty);
        s.WriteSharedString((m_vehiclePrefab != null) ? m_vehiclePrefab.m_id : string.Empty);
        s.WriteObject(m_home);
        s.WriteObject(m_workPlace);
        // Social group, gender, status and happiness reason fit in 8 bits, as none of their enums
        // has more than 11 members.
        s.WriteInt8((int)m_socialGroup);
        s.WriteInt8((int)m_gender);
        s.WriteObject(m_nextHomeless);
        s.WriteObject(m_nextUnemployed);
        s.WriteObject(m_nextCitizen);
        s.WriteInt8((int)m_status);
        s.WriteInt32(m_timer);
        s.WriteObject(m_sourceLocation);
        s.WriteObject(m_targetLocation);
        s.WriteObject(m_carPath);
        s.WriteObject(m_walkPath);
        s.WriteObject(m_transportPath);
        s.WriteObject(m_pathFindAction);
        s.WriteObject(m_car);
        s.WriteObject(m_myCar);
        s.WriteObject(m_character);
        s.WriteInt32(m_citizenID);
        // Only 24 bits are written, so m_transportIndex must fit in that width.
        s.WriteInt24(m_transportIndex);
        s.WriteObject(m_currentStop);
        s.WriteObject(m_currentTransport);
        s.WriteLong64(m_departureTime);
        // Happiness is written in 16 bits; the -1024 to 1024 range used in the code fits.
        s.WriteInt16(m_currentHappiness);
        s.WriteObject(m_blameCompany);
        s.WriteInt8((int)m_happinessReason);
        s.WriteUInt32(m_dailyPlan);
        // Only 16 bits of m_methodFilter are written; the masks the code assigns (0x111 and 0x20)
        // fit.
        s.WriteUInt16(m_methodFilter);
    }

    /// <summary>
    /// Loading constructor used with ISerializable. The streaming context must hold a PlayerBase;
    /// its game state's m_dataFormatVersion decides which newer entries are read, and entries
    /// skipped for an older save keep their default of 0 or null.
    /// </summary>
    protected CitizenData(SerializationInfo info, StreamingContext context)
    {
        // Must come first, since every version test below reads m_gameState.
        m_gameState = ((PlayerBase)context.Context).m_gameState;
        m_characterPrefab = DataStoreManager.GetCharacterInfo(info.GetString("characterPrefabID"));
        m_vehiclePrefab = DataStoreManager.GetVehicleInfo(info.GetString("vehiclePrefabID"));
        m_home = (BuildingData)info.GetValue("home", typeof(BuildingData));
        m_workPlace = (BuildingData)info.GetValue("workPlace", typeof(BuildingData));
        m_socialGroup = (SocialGroup)info.GetInt32("socialGroup");
        m_gender = (Gender)info.GetInt32("gender");
        m_nextHomeless = (CitizenData)info.GetValue("nextHomeless", typeof(CitizenData));
        m_nextUnemployed = (CitizenData)info.GetValue("nextUnemployed", typeof(CitizenData));
        m_nextCitizen = (CitizenData)info.GetValue("nextCitizen", typeof(CitizenData));
        m_status = (Status)info.GetInt32("status");
        m_timer = info.GetInt32("timer");
        m_sourceLocation = (BuildingData)info.GetValue("sourceLocation", typeof(BuildingData));
        m_targetLocation = (BuildingData)info.GetValue("targetLocation", typeof(BuildingData));
        m_carPath = (PathData)info.GetValue("carPath", typeof(PathData));
        m_walkPath = (PathData)info.GetValue("walkPath", typeof(PathData));
        m_transportPath = (PathData)info.GetValue("transportPath", typeof(PathData));
        m_pathFindAction = (PathManager.PathFindAction)info.GetValue("pathFindAction", typeof(PathManager.PathFindAction));
        m_car = (VehicleData)info.GetValue("car", typeof(VehicleData));
        // Saves below this format version have no myCar entry, so the own car stays null.
        if (m_gameState.m_dataFormatVersion >= 2012090700)
            m_myCar = (VehicleData)info.GetValue("myCar", typeof(VehicleData));
        m_character = (CharacterData)info.GetValue("character", typeof(CharacterData));
        m_citizenID = info.GetInt32("citizenID");
        m_transportIndex = info.GetInt32("transportIndex");
        m_currentStop = (LineData.Stop)info.GetValue("currentStop", typeof(LineData.Stop));
        m_currentTransport = (LineData.Vehicle)info.GetValue("currentTransport", typeof(LineData.Vehicle));
        // Older saves have no departure time; it stays 0.
        if (m_gameState.m_dataFormatVersion >= 2012051001)
            m_departureTime = info.GetInt64("departureTime");
        // Older saves lack all three happiness entries; happiness then starts at 0 rather than the
        // 512 a new citizen gets.
        if (m_gameState.m_dataFormatVersion >= 2012060800)
        {
            m_currentHappiness = info.GetInt32("currentHappiness");
            m_blameCompany = (CompanyData)info.GetValue("blameCompany", typeof(CompanyData));
            m_happinessReason = (HappinessReason)info.GetInt32("happinessReason");
        }
        // Without a saved plan m_dailyPlan is 0, which TickInit reads as an empty plan and so
        // plans a new day.
        if (m_gameState.m_dataFormatVersion >= 2012070400)
            m_dailyPlan = info.GetUInt32("dailyPlan");
        // Without a saved filter m_methodFilter is 0, which allows no mode until TickInit assigns
        // one for a home or leisure trip.
        if (m_gameState.m_dataFormatVersion >= 2012090700)
            m_methodFilter = info.GetUInt32("methodFilter");
    }

    /// <summary>
    /// Mirror of Serialize: each read has the same position and width as the matching write, so a
    /// field added to one must be added at the same point in the other. Unlike the ISerializable
    /// path, no field here depends on the format version.
    /// </summary>
    public override void Deserialize(DataSerializer s)
    {
        base.Deserialize(s);
        // The game state is taken from the serializer, not from the stream.
        m_gameState = s.gameState;
        m_characterPrefab = DataStoreManager.GetCharacterInfo(s.ReadSharedString());
        m_vehiclePrefab = DataStoreManager.GetVehicleInfo(s.ReadSharedString());
        m_home = (BuildingData)s.ReadObject();
        m_workPlace = (BuildingData)s.ReadObject();
        m_socialGroup = (SocialGroup)s.ReadInt8();
        m_gender = (Gender)s.ReadInt8();
        m_nextHomeless = (CitizenData)s.ReadObject();
        m_nextUnemployed = (CitizenData)s.ReadObject();
        m_nextCitizen = (CitizenData)s.ReadObject();
        m_status = (Status)s.ReadInt8();
        m_timer = s.ReadInt32();
        m_sourceLocation = (BuildingData)s.ReadObject();
        m_targetLocation = (BuildingData)s.ReadObject();
        m_carPath = (PathData)s.ReadObject();
        m_walkPath = (PathData)s.ReadObject();
        m_transportPath = (PathData)s.ReadObject();
        m_pathFindAction = (PathManager.PathFindAction)s.ReadObject();
        m_car = (VehicleData)s.ReadObject();
        m_myCar = (VehicleData)s.ReadObject();
        m_character = (CharacterData)s.ReadObject();
        m_citizenID = s.ReadInt32();
        m_transportIndex = s.ReadInt24();
        m_currentStop = (LineData.Stop)s.ReadObject();
        m_currentTransport = (LineData.Vehicle)s.ReadObject();
        m_departureTime = s.ReadLong64();
        m_currentHappiness = s.ReadInt16();
        m_blameCompany = (CompanyData)s.ReadObject();
        m_happinessReason = (HappinessReason)s.ReadInt8();
        m_dailyPlan = s.ReadUInt32();
        m_methodFilter = s.ReadUInt16();
    }

    /// <summary>
    /// Only forwards to OwnerBase; this class has nothing of its own to adjust after loading.
    /// </summary>
    public override void AfterDeserialize(DataSerializer s)
    {
        base.AfterDeserialize(s);
    }

    /// <summary>
    /// Leaves all fields at their defaults, m_gameState included; Deserialize fills them and sets
    /// m_gameState from the serializer.
    /// </summary>
    public CitizenData()
    {
    }

    // Initialize new random citizen
    public CitizenData(GameState gameState, int id, SocialGroup socialGroup, Gender gender)
    {
        // Builds a citizen that is in no list yet; AddCitizen must follow to count it and file it
        // as homeless and, where its group wants work, unemployed.
        m_gameState = gameState;
        m_citizenID = id;
        m_socialGroup = socialGroup;
        m_gender = gender;
        // Timer 0 with status Init makes the first tick plan a day at once.
        m_timer = 0;
        m_status = Status.Init;
        // 512 is the starting happiness on the -1024 to 1024 scale used by the tick handlers.
        m_currentHappiness = 512;
        // 0x111 sets one bit in each of the walking, car and transport nibbles, so every mode is
        // allowed.
        m_methodFilter = 0x111;
    }

    // Add citizen to global citizens index
    public void AddCitizen()
    {
        // Files a new citizen: it is counted in its group and the city, pushed onto the homeless
        // list and, if its group wants work, onto the unemployed list, then onto the city-wide
        // list. A second call for the same citizen would link it twice.
        CityData cityData = m_gameState.m_cityManager.m_cityData;
        CityData.SocialGroupData groupData = cityData.m_groupData[(int)m_socialGroup];
        // The group count and the city total move together, here and in RemoveCitizen.
        groupData.m_citizenCount++;
        cityData.m_totalCitizenCount++;
        // Pushed at the head of the homeless list, which needs no search; SetHome takes it off
        // when a home is assigned.
        m_nextHomeless = groupData.m_homeless;
        groupData.m_homeless = this;
        groupData.m_homelessCount++;
        // Groups whose m_wantWorkPlace entry is false never join the unemployed list, and
        // SetWorkPlace skips its list search for them under the same test.
        if (m_gameState.m_cityManager.m_wantWorkPlace[(int)m_socialGroup])
        {
            m_nextUnemployed = groupData.m_unemployed;
            groupData.m_unemployed = this;
            groupData.m_unemployedCount++;
            // The unemployment history gets the unemployed count against the group size, for
            // example 30 of 200.
            m_gameState.m_dataManager.GetHistoryData("unemployment", true).SetData(m_socialGroup.ToString(), groupData.m_unemployedCount, groupData.m_citizenCount);
        }
        // The city-wide list has its own counter, m_citizenCount, kept apart from
        // m_totalCitizenCount.
        m_nextCitizen = cityData.m_firstCitizen;
        cityData.m_firstCitizen = this;
        cityData.m_citizenCount++;
        // The population history records the new group size; the second value is 0.
        m_gameState.m_dataManager.GetHistoryData("population", true).SetData(m_socialGroup.ToString(), groupData.m_citizenCount, 0);
    }

    // Remove this citizen
    public void RemoveCitizen()
    {
        // Removed is set before ArrivedAtDestination so that method deletes the car and the own
        // car even when they are parked.
        m_status = Status.Removed;
        // Seed from the ID, used only for the EnterBuilding call inside ArrivedAtDestination.
        ulong s = FixedMath.CalculateSeed(m_citizenID);
        // Ends any trip: gives back stop and vehicle passenger counts, removes the figure and
        // vehicles, and, if a target was set, enters the citizen into it.
        ArrivedAtDestination(ref s);
        CityData cityData = m_gameState.m_cityManager.m_cityData;
        CityData.SocialGroupData groupData = cityData.m_groupData[(int)m_socialGroup];
       
        // Remove citizen from group membership lists
        SetHome(null, false);
        // With false, neither call puts the citizen back on the homeless or unemployed list; each
        // one frees the old building's slot or unlinks the citizen from the list it was on.
        SetWorkPlace(null, false);

        // Decrement citizen count
        groupData.m_citizenCount--;
        // Only the group count and the city total drop; the history then gets the new group size.
        cityData.m_totalCitizenCount--;
        m_gameState.m_dataManager.GetHistoryData("population", true).SetData(m_socialGroup.ToString(), groupData.m_citizenCount, 0);

        // Cleared so no building reference remains after ArrivedAtDestination made the old target
        // the source.
        m_sourceLocation = null;
        m_targetLocation = null;
        // Set again because ArrivedAtDestination ends by setting the status to Init; without this,
        // SimulationTick would plan a new trip instead of returning true.
        m_status = Status.Removed;
    }

    // Get citizen name
    public override string GetName()
    {
        // Seeds with the bitwise complement of the ID, a stream apart from the one seeded with the
        // ID itself for looks; the same citizen always gets the same name.
        ulong s = FixedMath.CalculateSeed(~m_citizenID);
        // Builds a locale key from the gender and an index drawn with bound 30 for the first name,
        // then with bound 51 for the last name, in that order from one seed; only the branch the
        // ternary picks draws a number.
        string first = Locale.Get((m_gender == Gender.Female) ? "NAME_FEMALE_FIRST_" + FixedMath.Random(ref s, 30) : "NAME_MALE_FIRST_" + FixedMath.Random(ref s, 30));
        string last = Locale.Get((m_gender == Gender.Female) ? "NAME_FEMALE_LAST_" + FixedMath.Random(ref s, 51) : "NAME_MALE_LAST_" + FixedMath.Random(ref s, 51));
        // The locale pattern receives the first name as argument 0 and the last name as argument
        // 1.
        return string.Format(Locale.Get("NAME_CITIZEN_PATTERN"), first, last);
    }

    // Get citizen icon
    public void GetIcon(Material material)
    {
        // Same seed as CreateCharacter, and the palette draws below come in the same order, so the
        // portrait's colours match the figure walking in the world.
        ulong s = FixedMath.CalculateSeed(m_citizenID);

        // Get character data
        uint clothColor1 = uint.MaxValue;
        // uint.MaxValue stays for any palette the prefab lacks, and for all four colours when
        // there is no prefab.
        uint skinColor = uint.MaxValue;
        uint hairColor = uint.MaxValue;
        uint clothColor3 = uint.MaxValue;
        if (m_characterPrefab != null)
        {
            if (m_characterPrefab.m_clothPalette1 != null)
                clothColor1 = (uint)m_characterPrefab.m_clothPalette1.m_colors[FixedMath.Random(ref s, (uint)m_characterPrefab.m_clothPalette1.m_colors.Length)];
            // The palette 2 draw is made and thrown away because CreateCharacter draws palette 2
            // at this point; skipping it would shift cloth 3, skin and hair away from the walking
            // figure's colours.
            if (m_characterPrefab.m_clothPalette2 != null)
                FixedMath.Random(ref s, (uint)m_characterPrefab.m_clothPalette2.m_colors.Length);
            if (m_characterPrefab.m_clothPalette3 != null)
                clothColor3 = (uint)m_characterPrefab.m_clothPalette3.m_colors[FixedMath.Random(ref s, (uint)m_characterPrefab.m_clothPalette3.m_colors.Length)];
            if (m_characterPrefab.m_skinPalette != null)
                skinColor = (uint)m_characterPrefab.m_skinPalette.m_colors[FixedMath.Random(ref s, (uint)m_characterPrefab.m_skinPalette.m_colors.Length)];
            if (m_characterPrefab.m_hairPalette != null)
                hairColor = (uint)m_characterPrefab.m_hairPalette.m_colors[FixedMath.Random(ref s, (uint)m_characterPrefab.m_hairPalette.m_colors.Length)];
        }

        // Get number of matching person data
        PersonDataStore[] personDataStores = DataStoreManager.personDataStores;
        // First pass counts the portraits whose group and gender match across all stores, so one
        // can be chosen evenly among them.
        int count = 0;
        foreach (PersonDataStore personDataStore in personDataStores)
        {
            foreach (PersonDataStore.PersonInfo personInfo in personDataStore.m_personInfo)
            {
                if (personInfo.m_socialGroup == m_socialGroup && personInfo.m_gender == m_gender)
                    count++;
            }
        }

        // Pick a random person
        count = FixedMath.Random(ref s, (uint)count);
        // Second pass visits the portraits in the same order and counts the drawn index down; the
        // match where it reaches zero is used. With no match the material is left as it was.
        foreach (PersonDataStore personDataStore in personDataStores)
        {
            foreach (PersonDataStore.PersonInfo personInfo in personDataStore.m_personInfo)
            {
                if (personInfo.m_socialGroup == m_socialGroup && personInfo.m_gender == m_gender)
                {
                    // Check if this is the person to use
                    if (count-- != 0)
                        continue;

                    // Generate visual features
                    int head = FixedMath.Random(ref s, (uint)personInfo.m_head.Length);
                    // All feature draws come in a fixed order from the ID seed, so a citizen gets
                    // the same face each time while the stores hold the same portraits.
                    int hair = FixedMath.Random(ref s, (uint)personInfo.m_hair.Length);
                    int eyes = FixedMath.Random(ref s, (uint)personInfo.m_eyes.Length);
                    int eyeBrows = FixedMath.Random(ref s, (uint)personInfo.m_eyeBrows.Length);
                    int mouth = FixedMath.Random(ref s, (uint)personInfo.m_mouth.Length);
                    int moustaches = FixedMath.Random(ref s, (uint)personInfo.m_moustaches.Length);
                    int nose = FixedMath.Random(ref s, (uint)personInfo.m_nose.Length);
                    int glasses = FixedMath.Random(ref s, (uint)personInfo.m_glasses.Length);
                    int shirt = FixedMath.Random(ref s, (uint)personInfo.m_shirt.Length);

                    // Setup material
                    material.mainTexture = personInfo.m_head[head];
                    // Each mask array is indexed with its texture's index, so m_headMask,
                    // m_hairMask, m_moustachesMask and m_shirtMask must be at least as long as the
                    // matching texture arrays.
                    material.SetTexture("_MaskTex", personInfo.m_headMask[head]);
                    material.SetTexture("_MainTexB", personInfo.m_hair[hair]);
                    material.SetTexture("_MaskTexB", personInfo.m_hairMask[hair]);
                    material.SetTexture("_MainTexC", personInfo.m_eyes[eyes]);
                    material.SetTexture("_MainTexD", personInfo.m_eyeBrows[eyeBrows]);
                    material.SetTexture("_MainTexE", personInfo.m_mouth[mouth]);
                    material.SetTexture("_MainTexF", personInfo.m_moustaches[moustaches]);
                    material.SetTexture("_MaskTexF", personInfo.m_moustachesMask[moustaches]);
                    material.SetTexture("_MainTexG", personInfo.m_nose[nose]);
                    material.SetTexture("_MainTexH", personInfo.m_glasses[glasses]);
                    material.SetTexture("_MainTexI", personInfo.m_shirt[shirt]);
                    material.SetTexture("_MaskTexI", personInfo.m_shirtMask[shirt]);
                    // The four colours fill the shader's masked channels: cloth 1, hair, cloth 3
                    // and skin.
                    material.SetColor("_MaskedColorR1", FixedMath.ConvertColor(clothColor1));
                    material.SetColor("_MaskedColorG0", FixedMath.ConvertColor(hairColor));
                    material.SetColor("_MaskedColorB1", FixedMath.ConvertColor(clothColor3));
                    material.SetColor("_MaskedColorB0", FixedMath.ConvertColor(skinColor));
                    // Returns at the first portrait whose index reached zero.
                    return;
                }
            }
        }
    }
    
    // Set citizen home
    public void SetHome(BuildingData b, bool canSetHomeless)
    {
        // Either gives the current home back to the free-home counters or, if there was none,
        // takes the citizen off the homeless list; then claims b or, if b is null and
        // canSetHomeless is true, pushes the citizen back onto the homeless list. Passing the
        // current home again frees and reclaims it, leaving the counts unchanged.
        CityData cityData = m_gameState.m_cityManager.m_cityData;
        CityData.SocialGroupData groupData = cityData.m_groupData[(int)m_socialGroup];

        // Unlink existing home
        if (m_home != null)
        {
            // Add to free houses
            groupData.m_freeHomesCount++;
            cityData.m_totalFreeHomesCount++;
            // Cleared here, then overwritten with b below.
            m_home = null;
        }
        else
        {
            // Remove from homeless
            CitizenData previous = null;
            // Search with a trailing pointer so a node in the middle can be spliced out; if the
            // citizen is not in the list, nothing changes.
            for (CitizenData c = groupData.m_homeless; c != null; previous = c, c = c.m_nextHomeless)
            {
                if (c == this)
                {
                    // A citizen at the head is unlinked by moving the head; otherwise its
                    // predecessor skips over it.
                    if (previous == null)
                        groupData.m_homeless = m_nextHomeless;
                    else
                        previous.m_nextHomeless = m_nextHomeless;
                    // The link is cleared so a later push starts from a clean node.
                    m_nextHomeless = null;
                    groupData.m_homelessCount--;
                    break;
                }
            }
        }

        // Link new home
        m_home = b;
        // Claiming a home lowers both free-home counters by one, matching the rise when a home is
        // released.
        if (m_home != null)
        {
            // Remove from free houses
            groupData.m_freeHomesCount--;
            cityData.m_totalFreeHomesCount--;
        }
        else if (canSetHomeless)
        {
            // Set to homeless
            m_nextHomeless = groupData.m_homeless;
            // Pushed at the head of the homeless list. RemoveCitizen passes false, so a removed
            // citizen ends on no list.
            groupData.m_homeless = this;
            groupData.m_homelessCount++;
        }
    }

    // Set citizen workplace
    public void SetWorkPlace(BuildingData b, bool canSetUnemployed)
    {
        // Same shape as SetHome for work: release the old work place or unlink from the unemployed
        // list, then claim b or list the citizen as unemployed; groups that do not want work skip
        // both list steps.
        CityData cityData = m_gameState.m_cityManager.m_cityData;
        CityData.SocialGroupData groupData = cityData.m_groupData[(int)m_socialGroup];

        // Unlink existing work
        if (m_workPlace != null)
        {
            // Add to free work places
            groupData.m_freeWorkPlacesCount++;
            cityData.m_totalFreeWorkPlacesCount++;
            m_workPlace = null;
        }
        else if (m_gameState.m_cityManager.m_wantWorkPlace[(int)m_socialGroup])
        {
            // Remove from unemployed
            CitizenData previous = null;
            // Linear search with a trailing pointer, as in SetHome; nothing changes if the citizen
            // is not listed.
            for (CitizenData c = groupData.m_unemployed; c != null; previous = c, c = c.m_nextUnemployed)
            {
                if (c == this)
                {
                    if (previous == null)
                        groupData.m_unemployed = m_nextUnemployed;
                    else
                        previous.m_nextUnemployed = m_nextUnemployed;
                    m_nextUnemployed = null;
                    groupData.m_unemployedCount--;
                    break;
                }
            }
        }

        // Link new work
        m_workPlace = b;
        // Claiming a work place lowers the group and city free counts, matching the rise on
        // release.
        if (m_workPlace != null)
        {
            // Remove from free work places
            groupData.m_freeWorkPlacesCount--;
            cityData.m_totalFreeWorkPlacesCount--;
        }
        else if (canSetUnemployed && m_gameState.m_cityManager.m_wantWorkPlace[(int)m_socialGroup])
        {
            // Set to unemployed
            m_nextUnemployed = groupData.m_unemployed;
            // Pushed at the head of the unemployed list.
            groupData.m_unemployed = this;
            groupData.m_unemployedCount++;
        }
        // The unemployment history is written on every call, whether or not anything changed.
        m_gameState.m_dataManager.GetHistoryData("unemployment", true).SetData(m_socialGroup.ToString(), groupData.m_unemployedCount, groupData.m_citizenCount);
    }

    // Get closest road position given a point
    private static bool GetClosestRoadPosition(FixedVector3D p, FixedBounds3D bounds, RoadData r, out long distance2, out int offset, out int lane, bool walk)
    {
        // Scans each segment of road r whose bounds overlap the search box, sampling its curve at
        // 32 points and measuring the squared distance from p to each chord; the nearest chord not
        // on a bridge or in a tunnel wins. -1 marks that no chord has been accepted yet.
        long closestDistance2 = -1;
        int closestSegment = -1;
        int closestSegmentPart = -1;

        // Find closest segment
        for (int i = 0; i < r.m_segments.Length; i++)
        {
            // Segments outside the search box are skipped, so only the parts of the road near p
            // are measured.
            RoadSegmentData s = r.m_segments[i];

            // Bounding check
            if (!s.m_bounds.Overlap(bounds))
                continue;

            // p3 holds the previous sample and starts at the curve's first control point.
            FixedVector3D p3 = s.m_v1;
            // The Bezier parameter j << 10 runs from 1024 to 32768 in 32 steps, the same
            // 32768-per-segment scale the packed offset uses below.
            for (int j = 1; j <= 32; j++)
            {
                // Bit j - 1 of the bridge and tunnel masks belongs to the chord ending at this
                // sample; chords with either bit set are never chosen.
                FixedVector3D p4 = FixedMath.BezierPosition3D(s.m_v1, s.m_v2, s.m_v3, s.m_v4, j << 10);

                // Skip bridges and tunnels
                if (((s.m_bridgeMask >> (j - 1)) & 1u) == 0u && ((s.m_tunnelMask >> (j - 1)) & 1u) == 0u)
                {
                    // Get distance
                    long segmentDistance2 = FixedMath.DistanceFromSegmentSq2D(new FixedVector2D(p4.x - p3.x, p4.z - p3.z), new FixedVector2D(p3.x - p.x, p3.z - p.z));
                    // The height difference between p and the chord's mid height is squared and
                    // added, so a road on another level counts as farther away.
                    long dy = ((p4.y + p3.y) >> 1) - p.y;
                    segmentDistance2 += dy * dy;

                    // Keep the closest one
                    if (closestDistance2 == -1 || segmentDistance2 < closestDistance2)
                    {
                        // Only a strictly smaller distance replaces the current best, so ties keep
                        // the earlier chord.
                        closestDistance2 = segmentDistance2;
                        closestSegment = i;
                        closestSegmentPart = j;
                    }
                }

                // Advanced for skipped chords too, so the next chord starts at the right sample.
                p3 = p4;
            }
        }

        // From here the chosen chord is measured again to find where p projects onto it.
        if (closestSegment != -1)
        {
            RoadSegmentData s = r.m_segments[closestSegment];

            // Calculate nearest lane and segment position
            FixedVector3D p2 = FixedMath.BezierPosition3D(s.m_v1, s.m_v2, s.m_v3, s.m_v4, (closestSegmentPart - 1) << 10);
            FixedVector3D p3 = FixedMath.BezierPosition3D(s.m_v1, s.m_v2, s.m_v3, s.m_v4, closestSegmentPart << 10);
            FixedVector3D d = p3 - p2;
            FixedVector3D e = p - p2;
            // A chord of length 0 is given length 1 so the division below cannot divide by zero.
            long p2d = FixedMath.VectorLength3D(d);
            if (p2d == 0)
                p2d = 1;
            // Dot product of the chord with the vector from its start to p.
            long qd = (long)d.x * (long)e.x + (long)d.y * (long)e.y + (long)d.z * (long)e.z;
            // The projection as a fraction of the chord in 1024ths, clamped to the chord. Example:
            // chord (100, 0, 0) and p 25 units along it give 2500 * 1024 / 10000 = 256, a quarter
            // of the way.
            int t = Mathf.Clamp((int)((qd << 10) / (p2d * p2d)), 0, 1024);
            distance2 = closestDistance2;
            // Packs the segment index times 32768, the chord start (part - 1) * 1024, and t.
            // Example: segment 2, part 5, t 256 give 65536 + 4096 + 256 = 69888.
            offset = (closestSegment << 15) + ((closestSegmentPart - 1) << 10) + t;
            // The chord turned 90 degrees in the XZ plane; the sign of its dot product with e
            // tells which side of the road p lies on.
            FixedVector2D tangent = new FixedVector2D(d.z, -d.x);
            qd = (long)tangent.x * (long)e.x + (long)tangent.z * (long)e.z;
            // Walking picks one of the last two lanes and driving the first or the last of the
            // m_laneCountA + m_laneCountB driving lanes, each chosen by that side.
            if (walk)
                lane = qd < 0 ? r.m_lanes.Length - 1 : r.m_lanes.Length - 2;
            else
                lane = qd < 0 ? r.m_type.m_laneCountA + r.m_type.m_laneCountB - 1 : 0;

            return true;
        }

        // No chord found: zeroed outputs and false, so callers skip this road.
        distance2 = 0;
        offset = 0;
        lane = 0;
        return false;
    }

    // Try to find good car path destination
    public static bool FindRoadPosition(GameState gameState, int citizenID, ref ulong seed, PlacementData target, out PathManager.Segment segment1, out PathManager.Segment segment2, out int offset1, out int offset2, out int lane1, out int lane2, bool walk)
    {
        // Calculate maximum search distance
        FixedVector3D pos;
        // Walking searches around a door of the target, with the stop's catchment area as radius
        // for a stop, 0x7800 for a building and 0x25800 otherwise; driving searches 0x19000 around
        // the target's position. The result is up to two segment ends for one road position, with
        // offsets and lanes.
        int searchDistance;
        if (walk)
        {
            // The door comes from a seed of the citizen ID, the same seed used when leaving and
            // entering buildings, so the search starts at the door the citizen really uses.
            ulong s = FixedMath.CalculateSeed(citizenID);
            pos = target.GetDoorPosition(ref s);
            if (target is StopData)
                searchDistance = (int)((StopData)target).m_prefabObject.GetCatchmentArea();
            else if (target is BuildingData)
                searchDistance = 0x7800;
            else
                searchDistance = 0x25800;
        }
        else
        {
            pos = target.m_position;
            searchDistance = 0x19000;
        }
        // Box of the chosen radius in X and Z and a fixed 0x19000 up and down.
        FixedBounds3D boundingBox = new FixedBounds3D();
        boundingBox.minX = pos.x - searchDistance;
        boundingBox.minY = pos.y - 0x19000;
        boundingBox.minZ = pos.z - searchDistance;
        boundingBox.maxX = pos.x + searchDistance;
        boundingBox.maxY = pos.y + 0x19000;
        boundingBox.maxZ = pos.z + searchDistance;

        // Find closest road
        ObjectData instanceList = gameState.m_objectManager.GetLargeObjects(boundingBox);
        // Outputs are set before the search so they are defined when nothing is found.
        segment1 = null;
        segment2 = null;
        offset1 = 0;
        offset2 = 0;
        lane1 = 0;
        lane2 = 0;
        // -1 for none yet; the null test on the segments below also accepts the first usable road
        // whatever its distance.
        long closestDistance = -1;
        ObjectData nextInstance;
        // The large-object query returns a chain linked through m_tempNext. Each link is cleared
        // as it is walked, so the loop reads the next pointer first and never breaks out early,
        // leaving the shared field empty for the next query.
        for (ObjectData instance = instanceList; instance != null; instance = nextInstance)
        {
            nextInstance = instance.m_tempNext;
            instance.m_tempNext = null;
            if (instance is RoadData)
            {
                RoadData r = (RoadData)instance;

                // Ignore roads that are occupied by a building unless the road owns it
                if (r.m_placementData != null && r.m_placementData.m_objectID != 0 && r.m_placementData != target)
                    continue;

                // Ignore if we can't drive on the road
                if (!walk && !r.AllowPrivateCars())
                    continue;

                // Calculate closest road segment
                long distance;
                int offset;
                int lane;
                // Roads with no usable chord near the target are skipped.
                if (!GetClosestRoadPosition(pos, boundingBox, r, out distance, out offset, out lane, walk))
                    continue;
                // For driving, the distance becomes a random draw between distance >> 11 and
                // distance >> 9, so among roads at similar distance the choice varies. Example:
                // 1,048,576 gives a draw between 512 and 2048.
                if (!walk)
                    distance = FixedMath.Random(ref seed, (int)(distance >> 11), (int)(distance >> 9));

                // Keep closest road
                if (distance < closestDistance || (segment1 == null && segment2 == null))
                {
                    // Walking keeps both walking segments of the road at the same offset and lane;
                    // at least one of them must exist.
                    if (walk)
                    {
                        PathManager.Segment s1 = r.m_walkSegmentA;
                        PathManager.Segment s2 = r.m_walkSegmentB;
                        if (s1 != null || s2 != null)
                        {
                            segment1 = s1;
                            segment2 = s2;
                            offset1 = offset;
                            offset2 = offset;
                            lane1 = lane;
                            lane2 = lane;
                            closestDistance = distance;
                        }
                    }
                    else
                    {
                        // Driving lanes below m_laneCountA belong to segment A, the rest to
                        // segment B; only the segment of the chosen lane is kept.
                        PathManager.Segment s = (lane < r.m_type.m_laneCountA) ? r.m_roadSegmentA : r.m_roadSegmentB;
                        if (s != null)
                        {
                            segment1 = s;
                            segment2 = null;
                            offset1 = offset;
                            offset2 = 0;
                            lane1 = lane;
                            lane2 = 0;
                            closestDistance = distance;
                        }
                    }
                }
            }
        }

        // Adjust offsets
        if (segment1 != null)
        {
            // The lane of the first segment decides how the packed offset becomes a position along
            // it, converted by VehicleData.TransferSegmentPos.
            RoadLane lane = ((RoadPathSegment)segment1).m_road.m_lanes[lane1];
            // Lanes longer than 8192 keep the position clamped 4096 from either end, e.g. 4096 to
            // 15904 on a lane of 20000; shorter lanes use the midpoint.
            if (lane.m_length > 8192)
            {
                offset1 = VehicleData.TransferSegmentPos(offset1, lane);
                // Driving also moves the position by a random amount of up to 32768 either way
                // before clamping.
                if (!walk)
                    offset1 = FixedMath.Random(ref seed, offset1 - 32768, offset1 + 32768);
                offset1 = Mathf.Clamp(offset1, 4096, lane.m_length - 4096);
            }
            else
                offset1 = lane.m_length >> 1;
        }
        if (segment2 != null)
        {
            // The second segment's position is measured from the other end, lane length minus the
            // converted position, under the same clamp and midpoint rule.
            RoadLane lane = ((RoadPathSegment)segment2).m_road.m_lanes[lane2];
            if (lane.m_length > 8192)
                offset2 = Mathf.Clamp(lane.m_length - VehicleData.TransferSegmentPos(offset2, lane), 4096, lane.m_length - 4096);
            else
                offset2 = lane.m_length >> 1;
        }

        // Make sure we found something to work with
        return segment1 != null || segment2 != null;
    }

    // Car callback
    private void ArrivedAtDestination(ref ulong seed)
    {
        // Happiness goes back to 0 with no company, so no reputation is shifted.
        SetHappiness(0, null, HappinessReason.None);
        // Clearing the stop and the transport gives back the passenger counts they hold.
        SetCurrentStop(null);
        SetCurrentTransport(null);

        // Walk destroy
        if (m_character != null)
        {
            // The walking figure is taken out of the world.
            m_gameState.m_objectManager.RemoveCharacter(m_character);
            m_character = null;
        }

        // Car destroy
        if (m_car != null)
        {
            // The car in use is deleted unless it is the own car, parked, and the citizen is not
            // being removed; a parked own car stays for later trips.
            if (m_status == Status.Removed || m_car.m_errorState != VehicleData.ErrorState.Parked || m_car != m_myCar)
            {
                m_gameState.m_objectManager.RemoveVehicle(m_car);
                // If the deleted car was the own car, the own-car reference goes too.
                if (m_myCar == m_car)
                    m_myCar = null;
            }
            // m_car is cleared either way; a kept car lives on only in m_myCar.
            m_car = null;
        }

        // Car destroy
        if (m_myCar != null)
        {
            // An own car that is not parked, or any own car of a removed citizen, is deleted.
            if (m_status == Status.Removed || m_myCar.m_errorState != VehicleData.ErrorState.Parked)
            {
                m_gameState.m_objectManager.RemoveVehicle(m_myCar);
                m_myCar = null;
            }
        }

        // Normal arrival
        if (m_targetLocation != null)
        {
            // Travel time since the mode was chosen. Only positive durations are recorded, in
            // whole minutes: 45.5 minutes of ticks is recorded as 45.
            long travelTime = m_gameState.m_simulationTime.Ticks - m_departureTime;
            if (travelTime > 0)
            {
                string socialGroupString = m_socialGroup.ToString();
                // Trip time is recorded in minutes.
                m_gameState.m_dataManager.GetHistoryData("trip-time", true).AddData(socialGroupString, (int)(travelTime / TimeSpan.TicksPerMinute), 1);
            }
            // The citizen enters the target building, the counterpart of ExitBuilding when a trip
            // starts.
            m_targetLocation.EnterBuilding(ref seed);
        }

        // Destination becomes the new source
        m_sourceLocation = m_targetLocation;
        // The old target becomes the source, so the next trip starts from here.
        m_targetLocation = null;

        // Clear paths
        PathData.ClearPath(ref m_transportPath);
        // ClearPath empties each PathData and nulls the field through ref.
        PathData.ClearPath(ref m_walkPath);
        PathData.ClearPath(ref m_carPath);
        // A request still pending is dropped without being collected.
        m_pathFindAction = null;
        m_transportIndex = 0;
        // Init with timer 0 makes the next tick plan the next trip at once.
        m_status = Status.Init;
        m_timer = 0;
    }

    // Simulation tick
    public bool SimulationTick(uint frame, ref ulong seed)
    {
        // Runs the handler for the current status. It returns true only in the Removed state,
        // since every handler returns false.
        try
        {
            switch (m_status)
            {
                case Status.Init:
                    return TickInit(frame, ref seed);
                case Status.Idle:
                    return TickIdle(frame, ref seed);
               
                case Status.InitWalking:
                    return TickInitWalking(frame, ref seed);
                case Status.Walking:
                    return TickWalking(frame, ref seed);

                case Status.InitDriving:
                    return TickInitDriving(frame, ref seed);
                case Status.WalkDriving:
                    return TickWalkDriving(frame, ref seed);
                case Status.Driving:
                    return TickDriving(frame, ref seed);

                case Status.InitTransport:
                    return TickInitTransport(frame, ref seed);
                case Status.WalkTransport:
                    return TickWalkTransport(frame, ref seed);
                case Status.Transport:
                    return TickTransport(frame, ref seed);
                
                // A removed citizen does nothing and reports true.
                case Status.Removed:
                    return true;
            }
        }
        catch (System.Exception e)
        {
            // An exception from any handler is logged with its stack trace through AllaNia.Error
            // and the citizen is removed, instead of the exception reaching the caller.
            AllaNia.Error(LogLevel.Core, e.Message + "\n" + e.StackTrace);
            RemoveCitizen();
        }
        // Also reached after an exception, so a citizen removed there reports false on this tick
        // and true from the next one.
        return false;
    }

    // Initialize citizen AI
    private bool TickInit(uint frame, ref ulong seed)
    {
        // Wait
        if (m_timer-- > 0)
            return false;

        // Determine car probability
        if (m_vehiclePrefab == null)
        {
            // The car test uses bits 11 to 18 of the ID, scaled from 0..255 to 0..996093, so it is
            // fixed per citizen. The citizen gets a car while this is below CarProbability times
            // m_privateCarMultiplier times m_privateMotoring. Example: bits worth 128 give 500000,
            // so a BlueCollar needs the two multipliers' product above 12500.
            int uniformUnit = ((m_citizenID >> 11) & 0xFF) * 1000000 >> 8;
            if (uniformUnit < CarProbability[(int)m_socialGroup] * m_gameState.m_cityManager.m_cityData.m_privateCarMultiplier * m_gameState.m_privateMotoring)
                m_vehiclePrefab = m_gameState.m_cityManager.GetVehicle(m_socialGroup, ref seed);
        }
        else
        {
            // Reverse test for a citizen who has a car: it is dropped when the multipliers fall so
            // the unit is no longer below the threshold. As the unit depends only on the ID, the
            // outcome changes only with the multipliers.
            int uniformUnit = ((m_citizenID >> 11) & 0xFF) * 1000000 >> 8;
            if (uniformUnit >= CarProbability[(int)m_socialGroup] * m_gameState.m_cityManager.m_cityData.m_privateCarMultiplier * m_gameState.m_privateMotoring)
                m_vehiclePrefab = null;
        }

        // Determine character data
        if (m_characterPrefab == null)
            m_characterPrefab = m_gameState.m_cityManager.GetCharacter(m_socialGroup, m_gender, ref seed);

        // Start from current location or home
        BuildingData currentLocation = m_sourceLocation ?? m_home;

        // Get daily activity
        // Plan values: 1 go home, 2 go to work, 3 go to a leisure site, 4 trip with the work place vehicle, 0 or 7 plan a new day
        DayOfWeek day = m_gameState.m_simulationTime.DayOfWeek;
        // This is the second of the day, from .NET ticks.
        int secondOfDay = (int)((m_gameState.m_simulationTime.Ticks % TimeSpan.TicksPerDay) / TimeSpan.TicksPerSecond);
        // Takes the next 3-bit code off the plan; after the shift the following code sits in the
        // low bits. Example: plan 1994 yields 2 and leaves 249, whose low code is 1.
        int currentPlan = (int)(m_dailyPlan & 0x7);
        m_dailyPlan >>= 3;
        // 0 is an empty plan and 7 the end marker; both start a new day.
        if (currentPlan == 0 || currentPlan == 7)
        {
            // Plan a new day
            if (currentLocation != m_home)
            {
                // Go straight home
                currentPlan = 1;
                // Away from home the citizen goes home first. uint.MaxValue makes every remaining
                // code 7, so the pop after the home trip plans a new day.
                m_dailyPlan = uint.MaxValue;
                // A short wait of 10 before the home trip is set up.
                m_timer = 10;
            }
            else
            {
                // After a 7, the low 3 bits hold the day after the one the finished plan was made
                // for. If that equals tomorrow, the finished plan was today's, so the new one is
                // for tomorrow. Example: a plan made on Monday stores 2; popped on Monday, (1 + 1)
                // % 7 = 2 matches. currentPlan != 0 keeps an empty plan, whose bits read 0, from
                // matching on a Saturday, where (6 + 1) % 7 is 0.
                bool skipWorkday = ((m_dailyPlan & 0x7) == (uint)((int)day + 1) % 7) && currentPlan != 0;
                // Seconds from now until the first departure; a whole day is added below when
                // planning for tomorrow.
                int workdiesAhead = 0;
                if (skipWorkday)
                    day = (DayOfWeek)(((int)day + 1) % 7);

                // Number of trips for the day
                int timesToLeaveDay;
                // Number of trips, drawn with bounds 2 and 3 on Sunday, 3 and 6 on Friday, and 2
                // and 5 on other days.
                if (day == DayOfWeek.Sunday)
                    timesToLeaveDay = FixedMath.Random(ref seed, 2, 3);
                else if (day == DayOfWeek.Friday)
                    timesToLeaveDay = FixedMath.Random(ref seed, 3, 6);
                else
                    timesToLeaveDay = FixedMath.Random(ref seed, 2, 5);

                // Decide whether to go to work today
                bool wantWorkplace = m_gameState.m_cityManager.m_wantWorkPlace[(int)m_socialGroup];
                // For groups that do not want work, && skips the draw, so those citizens use one
                // random number fewer from here on.
                if (day == DayOfWeek.Sunday)
                    wantWorkplace = wantWorkplace && FixedMath.Random(ref seed, 10) == 0; // Work on Sunday is unusual
                else if (day == DayOfWeek.Saturday)
                    wantWorkplace = wantWorkplace && FixedMath.Random(ref seed, 10) < 2; // Work on Saturday is somewhat unusual
                else
                    wantWorkplace = wantWorkplace && FixedMath.Random(ref seed, 10) < 9; // Work on weekdays is usual
               
                // Insert activity plan
                int skipDaysAhead = 0;
                // skipDaysAhead counts filled slots: slot k uses bits 3k to 3k + 2, and each write
                // uses the count and then raises it.
                m_dailyPlan = 0;
                // Work days: either work first or a leisure trip then work; either way, half the
                // time a work-vehicle trip and a return to work follow and the trip count grows by
                // 2 for them. Departure is 28800 seconds into the day plus the product of three
                // draws in -32..32, which reaches 32768 seconds either way but mostly stays near
                // 0.
                if (wantWorkplace)
                {
                    // Go to work first, or visit a leisure site before work
                    if (timesToLeaveDay - skipDaysAhead == 2 || FixedMath.Random(ref seed, 10) < 9)
                    {
                        // Work goes first for certain when exactly 2 trips are planned, otherwise
                        // on a draw below 9 with bound 10.
                        m_dailyPlan |= (uint)(2 << (skipDaysAhead++ * 3));
                        if (FixedMath.Random(ref seed, 2) == 0)
                        {
                            m_dailyPlan |= (uint)(4 << (skipDaysAhead++ * 3));
                            m_dailyPlan |= (uint)(2 << (skipDaysAhead++ * 3));
                            timesToLeaveDay += 2;
                        }
                    }
                    else
                    {
                        // A leisure trip before work.
                        m_dailyPlan |= (uint)(3 << (skipDaysAhead++ * 3));
                        m_dailyPlan |= (uint)(2 << (skipDaysAhead++ * 3));
                        if (FixedMath.Random(ref seed, 2) == 0)
                        {
                            m_dailyPlan |= (uint)(4 << (skipDaysAhead++ * 3));
                            m_dailyPlan |= (uint)(2 << (skipDaysAhead++ * 3));
                            timesToLeaveDay += 2;
                        }
                    }

                    // Go home after work if needed
                    if (timesToLeaveDay - skipDaysAhead == 1 || (timesToLeaveDay - skipDaysAhead > 2 && FixedMath.Random(ref seed, 10) < 7))
                        m_dailyPlan |= (uint)(1 << (skipDaysAhead++ * 3));

                    // Leave for work around 8 am
                    workdiesAhead = 28800 + (FixedMath.Random(ref seed, -32, 32) * FixedMath.Random(ref seed, -32, 32) * FixedMath.Random(ref seed, -32, 32)) - secondOfDay;
                }
                else
                {
                    // Leave around noon
                    workdiesAhead = 43200 + (FixedMath.Random(ref seed, -128, 128) * FixedMath.Random(ref seed, -256, 256)) - secondOfDay;
                }

                // Fill rest of day with leisure trips
                for (; timesToLeaveDay > skipDaysAhead; )
                {
                    // Each leisure trip may be followed by a trip home: always when exactly one
                    // slot remains, and half the time when more than 2 remain; the loop ends once
                    // the slots reach the trip count.
                    m_dailyPlan |= (uint)(3 << (skipDaysAhead++ * 3));
                    if (timesToLeaveDay - skipDaysAhead == 1 || (timesToLeaveDay - skipDaysAhead > 2 && FixedMath.Random(ref seed, 10) < 5))
                        m_dailyPlan |= (uint)(1 << (skipDaysAhead++ * 3));
                }

                // Mark the end of the plan and the next day
                m_dailyPlan |= (uint)(7 << (skipDaysAhead++ * 3));
                // The end marker 7 and then the next day number close the plan. m_dailyPlan has
                // room for ten whole 3-bit slots, these two included.
                m_dailyPlan |= (uint)(((int)day + 1) % 7 << (skipDaysAhead++ * 3));

                // Wait until it is time to leave
                if (skipWorkday)
                    workdiesAhead += 24 * 60 * 60;
                // Without work the departure was set to 43200 seconds plus the product of draws in
                // -128..128 and -256..256. Seconds become timer steps as seconds * 10^7 /
                // m_frameTimeSpan >> 6, at least 10, so a departure time already past leads to
                // leaving after 10. Example: 3600 seconds with a frame span of 166666 give 216000
                // >> 6 = 3375.
                m_timer = Mathf.Max(10, (int)((long)workdiesAhead * 10000000L / m_gameState.m_frameTimeSpan >> 6));
            }
        }
        else
        {
            // A plan is under way: set the wait before the trip just taken from it.
            int s = 0;
            // At work with a next trip that is neither to work nor by work vehicle, the citizen
            // stays until about 57600 seconds into the day with the three-draw spread; if that is
            // more than 14 hours away, e.g. computed at 01:00, the wait drops to 0 and ends as the
            // minimum of 10.
            if (currentLocation == m_workPlace && currentPlan != 2 && currentPlan != 4)
            {
                s = 57600 + FixedMath.Random(ref seed, -32, 32) * FixedMath.Random(ref seed, -32, 32) * FixedMath.Random(ref seed, -32, 32) - secondOfDay;
                if (s > 14 * 60 * 60)
                    s = 0;
            }
            else
            {
                // Elsewhere the stay is 1800 seconds plus the product of two draws in 0..128, up
                // to 16384 seconds more.
                s = 1800 + FixedMath.Random(ref seed, 0, 128) * FixedMath.Random(ref seed, 0, 128);
            }
            // Same seconds-to-steps conversion as above.
            m_timer = Mathf.Max(10, (int)((long)s * 10000000L / m_gameState.m_frameTimeSpan >> 6));
        }

        // Determine destination
        BuildingData destination = null;
        // A new day planned at home leaves currentPlan at 0 or 7, which no case matches, so no
        // trip is set up and the citizen only waits out m_timer.
        switch (currentPlan)
        {
            case 1:
                // Go home
                destination = m_home;
                // Home and leisure trips allow every mode again, clearing a 0x20 left by a
                // work-vehicle trip.
                m_methodFilter = 0x111;
                break;

            case 2:
                // Go to work
                destination = m_workPlace;
                // don't reset m_methodFilter, to heed m_workPlace.m_prefabObject.m_vehiclePrefab
                break;

            case 3:
                // Go to a random leisure site
                int randomNumber = FixedMath.Random(ref seed, 3u);
                // One of the group's three current leisure sites, chosen with a draw of bound 3.
                if (randomNumber == 0)
                {
                    destination = m_gameState.m_cityManager.m_cityData.m_groupData[(int)m_socialGroup].m_nextLeisureSite;
                    m_methodFilter = 0x111;
                }
                else if (randomNumber == 1)
                {
                    destination = m_gameState.m_cityManager.m_cityData.m_groupData[(int)m_socialGroup].m_nextLeisureSite2;
                    m_methodFilter = 0x111;
                }
                else
                {
                    destination = m_gameState.m_cityManager.m_cityData.m_groupData[(int)m_socialGroup].m_nextLeisureSite3;
                    m_methodFilter = 0x111;
                }
                break;

            // A work-vehicle trip needs a vehicle prefab at the work place, the city's target
            // table, and a draw below the prefab's m_vehicleProbability out of 100.
            case 4:
                // Trip with the work place vehicle
                if (m_workPlace != null && m_workPlace.m_prefabObject.m_vehiclePrefab != null && m_gameState.m_cityManager.m_cityData.m_nextTargetBuildings != null &&
                    FixedMath.Random(ref seed, 100) < m_workPlace.m_prefabObject.m_vehicleProbability)
                {
                    int areaTypeMask = (int)m_workPlace.m_prefabObject.m_vehiclePrefab.m_areaTypes;

                    // Pick random supported area
                    int areaTypeCount = 0;
                    // Counts the set bits among the low 12 of the area mask.
                    for (int i = 0; i < 12; i++)
                        if ((areaTypeMask & (1 << i)) != 0)
                            areaTypeCount++;

                    if (areaTypeCount != 0)
                    {
                        // Pick the n'th supported area
                        int n = 0;
                        // Draws an index among the set bits and finds that bit. Example: mask
                        // 0b1010 has 2 set bits, and a draw of 1 selects bit 3.
                        areaTypeCount = FixedMath.Random(ref seed, (uint)areaTypeCount);
                        for (int i = 0; i < 12; i++)
                        {
                            if ((areaTypeMask & (1 << i)) != 0)
                            {
                                if (areaTypeCount-- == 0)
                                {
                                    n = i;
                                    break;
                                }
                            }
                        }

                        // Fetch building instance
                        int j = FixedMath.Random(ref seed, 4u);
                        // The target table's row is the area bit found and its column a draw of
                        // bound 4. The filter becomes 0x20 only for a real destination other than
                        // the current place; otherwise the earlier filter stays and no trip is set
                        // up below.
                        destination = m_gameState.m_cityManager.m_cityData.m_nextTargetBuildings[n, j];

                        // Use only the work vehicle for valid destinations
                        if (destination != null && destination != currentLocation && destination.m_objectID != 0)
                            m_methodFilter = 0x20;
                    }
                }
                break;
        }

        // Check again soon if not placed yet
        if (m_sourceLocation == null)
            m_timer = 10;

        // Setup job
        if (currentLocation != null && destination != null && destination != currentLocation && destination.m_objectID != 0)
        {
            // Go to current location unless one is set
            if (m_sourceLocation == null)
            {
                // On the first trip the citizen is first entered into its starting building, so
                // the later ExitBuilding has a matching entry.
                m_sourceLocation = currentLocation;
                m_sourceLocation.EnterBuilding(ref seed);
            }

            // Now go to the destination
            m_targetLocation = destination;
            // Idle counts the remaining timer down and prepares the trip in its last steps.
            m_status = Status.Idle;
        }
        return false;
    }

    // Idle for a while
    private bool TickIdle(uint frame, ref ulong seed)
    {
        // Pre-decrement and switch: the last steps of the wait prepare the trip. At 5 the
        // transport request is made, at 4 it is collected and a car request made, at 3 that is
        // collected and a walk request made, at 2 the walk route is collected, and at 0 the mode
        // is chosen. Step 1 and steps above 5 do nothing.
        switch (--m_timer)
        {
            case 5:
                // Try public transport
                if (m_sourceLocation != null && m_targetLocation != null && (m_methodFilter & 0xF00) != 0)
                {
                    int len;
                    // Stops near the source come back as a chain through m_tempNext with its
                    // length in len; each link is cleared while it is copied.
                    LineData.Stop sourceStops = m_gameState.m_transportManager.GetStops(m_sourceLocation.m_position, 0, out len);
                    PathManager.PathFindAction.SegmentItem[] startSegment = new PathManager.PathFindAction.SegmentItem[len];

                    len = 0;
                    LineData.Stop nextStop;
                    for (var stop = sourceStops; stop != null; stop = nextStop)
                    {
                        nextStop = stop.m_tempNext;
                        stop.m_tempNext = null;
                        startSegment[len].m_segment = stop.m_segment;
                        // Start items carry -1 minus twice the straight distance from the building
                        // to the stop; end items below carry plus twice the distance from the stop
                        // to the target.
                        startSegment[len].m_offset = -1 - FixedMath.VectorLength3D(m_sourceLocation.m_position - ((PlacementData)stop.m_stop).m_position) * 2;
                        len++;
                    }
                    // len is reused for the number of stops near the target.
                    LineData.Stop targetStops = m_gameState.m_transportManager.GetStops(m_targetLocation.m_position, 0, out len);
                    PathManager.PathFindAction.SegmentItem[] endSegment = new PathManager.PathFindAction.SegmentItem[len];
                    len = 0;
                    for (var stop = targetStops; stop != null; stop = nextStop)
                    {
                        nextStop = stop.m_tempNext;
                        stop.m_tempNext = null;
                        // For each target stop, its position in its line gives the previous stop,
                        // wrapping round; that stop's segment is the leg arriving here. Example: a
                        // stop at index 0 of 5 takes index (0 + 5 - 1) % 5 = 4.
                        if (stop.m_line.m_stops != null)
                        {
                            for (int i = 0; i < stop.m_line.m_stops.Length; i++)
                            {
                                if (stop.m_line.m_stops[i] == stop)
                                {
                                    LineData.Stop prev = stop.m_line.m_stops[(i + stop.m_line.m_stops.Length - 1) % stop.m_line.m_stops.Length];
                                    endSegment[len].m_segment = prev.m_segment;
                                    // The distance is measured from the target location, and
                                    // only stops found on their line get a segment.
                                    // endSegment can keep empty items.
                                    endSegment[len].m_offset = FixedMath.VectorLength3D(m_targetLocation.m_position - ((PlacementData)stop.m_stop).m_position) * 2;
                                }
                            }
                        }
                        len++;
                    }

                    // A request is made only when stops exist at both ends; it uses the group's
                    // quality and money weights and goes to queue 3.
                    if (startSegment.Length != 0 && endSegment.Length != 0)
                    {
                        m_pathFindAction = new PathManager.PathFindAction(0, 0x19000, (uint)QualityImportance[(int)m_socialGroup], (uint)MoneyImportance[(int)m_socialGroup], startSegment, endSegment, seed);
                        m_gameState.m_pathManager.AddAction(3, m_pathFindAction);
                        // The route record is stamped with the request time, which
                        // TickInitTransport later compares with line edit times.
                        m_transportPath = new PathData(m_gameState.m_simulationTime.Ticks);
                    }
                }
                break;

            case 4:
                // Get path
                if (m_pathFindAction != null)
                {
                    // Counts ticks on which the transport result was not ready yet; WaitUntilReady
                    // then blocks until it is.
                    if (!m_pathFindAction.IsReady())
                        m_gameState.m_transportPathFindWaitCount++;
                    m_pathFindAction.WaitUntilReady();
                    // A result that is not a segment array leaves m_path null, which removes
                    // public transport from the choice.
                    m_transportPath.m_path = m_pathFindAction.m_result as PathManager.Segment[];
                    m_transportPath.m_length = m_pathFindAction.m_length;
                    // The result is taken off the request before the request is dropped.
                    m_pathFindAction.m_result = null;
                    m_pathFindAction = null;
                }

                // Try car
                if (m_sourceLocation != null && m_targetLocation != null)
                {
                    // The car branch runs when the citizen has a car or the trip is restricted to
                    // the work vehicle, and the car nibble allows driving at all.
                    if ((m_vehiclePrefab != null || (m_methodFilter & 0xF0) == 0x20) && (m_methodFilter & 0xF0) != 0)
                    {
                        PathManager.Segment segment1 = null, segment2 = null, endSegment1 = null, endSegment2 = null;
                        int offset1, offset2, endOffset1, endOffset2, lane1, lane2, endLane1, endLane2;

                        bool canPath = false;
                        // With a car already in use, the route starts from the last segment of its
                        // path at its current lane and segment position, with no second start
                        // (lane2 -1).
                        if (m_car != null)
                        {
                            canPath = m_car.m_path != null && m_car.m_path.Length > 0;
                            segment1 = canPath ? m_car.m_path[m_car.m_path.Length - 1] : null;
                            segment2 = null;
                            offset1 = m_car.m_frameData2.m_segmentPos;
                            offset2 = 0;
                            lane1 = m_car.m_frameData2.m_laneIndex;
                            lane2 = -1;
                        }
                        else
                        {
                            // Otherwise a driving position near the source is searched for.
                            canPath = FindRoadPosition(m_gameState, m_citizenID, ref seed, m_sourceLocation, out segment1, out segment2, out offset1, out offset2, out lane1, out lane2, false);
                        }
                        // A driving position near the target is also needed before the request is
                        // made.
                        if (canPath && FindRoadPosition(m_gameState, m_citizenID, ref seed, m_targetLocation, out endSegment1, out endSegment2, out endOffset1, out endOffset2, out endLane1, out endLane2, false))
                        {
                            // Car request limited to private-car segments, equal weights of 10,
                            // queue 0.
                            m_pathFindAction = new PathManager.PathFindAction(RoadPathSegment.PrivateCars, 0x19000, 10, 10, segment1, offset1, endSegment1, endOffset1, segment2, offset2, endSegment2, endOffset2, seed);
                            m_gameState.m_pathManager.AddAction(0, m_pathFindAction);
                            // Both ends are kept with lanes and offsets, as TickWalkDriving needs
                            // them to hand the route to the vehicle.
                            m_carPath = new PathData(m_gameState.m_simulationTime.Ticks);
                            m_carPath.m_startSegment1 = segment1;
                            m_carPath.m_startSegment2 = segment2;
                            m_carPath.m_endSegment1 = endSegment1;
                            m_carPath.m_endSegment2 = endSegment2;
                            m_carPath.m_startOffset1 = offset1;
                            m_carPath.m_startOffset2 = offset2;
                            m_carPath.m_endOffset1 = endOffset1;
                            m_carPath.m_endOffset2 = endOffset2;
                            m_carPath.m_startLane1 = lane1;
                            m_carPath.m_startLane2 = lane2;
                            m_carPath.m_endLane1 = endLane1;
                            m_carPath.m_endLane2 = endLane2;
                        }
                    }
                }
                break;

            case 3:
                // Get path
                if (m_pathFindAction != null)
                {
                    // Collects the car route, counting a wait in the car counter.
                    if (!m_pathFindAction.IsReady())
                        m_gameState.m_carPathFindWaitCount++;
                    m_pathFindAction.WaitUntilReady();
                    m_carPath.m_path = m_pathFindAction.m_result as PathManager.Segment[];
                    m_carPath.m_length = m_pathFindAction.m_length;
                    m_pathFindAction.m_result = null;
                    m_pathFindAction = null;
                }

                // Walking needs a figure prefab and the walking nibble.
                if (m_sourceLocation != null && m_targetLocation != null && m_characterPrefab != null && (m_methodFilter & 0xF) != 0)
                {
                    // Try walking?
                    long distance = FixedMath.VectorLengthSq3D(m_targetLocation.m_position - m_sourceLocation.m_position);
                    // Squared straight-line distance, so the walking limit is its square root,
                    // 1,368,064 units.
                    if (distance < 1871599108096L)
                    {
                        PathManager.Segment segment1 = null, segment2 = null, endSegment1 = null, endSegment2 = null;
                        int offset1, offset2, endOffset1, endOffset2, lane1, lane2, endLane1, endLane2;
                        // Walking positions are needed at both ends.
                        if (FindRoadPosition(m_gameState, m_citizenID, ref seed, m_sourceLocation, out segment1, out segment2, out offset1, out offset2, out lane1, out lane2, true) &&
                            FindRoadPosition(m_gameState, m_citizenID, ref seed, m_targetLocation, out endSegment1, out endSegment2, out endOffset1, out endOffset2, out endLane1, out endLane2, true))
                        {
                            m_pathFindAction = new PathManager.PathFindAction(0, 0x19000, 10, 10, segment1, offset1, endSegment1, endOffset1, segment2, offset2, endSegment2, endOffset2, seed);
                            // Walk request, queue 2.
                            m_gameState.m_pathManager.AddAction(2, m_pathFindAction);
                            m_walkPath = new PathData(m_gameState.m_simulationTime.Ticks);
                            m_walkPath.m_startSegment1 = segment1;
                            m_walkPath.m_startSegment2 = segment2;
                            m_walkPath.m_endSegment1 = endSegment1;
                            m_walkPath.m_endSegment2 = endSegment2;
                            m_walkPath.m_startOffset1 = offset1;
                            m_walkPath.m_startOffset2 = offset2;
                            m_walkPath.m_endOffset1 = endOffset1;
                            m_walkPath.m_endOffset2 = endOffset2;
                            m_walkPath.m_startLane1 = lane1;
                            m_walkPath.m_startLane2 = lane2;
                            m_walkPath.m_endLane1 = endLane1;
                            m_walkPath.m_endLane2 = endLane2;
                        }
                    }
                }
                break;

            case 2:
                // Get path
                if (m_pathFindAction != null)
                {
                    // Collects the walking route, counting a wait in the walk counter.
                    if (!m_pathFindAction.IsReady())
                        m_gameState.m_walkPathFindWaitCount++;
                    m_pathFindAction.WaitUntilReady();
                    m_walkPath.m_path = m_pathFindAction.m_result as PathManager.Segment[];
                    m_walkPath.m_length = m_pathFindAction.m_length;
                    m_pathFindAction.m_result = null;
                    m_pathFindAction = null;
                }
                break;

            case 0:
                // 2 is the start value for the Init states, whose first step runs at 1 after their
                // pre-decrement.
                m_timer = 2;
                m_transportIndex = 0;
                m_pathFindAction = null;

                // Evaluate path
                long walkDistance = -1;
                // -1 marks no car or transport route. Walking always gets a value: the route
                // length, or the straight distance plus 204800 when no route came back.
                long driveDistance = -1;
                long transportDistance1 = -1;
                long transportDistance2 = (long)0;
                long cost = (long)0;
                long transportDistance3 = (long)0;
                long transportQuality = (long)0;
                if (m_walkPath != null && m_walkPath.m_path != null)
                    walkDistance = m_walkPath.m_length;
                else
                    walkDistance = FixedMath.VectorLength3D(m_targetLocation.m_position - m_sourceLocation.m_position) + 204800;
                if (m_carPath != null && m_carPath.m_path != null)
                    driveDistance = m_carPath.m_length;
                if (m_transportPath != null && m_transportPath.m_path != null)
                {
                    // Evaluate price
                    transportDistance1 = m_transportPath.m_length + 102400L;
                    // transportDistance1 was just set to the route length plus 102400; lineCount
                    // counts rides over all companies.
                    int lineCount = 0;

                    // Determine what zones companies use
                    foreach (CompanyData company in m_gameState.m_companies)
                    {
                        foreach (CompanyVehicleTypeData typeData in company.m_vehicleTypeData)
                        {
                            // The per-company temp counters are shared by every citizen, so they
                            // are reset before counting this trip and read again in the fare loops
                            // below.
                            typeData.m_tempZonesUsed = 0;
                            typeData.m_tempNumZones = 0;
                            typeData.m_tempNumLines = 0;
                        }
                        company.m_generalVehicleTypeData.m_tempZonesUsed = 0;
                        company.m_generalVehicleTypeData.m_tempNumZones = 0;
                        company.m_generalVehicleTypeData.m_tempNumLines = 0;

                        // Per company: dataTypeBitmap marks the company's vehicle types used on
                        // the trip and dataTypeCount counts them.
                        LineData previousLine = null;
                        int dataTypeBitmap = 0;
                        int dataTypeCount = 0;
                        foreach (TransportPathSegment pathSegment in m_transportPath.m_path)
                        {
                            // Check company
                            LineData line = pathSegment.m_line;
                            // Segments of other companies' lines are skipped.
                            if ((CompanyData)line.m_owner != company)
                                continue;
                            CompanyVehicleTypeData typeData = company.m_vehicleTypeData[line.m_type.m_loadIndex];

                            // Update zone counter
                            int stop1Zone = line.GetZone(pathSegment.m_stopIndex);
                            // Zones of the boarding stop and of the next stop of this segment.
                            int stop2Zone = line.GetZone(pathSegment.m_stopIndex + 1);
                            // Each zone bit is set and counted once, per type and company-wide.
                            // Example: a ride through zones 1 and 3 sets 0b1010 and counts 2. The
                            // & 0x1F matches the masking of the shift count that C# applies to int
                            // shifts, so test and set agree.
                            if ((typeData.m_tempZonesUsed & (1 << stop1Zone)) == 0)
                            {
                                typeData.m_tempZonesUsed |= 1 << (stop1Zone & 0x1F);
                                typeData.m_tempNumZones++;
                            }
                            if ((typeData.m_tempZonesUsed & (1 << stop2Zone)) == 0)
                            {
                                typeData.m_tempZonesUsed |= 1 << (stop2Zone & 0x1F);
                                typeData.m_tempNumZones++;
                            }
                            if ((company.m_generalVehicleTypeData.m_tempZonesUsed & (1 << stop1Zone)) == 0)
                            {
                                company.m_generalVehicleTypeData.m_tempZonesUsed |= 1 << (stop1Zone & 0x1F);
                                company.m_generalVehicleTypeData.m_tempNumZones++;
                            }
                            if ((company.m_generalVehicleTypeData.m_tempZonesUsed & (1 << stop2Zone)) == 0)
                            {
                                company.m_generalVehicleTypeData.m_tempZonesUsed |= 1 << (stop2Zone & 0x1F);
                                company.m_generalVehicleTypeData.m_tempNumZones++;
                            }

                            // Count lines
                            if (line != previousLine)
                            {
                                // A ride is counted once per change of line; consecutive segments
                                // on one line form one ride.
                                if ((dataTypeBitmap & (1 << line.m_type.m_loadIndex)) == 0)
                                {
                                    dataTypeBitmap |= 1 << (line.m_type.m_loadIndex & 0x1F);
                                    dataTypeCount++;
                                }
                                // tempNumLines counts rides of this type while all stay inside one
                                // zone; once a ride crosses zones it turns negative as -1 - |n|
                                // and stays negative, e.g. 2 becomes -3, and single-line fares
                                // need a positive count.
                                if (stop1Zone != stop2Zone || typeData.m_tempNumLines < 0)
                                    typeData.m_tempNumLines = (int)(-1 - Mathf.Abs(typeData.m_tempNumLines));
                                else
                                    typeData.m_tempNumLines++;
                                // Company-wide ride count, used below for the trip-type
                                // statistics.
                                company.m_generalVehicleTypeData.m_tempNumLines++;

                                lineCount++;
                                // Quality of each ride's line at its boarding stop, summed.
                                transportQuality += line.GetQuality((int)pathSegment.m_stopIndex);
                                previousLine = line;
                            }
                        }

                        // Decide which company pricing to use
                        long monthlyPrice = 0;
                        // Index -1 is the company's general ticket, the others the ticket types
                        // used on the trip. Each takes the zone fare for 1 zone, for 2 zones, or
                        // for all zones by its count of distinct zones.
                        long singlePrice = 0;
                        long transportDistanceA = 0;
                        long transportPriceA = (long)0;
                        for (int index = -1; index < company.m_vehicleTypeData.Length; index++)
                        {
                            CompanyVehicleTypeData item = (index == -1) ? company.m_generalVehicleTypeData : company.m_vehicleTypeData[index];
                            // Types not used on this trip are skipped.
                            if (index != -1 && (dataTypeBitmap & 1 << index) == 0)
                            {
                                continue;
                            }
                            long basePrice = item.m_allZones;
                            long monthlyBasePrice = item.m_allZonesMonthly;
                            if (item.m_tempNumZones == 2)
                            {
                                basePrice = item.m_twoZones;
                                monthlyBasePrice = item.m_twoZonesMonthly;
                            }
                            else if (item.m_tempNumZones == 1)
                            {
                                basePrice = item.m_oneZone;
                                monthlyBasePrice = item.m_oneZoneMonthly;
                            }
                            if (index == -1)
                            {
                                // For the general ticket, transportPriceA takes the single fare
                                // and transportDistanceA the monthly fare.
                                transportPriceA += basePrice;
                                transportDistanceA += monthlyBasePrice;
                            }
                            else
                            {
                                // For each used type, m_singleLine times the rides replaces the
                                // zone fare when the ride count is positive and that is cheaper;
                                // monthlyPrice sums these single fares and singlePrice the monthly
                                // ones. Example: m_singleLine 100 over 2 rides gives 200, beating
                                // a one-zone fare of 250.
                                long singleBasePrice = (item.m_singleLine * item.m_tempNumLines);
                                if (item.m_tempNumLines > 0 && singleBasePrice < basePrice)
                                    monthlyPrice += singleBasePrice;
                                else
                                    monthlyPrice += basePrice;
                                singlePrice += monthlyBasePrice;
                            }
                        }
                        // The general ticket is used when cheaper than the sum of type tickets,
                        // decided apart for single and monthly fares; the totals over all
                        // companies build up in transportDistance2 and cost.
                        company.m_tempUseGeneralPrice = transportPriceA < monthlyPrice;
                        company.m_tempUseGeneralPriceMonthly = transportDistanceA < singlePrice;
                        transportDistance2 += (company.m_tempUseGeneralPrice ? transportPriceA : monthlyPrice);
                        cost += (company.m_tempUseGeneralPriceMonthly ? transportDistanceA : singlePrice);
                    }

                    // Evaluate time
                    transportDistance3 = transportDistance1 * 7;
                    // Quality becomes 100 minus the mean per ride. Example: rides of quality 80
                    // and 60 give 100 - 70 = 30.
                    if (lineCount > 0)
                        transportQuality = 100 - transportQuality / lineCount;
                }
                // A monthly ticket is considered only for home-to-work or work-to-home trips, and
                // used only if the monthly total is below the single total times a draw between 25
                // and 40 trips.
                bool useMonthlyPrice = (m_sourceLocation == m_home && m_targetLocation == m_workPlace) || (m_sourceLocation == m_workPlace && m_targetLocation == m_home);
                int monthlyTrips = FixedMath.Random(ref seed, 25, 40);
                if (useMonthlyPrice)
                    useMonthlyPrice = cost < transportDistance2 * monthlyTrips;
                // The monthly total is spread over 42 rides with rounding: (cost + 21) / 42, e.g.
                // 840 gives 20.
                if (useMonthlyPrice)
                    transportDistance2 = (cost + 21) / 42;
                // Walking time scales the walk length by a draw with bounds 17 and 24. Times and
                // costs are kept at least 1 because they divide the scores below.
                long walkTime = walkDistance * FixedMath.Random(ref seed, 17, 0x18);
                if (walkTime <= 0)
                    walkTime = 1;
                // Driving time is the length times a draw with bounds 2 and 9, plus a fixed
                // 1024000.
                long driveTime = driveDistance * FixedMath.Random(ref seed, 2, 9) + 1024000L;
                if (driveTime <= 0)
                    driveTime = 1;
                // Walking cost is the length times a draw with bounds 43 and 58, shifted down 19
                // bits.
                long walkCost = (walkDistance * FixedMath.Random(ref seed, 0x2b, 0x3a)) >> 19;
                if (walkCost <= 0)
                    walkCost = 1;
                // Driving cost is the length times the fuel price plus noise from -15 to 30,
                // shifted down 19 bits; with no car route (length -1) the clamp makes it 1.
                long driveCost = (driveDistance * (m_gameState.m_cityManager.m_economyData.m_fuelPrice + FixedMath.Random(ref seed, -15, 30))) >> 19;
                if (driveCost <= 0)
                    driveCost = 1;
                // Walking quality is a draw with bounds 73 and 88; driving quality a draw with
                // bounds 93 and 108 less the car's quality, or less 50 without a car.
                long walkQuality = FixedMath.Random(ref seed, 0x49, 0x58);
                if (walkQuality <= 0)
                    walkQuality = 0;
                long driveQuality = FixedMath.Random(ref seed, 0x5d, 0x6c) - ((m_vehiclePrefab != null) ? m_vehiclePrefab.GetQuality() : 50);
                if (driveQuality <= 0)
                    driveQuality = 1;

                // Determine money importance
                int moneyImportance = MoneyImportance[(int)m_socialGroup];
                // Money weight adjusted by the economy: below zero it becomes 2m + 1000m /
                // (economy - 1000), at or above zero 1000m / (economy + 1000). Example with m 5:
                // economy -500 gives 10 - 3 = 7, economy 0 gives 5, economy 500 gives 3.
                if (m_gameState.m_cityManager.m_economyData.m_economy < 0)
                    moneyImportance = moneyImportance * 2 + (moneyImportance * 1000) / (m_gameState.m_cityManager.m_economyData.m_economy - 1000);
                else
                    moneyImportance = (moneyImportance * 1000) / (m_gameState.m_cityManager.m_economyData.m_economy + 1000);
                // Kept at least 1; it also divides acceptablePrice below.
                if (moneyImportance <= 0)
                    moneyImportance = 1;
                // The three satisfaction values set transport against another mode as percent
                // gains, weighted and clamped to -100..100: speed against walking when there is no
                // car route or walking is quicker, otherwise driving; cost against driving
                // whenever a car route exists; quality by the same rule as speed. Example: walk
                // time 1000 against transport time 700 gives 30, times 5 / 10 for BlueCollar = 15.
                int speedSatisfaction = (driveDistance == -1 || walkTime < driveTime) ? (int)((walkTime - transportDistance3) * 100L / walkTime) : (int)((driveTime - transportDistance3) * 100L / driveTime);
                speedSatisfaction = Mathf.Clamp(speedSatisfaction * TimeImportance[(int)m_socialGroup] / 10, -100, 100);
                int costSatisfaction = (driveDistance == -1) ? ((int)((walkCost - transportDistance2) * 100L / walkCost)) : ((int)((driveCost - transportDistance2) * 100L / driveCost));
                costSatisfaction = Mathf.Clamp(costSatisfaction * moneyImportance / 10, -100, 100);
                int qualitySatisfaction = (driveDistance == -1 || walkQuality < driveQuality) ? ((int)((walkQuality - transportQuality) * 100L / walkQuality)) : ((int)((driveQuality - transportQuality) * 100L / driveQuality));
                qualitySatisfaction = Mathf.Clamp(qualitySatisfaction * QualityImportance[(int)m_socialGroup] / 10, -100, 100);
                // The price used for feedback is capped at 100000.
                long paidPrice = transportDistance2;
                if (paidPrice > 100000)
                    paidPrice = 100000;
                // Fare dodging compares costSatisfaction + 2000 with an 11-bit random draw, so
                // lower cost satisfaction makes it likelier. It zeroes the fare after the
                // satisfaction values, so it changes the transport score below but not the
                // reports.
                bool farePass = (costSatisfaction + 2000 < FixedMath.RandomBits(ref seed, 11));
                if (farePass)
                    transportDistance2 = 0;

                // Decide to drive or walk (0 walk, 1 drive, 2 public transport)
                int chosenMethod = 0;
                // Driving is weighed against walking with the same three percent scores; it wins
                // on a positive sum, or when walking and transport are both filtered out (0xF0F
                // clear).
                if (driveDistance != -1)
                {
                    int driveTimeScore = (int)((walkTime - driveTime) * 100L / walkTime);
                    driveTimeScore = Mathf.Clamp(driveTimeScore * TimeImportance[(int)m_socialGroup] / 10, -100, 100);
                    int driveCostScore = (int)((walkCost - driveCost) * 100L / walkCost);
                    driveCostScore = Mathf.Clamp(driveCostScore * moneyImportance / 10, -100, 100);
                    int driveQualityScore = (int)((walkQuality - driveQuality) * 100L / walkQuality);
                    driveQualityScore = Mathf.Clamp(driveQualityScore * QualityImportance[(int)m_socialGroup] / 10, -100, 100);
                    if (driveTimeScore + driveCostScore + driveQualityScore > 0 || (m_methodFilter & 0xF0F) == 0)
                        chosenMethod = 1;
                }

                // Decide to take transport
                if (transportDistance1 != -1)
                {
                    // Transport is weighed against whichever of walking and driving won.
                    long otherTime = (chosenMethod == 0) ? walkTime : driveTime;
                    long otherCost = (chosenMethod == 0) ? walkCost : driveCost;
                    long otherQuality = (chosenMethod == 0) ? walkQuality : driveQuality;
                    int transportTimeScore = (int)((otherTime - transportDistance3) * 100L / otherTime);
                    transportTimeScore = Mathf.Clamp(transportTimeScore * TimeImportance[(int)m_socialGroup] / 10, -100, 100);
                    int transportCostScore = (int)((otherCost - transportDistance2) * 100L / otherCost);
                    // The cost score's lower clamp is -10000, not -100, so a costly fare can
                    // outweigh good time and quality: -300 with +100 and +100 sums to -100 and
                    // transport loses.
                    transportCostScore = Mathf.Clamp(transportCostScore * moneyImportance / 10, -10000, 100);
                    int transportQualityScore = (int)((otherQuality - transportQuality) * 100L / otherQuality);
                    transportQualityScore = Mathf.Clamp(transportQualityScore * QualityImportance[(int)m_socialGroup] / 10, -100, 100);
                    // Transport also wins when walking and the car are both filtered out (0xFF
                    // clear).
                    if (transportTimeScore + transportCostScore + transportQualityScore > 0 || (m_methodFilter & 0xFF) == 0)
                        chosenMethod = 2;

                    // Register use for zone update
                    if (paidPrice > 0)
                    {
                        // acceptablePrice grows the other mode's cost by the time and quality
                        // scores over the money weight, clamped to 1..100000. Example: other cost
                        // 100, scores 50 and 30, money weight 4 give 80 * 100 / 40 + 100 = 300.
                        long acceptablePrice = ((transportTimeScore + transportQualityScore) * otherCost) / (moneyImportance * 10) + otherCost;
                        if (acceptablePrice < 1)
                            acceptablePrice = 1;
                        if (acceptablePrice > 100000)
                            acceptablePrice = 100000;
                        // Each ride, one per change of line, moves the owning company's
                        // optimal-price estimates towards its fare scaled by acceptablePrice /
                        // paidPrice.
                        LineData previousLine = null;
                        for (int l = 0; l < m_transportPath.m_path.Length; l++)
                        {
                            LineData line = ((TransportPathSegment)m_transportPath.m_path[l]).m_line;
                            if (line != previousLine)
                            {
                                CompanyData company = (CompanyData)line.m_owner;
                                CompanyVehicleTypeData generalVehicleTypeData = company.m_generalVehicleTypeData;
                                // Uses the ticket kind chosen for this company above: the general
                                // one or the line's type.
                                CompanyVehicleTypeData typeData = (company.m_tempUseGeneralPrice ? generalVehicleTypeData : company.m_vehicleTypeData[line.m_type.m_loadIndex]);
                                long price = typeData.m_allZones;
                                if (typeData.m_tempNumZones == 2)
                                    price = typeData.m_twoZones;
                                else if (typeData.m_tempNumZones == 1)
                                    price = typeData.m_oneZone;
                                long singlePrice = (typeData.m_singleLine * typeData.m_tempNumLines);
                                // Same single-line rule as in the fare loops, and never with a
                                // monthly ticket.
                                if (!company.m_tempUseGeneralPrice && !useMonthlyPrice && 0 < typeData.m_tempNumLines && singlePrice < price)
                                {
                                    // Single line
                                    long newValue = typeData.m_singleLine * acceptablePrice / paidPrice;
                                    // The estimate keeps the old value times 2047 / 2048, rounded,
                                    // and adds half the new value, rounded. Example: fare 200,
                                    // acceptable 300 and paid 200 give newValue 300, and an old
                                    // estimate of 1000 becomes 1000 + 150 = 1150.
                                    if (newValue > 0)
                                        typeData.m_singleLineOptimal = (typeData.m_singleLineOptimal * 2047 + 1024 >> 11) + (newValue + 1 >> 1);
                                    // The order single line <= one zone <= two zones <= all zones
                                    // is then restored by raising the larger estimates.
                                    if (typeData.m_oneZoneOptimal < typeData.m_singleLineOptimal)
                                        typeData.m_oneZoneOptimal = typeData.m_singleLineOptimal;
                                    if (typeData.m_twoZonesOptimal < typeData.m_oneZoneOptimal)
                                        typeData.m_twoZonesOptimal = typeData.m_oneZoneOptimal;
                                    if (typeData.m_allZonesOptimal < typeData.m_twoZonesOptimal)
                                        typeData.m_allZonesOptimal = typeData.m_twoZonesOptimal;
                                }
                                else if (typeData.m_tempNumZones == 2)
                                {
                                    // Two zones
                                    long newValue = useMonthlyPrice ? typeData.m_twoZonesMonthly / monthlyTrips : typeData.m_twoZones;
                                    newValue = newValue * acceptablePrice / paidPrice;
                                    if (newValue > 0)
                                        typeData.m_twoZonesOptimal = (typeData.m_twoZonesOptimal * 2047 + 1024 >> 11) + (newValue + 1 >> 1);
                                    // After a two-zone update, one zone and single line are
                                    // lowered to it if above, and all zones raised to it if below,
                                    // keeping the same order.
                                    if (typeData.m_twoZonesOptimal < typeData.m_oneZoneOptimal)
                                        typeData.m_oneZoneOptimal = typeData.m_twoZonesOptimal;
                                    if (typeData.m_oneZoneOptimal < typeData.m_singleLineOptimal)
                                        typeData.m_singleLineOptimal = typeData.m_oneZoneOptimal;
                                    if (typeData.m_allZonesOptimal < typeData.m_twoZonesOptimal)
                                        typeData.m_allZonesOptimal = typeData.m_twoZonesOptimal;
                                }
                                else if (typeData.m_tempNumZones == 1)
                                {
                                    // One zone
                                    long newValue = useMonthlyPrice ? typeData.m_oneZoneMonthly / monthlyTrips : typeData.m_oneZone;
                                    newValue = newValue * acceptablePrice / paidPrice;
                                    if (newValue > 0)
                                        typeData.m_oneZoneOptimal = (typeData.m_oneZoneOptimal * 2047 + 1024 >> 11) + (newValue + 1 >> 1);
                                    // The same order is kept after a one-zone update.
                                    if (typeData.m_oneZoneOptimal < typeData.m_singleLineOptimal)
                                        typeData.m_singleLineOptimal = typeData.m_oneZoneOptimal;
                                    if (typeData.m_twoZonesOptimal < typeData.m_oneZoneOptimal)
                                        typeData.m_twoZonesOptimal = typeData.m_oneZoneOptimal;
                                    if (typeData.m_allZonesOptimal < typeData.m_twoZonesOptimal)
                                        typeData.m_allZonesOptimal = typeData.m_twoZonesOptimal;
                                }
                                else
                                {
                                    // All zones
                                    long newValue = useMonthlyPrice ? typeData.m_allZonesMonthly / monthlyTrips : typeData.m_allZones;
                                    newValue = newValue * acceptablePrice / paidPrice;
                                    if (newValue > 0)
                                        typeData.m_allZonesOptimal = (typeData.m_allZonesOptimal * 2047 + 1024 >> 11) + (newValue + 1 >> 1);
                                    // After an all-zones update the lower estimates are lowered
                                    // where needed to keep the order.
                                    if (typeData.m_allZonesOptimal < typeData.m_twoZonesOptimal)
                                        typeData.m_twoZonesOptimal = typeData.m_allZonesOptimal;
                                    if (typeData.m_twoZonesOptimal < typeData.m_oneZoneOptimal)
                                        typeData.m_oneZoneOptimal = typeData.m_twoZonesOptimal;
                                    if (typeData.m_oneZoneOptimal < typeData.m_singleLineOptimal)
                                        typeData.m_singleLineOptimal = typeData.m_oneZoneOptimal;
                                }

                                // Also raise the company-wide optimal prices
                                if (typeData != generalVehicleTypeData)
                                {
                                    // The general ticket's estimates are raised to at least the
                                    // type's estimates.
                                    if (typeData.m_oneZoneOptimal > generalVehicleTypeData.m_oneZoneOptimal)
                                        generalVehicleTypeData.m_oneZoneOptimal = typeData.m_oneZoneOptimal;
                                    if (typeData.m_twoZonesOptimal > generalVehicleTypeData.m_twoZonesOptimal)
                                        generalVehicleTypeData.m_twoZonesOptimal = typeData.m_twoZonesOptimal;
                                    if (typeData.m_allZonesOptimal > generalVehicleTypeData.m_allZonesOptimal)
                                        generalVehicleTypeData.m_allZonesOptimal = typeData.m_allZonesOptimal;
                                }

                                previousLine = line;
                            }
                        }
                    }
                }

                // Calculate the fare of each line
                if (chosenMethod == 2)
                {
                    // Per-segment fares for the chosen trip; only the first segment of each ride
                    // gets a value, the rest stay 0 from the new array.
                    m_transportPath.m_segmentCost = new long[m_transportPath.m_path.Length];
                    LineData previousLine = null;
                    for (int l = 0; l < m_transportPath.m_path.Length; l++)
                    {
                        LineData line = ((TransportPathSegment)m_transportPath.m_path[l]).m_line;
                        if (line != previousLine)
                        {
                            CompanyData company = (CompanyData)line.m_owner;
                            CompanyVehicleTypeData typeData = company.m_tempUseGeneralPrice ? company.m_generalVehicleTypeData : company.m_vehicleTypeData[line.m_type.m_loadIndex];
                            long price = typeData.m_allZones;
                            long monthlyPrice = typeData.m_allZonesMonthly;
                            if (typeData.m_tempNumZones == 2)
                            {
                                price = typeData.m_twoZones;
                                monthlyPrice = typeData.m_twoZonesMonthly;
                            }
                            else if (typeData.m_tempNumZones == 1)
                            {
                                price = typeData.m_oneZone;
                                monthlyPrice = typeData.m_oneZoneMonthly;
                            }
                            long singlePrice = (typeData.m_singleLine * typeData.m_tempNumLines);

                            // A fare dodger pays 0 on every ride.
                            if (farePass)
                            {
                                // Not paying for fare
                                m_transportPath.m_segmentCost[l] = 0;
                            }
                            else if (!company.m_tempUseGeneralPrice && !useMonthlyPrice && 0 < typeData.m_tempNumLines && singlePrice < price)
                            {
                                // Single line ticket
                                m_transportPath.m_segmentCost[l] = typeData.m_singleLine;
                            }
                            else
                            {
                                // Share the zone price between the lines used
                                int tempNumLines = Mathf.Abs(typeData.m_tempNumLines);
                                // Otherwise the zone fare is shared among the rides of this type;
                                // |tempNumLines| is used because zone-crossing counts are
                                // negative. Monthly: (price + n * 21) / (n * 42), e.g. 840 over 2
                                // rides gives 10; single: (price + n / 2) / n.
                                if (useMonthlyPrice)
                                    m_transportPath.m_segmentCost[l] = (monthlyPrice + tempNumLines * 21) / (tempNumLines * 42);
                                else
                                    m_transportPath.m_segmentCost[l] = (price + (tempNumLines >> 1)) / (tempNumLines);
                            }
                            previousLine = line;
                        }
                    }
                }
                // Departure time for the trip-time statistic.
                m_departureTime = m_gameState.m_simulationTime.Ticks;

                // Produce citizens who take transport
                if (chosenMethod == 2 && m_characterPrefab != null)
                {
                    // Transport needs a figure prefab; the walk and car routes are dropped and the
                    // transport route is kept for TickInitTransport.
                    m_status = Status.InitTransport;
                    PathData.ClearPath(ref m_walkPath);
                    PathData.ClearPath(ref m_carPath);
                }

                // Produce citizens who drive
                else if (chosenMethod == 1 && (m_vehiclePrefab != null || (m_methodFilter & 0xF0) == 0x20) && m_carPath != null && m_carPath.m_path != null)
                {
                    // Driving needs a car or the work-vehicle filter, and a car route.
                    m_status = Status.InitDriving;
                    PathData.ClearPath(ref m_walkPath);
                    PathData.ClearPath(ref m_transportPath);
                }

                // Produce citizens who walk
                else if (chosenMethod == 0 && m_characterPrefab != null && m_walkPath != null && m_walkPath.m_path != null && (m_methodFilter & 0xF) != 0)
                {
                    // Walking is taken only if walkTime is below a draw between 7,000,000 and
                    // 25,000,000; otherwise the trip is abandoned.
                    if (walkTime < FixedMath.Random(ref seed, 7000000, 25000000))
                    {
                        m_status = Status.InitWalking;
                        PathData.ClearPath(ref m_carPath);
                        PathData.ClearPath(ref m_transportPath);
                    }
                    else
                    {
                        // Abandoning removes the own car unless the trip was by work vehicle;
                        // ArrivedAtDestination then enters the citizen into the target at once,
                        // and no trip time is recorded because the departure was just stamped with
                        // the current time.
                        if ((m_methodFilter & 0xF0) != 0x20 && m_myCar != null)
                        {
                            m_gameState.m_objectManager.RemoveVehicle(m_myCar);
                            m_myCar = null;
                        }
                        ArrivedAtDestination(ref seed);
                    }
                }

                // Path rejected
                else
                {
                    // Remove personal car
                    if ((m_methodFilter & 0xF0) != 0x20 && m_myCar != null)
                    {
                        // Same handling when no mode could be used.
                        m_gameState.m_objectManager.RemoveVehicle(m_myCar);
                        m_myCar = null;
                    }
                    ArrivedAtDestination(ref seed);
                }

                // Report intentions
                if ((m_methodFilter & 0x111) != 0)
                {
                    // Reports only for trips where a basic mode bit is allowed, so work-vehicle
                    // trips (0x20) are not reported.
                    string socialGroupString = m_socialGroup.ToString();

                    // Evaluate each company
                    if (m_gameState.m_companies != null)
                        foreach (CompanyData company in m_gameState.m_companies)
                        {
                            // A company counts as offering this trip when a transport route exists
                            // and it had at least one zone on it.
                            bool useTransport = transportDistance1 != -1 && company.m_generalVehicleTypeData.m_tempNumZones != 0;
                            if (useTransport)
                            {
                                // Popularity is 1 only when the citizen took transport.
                                m_gameState.m_dataManager.GetHistoryData(company, "popularity", true).AddData(socialGroupString, (m_status == Status.InitTransport) ? 1 : 0, 1);
                                m_gameState.m_dataManager.GetHistoryData(company, "satisfaction-speed", true).AddData(socialGroupString, speedSatisfaction, 100);
                                m_gameState.m_dataManager.GetHistoryData(company, "satisfaction-cost", true).AddData(socialGroupString, costSatisfaction, 100);
                                m_gameState.m_dataManager.GetHistoryData(company, "satisfaction-quality", true).AddData(socialGroupString, qualitySatisfaction, 100);
                                if (m_status == Status.InitTransport)
                                {
                                    m_gameState.m_dataManager.GetHistoryData(company, "monthly-ticket", true).AddData(socialGroupString, (useMonthlyPrice ? 1 : 0), 1);
                                    m_gameState.m_dataManager.GetHistoryData(company, "generic-ticket", true).AddData(socialGroupString, (company.m_tempUseGeneralPrice ? 1 : 0), 1);
                                    m_gameState.m_dataManager.GetHistoryData(company, "fare-dodging", true).AddData(socialGroupString, (farePass ? 1 : 0), 1);
                                    // Trip type from the company's rides and zones; 0 zones cannot
                                    // reach here, so the last branch takes 4 or more.
                                    if (company.m_generalVehicleTypeData.m_tempNumLines == 1 && company.m_generalVehicleTypeData.m_tempNumZones == 1)
                                        m_gameState.m_dataManager.GetHistoryData(company, "trip-types", true).AddData("single-line", 1, 0);
                                    else if (company.m_generalVehicleTypeData.m_tempNumZones == 1)
                                        m_gameState.m_dataManager.GetHistoryData(company, "trip-types", true).AddData("one-zone", 1, 0);
                                    else if (company.m_generalVehicleTypeData.m_tempNumZones == 2)
                                        m_gameState.m_dataManager.GetHistoryData(company, "trip-types", true).AddData("two-zones", 1, 0);
                                    else if (company.m_generalVehicleTypeData.m_tempNumZones == 3)
                                        m_gameState.m_dataManager.GetHistoryData(company, "trip-types", true).AddData("three-zones", 1, 0);
                                    else
                                        m_gameState.m_dataManager.GetHistoryData(company, "trip-types", true).AddData("four-zones", 1, 0);
                                }
                            }
                            m_gameState.m_dataManager.GetHistoryData(company, "coverage", true).AddData(socialGroupString, (useTransport ? 1 : 0), 1);
                        }

                    // Report general trends
                    m_gameState.m_dataManager.GetHistoryData("public-transport", true).AddData(socialGroupString, (chosenMethod == 2) ? 1 : 0, 1);
                    // Each reported trip adds 1 to exactly one of the three mode histories and to
                    // the trip count.
                    m_gameState.m_dataManager.GetHistoryData("private-motoring", true).AddData(socialGroupString, (chosenMethod == 1) ? 1 : 0, 1);
                    m_gameState.m_dataManager.GetHistoryData("walking", true).AddData(socialGroupString, (chosenMethod == 0) ? 1 : 0, 1);
                    m_gameState.m_dataManager.GetHistoryData("trip-number", true).AddData(socialGroupString, 1, 0);
                    // Choosing to drive resets the city's m_noPrivateCarsTimer.
                    if (chosenMethod == 1)
                        m_gameState.m_cityManager.m_cityData.m_noPrivateCarsTimer = 0;
                }
                break;
        }
        return false;
    }

    // Init citizen AI to walk
    private bool TickInitWalking(uint frame, ref ulong seed)
    {
        // Entered with timer 2, so steps 1 then 0. Coming from TickIdle a walk route already
        // exists and step 1 does nothing; after giving up at a stop m_walkPath is null, and step 1
        // can plan a walk from where the figure's current path ends.
        switch (--m_timer)
        {
            case 1:
                // Find path
                if (m_walkPath == null && m_character != null && m_character.m_path != null && m_character.m_path.Length > 0)
                {
                    // Find end path
                    RoadPathSegment endSegment = m_character.m_path[m_character.m_path.Length - 1];
                    // The road at the end of the figure's path is the start road.
                    RoadData roadData = endSegment.m_road;
                    if (m_targetLocation != null && m_characterPrefab != null && roadData != null)
                    {
                        // Execute pathfind job
                        PathManager.Segment start = roadData.m_walkSegmentA;
                        PathManager.Segment startNext = roadData.m_walkSegmentB;
                        // Starts at the figure's end lane and position; the second start is the
                        // same spot measured from the other end of the lane.
                        int startLane = m_character.m_endLane;
                        int startLaneNext = startLane;
                        int startOffset = m_character.m_endPos;
                        int startOffsetNext = roadData.m_lanes[startLane].m_length - startOffset;
                        PathManager.Segment end, endNext;
                        int endLane, endLaneNext, endOffset, endOffsetNext;
                        // Walking position near the target.
                        if (FindRoadPosition(m_gameState, m_citizenID, ref seed, m_targetLocation, out end, out endNext, out endOffset, out endOffsetNext, out endLane, out endLaneNext, true))
                        {
                            m_pathFindAction = new PathManager.PathFindAction(0, 0x19000, 10, 10, start, startOffset, end, endOffset, startNext, startOffsetNext, endNext, endOffsetNext, seed);
                            m_gameState.m_pathManager.AddAction(2, m_pathFindAction);
                            m_walkPath = new PathData(m_gameState.m_simulationTime.Ticks);
                            m_walkPath.m_startSegment1 = start;
                            m_walkPath.m_startSegment2 = startNext;
                            m_walkPath.m_endSegment1 = end;
                            m_walkPath.m_endSegment2 = endNext;
                            m_walkPath.m_startOffset1 = startOffset;
                            m_walkPath.m_startOffset2 = startOffsetNext;
                            m_walkPath.m_endOffset1 = endOffset;
                            m_walkPath.m_endOffset2 = endOffsetNext;
                            m_walkPath.m_startLane1 = startLane;
                            m_walkPath.m_startLane2 = startLaneNext;
                            m_walkPath.m_endLane1 = endLane;
                            m_walkPath.m_endLane2 = endLaneNext;
                        }
                    }
                }
                break;

            case 0:
                // Get path
                if (m_pathFindAction != null)
                {
                    // Collects the walking route.
                    if (!m_pathFindAction.IsReady())
                        m_gameState.m_walkPathFindWaitCount++;
                    m_pathFindAction.WaitUntilReady();
                    m_walkPath.m_path = m_pathFindAction.m_result as PathManager.Segment[];
                    m_walkPath.m_length = m_pathFindAction.m_length;
                    m_pathFindAction.m_result = null;
                    m_pathFindAction = null;
                }

                // Start walking
                if (m_character != null)
                {
                    // An existing figure gets the new route in place of its old path; without a
                    // route the trip ends.
                    if (m_walkPath != null && m_walkPath.m_path != null)
                    {
                        RoadPathSegment[] path = new RoadPathSegment[m_walkPath.m_path.Length];
                        for (int i = 0; i < m_walkPath.m_path.Length; i++)
                            path[i] = (RoadPathSegment)m_walkPath.m_path[i];
                        m_character.m_path = null;
                        m_character.AddPath(path, m_walkPath.m_startLane1, m_walkPath.m_startOffset1, m_walkPath.m_endLane1, m_walkPath.m_endOffset1);
                        m_timer = 0;
                        m_status = Status.Walking;
                        PathData.ClearPath(ref m_walkPath);
                    }
                    else
                    {
                        ArrivedAtDestination(ref seed);
                    }
                }
                else
                {
                    // No figure yet: one is made at the source door and leaves the building.
                    CharacterData character = CreateCharacter();

                    RoadPathSegment[] path = new RoadPathSegment[m_walkPath.m_path.Length];
                    for (int i = 0; i < m_walkPath.m_path.Length; i++)
                        path[i] = (RoadPathSegment)m_walkPath.m_path[i];
                    int startLane = m_walkPath.m_startLane1;
                    int startOffset = m_walkPath.m_startOffset1;
                    int endLane = m_walkPath.m_endLane1;
                    int endOffset = m_walkPath.m_endOffset1;

                    // Walk out the building
                    m_sourceLocation.ExitBuilding(ref seed);
                    // Door seeded from the ID, the same door as in FindRoadPosition's walking
                    // search.
                    ulong fixedSeed = FixedMath.CalculateSeed(m_citizenID);
                    FixedVector3D p = m_sourceLocation.GetDoorPosition(ref fixedSeed);
                    character.InitPosition(p, p);
                    character.AddPath(path, startLane, startOffset, endLane, endOffset);
                    m_gameState.m_objectManager.AddCharacter(character);

                    m_character = character; 
                    m_timer = 0;
                    m_status = Status.Walking;
                    PathData.ClearPath(ref m_walkPath);

                    // Remove personal car
                    if (m_myCar != null)
                    {
                        // A trip on foot does not keep the own car.
                        m_gameState.m_objectManager.RemoveVehicle(m_myCar);
                        m_myCar = null;
                    }
                }
                break;
        }
        return false;
    }

    // Walk
    private bool TickWalking(uint frame, ref ulong seed)
    {
        // The walk ends on a fatal error, an obsolete path, or 3600 or more on the figure's stop
        // timer.
        if (m_character.m_errorState == CharacterData.ErrorState.FatalError || m_character.m_errorState == CharacterData.ErrorState.PathObsolete || m_character.m_stopTimer >= 3600)
        {
            ArrivedAtDestination(ref seed);
        }
        else if (m_character.m_atDestination)
        {
            // Walk inside building before destroying character
            if (m_timer == 0)
            {
                // Two stages at the end: the figure is first sent to the target door with the
                // timer set to 1; the next tick at which it is at its destination ends the trip.
                m_timer++;
                ulong fixedSeed = FixedMath.CalculateSeed(m_citizenID);
                m_character.SetTarget(m_targetLocation.GetDoorPosition(ref fixedSeed));
            }
            else
            {
                ArrivedAtDestination(ref seed);
            }
        }
        return false;
    }

    // Init citizen AI to drive
    private bool TickInitDriving(uint frame, ref ulong seed)
    {
        // Entered with timer 2 so step 1 requests a walk and step 0 starts it. m_transportIndex 0
        // means the walk from the source to the car, any other value the walk from the parked car
        // to the target.
        switch (--m_timer)
        {
            // Without a car in use, the own car is taken unless the trip must use the work
            // vehicle.
            case 1:
                // Find vehicle if owner
                if (m_car == null && m_myCar != null && (m_methodFilter & 0xF0) != 0x20)
                    m_car = m_myCar;

                // Find walk path
                if (m_transportIndex == 0)
                {
                    // Walk from the source's walking position to the first road of the car route.
                    if (m_sourceLocation != null && m_characterPrefab != null)
                    {
                        // Find parking spot
                        RoadData drivePathRoad = ((RoadPathSegment)m_carPath.m_path[0]).m_road;
                        // The park values are the walking position near the source, from the
                        // walking search.
                        PathManager.Segment parkSegment1, parkSegment2;
                        int parkOffset, parkOffset2, parkLane1, parkLane2;
                        if (drivePathRoad != null &&
                            FindRoadPosition(m_gameState, m_citizenID, ref seed, m_sourceLocation, out parkSegment1, out parkSegment2, out parkOffset, out parkOffset2, out parkLane1, out parkLane2, true))
                        {
                            // Figure out where we are
                            int startLane, startOffset;
                            // The walk ends at the car: its lane, and its position 2048 back, when
                            // a car is in use, or else the car route's start on whichever start
                            // segment the route begins with.
                            if (m_car != null)
                            {
                                startLane = m_car.m_frameData2.m_laneIndex;
                                startOffset = m_car.m_frameData2.m_segmentPos - 2048;
                            }
                            else if (m_carPath.m_path[0] == m_carPath.m_startSegment1)
                            {
                                startLane = m_carPath.m_startLane1;
                                startOffset = m_carPath.m_startOffset1;
                            }
                            else
                            {
                                startLane = m_carPath.m_startLane2;
                                startOffset = m_carPath.m_startOffset2;
                            }

                            // Calculate path
                            m_walkPath = new PathData(m_gameState.m_simulationTime.Ticks);
                            m_walkPath.m_startSegment1 = parkSegment1;
                            m_walkPath.m_startSegment2 = parkSegment2;
                            m_walkPath.m_endSegment1 = drivePathRoad.m_walkSegmentA;
                            m_walkPath.m_endSegment2 = drivePathRoad.m_walkSegmentB;
                            m_walkPath.m_startOffset1 = parkOffset;
                            m_walkPath.m_startOffset2 = parkOffset2;
                            // Walking lane on the side of the driving lane: lanes in the lower
                            // half of m_laneCountA + m_laneCountB map to lane count - 2, the upper
                            // half to lane count - 1. Example: 2 + 2 lanes split at (4 + 1) >> 1 =
                            // 2.
                            m_walkPath.m_endLane1 = drivePathRoad.m_lanes.Length - ((startLane < (drivePathRoad.m_type.m_laneCountA + drivePathRoad.m_type.m_laneCountB + 1) >> 1) ? 2 : 1);
                            m_walkPath.m_endLane2 = m_walkPath.m_endLane1;
                            // Lanes out of range leave no walk route.
                            if (startLane < 0 || startLane >= drivePathRoad.m_lanes.Length || m_walkPath.m_endLane1 < 0 || m_walkPath.m_endLane1 >= drivePathRoad.m_lanes.Length)
                            {
                                // No walking path support on this road
                                PathData.ClearPath(ref m_walkPath);
                            }
                            else
                            {
                                // The car position carried to the walking lane; the second end is
                                // the same spot from the other end.
                                m_walkPath.m_endOffset1 = VehicleData.TransferSegmentPos(startOffset, drivePathRoad.m_lanes[startLane], drivePathRoad.m_lanes[m_walkPath.m_endLane1]);
                                m_walkPath.m_endOffset2 = drivePathRoad.m_lanes[m_walkPath.m_endLane1].m_length - m_walkPath.m_endOffset1;
                                m_walkPath.m_startLane1 = parkLane1;
                                m_walkPath.m_startLane2 = parkLane2;

                                // Execute pathfind job
                                m_pathFindAction = new PathManager.PathFindAction(0, 0x19000, 10, 10, parkSegment1, parkOffset, m_walkPath.m_endSegment1, m_walkPath.m_endOffset1, parkSegment2, parkOffset2, m_walkPath.m_endSegment2, m_walkPath.m_endOffset2, seed);
                                // Walk request, queue 2.
                                m_gameState.m_pathManager.AddAction(2, m_pathFindAction);
                            }
                        }
                    }
                }
                else if (m_targetLocation != null && m_characterPrefab != null && m_car != null && m_car.m_path != null)
                {
                    // Find parking spot
                    RoadData drivePathRoad = m_car.m_path[m_car.m_path.Length - 1].m_road;
                    // On arrival: walk from the last road of the car's path to the walking
                    // position near the target.
                    PathManager.Segment parkSegment1, parkSegment2;
                    int parkOffset, parkOffset2, parkLane1, parkLane2;
                    if (drivePathRoad != null && FindRoadPosition(m_gameState, m_citizenID, ref seed, m_targetLocation, out parkSegment1, out parkSegment2, out parkOffset, out parkOffset2, out parkLane1, out parkLane2, true))
                    {
                        // Calculate path
                        int startLane = m_car.m_frameData2.m_laneIndex;
                        // Starts 2048 back from the car's position on its lane.
                        int startOffset = m_car.m_frameData2.m_segmentPos - 2048;
                        m_walkPath = new PathData(m_gameState.m_simulationTime.Ticks);
                        m_walkPath.m_endSegment1 = parkSegment1;
                        m_walkPath.m_endSegment2 = parkSegment2;
                        m_walkPath.m_startSegment1 = drivePathRoad.m_walkSegmentA;
                        m_walkPath.m_startSegment2 = drivePathRoad.m_walkSegmentB;
                        m_walkPath.m_endOffset1 = parkOffset;
                        m_walkPath.m_endOffset2 = parkOffset2;
                        // Same side rule for the walking lane as on departure.
                        m_walkPath.m_startLane1 = drivePathRoad.m_lanes.Length - ((startLane < (drivePathRoad.m_type.m_laneCountA + drivePathRoad.m_type.m_laneCountB + 1) >> 1) ? 2 : 1);
                        m_walkPath.m_startLane2 = m_walkPath.m_startLane1;
                        m_walkPath.m_startOffset1 = VehicleData.TransferSegmentPos(startOffset, drivePathRoad.m_lanes[startLane], drivePathRoad.m_lanes[m_walkPath.m_startLane1]);
                        m_walkPath.m_startOffset2 = drivePathRoad.m_lanes[m_walkPath.m_startLane1].m_length - m_walkPath.m_startOffset1;
                        m_walkPath.m_endLane1 = parkLane1;
                        m_walkPath.m_endLane2 = parkLane2;

                        // Execute pathfind job
                        m_pathFindAction = new PathManager.PathFindAction(0, 0x19000, 10, 10, m_walkPath.m_startSegment1, m_walkPath.m_startOffset1, parkSegment1, parkOffset, m_walkPath.m_startSegment2, m_walkPath.m_startOffset2, parkSegment2, parkOffset2, seed);
                        m_gameState.m_pathManager.AddAction(2, m_pathFindAction);
                    }
                }
                break;

            case 0:
                // Get path
                if (m_pathFindAction != null)
                {
                    // Collects the walking route.
                    if (!m_pathFindAction.IsReady())
                        m_gameState.m_walkPathFindWaitCount++;
                    m_pathFindAction.WaitUntilReady();
                    m_walkPath.m_path = m_pathFindAction.m_result as PathManager.Segment[];
                    m_walkPath.m_length = m_pathFindAction.m_length;
                    m_pathFindAction.m_result = null;
                    m_pathFindAction = null;
                }

                // Create character
                if (m_walkPath != null && m_walkPath.m_path != null && m_characterPrefab != null)
                {
                    RoadPathSegment[] path = new RoadPathSegment[m_walkPath.m_path.Length];
                    for (int i = 0; i < m_walkPath.m_path.Length; i++)
                        path[i] = (RoadPathSegment)m_walkPath.m_path[i];
                    int startLane = m_walkPath.m_startLane1;
                    int startOffset = m_walkPath.m_startOffset1;
                    int endLane = m_walkPath.m_endLane1;
                    int endOffset = m_walkPath.m_endOffset1;

                    // A new figure starts at the source door when leaving, or at the car's door
                    // when arriving; otherwise the existing figure gets the new route.
                    if (m_character == null)
                    {
                        CharacterData character = CreateCharacter();

                        if (m_transportIndex == 0)
                        {
                            // Walk out of the building
                            m_sourceLocation.ExitBuilding(ref seed);
                            // ID-seeded door, as elsewhere.
                            ulong fixedSeed = FixedMath.CalculateSeed(m_citizenID);
                            FixedVector3D p = m_sourceLocation.GetDoorPosition(ref fixedSeed);
                            character.InitPosition(p, p);
                        }
                        else if (m_car != null)
                        {
                            // Step out of the car
                            FixedVector3D p = m_car.GetClosestDoorPosition(m_car.m_position, false, true);
                            character.InitPosition(p, p);
                        }

                        // Create new character
                        character.AddPath(path, startLane, startOffset, endLane, endOffset);
                        m_gameState.m_objectManager.AddCharacter(character);
                        m_character = character;
                    }
                    else
                    {
                        // Update path of character
                        m_character.AddPath(path, startLane, startOffset, endLane, endOffset);
                    }
                }

                // Park or remove the car at the destination
                if (m_car != null && m_transportIndex != 0)
                {
                    // On arrival a work vehicle is always removed; an own car is removed only if
                    // it cannot park here, otherwise it stays parked as m_myCar.
                    if ((m_methodFilter & 0xF0) == 0x20 || !m_car.TryParkHere())
                    {
                        m_gameState.m_objectManager.RemoveVehicle(m_car);
                        if (m_car == m_myCar)
                            m_myCar = null;
                        m_car = null;
                    }
                }

                // WalkDriving follows even without a route; with no figure, its next tick goes
                // straight to the car when departing or ends the trip when arriving.
                m_timer = 0;
                m_status = Status.WalkDriving;
                PathData.ClearPath(ref m_walkPath);
                m_pathFindAction = null;
                break;
        }
        return false;
    }

    // Create new default character
    private CharacterData CreateCharacter()
    {
        // Same ID seed and draw order as GetIcon, so the figure's colours match the portrait. The
        // figure is not added to the world here; callers position it and add it.
        ulong seed = FixedMath.CalculateSeed(m_citizenID);
        CharacterData character = new CharacterData();
        character.m_gameState = m_gameState;
        character.m_prefabObject = m_characterPrefab;
        character.m_owner = this;
        // A missing palette leaves that colour at its default.
        if (m_characterPrefab.m_clothPalette1 != null)
            character.m_clothColor1 = (uint)m_characterPrefab.m_clothPalette1.m_colors[FixedMath.Random(ref seed, (uint)m_characterPrefab.m_clothPalette1.m_colors.Length)];
        if (m_characterPrefab.m_clothPalette2 != null)
            character.m_clothColor2 = (uint)m_characterPrefab.m_clothPalette2.m_colors[FixedMath.Random(ref seed, (uint)m_characterPrefab.m_clothPalette2.m_colors.Length)];
        if (m_characterPrefab.m_clothPalette3 != null)
            character.m_clothColor3 = (uint)m_characterPrefab.m_clothPalette3.m_colors[FixedMath.Random(ref seed, (uint)m_characterPrefab.m_clothPalette3.m_colors.Length)];
        if (m_characterPrefab.m_skinPalette != null)
            character.m_skinColor = (uint)m_characterPrefab.m_skinPalette.m_colors[FixedMath.Random(ref seed, (uint)m_characterPrefab.m_skinPalette.m_colors.Length)];
        if (m_characterPrefab.m_hairPalette != null)
            character.m_hairColor = (uint)m_characterPrefab.m_hairPalette.m_colors[FixedMath.Random(ref seed, (uint)m_characterPrefab.m_hairPalette.m_colors.Length)];
        return character;
    }

    // Create new default vehicle
    private VehicleData CreateCar(VehicleObject prefab)
    {
        // No prefab, no car.
        if (prefab == null)
            return null;
        // ID seed, so each car a citizen creates from one prefab gets the same lane offset,
        // colours and trailer.
        ulong seed = FixedMath.CalculateSeed(m_citizenID);
        VehicleData car = new VehicleData();
        car.m_gameState = m_gameState;
        car.m_prefabObject = prefab;
        car.m_owner = this;
        // Parking state 1 on creation; TickWalkDriving sets 3 once the car drives.
        car.m_parkingState = 1;
        // Sideways lane offset drawn between -256 and 256.
        car.m_laneOffset = FixedMath.Random(ref seed, -256, 256);
        // uint.MaxValue where the prefab has no palette.
        if (prefab.m_colorPalette1 != null)
            car.m_color1 = (uint)prefab.m_colorPalette1.m_colors[FixedMath.Random(ref seed, (uint)prefab.m_colorPalette1.m_colors.Length)];
        else
            car.m_color1 = uint.MaxValue;
        if (prefab.m_colorPalette2 != null)
            car.m_color2 = (uint)prefab.m_colorPalette2.m_colors[FixedMath.Random(ref seed, (uint)prefab.m_colorPalette2.m_colors.Length)];
        else
            car.m_color2 = uint.MaxValue;
        // The car is added to the world before its trailer.
        m_gameState.m_objectManager.AddVehicle(car);
        // One trailer from the prefab's list, drawn from the same seed.
        if (prefab.m_trailers.Length > 0)
        {
            int index = FixedMath.Random(ref seed, (uint)prefab.m_trailers.Length);
            VehicleData trailer = car.AddTrailer(prefab.m_trailers[index]);
            m_gameState.m_objectManager.AddVehicle(trailer);
        }
        return car;
    }

    // Walk to car
    private bool TickWalkDriving(uint frame, ref ulong seed)
    {
        // Acts once the figure is missing, failed, stuck or at its destination; while it is still
        // walking nothing happens.
        if (m_character == null || m_character.m_errorState == CharacterData.ErrorState.FatalError || m_character.m_errorState == CharacterData.ErrorState.PathObsolete || m_character.m_atDestination || m_character.m_stopTimer >= 3600)
        {
            // Step into the vehicle when starting the trip
            if (m_transportIndex == 0)
            {
                // Walk to vehicle door before destroying character
                if (m_character != null && m_character.m_errorState != CharacterData.ErrorState.FatalError && m_character.m_errorState != CharacterData.ErrorState.PathObsolete && m_character.m_atDestination && m_timer == 0)
                {
                    // Departing and just at the car: the figure is sent to the car door, or to the
                    // route's start point on the road, and the timer set to 1 so the next pass
                    // gets in.
                    m_timer++;
                    RoadData startRoad = ((RoadPathSegment)m_carPath.m_path[0]).m_road;
                    if (startRoad == null)
                    {
                        // Cancel driving if we aren't starting on a road
                        ArrivedAtDestination(ref seed);
                    }
                    else
                    {
                        FixedVector3D p;
                        if (m_car != null)
                        {
                            // Select door closer to character
                            p = m_car.GetClosestDoorPosition(m_car.m_position, true, false);
                        }
                        else
                        {
                            int lane, offset;
                            // Start lane and offset come from whichever start segment the route
                            // begins with.
                            if (m_carPath.m_path[0] == m_carPath.m_startSegment1)
                            {
                                lane = m_carPath.m_startLane1;
                                offset = m_carPath.m_startOffset1;
                            }
                            else
                            {
                                lane = m_carPath.m_startLane2;
                                offset = m_carPath.m_startOffset2;
                            }
                            // On a backward lane the offset is measured from the other end.
                            if ((startRoad.m_lanes[lane].m_typeMask & RoadLane.Backward) != 0)
                                offset = startRoad.m_lanes[lane].m_length - offset;
                            p = CharacterData.CalculatePos(startRoad, lane, offset);
                        }
                        m_character.SetTarget(p);
                    }
                }
                else
                {
                    // Remove character
                    if (m_character != null)
                    {
                        // Second pass, or no usable figure: the figure is removed before driving.
                        m_gameState.m_objectManager.RemoveCharacter(m_character);
                        m_character = null;
                    }

                    // Get vehicle
                    VehicleData car = null;
                    // Vehicle choice: the current car unless deleted, a work vehicle for a 0x20
                    // trip, otherwise a new own car.
                    if (m_car != null && m_car.m_errorState != VehicleData.ErrorState.Deleted)
                    {
                        // Use existing car
                        car = m_car;
                    }
                    else if ((m_methodFilter & 0xF0) == 0x20 && m_workPlace != null)
                    {
                        // Use work place vehicle
                        VehicleObject prefab = m_workPlace.m_prefabObject.m_vehiclePrefab;
                        if (prefab != null)
                        {
                            // The work vehicle runs as an emergency vehicle only if its prefab is
                            // one and the trip starts at the work place.
                            car = CreateCar(prefab);
                            if (car != null)
                                car.m_emergency = prefab.m_emergencyVehicle && m_sourceLocation == m_workPlace;
                        }
                    }
                    else
                    {
                        // Create own car
                        car = CreateCar(m_vehiclePrefab);
                        m_myCar = car; // Remember we used this car
                    }

                    // Continue on road
                    if (car != null)
                    {
                        // Convert to array
                        RoadPathSegment[] path = new RoadPathSegment[m_carPath.m_path.Length];
                        for (int i = 0; i < m_carPath.m_path.Length; i++)
                            path[i] = (RoadPathSegment)m_carPath.m_path[i];
                        int startLane, startOffset;
                        // Starts from the car's actual lane and position when one was in use,
                        // otherwise from the route's matching start.
                        if (m_car != null)
                        {
                            startLane = m_car.m_frameData2.m_laneIndex;
                            startOffset = (int)m_car.m_frameData2.m_segmentPos;
                        }
                        else if (path[0] == m_carPath.m_startSegment1)
                        {
                            startLane = m_carPath.m_startLane1;
                            startOffset = m_carPath.m_startOffset1;
                        }
                        else
                        {
                            startLane = m_carPath.m_startLane2;
                            startOffset = m_carPath.m_startOffset2;
                        }
                        int endLane, endOffset;
                        // The end comes from whichever end segment the route finishes on.
                        if (path[path.Length - 1] == m_carPath.m_endSegment1)
                        {
                            endLane = m_carPath.m_endLane1;
                            endOffset = m_carPath.m_endOffset1;
                        }
                        else
                        {
                            endLane = m_carPath.m_endLane2;
                            endOffset = m_carPath.m_endOffset2;
                        }

                        // Continue driving
                        if (car.m_errorState == VehicleData.ErrorState.Parked)
                            car.m_errorState = VehicleData.ErrorState.NoError;
                        // A parked car is woken; parking state 3 while driving.
                        car.m_parkingState = 3;
                        car.AddPath(path, startLane, startOffset, endLane, endOffset);
                        m_car = car;
                        // Driving; the route now lives in the vehicle, so the car PathData is
                        // cleared.
                        m_status = Status.Driving;

                        // Leave path data
                        PathData.ClearPath(ref m_carPath);
                    }
                    else
                    {
                        // Cancel driving if there was no car
                        ArrivedAtDestination(ref seed);
                    }
                }
            }

            // Walk into the destination building
            else if (m_character != null && m_character.m_errorState != CharacterData.ErrorState.FatalError && m_character.m_errorState != CharacterData.ErrorState.PathObsolete && m_character.m_atDestination && m_timer == 0)
            {
                // Walk inside building before destroying character
                m_timer++;
                // Arriving on foot: two stages as in TickWalking, sending the figure to the target
                // door first.
                ulong fixedSeed = FixedMath.CalculateSeed(m_citizenID);
                m_character.SetTarget(m_targetLocation.GetDoorPosition(ref fixedSeed));
            }
            else
            {
                // Any other case ends the trip.
                ArrivedAtDestination(ref seed);
            }
        }
        return false;
    }

    // Drive
    private bool TickDriving(uint frame, ref ulong seed)
    {
        // A pending request exists only after a reroute below; it is collected on the next tick.
        if (m_pathFindAction != null)
        {
            // Get path
            if (!m_pathFindAction.IsReady())
                m_gameState.m_carPathFindWaitCount++;
            m_pathFindAction.WaitUntilReady();

            // Update path?
            if (m_pathFindAction.m_result != null && m_car.m_errorState == VehicleData.ErrorState.PathObsolete)
            {
                // With a new route while the car still reports an obsolete path, the car is given
                // it from offset 0 on the stored start lane, to the matching end.
                m_carPath.m_path = m_pathFindAction.m_result as PathManager.Segment[];
                m_pathFindAction.m_result = null;
                m_pathFindAction = null;
                RoadPathSegment[] path = new RoadPathSegment[m_carPath.m_path.Length];
                for (int i = 0; i < m_carPath.m_path.Length; i++)
                    path[i] = (RoadPathSegment)m_carPath.m_path[i];
                int endLane, endOffset;
                if (path[path.Length - 1] == m_carPath.m_endSegment1)
                {
                    endLane = m_carPath.m_endLane1;
                    endOffset = m_carPath.m_endOffset1;
                }
                else
                {
                    endLane = m_carPath.m_endLane2;
                    endOffset = m_carPath.m_endOffset2;
                }
                m_car.AddPath(path, m_carPath.m_startLane1, 0, endLane, endOffset);
                // The car's error state is cleared so it drives on.
                m_car.m_errorState = VehicleData.ErrorState.NoError;
            }

            // No update
            else
            {
                // No route came back, or the car no longer waits for one: the trip ends.
                m_pathFindAction.m_result = null;
                m_pathFindAction = null;
                ArrivedAtDestination(ref seed);
            }
        }
        else if (m_car.m_errorState == VehicleData.ErrorState.FatalError || m_car.m_stopTimer >= 3600 || m_car.m_path == null)
        {
            // A fatal error, a stop timer of 3600 or more, or no path ends the trip.
            ArrivedAtDestination(ref seed);
        }
        else if (m_car.m_errorState == VehicleData.ErrorState.PathObsolete)
        {
            // Find a new path from the end of the current path
            if (m_car.m_path != null && m_car.m_path.Length > 0)
            {
                // Reroute from the end of the current path: its last segment, at an offset of the
                // segment's full length.
                PathManager.Segment startSegment = m_car.m_path[m_car.m_path.Length - 1];
                int startOffset = (int)startSegment.m_length;

                // Execute pathfind job
                PathManager.Segment end, endNext;
                int endOffset, endOffsetNext, endLane, endLaneNext;
                if (FindRoadPosition(m_gameState, m_citizenID, ref seed, m_targetLocation, out end, out endNext, out endOffset, out endOffsetNext, out endLane, out endLaneNext, false))
                {
                    // Car request from one start and no second start to two possible ends; queue
                    // 0.
                    m_pathFindAction = new PathManager.PathFindAction(RoadPathSegment.PrivateCars, 0x19000, 10, 10, startSegment, startOffset, end, endOffset, (PathManager.Segment)null, 0, endNext, endOffsetNext, seed);
                    m_gameState.m_pathManager.AddAction(0, m_pathFindAction);
                    m_carPath = new PathData(m_gameState.m_simulationTime.Ticks);
                    m_carPath.m_startSegment1 = startSegment;
                    m_carPath.m_startSegment2 = null;
                    m_carPath.m_endSegment1 = end;
                    m_carPath.m_endSegment2 = endNext;
                    m_carPath.m_startOffset1 = startOffset;
                    m_carPath.m_startOffset2 = 0;
                    m_carPath.m_endOffset1 = endOffset;
                    m_carPath.m_endOffset2 = endOffsetNext;
                    // The start lane is the car's lane if it is already on the last segment,
                    // otherwise the lane it will take next.
                    m_carPath.m_startLane1 = (m_car.m_frameData2.m_segmentIndex == m_car.m_path.Length - 1) ? m_car.m_frameData2.m_laneIndex : m_car.m_frameData2.m_nextLaneIndex;
                    m_carPath.m_startLane2 = 0;
                    m_carPath.m_endLane1 = endLane;
                    m_carPath.m_endLane2 = endLaneNext;
                }
                else
                {
                    // No route to the destination
                    ArrivedAtDestination(ref seed);
                }
            }
            else
            {
                ArrivedAtDestination(ref seed);
            }
        }
        else
        {
            // Check if we reached the end of the path
            if (m_car.m_frameData2.m_segmentIndex == m_car.m_path.Length - 1 && m_car.m_frameData2.m_segmentPos >= m_car.m_endPos - 24576 && m_car.m_frameData2.m_speed < 8)
            {
                // Arrived when on the last segment, within 24576 of the end position, at a speed
                // below 8. The walk to the target is then prepared on this same tick: timer 2 and
                // InitDriving, whose pre-decrement gives step 1.
                m_timer = 2;
                m_transportIndex = 1;
                m_status = Status.InitDriving;
                return TickInitDriving(frame, ref seed);
            }
        }

        return false;
    }

    // Init citizen AI to public transport
    private bool TickInitTransport(uint frame, ref ulong seed)
    {
        // Entered with timer 2, so step 1 plans the walk between rides and step 0, or -1, starts
        // it. The walk runs from the source or the previous ride's arrival stop to the next ride's
        // boarding stop or the target.
        switch (--m_timer)
        {
            case 1:
                // Find path
                LineData.Stop prevStop = null;
                LineData.Stop nextStop = null;
                FixedVector3D prevPos = new FixedVector3D();
                FixedVector3D nextPos = new FixedVector3D();

                // Find path segments
                m_walkPath = new PathData(m_gameState.m_simulationTime.Ticks);
                // Both ends default to the buildings; a ride after or before replaces them with
                // stops.
                PlacementData prevDestination = m_sourceLocation;
                PlacementData nextDestination = m_targetLocation;
                // A ride remains, so the walk ends at its boarding stop.
                if (m_transportIndex < m_transportPath.m_path.Length)
                {
                    nextDestination = null;
                    TransportPathSegment transportSegment = (TransportPathSegment)m_transportPath.m_path[m_transportIndex];

                    // Get stop, but only if we are arriving before the line was edited
                    LineData.Stop stop = null;
                    // The stop is used only if the line was not edited after the route was found
                    // and the index is in range; otherwise the walk, and with it the transport
                    // trip, is cancelled.
                    if (transportSegment.m_line.m_lineEditTime < m_transportPath.m_pathFindTime && transportSegment.m_line.m_stops != null && transportSegment.m_line.m_stops.Length > transportSegment.m_stopIndex)
                    {
                        stop = transportSegment.m_line.m_stops[transportSegment.m_stopIndex];
                    }
                    if (stop != null && m_walkPath != null)
                    {
                        nextStop = stop;
                        RoadData stopRoadData = stop.m_stop.GetRoad();
                        // A stop off a plain road is reached through its placement with the
                        // walking search; a stop on a road gives a waiting-lane spot directly.
                        if (stopRoadData == null || stopRoadData.m_type.m_type != RoadType.Type.Road)
                        {
                            // Walk to stop position on another road
                            nextDestination = (PlacementData)stop.m_stop;
                        }
                        else
                        {
                            // Walk straight to stop position
                            int offsetPos = ((StopData)stop.m_stop).GetRandomPos(ref seed);
                            // Walking segments of the stop's road, with a random spot on the
                            // waiting lane.
                            m_walkPath.m_endSegment1 = stopRoadData.m_walkSegmentA;
                            m_walkPath.m_endSegment2 = stopRoadData.m_walkSegmentB;
                            m_walkPath.m_endLane1 = ((StopData)stop.m_stop).GetWaitingLaneIndex();
                            m_walkPath.m_endLane2 = m_walkPath.m_endLane1;
                            // The spot is carried from the stop lane to the waiting lane and, on a
                            // backward lane, measured from the other end; the second end is the
                            // same spot from the other end.
                            m_walkPath.m_endOffset1 = VehicleData.TransferSegmentPos(offsetPos, stopRoadData.m_lanes[stop.m_stop.GetLaneIndex(stopRoadData, true)], stopRoadData.m_lanes[m_walkPath.m_endLane1]);
                            if ((stopRoadData.m_lanes[m_walkPath.m_endLane1].m_typeMask & RoadLane.Backward) != 0)
                                m_walkPath.m_endOffset1 = stopRoadData.m_lanes[m_walkPath.m_endLane1].m_length - m_walkPath.m_endOffset1;
                            m_walkPath.m_endOffset2 = stopRoadData.m_lanes[m_walkPath.m_endLane1].m_length - m_walkPath.m_endOffset1;
                        }
                    }
                    else
                    {  
                        // Cancel transport if no path
                        PathData.ClearPath(ref m_walkPath);
                    }
                }

                // Get other end?
                if (nextDestination != null)
                {
                    // find new destination
                    PathManager.Segment endSegment1, endSegment2;
                    int endOffset1, endOffset2, endLane1, endLane2;
                    // Walking position near the building or stop placement.
                    if (m_walkPath != null && FindRoadPosition(m_gameState, m_citizenID, ref seed, nextDestination, out endSegment1, out endSegment2, out endOffset1, out endOffset2, out endLane1, out endLane2, true))
                    {
                        // Update the teleport position of the stop
                        if (nextStop != null && endSegment1 != null)
                        {
                            // The stop's teleport position is moved to the spot found.
                            RoadPathSegment closestSegment = (RoadPathSegment)endSegment1;
                            int subLaneIndex;
                            FixedVector3D currentPosition = CharacterData.CalculatePos(closestSegment.m_road, endLane1, endOffset1, out subLaneIndex);
                            nextStop.m_stop.UpdateTeleportPosition(closestSegment.m_road, currentPosition, subLaneIndex);
                        }

                        // Update destination
                        m_walkPath.m_endSegment1 = endSegment1;
                        m_walkPath.m_endSegment2 = endSegment2;
                        m_walkPath.m_endOffset1 = endOffset1;
                        m_walkPath.m_endOffset2 = endOffset2;
                        m_walkPath.m_endLane1 = endLane1;
                        m_walkPath.m_endLane2 = endLane2;
                    }
                    else
                    {
                        // Cancel transport if no path
                        PathData.ClearPath(ref m_walkPath);
                    }
                }

                // Get other start?
                if (m_transportIndex > 0)
                {
                    // Find new start
                    prevDestination = null;
                    // After a ride: its arrival stop is the one after the ride's boarding index,
                    // wrapping. Example: index 4 on a line of 5 stops arrives at index 0.
                    TransportPathSegment transportSegment = (TransportPathSegment)m_transportPath.m_path[m_transportIndex - 1];

                    // Get stop, but only if we are arriving before the line was edited
                    LineData.Stop stop = null;
                    if (transportSegment.m_line.m_lineEditTime < m_transportPath.m_pathFindTime && transportSegment.m_line.m_stops != null && transportSegment.m_line.m_stops.Length > 0)
                    {
                        stop = transportSegment.m_line.m_stops[(transportSegment.m_stopIndex + 1) % transportSegment.m_line.m_stops.Length];
                    }
                    // Only StopData stops are used.
                    if (stop != null && m_walkPath != null && stop.m_stop is StopData)
                    {
                        prevStop = stop;
                        // A stop that gives a character position is walked from through the
                        // walking search; otherwise the walk starts on the waiting lane and
                        // nextPos is that spot.
                        if (stop.m_stop.GetCharacterPosition(out prevPos, out nextPos, ref seed))
                        {
                            // Walk straight to stop vehicle
                            prevDestination = (PlacementData)stop.m_stop;
                        }
                        else
                        {
                            // Walk straight to stop position
                            RoadData stopRoadData = stop.m_stop.GetRoad();
                            int offsetPos = ((StopData)stop.m_stop).GetRandomPos(ref seed);
                            int waitingLane = ((StopData)stop.m_stop).GetWaitingLaneIndex();
                            int offsetPos2 = VehicleData.TransferSegmentPos(offsetPos, stopRoadData.m_lanes[stop.m_stop.GetLaneIndex(stopRoadData, false)], stopRoadData.m_lanes[waitingLane]);
                            if ((stopRoadData.m_lanes[waitingLane].m_typeMask & RoadLane.Backward) != 0)
                                offsetPos2 = stopRoadData.m_lanes[waitingLane].m_length - offsetPos2;
                            m_walkPath.m_startSegment1 = stopRoadData.m_walkSegmentA;
                            m_walkPath.m_startSegment2 = stopRoadData.m_walkSegmentB;
                            m_walkPath.m_startLane1 = waitingLane;
                            m_walkPath.m_startLane2 = waitingLane;
                            m_walkPath.m_startOffset1 = offsetPos2;
                            m_walkPath.m_startOffset2 = stopRoadData.m_lanes[m_walkPath.m_startLane1].m_length - m_walkPath.m_startOffset1;
                            nextPos = CharacterData.CalculatePos(stopRoadData, waitingLane, offsetPos2);
                        }
                    }
                    else
                    {
                        // Cancel transport if no path
                        PathData.ClearPath(ref m_walkPath);
                    }
                }

                // Get other start?
                if (prevDestination != null)
                {
                    // Find new start
                    PathManager.Segment startSegment1, startSegment2;
                    int startOffset1, startOffset2, startLane1, startLane2;
                    // Walking position near the arrival stop's placement.
                    if (m_walkPath != null && FindRoadPosition(m_gameState, m_citizenID, ref seed, prevDestination, out startSegment1, out startSegment2, out startOffset1, out startOffset2, out startLane1, out startLane2, true))
                    {
                        // Update the teleport position of the stop
                        if (prevStop != null && startSegment1 != null)
                        {
                            RoadPathSegment closestSegment = (RoadPathSegment)startSegment1;
                            int subLaneIndex;
                            FixedVector3D currentPosition = CharacterData.CalculatePos(closestSegment.m_road, startLane1, startOffset1, out subLaneIndex);
                            prevStop.m_stop.UpdateTeleportPosition(closestSegment.m_road, currentPosition, subLaneIndex);
                        }

                        // Update start
                        m_walkPath.m_startSegment1 = startSegment1;
                        m_walkPath.m_startSegment2 = startSegment2;
                        m_walkPath.m_startOffset1 = startOffset1;
                        m_walkPath.m_startOffset2 = startOffset2;
                        m_walkPath.m_startLane1 = startLane1;
                        m_walkPath.m_startLane2 = startLane2;
                    }
                    else
                    {
                        // Cancel transport if no path
                        PathData.ClearPath(ref m_walkPath);
                    }
                }

                // Execute pathfind job
                if (m_walkPath != null && m_characterPrefab != null)
                {
                    // Walk request, queue 2.
                    m_pathFindAction = new PathManager.PathFindAction(0, 0x19000, 10, 10, m_walkPath.m_startSegment1, m_walkPath.m_startOffset1, m_walkPath.m_endSegment1, m_walkPath.m_endOffset1, m_walkPath.m_startSegment2, m_walkPath.m_startOffset2, m_walkPath.m_endSegment2, m_walkPath.m_endOffset2, seed);
                    m_gameState.m_pathManager.AddAction(2, m_pathFindAction);
                }

                // Make sure character is initiated at stop
                if (m_characterPrefab != null && prevStop != null && m_walkPath != null && m_currentTransport != null && m_character == null)
                {
                    // Just off a vehicle without a figure: one is made beside the vehicle door
                    // nearest nextPos, raised by the platform height and moved sideways by 6144
                    // for water vehicles or 2560 otherwise.
                    CharacterData character = CreateCharacter();
                    FixedVector3D vehPos = m_currentTransport.m_vehicle.GetClosestDoorPosition(nextPos, false, true);
                    FixedVector3D vehDeltaPos = nextPos - vehPos;
                    FixedVector2D perpVehPos = new FixedVector2D(m_currentTransport.m_vehicle.m_tangent.z, -m_currentTransport.m_vehicle.m_tangent.x);
                    vehPos.y += ((StopData)prevStop.m_stop).m_prefabObject.m_platformHeight;
                    FixedMath.Normalize2D(ref perpVehPos, m_currentTransport.m_vehicle.m_prefabObject.m_type.m_waterVehicle ? 6144 : 2560);
                    // The sign of the dot product picks the side of the vehicle facing nextPos.
                    if (vehDeltaPos.x * (long)perpVehPos.x + vehDeltaPos.z * (long)perpVehPos.z < 0)
                        character.InitPosition(vehPos, vehPos - new FixedVector3D(perpVehPos.x, 0, perpVehPos.z), true);
                    else
                        character.InitPosition(vehPos, vehPos + new FixedVector3D(perpVehPos.x, 0, perpVehPos.z), true);
                    m_gameState.m_objectManager.AddCharacter(character);
                    m_character = character;
                }
                // Leaving the vehicle gives back its passenger count.
                SetCurrentTransport(null);
                break;

            // Step -1 comes on the tick after the figure was sent to the stop's character position
            // with the timer at 0; the timer test below then fails and the walk route is handed
            // over.
            case -1:
            case 0:
                // Destroy remaining passenger vehicle
                if (m_myCar != null)
                {
                    // A trip by transport does not keep the own car.
                    m_gameState.m_objectManager.RemoveVehicle(m_myCar);
                    m_myCar = null;
                }

                // Get path
                if (m_pathFindAction != null)
                {
                    // Collects the walking route.
                    if (!m_pathFindAction.IsReady())
                        m_gameState.m_walkPathFindWaitCount++;
                    m_pathFindAction.WaitUntilReady();
                    m_walkPath.m_path = m_pathFindAction.m_result as PathManager.Segment[];
                    m_walkPath.m_length = m_pathFindAction.m_length;
                    m_pathFindAction.m_result = null;
                    m_pathFindAction = null;
                }

                // Just off a vehicle: wait until the figure stands at its destination.
                if (m_character != null)
                {
                    if (m_character.m_atDestination)
                    {
                        // Make sure we reached passenger vehicle
                        if (m_transportIndex > 0 && m_timer == 0)
                        {
                            // A line edit or an arrival index out of range ends the trip.
                            TransportPathSegment transportSegment = (TransportPathSegment)m_transportPath.m_path[m_transportIndex - 1];
                            if (transportSegment.m_line.m_lineEditTime >= m_transportPath.m_pathFindTime || transportSegment.m_line.m_stops == null || transportSegment.m_stopIndex + 1 >= transportSegment.m_line.m_stops.Length)
                            {
                                PathData.ClearPath(ref m_walkPath);
                                m_pathFindAction = null;
                                ArrivedAtDestination(ref seed);
                                return false;
                            }
                            LineData.Stop arrivalStop = transportSegment.m_line.m_stops[transportSegment.m_stopIndex + 1];
                            FixedVector3D characterPosition;
                            FixedVector3D characterDirection;
                            // If the stop gives a character position, the figure walks there
                            // first.
                            if (arrivalStop.m_stop.GetCharacterPosition(out characterPosition, out characterDirection, ref seed))
                            {
                                m_character.SetTarget(characterPosition);
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // Wait for character to arrive
                        m_timer++;
                        // The timer was raised back, so the next pre-decrement returns here until
                        // the figure arrives.
                        return false;
                    }
                }

                // Set character path
                if (m_walkPath != null && m_walkPath.m_path != null && m_characterPrefab != null)
                {
                    // Convert to array
                    RoadPathSegment[] path = new RoadPathSegment[m_walkPath.m_path.Length];
                    for (int i = 0; i < m_walkPath.m_path.Length; i++)
                        path[i] = (RoadPathSegment)m_walkPath.m_path[i];
                    int startLane = m_walkPath.m_startLane1;
                    int startOffset = m_walkPath.m_startOffset1;
                    int endLane = m_walkPath.m_endLane1;
                    int endOffset = m_walkPath.m_endOffset1;

                    // A new figure is positioned only when leaving the source building; otherwise
                    // the figure from the vehicle takes the route.
                    if (m_character == null)
                    {
                        CharacterData character = CreateCharacter();

                        // Walk out the building
                        if (m_transportIndex == 0)
                        {
                            m_sourceLocation.ExitBuilding(ref seed);
                            ulong fixedSeed = FixedMath.CalculateSeed(m_citizenID);
                            FixedVector3D p = m_sourceLocation.GetDoorPosition(ref fixedSeed);
                            character.InitPosition(p, p);
                        }

                        // Create new character
                        character.AddPath(path, startLane, startOffset, endLane, endOffset);
                        m_gameState.m_objectManager.AddCharacter(character);
                        m_character = character;
                    }
                    else
                    {
                        if (m_transportIndex > 0)
                        {
                            // Stop if the line was edited after the path was found
                            TransportPathSegment transportSegment = (TransportPathSegment)m_transportPath.m_path[m_transportIndex - 1];
                            // The line is checked again; an edit since the route was found ends
                            // the trip.
                            if (transportSegment.m_line == null || transportSegment.m_line.m_lineEditTime >= m_transportPath.m_pathFindTime)
                            {
                                ArrivedAtDestination(ref seed);
                                PathData.ClearPath(ref m_walkPath);
                                m_pathFindAction = null;
                                return false;
                            }
                            LineData.Stop arrivalStop = transportSegment.m_line.m_stops[transportSegment.m_stopIndex + 1];
                            RoadData roadData = arrivalStop.m_stop.GetRoad();
                            // When arriving off a plain road, the figure's error state is set to
                            // NotInitialized.
                            if (roadData == null || roadData.m_type.m_type != RoadType.Type.Road)
                            {
                                // Cancel walk forward if we aren't arriving on a road
                                m_character.m_errorState = CharacterData.ErrorState.NotInitialized;
                            }
                        }

                        // Update path of character
                        m_character.AddPath(path, startLane, startOffset, endLane, endOffset);
                    }

                    // Walk to the stop or the target.
                    m_timer = 0;
                    m_status = Status.WalkTransport;
                }
                else
                {
                    ArrivedAtDestination(ref seed);
                }
                // Route and request are dropped in every case.
                PathData.ClearPath(ref m_walkPath);
                m_pathFindAction = null;
                break;
        }
        return false;
    }

    // Set current stop
    private void SetCurrentStop(LineData.Stop stop)
    {
        // No change for the same stop. Counts move only while the line's m_objectID is not 0, on
        // the line stop and on the StopData when the stop is one.
        if (stop == m_currentStop)
            return;
        if (m_currentStop != null && m_currentStop.m_line.m_objectID != (ushort)0)
        {
            m_currentStop.m_passengerCount--;
            StopData stopData = m_currentStop.m_stop as StopData;
            if (stopData != null)
                stopData.m_passengerCount--;
        }
        m_currentStop = stop;
        if (m_currentStop != null && m_currentStop.m_line.m_objectID != (ushort)0)
        {
            m_currentStop.m_passengerCount++;
            StopData stopData = m_currentStop.m_stop as StopData;
            if (stopData != null)
                stopData.m_passengerCount++;
        }
    }

    // Set current transport
    private void SetCurrentTransport(LineData.Vehicle transport)
    {
        // No change for the same vehicle; the vehicle's passenger count follows the citizen.
        if (transport == m_currentTransport)
            return;
        if (m_currentTransport != null && m_currentTransport.m_vehicle != null)
            m_currentTransport.m_vehicle.m_passengerCount--;
        m_currentTransport = transport;
        if (m_currentTransport != null && m_currentTransport.m_vehicle != null)
            m_currentTransport.m_vehicle.m_passengerCount++;
    }

    // Set happiness and the company to blame
    private void SetHappiness(int value, CompanyData company, HappinessReason reason)
    {
        // Each call with a company also adds the value to its reputation shift for this group, so
        // -512 lowers it by 512 and a positive value raises it; a null company shifts nothing.
        m_currentHappiness = value;
        m_blameCompany = company;
        m_happinessReason = reason;
        if (company != null)
            company.m_repShift[(int)m_socialGroup] += value;
    }

    // Walk to transport
    private bool TickWalkTransport(uint frame, ref ulong seed)
    {
        // Three cases: a failed or stuck walk ends the trip, waiting at a stop, or walking to a
        // stop or the target. The stuck test applies only while not at a stop.
        if (m_character.m_errorState == CharacterData.ErrorState.FatalError || m_character.m_errorState == CharacterData.ErrorState.PathObsolete || (m_currentStop == null && m_character.m_stopTimer >= 3600))
        {
            ArrivedAtDestination(ref seed);
        }
        else if (m_currentStop != null)
        {
            // Potentially blame company
            if (m_currentHappiness < 0)
            {
                // Blame the company for this
                if (m_currentStop.m_stop is StopData)
                {
                    StopData stopData = (StopData)m_currentStop.m_stop;
                    if (m_blameCompany == stopData.m_owner)
                    {
                        if (m_currentHappiness >= -512)
                            stopData.m_annoyedCounter = Mathf.Min(stopData.m_annoyedCounter + 2, 2);
                        else
                            stopData.m_angryCounter = Mathf.Min(stopData.m_angryCounter + 2, 2);
                    }
                }

                // Stop waiting if happiness is too low
                if (m_currentHappiness <= -1024)
                {
                    SetCurrentStop(null);
                    SetCurrentTransport(null);
                    PathData.ClearPath(ref m_transportPath);
                    m_transportIndex = 0;
                    m_timer = 2;
                    m_status = Status.InitWalking;
                    PathData.ClearPath(ref m_walkPath);
                    return false;
                }
            }

            // Check that stop is still there
            if (m_currentStop.m_line.m_objectID == (ushort)0 || m_currentStop.m_stop == null)
            {
                ArrivedAtDestination(ref seed);
            }
            else
            {
                if (m_currentStop.m_stoppedVehicle != null)
                {
                    if (m_currentStop.m_stoppedVehicle.m_waitingForPath != -1 || m_currentStop.m_stoppedVehicle.m_nextDeparture != 0)
                    {
                        if (m_currentStop.m_stoppedVehicle.m_vehicle.m_errorState != VehicleData.ErrorState.FatalError)
                        {
                            if (m_character != null)
                            {
                                if (m_character.m_atDestination)
                                {
                                    if (m_timer <= 0)
                                    {
                                        // Chance that the driver ignores waiting passengers
                                        LineData line = m_currentStop.m_stoppedVehicle.m_line;
                                        CompanyData company = (CompanyData)line.m_owner;
                                        long driverCostMultiplier = 800 + Mathf.Clamp(m_gameState.m_cityManager.m_economyData.m_economy >> 2, -500, 500) + company.m_overcrowding * company.m_overcrowding / 25;
                                        long driverQualityMultiplier = (company.m_driverWage * 100L) / driverCostMultiplier;
                                        long driverDegradationChange = 5120000L / (50 * driverQualityMultiplier * driverQualityMultiplier + 10000);
                                        bool ignoreLine = FixedMath.RandomBits(ref seed, 9) < driverDegradationChange;

                                        // Vehicle capacity including allowed overcrowding
                                        int vehicleCapacity = (m_currentStop.m_stoppedVehicle.m_vehicle.GetCapacity() * (100 + company.m_overcrowding) + 50) / 100;
                                        if (m_currentStop.m_stoppedVehicle.m_vehicle.m_stopTimer >= 200)
                                        {
                                            // Finish waiting anyway
                                            m_timer = 10 - m_timer;
                                        }
                                        else if (ignoreLine)
                                        {
                                            // Driver ignores the passenger
                                            if (m_currentHappiness <= -512)
                                                SetHappiness(-1024, company, HappinessReason.Ignored);
                                            else
                                                SetHappiness(-512, company, HappinessReason.Ignored);
                                            m_timer = 10 - m_timer;
                                        }
                                        else if (vehicleCapacity > m_currentStop.m_stoppedVehicle.m_vehicle.m_passengerCount)
                                        {
                                            FixedVector3D vehicleDoorPos = m_currentStop.m_stoppedVehicle.m_vehicle.GetClosestDoorPosition(m_character.m_frameData2.m_position, true, false);
                                            FixedVector3D stopPos = m_character.m_frameData2.m_position - vehicleDoorPos;

                                            // Give up if too far away from the vehicle
                                            if (stopPos.x >= 131072 || stopPos.z >= 131072)
                                            {
                                                ArrivedAtDestination(ref seed);
                                                return false;
                                            }

                                            FixedVector2D vehiclePerp = new FixedVector2D(m_currentStop.m_stoppedVehicle.m_vehicle.m_tangent.z, -m_currentStop.m_stoppedVehicle.m_vehicle.m_tangent.x);
                                            vehicleDoorPos.y += ((StopData)m_currentStop.m_stop).m_prefabObject.m_platformHeight;
                                            FixedMath.Normalize2D(ref vehiclePerp, m_currentStop.m_stoppedVehicle.m_vehicle.m_prefabObject.m_type.m_waterVehicle ? 6144 : 2560);

                                            // Walk next to the vehicle door
                                            if (stopPos.x * (long)vehiclePerp.x + stopPos.z * (long)vehiclePerp.z < 0)
                                                m_character.SetTarget(vehicleDoorPos - new FixedVector3D(vehiclePerp.x, 0, vehiclePerp.z));
                                            else
                                                m_character.SetTarget(vehicleDoorPos + new FixedVector3D(vehiclePerp.x, 0, vehiclePerp.z));
                                            m_currentStop.m_stoppedVehicle.m_vehicle.m_stopTimer = Mathf.Min(m_currentStop.m_stoppedVehicle.m_vehicle.m_stopTimer, 200);

                                            // Set happiness
                                            SetCurrentTransport(m_currentStop.m_stoppedVehicle);
                                            SetHappiness(1024 - (company.m_reputations[(int)m_socialGroup] * 1024 >> 20), company, HappinessReason.None);

                                            long timeDiff = m_gameState.m_simulationTime.Ticks - m_currentStop.m_stoppedVehicle.m_departure - m_currentStop.m_timeOffset;
                                            int minutesLate = (int)(timeDiff / TimeSpan.TicksPerMinute);
                                            // Happiness falls 5 points for each minute beyond 30
                                            // late, with a floor of -1023.
                                            if (minutesLate >= 30)
                                                SetHappiness(Mathf.Max(-1023, (30 - minutesLate) * 5), company, HappinessReason.Delay);
                                            m_timer = 1;
                                        }
                                        else
                                        {
                                            // No room
                                            if (m_currentHappiness <= -512)
                                                SetHappiness(-1024, company, HappinessReason.CannotFit);
                                            else if (m_currentHappiness <= -256)
                                                SetHappiness(-512, company, HappinessReason.CannotFit);
                                            else
                                                SetHappiness(-256, company, HappinessReason.CannotFit);
                                            m_timer = 10 - m_timer;
                                        }
                                    }
                                    else if (m_timer == 1)
                                    {
                                        FixedVector3D vehiclePos = m_currentStop.m_stoppedVehicle.m_vehicle.GetClosestDoorPosition(m_character.m_frameData2.m_position, true, false);
                                        FixedVector3D stopPos = m_character.m_frameData2.m_position - vehiclePos;

                                        // Give up if too far away from the vehicle
                                        if (stopPos.x >= 131072 || stopPos.z >= 131072)
                                        {
                                            ArrivedAtDestination(ref seed);
                                            return false;
                                        }

                                        // Hop on
                                        vehiclePos.y += ((StopData)m_currentStop.m_stop).m_prefabObject.m_platformHeight;
                                        m_character.SetTarget(vehiclePos);
                                        m_currentStop.m_stoppedVehicle.m_vehicle.m_stopTimer = Mathf.Min(m_currentStop.m_stoppedVehicle.m_vehicle.m_stopTimer, 200);
                                        m_timer++;
                                    }
                                    else if (m_timer == 2)
                                    {
                                        m_gameState.m_objectManager.RemoveCharacter(m_character);
                                        m_character = null;
                                    }
                                }
                                else if (m_timer > 0 && m_timer < 10)
                                {
                                    // Wait for person
                                    m_currentStop.m_stoppedVehicle.m_vehicle.m_stopTimer = Mathf.Min(m_currentStop.m_stoppedVehicle.m_vehicle.m_stopTimer, 200);
                                }
                            }
                            // Board the vehicle
                            if (m_character == null)
                            {
                                if (m_currentStop.m_stop is StopData)
                                {
                                    StopData stopData = (StopData)m_currentStop.m_stop;
                                    stopData.m_transportedToday++;
                                    stopData.m_totalTransported++;
                                }
                                if (m_currentStop.m_stoppedVehicle != null && m_currentStop.m_stoppedVehicle.m_depotVehicle != null)
                                {
                                    DepotData.Vehicle depotVehicle = m_currentStop.m_stoppedVehicle.m_depotVehicle;

                                    // Count passenger for the vehicle
                                    depotVehicle.m_transportedToday++;
                                    depotVehicle.m_totalTransported++;

                                    // Count passenger for a random car of the vehicle
                                    if (depotVehicle.m_cars != null && depotVehicle.m_cars.Length != 0)
                                    {
                                        depotVehicle = depotVehicle.m_cars[FixedMath.Random(ref seed, (uint)depotVehicle.m_cars.Length)];
                                        depotVehicle.m_transportedToday++;
                                        depotVehicle.m_totalTransported++;
                                    }
                                }
                                SetCurrentTransport(m_currentStop.m_stoppedVehicle);
                                SetCurrentStop(null);
                                m_status = Status.Transport;
                                PathData.ClearPath(ref m_walkPath);
                                if (m_transportIndex < m_transportPath.m_path.Length)
                                {
                                    // Pay fare
                                    TransportPathSegment transportSegment = (TransportPathSegment)m_transportPath.m_path[m_transportIndex];
                                    LineData line = transportSegment.m_line;
                                    CompanyData company = (CompanyData)line.m_owner;
                                    long priceSegment = m_transportPath.m_segmentCost[m_transportIndex];
                                    priceSegment = priceSegment * m_gameState.m_incomeMultiplier / 100;
                                    company.m_money += priceSegment * m_gameState.m_spendMultiplier / 100;
                                    company.m_transportedWithTwoVehicles++;
                                    line.m_currentIncome += priceSegment;
                                    line.m_transportedToday++;
                                    line.m_totalTransported++;
                                    if (priceSegment == 0)
                                        line.m_currentCheaters++;

                                    // Track passenger statistics
                                    string socialGroupString = m_socialGroup.ToString();
                                    m_gameState.m_dataManager.GetHistoryData(company, "transport-by-group", true).AddData(socialGroupString, 1, 0);
                                    m_gameState.m_dataManager.GetHistoryData(company, "transport-by-type", true).AddData(line.m_type.m_id, 1, 0);
                                    m_gameState.m_dataManager.GetHistoryData(company, "cashflow", true).AddData(line.m_type.m_id, (int)priceSegment, 0);
                                    StatManager.Lock();
                                    try
                                    {
                                        StatManager.Array statTransport = StatManager.Get<StatManager.Array>("transport-total");
                                        statTransport.Get<StatManager.Long>(string.Empty).Modify(false, 1);
                                        statTransport.Get<StatManager.Long>(socialGroupString).Modify(false, 1);
                                        statTransport.Get<StatManager.Long>(line.m_type.m_id).Modify(false, 1);
                                        statTransport = StatManager.Get<StatManager.Array>("transport-session");
                                        statTransport.Get<StatManager.Long>(string.Empty).Modify(false, 1);
                                        statTransport.Get<StatManager.Long>(socialGroupString).Modify(false, 1);
                                        statTransport.Get<StatManager.Long>(line.m_type.m_id).Modify(false, 1);
                                    }
                                    finally
                                    {
                                        StatManager.Unlock();
                                    }

                                    // Unlock landmark
                                    if (m_gameState.m_cityManager.m_cityData.m_landmarkUnlockTarget != 0)
                                    {
                                        if (++m_gameState.m_cityManager.m_cityData.m_landmarkUnlockProgress == m_gameState.m_cityManager.m_cityData.m_landmarkUnlockTarget)
                                        {
                                            m_gameState.m_cityManager.m_cityData.m_landmarkUnlockCount++;
                                            m_gameState.m_cityManager.m_cityData.m_landmarkUnlockTarget = 0;
                                            m_gameState.m_cityManager.m_cityData.m_landmarkUnlockProgress = 0;
                                            string formatString = Locale.Get("GUI_MESSAGE_INGAME_PATTERN2");
                                            string unlockedString = Locale.Get("GUI_MESSAGE_LANDMARK_UNLOCKED");
                                            m_gameState.AddMessage(string.Format(formatString, unlockedString), null);
                                        }
                                    }

                                    // Skip duplicate stops
                                    int index = transportSegment.m_stopIndex;
                                    while (++m_transportIndex < m_transportPath.m_path.Length)
                                    {
                                        transportSegment = (TransportPathSegment)m_transportPath.m_path[m_transportIndex];
                                        if (transportSegment.m_line != line)
                                            break;
                                        if (transportSegment.m_stopIndex < index)
                                            break;
                                        index = transportSegment.m_stopIndex;
                                    }
                                }
                            }
                            return false;
                        }
                    }
                }

                // We've waited long enough
                if (m_timer >= 10)
                    m_timer = 10 - m_timer;
                ulong baseSeed = FixedMath.CalculateSeed(m_citizenID);
                int totalSeconds = ((FixedMath.Random(ref baseSeed, 120, 200) * m_gameState.m_nonlinearTime) >> 10);

                // Gradually become less happy if too late
                m_timer--;
                if (m_timer == -totalSeconds)
                {
                    StopData stopData = (StopData)m_currentStop.m_stop;
                    CompanyData company = (CompanyData)stopData.m_owner;
                    SetHappiness(-256, company, HappinessReason.WaitingTime);
                }
                else if (m_timer == -(totalSeconds * 13 >> 3))
                {
                    StopData stopData = (StopData)m_currentStop.m_stop;
                    CompanyData company = (CompanyData)stopData.m_owner;
                    SetHappiness(-640, company, HappinessReason.WaitingTime);
                }
                else if (m_timer == -(totalSeconds << 1))
                {
                    StopData stopData = (StopData)m_currentStop.m_stop;
                    CompanyData company = (CompanyData)stopData.m_owner;
                    SetHappiness(-1024, company, HappinessReason.WaitingTime);
                }
            }
        }
        else if (m_character.m_atDestination)
        {
            if (m_transportIndex < m_transportPath.m_path.Length)
            {
                // Make sure we arrived at the stop
                TransportPathSegment transportSegment = (TransportPathSegment)m_transportPath.m_path[m_transportIndex];
                if (transportSegment.m_line.m_stops != null && transportSegment.m_line.m_stops.Length > transportSegment.m_stopIndex)
                {
                    LineData.Stop stop = transportSegment.m_line.m_stops[transportSegment.m_stopIndex];
                    FixedVector3D pos;
                    FixedVector3D dir;
                    if (stop.m_stop.GetCharacterPosition(out pos, out dir, ref seed))
                    {
                        // Hop onto the curb
                        m_character.InitPosition(pos, dir, true);
                        SetCurrentStop(stop);
                        m_timer = 0;
                    }
                    else if (FixedMath.VectorLengthSq3D(((PlacementData)stop.m_stop).m_position - m_character.m_frameData2.m_position) < (1 << 30))
                    {
                        // Wait at the stop
                        SetCurrentStop(stop);
                        m_timer = 0;
                    }
                    else
                    {
                        ArrivedAtDestination(ref seed);
                    }
                }
                else
                {
                    ArrivedAtDestination(ref seed);
                }
            }
            else if (m_timer == 0)
            {
                // Walk inside building before destroying character
                m_timer++;
                ulong fixedSeed = FixedMath.CalculateSeed(m_citizenID);
                m_character.SetTarget(m_targetLocation.GetDoorPosition(ref fixedSeed));
            }
            else
            {
                ArrivedAtDestination(ref seed);
            }
        }
        return false;
    }

    // Use public transport
    private bool TickTransport(uint frame, ref ulong seed)
    {
        // Potentially blame company
        if (m_currentHappiness < 0 && m_currentTransport.m_line != null && m_blameCompany == m_currentTransport.m_line.m_owner)
        {
            if (m_currentHappiness >= -512)
                m_currentTransport.m_annoyedCounter = Mathf.Min(m_currentTransport.m_annoyedCounter + 2, 2);
            else
                m_currentTransport.m_angryCounter = Mathf.Min(m_currentTransport.m_angryCounter + 2, 2);
        }

        if (m_currentTransport.m_vehicle == null || m_currentTransport.m_vehicle.m_errorState == VehicleData.ErrorState.FatalError || m_currentTransport.m_vehicle.m_errorState == VehicleData.ErrorState.Deleted)
        {
            ArrivedAtDestination(ref seed);
        }
        else if (m_currentTransport.m_vehicle.m_errorState == VehicleData.ErrorState.Stopped)
        {
            bool waitForOther = false;
            TransportPathSegment transportSegment = (TransportPathSegment)m_transportPath.m_path[m_transportIndex - 1];

            // Check that we are waiting for this vehicle
            if (transportSegment.m_line.m_stops == null || transportSegment.m_line.m_stops.Length == 0)
            {
                ArrivedAtDestination(ref seed);
            }
            else if (m_currentTransport.m_nextStopIndex == -1)
            {
                if (m_currentTransport.m_nextDeparture == 0)
                {
                    // Find the first stop going from the end point, that is in this line
                    LineData.Stop nextStop = transportSegment.m_line.m_stops[(transportSegment.m_stopIndex + 1) % transportSegment.m_line.m_stops.Length];
                    while (nextStop.m_stoppedVehicle != m_currentTransport && m_transportIndex > 1)
                    {
                        m_transportIndex--;
                        transportSegment = (TransportPathSegment)m_transportPath.m_path[m_transportIndex - 1];
                        if (transportSegment.m_line.m_stops == null || transportSegment.m_line.m_stops.Length == 0)
                            break;
                        nextStop = transportSegment.m_line.m_stops[(transportSegment.m_stopIndex + 1) % transportSegment.m_line.m_stops.Length];
                    }

                    // Cancel transport if we got off the vehicle somewhere
                    if (nextStop.m_stoppedVehicle == m_currentTransport)
                    {
                        waitForOther = true;
                    }
                    else
                    {
                        ArrivedAtDestination(ref seed);
                    }
                }
                else
                {
                    // Skip to the last segment on the same line
                    LineData closestLine = transportSegment.m_line;
                    while (m_transportIndex < m_transportPath.m_path.Length)
                    {
                        TransportPathSegment transportSegment2 = (TransportPathSegment)m_transportPath.m_path[m_transportIndex];
                        if (transportSegment2.m_line != closestLine)
                            break;
                        transportSegment = transportSegment2;
                        m_transportIndex++;
                    }
                    LineData.Stop nextStop = transportSegment.m_line.m_stops[(transportSegment.m_stopIndex + 1) % transportSegment.m_line.m_stops.Length];
                    if (nextStop.m_stoppedVehicle == m_currentTransport)
                        waitForOther = true;
                }
            }
            else
            {
                LineData.Stop nextStop = transportSegment.m_line.m_stops[(transportSegment.m_stopIndex + 1) % transportSegment.m_line.m_stops.Length];
                if (nextStop.m_stoppedVehicle == m_currentTransport)
                    waitForOther = true;
            }
            if (waitForOther)
            {
                CompanyData company = (CompanyData)m_currentTransport.m_line.m_owner;
                int passengersAboard = m_currentTransport.m_vehicle.m_passengerCount;
                int allowableOccupancy = m_currentTransport.m_vehicle.GetCapacity();
                if (passengersAboard > allowableOccupancy)
                {
                    SetHappiness((allowableOccupancy - passengersAboard) * 512 / allowableOccupancy, company, HappinessReason.Overcrowded);
                } else {
                    SetHappiness(0, company, HappinessReason.None);                   
                }
                m_gameState.m_scenarioManager.CitizenTransported(this, m_currentTransport, m_sourceLocation.m_position, m_targetLocation.m_position, m_transportIndex == m_transportPath.m_path.Length);
                m_timer = 2;
                m_status = Status.InitTransport;
                return TickInitTransport(frame, ref seed);
            }
        }
        return false;
    }

    // Path data
    [Serializable]
    public class PathData : IDataContainer
    {
        public PathManager.Segment[] m_path;
        public long[] m_segmentCost;
        public PathManager.Segment m_startSegment1;
        public PathManager.Segment m_startSegment2;
        public PathManager.Segment m_endSegment1;
        public PathManager.Segment m_endSegment2;
        public int m_startOffset1;
        public int m_startOffset2;
        public int m_endOffset1;
        public int m_endOffset2;
        public int m_startLane1;
        public int m_startLane2;
        public int m_endLane1;
        public int m_endLane2;
        public uint m_length;
        public long m_pathFindTime;

        public PathData() {}
        public PathData(long pathFindTime)
        {
            m_pathFindTime = pathFindTime;
        }

        public void Serialize(DataSerializer s)
        {
            s.WriteObjectArray(m_path);
            s.WriteLong64Array(m_segmentCost);
            s.WriteObject(m_startSegment1);
            s.WriteObject(m_startSegment2);
            s.WriteObject(m_endSegment1);
            s.WriteObject(m_endSegment2);
            s.WriteInt24(m_startOffset1);
            s.WriteInt24(m_startOffset2);
            s.WriteInt24(m_endOffset1);
            s.WriteInt24(m_endOffset2);
            s.WriteInt8(m_startLane1);
            s.WriteInt8(m_startLane2);
            s.WriteInt8(m_endLane1);
            s.WriteInt8(m_endLane2);
            s.WriteUInt32(m_length);
            s.WriteLong64(m_pathFindTime);
        }

        public void Deserialize(DataSerializer s)
        {
            m_path = s.ReadObjectArray<PathManager.Segment>();
            m_segmentCost = s.ReadLong64Array();
            m_startSegment1 = (PathManager.Segment)s.ReadObject();
            m_startSegment2 = (PathManager.Segment)s.ReadObject();
            m_endSegment1 = (PathManager.Segment)s.ReadObject();
            m_endSegment2 = (PathManager.Segment)s.ReadObject();
            m_startOffset1 = s.ReadInt24();
            m_startOffset2 = s.ReadInt24();
            m_endOffset1 = s.ReadInt24();
            m_endOffset2 = s.ReadInt24();
            m_startLane1 = s.ReadInt8();
            m_startLane2 = s.ReadInt8();
            m_endLane1 = s.ReadInt8();
            m_endLane2 = s.ReadInt8();
            m_length = s.ReadUInt32();
            if (s.dataFormatVersion >= 2013040900)
                m_pathFindTime = s.ReadLong64();
        }

        public void AfterDeserialize(DataSerializer s)
        {
        }

        public static void ClearPath(ref PathData path)
        {
            if (path != null)
            {
                path.m_path = null;
                path.m_segmentCost = null;
                path.m_startSegment1 = null;
                path.m_startSegment2 = null;
                path.m_endSegment1 = null;
                path.m_endSegment2 = null;
                path = null;
            }
        }
    }
}
