using System;
using System.Runtime.Serialization;
using UnityEngine;

/// <summary>
/// The meeting point of road ends. m_roads lists the roads that start or end here, sorted by
/// angle by the road tool; each entry counts the lanes that leave the junction into that road and
/// the lanes that enter the junction from it. The geometry lives in m_generatedMeshes, built by
/// JunctionObject.
/// </summary>
[Serializable]
public class JunctionData : RoadBaseData
{
	[NonSerialized]
	public RoadTypeDataStore.RoadTypeInfo m_typeInfo;
	public FixedVector3D m_position;
	public JunctionRoad[] m_roads;
	public byte m_trafficLights; // 2 when the junction has traffic lights
	public bool m_bridge;
	public bool m_tunnel;
	[NonSerialized]
	public JunctionData m_originalJunction; // the junction this one replaces
	[NonSerialized]
	public JunctionObject.MeshData m_generatedMeshes;

	public JunctionData()
	{
	}

	protected JunctionData(SerializationInfo info, StreamingContext context)
		: base(info, context)
	{
		m_typeInfo = DataStoreManager.GetRoadTypeInfo(info.GetString("typeInfo"));
		m_position = (FixedVector3D)info.GetValue("position", typeof(FixedVector3D));
		m_roads = (JunctionRoad[])info.GetValue("roads", typeof(JunctionRoad[]));
		m_trafficLights = info.GetByte("trafficLights");
		m_bridge = info.GetBoolean("bridge");
		m_tunnel = info.GetBoolean("tunnel");
		if (context.State == StreamingContextStates.Remoting)
		{
			try
			{
				m_originalJunction = (JunctionData)info.GetValue("originalJunction", typeof(JunctionData));
			}
			catch (SerializationException)
			{
				uint id = info.GetUInt32("originalJunctionID");
				m_originalJunction = (JunctionData)m_gameState.m_objectManager.GetObject(id);
				if (id != 0 && m_originalJunction == null)
				{
					m_objectID = uint.MaxValue;
					AllaNia.Log(LogLevel.Network, "Conflicting action: originalJunctionID not found!");
				}
			}
		}
		else
		{
			m_originalJunction = (JunctionData)info.GetValue("originalJunction", typeof(JunctionData));
		}
	}

