using UnityEngine;

/// <summary>
/// Indexed by the prefab's m_id; a null m_gameObject makes the refresh throw.
/// </summary>
public class PlaceableDataStore : DataStore
{	
	//public level arrays
	// these need to be public so we can select them in the editor
	public PlaceableInfo[] m_placeableInfo;
	
	[System.Serializable]
	public class PlaceableInfo
	{	
		public PlaceableObject m_gameObject;

		public PlacementData CreatePlacementData()
		{
			return m_gameObject.CreatePlacementData();
		}

		public GameObject GetGameObject()
		{
			return m_gameObject.gameObject;
		}
	}
	
	public int GetItemCount()
	{
		return m_placeableInfo.Length;
	}
	
	/// <summary>
	/// No bounds check; an index outside 0 to GetItemCount minus 1 throws.
	/// </summary>
	public PlaceableInfo GetItem(int index)
	{
		return m_placeableInfo[index];
	}

}
