/*
 * Lists UI atlases, which DataStoreManager indexes under the name of every sprite they contain.
 */
using UnityEngine;

public class AtlasDataStore : DataStore
{
    public AtlasInfo[] m_atlasInfo;

    [System.Serializable]
    public class AtlasInfo
    {
        public UIAtlas m_atlas;
    }
}