	public override void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		base.GetObjectData(info, context);
		info.AddValue("typeInfo", m_typeInfo.m_name);
		info.AddValue("position", m_position);
		info.AddValue("roads", m_roads);
		info.AddValue("trafficLights", m_trafficLights);
		info.AddValue("bridge", m_bridge);
		info.AddValue("tunnel", m_tunnel);
		if (context.State == StreamingContextStates.Remoting && m_originalJunction != null && m_originalJunction.m_objectID != 0)
		{
			info.AddValue("originalJunctionID", m_originalJunction.m_objectID);
		}
		else
		{
			info.AddValue("originalJunction", m_originalJunction);
		}
	}

	/// <summary>
	/// The roads are written inline as a 16-bit count and their entries. A partial stream carries
	/// the original junction as an ID, and the object itself only while it has none.
	/// </summary>
	public override void Serialize(DataSerializer s)
	{
		base.Serialize(s);
		s.WriteSharedString(m_typeInfo.m_name);
		m_position.Serialize24(s);
		int count = (m_roads != null) ? m_roads.Length : 0;
		s.WriteInt16(count);
		for (int i = 0; i < count; i++)
		{
			m_roads[i].Serialize(s);
		}
		s.WriteUInt8(m_trafficLights);
		s.WriteBool(m_bridge);
		s.WriteBool(m_tunnel);
		if (s.partial)
		{
			s.WriteUInt24(m_originalJunction != null ? m_originalJunction.m_objectID : 0);
			s.WriteObject((m_originalJunction != null && m_originalJunction.m_objectID == 0) ? m_originalJunction : null);
		}
		else
		{
			s.WriteObject(m_originalJunction);
		}
	}

	public override void Deserialize(DataSerializer s)
	{
		base.Deserialize(s);
		m_typeInfo = DataStoreManager.GetRoadTypeInfo(s.ReadSharedString());
		m_position.Deserialize24(s);
		int count = s.ReadInt16();
		m_roads = new JunctionRoad[count];
		for (int i = 0; i < count; i++)
		{
			m_roads[i].Deserialize(s);
		}
		m_trafficLights = (byte)s.ReadUInt8();
		m_bridge = s.ReadBool();
		m_tunnel = s.ReadBool();
		if (s.partial)
		{
			uint id = s.ReadUInt24();
			m_originalJunction = (JunctionData)s.ReadObject();
			if (id != 0)
			{
				m_originalJunction = m_gameState.m_objectManager.GetObject(id) as JunctionData;
				if (m_originalJunction == null)
				{
					m_objectID = uint.MaxValue;
					AllaNia.Log(LogLevel.Network, "Conflicting action: originalJunctionID not found!");
				}
			}
		}
		else
		{
			m_originalJunction = (JunctionData)s.ReadObject();
		}
	}

	public override void AfterDeserialize(DataSerializer s)
	{
		base.AfterDeserialize(s);
		// A saved link to a junction that never entered the world is not part of it.
		if (!s.partial && m_originalJunction != null && m_originalJunction.m_objectID == 0)
		{
			m_originalJunction = null;
		}
	}

	/// <summary>
	/// True when the road begins at this junction, or at the junction this one replaces.
	/// </summary>
	private bool StartsHere(RoadData road)
	{
		return road.m_startJunction == this || (m_originalJunction != null && road.m_startJunction == m_originalJunction);
	}

	/// <summary>
	/// The junction takes the type of its widest road, so its prefabs fit the biggest road end.
	/// </summary>
	public void UpdateType()
	{
		RoadTypeDataStore.RoadTypeInfo typeInfo = null;
		int width = -1;
		if (m_roads != null)
		{
			for (int i = 0; i < m_roads.Length; i++)
			{
				RoadData road = m_roads[i].m_road;
				if (road != null && road.m_typeInfo != null && road.m_type != null && road.m_type.GetWidth() > width)
				{
					width = road.m_type.GetWidth();
					typeInfo = road.m_typeInfo;
				}
			}
		}
		if (typeInfo != null && typeInfo != m_typeInfo)
		{
			// The instance came from the old type's prefab and goes back to that pool.
			DestroyMapObject();
			m_typeInfo = typeInfo;
		}
	}

	/// <summary>
	/// Counts each road's lanes at this end: forward (A) lanes run from a road's start to its
	/// end, backward (B) lanes the other way.
	/// </summary>
	public void updateLaneData()
	{
		if (m_roads == null)
		{
			return;
		}
		for (int i = 0; i < m_roads.Length; i++)
		{
			RoadData road = m_roads[i].m_road;
			if (road == null || road.m_type == null)
			{
				continue;
			}
			if (StartsHere(road))
			{
				m_roads[i].m_exitLanes = (byte)road.m_type.m_laneCountA;
				m_roads[i].m_enterLanes = (byte)road.m_type.m_laneCountB;
			}
			else
			{
				m_roads[i].m_exitLanes = (byte)road.m_type.m_laneCountB;
				m_roads[i].m_enterLanes = (byte)road.m_type.m_laneCountA;
			}
		}
	}

	public bool HasBridge()
	{
		return m_bridge;
	}

	public bool HasTunnel()
	{
		return m_tunnel;
	}

	/// <summary>
	/// The box reaches from the centre to where each road's geometry begins, widened by half that
	/// road's width.
	/// </summary>
	public override void UpdateBounds()
	{
		m_bounds = new FixedBounds3D(true);
		m_bounds.AddPoint(m_position.x, m_position.y, m_position.z);
		if (m_roads == null)
		{
			return;
		}
		for (int i = 0; i < m_roads.Length; i++)
		{
			RoadData road = m_roads[i].m_road;
			if (road == null || road.m_segments == null || road.m_segments.Length == 0)
			{
				continue;
			}
			FixedVector3D end = StartsHere(road) ? road.m_segments[0].m_v1 : road.m_segments[road.m_segments.Length - 1].m_v4;
			int radius = road.m_type.GetWidth() >> 1;
			m_bounds.AddPoint(end.x - radius, end.y, end.z - radius);
			m_bounds.AddPoint(end.x + radius, end.y, end.z + radius);
		}
	}

	/// <summary>
	/// The ray meets the junction where it crosses the junction's level within its reach: as far
	/// from the centre as a road begins, and at least half that road's width.
	/// </summary>
	public override bool Raycast(Vector3 origin, Vector3 direction, ref float closest)
	{
		if (m_roads == null || direction.y == 0f)
		{
			return false;
		}
		Vector3 centre = m_position;
		float distance = (centre.y - origin.y) / direction.y;
		if (distance < 0f || distance >= closest)
		{
			return false;
		}
		float reach = 0f;
		for (int i = 0; i < m_roads.Length; i++)
		{
			RoadData road = m_roads[i].m_road;
			if (road == null || road.m_segments == null || road.m_segments.Length == 0)
			{
				continue;
			}
			Vector3 end = StartsHere(road) ? road.m_segments[0].m_v1 : road.m_segments[road.m_segments.Length - 1].m_v4;
			reach = Mathf.Max(reach, Mathf.Max(new Vector2(end.x - centre.x, end.z - centre.z).magnitude, FixedMath.FixedToFloat(road.m_type.GetWidth() >> 1)));
		}
		Vector3 hit = origin + direction * distance;
		if (new Vector2(hit.x - centre.x, hit.z - centre.z).magnitude > reach)
		{
			return false;
		}
		closest = distance;
		return true;
	}

	public override int GetLayer()
	{
		if (m_typeInfo != null)
		{
			return m_typeInfo.m_junctionPrefab.gameObject.layer;
		}
		return 0;
	}

	/// <summary>
	/// Junctions are paid for with their roads.
	/// </summary>
	public override long GetValue()
	{
		return 0;
	}

	public override void FinalizeMesh()
	{
		JunctionObject.FinalizeMesh(this);
		if (m_mapObject != null)
		{
			((JunctionObject)m_mapObject).SetCurrentLod(1);
		}
	}

	public override void UnFinalizeMesh()
	{
		JunctionObject.UnFinalizeMesh(this);
	}

	public override void GenerateMesh()
	{
		JunctionObject.GenerateMesh(this);
		if (m_mapObject != null)
		{
			((JunctionObject)m_mapObject).SetCurrentLod(1);
		}
	}

	public override void UpdateDivisionVisible()
	{
		if (m_lod2RoadIndex == -1)
		{
			return;
		}
		if (m_divisionVisible >= 0)
		{
			CreateMapObject(false, false, false);
		}
		else
		{
			DestroyInstance();
		}
	}

	private void DestroyInstance()
	{
		if (m_gameState != null && m_mapObject != null)
		{
			JunctionObject junction = (JunctionObject)m_mapObject;
			if (junction.m_currentLod != 0)
			{
				m_gameState.m_lodManager.RemoveRoad(junction);
				junction.m_currentLod = 0;
			}
			junction.DestroyInstance(m_gameState, m_typeInfo);
			m_mapObject = null;
		}
	}

	/// <summary>
	/// Like a road: a junction in the world joins its division's combined LOD mesh, and keeps an
	/// instance of its own only while its division shows detail.
	/// </summary>
	protected override void CreateMapObject(bool enableCollider, bool recursiveCall, bool updateChildren)
	{
		if (m_gameState != null && m_objectID != 0)
		{
			if (m_lod2RoadIndex == -1)
			{
				int mx = Mathf.Clamp((m_bounds.minX + m_bounds.maxX >> 1) + (1 << 22) >> 18, 0, 31);
				int mz = Mathf.Clamp((m_bounds.minZ + m_bounds.maxZ >> 1) + (1 << 22) >> 18, 0, 31);
				m_divisionVisible = (m_gameState.m_lodManager.m_buildingGroupVisibility[mz, mx] & 1) != 0 ? 1 : -1;
				m_gameState.m_lodManager.AddRoad(this);
			}
			else
			{
				m_gameState.m_lodManager.UpdateRoad(this);
			}
			if (m_divisionVisible == -1)
			{
				DestroyInstance();
				base.CreateMapObject(enableCollider, recursiveCall, updateChildren);
				return;
			}
		}
		if (m_typeInfo != null)
		{
			JunctionObject junction;
			if (m_mapObject == null)
			{
				bool created;
				if (m_gameState == null)
				{
					created = true;
					m_mapObject = ((GameObject)UnityEngine.Object.Instantiate(m_typeInfo.m_junctionPrefab.gameObject)).GetComponent<MapObject>();
					if (m_parent != null && m_parent.m_mapObject != null)
					{
						m_mapObject.transform.parent = m_parent.m_mapObject.transform;
					}
				}
				else
				{
					m_mapObject = m_gameState.m_instancePool.CreateInstance<JunctionObject>(m_typeInfo.m_junctionPrefab, out created);
					if (!m_mapObject.renderer.enabled)
					{
						m_mapObject.SetVisible(m_gameState, true);
					}
					if (created)
					{
						m_mapObject.transform.parent = m_gameState.m_poolRoadObjects[m_gameState.m_nextRoadPoolIndex];
						m_gameState.m_nextRoadPoolIndex = (m_gameState.m_nextRoadPoolIndex + 1) & 31;
					}
				}
				m_mapObject.m_objectData = this;
				junction = (JunctionObject)m_mapObject;
				if (created)
				{
					// Colours are set per junction, so each instance gets its own materials.
					junction.m_mainMaterial = (Material)UnityEngine.Object.Instantiate(m_typeInfo.m_junctionPrefab.renderer.sharedMaterial);
					junction.m_lodMaterial = (Material)UnityEngine.Object.Instantiate(m_typeInfo.m_junctionPrefab.m_lodMaterial);
					junction.renderer.material = junction.m_mainMaterial;
				}
				if (m_gameState != null)
				{
					m_gameState.m_lodManager.AddRoad(junction);
				}
			}
			junction = (JunctionObject)m_mapObject;
			junction.transform.position = m_position;
			junction.SetCurrentLod(1);
			if (m_gameState != null)
			{
				m_gameState.m_lodManager.UpdateRoad(junction);
			}
			if (junction.m_mainMaterial != null)
			{
				junction.m_mainMaterial.SetColor("_EmissiveColor", m_overlayColor.a > 0.01f ? m_overlayColor : (Color)m_dataviewColor);
				junction.m_lodMaterial.SetColor("_EmissiveColor", m_overlayColor.a > 0.01f ? m_overlayColor : (Color)m_dataviewColor);
			}
		}
		base.CreateMapObject(enableCollider, recursiveCall, updateChildren);
	}

	protected override void DestroyMapObject(bool recursiveCall, bool updateChildren)
	{
		if (m_gameState != null && m_lod2RoadIndex != -1)
		{
			m_gameState.m_lodManager.RemoveRoad(this);
		}
		DestroyInstance();
		if (m_generatedMeshes != null)
		{
			m_generatedMeshes.DestroyData();
			m_generatedMeshes = null;
		}
		base.DestroyMapObject(recursiveCall, updateChildren);
	}

	public override void SetOverlayColor(bool enabled, Color color, float parameter)
	{
		m_overlayColor = enabled ? color : new Color(0f, 0f, 0f, 0f);
		if (m_gameState != null && m_lod2RoadIndex != -1)
		{
			m_gameState.m_lodManager.UpdateRoad(this);
		}
		if (m_mapObject != null)
		{
			JunctionObject junction = (JunctionObject)m_mapObject;
			if (junction.m_mainMaterial != null)
			{
				junction.m_mainMaterial.SetColor("_EmissiveColor", m_overlayColor.a > 0.01f ? m_overlayColor : (Color)m_dataviewColor);
				junction.m_lodMaterial.SetColor("_EmissiveColor", m_overlayColor.a > 0.01f ? m_overlayColor : (Color)m_dataviewColor);
			}
			if (junction.m_hudObject != null)
			{
				junction.m_hudObject.renderer.sharedMaterial.SetColor("_EmissiveColor", m_overlayColor);
			}
		}
	}
}
