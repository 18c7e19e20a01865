/*
 * Lists character prefabs, which DataStoreManager indexes by each prefab's m_id.
 */
using UnityEngine;

public class CharacterDataStore : DataStore
{	
	public CharacterInfo[] m_characterInfo;

	[System.Serializable]
	public class CharacterInfo
	{
		public CharacterObject m_characterPrefab;
	}

}
