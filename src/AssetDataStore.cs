using UnityEngine;

/// <summary>
/// Not handled by DataStoreManager; adding one only logs an unknown type.
/// </summary>
public class AssetDataStore : DataStore
{	
  //public level arrays
      // these need to be public so we can select them in the editor
      public AssetInfo[] m_assetsInfo;
      
      [System.Serializable]
      public class AssetInfo : InfoBase
      {	
	  public string m_name;
          public GameObject m_gameObject;
	  public float m_noiseSpread;
          public Vector2 m_minMaxWidth;
          public Vector2 m_minMaxHeight;
          public Color m_brightColor;
          public Color m_darkColor;
      }
}
