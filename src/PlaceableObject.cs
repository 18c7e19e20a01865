/// <summary>
/// Describes a placeable prefab with its child placements, weighted variations, road endpoints and
/// cost figures. Subclasses produce its placement record, and GetVariation picks a random variant
/// from the weights.
/// </summary>
[System.Serializable]
public class PlaceableChild {
	public PlaceableObject m_object;
	public int m_x;
	public int m_y;
	public int m_z;
	public int m_angle;
	public int m_probability;
	public bool m_lockedToParent;
	public bool m_optional;
}

[System.Serializable]
public class PlaceableVariation {
	public PlaceableObject m_object;
	public int m_probability = 10;
}

public abstract class PlaceableObject : MapObject {
	public string m_id;
	public string m_storeItem;
	public int m_dlcApp;
	public PlaceableChild[] m_children;
	public bool m_lockedToParent;
	public bool m_optional;
	public PlaceableVariation[] m_variations;
	public int m_probability = 100;
	public string m_roadType;
	public int m_roadStartX;
	public int m_roadStartY;
	public int m_roadStartZ;
	public int m_roadEndX;
	public int m_roadEndY;
	public int m_roadEndZ;
	public int m_price;
	public int m_maintenanceRequirement;
	public int m_electricityConsumption;

	public abstract PlacementData CreatePlacementData();

	/// <summary>
	/// Takes a roll from FixedMath.Random(ref seed, 100) and subtracts each weight in turn until
	/// the remainder goes negative, then recurses into that variant. If the weights never exceed
	/// the roll, this object is used. E.g. a roll of 15 with weights 10 and 10 picks the second.
	/// </summary>
	public PlaceableObject GetVariation(ref ulong seed)
	{
		int probability = FixedMath.Random(ref seed, 100);
		if (m_variations == null)
		{
			return this;
		}

		for (int i = 0; i < m_variations.Length; i++)
		{
			probability -= m_variations[i].m_probability;
			if (probability < 0)
			{
				return m_variations[i].m_object.GetVariation(ref seed);
			}
		}
		return this;
	}

	public virtual long GetPrice()
	{
		// The stored price is scaled by 100, widened to long first.
		return (long)m_price * 100L;
	}

	public virtual int GetMaintenanceRequirement()
	{
		return m_maintenanceRequirement;
	}

	public virtual int GetElectricityConsumption()
	{
		return m_electricityConsumption;
	}
}
