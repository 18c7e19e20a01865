/*
 * Lists vehicle prefabs, which DataStoreManager indexes by each prefab's m_id.
 */
using UnityEngine;

public class VehicleDataStore : DataStore
{
	public VehicleInfo[] m_vehicleInfo;
	
	[System.Serializable]
	public class VehicleInfo
	{
		public VehicleObject m_vehiclePrefab;
	}
}
