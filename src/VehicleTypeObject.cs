/*
 * Holds the settings shared by every vehicle of a type. The NonSerialized rule fields default to
 * 100 and are not stored by Unity serialization. VehicleObject applies the vehicle rules as
 * percentages, and 100 leaves base values unchanged. CalculateDuration estimates a trip time from
 * length, stops and the type's average speed.
 */
using System;
using UnityEngine;

public class VehicleTypeObject : MonoBehaviour
{
	public enum Class
	{
		Light,
		Medium,
		Heavy
	}

	/// <summary>
	/// Matches the three values of Class.
	/// </summary>
	public const int ClassCount = 3;

	public string m_id;

	public bool m_publicTransport;

	public LineObject m_linePrefab;

	public int m_averageSpeed = 4096;

	public int m_stopTime = 10;

	public bool m_stopRoadSide;

	public bool m_stopRoadPlatform;

	public bool m_stopTrackSide;

	public bool m_trackVehicle;

	public bool m_trolleyVehicle;

	public bool m_leftSideDoors;

	public bool m_waterVehicle;

	public HudObject m_stopHud;

	public HudObject m_waypointHud;

	public HudObject m_vehicleHud;

	public HudObject m_depotHud;

	public TransportObject m_transportObject;

	public InstantiatedObject m_directionArrow;

	public InstantiatedObject m_catchmentArea;

	public EffectObject m_brokenEffect;

	public Color m_defaultColor = Color.white;

	public Class m_class;

	[NonSerialized]
	public int m_loadIndex;

	/// <summary>
	/// VehicleObject computes (value × rule + 50) / 100 with this and the other vehicle rules
	/// below, except the cost rule.
	/// </summary>
	[NonSerialized]
	public int m_vehicleCapacityRule = 100;

	[NonSerialized]
	public int m_vehicleMaintenanceRule = 100;

	[NonSerialized]
	public int m_vehicleQualityRule = 100;

	[NonSerialized]
	public int m_vehicleEnergyRule = 100;

	[NonSerialized]
	public int m_vehicleAccelerationRule = 100;

	/// <summary>
	/// VehicleObject.GetPrice multiplies the price by this without dividing by 100.
	/// </summary>
	[NonSerialized]
	public int m_vehicleCostRule = 100;

	[NonSerialized]
	public int m_depotSpeedRule = 100;

	[NonSerialized]
	public int m_depotCapacityRule = 100;

	[NonSerialized]
	public int m_depotMaintenanceRule = 100;

	[NonSerialized]
	public int m_depotEnergyRule = 100;

	[NonSerialized]
	public int m_depotCostRule = 100;

	[NonSerialized]
	public int m_stopCatchmentRule = 100;

	[NonSerialized]
	public int m_stopMaintenanceRule = 100;

	[NonSerialized]
	public int m_stopQualityRule = 100;

	[NonSerialized]
	public int m_stopEnergyRule = 100;

	[NonSerialized]
	public int m_stopCostRule = 100;

	/// <summary>
	/// Travel time is length × 16 / m_averageSpeed, and each stop adds m_stopTime × 60; the sum is
	/// then scaled by frameTimeSpan. For example, length 8192 at speed 4096 gives 32, two stops of
	/// 10 add 1200, and the result is 1232 × frameTimeSpan. m_averageSpeed must be nonzero.
	/// </summary>
	public long CalculateDuration(int length, int stops, long frameTimeSpan)
	{
		long num = (long)length * 16L / m_averageSpeed;
		num += stops * m_stopTime * 60;
		return num * frameTimeSpan;
	}
}
