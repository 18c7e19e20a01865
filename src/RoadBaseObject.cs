/// <summary>
/// Road map object that records the level of detail it was last given.
/// </summary>
public class RoadBaseObject : MapObject {

	[System.NonSerialized] public int m_currentLod;
	[System.NonSerialized] public float m_lodOffset;

	public virtual void SetCurrentLod(int lod)
	{
		m_currentLod = lod;
	}

}
