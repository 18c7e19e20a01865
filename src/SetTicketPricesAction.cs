/*
 * Player action that overwrites seven ticket prices for the acting player's company. The prices go
 * to one vehicle type, or to the company-wide general entry when the type is "anyvehicletype".
 * Prices travel as 64-bit values through either .NET ISerializable or DataSerializer, and each
 * path must keep keys or order matched between writer and reader. ApplyAction copies the prices
 * onto the selected CompanyVehicleTypeData, then asks the company to re-check its ticket price
 * offsets.
 */
using System;
using System.Runtime.Serialization;

[Serializable]
public class SetTicketPricesAction : ActionManager.PlayerAction
{
	public SetTicketPricesAction()
	{
	}

	/// <summary>
	/// Arguments are stored unchanged; no range check is made on the prices here or in CheckAction.
	/// </summary>
	public SetTicketPricesAction(string type, long singleLine, long oneZone, long twoZones, long allZones, long oneZoneMonthly, long twoZonesMonthly, long allZonesMonthly, PlayerBase player) : base(player)
	{
		this.m_type = type;
		this.m_singleLine = singleLine;
		this.m_oneZone = oneZone;
		this.m_twoZones = twoZones;
		this.m_allZones = allZones;
		this.m_oneZoneMonthly = oneZoneMonthly;
		this.m_twoZonesMonthly = twoZonesMonthly;
		this.m_allZonesMonthly = allZonesMonthly;
	}

	protected SetTicketPricesAction(SerializationInfo info, StreamingContext context) : base(info, context)
	{
		this.m_type = info.GetString("type");
		this.m_singleLine = info.GetInt64("singleLine");
		this.m_oneZone = info.GetInt64("oneZone");
		this.m_twoZones = info.GetInt64("twoZones");
		this.m_allZones = info.GetInt64("allZones");
		this.m_oneZoneMonthly = info.GetInt64("oneZoneMonthly");
		this.m_twoZonesMonthly = info.GetInt64("twoZonesMonthly");
		this.m_allZonesMonthly = info.GetInt64("allZonesMonthly");
	}

	public override void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		base.GetObjectData(info, context);
		info.AddValue("type", this.m_type);
		info.AddValue("singleLine", this.m_singleLine);
		info.AddValue("oneZone", this.m_oneZone);
		info.AddValue("twoZones", this.m_twoZones);
		info.AddValue("allZones", this.m_allZones);
		info.AddValue("oneZoneMonthly", this.m_oneZoneMonthly);
		info.AddValue("twoZonesMonthly", this.m_twoZonesMonthly);
		info.AddValue("allZonesMonthly", this.m_allZonesMonthly);
	}

	public override void Serialize(DataSerializer s)
	{
		// The base fields come first, then the type string, then the seven prices in exactly the
		// order Deserialize reads them back.
		base.Serialize(s);
		s.WriteSharedString(this.m_type);
		s.WriteLong64(this.m_singleLine);
		s.WriteLong64(this.m_oneZone);
		s.WriteLong64(this.m_twoZones);
		s.WriteLong64(this.m_allZones);
		s.WriteLong64(this.m_oneZoneMonthly);
		s.WriteLong64(this.m_twoZonesMonthly);
		s.WriteLong64(this.m_allZonesMonthly);
	}

	public override void Deserialize(DataSerializer s)
	{
		base.Deserialize(s);
		this.m_type = s.ReadSharedString();
		this.m_singleLine = s.ReadLong64();
		this.m_oneZone = s.ReadLong64();
		this.m_twoZones = s.ReadLong64();
		this.m_allZones = s.ReadLong64();
		this.m_oneZoneMonthly = s.ReadLong64();
		this.m_twoZonesMonthly = s.ReadLong64();
		this.m_allZonesMonthly = s.ReadLong64();
	}

	public override void AfterDeserialize(DataSerializer s)
	{
		base.AfterDeserialize(s);
	}

	public override bool CheckAction(GameState gameState)
	{
		// No validation: any type name and any price values are accepted.
		return true;
	}

	public override void ApplyAction(GameState gameState)
	{
		AllaNia.Log(LogLevel.Core, "Applying SetTicketPricesAction for player: " + this.m_player.m_playerData.m_name);
		CompanyVehicleTypeData companyVehicleTypeData;
		// The literal name selects the general entry instead of a per-type slot in
		// m_vehicleTypeData.
		if (this.m_type == "anyvehicletype")
		{
			companyVehicleTypeData = this.m_player.m_playerData.m_companyData.m_generalVehicleTypeData;
		}
		else
		{
			// Other names are resolved through the data store, and the type's m_loadIndex picks
			// the company's per-type slot.
			VehicleTypeObject vehicleTypeInfo = DataStoreManager.GetVehicleTypeInfo(this.m_type);
			companyVehicleTypeData = this.m_player.m_playerData.m_companyData.m_vehicleTypeData[vehicleTypeInfo.m_loadIndex];
		}
		// If the chosen slot is null, no price is written and the offsets are not re-checked.
		if (companyVehicleTypeData != null)
		{
			companyVehicleTypeData.m_singleLine = this.m_singleLine;
			companyVehicleTypeData.m_oneZone = this.m_oneZone;
			companyVehicleTypeData.m_twoZones = this.m_twoZones;
			companyVehicleTypeData.m_allZones = this.m_allZones;
			companyVehicleTypeData.m_oneZoneMonthly = this.m_oneZoneMonthly;
			companyVehicleTypeData.m_twoZonesMonthly = this.m_twoZonesMonthly;
			companyVehicleTypeData.m_allZonesMonthly = this.m_allZonesMonthly;
			// Offsets are re-checked only after all seven values are written, so the check sees
			// the complete new price set.
			this.m_player.m_playerData.m_companyData.CheckTicketPriceOffsets(gameState, false);
		}
	}

	[NonSerialized]
	public string m_type;

	public long m_singleLine;

	public long m_oneZone;

	public long m_twoZones;

	public long m_allZones;

	public long m_oneZoneMonthly;

	public long m_twoZonesMonthly;

	public long m_allZonesMonthly;
}
