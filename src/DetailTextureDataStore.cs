using UnityEngine;

/// <summary>
/// Not handled by DataStoreManager; adding one only logs an unknown type.
/// </summary>
public class DetailTextureDataStore : DataStore
{	
	//public level arrays
	// these need to be public so we can select them in the editor
	public TextureInfo[] m_texturesInfo;

	[System.Serializable]
	public class TextureInfo : InfoBase
	{	
		public string m_name;
		public Texture m_texture;
		public float m_noiseSpread;
		public Vector2 m_minMaxWidth;
		public Vector2 m_minMaxHeight;
		public Color m_brightColor;
		public Color m_darkColor;
		public bool m_billboard;
	}
}
