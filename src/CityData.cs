using System;
using ColossalFramework;
using UnityEngine;
using ColossalFramework.Steamworks;
using UnityEngine.Scripting;

/// <summary>
/// Class for holding simulation-wide variables like economy and social variables.
/// </summary>
[Serializable]
public class CityData : OwnerBase
{
	/// <summary>
	/// Total number of area types (length of array in nextTargetBuildings).
	/// </summary>
	public const int AreaTypeCount = 12;

	/// <summary>
	/// Possible share groups.
	/// </summary>
	/// <remarks>Key MUST match related building area type key.</remarks>
	public enum AreaType
	{
		None = 0,
		HeavyIndustry = 1,
		LightIndustry = 2,
		OfficeBuilding = 3,
		School = 4,
		LeisureAndShopping = 5,
		HighClassLeisure = 6,
		Park = 7,
		DetachedHouse = 8,
		Tenement = 9,
		Villa = 10,
		CityCenter = 11
	}

	/// <summary>
	/// Simulation data for one social group (actually social+school group).
	/// </summary>
	[Serializable]
	public class SocialGroupData : IDataContainer
	{
		/// <summary>
		/// Number of citizens in this group.
		/// </summary>
		public int m_citizenCount;

		/// <summary>
		/// Number of homes in this group.
		/// </summary>
		public int m_homeCount;

		/// <summary>
		/// Number of work places in this group.
		/// </summary>
		public int m_workPlaceCount;

		/// <summary>
		/// Number of leisure sites in this group.
		/// </summary>
		public int m_leisureCount;

		/// <summary>
		/// Total amount of free homes available in this sub-group.
		/// </summary>
		public int m_freeHomesCount;

		/// <summary>
		/// Total amount of free work places available in this sub-group.
		/// </summary>
		public int m_freeWorkPlacesCount;

		/// <summary>
		/// First homeless citizen in this group.
		/// </summary>
		public CitizenData m_homeless;

		/// <summary>
		/// First unemployed citizen in this group.
		/// </summary>
		public CitizenData m_unemployed;

		/// <summary>
		/// Number of homeless citizens in this group.
		/// </summary>
		public int m_homelessCount;

		/// <summary>
		/// Number of unemployed citizens in this group.
		/// </summary>
		public int m_unemployedCount;

		/// <summary>
		/// Leisure site marked as important for citizens to visit next time they
		/// activity is at leisure.
		/// </summary>
		public BuildingData m_nextLeisureSite;
		/// <summary>
		/// Second and third leisure targets, saved right after the first one.
		/// </summary>
		public BuildingData m_nextLeisureSite2;
		public BuildingData m_nextLeisureSite3;
		/// <summary>
		/// Save the social group data.
		/// </summary>
		/// <param name="s">Serializer to write data to</param>
		public void Serialize(DataSerializer s)
		{
			// Fields are written in a fixed order that Deserialize reads back in the same order;
			// any change to one side must be matched on the other or every later value shifts.
			s.WriteInt24(m_citizenCount);
			s.WriteInt24(m_homeCount);
			s.WriteInt24(m_workPlaceCount);
			s.WriteInt24(m_leisureCount);
			s.WriteInt24(m_freeHomesCount);
			s.WriteInt24(m_freeWorkPlacesCount);
			// Reference fields are written as object references, so several groups or the city can
			// point at the same citizen without duplicating it.
			s.WriteObject(m_homeless);
			s.WriteObject(m_unemployed);
			s.WriteInt24(m_homelessCount);
			s.WriteInt24(m_unemployedCount);
			s.WriteObject(m_nextLeisureSite);
			s.WriteObject(m_nextLeisureSite2);
			s.WriteObject(m_nextLeisureSite3);
		}

