using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The city of a running session, beside GameState: its citizens and economy, the private cars
/// and characters its citizens take, and the editor's building generator. GameState loads and
/// saves m_cityData and m_economyData with the game.
/// </summary>
public class CityManager : MonoBehaviour
{
	/// <summary>
	/// Which social groups look for work places (the school counts for students).
	/// </summary>
	public bool[] m_wantWorkPlace = new bool[] { true, true, true, true, false, false };

	[NonSerialized]
	public CityData m_cityData;
	[NonSerialized]
	public EconomyData m_economyData;

	[NonSerialized]
	private GameState m_gameState;
	/// <summary>
	/// The citizen before CityData.m_currentCitizen in the list, when known.
	/// </summary>
	[NonSerialized]
	private CitizenData m_previousCitizen;
	[NonSerialized]
	private List<VehicleObject>[] m_vehicles;
	[NonSerialized]
	private List<BuildingObject> m_buildings;

	private void Awake()
	{
		m_gameState = GetComponent<GameState>();
		m_cityData = new CityData();
		m_economyData = new EconomyData();
	}

	private void OnDestroy()
	{
		m_cityData = null;
		m_economyData = null;
		m_previousCitizen = null;
		m_vehicles = null;
		m_buildings = null;
	}

	/// <summary>
	/// Called by GameState once m_cityData has been set.
	/// </summary>
	public void Loaded()
	{
		m_previousCitizen = null;
	}

	public void SimulationTick(uint frame)
	{
		TickCitizens(frame);
		TickHomeless(frame);
		// The economy moves on once an hour of game time.
		DateTime now = m_gameState.m_simulationTime;
		DateTime next = new DateTime(now.Ticks + m_gameState.m_frameTimeSpan);
		if (next.Hour != now.Hour)
		{
			TickEconomy(frame);
		}
	}

	/// <summary>
	/// Each citizen is ticked once every 64 frames, in list order. A citizen whose tick reports it
	/// removed leaves the list.
	/// </summary>
	private void TickCitizens(uint frame)
	{
		CityData city = m_cityData;
		long count = city.m_citizenCount;
		int step = (int)(frame & 63);
		long ticks = (count * (step + 1) >> 6) - (count * step >> 6);
		ulong seed = FixedMath.CalculateSeed(~(int)frame);
		for (long i = 0; i < ticks; i++)
		{
			m_gameState.WaitIfNeeded();
			CitizenData citizen = city.m_currentCitizen;
			if (citizen == null)
			{
				citizen = city.m_firstCitizen;
				m_previousCitizen = null;
				if (citizen == null)
				{
					break;
				}
			}
			CitizenData next = citizen.m_nextCitizen;
			if (citizen.SimulationTick(frame, ref seed))
			{
				RemoveFromList(citizen);
				city.m_citizenCount--;
			}
			else
			{
				m_previousCitizen = citizen;
			}
			city.m_currentCitizen = next;
		}
	}

	private void RemoveFromList(CitizenData citizen)
	{
		CityData city = m_cityData;
		CitizenData previous = m_previousCitizen;
		// New citizens go first in the list, so the remembered one may no longer be next to it.
		if (previous == null || previous.m_nextCitizen != citizen)
		{
			previous = null;
			for (CitizenData c = city.m_firstCitizen; c != null && c != citizen; c = c.m_nextCitizen)
			{
				previous = c;
			}
		}
		if (previous == null)
		{
			city.m_firstCitizen = citizen.m_nextCitizen;
		}
		else
		{
			previous.m_nextCitizen = citizen.m_nextCitizen;
		}
		citizen.m_nextCitizen = null;
		m_previousCitizen = previous;
	}

