/*
 * Pillar prop whose placement records are PillarData pointing back to this prefab.
 */
using UnityEngine;

public class PillarObject : PropObject {

	[System.NonSerialized] public MeshFilter m_pMeshFilter;
	public int m_sideCount = 8;

	public override PlacementData CreatePlacementData()
	{
		var data = new PillarData();
		data.m_prefabObject = this;
		return data;
	}

}
