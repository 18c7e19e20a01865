using UnityEngine;

/// <summary>
/// Indexed by m_name across all texture stores; m_internalOnly is not checked by the manager.
/// </summary>
public class TextureDataStore : DataStore
{	
	//public level arrays
	// these need to be public so we can select them in the editor
	public TextureInfo[] m_texturesInfo;
	
	[System.Serializable]
	public class TextureInfo
	{	
		public string m_name;
		public Texture m_texture;
		public Texture m_normalMap;
		public float m_tile;
		public float m_specular;
		public bool m_internalOnly;
	}
}