	/// <summary>
	/// A building's turn in the city, once every 256 frames (BuildingData.SimulationTick): its
	/// empty homes are taken by homeless citizens of their groups or, as the city grows, by new
	/// ones; its empty work places by unemployed citizens of theirs; the buildings view shows
	/// them; and it becomes a target of the citizens' trips: of work vehicle trips to its area
	/// type, and of leisure trips when it has recreation.
	/// </summary>
	public void BuildingTick(BuildingData building, ref ulong seed)
	{
		CityData city = m_cityData;
		BuildingObject prefab = building.m_prefabObject;
		CitizenData[] residents = building.m_residents;
		for (int i = 0; i < residents.Length; i++)
		{
			// A citizen who left (or was removed) frees the slot; SetHome has already counted it.
			if (residents[i] != null && residents[i].m_home != building)
			{
				residents[i] = null;
			}
			if (residents[i] == null)
			{
				residents[i] = MoveIn(building, GetHomeGroup(prefab, i), ref seed);
			}
		}
		CitizenData[] employees = building.m_employees;
		for (int i = 0; i < employees.Length; i++)
		{
			if (employees[i] != null && employees[i].m_workPlace != building)
			{
				employees[i] = null;
			}
			if (employees[i] == null)
			{
				CitizenData worker = city.m_groupData[(int)GetWorkPlaceGroup(prefab, i)].m_unemployed;
				if (worker != null)
				{
					worker.SetWorkPlace(building, false);
				}
				employees[i] = worker;
			}
		}
		DataManager data = m_gameState.m_dataManager;
		building.DataViewStateUpdated(data.m_dataviewState, data.m_dataviewGroup, data.m_dataviewGroup2, data.m_dataviewGroup3, data.m_dataviewTime, data.m_dataviewCompany);
		if (building is DepotData)
		{
			return;
		}
		if (city.m_nextTargetBuildings == null)
		{
			city.m_nextTargetBuildings = new BuildingData[CityData.AreaTypeCount, 4];
		}
		city.m_nextTargetBuildings[(int)prefab.m_areaType, FixedMath.Random(ref seed, 4u)] = building;
		if (prefab.m_recreationValue > 0)
		{
			for (int i = 0; i < CitizenData.SocialGroupCount; i++)
			{
				CityData.SocialGroupData group = city.m_groupData[i];
				int slot = FixedMath.Random(ref seed, 3u);
				if (slot == 0)
				{
					group.m_nextLeisureSite = building;
				}
				else if (slot == 1)
				{
					group.m_nextLeisureSite2 = building;
				}
				else
				{
					group.m_nextLeisureSite3 = building;
				}
			}
		}
	}

	/// <summary>
	/// Who takes an empty home of the group: the group's first homeless citizen, else, by the
	/// city's growth, a new citizen of the group (names and looks follow from its ID and gender);
	/// null when nobody does.
	/// </summary>
	private CitizenData MoveIn(BuildingData building, CitizenData.SocialGroup group, ref ulong seed)
	{
		CitizenData citizen = m_cityData.m_groupData[(int)group].m_homeless;
		if (citizen == null)
		{
			if (FixedMath.Random(ref seed, 1024u) >= GetGrowthChance())
			{
				return null;
			}
			CitizenData.Gender gender = (CitizenData.Gender)FixedMath.Random(ref seed, 2u);
			citizen = new CitizenData(m_gameState, FixedMath.RandomBits(ref seed, 31), group, gender);
			citizen.AddCitizen();
		}
		citizen.SetHome(building, false);
		return citizen;
	}

	/// <summary>
	/// The chance in 1024 that an empty home is taken by a new citizen at a building's tick. At
	/// full growth (100) a home waits half an hour of game time on average, so a new city fills
	/// up within its first two hours (ScenarioData's citizen count task); 0 stops the growth. A
	/// scenario's own growth setting applies on top of the session's.
	/// </summary>
	private int GetGrowthChance()
	{
		long growth = SessionData.m_cityGrowth;
		ScenarioData scenario = m_gameState.m_scenarioManager != null ? m_gameState.m_scenarioManager.m_scenario : null;
		if (scenario != null)
		{
			growth = growth * scenario.m_cityGrowth / 100;
		}
		long interval = 256L * m_gameState.m_frameTimeSpan;
		return (int)Math.Min(1024L, interval * growth * 1024 / (100L * 30 * TimeSpan.TicksPerMinute));
	}

	/// <summary>
	/// Once a game hour, a homeless citizen of each group that has no empty home left leaves
	/// the city.
	/// </summary>
	private void TickHomeless(uint frame)
	{
		DateTime now = m_gameState.m_simulationTime;
		if (new DateTime(now.Ticks + m_gameState.m_frameTimeSpan).Hour == now.Hour)
		{
			return;
		}
		for (int i = 0; i < CitizenData.SocialGroupCount; i++)
		{
			CityData.SocialGroupData group = m_cityData.m_groupData[i];
			if (group.m_homeless != null && group.m_freeHomesCount <= 0)
			{
				group.m_homeless.RemoveCitizen();
			}
		}
	}

