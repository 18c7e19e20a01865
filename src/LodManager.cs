/*
 * Groups buildings and roads into a 32 by 32 grid of merged low-detail cell objects, and
 * separately switches each tracked building and road between detail levels by camera distance.
 * Add, update and remove calls only edit per-cell arrays and raise dirty flags. Update then
 * rebuilds meshes, bases and colors once for each flagged cell. Awake packs three shared atlases
 * from the LOD2 materials of eligible prefabs and stores each prefab's atlas rectangle. CheckLods
 * takes the camera position, picks detail levels from the stored positions and can toggle shadow
 * casting per cell.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class LodManager : MonoBehaviour {
	public BuildingLOD  m_buildingLodPrefab;
	public RoadLOD      m_roadLodPrefab;
	public GameObject   m_baseLodPrefab;
	/// <summary>
	/// When true, CheckLods also turns shadow casting on each cell's renderer on or off by
	/// distance.
	/// </summary>
	public bool         m_setShadowCast;
	
	[NonSerialized]
	public static Texture2D m_lod2Diffuse = null;
	[NonSerialized]
	public static Texture2D m_lod2Colormask;
	[NonSerialized]
	public static Texture2D m_lod2Specular;

	[NonSerialized]
	Dictionary<BuildingObject, Vector3>     m_buildings;
	[NonSerialized]
	Dictionary<RoadBaseObject, Vector3>     m_roads;
	[NonSerialized]
	public BuildingLOD[,]                   m_buildingLODs;
	[NonSerialized]
	public RoadLOD[,]                       m_roadLODs;
	[NonSerialized]
	public int[,]                           m_buildingGroupVisibility;
	[NonSerialized]
	bool                                    m_buildingLODmodified;
	[NonSerialized]
	bool                                    m_roadLODmodified;
	[NonSerialized]
	GameState                               m_gameState;

	void Awake() {
		m_gameState = GetComponent<GameState>();

		m_buildings = new Dictionary<BuildingObject, Vector3>();
		m_roads = new Dictionary<RoadBaseObject, Vector3>();

		m_buildingLODs = new BuildingLOD[32,32];
		m_roadLODs = new RoadLOD[32,32];
		m_buildingGroupVisibility = new int[32,32];

		// Runs on every Awake, so the atlases are packed again each time a manager is created.
		CreateLodAtlas();
	}

	void OnDestroy() {
		m_buildings = null;
		m_buildingLODs = null;
		m_roadLODs = null;
    }

    /// <summary>
    /// Replaces all containers with empty ones, so the next add in any cell instantiates a new cell
    /// object.
    /// </summary>
    public void ClearAll() {
        m_buildings = new Dictionary<BuildingObject, Vector3>();
        m_roads = new Dictionary<RoadBaseObject, Vector3>();

        m_buildingLODs = new BuildingLOD[32, 32];
        m_roadLODs = new RoadLOD[32, 32];
        m_buildingGroupVisibility = new int[32, 32];
    }
	
	#region LOD2 textures

	void CreateLodAtlas() {
		if (m_lod2Diffuse == null) {
			// 64x64 is only the starting size; PackTextures below resizes the texture to fit the
			// atlas, up to 2048.
			m_lod2Diffuse = new Texture2D(64, 64, TextureFormat.DXT1, true, true);
			m_lod2Diffuse.filterMode = FilterMode.Trilinear;
			m_lod2Diffuse.anisoLevel = 4;
		}
		if (m_lod2Colormask == null) {
			m_lod2Colormask = new Texture2D(64, 64, TextureFormat.DXT1, true, true);
			m_lod2Colormask.filterMode = FilterMode.Trilinear;
			m_lod2Colormask.anisoLevel = 4;
		}
		if (m_lod2Specular == null) {
			m_lod2Specular = new Texture2D(64, 64, TextureFormat.DXT1, true, true);
			m_lod2Specular.filterMode = FilterMode.Trilinear;
			m_lod2Specular.anisoLevel = 4;
		}

		// Three passes use the same filter: the first counts, the second fills the arrays, the
		// third hands out rectangles. The filter must stay identical in all three, or an index
		// into rects1 would belong to a different prefab.
		int count = 0;
		PlaceableDataStore[] dataStores = DataStoreManager.placeableDataStores;
		for (int s = 0; s < dataStores.Length; s++) {
			PlaceableDataStore dataStore = dataStores[s];
			int itemCount = dataStore.GetItemCount();
			for (int i = 0; i < itemCount; i++) {
				PlaceableDataStore.PlaceableInfo placeableInfo = dataStore.GetItem(i);
				BuildingObject prefab = placeableInfo.m_gameObject as BuildingObject;
				if (prefab == null || prefab.m_lod2Material == null)
					continue;
				if (prefab is DepotObject || prefab is LandmarkObject)
					continue;

				count++;
			}
		}

		Texture2D[] textures = new Texture2D[count];
		Texture2D[] colorMasks = new Texture2D[count];
		Texture2D[] specularMaps = new Texture2D[count];

		count = 0;
		for (int s = 0; s < dataStores.Length; s++) {
			PlaceableDataStore dataStore = dataStores[s];
			int itemCount = dataStore.GetItemCount();
			for (int i = 0; i < itemCount; i++) {
				PlaceableDataStore.PlaceableInfo placeableInfo = dataStore.GetItem(i);
				BuildingObject prefab = placeableInfo.m_gameObject as BuildingObject;
				if (prefab == null || prefab.m_lod2Material == null)
					continue;
				if (prefab is DepotObject || prefab is LandmarkObject)
					continue;

				Texture2D texture = (Texture2D)prefab.m_lod2Material.GetTexture("_MainTex");
				Texture2D colorMask = (Texture2D)prefab.m_lod2Material.GetTexture("_ColorMask");
				Texture2D specularMap = (Texture2D)prefab.m_lod2Material.GetTexture("_SpecularMap");

				// A prefab whose three maps differ in size keeps a null slot, but count still
				// advances so later prefabs stay aligned with their rectangles.
				if (texture.width != colorMask.width || texture.height != colorMask.height ||
					texture.width != specularMap.width || texture.height != specularMap.height) {

					AllaNia.Error(LogLevel.Core, "LOD2 textures have different sizes: " + prefab.m_id);
				} else {
					textures[count] = texture;
					colorMasks[count] = colorMask;
					specularMaps[count] = specularMap;
				}
				count++;
			}
		}
		
		// Padding 0, maximum size 2048, and the source textures become non-readable afterwards.
		// Only the diffuse rectangles are stored on prefabs.
		Rect[] rects1 = m_lod2Diffuse.PackTextures(textures, 0, 2048, true);
		m_lod2Colormask.PackTextures(colorMasks, 0, 2048, true);
		m_lod2Specular.PackTextures(specularMaps, 0, 2048, true);

		count = 0;
		for (int s = 0; s < dataStores.Length; s++) {
			PlaceableDataStore dataStore = dataStores[s];
			int itemCount = dataStore.GetItemCount();
			for (int i = 0; i < itemCount; i++) {
				PlaceableDataStore.PlaceableInfo placeableInfo = dataStore.GetItem(i);
				BuildingObject prefab = placeableInfo.m_gameObject as BuildingObject;
				if (prefab == null || prefab.m_lod2Material == null)
					continue;
				if (prefab is DepotObject || prefab is LandmarkObject)
					continue;

				prefab.m_lod2AtlasRect = rects1[count];
				count++;
			}
		}
	}

	#endregion

	#region Buildings
	
	public void AddBuilding(BuildingData building) {
		// Fixed-point position to cell: adding 1<<22 moves the range to start at zero, and each
		// cell spans 1<<18 units. For example x = 0 gives 4194304 >> 18 = 16, and x = -4194304
		// gives 0; anything outside the range is clamped to the edge cells.
		int x = Mathf.Clamp((building.m_position.x + (1 << 22)) >> 18, 0, 31);
		int z = Mathf.Clamp((building.m_position.z + (1 << 22)) >> 18, 0, 31);

		BuildingLOD lod = m_buildingLODs[z,x];
		if (lod == null) {
			// First building in this cell: the new cell object goes under the container for row z
			// and is placed at x*256+128, z*256+128.
			lod = ((GameObject)(UnityEngine.Object.Instantiate(m_buildingLodPrefab.gameObject))).GetComponent<BuildingLOD>();
			lod.transform.parent = m_gameState.m_lodBuildingObjects[z];
			lod.transform.localPosition = new Vector3(x * 256.0f + 128.0f, 0, z * 256.0f + 128.0f);
			lod.gameObject.active = (m_buildingGroupVisibility[z,x] & 1) == 0;
			m_buildingLODs[z,x] = lod;
		}

		// Grows the array by one and appends. The stored index lets the cell address this building
		// later, and RemoveBuilding renumbers the rest.
		int numBuildings = lod.m_buildings != null ? lod.m_buildings.Length : 0;
		BuildingData[] newBuildings = new BuildingData[numBuildings + 1];
		for (int i = 0; i < numBuildings; i++) {
			newBuildings[i] = lod.m_buildings[i];
		}
		newBuildings[numBuildings] = building;
		building.m_lod2BuildingIndex = numBuildings;
		lod.m_buildings = newBuildings;
		lod.m_meshModified = true;
		lod.m_colorsModified = true;
		m_buildingLODmodified = true;

		// Bases are drawn only above a height of 51; recording the height here lets UpdateBase
		// detect later changes.
		if (building.m_prefabObject.m_basePrefab != null && building.m_baseHeight > 51) {
			building.m_lastBaseHeight = building.m_baseHeight;
			lod.m_baseModified = true;
		}
	}

	/// <summary>
	/// Only colors are flagged, not the mesh. The cell comes from the current position, and nothing
	/// happens if that cell has no object.
	/// </summary>
	public void UpdateBuilding(BuildingData building) {
		int x = Mathf.Clamp((building.m_position.x + (1 << 22)) >> 18, 0, 31);
		int z = Mathf.Clamp((building.m_position.z + (1 << 22)) >> 18, 0, 31);

		BuildingLOD lod = m_buildingLODs[z,x];
		if (lod == null)
			return;

		lod.UpdateBuilding(building);
		lod.m_colorsModified = true;
		m_buildingLODmodified = true;
	}
	
	public void UpdateBase(BuildingData building) {
		int height = building.m_baseHeight;
		// Heights up to 51 count as no base. A change from 40 to 50 compares 0 with 0 and does
		// nothing, while a change from 40 to 60 marks the cell's base dirty.
		if (height <= 51) height = 0;
		if (height == building.m_lastBaseHeight)
			return;
		building.m_lastBaseHeight = height;

		int x = Mathf.Clamp((building.m_position.x + (1 << 22)) >> 18, 0, 31);
		int z = Mathf.Clamp((building.m_position.z + (1 << 22)) >> 18, 0, 31);

		BuildingLOD lod = m_buildingLODs[z,x];
		if (lod == null)
			return;

		lod.m_baseModified = true;
		m_buildingLODmodified = true;
	}

	public void RemoveBuilding(BuildingData building) {
		// The index is cleared before the lookup, so it is reset even when no cell object exists.
		building.m_lod2BuildingIndex = -1;
		// The cell comes from the current position, so the building is found only if it has not
		// moved since it was added.
		int x = Mathf.Clamp((building.m_position.x + (1 << 22)) >> 18, 0, 31);
		int z = Mathf.Clamp((building.m_position.z + (1 << 22)) >> 18, 0, 31);

		BuildingLOD lod = m_buildingLODs[z,x];
		if (lod == null)
			return;
		
		int numBuildings = lod.m_buildings.Length;
		// A single entry is taken to be this building and the array becomes null, which
		// AddBuilding treats as empty.
		if (numBuildings == 1) {
			lod.m_buildings = null;
		} else {
			BuildingData[] newBuildings = new BuildingData[numBuildings - 1];
			int count = 0;
			// Copies every other building and rewrites each one's index to its new slot, keeping
			// m_lod2BuildingIndex equal to its array position.
			for (int i = 0; i < numBuildings; i++) {
				if (lod.m_buildings[i] != building) {
					lod.m_buildings[i].m_lod2BuildingIndex = count;
					newBuildings[count++] = lod.m_buildings[i];
				}
			}
			lod.m_buildings = newBuildings;
		}
		
		lod.m_meshModified = true;
		lod.m_colorsModified = true;
		// A nonzero last height means this building contributed a base, so the base geometry is
		// rebuilt without it.
		if (building.m_lastBaseHeight != 0) {
			lod.m_baseModified = true;
		}
		m_buildingLODmodified = true;
	}
	#endregion
	
	#region Roads
	
	public void AddRoad(RoadBaseData road) {
		// Roads are placed by the midpoint of their bounds, using the same offset and shift as
		// buildings.
		int x = Mathf.Clamp((((road.m_bounds.minX + road.m_bounds.maxX) >> 1) + (1 << 22)) >> 18, 0, 31);
		int z = Mathf.Clamp((((road.m_bounds.minZ + road.m_bounds.maxZ) >> 1) + (1 << 22)) >> 18, 0, 31);

		RoadLOD lod = m_roadLODs[z,x];
		if (lod == null) {
			lod = ((GameObject)(UnityEngine.Object.Instantiate(m_roadLodPrefab.gameObject))).GetComponent<RoadLOD>();
			lod.transform.parent = m_gameState.m_lodRoadObjects[z];
			lod.transform.localPosition = new Vector3(x * 256.0f + 128.0f, 0, z * 256.0f + 128.0f);
			// Road cells read the building visibility grid, so both kinds of cell in one square
			// share the same hidden bit.
			lod.gameObject.active = (m_buildingGroupVisibility[z,x] & 1) == 0;
			m_roadLODs[z,x] = lod;
		}

		int numRoads = lod.m_roads != null ? lod.m_roads.Length : 0;
		RoadBaseData[] newRoads = new RoadBaseData[numRoads + 1];
		for (int i = 0; i < numRoads; i++) {
			newRoads[i] = lod.m_roads[i];
		}
		newRoads[numRoads] = road;
		road.m_lod2RoadIndex = numRoads;
		lod.m_roads = newRoads;
		lod.m_meshModified = true;
		lod.m_colorsModified = true;
		m_roadLODmodified = true;
	}
	
	public void UpdateRoad(RoadBaseData road) {
		int x = Mathf.Clamp((((road.m_bounds.minX + road.m_bounds.maxX) >> 1) + (1 << 22)) >> 18, 0, 31);
		int z = Mathf.Clamp((((road.m_bounds.minZ + road.m_bounds.maxZ) >> 1) + (1 << 22)) >> 18, 0, 31);

		RoadLOD lod = m_roadLODs[z,x];
		if (lod == null)
			return;

		lod.UpdateRoad(road);
		lod.m_colorsModified = true;
		m_roadLODmodified = true;
	}
	
	public void RemoveRoad(RoadBaseData road) {
		road.m_lod2RoadIndex = -1;
		int x = Mathf.Clamp((((road.m_bounds.minX + road.m_bounds.maxX) >> 1) + (1 << 22)) >> 18, 0, 31);
		int z = Mathf.Clamp((((road.m_bounds.minZ + road.m_bounds.maxZ) >> 1) + (1 << 22)) >> 18, 0, 31);

		RoadLOD lod = m_roadLODs[z,x];
		if (lod == null)
			return;
		
		int numRoads = lod.m_roads.Length;
		if (numRoads == 1) {
			lod.m_roads = null;
		} else {
			RoadBaseData[] newRoads = new RoadBaseData[numRoads - 1];
			int count = 0;
			for (int i = 0; i < numRoads; i++) {
				if (lod.m_roads[i] != road) {
					lod.m_roads[i].m_lod2RoadIndex = count;
					newRoads[count++] = lod.m_roads[i];
				}
			}
			lod.m_roads = newRoads;
		}
		
		lod.m_meshModified = true;
		lod.m_colorsModified = true;
		m_roadLODmodified = true;
	}
	#endregion

	#region Update
	
	/// <summary>
	/// Rebuilds wait until here, so any number of edits in one frame cost one rebuild per dirty
	/// cell. Each cell flag is cleared after its work, and the manager flag after the whole scan.
	/// </summary>
	void Update() {
		if (m_buildingLODmodified) {
			for (int x = 0; x < 32; x++) {
				for (int z = 0; z < 32; z++) {
					BuildingLOD lod = m_buildingLODs[x,z];
					if (lod != null) {
						if (lod.m_meshModified) {
							lod.GenerateMesh();
							lod.m_meshModified = false;
						}
						if (lod.m_baseModified) {
							lod.UpdateBase(m_baseLodPrefab);
							lod.m_baseModified = false;
						}
						if (lod.m_colorsModified) {
							lod.UpdateColors();
							lod.m_colorsModified = false;
						}
					}
				}
			}
			m_buildingLODmodified = false;
		}
		if (m_roadLODmodified) {
			for (int x = 0; x < 32; x++) {
				for (int z = 0; z < 32; z++) {
					RoadLOD lod = m_roadLODs[x,z];
					if (lod != null) {
						if (lod.m_meshModified) {
							lod.GenerateMesh();
							lod.m_meshModified = false;
						}
						if (lod.m_colorsModified) {
							lod.UpdateColors();
							lod.m_colorsModified = false;
						}
					}
				}
			}
			m_roadLODmodified = false;
		}
	}
	#endregion

	#region Individual LODs

	/// <summary>
	/// Ignores duplicates. UpdateBuilding below uses the indexer, so it also adds a building that
	/// was never added.
	/// </summary>
	public void AddBuilding(BuildingObject building) {
		if (!m_buildings.ContainsKey(building)) {
			m_buildings.Add(building, building.transform.position);
		}
	}
	
	public void UpdateBuilding(BuildingObject building) {
		// Call this after a building moves, because CheckLods uses this stored position.
		m_buildings[building] = building.transform.position;
	}

	public void RemoveBuilding(BuildingObject building) {
		m_buildings.Remove(building);
	}
	
	public void AddRoad(RoadBaseObject road) {
		if (!m_roads.ContainsKey(road)) {
			m_roads.Add(road, road.transform.position);
		}
	}
	
	public void UpdateRoad(RoadBaseObject road) {
		m_roads[road] = road.transform.position;
	}
	
	public void RemoveRoad(RoadBaseObject road) {
		m_roads.Remove(road);
	}
	#endregion

	public void CheckLods(Vector3 cameraPos, float shadowDistance) {
		// With a lodDistance setting of 2, the first threshold is 384+128 = 512 and the second
		// 640+256 = 896. They are compared as squares, 262144 and 802816.
		float lodDistance = 384.0f + SettingsManager.lodDistance*64.0f;
		float lodDistSqrM1 = lodDistance * lodDistance;
		float lodDistance2 = 640.0f + SettingsManager.lodDistance*128.0f;
		float lodDistSqrM2 = lodDistance2 * lodDistance2;

		foreach(KeyValuePair<BuildingObject, Vector3> kvp in m_buildings) {
			// Destroyed Unity objects compare equal to null, so entries whose object is gone are
			// skipped but stay in the dictionary.
			if (kvp.Key == null)
				continue;
			// Scaling the squared distance by m_lodBias moves a building's switch points: a bias
			// of 4 makes it change level at half the usual distance.
			float sqrMag = Vector3.SqrMagnitude(cameraPos - kvp.Value) * kvp.Key.m_lodBias;
			if (sqrMag > lodDistSqrM2) {
				// SetCurrentLod is called only when the level changes.
				if (kvp.Key.m_currentLod != 3) {
					kvp.Key.SetCurrentLod(3);
				}
			} else if (sqrMag > lodDistSqrM1) {
				if (kvp.Key.m_currentLod != 2) {
					kvp.Key.SetCurrentLod(2);
				}
			} else {
				if (kvp.Key.m_currentLod != 1) {
					kvp.Key.SetCurrentLod(1);
				}
			}
		}
		
		foreach(KeyValuePair<RoadBaseObject, Vector3> kvp in m_roads) {
			if (kvp.Key == null)
				continue;
			float sqrMag = Vector3.SqrMagnitude(cameraPos - kvp.Value);
			// Roads have only levels 1 and 3. They switch at the second threshold, shifted by the
			// road's own offset.
			float lDst = (lodDistance2 + kvp.Key.m_lodOffset) * (lodDistance2 + kvp.Key.m_lodOffset);
			if (sqrMag > lDst) {
				if (kvp.Key.m_currentLod != 3) {
					kvp.Key.SetCurrentLod(3);
				}
			} else {
				if (kvp.Key.m_currentLod != 1) {
					kvp.Key.SetCurrentLod(1);
				}
			}
		}
		if (m_setShadowCast) {
			// Buildings cast shadows up to 200 units past the shadow distance and roads up to 500;
			// both limits are compared squared.
			float shadowDistSqrM1 = (shadowDistance + 200.0f) * (shadowDistance + 200.0f);
			float shadowDistSqrROAD = (shadowDistance + 500.0f) * (shadowDistance + 500.0f);
			
			for (int z = 0; z < 32; z++) {
				for (int x = 0; x < 32; x++) {
					// Distance is measured in the ground plane only, from the point given by the
					// cell's fixed-point origin.
					float px = FixedMath.FixedToFloat((x << 18) - (1 << 22));
					float pz = FixedMath.FixedToFloat((z << 18) - (1 << 22));
					float dst = ((px - cameraPos.x) * (px - cameraPos.x) + (pz - cameraPos.z) * (pz - cameraPos.z));

					BuildingLOD lod = m_buildingLODs[z,x];
					if (lod != null) {
						lod.renderer.castShadows = dst < shadowDistSqrM1;
					}

					RoadLOD rlod = m_roadLODs[z,x];
					// Road cells whose m_castShadows is false are left as they are.
					if (rlod != null && rlod.m_castShadows) {
						rlod.renderer.castShadows = dst < shadowDistSqrROAD;
					}
				}
			}
		}
	}
}
