/*
 * Lists vehicle type objects, which DataStoreManager indexes by m_id and numbers through
 * m_loadIndex.
 */
using UnityEngine;

public class VehicleTypeDataStore : DataStore
{
    public VehicleTypeInfo[] m_vehicleTypeInfo;

    [System.Serializable]
    public class VehicleTypeInfo
    {
        public VehicleTypeObject m_typeObject;
    }
}
