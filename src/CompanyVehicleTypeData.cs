/*
 * Stores fare prices, running totals and cost estimates for one vehicle type, or for a catch-all
 * entry when no type is given, and saves or loads them through a DataSerializer. The typed
 * constructor fills in default prices. Serialize and Deserialize must keep the same field order
 * and widths. Deserialize checks the stream's data format version to decide whether it reads the
 * four optimal values or rebuilds them from the prices. Deserialize leaves the offset fields and
 * the NonSerialized temp fields untouched.
 */
using System;

[Serializable]
public class CompanyVehicleTypeData : IDataContainer
{
    public CompanyVehicleTypeData()
    {
    }

    public CompanyVehicleTypeData(VehicleTypeObject type)
    {
        bool flag = type != null;
        this.m_type = (!flag) ? "anyvehicletype" : type.m_id;
        this.m_singleLine = (!flag) ? 0L : 100L;
        this.m_oneZone = (!flag) ? 220L : 150L;
        this.m_twoZones = (!flag) ? 300L : 200L;
        this.m_allZones = (!flag) ? 450L : 300L;
        this.m_oneZoneMonthly = (!flag) ? 6600L : 4500L;
        this.m_twoZonesMonthly = (!flag) ? 9000L : 6000L;
        this.m_allZonesMonthly = (!flag) ? 13500L : 9000L;
        this.m_singleLineOptimal = this.m_singleLine << 10;
        this.m_oneZoneOptimal = this.m_oneZone << 10;
        this.m_twoZonesOptimal = this.m_twoZones << 10;
        this.m_allZonesOptimal = this.m_allZones << 10;
    }

    public void Serialize(DataSerializer s)
    {
        // This write order is the saved layout, and Deserialize must read the fields back in
        // exactly this order and at the same widths.
        s.WriteSharedString(this.m_type);
        s.WriteLong64(this.m_singleLine);
        s.WriteLong64(this.m_oneZone);
        s.WriteLong64(this.m_twoZones);
        s.WriteLong64(this.m_allZones);
        s.WriteLong64(this.m_oneZoneMonthly);
        s.WriteLong64(this.m_twoZonesMonthly);
        s.WriteLong64(this.m_allZonesMonthly);
        s.WriteLong64(this.m_singleLineOptimal);
        s.WriteLong64(this.m_oneZoneOptimal);
        s.WriteLong64(this.m_twoZonesOptimal);
        s.WriteLong64(this.m_allZonesOptimal);
        s.WriteLong64(this.m_income);
        s.WriteLong64(this.m_expenses);
        s.WriteLong64(this.m_pendingExpenses);
        s.WriteLong64(this.m_electricityEstimate);
        s.WriteLong64(this.m_fuelEstimate);
        s.WriteLong64(this.m_maintenanceEstimate);
        s.WriteLong64(this.m_driverEstimate);
        s.WriteInt32(this.m_maintenanceRequirement);
        s.WriteInt32(this.m_electricityConsumption);
        s.WriteInt32(this.m_fuelConsumption);
        s.WriteInt32(this.m_driverRequirement);
        s.WriteInt32(this.m_vehiclesRunning);
    }

    public void Deserialize(DataSerializer s)
    {
        this.m_type = s.ReadSharedString();
        this.m_singleLine = s.ReadLong64();
        this.m_oneZone = s.ReadLong64();
        this.m_twoZones = s.ReadLong64();
        this.m_allZones = s.ReadLong64();
        this.m_oneZoneMonthly = s.ReadLong64();
        this.m_twoZonesMonthly = s.ReadLong64();
        this.m_allZonesMonthly = s.ReadLong64();
        // Older streams do not contain the four optimal values. For those, the values are rebuilt
        // from the prices just read, using the same 1024 multiplier as the constructor. No bytes
        // are consumed in that branch, so the reads below start at the right position in both
        // cases.
        if (s.dataFormatVersion >= 2013012900u)
        {
            this.m_singleLineOptimal = s.ReadLong64();
            this.m_oneZoneOptimal = s.ReadLong64();
            this.m_twoZonesOptimal = s.ReadLong64();
            this.m_allZonesOptimal = s.ReadLong64();
        }
        else
        {
            this.m_singleLineOptimal = this.m_singleLine << 10;
            this.m_oneZoneOptimal = this.m_oneZone << 10;
            this.m_twoZonesOptimal = this.m_twoZones << 10;
            this.m_allZonesOptimal = this.m_allZones << 10;
        }
        // Totals, estimates and the int counters come after the fare block in every format
        // version.
        this.m_income = s.ReadLong64();
        this.m_expenses = s.ReadLong64();
        this.m_pendingExpenses = s.ReadLong64();
        this.m_electricityEstimate = s.ReadLong64();
        this.m_fuelEstimate = s.ReadLong64();
        this.m_maintenanceEstimate = s.ReadLong64();
        this.m_driverEstimate = s.ReadLong64();
        this.m_maintenanceRequirement = s.ReadInt32();
        this.m_electricityConsumption = s.ReadInt32();
        this.m_fuelConsumption = s.ReadInt32();
        this.m_driverRequirement = s.ReadInt32();
        this.m_vehiclesRunning = s.ReadInt32();
    }

    public void AfterDeserialize(DataSerializer s)
    {
    }

    public string m_type;

    public long m_singleLine;

    public long m_oneZone;

    public long m_twoZones;

    public long m_allZones;

    public long m_oneZoneMonthly;

    public long m_twoZonesMonthly;

    public long m_allZonesMonthly;

    public long m_singleLineOptimal;

    public long m_oneZoneOptimal;

    public long m_twoZonesOptimal;

    public long m_allZonesOptimal;

    /// <summary>
    /// Serialize does not write the four offsets and Deserialize does not read them, so their
    /// values are not saved.
    /// </summary>
    public int m_singleLineOffset;

    public int m_oneZoneOffset;

    public int m_twoZonesOffset;

    public int m_allZonesOffset;

    public long m_income;

    public long m_expenses;

    public long m_pendingExpenses;

    public long m_electricityEstimate;

    public long m_fuelEstimate;

    public long m_maintenanceEstimate;

    public long m_driverEstimate;

    public int m_maintenanceRequirement;

    public int m_electricityConsumption;

    public int m_fuelConsumption;

    public int m_driverRequirement;

    public int m_vehiclesRunning;

    /// <summary>
    /// These temp fields are marked NonSerialized and are skipped by Serialize and Deserialize.
    /// Nothing in this class gives them values.
    /// </summary>
    [NonSerialized]
    public long m_tempIncome;

    [NonSerialized]
    public int m_tempMaintenance;

    [NonSerialized]
    public int m_tempElectricity;

    [NonSerialized]
    public int m_tempFuel;

    [NonSerialized]
    public int m_tempDrivers;

    [NonSerialized]
    public int m_tempRunning;

    [NonSerialized]
    public int m_tempZonesUsed;

    [NonSerialized]
    public int m_tempNumZones;

    [NonSerialized]
    public int m_tempNumLines;
}
