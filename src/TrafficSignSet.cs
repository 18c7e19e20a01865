/*
 * Collects one prop per traffic-sign kind into a ScriptableObject asset that is created and filled
 * in the editor. Road types reach a set through RoadTypeInfo.m_trafficSigns, so one set can serve
 * many road types. Swapping a sign prop here changes it for every road type using that set.
 */
using UnityEngine;


// A slate of props to be used as traffic signs
public class TrafficSignSet : ScriptableObject {
    public PropObject			m_parking;
	public PropObject			m_noParking;
	public PropObject			m_noMotorVehicles;
	public PropObject			m_forbiddenDirection;
	public PropObject			m_noTurningLeft;
	public PropObject			m_noTurningRight;
	public PropObject			m_oneWayLeft;
	public PropObject			m_oneWayRight;
	public PropObject			m_onlyTurnLeft;
	public PropObject			m_onlyTurnRight;
	public PropObject			m_noTurning;
	public PropObject			m_noTurningU;
	public PropObject			m_narrowingRoad;
	public PropObject			m_railway;
	public PropObject			m_tunnel;
	public PropObject			m_steepClimb;
	public PropObject			m_steepDecline;
	public PropObject			m_speedLimit65;
	public PropObject           m_stop;
	public PropObject			m_giveWay;
    public PropObject			m_trafficLights;
}
