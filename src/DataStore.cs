using UnityEngine;

// Typed dataStores are used when you need to provide specific information for a type
// Like Checker types or Scoring weights.
// The management is the same as with universal dataStore
// which are of type DataStore without any extension

public class DataStore : ScriptableObject
{
	/// <summary>
	/// Not used as a lookup key by the manager.
	/// </summary>
	public string m_dataStoreName;

	[System.Serializable]
	public class InfoBase
	{
	}
}
