using System;
using System.Runtime.Serialization;
using UnityEngine;

/// <summary>
/// A placed building: homes and work places for the city's citizens, and the base of depots and
/// landmarks. m_stateMask holds the lit windows: three 8-bit fields, each a colour index in the low
/// 4 bits and a brightness in the high 4 bits, shown only while bit 24 (lights on) is set.
/// </summary>
[Serializable]
public class BuildingData : PlacementData
{
	/// <summary>
	/// The colours a lit window can have, indexed by the low 4 bits of a window field.
	/// </summary>
	public static Color[] m_windowColors = new Color[]
	{
		new Color(1f, 0.85f, 0.5f), new Color(1f, 0.8f, 0.4f), new Color(1f, 0.9f, 0.6f), new Color(1f, 0.75f, 0.45f),
		new Color(1f, 0.95f, 0.8f), new Color(0.95f, 0.95f, 1f), new Color(0.8f, 0.9f, 1f), new Color(0.6f, 0.75f, 1f),
		new Color(1f, 0.7f, 0.3f), new Color(1f, 0.6f, 0.35f), new Color(0.9f, 0.85f, 0.7f), new Color(1f, 1f, 0.9f),
		new Color(0.7f, 0.8f, 0.9f), new Color(1f, 0.85f, 0.7f), new Color(0.85f, 0.7f, 0.5f), new Color(1f, 0.9f, 0.75f)
	};

	public BuildingObject m_prefabObject;
	public uint m_color1 = uint.MaxValue;
	public uint m_color2 = uint.MaxValue;
	public int m_stateMask;
	public int m_baseHeight; // how far the base reaches below m_position to the lowest ground
	[NonSerialized]
	public CitizenData[] m_residents;
	[NonSerialized]
	public CitizenData[] m_employees;
	[NonSerialized]
	public int m_lastBaseHeight;
	[NonSerialized]
	public int m_lod2BuildingIndex = -1;
	[NonSerialized]
	public int m_divisionVisible;
	[NonSerialized]
	public FixedVector2D[] m_collisionArea2; // the footprint widened by the clearance, in world space
	[NonSerialized]
	public Color32 m_dataviewColor = new Color32(0, 0, 0, 0);
	[NonSerialized]
	public Color m_overlayColor = new Color(0f, 0f, 0f, 0f);

	public BuildingData()
	{
	}

	protected BuildingData(SerializationInfo info, StreamingContext context)
		: base(info, context)
	{
		string prefabID = info.GetString("prefabID");
		m_prefabObject = (BuildingObject)DataStoreManager.GetPlaceablePrefab(prefabID);
		m_color1 = info.GetUInt32("color1");
		m_color2 = info.GetUInt32("color2");
		m_stateMask = info.GetInt32("stateMask");
		m_baseHeight = info.GetInt32("baseHeight");
		if (context.State != StreamingContextStates.Remoting)
		{
			m_residents = (CitizenData[])info.GetValue("residents", typeof(CitizenData[]));
			m_employees = (CitizenData[])info.GetValue("employees", typeof(CitizenData[]));
			m_divisionVisible = -1;
		}
		m_lod2BuildingIndex = -1;
		if (m_prefabObject == null)
		{
			m_objectID = 0;
			AllaNia.Warn(LogLevel.Core, "Prefab not found: " + prefabID);
		}
	}