		/// <summary>
		/// Load the social group data.
		/// </summary>
		/// <param name="s">Serializer to read data from</param>
		public void Deserialize(DataSerializer s)
		{
			m_citizenCount = s.ReadInt24();
			m_homeCount = s.ReadInt24();
			m_workPlaceCount = s.ReadInt24();
			m_leisureCount = s.ReadInt24();
			m_freeHomesCount = s.ReadInt24();
			m_freeWorkPlacesCount = s.ReadInt24();
			m_homeless = (CitizenData)s.ReadObject();
			m_unemployed = (CitizenData)s.ReadObject();
			m_homelessCount = s.ReadInt24();
			m_unemployedCount = s.ReadInt24();
			m_nextLeisureSite =(BuildingData)s.ReadObject();
			m_nextLeisureSite2 =(BuildingData)s.ReadObject();
			m_nextLeisureSite3 =(BuildingData)s.ReadObject();
		}

		/// <summary>
		/// Nothing extra is restored after loading; all state comes straight from Deserialize.
		/// </summary>
		public void AfterDeserialize(DataSerializer s)
		{
		}
	}

	/// <summary>
	/// Simulation model data for each social group.
	/// </summary>
	public SocialGroupData[] m_groupData;

	/// <summary>
	/// Total number of citizens in the city.
	/// </summary>
	public int m_totalCitizenCount;

	/// <summary>
	/// Total number of homes in the city.
	/// </summary>
	public int m_totalHomeCount;

	/// <summary>
	/// Total number of work places.
	/// </summary>
	public int m_totalWorkPlaceCount;

	/// <summary>
	/// Total number of leisure sites.
	/// </summary>
	public int m_totalLeisureCount;

	/// <summary>
	/// Number of free homes.
	/// </summary>
	public int m_totalFreeHomesCount;

	/// <summary>
	/// Number of free work places.
	/// </summary>
	public int m_totalFreeWorkPlacesCount;

	public int m_privateCarMultiplier = 50;
	/// <summary>
	/// Private cars are allowed to enter city after this timestamp.
	/// </summary>
	public long m_noPrivateCarsTimer;
	

	/// <summary>
	/// First citizen in the citizen instance list.
	/// </summary>
	public CitizenData m_firstCitizen;

	/// <summary>
	/// Next target building for any simulation object (matches areaType of building).
	/// </summary>
	public BuildingData[, ] m_nextTargetBuildings;

	/// <summary>
	/// Current citizen being processed in this simulation step.
	/// </summary>
	public CitizenData m_currentCitizen;

	/// <summary>
	/// Citizen counter for randomizing the processed citizen in the simulation step.
	/// </summary>
	public int m_citizenCount;

	public LandmarkData[] m_landmarks;

	public int m_landmarkUnlockCount;
	public int m_landmarkUnlockTarget;
	public int m_landmarkUnlockProgress;

	/// <summary>
	/// Default (vanilla) constructor. Instantiates sub-group simulation data.
	/// </summary>
	public CityData()
	{
		// Six groups are created up front so a new city has an entry per group before any save is
		// loaded; Deserialize replaces this array with whatever length the save holds.
		m_groupData = new SocialGroupData[6];
		for (int i = 0; i < 6; ++i)
		{
			m_groupData[i] = new SocialGroupData();
		}
		
		// landmarks
		m_landmarks = new LandmarkData[5];
		// A new city starts with one landmark unlock available and no progress; older saves are
		// given the same values in Deserialize.
		m_landmarkUnlockCount = 1;
		m_landmarkUnlockTarget = 0;
		m_landmarkUnlockProgress = 0;
	}

