/*
 * Keeps the state of one transport company: its name and colors, cash, wages, loans, reputation
 * for each social group, value figures, ticket price data for each vehicle type, and a 256×256
 * zone map. State can be saved two ways. One is .NET ISerializable, through GetObjectData and the
 * protected reader constructor, which reads a field only if the save's data format version is new
 * enough. The other is the DataSerializer Serialize/Deserialize pair. AfterDeserialize then
 * rebuilds the per-type array against the vehicle types loaded now, unpacks zones and refreshes
 * the price-warning counters. SimulationTick advances the company by one tick: it totals the
 * company's lines, stops and depots, smooths the totals into estimates, spreads weekly costs
 * across ticks, services loans, and recomputes value and reputation.
 */
using UnityEngine;
using System;
using System.Text;
using System.Runtime.Serialization;

[Serializable]
public class CompanyData : OwnerBase, ISerializable, IDeserializationCallback, IDataContainer
{
    /// <summary>
    /// Zone weights for a 256×256 grid, read by GetZone at index (col &lt;&lt; 8) | row; each color
    /// channel weighs one zone. Null means there is no map, and GetZone then returns 0.
    /// GetObjectData packs it into uints, while Serialize writes it as Color32.
    /// </summary>
    [NonSerialized]
    public Color32[] m_zones = null;

    public string m_name;
    public string m_logo;
    public uint m_color1;
    public uint m_color2;

    public long m_money;
    public long m_driverWage = 1000;
    public long m_maintenanceWage = 1200;
    public long m_inspectorWage = 1400;
    public int m_inspectorCount = 0;
    public int m_overcrowding = 50;
    /// <summary>
    /// Overall reputation, recomputed each tick as the citizen-weighted mean of m_reputations;
    /// 0x80000 is the middle of the 0..1048576 range that each group value is clamped to.
    /// </summary>
    public int m_reputation = 0x80000;
    /// <summary>
    /// Six entries, one per social group, named in SimulationTick by casting the index to
    /// CitizenData.SocialGroup.
    /// </summary>
    public int[] m_reputations;
    /// <summary>
    /// Pending reputation change for each group, applied by the next SimulationTick, which then
    /// rewrites each entry as a pull toward 0x80000 in the range -8..8.
    /// </summary>
    public int[] m_repShift;

    /// <summary>
    /// Smoothed cheater count in a fixed-point scale: the per-tick count shifted left 20 and
    /// multiplied by the number of ticks in a week.
    /// </summary>
    public long m_cheaters = 0;

    public long m_infraValue = 0;
    public long m_vehicleValue = 0;
    public long m_businessValue = 0;

    /// <summary>
    /// The sum of infrastructure, vehicle and business value plus net cash after loans; compared
    /// against other companies and the goal target in the win check.
    /// </summary>
    public long m_companyValue = 0;

    /// <summary>
    /// Remainder carried between ticks when the summed weekly expenses are cut into per-tick
    /// charges; with non-negative expenses it stays below the number of ticks in a week.
    /// </summary>
    public long m_pendingExpenses = 0;
    /// <summary>
    /// The same carry, for inspector wages and loan payments.
    /// </summary>
    public long m_pendingMiscExpenses = 0;

    /// <summary>
    /// Active loans. SimulationTick drops a loan once it is paid off or its time runs out, and sets
    /// the field to null when the last one goes.
    /// </summary>
    [NonSerialized]
    public CompanyLoanData[] m_loans = null;

    /// <summary>
    /// SimulationTick never raises it. It is reset when the company runs more than two vehicles and
    /// at the Saturday-to-Sunday boundary, and the value taken at the start of the tick feeds an
    /// hourly stat.
    /// </summary>
    public int m_transportedWithTwoVehicles = 0;

    [NonSerialized]
    public int m_playerCount = 0;
    /// <summary>
    /// When set, SimulationTick updates StatManager stats and posts price warnings for this
    /// company.
    /// </summary>
    [NonSerialized]
    public PlayerData m_localPlayer = null;

    [NonSerialized]
    public CompanyHistoryData m_historyData = null;

    /// <summary>
    /// Price data shared across vehicle types. CheckTicketPriceOffsets checks only its zone
    /// tickets, not single-line ones.
    /// </summary>
    [NonSerialized]
    public CompanyVehicleTypeData m_generalVehicleTypeData = null;
    /// <summary>
    /// One entry per public-transport type, indexed by that type's m_loadIndex; the length is the
    /// highest such index plus one.
    /// </summary>
    [NonSerialized]
    public CompanyVehicleTypeData[] m_vehicleTypeData = null;
    /// <summary>
    /// Packed ARGB zone cells, held only between the .NET reader constructor and AfterDeserialize,
    /// which unpacks them into m_zones and clears this field.
    /// </summary>
    [NonSerialized]
    public uint[] m_loadedZones = null;

    [NonSerialized]
    public bool m_tempUseGeneralPrice = false;
    [NonSerialized]
    public bool m_tempUseGeneralPriceMonthly = false;

    /// <summary>
    /// Leaves the arrays and the general price data null, so Deserialize and then AfterDeserialize
    /// must fill them before SimulationTick or CheckTicketPriceOffsets iterate them.
    /// </summary>
    public CompanyData()
    {
    }

