/// <summary>
/// Landmark building whose placement records are LandmarkData pointing back to this prefab.
/// </summary>
public class LandmarkObject : BuildingObject {

	public override PlacementData CreatePlacementData()
	{
		var data = new LandmarkData();
		data.m_prefabObject = this;
		return data;
	}

}
