using UnityEngine;

/// <summary>
/// Kept in the manager's array but never indexed into a lookup.
/// </summary>
public class BrushDataStore : DataStore
{	
	//public level arrays
	// these need to be public so we can select them in the editor
	public Texture[] m_texturesInfo;
}
