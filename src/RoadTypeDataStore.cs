/*
 * Describes each road type on offer: the prefabs and props used to build and dress it, spacing and
 * lane limits, editing switches and prices. DataStoreManager keys each RoadTypeInfo by m_name, so
 * names must be unique across all road-type stores.
 */
using UnityEngine;

public class RoadTypeDataStore : DataStore
{	
	//public level arrays
	// these need to be public so we can select them in the editor
	public RoadTypeInfo[] m_roadTypeInfo;
	
	[System.Serializable]
	public class RoadTypeInfo
	{	
		public string 			m_name;
		public RoadType			m_type;
		public RoadObject		m_roadPrefab;
		public JunctionObject	m_junctionPrefab;
		public BridgeObject		m_bridgePrefab;
		public TrackObject		m_trackPrefab;
		public TrolleyObject	m_trolleyPrefab;
		public GameObject		m_hudPrefab;

		public PropObject		m_streetLight;
		public PropObject		m_tunnelLight;
		public PropObject		m_trolleyWirePole;
		public PillarObject		m_bridgePillar;

		public PropObject		m_trafficLight;
		public PropObject		m_pedestrianTrafficLight;
		public PropObject		m_parkingMeter;
		public PropObject		m_randomProp;
		/// <summary>
		/// This points at a TrafficSignSet asset, so several road types can share one set of sign
		/// props.
		/// </summary>
		public TrafficSignSet	m_trafficSigns;

		/// <summary>
		/// The three-argument Color constructor sets alpha to 1.
		/// </summary>
		public Color			m_lightColor = new Color(1.0f, 0.85f, 0.5f);
		public int				m_lightDistance = 4096 * 6;	// 24576
		public int				m_pillarDistance = 15360;
		public int				m_maxLaneCount = 8;

		public bool				m_oneWay;
		public bool				m_editSideWalks = true;
		public bool				m_editBusLanes = true;
		public bool				m_editParkingSpaces = true;
		public bool				m_internalOnly;

		// Prices
		public int				m_price = 5;
		public int				m_trackPrice = 6;
		public int 				m_trolleyPrice= 3;
		public int				m_quality= 50;
    }
}
