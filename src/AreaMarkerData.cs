/*
 * Models a placeable area marker whose look, price, upkeep and size come from an AreaMarkerObject
 * prefab, saved and loaded by prefab ID. Its box is a square footprint of side 2 × radius centred
 * on the position, with its height taken from the prefab. Its base follows the terrain unless it
 * is locked to its parent, and TerrainUpdated re-samples the height and re-registers the moved box
 * with the object manager. A scene object exists only while the marker is visible in the editor
 * outside a scenario, and raycasts hit it only then. TestAreaOverlap checks other objects against
 * the box, skipping the marker's own children and grandchildren.
 */
using System.Runtime.Serialization;
using UnityEngine;

[System.Serializable]
public class AreaMarkerData : PlacementData
{
	/// <summary>
	/// Prefab supplying the generated size, price, maintenance and electricity. It is stored by its
	/// m_id, so it must be non-null when saving.
	/// </summary>
	public AreaMarkerObject m_prefabObject;

	/// <summary>
	/// Half the footprint width, in the fixed-point units of m_position; UpdateBounds refreshes it
	/// from the prefab.
	/// </summary>
	public int m_radius;

	public AreaMarkerData()
	{
	}

	protected AreaMarkerData(SerializationInfo info, StreamingContext context) : base(info, context)
	{
		// Resolves the prefab from the stored ID through DataStoreManager; Deserialize uses the
		// same lookup.
		m_prefabObject = (AreaMarkerObject)DataStoreManager.GetPlaceablePrefab(info.GetString("prefabID"));
	}