	/// <summary>
	/// Save the city data.
	/// </summary>
	/// <param name="s">Serializer to write data to</param>
	public override void Serialize(DataSerializer s)
	{
		base.Serialize(s);
		s.WriteObjectArray<SocialGroupData>(m_groupData);
		s.WriteInt24(m_totalCitizenCount);
		s.WriteInt24(m_totalHomeCount);
		s.WriteInt24(m_totalWorkPlaceCount);
		s.WriteInt24(m_totalLeisureCount);
		s.WriteInt24(m_totalFreeHomesCount);
		s.WriteInt24(m_totalFreeWorkPlacesCount);
		s.WriteObject(m_firstCitizen);
		s.WriteObject(m_currentCitizen);
		s.WriteInt24(m_citizenCount);
		// Only 16 bits are written, so the multiplier must fit a 16-bit value to load back
		// unchanged.
		s.WriteInt16(m_privateCarMultiplier);
		s.WriteLong64(m_noPrivateCarsTimer);
		// The target table is created lazily here so a city that never assigned targets still
		// writes a full AreaTypeCount by 4 grid of entries, keeping the layout fixed for loading.
		if (m_nextTargetBuildings == null) {
			m_nextTargetBuildings = new BuildingData[AreaTypeCount, 4];
		}
		// Writes 12 x 4 = 48 entries in row order (area type first, then slot); Deserialize reads
		// them in the same nesting.
		for (int i = 0; i < AreaTypeCount; i++)
			for(int j=0; j<4; j++)
			s.WriteObject(m_nextTargetBuildings[i, j]);
		
		//--- landmarks
		s.WriteObjectArray<LandmarkData>(m_landmarks);
		// Only 8 bits are written for the unlock count, so it must fit that width.
		s.WriteInt8(m_landmarkUnlockCount);
		s.WriteInt24(m_landmarkUnlockTarget);
		s.WriteInt24(m_landmarkUnlockProgress);
	}

	/// <summary>
	/// Load the city data.
	/// </summary>
	/// <param name="s">Serializer to read data from</param>
	public override void Deserialize(DataSerializer s)
	{
		base.Deserialize(s);
		// Replaces the group array from the constructor with the saved one, so its length follows
		// the save.
		m_groupData = s.ReadObjectArray<SocialGroupData>();
		m_totalCitizenCount = s.ReadInt24();
		m_totalHomeCount = s.ReadInt24();
		m_totalWorkPlaceCount = s.ReadInt24();
		m_totalLeisureCount = s.ReadInt24();
		m_totalFreeHomesCount = s.ReadInt24();
		m_totalFreeWorkPlacesCount = s.ReadInt24();
		m_firstCitizen = (CitizenData)s.ReadObject();
		m_currentCitizen = (CitizenData)s.ReadObject();
		m_citizenCount = s.ReadInt24();
		m_privateCarMultiplier = s.ReadInt16();
		m_noPrivateCarsTimer = s.ReadLong64();
		// The table is allocated only if missing; when it exists, every cell is still overwritten
		// by the reads below.
		if (m_nextTargetBuildings == null) {
			m_nextTargetBuildings = new BuildingData[AreaTypeCount, 4];
		}
		for (int i = 0; i < AreaTypeCount; i++)
			for(int j=0; j<4; j++)
			m_nextTargetBuildings[i, j] = (BuildingData)s.ReadObject();
		
		//---- load landmark stuff
		if (s.dataFormatVersion >= 2013050600u) {
			m_landmarks = s.ReadObjectArray<LandmarkData>();
			m_landmarkUnlockCount = s.ReadInt8();
			m_landmarkUnlockTarget = s.ReadInt24();
			m_landmarkUnlockProgress = s.ReadInt24();
		} else if (m_landmarks == null) {
			// Landmark defaults match the constructor and are applied only when no landmark array
			// already exists, so existing data on this object is kept.
			m_landmarks = new LandmarkData[5];
			m_landmarkUnlockCount = 1;
			m_landmarkUnlockTarget = 0;
			m_landmarkUnlockProgress = 0;
		}
	}

	public override void AfterDeserialize(DataSerializer s)
	{
		base.AfterDeserialize(s);
	}

	/// <summary>
	/// Gets the Name property from the Locale string
	/// </summary>
	public override string GetName()
	{
		// The name comes from the locale table, so it follows the current game language.
		return Locale.Get("GUI_ITEM_City");
	}
}