    /// <summary>
    /// Starts every group reputation at the midpoint and makes one price record for each
    /// public-transport vehicle type.
    /// </summary>
    public CompanyData(string name, string logo, long money, uint color1, uint color2)
    {
        m_generalVehicleTypeData = new CompanyVehicleTypeData(null);

        m_name = name;
        m_logo = logo;
        m_color1 = color1;
        m_color2 = color2;

        m_money = money;

        m_reputations = new int[6];
        m_repShift = new int[6];
        for (int i = 0; i < 6; i++)
        {
            m_reputations[i] = 0x80000;
        }


        // The first pass only sizes the array. For example, types with load indices 0, 2 and 5
        // give a count of 6, and any index not used by a public-transport type stays null.
        int count = 0;
        VehicleTypeDataStore[] types = DataStoreManager.vehicleTypeDataStores;
        foreach (VehicleTypeDataStore store in types)
        {
            foreach (VehicleTypeDataStore.VehicleTypeInfo info in store.m_vehicleTypeInfo)
            {
                if (info.m_typeObject.m_publicTransport)
                {
                    count = Mathf.Max(info.m_typeObject.m_loadIndex + 1, count);
                }
            }
        }

        m_vehicleTypeData = new CompanyVehicleTypeData[count];

        foreach (VehicleTypeDataStore store in types)
        {
            foreach (VehicleTypeDataStore.VehicleTypeInfo info in store.m_vehicleTypeInfo)
            {
                if (info.m_typeObject.m_publicTransport)
                {
                    m_vehicleTypeData[info.m_typeObject.m_loadIndex] = new CompanyVehicleTypeData(info.m_typeObject);
                }
            }
        }

    }

    /// <summary>
    /// Reader for .NET serialization. The streaming context carries the PlayerBase whose game state
    /// holds the save's data format version. With no player, every entry is read; otherwise an
    /// entry is read only if the version reaches the threshold where it was added, and the field
    /// keeps its initializer or the default set here.
    /// </summary>
    protected CompanyData(SerializationInfo info, StreamingContext context)
    {
        PlayerBase player = (PlayerBase)context.Context;
        GameState gameState = ((player != null) ? player.m_gameState : null);

        m_name = info.GetString("name");
        m_money = info.GetInt64("money");
        // A SerializationException from a missing entry in this block resets both colors to the
        // defaults; fields read before the failure keep their values.
        try
        {
            if (gameState == null || gameState.m_dataFormatVersion >= 2012060800)
            {
                m_reputation = info.GetInt32("reputation");
            }
            if (gameState == null || gameState.m_dataFormatVersion >= 2012082100)
            {
                m_companyValue = info.GetInt64("companyValue");
            }
            if (gameState == null || gameState.m_dataFormatVersion >= 2012082800)
            {
                m_color1 = info.GetUInt32("color1");
                m_color2 = info.GetUInt32("color2");
            }
            else
            {
                // Saves older than the color threshold get the same default pair as the catch
                // below.
                m_color1 = 0xFFFF0000;
                m_color2 = 0xFF0000FF;
            }
            if (gameState == null || gameState.m_dataFormatVersion >= 2012092000)
            {
                m_logo = info.GetString("logo");
            }
        }
        catch (SerializationException)
        {
            m_color1 = 0xFFFF0000;
            m_color2 = 0xFF0000FF;
        }

        // Cross-app-domain transfers carry only name, logo, colors, money, reputation and company
        // value, matching GetObjectData; every other field stays at its initializer.
        if (context.State != StreamingContextStates.CrossAppDomain)
        {
            m_generalVehicleTypeData = (CompanyVehicleTypeData)info.GetValue("generalPrices", typeof(CompanyVehicleTypeData));
            m_vehicleTypeData = (CompanyVehicleTypeData[])info.GetValue("ticketPrices", typeof(CompanyVehicleTypeData[]));
            if (gameState == null || gameState.m_dataFormatVersion >= 2012052100)
            {
                m_driverWage = info.GetInt64("driverWage");
                m_maintenanceWage = info.GetInt64("maintenanceWage");
                m_inspectorWage = info.GetInt64("inspectorWage");
                m_inspectorCount = info.GetInt32("inspectorCount");
                m_cheaters = info.GetInt64("cheaters");
                m_pendingExpenses = info.GetInt64("pendingExpenses");
                m_pendingMiscExpenses = info.GetInt64("pendingMiscExpenses");
            }
            if (gameState == null || gameState.m_dataFormatVersion >= 2012052300)
            {
                // Zones arrive packed and become m_zones only in AfterDeserialize.
                m_loadedZones = (uint[])info.GetValue("zones", typeof(uint[]));
            }
            if (gameState == null || gameState.m_dataFormatVersion >= 2012052800)
            {
                m_loans = (CompanyLoanData[])info.GetValue("loans", typeof(CompanyLoanData[]));
            }
            if (gameState == null || gameState.m_dataFormatVersion >= 2012060800)
            {
                m_overcrowding = info.GetInt32("overcrowding");
                m_reputations = (int[])info.GetValue("reputations", typeof(int[]));
                m_repShift = (int[])info.GetValue("repShift", typeof(int[]));
            }
            else
            {
                // Older saves get the same reputation defaults as the public constructor.
                m_overcrowding = 50;
                m_reputations = new int[6];
                m_repShift = new int[6];
                for (int i = 0; i < 6; i++)
                {
                    m_reputations[i] = 0x80000;
                }
            }
            if (gameState == null || gameState.m_dataFormatVersion >= 2012082100)
            {
                m_infraValue = info.GetInt64("infraValue");
                m_vehicleValue = info.GetInt64("vehicleValue");
                m_businessValue = info.GetInt64("businessValue");
            }
            if (gameState == null || gameState.m_dataFormatVersion >= 2012111900)
            {
                m_transportedWithTwoVehicles = info.GetInt32("transportedWithTwoVehicles");
            }
        };
    }

    /// <summary>
    /// Called by .NET once the object graph is complete; it runs the same fix-up as the
    /// DataSerializer path, with a null serializer.
    /// </summary>
    void IDeserializationCallback.OnDeserialization(System.Object sender)
    {
        AfterDeserialize(null);
    }