	public override void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		base.GetObjectData(info, context);
		info.AddValue("prefabID", m_prefabObject.m_id);
		info.AddValue("color1", m_color1);
		info.AddValue("color2", m_color2);
		info.AddValue("stateMask", m_stateMask);
		info.AddValue("baseHeight", m_baseHeight);
		if (context.State != StreamingContextStates.Remoting)
		{
			info.AddValue("residents", m_residents);
			info.AddValue("employees", m_employees);
		}
	}

	/// <summary>
	/// Partial streams leave out the residents and employees, and Deserialize mirrors that.
	/// </summary>
	public override void Serialize(DataSerializer s)
	{
		base.Serialize(s);
		s.WriteSharedString(m_prefabObject != null ? m_prefabObject.m_id : string.Empty);
		s.WriteUInt32(m_color1);
		s.WriteUInt32(m_color2);
		s.WriteInt32(m_stateMask);
		s.WriteInt24(m_baseHeight);
		if (!s.partial)
		{
			s.WriteObjectArray<CitizenData>(m_residents);
			s.WriteObjectArray<CitizenData>(m_employees);
		}
	}

	public override void Deserialize(DataSerializer s)
	{
		base.Deserialize(s);
		string prefabID = s.ReadSharedString();
		m_prefabObject = DataStoreManager.GetPlaceablePrefab(prefabID) as BuildingObject;
		m_color1 = s.ReadUInt32();
		m_color2 = s.ReadUInt32();
		m_stateMask = s.ReadInt32();
		m_baseHeight = s.ReadInt24();
		if (!s.partial)
		{
			m_residents = s.ReadObjectArray<CitizenData>();
			m_employees = s.ReadObjectArray<CitizenData>();
			m_divisionVisible = -1;
		}
		m_lod2BuildingIndex = -1;
		m_lastBaseHeight = 0;
		if (m_prefabObject == null)
		{
			m_objectID = 0;
			AllaNia.Warn(LogLevel.Core, "Prefab not found: " + prefabID);
		}
	}

	public override void AfterDeserialize(DataSerializer s)
	{
		base.AfterDeserialize(s);
	}

	/// <summary>
	/// The localised name of a building prefab. Trailing "-suffix" parts are dropped until a name is
	/// found, e.g. "house-a-2" tries "house-a-2", "house-a" and "house".
	/// </summary>
	public static string GetBuildingName(string buildingID)
	{
		string prefix = buildingID;
		while (prefix != null)
		{
			string text = Locale.TryGet("OBJECT_NAME_" + prefix);
			if (text != null)
			{
				return text;
			}
			int dash = prefix.LastIndexOf('-');
			prefix = (dash == -1) ? null : prefix.Substring(0, dash);
		}
		return Locale.Get("GUI_ITEM_Building");
	}

	public override string GetName()
	{
		return GetBuildingName(m_prefabObject != null ? m_prefabObject.m_id : null);
	}

	public override long GetValue()
	{
		return m_prefabObject.GetPrice();
	}

	public override int GetDailyMaintenanceRequirement()
	{
		return m_prefabObject.GetMaintenanceRequirement();
	}

	public override int GetDailyElectricityConsumption()
	{
		return m_prefabObject.GetElectricityConsumption();
	}

	/// <summary>
	/// The ray meets the building's walls, one on each side of its footprint from the base up to
	/// the roof, or its roof; the nearest hit closer than closest wins.
	/// </summary>
	public override bool Raycast(Vector3 origin, Vector3 direction, ref float closest)
	{
		int[] area = (m_prefabObject.m_generatedInfo != null) ? m_prefabObject.m_generatedInfo.m_collisionArea : null;
		if (area == null || area.Length < 6)
		{
			return false;
		}
		bool result = false;
		int count = area.Length >> 1;
		float floor = FixedMath.FixedToFloat(m_position.y - m_baseHeight);
		Vector3 up = new Vector3(0f, FixedMath.FixedToFloat(m_baseHeight + m_prefabObject.m_generatedInfo.m_height), 0f);
		Vector3[] corners = new Vector3[count];
		for (int i = 0; i < count; i++)
		{
			corners[i] = ToWorld(area[i << 1], area[(i << 1) + 1]);
			corners[i].y = floor;
		}
		for (int i = 0; i < count; i++)
		{
			Vector3 corner = corners[i];
			float distance = COMath.LineRectIntersect3D(corners[(i + 1) % count] - corner, up, origin - corner, direction);
			if (distance >= 0f && distance < closest)
			{
				closest = distance;
				result = true;
			}
		}
		if (direction.y != 0f)
		{
			float distance = (floor + up.y - origin.y) / direction.y;
			Vector3 point = origin + direction * distance;
			// The roof point lies inside the footprint when a line from it crosses the sides an
			// odd number of times.
			bool inside = false;
			for (int i = 0, j = count - 1; i < count; j = i++)
			{
				if ((corners[i].z > point.z) != (corners[j].z > point.z) && point.x < corners[i].x + (corners[j].x - corners[i].x) * (point.z - corners[i].z) / (corners[j].z - corners[i].z))
				{
					inside = !inside;
				}
			}
			if (inside && distance >= 0f && distance < closest)
			{
				closest = distance;
				result = true;
			}
		}
		return result;
	}

	public override int GetLayer()
	{
		return m_prefabObject.gameObject.layer;
	}

	/// <summary>
	/// Picks the two colours from the prefab's palettes; a missing palette gives white.
	/// </summary>
	public void RandomizeColors(ref ulong seed)
	{
		if (m_prefabObject.m_colorPalette1 != null && m_prefabObject.m_colorPalette1.m_colors.Length != 0)
		{
			m_color1 = (uint)m_prefabObject.m_colorPalette1.m_colors[FixedMath.Random(ref seed, (uint)m_prefabObject.m_colorPalette1.m_colors.Length)];
		}
		else
		{
			m_color1 = uint.MaxValue;
		}
		if (m_prefabObject.m_colorPalette2 != null && m_prefabObject.m_colorPalette2.m_colors.Length != 0)
		{
			m_color2 = (uint)m_prefabObject.m_colorPalette2.m_colors[FixedMath.Random(ref seed, (uint)m_prefabObject.m_colorPalette2.m_colors.Length)];
		}
		else
		{
			m_color2 = uint.MaxValue;
		}
	}

	/// <summary>
	/// World position of a door: a random entry of the prefab's door list (local x, z pairs) turned
	/// by the building's angle, or the building's position when it has no doors.
	/// </summary>
	public override FixedVector3D GetDoorPosition(ref ulong seed)
	{
		int[] doors = m_prefabObject.m_doorPositions;
		if (doors == null || doors.Length < 2)
		{
			return m_position;
		}
		int index = FixedMath.Random(ref seed, (uint)(doors.Length >> 1)) << 1;
		return ToWorld(doors[index], doors[index + 1]);
	}

	private FixedVector3D ToWorld(int x, int z)
	{
		return new FixedVector3D(m_position.x + FixedMath.Cos(m_angle, x) + FixedMath.Sin(m_angle, z), m_position.y, m_position.z - FixedMath.Sin(m_angle, x) + FixedMath.Cos(m_angle, z));
	}

	public override void GenerateChildren()
	{
		GenerateChildren(m_prefabObject, m_color1, m_color2, null, 0, 0);
		base.GenerateChildren();
	}

	/// <summary>
	/// A free-standing building stands on the highest ground under its footprint, raised by its
	/// elevation; the base fills the gap down to the lowest ground.
	/// </summary>
	public override void UpdatePosition()
	{
		if (!m_lockedToParent)
		{
			if (m_gameState != null)
			{
				TerrainManager terrain = m_gameState.m_terrainManager;
				int minHeight = terrain.SampleFinalHeight(m_position);
				int maxHeight = minHeight;
				int[] area = m_prefabObject.m_generatedInfo != null ? m_prefabObject.m_generatedInfo.m_collisionArea : null;
				if (area != null)
				{
					for (int i = 0; i + 1 < area.Length; i += 2)
					{
						int height = terrain.SampleFinalHeight(ToWorld(area[i], area[i + 1]));
						minHeight = Mathf.Min(minHeight, height);
						maxHeight = Mathf.Max(maxHeight, height);
					}
				}
				m_position.y = maxHeight + m_elevation;
				// A water depot floats on the water's surface, 9 units below zero, over ground deeper
				// than that.
				DepotObject depot = m_prefabObject as DepotObject;
				if (depot != null && depot.m_type.m_waterVehicle)
					m_position.y = -9216 + m_elevation;
				m_baseHeight = m_position.y - minHeight;
			}
			else
			{
				m_position.y = 0;
				m_baseHeight = 0;
			}
		}
		base.UpdatePosition();
	}

	public override void UpdateBounds()
	{
		m_bounds = new FixedBounds3D(true);
		m_bounds.AddPoint(m_position.x, m_position.y - m_baseHeight, m_position.z);
		int height = 0;
		int[] area = null;
		if (m_prefabObject.m_generatedInfo != null)
		{
			height = m_prefabObject.m_generatedInfo.m_height;
			area = m_prefabObject.m_generatedInfo.m_collisionArea;
		}
		m_bounds.AddPoint(m_position.x, m_position.y + height, m_position.z);
		m_collisionArea2 = null;
		if (area == null || area.Length < 2)
		{
			return;
		}
		int clearance = m_prefabObject.m_clearance;
		if (clearance != 0)
		{
			m_collisionArea2 = new FixedVector2D[area.Length >> 1];
		}
		for (int i = 0; i + 1 < area.Length; i += 2)
		{
			FixedVector3D corner = ToWorld(area[i], area[i + 1]);
			m_bounds.AddPoint(corner.x, m_position.y - m_baseHeight, corner.z);
			if (clearance != 0)
			{
				// The clearance pushes each corner straight out from the building's centre.
				FixedVector2D outward = new FixedVector2D(area[i], area[i + 1]);
				FixedMath.Normalize2D(ref outward, clearance);
				FixedVector3D widened = ToWorld(area[i] + outward.x, area[i + 1] + outward.z);
				m_collisionArea2[i >> 1] = new FixedVector2D(widened.x, widened.z);
			}
		}
	}

	/// <summary>
	/// The building joins the city: it gets its rows of homes and work places, the prefab's
	/// counts scaled by the ruleset's multipliers (512 is 100%), all empty (an empty slot is a
	/// free home or job, as the info and selection panels show them), and adds them to the city
	/// totals.
	/// </summary>
	public void AddBuildingToCity()
	{
		m_residents = new CitizenData[m_prefabObject.m_homeCount * m_gameState.m_homeMultiplier >> 9];
		m_employees = new CitizenData[m_prefabObject.m_workPlaceCount * m_gameState.m_workplaceMultiplier >> 9];
		ChangeCityTotals(1);
	}

	/// <summary>
	/// Each home and work place counts for the social group it is for (CityManager); it is free
	/// while nobody holds it.
	/// </summary>
	private void ChangeCityTotals(int sign)
	{
		CityData cityData = m_gameState.m_cityManager.m_cityData;
		for (int i = 0; i < m_residents.Length; i++)
		{
			CityData.SocialGroupData group = cityData.m_groupData[(int)CityManager.GetHomeGroup(m_prefabObject, i)];
			group.m_homeCount += sign;
			cityData.m_totalHomeCount += sign;
			if (m_residents[i] == null || m_residents[i].m_home != this)
			{
				group.m_freeHomesCount += sign;
				cityData.m_totalFreeHomesCount += sign;
			}
		}
		for (int i = 0; i < m_employees.Length; i++)
		{
			CityData.SocialGroupData group = cityData.m_groupData[(int)CityManager.GetWorkPlaceGroup(m_prefabObject, i)];
			group.m_workPlaceCount += sign;
			cityData.m_totalWorkPlaceCount += sign;
			if (m_employees[i] == null || m_employees[i].m_workPlace != this)
			{
				group.m_freeWorkPlacesCount += sign;
				cityData.m_totalFreeWorkPlacesCount += sign;
			}
		}
		if (m_prefabObject.m_recreationValue > 0)
		{
			cityData.m_totalLeisureCount += sign;
		}
	}

	public override void OnAddToSimulation(uint id)
	{
		base.OnAddToSimulation(id);
		if (!SessionData.m_editorMode && m_gameState.m_cityManager != null)
		{
			AddBuildingToCity();
		}
	}

	/// <summary>
	/// The building leaves the city: its people lose their homes and work places here, and its
	/// share of the totals is taken back.
	/// </summary>
	public override void OnRemoveFromSimulation()
	{
		if (m_lod2BuildingIndex != -1)
		{
			m_gameState.m_lodManager.RemoveBuilding(this);
		}
		if (!SessionData.m_editorMode && m_gameState.m_cityManager != null && m_residents != null)
		{
			for (int i = 0; i < m_residents.Length; i++)
			{
				if (m_residents[i] != null && m_residents[i].m_home == this)
				{
					m_residents[i].SetHome(null, true);
				}
			}
			for (int i = 0; i < m_employees.Length; i++)
			{
				if (m_employees[i] != null && m_employees[i].m_workPlace == this)
				{
					m_employees[i].SetWorkPlace(null, true);
				}
			}
			ChangeCityTotals(-1);
			m_residents = null;
			m_employees = null;
		}
		base.OnRemoveFromSimulation();
	}

	/// <summary>
	/// Windows are lit from 21:00 to 05:00; a change redraws the building. A building of the city
	/// has its turn there (CityManager.BuildingTick).
	/// </summary>
	public override void SimulationTick(uint frame, ref ulong seed)
	{
		base.SimulationTick(frame, ref seed);
		if (!SessionData.m_editorMode && m_gameState.m_cityManager != null && m_residents != null)
		{
			m_gameState.m_cityManager.BuildingTick(this, ref seed);
		}
		int hour = m_gameState.m_simulationTime.Hour;
		int lights = (hour < 5 || hour >= 21) ? (1 << 24) : 0;
		if ((m_stateMask & (1 << 24)) != lights)
		{
			m_stateMask = (m_stateMask & ~(1 << 24)) | lights;
			m_gameState.AddUpdatedObject(this, false);
		}
	}

	/// <summary>
	/// The buildings view shows who lives and works here: the colours of their social groups
	/// (CitizenData.SocialGroupColors) mixed by head count, of the chosen group alone when one is
	/// chosen, and nothing where nobody of it is. The coverage view shows how many lines reach it.
	/// </summary>
	public override void DataViewStateUpdated(DataManager.DataviewState state, CitizenData.SocialGroup group, RoadType.Type group2, VehicleTypeObject group3, int time, CompanyData company)
	{
		Color32 color = new Color32(0, 0, 0, 0);
		if (state == DataManager.DataviewState.Buildings && m_residents != null)
		{
			Color sum = new Color(0f, 0f, 0f, 0f);
			int count = 0;
			for (int i = 0; i < m_residents.Length; i++)
			{
				if (m_residents[i] != null && m_residents[i].m_home == this)
				{
					AddToView(m_residents[i], group, ref sum, ref count);
				}
			}
			for (int i = 0; i < m_employees.Length; i++)
			{
				if (m_employees[i] != null && m_employees[i].m_workPlace == this)
				{
					AddToView(m_employees[i], group, ref sum, ref count);
				}
			}
			if (count != 0)
			{
				color = sum / count;
				color.a = 32;
			}
		}
		else if (state == DataManager.DataviewState.Coverage && m_residents != null)
		{
			// The lines of the chosen vehicle type and company (any where none is chosen) whose
			// stops reach here, unchained as they are counted: two or more give good coverage,
			// one some, none no coverage, in the legend's colours.
			int lines = 0;
			ObjectData next;
			for (ObjectData line = m_gameState.m_transportManager.LineCoverage(m_position, group3, company); line != null; line = next)
			{
				next = line.m_tempNext;
				line.m_tempNext = null;
				lines++;
			}
			color = lines == 0 ? Color.red : (lines == 1 ? Color.yellow : Color.green);
			color.a = 32;
		}
		if (color.r != m_dataviewColor.r || color.g != m_dataviewColor.g || color.b != m_dataviewColor.b || color.a != m_dataviewColor.a)
		{
			m_dataviewColor = color;
			if (m_gameState.m_minimapRenderer != null)
			{
				UpdateMinimap(m_gameState.m_minimapRenderer, false);
			}
			m_gameState.AddUpdatedObject(this, false);
		}
	}

	private static void AddToView(CitizenData citizen, CitizenData.SocialGroup group, ref Color sum, ref int count)
	{
		if (group == CitizenData.SocialGroup.AnySocialGroup || citizen.m_socialGroup == group)
		{
			sum += CitizenData.SocialGroupColors[(int)citizen.m_socialGroup];
			count++;
		}
	}

	/// <summary>
	/// A person coming in may light one of the three windows.
	/// </summary>
	public virtual void EnterBuilding(ref ulong seed)
	{
		int slot = FixedMath.RandomBits(ref seed, 2);
		if (slot < 3 && ((m_stateMask >> (slot << 3)) & 0xFF) == 0)
		{
			m_stateMask |= FixedMath.RandomBits(ref seed, 8) << (slot << 3);
			if (((m_stateMask >> 24) & 1) != 0)
			{
				m_gameState.AddUpdatedObject(this, false);
			}
		}
	}

	/// <summary>
	/// A person going out may put one of the lit windows out.
	/// </summary>
	public virtual void ExitBuilding(ref ulong seed)
	{
		int slot = FixedMath.RandomBits(ref seed, 2);
		if (slot < 3 && ((m_stateMask >> (slot << 3)) & 0xFF) != 0)
		{
			m_stateMask &= ~(0xFF << (slot << 3));
			if (((m_stateMask >> 24) & 1) != 0)
			{
				m_gameState.AddUpdatedObject(this, false);
			}
		}
	}

	/// <summary>
	/// Whether the building joins its division's combined far-away mesh; only prefabs with a LOD2
	/// material are in that mesh's atlas.
	/// </summary>
	protected virtual bool CanCombineLODs()
	{
		return m_prefabObject.m_lod2Material != null;
	}

	public override void UpdateMinimap(MinimapRenderer minimap, bool remove)
	{
		Color32 color = m_dataviewColor;
		if (color.a == 0)
		{
			color = new Color32(120, 110, 100, 220);
		}
		if (remove)
		{
			color = new Color32(0, 0, 0, 0);
		}
		int[] area = (m_prefabObject.m_generatedInfo != null) ? m_prefabObject.m_generatedInfo.m_collisionArea : null;
		int minX = -4096, minZ = -4096, maxX = 4096, maxZ = 4096;
		if (area != null && area.Length >= 2)
		{
			minX = maxX = area[0];
			minZ = maxZ = area[1];
			for (int i = 2; i + 1 < area.Length; i += 2)
			{
				minX = Mathf.Min(minX, area[i]);
				maxX = Mathf.Max(maxX, area[i]);
				minZ = Mathf.Min(minZ, area[i + 1]);
				maxZ = Mathf.Max(maxZ, area[i + 1]);
			}
		}
		FixedVector3D a = ToWorld(minX, minZ);
		FixedVector3D b = ToWorld(minX, maxZ);
		FixedVector3D c = ToWorld(maxX, maxZ);
		FixedVector3D d = ToWorld(maxX, minZ);
		minimap.UpdateQuad(0, color, new FixedVector2D(a.x, a.z), new FixedVector2D(b.x, b.z), new FixedVector2D(c.x, c.z), new FixedVector2D(d.x, d.z));
	}

	public override void SetOverlayColor(bool enabled, Color color, float parameter)
	{
		m_overlayColor = enabled ? color : new Color(0f, 0f, 0f, 0f);
		if (m_gameState != null && m_lod2BuildingIndex != -1)
		{
			m_gameState.m_lodManager.UpdateBuilding(this);
		}
		if (m_mapObject != null && ((BuildingObject)m_mapObject).m_mainMaterial != null)
		{
			((BuildingObject)m_mapObject).m_mainMaterial.SetColor("_EmissiveColor", m_overlayColor.a > 0.01f ? m_overlayColor : (Color)m_dataviewColor);
		}
	}

	public virtual void UpdateDivisionVisible()
	{
		if (m_lod2BuildingIndex == -1)
		{
			return;
		}
		if (m_visible && m_divisionVisible >= 0)
		{
			CreateMapObject(false, false, false);
		}
		else
		{
			DestroyInstance();
		}
	}

	protected override void SetVisibleRecursively(bool visible)
	{
		base.SetVisibleRecursively(visible);
		// A hidden building leaves the combined mesh; it comes back with its next map object.
		if (!(visible && m_visible) && m_gameState != null && m_lod2BuildingIndex != -1)
		{
			m_gameState.m_lodManager.RemoveBuilding(this);
		}
	}

	private void DestroyInstance()
	{
		if (m_gameState != null && m_mapObject != null)
		{
			BuildingObject building = (BuildingObject)m_mapObject;
			m_gameState.m_lodManager.RemoveBuilding(building);
			building.m_objectData = null;
			m_gameState.m_instancePool.DestroyInstance(m_prefabObject, building);
			m_mapObject = null;
		}
	}

	/// <summary>
	/// A building in the world that can be combined joins its division's far-away mesh and keeps
	/// an instance of its own only while the division shows detail.
	/// </summary>
	protected override void CreateMapObject(bool enableCollider, bool recursiveCall, bool updateChildren)
	{
		if (m_gameState != null && m_objectID != 0 && CanCombineLODs())
		{
			if (m_lod2BuildingIndex == -1)
			{
				int x = Mathf.Clamp(m_position.x + (1 << 22) >> 18, 0, 31);
				int z = Mathf.Clamp(m_position.z + (1 << 22) >> 18, 0, 31);
				m_divisionVisible = (m_gameState.m_lodManager.m_buildingGroupVisibility[z, x] & 1) != 0 ? 1 : -1;
				m_gameState.m_lodManager.AddBuilding(this);
			}
			else
			{
				m_gameState.m_lodManager.UpdateBuilding(this);
				m_gameState.m_lodManager.UpdateBase(this);
			}
			if (m_divisionVisible == -1)
			{
				DestroyInstance();
				base.CreateMapObject(enableCollider, recursiveCall, updateChildren);
				return;
			}
		}
		BuildingObject building;
		if (m_mapObject == null)
		{
			bool created;
			if (m_gameState == null)
			{
				created = true;
				m_mapObject = ((GameObject)UnityEngine.Object.Instantiate(m_prefabObject.gameObject)).GetComponent<MapObject>();
				if (m_parent != null && m_parent.m_mapObject != null)
				{
					m_mapObject.transform.parent = m_parent.m_mapObject.transform;
				}
			}
			else
			{
				m_mapObject = m_gameState.m_instancePool.CreateInstance<BuildingObject>(m_prefabObject, out created);
				if (created)
				{
					m_mapObject.transform.parent = m_gameState.m_poolPropObjects[m_gameState.m_nextPropPoolIndex];
					m_gameState.m_nextPropPoolIndex = (m_gameState.m_nextPropPoolIndex + 1) & 0x3f;
				}
			}
			m_mapObject.m_objectData = this;
			building = (BuildingObject)m_mapObject;
			if (created)
			{
				// Each instance gets its own materials, since colours are set per building.
				building.m_mainMaterial = (Material)UnityEngine.Object.Instantiate(m_prefabObject.renderer.sharedMaterial);
				if (m_prefabObject.m_lod1Material != null)
				{
					building.m_lod1Material = (Material)UnityEngine.Object.Instantiate(m_prefabObject.m_lod1Material);
				}
				if (m_prefabObject.m_lod2Material != null)
				{
					building.m_lod2Material = (Material)UnityEngine.Object.Instantiate(m_prefabObject.m_lod2Material);
				}
			}
			building.SetCurrentLod(1);
			if (m_gameState != null)
			{
				m_gameState.m_lodManager.AddBuilding(building);
			}
		}
		building = (BuildingObject)m_mapObject;
		building.transform.position = new Vector3(m_position.x * 0.0009765625f, m_position.y * 0.0009765625f, m_position.z * 0.0009765625f);
		building.transform.rotation = Quaternion.AngleAxis(360f * (m_angle & 0xffff) * 1.52587891E-05f, Vector3.up);
		if (m_gameState != null)
		{
			m_gameState.m_lodManager.UpdateBuilding(building);
		}
		if (building.m_mainMaterial != null)
		{
			building.m_mainMaterial.SetColor("_MaskedColorR0", FixedMath.ConvertColor(m_color1));
			building.m_mainMaterial.SetColor("_MaskedColorG0", FixedMath.ConvertColor(m_color2));
			building.m_mainMaterial.SetColor("_EmissiveColor", m_overlayColor.a > 0.01f ? m_overlayColor : (Color)m_dataviewColor);
		}
		base.CreateMapObject(enableCollider, recursiveCall, updateChildren);
	}

	protected override void DestroyMapObject(bool recursiveCall, bool updateChildren)
	{
		if (m_gameState != null && m_lod2BuildingIndex != -1)
		{
			m_gameState.m_lodManager.RemoveBuilding(this);
		}
		DestroyInstance();
		base.DestroyMapObject(recursiveCall, updateChildren);
	}
}
