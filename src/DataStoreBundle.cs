/*
 * Groups data stores and other Unity objects into one asset.
 */
using UnityEngine;

public class DataStoreBundle : ScriptableObject
{
	public DataStore[] m_dataStores;
	public Object[] m_assets;
}
