/*
 * Player action that replaces the acting player's company wages, inspector count and overcrowding
 * setting in one step. It is serialized either with .NET ISerializable keys or with
 * DataSerializer, where three 64-bit wages are followed by two 32-bit integers. CheckAction always
 * passes, and ApplyAction copies every value straight onto the company's CompanyData.
 */
using System;
using System.Runtime.Serialization;

[Serializable]
public class SetWagesAction : ActionManager.PlayerAction
{
	public SetWagesAction()
	{
	}

	/// <summary>
	/// The constructor takes overcrowding as its second argument, but both serializers store it
	/// last; callers must follow this parameter order.
	/// </summary>
	public SetWagesAction(long driverWage, int overcrowding, long maintenanceWage, long inspectorWage, int inspectorCount, PlayerBase player) : base(player)
	{
		this.m_driverWage = driverWage;
		this.m_maintenanceWage = maintenanceWage;
		this.m_inspectorWage = inspectorWage;
		this.m_inspectorCount = inspectorCount;
		this.m_overcrowding = overcrowding;
	}

	protected SetWagesAction(SerializationInfo info, StreamingContext context) : base(info, context)
	{
		this.m_driverWage = info.GetInt64("driverWage");
		this.m_maintenanceWage = info.GetInt64("maintenanceWage");
		this.m_inspectorWage = info.GetInt64("inspectorWage");
		this.m_inspectorCount = info.GetInt32("inspectorCount");
		this.m_overcrowding = info.GetInt32("overcrowding");
	}

	public override void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		base.GetObjectData(info, context);
		info.AddValue("driverWage", this.m_driverWage);
		info.AddValue("maintenanceWage", this.m_maintenanceWage);
		info.AddValue("inspectorWage", this.m_inspectorWage);
		info.AddValue("inspectorCount", this.m_inspectorCount);
		info.AddValue("overcrowding", this.m_overcrowding);
	}

	public override void Serialize(DataSerializer s)
	{
		// Deserialize must read in exactly this order: base fields, then the driver, maintenance
		// and inspector wages, then the inspector count, then overcrowding.
		base.Serialize(s);
		s.WriteLong64(this.m_driverWage);
		s.WriteLong64(this.m_maintenanceWage);
		s.WriteLong64(this.m_inspectorWage);
		s.WriteInt32(this.m_inspectorCount);
		s.WriteInt32(this.m_overcrowding);
	}

	public override void Deserialize(DataSerializer s)
	{
		base.Deserialize(s);
		this.m_driverWage = s.ReadLong64();
		this.m_maintenanceWage = s.ReadLong64();
		this.m_inspectorWage = s.ReadLong64();
		this.m_inspectorCount = s.ReadInt32();
		this.m_overcrowding = s.ReadInt32();
	}

	public override void AfterDeserialize(DataSerializer s)
	{
		base.AfterDeserialize(s);
	}

	public override bool CheckAction(GameState gameState)
	{
		// No range check: negative wages or counts are accepted and applied as given.
		return true;
	}

	public override void ApplyAction(GameState gameState)
	{
		AllaNia.Log(LogLevel.Core, "Applying SetWagesAction for player: " + this.m_player.m_playerData.m_name);
		// All five fields are assigned in one call, so after it the company holds only the new
		// settings.
		CompanyData companyData = this.m_player.m_playerData.m_companyData;
		companyData.m_driverWage = this.m_driverWage;
		companyData.m_maintenanceWage = this.m_maintenanceWage;
		companyData.m_inspectorWage = this.m_inspectorWage;
		companyData.m_inspectorCount = this.m_inspectorCount;
		companyData.m_overcrowding = this.m_overcrowding;
	}

	public long m_driverWage;

	public long m_maintenanceWage;

	public long m_inspectorWage;

	public int m_inspectorCount;

	public int m_overcrowding;
}