	public override void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		base.GetObjectData(info, context);
		info.AddValue("prefabID", m_prefabObject.m_id);
	}

	public override void Serialize(DataSerializer s)
	{
		base.Serialize(s);
		s.WriteSharedString(m_prefabObject.m_id);
	}

	public override void Deserialize(DataSerializer s)
	{
		base.Deserialize(s);
		m_prefabObject = (AreaMarkerObject)DataStoreManager.GetPlaceablePrefab(s.ReadSharedString());
	}

	public override void AfterDeserialize(DataSerializer s)
	{
		base.AfterDeserialize(s);
	}

	/// <summary>
	/// Unless locked to its parent, the base sits on the sampled terrain height plus the elevation,
	/// or at 0 when no game state is attached.
	/// </summary>
	public override void UpdatePosition()
	{
		if (!m_lockedToParent)
		{
			if (m_gameState != null)
			{
				m_position.y = m_gameState.m_terrainManager.SampleFinalHeight(m_position) + m_elevation;
			}
			else
			{
				m_position.y = 0;
			}
		}
		base.UpdatePosition();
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
	/// Falls back to the generic marker label when there is no prefab or no localized name for its
	/// ID.
	/// </summary>
	public override string GetName()
	{
		if (m_prefabObject == null)
		{
			return Locale.Get("GUI_ITEM_Marker");
		}
		string text = Locale.TryGet("OBJECT_NAME_" + m_prefabObject.m_id);
		if (text != null)
		{
			return text;
		}
		return Locale.Get("GUI_ITEM_Marker");
	}

	public override long GetValue()
	{
		return m_prefabObject.GetPrice();
	}

	public override void GenerateChildren()
	{
		GenerateChildren(m_prefabObject, uint.MaxValue, uint.MaxValue, null, 0, 0);
		base.GenerateChildren();
	}

	/// <summary>
	/// With position x = 1000 and radius 256, x spans 744 to 1256, and z works the same way. Y runs
	/// from the position up by the prefab height.
	/// </summary>
	public override void UpdateBounds()
	{
		GeneratedPropInfo generatedInfo = m_prefabObject.m_generatedInfo;
		m_radius = generatedInfo.m_radius;
		m_bounds.minX = m_position.x - m_radius;
		m_bounds.minY = m_position.y;
		m_bounds.minZ = m_position.z - m_radius;
		m_bounds.maxX = m_position.x + m_radius;
		m_bounds.maxY = m_position.y + generatedInfo.m_height;
		m_bounds.maxZ = m_position.z + m_radius;
	}

	public override void TerrainUpdated()
	{
		if (m_lockedToParent)
		{
			return;
		}
		// Only a changed height triggers work. A registered object (ID not 0) is taken out with
		// BeforeMoveObject and put back with AfterMoveObject around the bounds update, so the
		// whole move is bracketed.
		int height = m_gameState.m_terrainManager.SampleFinalHeight(m_position) + m_elevation;
		if (m_position.y != height)
		{
			if (m_objectID != 0)
			{
				m_gameState.m_objectManager.BeforeMoveObject(this);
			}
			m_position.y = height;
			UpdateBounds();
			if (m_objectID != 0)
			{
				m_gameState.m_objectManager.AfterMoveObject(this);
			}
			m_gameState.AddUpdatedObject(this);
		}
	}

	protected override void CreateMapObject(bool enableCollider, bool recursiveCall, bool updateChildren)
	{
		// When the marker is hidden, outside the editor or inside a scenario, any scene object is
		// released and only the base behaviour runs.
		if (!m_visible || !SessionData.m_editorMode || SessionData.m_scenario != null)
		{
			DestroyMapObject();
			base.CreateMapObject(enableCollider, recursiveCall, updateChildren);
			return;
		}
		if (m_mapObject == null)
		{
			bool newInstance;
			// Without a game state, the prefab is instantiated directly and parented to the
			// parent's scene object; otherwise the instance comes from the pool.
			if (m_gameState == null)
			{
				newInstance = true;
				m_mapObject = (Object.Instantiate(m_prefabObject.gameObject) as GameObject).GetComponent<MapObject>();
				if (m_parent != null && m_parent.m_mapObject != null)
				{
					m_mapObject.transform.parent = m_parent.m_mapObject.transform;
				}
			}
			else
			{
				m_mapObject = m_gameState.m_instancePool.CreateInstance<AreaMarkerObject>(m_prefabObject, out newInstance);
				if (!m_mapObject.renderer.enabled)
				{
					m_mapObject.SetVisible(m_gameState, true);
				}
				if (newInstance)
				{
					m_mapObject.transform.parent = m_gameState.m_poolPropObjects[m_gameState.m_nextPropPoolIndex];
					// New pooled instances are spread round-robin over 64 parent transforms, so
					// index 63 wraps to 0.
					m_gameState.m_nextPropPoolIndex = (m_gameState.m_nextPropPoolIndex + 1) & 0x3F;
				}
			}
			m_mapObject.m_objectData = this;
			if (newInstance)
			{
				// Each new instance gets its own copy of each renderer's material; with several
				// renderers, m_mainMaterial ends up holding the last copy.
				MeshRenderer[] componentsInChildren = m_mapObject.gameObject.GetComponentsInChildren<MeshRenderer>();
				foreach (MeshRenderer meshRenderer in componentsInChildren)
				{
					AreaMarkerObject areaMarkerObject = (AreaMarkerObject)m_mapObject;
					areaMarkerObject.m_mainMaterial = Object.Instantiate(meshRenderer.sharedMaterial) as Material;
					meshRenderer.material = areaMarkerObject.m_mainMaterial;
				}
			}
		}
		// Converts fixed point to world units: a coordinate of 2048 becomes 2.0.
		m_mapObject.transform.position = new Vector3((float)m_position.x * 0.0009765625f, (float)m_position.y * 0.0009765625f, (float)m_position.z * 0.0009765625f);
		// The low 16 bits of the angle map to a full turn, so 16384 gives 90 degrees.
		m_mapObject.transform.rotation = Quaternion.AngleAxis((m_angle & 0xFFFF) * 360f * 1.52587891E-05f, Vector3.up);
		base.CreateMapObject(enableCollider, recursiveCall, updateChildren);
	}

	protected override void DestroyMapObject(bool recursiveCall, bool updateChildren)
	{
		// Only pooled instances are returned to the pool here, after the back-reference is
		// cleared; a directly instantiated object is not returned here.
		if (m_gameState != null && m_mapObject != null)
		{
			m_mapObject.m_objectData = null;
			m_gameState.m_instancePool.DestroyInstance(m_prefabObject, m_mapObject);
			m_mapObject = null;
		}
		base.DestroyMapObject(recursiveCall, updateChildren);
	}

	/// <summary>
	/// Runs the base CreateMapObject while skipping this class's override.
	/// </summary>
	protected void BaseCreateMapObject(bool enableCollider, bool recursiveCall, bool updateChildren)
	{
		base.CreateMapObject(enableCollider, recursiveCall, updateChildren);
	}

	/// <summary>
	/// Reports whether o overlaps the marker's box, ignoring the marker's children and
	/// grandchildren. A bounds check comes first; then the footprint corners and the box's vertical
	/// range are passed to o.OverlapQuad together with checkAll.
	/// </summary>
	public bool TestAreaOverlap(ObjectData o, ref FixedBounds3D area, bool checkAll)
	{
		if (o.m_parent == this)
		{
			return false;
		}
		if (o.m_parent != null && o.m_parent.m_parent == this)
		{
			return false;
		}
		bool result = false;
		if (m_bounds.Overlap(o.m_bounds))
		{
			FixedVector2D northWest = new FixedVector2D(m_bounds.minX, m_bounds.maxZ);
			FixedVector2D northEast = new FixedVector2D(m_bounds.maxX, m_bounds.maxZ);
			FixedVector2D southEast = new FixedVector2D(m_bounds.maxX, m_bounds.minZ);
			FixedVector2D southWest = new FixedVector2D(m_bounds.minX, m_bounds.minZ);
			if (o.OverlapQuad(northWest, northEast, southEast, southWest, m_bounds.minY, m_bounds.maxY, ref area, 0, -1, checkAll))
			{
				if (!checkAll)
				{
					return true;
				}
				result = true;
			}
		}
		return result;
	}

	public override bool Raycast(Vector3 origin, Vector3 direction, ref float closest)
	{
		// Markers can only be hit in the editor outside a scenario.
		if (!SessionData.m_editorMode || SessionData.m_scenario != null)
		{
			return false;
		}
		Vector3 localOrigin = origin - (Vector3)m_position;
		float halfSize = FixedMath.FixedToFloat(m_radius);
		float size = FixedMath.FixedToFloat(m_radius << 1);
		float height = FixedMath.FixedToFloat(m_bounds.maxY - m_bounds.minY);
		bool result = false;
		// Tests the ray against five rectangles built from the footprint width and box height and
		// offset from the marker's corners. closest is lowered to the nearest non-negative hit,
		// and true is returned if any hit was nearer than it.
		float distance = COMath.LineRectIntersect3D(new Vector3(size, 0f, 0f), new Vector3(0f, height, 0f), localOrigin + new Vector3(halfSize, 0f, halfSize), direction);
		if (distance >= 0f && distance < closest)
		{
			closest = distance;
			result = true;
		}
		distance = COMath.LineRectIntersect3D(new Vector3(size, 0f, 0f), new Vector3(0f, height, 0f), localOrigin + new Vector3(halfSize, 0f, -halfSize), direction);
		if (distance >= 0f && distance < closest)
		{
			closest = distance;
			result = true;
		}
		distance = COMath.LineRectIntersect3D(new Vector3(0f, 0f, size), new Vector3(0f, height, 0f), localOrigin + new Vector3(halfSize, 0f, halfSize), direction);
		if (distance >= 0f && distance < closest)
		{
			closest = distance;
			result = true;
		}
		distance = COMath.LineRectIntersect3D(new Vector3(0f, 0f, size), new Vector3(0f, height, 0f), localOrigin + new Vector3(-halfSize, 0f, halfSize), direction);
		if (distance >= 0f && distance < closest)
		{
			closest = distance;
			result = true;
		}
		distance = COMath.LineRectIntersect3D(new Vector3(size, 0f, 0f), new Vector3(0f, 0f, size), localOrigin + new Vector3(halfSize, 0f, halfSize), direction);
		if (distance >= 0f && distance < closest)
		{
			closest = distance;
			result = true;
		}
		return result;
	}

	public override void SetOverlayColor(bool enabled, Color color, float parameter)
	{
		// Enabling clones the prefab material once if the renderer still shares it, then sets the
		// emissive colour. Disabling zeroes the emissive colour only on a renderer that already
		// has its own material.
		if ((bool)m_mapObject)
		{
			MeshRenderer meshRenderer = (MeshRenderer)m_mapObject.gameObject.renderer;
			if (enabled)
			{
				if (meshRenderer.sharedMaterial == m_prefabObject.renderer.sharedMaterial)
				{
					meshRenderer.material = Object.Instantiate(m_prefabObject.renderer.sharedMaterial) as Material;
				}
				meshRenderer.material.SetColor("_EmissiveColor", color);
			}
			else if (meshRenderer.sharedMaterial != m_prefabObject.renderer.sharedMaterial)
			{
				meshRenderer.material.SetColor("_EmissiveColor", new Color(0f, 0f, 0f, 0f));
			}
		}
	}
}