	/// <summary>
	/// The social groups that live in, and that work at, a building of each area type
	/// (CityData.AreaType order), as the names tell: families with students and pensioners in
	/// houses and tenements, business people in villas, tourists where they stay; students at
	/// the school. A building's homes and work places take their groups in turn.
	/// </summary>
	private static readonly CitizenData.SocialGroup[][] s_homeGroups = new CitizenData.SocialGroup[][]
	{
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.BlueCollar, CitizenData.SocialGroup.WhiteCollar, CitizenData.SocialGroup.Student, CitizenData.SocialGroup.Pensioner },
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.BlueCollar },
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.BlueCollar },
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.WhiteCollar },
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.Student },
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.Tourist },
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.Tourist },
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.Tourist },
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.WhiteCollar, CitizenData.SocialGroup.Student, CitizenData.SocialGroup.Pensioner },
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.BlueCollar, CitizenData.SocialGroup.Student, CitizenData.SocialGroup.Pensioner },
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.BusinessPeople },
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.BusinessPeople, CitizenData.SocialGroup.Tourist }
	};
	private static readonly CitizenData.SocialGroup[][] s_workPlaceGroups = new CitizenData.SocialGroup[][]
	{
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.BlueCollar, CitizenData.SocialGroup.WhiteCollar },
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.BlueCollar },
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.BlueCollar },
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.WhiteCollar, CitizenData.SocialGroup.BusinessPeople },
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.Student },
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.BlueCollar },
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.WhiteCollar },
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.BlueCollar },
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.WhiteCollar },
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.BlueCollar },
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.BusinessPeople },
		new CitizenData.SocialGroup[] { CitizenData.SocialGroup.WhiteCollar, CitizenData.SocialGroup.BusinessPeople }
	};

	public static CitizenData.SocialGroup GetHomeGroup(BuildingObject prefab, int index)
	{
		CitizenData.SocialGroup[] groups = s_homeGroups[(int)prefab.m_areaType];
		return groups[index % groups.Length];
	}

	public static CitizenData.SocialGroup GetWorkPlaceGroup(BuildingObject prefab, int index)
	{
		CitizenData.SocialGroup[] groups = s_workPlaceGroups[(int)prefab.m_areaType];
		return groups[index % groups.Length];
	}

	/// <summary>
	/// The economy drifts by its trend, the markets by their factors (256 and 1024 are the base
	/// prices and interest the data starts with).
	/// </summary>
	private void TickEconomy(uint frame)
	{
		EconomyData economy = m_economyData;
		ulong seed = FixedMath.CalculateSeed((int)(frame >> 6));
		economy.m_delta = Mathf.Clamp(economy.m_delta + FixedMath.Random(ref seed, -2, 2), -10, 10);
		economy.m_economy = Mathf.Clamp(economy.m_economy + economy.m_delta, -900, 900);
		economy.m_interestFactor = Mathf.Clamp(economy.m_interestFactor + FixedMath.Random(ref seed, -8, 8), 768, 1536);
		economy.m_electricityFactor = Mathf.Clamp(economy.m_electricityFactor + FixedMath.Random(ref seed, -4, 4), 128, 512);
		economy.m_fuelFactor = Mathf.Clamp(economy.m_fuelFactor + FixedMath.Random(ref seed, -4, 4), 128, 512);
		economy.m_interests = 150 * economy.m_interestFactor >> 10;
		economy.m_electricityPrice = 100L * economy.m_electricityFactor >> 8;
		economy.m_fuelPrice = 150L * economy.m_fuelFactor >> 8;
	}

	/// <summary>
	/// A private car for a citizen of the group, or null when the game has none.
	/// </summary>
	public VehicleObject GetVehicle(CitizenData.SocialGroup group, ref ulong seed)
	{
		if (m_vehicles == null)
		{
			m_vehicles = new List<VehicleObject>[CitizenData.SocialGroupCount];
			for (int i = 0; i < m_vehicles.Length; i++)
			{
				m_vehicles[i] = new List<VehicleObject>();
			}
			VehicleDataStore[] stores = DataStoreManager.vehicleDataStores;
			if (stores != null)
			{
				foreach (VehicleDataStore store in stores)
				{
					foreach (VehicleDataStore.VehicleInfo info in store.m_vehicleInfo)
					{
						VehicleObject prefab = info.m_vehiclePrefab;
						if (prefab == null || prefab.m_type == null || prefab.m_type.m_publicTransport || prefab.m_emergencyVehicle)
						{
							continue;
						}
						for (int i = 0; i < m_vehicles.Length; i++)
						{
							if ((prefab.m_socialClasses & (1 << i)) != 0)
							{
								m_vehicles[i].Add(prefab);
							}
						}
					}
				}
			}
		}
		List<VehicleObject> vehicles = m_vehicles[(int)group];
		if (vehicles.Count == 0)
		{
			return null;
		}
		return vehicles[FixedMath.Random(ref seed, (uint)vehicles.Count)];
	}

	/// <summary>
	/// A character for a citizen: of the group and gender where the game has one, else of the
	/// group, else any.
	/// </summary>
	public CharacterObject GetCharacter(CitizenData.SocialGroup group, CitizenData.Gender gender, ref ulong seed)
	{
		List<CharacterObject> sameGroupAndGender = new List<CharacterObject>();
		List<CharacterObject> sameGroup = new List<CharacterObject>();
		List<CharacterObject> all = new List<CharacterObject>();
		CharacterDataStore[] stores = DataStoreManager.characterDataStores;
		if (stores != null)
		{
			foreach (CharacterDataStore store in stores)
			{
				foreach (CharacterDataStore.CharacterInfo info in store.m_characterInfo)
				{
					CharacterObject prefab = info.m_characterPrefab;
					if (prefab == null)
					{
						continue;
					}
					all.Add(prefab);
					if (prefab.m_socialGroup == group)
					{
						sameGroup.Add(prefab);
						if (prefab.m_gender == gender)
						{
							sameGroupAndGender.Add(prefab);
						}
					}
				}
			}
		}
		List<CharacterObject> characters = sameGroupAndGender.Count != 0 ? sameGroupAndGender : (sameGroup.Count != 0 ? sameGroup : all);
		if (characters.Count == 0)
		{
			return null;
		}
		return characters[FixedMath.Random(ref seed, (uint)characters.Count)];
	}

	/// <summary>
	/// One try of the editor's building generator in map division index (x in the low 7 bits, z
	/// above): a random building at a random spot of the division, on dry land beside a road and
	/// clear of other objects, or of everything but buildings and props when it may replace them
	/// (the action clears those). It is placed through the local player's actions.
	/// </summary>
	public void GenerateBuilding(ref ulong seed, uint index, bool replace)
	{
		BuildingObject prefab = GetRandomBuilding(ref seed);
		if (prefab == null)
		{
			return;
		}
		BuildingObject variation = prefab.GetVariation(ref seed) as BuildingObject;
		if (variation != null)
		{
			prefab = variation;
		}
		int divX = (int)(index & 127);
		int divZ = (int)(index >> 7 & 127);
		BuildingData building = (BuildingData)prefab.CreatePlacementData();
		building.m_gameState = m_gameState;
		building.m_position.x = (divX << 16) - 4194304 + FixedMath.Random(ref seed, 65536u);
		building.m_position.z = (divZ << 16) - 4194304 + FixedMath.Random(ref seed, 65536u);
		building.m_position.y = m_gameState.m_terrainManager.SampleFinalHeight(building.m_position);
		if (building.m_position.y < -10240)
		{
			return;
		}
		building.m_angle = FixedMath.RandomBits(ref seed, 2) << 14;
		building.m_visible = true;
		building.RandomizeColors(ref seed);
		building.UpdatePosition();
		building.UpdateBounds();

		bool blocked = false;
		bool road = false;
		m_gameState.EnterSimulationData();
		try
		{
			ObjectData next;
			for (ObjectData o = m_gameState.m_objectManager.GetObjects(building); o != null; o = next)
			{
				// Every link of the query is cleared, also after the answer is known.
				next = o.m_tempNext;
				o.m_tempNext = null;
				if (blocked || !o.m_visible || o.m_optional)
				{
					continue;
				}
				FixedBounds3D area = new FixedBounds3D(true);
				if (building.OverlapObject(o, ref area) && !(replace && (o is BuildingData || o is PropData)))
				{
					blocked = true;
				}
			}
			// A road within 24 units of the building's bounds.
			FixedBounds3D near = building.m_bounds;
			near.minX -= 24 << 10;
			near.minZ -= 24 << 10;
			near.maxX += 24 << 10;
			near.maxZ += 24 << 10;
			for (ObjectData o = m_gameState.m_objectManager.GetObjects(near); o != null; o = next)
			{
				next = o.m_tempNext;
				o.m_tempNext = null;
				if (o is RoadData && o.m_visible)
				{
					road = true;
				}
			}
		}
		finally
		{
			m_gameState.ExitSimulationData();
		}
		if (blocked || !road)
		{
			return;
		}
		building.GenerateChildren();
		m_gameState.m_actionManager.AddAction(new AddObjectAction(building, m_gameState.m_localPlayer));
	}

	/// <summary>
	/// A building prefab that spawns automatically, each as likely as its probability says;
	/// depots and landmarks are not generated.
	/// </summary>
	private BuildingObject GetRandomBuilding(ref ulong seed)
	{
		if (m_buildings == null)
		{
			m_buildings = new List<BuildingObject>();
			PlaceableDataStore[] stores = DataStoreManager.placeableDataStores;
			if (stores != null)
			{
				foreach (PlaceableDataStore store in stores)
				{
					foreach (PlaceableDataStore.PlaceableInfo info in store.m_placeableInfo)
					{
						BuildingObject building = info.m_gameObject as BuildingObject;
						if (building != null && building.m_spawnAutomatically && !(building is DepotObject) && !(building is LandmarkObject))
						{
							m_buildings.Add(building);
						}
					}
				}
			}
		}
		if (m_buildings.Count == 0)
		{
			return null;
		}
		BuildingObject prefab = m_buildings[FixedMath.Random(ref seed, (uint)m_buildings.Count)];
		if (FixedMath.Random(ref seed, 100u) >= prefab.m_probability)
		{
			return null;
		}
		return prefab;
	}
}