    /// <summary>
    /// Writer that matches the protected constructor; entry names must stay in step with it. Each
    /// zone cell packs as a &lt;&lt; 24 | r &lt;&lt; 16 | g &lt;&lt; 8 | b, so a=255, r=16, g=32,
    /// b=48 gives 0xFF102030.
    /// </summary>
    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        info.AddValue("name", m_name);
        info.AddValue("logo", m_logo);
        info.AddValue("color1", m_color1);
        info.AddValue("color2", m_color2);

        info.AddValue("money", m_money);
        info.AddValue("reputation", m_reputation);
        info.AddValue("companyValue", m_companyValue);
        if (context.State != StreamingContextStates.CrossAppDomain)
        {
            info.AddValue("generalPrices", m_generalVehicleTypeData);
            info.AddValue("ticketPrices", m_vehicleTypeData);
            info.AddValue("driverWage", m_driverWage);
            info.AddValue("maintenanceWage", m_maintenanceWage);
            info.AddValue("inspectorWage", m_inspectorWage);
            info.AddValue("inspectorCount", m_inspectorCount);
            info.AddValue("overcrowding", m_overcrowding);
            info.AddValue("cheaters", m_cheaters);
            info.AddValue("pendingExpenses", m_pendingExpenses);
            info.AddValue("pendingMiscExpenses", m_pendingMiscExpenses);

            // With no zone map the entry is written as null, so the reader leaves m_loadedZones
            // null and AfterDeserialize leaves m_zones null.
            uint[] loadedZones = null;
            if (m_zones != null)
            {
                loadedZones = new uint[65536];
                for (int i = 0; i < 65536; i++)
                {
                    Color32 color = m_zones[i];
                    loadedZones[i] = (uint)color.a << 24 | (uint)color.r << 16 | (uint)color.g << 8 | (uint)color.b;
                }
            }

            info.AddValue("zones", loadedZones);
            info.AddValue("loans", m_loans);

            info.AddValue("reputations", m_reputations);
            info.AddValue("repShift", m_repShift);
            info.AddValue("infraValue", m_infraValue);
            info.AddValue("vehicleValue", m_vehicleValue);
            info.AddValue("businessValue", m_businessValue);

            info.AddValue("transportedWithTwoVehicles", m_transportedWithTwoVehicles);
        }
    }

    /// <summary>
    /// The order of writes must match Deserialize exactly. A partial write carries only the base
    /// data and the fields before the check.
    /// </summary>
    public override void Serialize(DataSerializer s)
    {
        base.Serialize(s);
        s.WriteUniqueString(m_name);
        s.WriteUniqueString(m_logo);
        s.WriteUInt32(m_color1);
        s.WriteUInt32(m_color2);

        s.WriteLong64(m_money);
        s.WriteInt32(m_reputation);
        s.WriteLong64(m_companyValue);

        if (!s.partial)
        {
            s.WriteObject(m_generalVehicleTypeData);
            s.WriteObjectArray(m_vehicleTypeData);
            s.WriteLong64(m_driverWage);
            s.WriteLong64(m_maintenanceWage);
            s.WriteLong64(m_inspectorWage);
            s.WriteInt32(m_inspectorCount);
            s.WriteInt32(m_overcrowding);
            s.WriteLong64(m_cheaters);
            s.WriteLong64(m_pendingExpenses);
            s.WriteLong64(m_pendingMiscExpenses);
            s.WriteObjectArray(m_loans);
            s.WriteInt32Array(m_reputations);
            s.WriteInt32Array(m_repShift);
            s.WriteLong64(m_infraValue);
            s.WriteLong64(m_vehicleValue);
            s.WriteLong64(m_businessValue);
            s.WriteInt32(m_transportedWithTwoVehicles);
            // Zones go as Color32 directly here, unlike the packed uints in GetObjectData.
            s.WriteColor32Array(m_zones);
        }
    }

    /// <summary>
    /// Reads in the same order as Serialize. A partial read leaves the fields in the block
    /// untouched, so they keep whatever the object already held.
    /// </summary>
    public override void Deserialize(DataSerializer s)
    {
        base.Deserialize(s);
        m_name = s.ReadUniqueString();
        m_logo = s.ReadUniqueString();
        m_color1 = s.ReadUInt32();
        m_color2 = s.ReadUInt32();

        m_money = s.ReadLong64();
        m_reputation = s.ReadInt32();
        m_companyValue = s.ReadLong64();

        if (!s.partial)
        {
            m_generalVehicleTypeData = (CompanyVehicleTypeData)s.ReadObject();
            m_vehicleTypeData = s.ReadObjectArray<CompanyVehicleTypeData>();
            m_driverWage = s.ReadLong64();
            m_maintenanceWage = s.ReadLong64();
            m_inspectorWage = s.ReadLong64();
            m_inspectorCount = s.ReadInt32();
            m_overcrowding = s.ReadInt32();
            m_cheaters = s.ReadLong64();
            m_pendingExpenses = s.ReadLong64();
            m_pendingMiscExpenses = s.ReadLong64();
            m_loans = s.ReadObjectArray<CompanyLoanData>();
            m_reputations = s.ReadInt32Array();
            m_repShift = s.ReadInt32Array();
            m_infraValue = s.ReadLong64();
            m_vehicleValue = s.ReadLong64();
            m_businessValue = s.ReadLong64();
            m_transportedWithTwoVehicles = s.ReadInt32();
            m_zones = s.ReadColor32Array();
        }
    }

    /// <summary>
    /// Shared fix-up after either load path. It builds a new per-type array sized from the types
    /// loaded now, places each saved record at its type's current load index, creates records for
    /// types that have no saved data, unpacks zones and updates the price counters.
    /// </summary>
    public override void AfterDeserialize(DataSerializer s)
    {
        base.AfterDeserialize(s);

        int count = 0;
        VehicleTypeDataStore[] types = DataStoreManager.vehicleTypeDataStores;
        foreach (VehicleTypeDataStore store in types)
        {
            foreach (VehicleTypeDataStore.VehicleTypeInfo info in store.m_vehicleTypeInfo)
            {
                if (info.m_typeObject.m_publicTransport)
                {
                    count = Mathf.Max(info.m_typeObject.m_loadIndex + 1, count);
                }
            }
        }

        // Placing each record by its type, not by array position, keeps saved prices on the right
        // type when load indices differ from those at save time.
        CompanyVehicleTypeData[] vehicleTypeData = new CompanyVehicleTypeData[count];
        if (m_generalVehicleTypeData == null)
        {
            // Saves without general price data get a fresh record, so CheckTicketPriceOffsets can
            // dereference it.
            m_generalVehicleTypeData = new CompanyVehicleTypeData(null);
        }
        if (m_vehicleTypeData != null)
        {
            foreach (CompanyVehicleTypeData serializedData in m_vehicleTypeData)
            {
                int index = DataStoreManager.GetVehicleTypeInfo(serializedData.m_type).m_loadIndex;
                vehicleTypeData[index] = serializedData;
            }
        }

        // fill in new vehicle type info manually to repair old savegames
        foreach (VehicleTypeDataStore store in types)
        {
            foreach (VehicleTypeDataStore.VehicleTypeInfo info in store.m_vehicleTypeInfo)
            {
                if (info.m_typeObject.m_publicTransport && vehicleTypeData[info.m_typeObject.m_loadIndex] == null)
                {
                    vehicleTypeData[info.m_typeObject.m_loadIndex] = new CompanyVehicleTypeData(info.m_typeObject);
                }
            }
        }

        // The array is swapped in only after it is complete, because the fill loop still reads the
        // saved one.
        m_vehicleTypeData = vehicleTypeData;

        if (m_loadedZones != null)
        {
            m_zones = new Color32[65536];
            for (int i = 0; i < 65536; i++)
            {
                uint color = m_loadedZones[i];
                // Unpacks the bits in the order GetObjectData packed them: 0xFF102030 gives r=16,
                // g=32, b=48, a=255.
                m_zones[i] = new Color32((byte)((color >> 16) & 0xFF), (byte)((color >> 8) & 0xFF), (byte)((color) & 0xFF), (byte)((color >> 24) & 0xFF));
            }
            m_loadedZones = null;
        }

        // With gameState null and message false, no message is posted; only the lastOffset
        // counters move.
        CheckTicketPriceOffsets(null, false);
    }

    /// <summary>
    /// Advances the company by one tick. Zeroes the per-type temp totals and refills them from
    /// owned lines, idle stops and depots. Folds the totals into the estimates and the per-type
    /// expenses. Charges money through remainder carries, then updates loans, values and
    /// reputation, StatManager for the local player and the multiplayer winner.
    /// </summary>
    public void SimulationTick(GameState gameState, int index, uint frame, ref ulong seed)
    {
        long incomeSum = 0;
        long expenseSum = 0;

        int allVehicles = 0;
        long cheaters = 0;
        long sellingPrice = 0;
        long profitToMaintain = 0;

        // Each tick advances simulation time by m_frameTimeSpan << 6 ticks; comparing the current
        // time with the next one shows whether this tick crosses an hour or a week boundary.
        System.DateTime nextSimulationTime = new System.DateTime(gameState.m_simulationTime.Ticks + ((long)gameState.m_frameTimeSpan << 6));
        bool newHour = nextSimulationTime.Hour != gameState.m_simulationTime.Hour;
        // A new week is counted only when Saturday turns into Sunday.
        bool newWeek = nextSimulationTime.DayOfWeek == System.DayOfWeek.Sunday && gameState.m_simulationTime.DayOfWeek == System.DayOfWeek.Saturday;

        long frameTimeSpanAtomic = (long)gameState.m_frameTimeSpan << 6;
        long hourTicks = TimeSpan.TicksPerHour;
        long vehiclesUpdateTicks = TimeSpan.TicksPerDay * 7;
        // simulationTimeDivider is the number of ticks in seven days, and weekly amounts are
        // divided by it. If a tick is 1/4032 of a week, the divider is 4032, tickCountDay is 576
        // and tickCountWeek is 1008.
        long simulationTimeDivider = vehiclesUpdateTicks / frameTimeSpanAtomic;
        long tickCountDay = TimeSpan.TicksPerDay / frameTimeSpanAtomic;
        // tickCountWeek, a quarter of a week's ticks, is the smoothing window for the estimates
        // and the cheater average.
        long tickCountWeek = simulationTimeDivider >> 2;

        foreach (CompanyVehicleTypeData data in m_vehicleTypeData)
        {
            data.m_tempIncome = 0;
            data.m_tempMaintenance = 0;
            data.m_tempElectricity = 0;
            data.m_tempFuel = 0;
            data.m_tempDrivers = 0;
            data.m_tempRunning = 0;
        }

        // Walks the transport manager's linked list of lines, keeping only those owned by this
        // company; line income is shifted down 10 before it is summed.
        for (LineData line = gameState.m_transportManager.m_firstLine; line != null; line = line.m_nextLine)
        {
            if (line.m_owner == this)
            {
                CompanyVehicleTypeData data = m_vehicleTypeData[line.m_type.m_loadIndex];
                data.m_tempIncome += line.m_income >> 10;
                data.m_tempMaintenance += line.m_maintenanceRequirement;
                data.m_tempElectricity += line.m_electricityConsumption;
                data.m_tempFuel += line.m_fuelConsumption;
                data.m_tempDrivers += line.m_driverRequirement;
                data.m_tempRunning += (line.m_vehicles != null ? line.m_vehicles.Length : 0);
                cheaters += line.m_cheaters;
                allVehicles += (line.m_vehicles != null ? line.m_vehicles.Length : 0);
            }
        }
        // Keeps this tick's starting value for the hourly stat before the resets below can clear
        // the field.
        int transportedWithTwoVehicles = m_transportedWithTwoVehicles;
        if (allVehicles > 2)
        {
            m_transportedWithTwoVehicles = 0;
            transportedWithTwoVehicles = 0;
        }
        else if (newWeek)
        {
            m_transportedWithTwoVehicles = 0;
        }
        for (StopData stop = gameState.m_transportManager.m_firstStop; stop != null; stop = stop.m_nextStop)
        {
            // Only stops with no lines are charged here. The daily figure times 7 is split across
            // the prefab's types with rounding: a daily 10 over three types gives (70 + 1) / 3 =
            // 23 each.
            if (stop.m_owner == this && stop.m_lineCount == 0)
            {
                int count = stop.m_prefabObject.m_types.Length;
                for (int i = 0; i < count; i++)
                {
                    CompanyVehicleTypeData data = m_vehicleTypeData[stop.m_prefabObject.m_types[i].m_loadIndex];
                    data.m_tempMaintenance += (stop.GetDailyMaintenanceRequirement() * 7 + (count >> 1)) / count;
                    data.m_tempElectricity += (stop.GetDailyElectricityConsumption() * 7 + (count >> 1)) / count;
                }
            }
        }

        for (DepotData depot = gameState.m_transportManager.m_firstDepot; depot != null; depot = depot.m_nextDepot)
        {
            if (depot.m_owner == this)
            {
                // A depot with no lines is charged weekly to its own type; the selling prices of
                // all vehicles in owned depots give the vehicle value, whatever the line count.
                if (depot.m_lineCount == 0)
                {
                    CompanyVehicleTypeData data = m_vehicleTypeData[((DepotObject)depot.m_prefabObject).m_type.m_loadIndex];
                    data.m_tempMaintenance += depot.GetDailyMaintenanceRequirement() * 7;
                    data.m_tempElectricity += depot.GetDailyElectricityConsumption() * 7;
                }
                if (depot.m_vehicles != null)
                {
                    for (int i = 0; i < depot.m_vehicles.Length; i++)
                    {
                        sellingPrice += depot.CalculateSellingPrice(i);
                    }
                }
            }
        }

        HistoryData moneyHistory = gameState.m_dataManager.GetHistoryData(this, "cashflow", true);
        HistoryData runningHistory = gameState.m_dataManager.GetHistoryData(this, "vehicles-running", true);
        HistoryData reputationHistory = gameState.m_dataManager.GetHistoryData(this, "reputation", true);
        HistoryData companyValueHistory = gameState.m_dataManager.GetHistoryData(this, "company-value", true);

        foreach (CompanyVehicleTypeData data in m_vehicleTypeData)
        {
            data.m_income = data.m_tempIncome;

            // Moving average with N = tickCountWeek: new = (old × (N − 1) + sample × 1024 + N/2) /
            // N. With N 1008, old 0 and a sample of 1000, the result is (1024000 + 504) / 1008 =
            // 1016.
            long value = (data.m_maintenanceEstimate * (tickCountWeek - 1) + ((long)data.m_tempMaintenance << 10) + (tickCountWeek >> 1)) / tickCountWeek;
            // Rounding can freeze the average. With old 100 and sample 0, (100 × 1007 + 504) /
            // 1008 = 100, so the estimate is forced to 99; the same nudge applies upward.
            if (((long)data.m_tempMaintenance << 10) < data.m_maintenanceEstimate && value == data.m_maintenanceEstimate)
            {
                value = data.m_maintenanceEstimate - 1;
            }
            if (((long)data.m_tempMaintenance << 10) > data.m_maintenanceEstimate && value == data.m_maintenanceEstimate)
            {
                value = data.m_maintenanceEstimate + 1;
            }
            // Only the maintenance estimate drops straight to zero when there is no requirement;
            // the others decay tick by tick.
            if (data.m_tempMaintenance == 0)
            {
                value = 0;
            }
            data.m_maintenanceEstimate = value;

            value = (data.m_electricityEstimate * (tickCountWeek - 1) + ((long)data.m_tempElectricity << 10) + (tickCountWeek >> 1)) / tickCountWeek;
            if (((long)data.m_tempElectricity << 10) < data.m_electricityEstimate && value == data.m_electricityEstimate)
            {
                value = data.m_electricityEstimate - 1;
            }
            if (((long)data.m_tempElectricity << 10) > data.m_electricityEstimate && value == data.m_electricityEstimate)
            {
                value = data.m_electricityEstimate + 1;
            }
            data.m_electricityEstimate = value;

            value = (data.m_fuelEstimate * (tickCountWeek - 1) + ((long)data.m_tempFuel << 10) + (tickCountWeek >> 1)) / tickCountWeek;
            if (((long)data.m_tempFuel << 10) < data.m_fuelEstimate && value == data.m_fuelEstimate)
            {
                value = data.m_fuelEstimate - 1;
            }
            if (((long)data.m_tempFuel << 10) > data.m_fuelEstimate && value == data.m_fuelEstimate)
            {
                value = data.m_fuelEstimate + 1;
            }
            data.m_fuelEstimate = value;

            value = (data.m_driverEstimate * (tickCountWeek - 1) + ((long)data.m_tempDrivers << 10) + (tickCountWeek >> 1)) / tickCountWeek;
            if (((long)data.m_tempDrivers << 10) < data.m_driverEstimate && value == data.m_driverEstimate)
            {
                value = data.m_driverEstimate - 1;
            }
            if (((long)data.m_tempDrivers << 10) > data.m_driverEstimate && value == data.m_driverEstimate)
            {
                value = data.m_driverEstimate + 1;
            }
            data.m_driverEstimate = value;

            long electricityCost = data.m_tempElectricity * gameState.m_cityManager.m_economyData.m_electricityPrice;
            long fuelCost = data.m_tempFuel * gameState.m_cityManager.m_economyData.m_fuelPrice;

            // Costs use this tick's raw totals, not the smoothed estimates.
            long maintenanceCost = data.m_tempMaintenance * 3 * m_maintenanceWage / 1440;
            long driverCost = data.m_tempDrivers * m_driverWage / 1440;

            data.m_expenses = maintenanceCost + electricityCost + fuelCost + driverCost;

            data.m_maintenanceRequirement = data.m_tempMaintenance;
            data.m_electricityConsumption = data.m_tempElectricity;
            data.m_fuelConsumption = data.m_tempFuel;
            data.m_driverRequirement = data.m_tempDrivers;
            // Running counts build up across ticks until the hour boundary below turns them into a
            // history point.
            data.m_vehiclesRunning += data.m_tempRunning;

            incomeSum += data.m_income;
            expenseSum += data.m_expenses;

            // Income weighs five times against expenses, and profit is floored at zero before it
            // feeds business value.
            long profit = data.m_income * 5 - data.m_expenses;
            if (profit < 0)
            {
                profit = 0;
            }

            profitToMaintain += profit;

            // Per-type charge for the cashflow history: the weekly expense is cut into ticks and
            // the remainder carried. With a divider of 4032 and expenses of 10000, three ticks
            // charge 2, 2 and 3, leaving 1936, 3872 and 1776 pending.
            long scaledMoney = (data.m_pendingExpenses + data.m_expenses) / simulationTimeDivider;
            data.m_pendingExpenses += (data.m_expenses - scaledMoney * simulationTimeDivider);
            moneyHistory.AddData(data.m_type, -(int)scaledMoney, 0);

            if (newHour)
            {
                // Average vehicles running over the hour, scaled by 1024: five vehicles on every
                // tick of the hour gives 5120.
                long scaledRunning = ((data.m_vehiclesRunning * frameTimeSpanAtomic << 10) + (hourTicks >> 1)) / hourTicks;
                runningHistory.SetData(data.m_type, (int)scaledRunning, 0);
                data.m_vehiclesRunning = 0;
            }
        }

        // pay fare inspectors
        long inspectorChance = 1300 + Mathf.Clamp(gameState.m_cityManager.m_economyData.m_economy >> 2, -500, 500);
        // inspectorChance is 1300 shifted by the economy value, limited to 800..1800. Cheaters are
        // moved into the same fixed-point scale as m_cheaters.
        cheaters = cheaters << 20;
        long weeklyCheaters = cheaters * simulationTimeDivider;

        // Same smoothing and one-step nudge as the estimates above.
        long averageCheaters = (m_cheaters * (tickCountWeek - 1) + weeklyCheaters + (tickCountWeek >> 1)) / tickCountWeek;
        if (weeklyCheaters < m_cheaters && averageCheaters == m_cheaters)
        {
            averageCheaters = m_cheaters - 1;
        }
        if (weeklyCheaters > m_cheaters && averageCheaters == m_cheaters)
        {
            averageCheaters = m_cheaters + 1;
        }
        m_cheaters = averageCheaters;

        // calculate collected fares
        long cheaterDivider = averageCheaters;
        // Keeps the division below from dividing by zero when no cheaters have been seen.
        if (cheaterDivider == 0) cheaterDivider = 1;
        // A higher inspector chance lowers the effective wage used in the second reduction.
        long inspectorWage = m_inspectorWage * 1024 / inspectorChance;
        // Each of the two steps keeps cheaters × X / (X + 1024), where X grows with inspectors per
        // average cheater, then with the effective wage. With no inspectors, X is 0 and the fare
        // income is zero. Income is then 1000 per remaining whole cheater.
        cheaters -= ((cheaters << 10) / ((((long)m_inspectorCount << 35) / cheaterDivider) + 1024));
        cheaters -= ((cheaters << 10) / ((((5 * inspectorWage * inspectorWage) >> 10)) + 1024));
        long income = (cheaters * 1000) >> 20;
        // Weekly inspector cost; loan weekly payments are added below and spread over ticks
        // together with it.
        long inspectorCost = m_inspectorCount * m_inspectorWage * 7;

        // Starts as scaled cash; outstanding loan amounts are subtracted to give the net cash used
        // in company value.
        long negativeMoney = m_money * gameState.m_spendMultiplier / 100;

        if (m_loans != null)
        {
            // Walks backward so that removing loan i does not shift the entries still to be
            // visited.
            for (int i = m_loans.Length - 1; i >= 0; i--)
            {
                CompanyLoanData loan = m_loans[i];
                long payment = loan.m_weeklyPayment;
                // The interest part is taken off the weekly payment, and the principal left over
                // is spread over ticks with the loan's own remainder carry.
                long interest = (loan.m_amount * loan.m_interest / (simulationTimeDivider * 52));
                payment -= interest;

                long scaledPayment = (loan.m_pendingAmount + payment) / simulationTimeDivider;
                loan.m_pendingAmount += (payment - scaledPayment * simulationTimeDivider);

                inspectorCost += loan.m_weeklyPayment;

                long amount = loan.m_amount - scaledPayment;
                long time = loan.m_timeLeft - frameTimeSpanAtomic;

                // The loan ends when its amount or its time runs out. Its slot is removed by
                // copying the rest, so removing i=1 from [A, B, C] gives [A, C].
                if (amount <= 0 || time <= 0)
                {
                    loan.m_amount = 0;
                    loan.m_timeLeft = 0;
                    if (m_loans.Length == 1)
                    {
                        m_loans = null;
                    }
                    else
                    {
                        CompanyLoanData[] remainingLoans = new CompanyLoanData[m_loans.Length - 1];
                        for (int j = 0; j < remainingLoans.Length; j++)
                        {
                            remainingLoans[j] = m_loans[j < i ? j : j + 1];
                        }
                        m_loans = remainingLoans;
                    }
                }
                else
                {
                    loan.m_amount = amount;
                    loan.m_timeLeft = time;
                    negativeMoney -= amount;
                }
            }
        }

        // Inspector wages and loan payments are cut into per-tick charges, netted against fare
        // income and scaled by the spend multiplier.
        long scaledMiscMoney = (m_pendingMiscExpenses + inspectorCost) / simulationTimeDivider;
        m_pendingMiscExpenses += (inspectorCost - scaledMiscMoney * simulationTimeDivider);
        long diffMiscMoney = income - scaledMiscMoney;

        m_money += diffMiscMoney * gameState.m_spendMultiplier / 100;
        moneyHistory.AddData("misc", (int)diffMiscMoney, 0);

        // Company-wide expenses are charged through their own carry, apart from the per-type
        // history carries.
        long scaledExpenses = (m_pendingExpenses + expenseSum) / simulationTimeDivider;
        m_pendingExpenses += (expenseSum - scaledExpenses * simulationTimeDivider);
        m_money -= scaledExpenses * gameState.m_spendMultiplier / 100;

        m_vehicleValue = sellingPrice;
        // Business value is a moving average of profit over a day's worth of ticks, rounded like
        // the estimates.
        m_businessValue = (m_businessValue * (tickCountDay - 1) + profitToMaintain + (tickCountDay >> 1)) / tickCountDay;
        m_companyValue = m_infraValue + m_vehicleValue + m_businessValue + negativeMoney;

        // History values are stored in units of 100 and cast to int.
        companyValueHistory.SetData("infra-value", (int)(m_infraValue / 100), 0);
        companyValueHistory.SetData("vehicles-value", (int)(m_vehicleValue / 100), 0);
        companyValueHistory.SetData("business-value", (int)(m_businessValue / 100), 0);
        companyValueHistory.SetData("net-cash", (int)(negativeMoney / 100), 0);

        // calculate reputation
        long summedReputations = 0;
        for (int i = 0; i < 6; i++)
        {
            int citizenCount = gameState.m_cityManager.m_cityData.m_groupData[i].m_citizenCount;
            // The pending shift is scaled by citizens, then given a size of at least one step. A
            // shift of 3 with 100 citizens gives 12288 / 100 = 122, and 122 >> 4 = 7; a shift of 0
            // changes nothing.
            int shift = (int)(((long)m_repShift[i] << 12) / Mathf.Max(1, citizenCount));
            if (shift < 0)
            {
                shift = Mathf.Min(-16, shift) >> 4;
            }
            else if (shift > 0)
            {
                shift = Mathf.Max(16, shift) >> 4;
            }

            m_reputations[i] = Mathf.Clamp(m_reputations[i] + shift, 0, 1048576);
            // Sets the next shift as a drift toward the midpoint: a reputation of 1048576 gives
            // -8, 0 gives 8, and 0x80000 gives 0.
            m_repShift[i] = (0x80000 - m_reputations[i]) >> 16;

            // A city with no citizens falls back to the plain mean of the six groups.
            if (gameState.m_cityManager.m_cityData.m_citizenCount == 0)
            {
                summedReputations += m_reputations[i];
            }
            else
            {
                summedReputations += (long)m_reputations[i] * (long)citizenCount;
            }

            // The history point is weighted by group size, with a weight of citizenCount << 5.
            reputationHistory.SetData(((CitizenData.SocialGroup)i).ToString(), (int)(((long)m_reputations[i] * citizenCount) >> 15), citizenCount << 5);
        }

        if (gameState.m_cityManager.m_cityData.m_citizenCount == 0)
        {
            m_reputation = (int)(summedReputations / 6);
        }
        else
        {
            m_reputation = (int)(summedReputations / gameState.m_cityManager.m_cityData.m_citizenCount);
        }

        // Only the local player's company posts price messages and updates stats; the lock is
        // always released in finally.
        if (m_localPlayer != null)
        {
            CheckTicketPriceOffsets(gameState, true);
            StatManager.Lock();
            try
            {
                StatManager.Get<StatManager.Long>("money-amount").Modify(true, m_money);
                if (newHour)
                {
                    StatManager.Get<StatManager.Long>("transported-with-two-vehicles").Modify(true, transportedWithTwoVehicles);
                }
            }
            finally
            {
                StatManager.Unlock();
            }
        }

        // The win check runs only in multiplayer while no winner has been recorded.
        if (gameState.m_gameWinner == -1 && SessionData.m_multiPlayer)
        {
            bool gameOver = false;
            // The time limit is in minutes of deterministic play time. Under goal type 1, this
            // company wins if no company has a higher value, ties included. Any other goal type
            // sets the winner to -2.
            if (gameState.m_timelimit != 0 && gameState.m_playTimeDeterministic.Ticks >= gameState.m_timelimit * TimeSpan.TicksPerMinute)
            {
                if (gameState.m_goalType == 1)
                {
                    gameOver = true;
                    for (int i = 0; i < gameState.m_companies.Length; i++)
                    {
                        if (m_companyValue < gameState.m_companies[i].m_companyValue)
                        {
                            gameOver = false;
                        }
                    }
                }
                else
                {
                    gameState.m_gameWinner = -2;
                }
            }
            else if (gameState.m_goalType != 0)
            {
                if (gameState.m_goalType == 1)
                {
                    // Before the time limit, goal type 1 is won once company value reaches
                    // goalTarget × 100.
                    gameOver = m_companyValue >= gameState.m_goalTarget * 100;
                }
            }

            if (gameOver)
            {
                // The caller's index identifies the winner; once set, the check above stops
                // running for every company.
                gameState.m_gameWinner = index;
                if (m_localPlayer != null)
                {
                    StatManager.Lock();
                    try
                    {
                        StatManager.Get<StatManager.Long>("multiplayer-games-won").Modify(false, 1);
                    }
                    finally
                    {
                        StatManager.Unlock();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Compares ticket prices with their optimal levels for every type and for the general data,
    /// updating each counter. min and max show whether any price newly crossed the low or high
    /// threshold. With message true, gameState must be non-null, and at most one low and one high
    /// warning are posted, wrapped in color tags.
    /// </summary>
    public void CheckTicketPriceOffsets(GameState gameState, bool message)
    {
        int min = 0;
        int max = 0;

        foreach (CompanyVehicleTypeData data in m_vehicleTypeData)
        {
            // Single-line tickets have no monthly form, so -1 skips that check; optimal prices are
            // stored shifted by 10 and are shifted back here.
            CheckTicketPriceOffset((int)data.m_singleLine, -1, (int)data.m_singleLineOptimal >> 10, ref data.m_singleLineOffset, ref min, ref max);
            CheckTicketPriceOffset((int)data.m_oneZone, (int)data.m_oneZoneMonthly, (int)data.m_oneZoneOptimal >> 10, ref data.m_oneZoneOffset, ref min, ref max);
            CheckTicketPriceOffset((int)data.m_twoZones, (int)data.m_twoZonesMonthly, (int)data.m_twoZonesOptimal >> 10, ref data.m_twoZonesOffset, ref min, ref max);
            CheckTicketPriceOffset((int)data.m_allZones, (int)data.m_allZonesMonthly, (int)data.m_allZonesOptimal >> 10, ref data.m_allZonesOffset, ref min, ref max);
        }

        CompanyVehicleTypeData generalData = m_generalVehicleTypeData;
        CheckTicketPriceOffset((int)generalData.m_oneZone, (int)generalData.m_oneZoneMonthly, (int)generalData.m_oneZoneOptimal >> 10, ref generalData.m_oneZoneOffset, ref min, ref max);
        CheckTicketPriceOffset((int)generalData.m_twoZones, (int)generalData.m_twoZonesMonthly, (int)generalData.m_twoZonesOptimal >> 10, ref generalData.m_twoZonesOffset, ref min, ref max);
        CheckTicketPriceOffset((int)generalData.m_allZones, (int)generalData.m_allZonesMonthly, (int)generalData.m_allZonesOptimal >> 10, ref generalData.m_allZonesOffset, ref min, ref max);

        if (message && min == -3)
        {
            string pattern = Locale.Get("GUI_MESSAGE_INGAME_PATTERN2");
            string warning = "[00FFFF]" + Locale.Get("GUI_MESSAGE_LOW_PRICES") + "[-]";
            gameState.AddMessage(string.Format(pattern, warning));
        }
        if (message && max == 3)
        {
            string pattern = Locale.Get("GUI_MESSAGE_INGAME_PATTERN2");
            string warning = "[FF0000]" + Locale.Get("GUI_MESSAGE_HIGH_PRICES") + "[-]";
            gameState.AddMessage(string.Format(pattern, warning));
        }
    }

    /// <summary>
    /// The offset is in tenths of the optimal price. With optimal 100, a price of 121 gives (210 +
    /// 99) / 100 = 3 (high) and 60 gives (-400 + 99) / 100 = -3 (low); truncation toward zero makes
    /// 61 give -2.
    /// </summary>
    private void CheckTicketPriceOffset(int price, int monthly, int optimal, ref int lastOffset, ref int min, ref int max)
    {
        int normalOffset = ((price - optimal) * 10 + optimal - 1) / Mathf.Max(1, optimal);

        if (monthly != -1)
        {
            // Monthly tickets are compared with 30 single fares. A high monthly offset overrides;
            // a low one does so only when the single price is not high.
            optimal *= 30;
            int monthlyOffset = ((monthly - optimal) * 10 + optimal - 1) / Mathf.Max(1, optimal);

            if (monthlyOffset >= 3)
            {
                normalOffset = monthlyOffset;
            }
            else if (monthlyOffset <= -3 && normalOffset < 3)
            {
                normalOffset = monthlyOffset;
            }
        }

        // to prevent flickering
        if (normalOffset >= 3)
        {
            // A high price sets the counter to 60 and raises max only if the counter was not
            // already positive, so repeated high checks warn once. Each non-high check counts it
            // down, so after 60 such checks a new high warns again.
            if (lastOffset <= 0)
            {
                max = Mathf.Max(max, 3);
            }
            lastOffset = 60;
        }
        else if (lastOffset > 0)
        {
            lastOffset--;
        }

        if (normalOffset <= -3)
        {
            // Mirror of the high branch using -60 for low prices. A price flagged high just now
            // leaves the counter at 60, so a low warning is not raised in the same check.
            if (lastOffset >= 0)
            {
                min = Mathf.Min(min, -3);
            }
            lastOffset = -60;
        }
        else if (lastOffset < 0)
        {
            lastOffset++;
        }
    }

    public override string GetName()
    {
        return m_name;
    }

    /// <summary>
    /// Maps x and z to grid cells by adding 4194304 and shifting by 15, clamped to 0..255, then
    /// returns the strongest channel as a zone 0 to 3. x = 0 gives cell 128, and any x below
    /// -4194304 gives 0.
    /// </summary>
    public int GetZone(FixedVector3D position)
    {
        Color32[] zones = m_zones;

        if (zones == null)
        {
            return 0;
        }

        int row = Mathf.Clamp((position.x + 4194304) >> 15, 0, 255);
        int col = Mathf.Clamp((position.z + 4194304) >> 15, 0, 255);

        Color32 mixture = zones[(col << 8) | row];
        int zone = 0;
        // Strict comparisons mean ties keep the earlier zone: a=10, b=200, g=200, r=5 gives zone
        // 1.
        int max = mixture.a;
        if (mixture.b > max)
        {
            zone = 1;
            max = mixture.b;
        }
        if (mixture.g > max)
        {
            zone = 2;
            max = mixture.g;
        }
        if (mixture.r > max)
        {
            zone = 3;
        }
        return zone;
    }

}
