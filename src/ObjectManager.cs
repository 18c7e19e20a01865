/*
 * Keeps every simulated object in a 128 by 128 grid of MapDivision cells and in a dictionary keyed
 * by a 24-bit object id, and answers spatial queries, raycasts and per-frame visibility against
 * that grid. A fixed-point world coordinate maps to a cell by adding 4194304 and shifting right by
 * 16, clamped to 0..127. Props sit in 64 slot lists per cell, other objects in every cell their
 * bounds touch, and vehicles and characters in per-cell lists. UpdateGameObjects marks what each
 * active camera sees and drives the queued vehicles and characters, SimulationTick spreads
 * per-cell simulation over frames, and the serializableData setter rebuilds the dictionary and
 * cell lists after loading. Shared lists are guarded by Monitor locks, and UpdateGameObjects takes
 * an update lock before any cell lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using UnityEngine;

public class ObjectManager : MonoBehaviour
{
	/// <summary>
	/// Snapshot used for saving and loading, holding the division grid and the id counter. Because
	/// the grid is an array, the struct holds the same array reference the manager uses, not a
	/// copy, so writing into its cells changes live state.
	/// </summary>
	[Serializable]
	public struct SerializableData
	{
		public MapDivision[,] m_divisions;
		public uint m_lastObjectID;

		/// <summary>
		/// Writes the id counter first, then all 16384 divisions with i as the outer and j as the
		/// inner index. Deserialize must read them back in exactly this order.
		/// </summary>
		public void Serialize(DataSerializer s)
		{
			s.WriteUInt32(m_lastObjectID);
			for (int i = 0; i <= 127; i = (i + 1))
			{
				for (int j = 0; j <= 127; j = (j + 1))
				{
					s.WriteObject(m_divisions[i, j]);
				}
			}
		}

		public void Deserialize(DataSerializer s)
		{
			m_lastObjectID = s.ReadUInt32();
			// A fresh grid is allocated rather than filling the existing one, so the loaded cells
			// reach the manager only when the setter assigns this struct.
			m_divisions = new MapDivision[128, 128];
			for (int i = 0; i <= 127; i = (i + 1))
			{
				for (int j = 0; j <= 127; j = (j + 1))
				{
					m_divisions[i, j] = ((MapDivision)s.ReadObject());
				}
			}
		}
	}

	[NonSerialized]
	private GameState m_gameState;
	[NonSerialized]
	public MapDivision[,] m_divisions;
	[NonSerialized]
	private Dictionary<uint, ObjectData> m_objects;
	/// <summary>
	/// Last id handed out by AddObject; carried in the save snapshot so numbering continues after
	/// loading.
	/// </summary>
	private uint m_lastObjectID;
	[NonSerialized]
	private VehicleData m_firstUpdatedVehicle;
	[NonSerialized]
	private VehicleData m_lastUpdatedVehicle;
	[NonSerialized]
	private CharacterData m_firstUpdatedCharacter;
	[NonSerialized]
	private CharacterData m_lastUpdatedCharacter;
	[NonSerialized]
	private object m_vehicleUpdateLock;
	[NonSerialized]
	private object m_characterUpdateLock;
	/// <summary>
	/// Cameras considered by UpdateGameObjects; those whose GameObject is inactive are skipped.
	/// </summary>
	public Camera[] m_cameras;

	public SerializableData serializableData
	{
		get
		{
			// Wraps the live grid reference and id counter for saving.
			return new SerializableData
			{
				m_divisions = m_divisions,
				m_lastObjectID = m_lastObjectID
			};
		}
		set
		{
			// Installs the loaded grid and counter, then rebuilds m_objects from scratch under its
			// lock by visiting every division in turn: first its large objects, then its prop slot
			// lists, then its empty slot arrays and finally its vehicle tail.
			m_divisions = value.m_divisions;
			m_lastObjectID = value.m_lastObjectID;
			// TryEnter with a timeout inside an empty loop retries until the lock is held, so this
			// waits indefinitely just as Monitor.Enter would; the same pattern is used throughout.
			while (!Monitor.TryEnter(m_objects, GameState.SYNCHRONIZE_TIMEOUT))
			{
			}
			try
			{
				m_objects.Clear();
				for (int i = 0; i <= 127; i = (i + 1))
				{
					for (int j = 0; j <= 127; j = (j + 1))
					{
						// largeObjectNum is the live count and entries past it are null. Removing
						// entry k copies the last live entry into k and nulls the old last slot,
						// so k is not advanced and the moved entry is checked on the next pass.
						int largeObjectNum = m_divisions[i, j].m_largeObjectNum;
						ObjectData[] largeObjects = m_divisions[i, j].m_largeObjects;
						int k = 0;
						while (k < largeObjectNum)
						{
							ObjectData o = largeObjects[k];
							ObjectData existing = null;
							// An object is rejected when its id is 0 or the id is already
							// registered. If the registered object is this same instance, it was
							// reached through another division it spans and is kept; only a
							// different instance counts as a duplicate.
							if (o.m_objectID == 0u || m_objects.TryGetValue(o.m_objectID, out existing))
							{
								if (existing != o)
								{
									largeObjects[k] = largeObjects[(largeObjectNum = largeObjectNum - 1)];
									largeObjects[largeObjectNum] = null;
									AllaNia.Warn(LogLevel.Core, "Duplicate object id: " + o.m_objectID + " (" + o.GetName() + ")");
									// The rejected object loses its id and is detached from its
									// parent and from each child, so no hierarchy links lead back
									// to it.
									o.m_objectID = 0u;
									if (o.m_parent != null)
									{
										o.m_parent.RemoveChild(o);
										o.m_parent = null;
									}
									if (o.m_children != null)
									{
										ObjectData nextChild;
										// nextChild is read before child.m_nextChild is cleared;
										// otherwise the walk would stop after the first child.
										for (ObjectData child = o.m_children; child != null; child = nextChild)
										{
											nextChild = child.m_nextChild;
											child.m_parent = null;
											child.m_nextChild = null;
										}
										o.m_children = null;
									}
									continue;
								}
							}
							else
							{
								// First sighting of this id: bounds are refreshed, the object is
								// registered and drawn on the minimap.
								o.UpdateBounds();
								m_objects.Add(o.m_objectID, o);
								if (m_gameState.m_minimapRenderer != null)
								{
									o.UpdateMinimap(m_gameState.m_minimapRenderer, false);
								}
								// For saves below this data format version, each object's value is
								// added to its owning company's m_infraValue while loading.
								if (m_gameState.m_dataFormatVersion < 2012082100u)
								{
									CompanyData companyData = o.m_owner as CompanyData;
									if (companyData != null)
									{
										companyData.m_infraValue += o.GetValue();
									}
								}
								// Only objects without a parent are passed to AddUpdatedObject.
								if (o.m_parent == null)
								{
									m_gameState.AddUpdatedObject(o, true);
								}
								// A prop found among large objects is moved into the slot list of
								// the division under its position and removed from this array with
								// the same swap-with-last step. If that division is the current
								// one, the slot walk below meets it again and keeps it, because
								// the same instance is already registered.
								if (o is PropData)
								{
									PropData propData = (PropData)o;
									int x = Mathf.Clamp(propData.m_position.x + 4194304 >> 16, 0, 127);
									int z = Mathf.Clamp(propData.m_position.z + 4194304 >> 16, 0, 127);
									// Slot is (z >> 13 & 7) * 8 + (x >> 13 & 7), splitting a
									// division into 8 by 8 cells of 8192 units, giving 0..63.
									// Example: x 0, z 8192 gives division (64, 64) and slot (8192
									// >> 10 & 56) | 0 = 8.
									int slot = propData.m_position.z >> 10 & 56 | propData.m_position.x >> 13 & 7;
									if (m_divisions[x, z].m_propSlots == null)
									{
										m_divisions[x, z].m_propSlots = new PropData[64];
									}
									// The prop is pushed at the head of the slot's singly linked
									// list through m_nextInSlot.
									propData.m_nextInSlot = m_divisions[x, z].m_propSlots[slot];
									m_divisions[x, z].m_propSlots[slot] = propData;
									largeObjects[k] = largeObjects[(largeObjectNum = largeObjectNum - 1)];
									largeObjects[largeObjectNum] = null;
									continue;
								}
							}
							k++;
						}
						// Stores the count left after removals so later loops ignore the nulled
						// tail entries.
						m_divisions[i, j].m_largeObjectNum = largeObjectNum;
						PropData[] propSlots = m_divisions[i, j].m_propSlots;
						if (propSlots != null && propSlots.Length != 0)
						{
							// Each slot list is walked with a trailing pointer so a rejected prop
							// can be unlinked in place; the duplicate and registration rules match
							// those for large objects.
							for (int l = 0; l < 64; l = (l + 1))
							{
								PropData prop = propSlots[l];
								PropData previousProp = null;
								while (prop != null)
								{
									ObjectData existingProp = null;
									if (prop.m_objectID == 0u || m_objects.TryGetValue(prop.m_objectID, out existingProp))
									{
										if (existingProp != prop)
										{
											PropData nextInSlot = prop.m_nextInSlot;
											if (previousProp != null)
											{
												previousProp.m_nextInSlot = nextInSlot;
											}
											else
											{
												// Removing the head of a list updates the slot array
												// entry itself.
												propSlots[l] = nextInSlot;
											}
											prop.m_nextInSlot = null;
											AllaNia.Warn(LogLevel.Core, "Duplicate object id: " + prop.m_objectID + " (" + prop.GetName() + ")");
											prop.m_objectID = 0u;
											if (prop.m_parent != null)
											{
												prop.m_parent.RemoveChild(prop);
												prop.m_parent = null;
											}
											if (prop.m_children != null)
											{
												ObjectData nextChild;
												for (ObjectData child = prop.m_children; child != null; child = nextChild)
												{
													nextChild = child.m_nextChild;
													child.m_parent = null;
													child.m_nextChild = null;
												}
												prop.m_children = null;
											}
											// previousProp stays on the last kept prop, so the
											// next removal links around the right node.
											prop = nextInSlot;
											continue;
										}
									}
									else
									{
										prop.UpdateBounds();
										m_objects.Add(prop.m_objectID, prop);
										if (m_gameState.m_minimapRenderer != null)
										{
											prop.UpdateMinimap(m_gameState.m_minimapRenderer, false);
										}
										if (m_gameState.m_dataFormatVersion < 2012082100u)
										{
											CompanyData propCompany = prop.m_owner as CompanyData;
											if (propCompany != null)
											{
												propCompany.m_infraValue += prop.GetValue();
											}
										}
										if (prop.m_parent == null)
										{
											m_gameState.AddUpdatedObject(prop, true);
										}
									}
									previousProp = prop;
									prop = prop.m_nextInSlot;
								}
							}
						}
						else
						{
							// Zero-length slot arrays become null, since the loops in this class
							// test only for null and then index slots 0..63.
							m_divisions[i, j].m_propSlots = null;
						}
						if (m_divisions[i, j].m_characterSlots != null && m_divisions[i, j].m_characterSlots.Length == 0)
						{
							m_divisions[i, j].m_characterSlots = null;
						}
						// The division's vehicle tail is recomputed by walking m_nextInDivision
						// from the head. After 65536 steps the chain is cut at the current vehicle
						// and a warning is logged, so a cyclic list cannot stall loading.
						VehicleData lastVehicle = m_divisions[i, j].m_firstVehicle;
						if (lastVehicle != null)
						{
							int count = 0;
							while (lastVehicle.m_nextInDivision != null)
							{
								lastVehicle = lastVehicle.m_nextInDivision;
								if ((count = count + 1) == 65536)
								{
									lastVehicle.m_nextInDivision = null;
									AllaNia.Warn(LogLevel.Core, "Possible v.m_nextInDivision loop detected!");
									break;
								}
							}
							m_divisions[i, j].m_lastVehicle = lastVehicle;
						}
					}
				}
			}
			finally
			{
				Monitor.Exit(m_objects);
			}
		}
	}

	private void Awake()
	{
		// GameState has to sit on the same GameObject, since it is fetched with GetComponent and
		// used by most methods.
		m_gameState = GetComponent<GameState>();
		// Creates an empty MapDivision in every cell, so no cell is null before a save is loaded.
		m_divisions = new MapDivision[128, 128];
		for (int i = 0; i <= 127; i = (i + 1))
		{
			for (int j = 0; j <= 127; j = (j + 1))
			{
				m_divisions[i, j] = new MapDivision();
			}
		}
		m_objects = new Dictionary<uint, ObjectData>();
		m_vehicleUpdateLock = new object();
		m_characterUpdateLock = new object();
	}

	private void OnDestroy()
	{
		// Drops the references to the grid, dictionary, update lists and locks; UpdateGameObjects
		// and Raycast return early when m_divisions is null.
		m_divisions = null;
		m_objects = null;
		m_firstUpdatedVehicle = null;
		m_lastUpdatedVehicle = null;
		m_firstUpdatedCharacter = null;
		m_lastUpdatedCharacter = null;
		m_vehicleUpdateLock = null;
		m_characterUpdateLock = null;
	}

	/// <summary>
	/// Marks a vehicle as near a camera and queues it for the next UpdateGameObjects. It is pushed
	/// at the head only if not already listed, and the first vehicle pushed into an empty list also
	/// becomes the tail.
	/// </summary>
	public void NeedUpdate(VehicleData v)
	{
		while (!Monitor.TryEnter(m_vehicleUpdateLock, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			v.m_tempNearCamera = true;
			if (v.m_nextUpdated == null && m_lastUpdatedVehicle != v)
			{
				v.m_nextUpdated = m_firstUpdatedVehicle;
				m_firstUpdatedVehicle = v;
				if (m_lastUpdatedVehicle == null)
				{
					m_lastUpdatedVehicle = v;
				}
			}
		}
		finally
		{
			Monitor.Exit(m_vehicleUpdateLock);
		}
	}

	/// <summary>
	/// Character counterpart of the vehicle NeedUpdate, using the character list and lock.
	/// </summary>
	public void NeedUpdate(CharacterData c)
	{
		while (!Monitor.TryEnter(m_characterUpdateLock, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			c.m_tempNearCamera = true;
			if (c.m_nextUpdated == null && m_lastUpdatedCharacter != c)
			{
				c.m_nextUpdated = m_firstUpdatedCharacter;
				m_firstUpdatedCharacter = c;
				if (m_lastUpdatedCharacter == null)
				{
					m_lastUpdatedCharacter = c;
				}
			}
		}
		finally
		{
			Monitor.Exit(m_characterUpdateLock);
		}
	}

	/// <summary>
	/// Inclusive division range that held visible props after the previous UpdateGameObjects. When
	/// no division was visible the fields hold 100000 and -100000, which makes the range empty.
	/// </summary>
	private int m_lastPropMinDivX;
	private int m_lastPropMinDivZ;
	private int m_lastPropMaxDivX;
	private int m_lastPropMaxDivZ;

	/// <summary>
	/// Runs once per frame. For each active camera it flags prop divisions through
	/// m_propsVisibleNew, building groups through bit 2 of m_buildingGroupVisibility, and nearby
	/// vehicles and characters. It then turns those flags into show and hide transitions and calls
	/// UpdateGameObject with refFrame on each queued vehicle and character, dropping those that
	/// return false.
	/// </summary>
	public void UpdateGameObjects(uint refFrame)
	{
		if (m_divisions == null)
		{
			return;
		}
		// The prop scan range starts from last frame's visible range and widens with each camera's
		// range, so divisions that were visible last frame but are out of range now still get
		// hidden below.
		int lastPropMinDivX = m_lastPropMinDivX;
		int lastPropMinDivZ = m_lastPropMinDivZ;
		int lastPropMaxDivX = m_lastPropMaxDivX;
		int lastPropMaxDivZ = m_lastPropMaxDivZ;
		for (int i = 0; i < m_cameras.Length; i++)
		{
			if (!m_cameras[i].gameObject.active)
			{
				continue;
			}
			// Distances grow with the LOD setting. Example: setting 2 gives lodDistance 384 + 128
			// = 512, buildingLODDistance 640 + 256 = 896, vehicleDistance 512 and
			// characterDistance 192 + 64 = 256; a camera whose far plane is below 2000 halves all
			// four.
			int lodDistance = 384 + (SettingsManager.lodDistance << 6);
			int buildingLODDistance = 640 + (SettingsManager.lodDistance << 7);
			int vehicleDistance = 384 + (SettingsManager.lodDistance << 6);
			int characterDistance = 192 + (SettingsManager.lodDistance << 5);
			if (m_cameras[i].far < 2000f)
			{
				lodDistance >>= 1;
				buildingLODDistance >>= 1;
				vehicleDistance >>= 1;
				characterDistance >>= 1;
			}
			
			// Squared radii used against squared distances. With lodDistance 512 the prop radius
			// is 256 + 32 = 288, squared 82944. Characters within half of characterDistance, a
			// quarter of the squared value, also get m_tempNearCamera2.
			float sqrDistHighLOD = (lodDistance >> 1) + 32;
			sqrDistHighLOD *= sqrDistHighLOD;
			float sqrDistLowLOD = (buildingLODDistance >> 1) + 128;
			sqrDistLowLOD *= sqrDistLowLOD;
			float sqrVehicleDistance = vehicleDistance * vehicleDistance;
			float sqrCharacterDistance = characterDistance * characterDistance;
			float sqrCharacterDistanceLOD2 = sqrCharacterDistance * 0.25f;
			
			Vector3 cameraPos = m_cameras[i].transform.position;
			int cameraPosY = FixedMath.FloatToFixed(cameraPos.y);
			Vector3 cameraDir = m_cameras[i].transform.TransformDirection(Vector3.forward);
			FixedVector3D rawCameraPos = (FixedVector3D)m_cameras[i].transform.position;
			// Frustum planes are computed with the camera moved 30 units back along its forward
			// axis and then restored, so the tested frustum extends slightly behind the real
			// camera.
			m_cameras[i].transform.position = cameraPos - cameraDir * 30f;
			Plane[] frustumPlanes = GeometryUtility.CalculateFrustumPlanes(m_cameras[i]);
			m_cameras[i].transform.position = cameraPos;
			
			// Prop and building regions are centred ahead of the camera by 0.475 of their
			// distance, so they cover more of the area in front than behind.
			Vector3 cameraPosProps = cameraPos + cameraDir * (lodDistance * 0.475f);
			Vector3 cameraPosBuildings = cameraPos + cameraDir * (buildingLODDistance * 0.475f);
			
			FixedVector3D fixedCameraPosProps = (FixedVector3D)cameraPosProps;
			FixedVector3D fixedCameraPosBuildings = (FixedVector3D)cameraPosBuildings;
			
			// Division range for props is the forward centre plus and minus lodDistance << 9,
			// offset by 4194304, shifted by 16 and clamped to 0..127. Example: fixed x 0 with
			// lodDistance 512 gives (4194304 - 262144) >> 16 = 60 up to 68.
			int cameraPosPropsXMin = Mathf.Max(0, fixedCameraPosProps.x - (lodDistance << 9) + 4194304 >> 16);
			int cameraPosPropsXMax = Mathf.Min(127, fixedCameraPosProps.x + (lodDistance << 9) + 4194304 >> 16);
			int cameraPosPropsZMin = Mathf.Max(0, fixedCameraPosProps.z - (lodDistance << 9) + 4194304 >> 16);
			int cameraPosPropsZMax = Mathf.Min(127, fixedCameraPosProps.z + (lodDistance << 9) + 4194304 >> 16);
			
			// Building groups are 4 by 4 divisions, so the shift is 18 and the range is clamped to
			// 0..31.
			int cameraPosBuildingsXMin = Mathf.Max(0, fixedCameraPosBuildings.x - (buildingLODDistance << 9) + 4194304 >> 18);
			int cameraPosBuildingsXMax = Mathf.Min(31, fixedCameraPosBuildings.x + (buildingLODDistance << 9) + 4194304 >> 18);
			int cameraPosBuildingsZMin = Mathf.Max(0, fixedCameraPosBuildings.z - (buildingLODDistance << 9) + 4194304 >> 18);
			int cameraPosBuildingsZMax = Mathf.Min(31, fixedCameraPosBuildings.z + (buildingLODDistance << 9) + 4194304 >> 18);
			
			// Vehicle and character ranges are centred on the camera's actual position, not on the
			// forward-shifted one.
			int cameraPosVehiclesXMin = Mathf.Max(0, rawCameraPos.x - vehicleDistance * 1280 + 4194304 >> 16);
			int cameraPosVehiclesXMax = Mathf.Min(127, rawCameraPos.x + vehicleDistance * 1280 + 4194304 >> 16);
			int cameraPosVehiclesZMin = Mathf.Max(0, rawCameraPos.z - vehicleDistance * 1280 + 4194304 >> 16);
			int cameraPosVehiclesZMax = Mathf.Min(127, rawCameraPos.z + vehicleDistance * 1280 + 4194304 >> 16);
			
			int cameraPosCharactersXMin = Mathf.Max(0, rawCameraPos.x - (characterDistance << 10) + 4194304 >> 16);
			int cameraPosCharactersXMax = Mathf.Min(127, rawCameraPos.x + (characterDistance << 10) + 4194304 >> 16);
			int cameraPosCharactersZMin = Mathf.Max(0, rawCameraPos.z - (characterDistance << 10) + 4194304 >> 16);
			int cameraPosCharactersZMax = Mathf.Min(127, rawCameraPos.z + (characterDistance << 10) + 4194304 >> 16);
			
			lastPropMinDivX = Mathf.Min(lastPropMinDivX, cameraPosPropsXMin);
			lastPropMinDivZ = Mathf.Min(lastPropMinDivZ, cameraPosPropsZMin);
			lastPropMaxDivX = Mathf.Max(lastPropMaxDivX, cameraPosPropsXMax);
			lastPropMaxDivZ = Mathf.Max(lastPropMaxDivZ, cameraPosPropsZMax);
			
			for (int j = cameraPosPropsXMin; j <= cameraPosPropsXMax; j++)
			{
				for (int k = cameraPosPropsZMin; k <= cameraPosPropsZMax; k++)
				{
					MapDivision mapDivision = m_divisions[j, k];
					// A division's centre is its lower edge (j << 16) - 4194304 plus half a
					// division, 32768. Only horizontal distance counts, and the division must also
					// overlap the vertical band cameraPosY ± lodDistance << 10.
					Vector3 divisionCenter = (Vector3)new FixedVector3D((j << 16) - 4194304 + 32768, 0, (k << 16) - 4194304 + 32768);
					Vector3 divisionOffset = cameraPosProps - divisionCenter;
					divisionOffset.y = 0f;
					float distanceSq = divisionOffset.sqrMagnitude;
					if (distanceSq < sqrDistHighLOD && mapDivision.OverlapY(cameraPosY - (lodDistance << 10), cameraPosY + (lodDistance << 10)))
					{
						mapDivision.m_propsVisibleNew = true;
					}
				}
			}
			
			for (int l = cameraPosBuildingsXMin; l <= cameraPosBuildingsXMax; l++)
			{
				for (int m = cameraPosBuildingsZMin; m <= cameraPosBuildingsZMax; m++)
				{
					// A group's centre is 131072, half of 262144, from its lower corner. A group
					// within the radius gets bit 2 when any of its 16 divisions overlaps the
					// vertical band. The visibility array is indexed [z, x].
					Vector3 groupCenter = (Vector3)new FixedVector3D((l << 18) - 4194304 + 131072, 0, (m << 18) - 4194304 + 131072);
					Vector3 groupOffset = cameraPosBuildings - groupCenter;
					groupOffset.y = 0f;
					float groupDistanceSq = groupOffset.sqrMagnitude;
					if (groupDistanceSq < sqrDistLowLOD)
					{
						bool overlaps = false;
						for (int subX = 0; subX < 4; subX++)
						{
							for (int subZ = 0; subZ < 4; subZ++)
							{
								MapDivision subDivision = m_divisions[(l << 2) | subX, (m << 2) | subZ];
								if (subDivision.OverlapY(cameraPosY - (buildingLODDistance << 10), cameraPosY + (buildingLODDistance << 10)))
								{
									overlaps = true;
								}
							}
						}
						if (overlaps)
						{
							m_gameState.m_lodManager.m_buildingGroupVisibility[m, l] |= 2;
						}
					}
				}
			}
			
			// The vehicle update lock is held for the whole scan, and each division is locked in
			// turn while its vehicle list is read.
			while (!Monitor.TryEnter(m_vehicleUpdateLock, GameState.SYNCHRONIZE_TIMEOUT))
			{
			}
			try
			{
				for (int divX = cameraPosVehiclesXMin; divX <= cameraPosVehiclesXMax; divX++)
				{
					for (int divZ = cameraPosVehiclesZMin; divZ <= cameraPosVehiclesZMax; divZ++)
					{
						MapDivision vehicleDivision = m_divisions[divX, divZ];
						while (!Monitor.TryEnter(vehicleDivision, GameState.SYNCHRONIZE_TIMEOUT))
						{
						}
						try
						{
							for (VehicleData vehicle = vehicleDivision.m_firstVehicle; vehicle != null; vehicle = vehicle.m_nextInDivision)
							{
								Vector3 vehiclePos = (Vector3)vehicle.m_position;
								Vector3 vehicleOffset = cameraPos - vehiclePos;
								// Height difference counts at half weight, so a vehicle 100 units
								// above the camera adds as much as one 50 units away vertically.
								vehicleOffset.y *= 0.5f;
								float vehicleDistanceSq = vehicleOffset.sqrMagnitude;
								// Each prefab's m_lodBias scales the squared radius, widening or
								// narrowing the range per vehicle type.
								if (vehicleDistanceSq < sqrVehicleDistance * vehicle.m_prefabObject.m_lodBias)
								{
									bool inFrustum = true;
									// Vehicles within a squared distance of 2500, also scaled by
									// m_lodBias, skip the frustum test and count as visible.
									// Farther ones must lie on the positive side of every plane.
									if (vehicleDistanceSq > 2500f * vehicle.m_prefabObject.m_lodBias)
									{
										foreach (Plane plane in frustumPlanes)
										{
											if (!plane.GetSide(vehiclePos))
											{
												inFrustum = false;
											}
										}
									}
									if (inFrustum)
									{
										vehicle.m_tempNearCamera = true;
										// Same head-insert rule as NeedUpdate, done inline under
										// the update lock already held.
										if (vehicle.m_nextUpdated == null && m_lastUpdatedVehicle != vehicle)
										{
											vehicle.m_nextUpdated = m_firstUpdatedVehicle;
											m_firstUpdatedVehicle = vehicle;
											if (m_lastUpdatedVehicle == null)
											{
												m_lastUpdatedVehicle = vehicle;
											}
										}
									}
								}
							}
						}
						finally
						{
							Monitor.Exit(vehicleDivision);
						}
					}
				}
			}
			finally
			{
				Monitor.Exit(m_vehicleUpdateLock);
			}
			
			while (!Monitor.TryEnter(m_characterUpdateLock, GameState.SYNCHRONIZE_TIMEOUT))
			{
			}
			try
			{
				for (int divX = cameraPosCharactersXMin; divX <= cameraPosCharactersXMax; divX++)
				{
					for (int divZ = cameraPosCharactersZMin; divZ <= cameraPosCharactersZMax; divZ++)
					{
						MapDivision characterDivision = m_divisions[divX, divZ];
						while (!Monitor.TryEnter(characterDivision, GameState.SYNCHRONIZE_TIMEOUT))
						{
						}
						try
						{
							// Characters are reached through the division's 64 slot lists. Unlike
							// vehicles, every character in range goes through the frustum test.
							if (characterDivision.m_characterSlots != null)
							{
								for (int slot = 0; slot < 64; slot++)
								{
									for (CharacterData characterData = characterDivision.m_characterSlots[slot]; characterData != null; characterData = characterData.m_nextInSlot)
									{
										Vector3 characterPos = (Vector3)characterData.m_frameData2.m_position;
										Vector3 characterOffset = cameraPos - characterPos;
										characterOffset.y *= 0.5f;
										float characterDistanceSq = characterOffset.sqrMagnitude;
										if (characterDistanceSq < sqrCharacterDistance)
										{
											bool inFrustum = true;
											foreach (Plane plane in frustumPlanes)
											{
												if (!plane.GetSide(characterPos))
												{
													inFrustum = false;
												}
											}
											if (inFrustum)
											{
												characterData.m_tempNearCamera = true;
												if (characterDistanceSq < sqrCharacterDistanceLOD2)
												{
													characterData.m_tempNearCamera2 = true;
												}
												if (characterData.m_nextUpdated == null && m_lastUpdatedCharacter != characterData)
												{
													characterData.m_nextUpdated = m_firstUpdatedCharacter;
													m_firstUpdatedCharacter = characterData;
													if (m_lastUpdatedCharacter == null)
													{
														m_lastUpdatedCharacter = characterData;
													}
												}
											}
										}
									}
								}
							}
						}
						finally
						{
							Monitor.Exit(characterDivision);
						}
					}
				}
			}
			finally
			{
				Monitor.Exit(m_characterUpdateLock);
			}
		}
		// The stored range is reset to empty here and rebuilt from the divisions whose
		// m_propsVisibleNew was set this frame.
		m_lastPropMinDivX = 100000;
		m_lastPropMinDivZ = 100000;
		m_lastPropMaxDivX = -100000;
		m_lastPropMaxDivZ = -100000;
		// Compares this frame's flag with m_propsVisibleOld. Newly visible divisions set each
		// prop's m_divisionVisible to 1 and newly hidden ones to -1, each followed by
		// UpdateDivisionVisible. m_propsVisibleNew is cleared so the next frame starts from false.
		for (int divX = lastPropMinDivX; divX <= lastPropMaxDivX; divX++)
		{
			for (int divZ = lastPropMinDivZ; divZ <= lastPropMaxDivZ; divZ++)
			{
				MapDivision division = m_divisions[divX, divZ];
				if (division.m_propsVisibleNew)
				{
					m_lastPropMinDivX = Mathf.Min(m_lastPropMinDivX, divX);
					m_lastPropMinDivZ = Mathf.Min(m_lastPropMinDivZ, divZ);
					m_lastPropMaxDivX = Mathf.Max(m_lastPropMaxDivX, divX);
					m_lastPropMaxDivZ = Mathf.Max(m_lastPropMaxDivZ, divZ);
					if (!division.m_propsVisibleOld)
					{
						division.m_propsVisibleOld = true;
						PropData[] propSlots = division.m_propSlots;
						if (propSlots != null)
						{
							for (int slot = 0; slot < 64; slot++)
							{
								PropData propData = propSlots[slot];
								while (propData != null)
								{
									propData.m_divisionVisible = 1;
									propData.UpdateDivisionVisible();
									propData = propData.m_nextInSlot;
								}
							}
						}
					}
					division.m_propsVisibleNew = false;
				}
				else if (division.m_propsVisibleOld)
				{
					division.m_propsVisibleOld = false;
					PropData[] propSlots = division.m_propSlots;
					if (propSlots != null)
					{
						for (int slot = 0; slot < 64; slot++)
						{
							PropData propData = propSlots[slot];
							while (propData != null)
							{
								propData.m_divisionVisible = -1;
								propData.UpdateDivisionVisible();
								propData = propData.m_nextInSlot;
							}
						}
					}
				}
			}
		}
		// Bit 2 is this frame's flag and bit 1 is last frame's state. A newly visible group sets
		// its buildings and roads to m_divisionVisible 1, hides the group's LOD objects and shows
		// its base object; a group that lost bit 2 but had bit 1 does the reverse. Writing 1 or 0
		// clears bit 2 for the next frame.
		for (int groupX = 0; groupX <= 31; groupX++)
		{
			for (int groupZ = 0; groupZ <= 31; groupZ++)
			{
				int visibility = m_gameState.m_lodManager.m_buildingGroupVisibility[groupZ, groupX];
				if ((visibility & 2) != 0)
				{
					m_gameState.m_lodManager.m_buildingGroupVisibility[groupZ, groupX] = 1;
					if ((visibility & 1) == 0)
					{
						BuildingLOD buildingLOD = m_gameState.m_lodManager.m_buildingLODs[groupZ, groupX];
						if (buildingLOD != null)
						{
							if (buildingLOD.m_buildings != null)
							{
								for (int count = buildingLOD.m_buildings.Length, index = 0; index < count; index++)
								{
									BuildingData buildingData = buildingLOD.m_buildings[index];
									buildingData.m_divisionVisible = 1;
									buildingData.UpdateDivisionVisible();
								}
							}
							buildingLOD.gameObject.active = false;
							if (buildingLOD.m_baseObject != null)
							{
								buildingLOD.m_baseObject.active = true;
							}
						}
						RoadLOD roadLOD = m_gameState.m_lodManager.m_roadLODs[groupZ, groupX];
						if (roadLOD != null)
						{
							if (roadLOD.m_roads != null)
							{
								for (int count = roadLOD.m_roads.Length, index = 0; index < count; index++)
								{
									RoadBaseData roadBaseData = roadLOD.m_roads[index];
									roadBaseData.m_divisionVisible = 1;
									roadBaseData.UpdateDivisionVisible();
								}
							}
							roadLOD.gameObject.active = false;
						}
					}
				}
				else if ((visibility & 1) != 0)
				{
					m_gameState.m_lodManager.m_buildingGroupVisibility[groupZ, groupX] = 0;
					BuildingLOD buildingLOD = m_gameState.m_lodManager.m_buildingLODs[groupZ, groupX];
					if (buildingLOD != null)
					{
						if (buildingLOD.m_buildings != null)
						{
							for (int count = buildingLOD.m_buildings.Length, index = 0; index < count; index++)
							{
								BuildingData buildingData = buildingLOD.m_buildings[index];
								buildingData.m_divisionVisible = -1;
								buildingData.UpdateDivisionVisible();
							}
						}
						buildingLOD.gameObject.active = true;
						if (buildingLOD.m_baseObject != null)
						{
							buildingLOD.m_baseObject.active = false;
						}
					}
					RoadLOD roadLOD = m_gameState.m_lodManager.m_roadLODs[groupZ, groupX];
					if (roadLOD != null)
					{
						if (roadLOD.m_roads != null)
						{
							for (int count = roadLOD.m_roads.Length, index = 0; index < count; index++)
							{
								RoadBaseData roadBaseData = roadLOD.m_roads[index];
								roadBaseData.m_divisionVisible = -1;
								roadBaseData.UpdateDivisionVisible();
							}
						}
						roadLOD.gameObject.active = true;
					}
				}
			}
		}
		// Drives each queued vehicle. Those whose UpdateGameObject returns false are unlinked and
		// get m_nextUpdated set to null so NeedUpdate can queue them again. The tail becomes the
		// last vehicle kept, or null when none remain.
		while (!Monitor.TryEnter(m_vehicleUpdateLock, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			VehicleData previousVehicle = null;
			VehicleData vehicle = m_firstUpdatedVehicle;
			while (vehicle != null)
			{
				if (vehicle.UpdateGameObject(refFrame))
				{
					previousVehicle = vehicle;
					vehicle = vehicle.m_nextUpdated;
				}
				else
				{
					VehicleData nextUpdated = vehicle.m_nextUpdated;
					if (previousVehicle != null)
					{
						previousVehicle.m_nextUpdated = nextUpdated;
					}
					else
					{
						m_firstUpdatedVehicle = nextUpdated;
					}
					vehicle.m_nextUpdated = null;
					vehicle = nextUpdated;
				}
			}
			m_lastUpdatedVehicle = previousVehicle;
		}
		finally
		{
			Monitor.Exit(m_vehicleUpdateLock);
		}
		// Same pruning pass for the character list.
		while (!Monitor.TryEnter(m_characterUpdateLock, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			CharacterData previousCharacter = null;
			CharacterData character = m_firstUpdatedCharacter;
			while (character != null)
			{
				if (character.UpdateGameObject(refFrame))
				{
					previousCharacter = character;
					character = character.m_nextUpdated;
				}
				else
				{
					CharacterData nextUpdated = character.m_nextUpdated;
					if (previousCharacter != null)
					{
						previousCharacter.m_nextUpdated = nextUpdated;
					}
					else
					{
						m_firstUpdatedCharacter = nextUpdated;
					}
					character.m_nextUpdated = null;
					character = nextUpdated;
				}
			}
			m_lastUpdatedCharacter = previousCharacter;
		}
		finally
		{
			Monitor.Exit(m_characterUpdateLock);
		}
	}

	/// <summary>
	/// Looks up an id under the dictionary lock and returns null when it is absent.
	/// </summary>
	public ObjectData GetObject(uint id)
	{
		ObjectData result;
		while (!Monitor.TryEnter(m_objects, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			m_objects.TryGetValue(id, out result);
		}
		finally
		{
			Monitor.Exit(m_objects);
		}
		return result;
	}

	/// <summary>
	/// Gives the object the next free id and registers it. Ids wrap within 24 bits and skip 0,
	/// which the loader rejects. Example: after 16777215 the next value is 16777216 &amp; 16777215
	/// = 0, so 1 is used, and any id already in m_objects is stepped past.
	/// </summary>
	public void AddObject(ObjectData o)
	{
		o.m_overlapCount = 0;
		m_lastObjectID = (m_lastObjectID + 1u & 16777215u);
		if (m_lastObjectID == 0u)
		{
			m_lastObjectID = 1u;
		}
		while (m_objects.ContainsKey(m_lastObjectID))
		{
			m_lastObjectID = (m_lastObjectID + 1u & 16777215u);
			if (m_lastObjectID == 0u)
			{
				m_lastObjectID = 1u;
			}
		}
		// OnAddToSimulation receives the id, and the dictionary key is then read back from
		// o.m_objectID.
		o.OnAddToSimulation(m_lastObjectID);
		while (!Monitor.TryEnter(m_objects, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			m_objects.Add(o.m_objectID, o);
		}
		finally
		{
			Monitor.Exit(m_objects);
		}
		// Grid insertion and the minimap update follow registration.
		AfterMoveObject(o);
	}

	/// <summary>
	/// Inserts an object into the grid after it is placed or moved. A prop goes into the single
	/// division under its position; anything else goes into every division in its bounds' range
	/// whose full-height box passes CheckBounds. BeforeMoveObject does the matching removal and
	/// must run before position or bounds change, so it finds the same divisions.
	/// </summary>
	public void AfterMoveObject(ObjectData o)
	{
		if (o is PropData)
		{
			PropData prop = (PropData)o;
			int divX = Mathf.Clamp(prop.m_position.x + 4194304 >> 16, 0, 127);
			int divZ = Mathf.Clamp(prop.m_position.z + 4194304 >> 16, 0, 127);
			m_divisions[divX, divZ].AddProp(m_gameState, prop);
		}
		else
		{
			int minDivX = Mathf.Max(0, o.m_bounds.minX + 4194304 >> 16);
			int maxDivX = Mathf.Min(127, o.m_bounds.maxX + 4194304 >> 16);
			int minDivZ = Mathf.Max(0, o.m_bounds.minZ + 4194304 >> 16);
			int maxDivZ = Mathf.Min(127, o.m_bounds.maxZ + 4194304 >> 16);
			for (int i = minDivX; i <= maxDivX; i++)
			{
				for (int j = minDivZ; j <= maxDivZ; j++)
				{
					FixedBounds3D divisionBounds;
					// Division box: x runs from (i << 16) - 4194304 to 65536 more, since -4128768
					// = -4194304 + 65536. y spans ±2000000000, so height never excludes a
					// division.
					divisionBounds.minX = (i << 16) - 4194304;
					divisionBounds.minY = -2000000000;
					divisionBounds.minZ = (j << 16) - 4194304;
					divisionBounds.maxX = (i << 16) + -4128768;
					divisionBounds.maxY = 2000000000;
					divisionBounds.maxZ = (j << 16) + -4128768;
					if (o.CheckBounds(divisionBounds))
					{
						m_divisions[i, j].AddLargeObject(m_gameState, o);
					}
				}
			}
		}
		if (m_gameState.m_minimapRenderer != null)
		{
			o.UpdateMinimap(m_gameState.m_minimapRenderer, false);
		}
	}

	/// <summary>
	/// Takes the object out of the grid and minimap first, then out of the id map under its lock,
	/// then calls OnRemoveFromSimulation.
	/// </summary>
	public void RemoveObject(ObjectData o)
	{
		BeforeMoveObject(o);
		while (!Monitor.TryEnter(m_objects, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			m_objects.Remove(o.m_objectID);
		}
		finally
		{
			Monitor.Exit(m_objects);
		}
		o.OnRemoveFromSimulation();
	}

	/// <summary>
	/// Mirror of AfterMoveObject, except that the minimap update passes true where AfterMoveObject
	/// passes false.
	/// </summary>
	public void BeforeMoveObject(ObjectData o)
	{
		if (o is PropData)
		{
			PropData prop = (PropData)o;
			int divX = Mathf.Clamp(prop.m_position.x + 4194304 >> 16, 0, 127);
			int divZ = Mathf.Clamp(prop.m_position.z + 4194304 >> 16, 0, 127);
			m_divisions[divX, divZ].RemoveProp(m_gameState, prop);
		}
		else
		{
			int minDivX = Mathf.Max(0, o.m_bounds.minX + 4194304 >> 16);
			int maxDivX = Mathf.Min(127, o.m_bounds.maxX + 4194304 >> 16);
			int minDivZ = Mathf.Max(0, o.m_bounds.minZ + 4194304 >> 16);
			int maxDivZ = Mathf.Min(127, o.m_bounds.maxZ + 4194304 >> 16);
			for (int i = minDivX; i <= maxDivX; i++)
			{
				for (int j = minDivZ; j <= maxDivZ; j++)
				{
					FixedBounds3D divisionBounds;
					divisionBounds.minX = (i << 16) - 4194304;
					divisionBounds.minY = -2000000000;
					divisionBounds.minZ = (j << 16) - 4194304;
					divisionBounds.maxX = (i << 16) + -4128768;
					divisionBounds.maxY = 2000000000;
					divisionBounds.maxZ = (j << 16) + -4128768;
					if (o.CheckBounds(divisionBounds))
					{
						m_divisions[i, j].RemoveLargeObject(m_gameState, o);
					}
				}
			}
		}
		if (m_gameState.m_minimapRenderer != null)
		{
			o.UpdateMinimap(m_gameState.m_minimapRenderer, true);
		}
	}

	/// <summary>
	/// Collects large objects from divisions within the bounds padded by 2048 units that overlap
	/// the bounds' height range. MapDivision.GetLargeObjects chains the matches through result and
	/// last, and the head is returned, or null if nothing matched.
	/// </summary>
	public ObjectData GetLargeObjects(FixedBounds3D bounds)
	{
		ObjectData result = null;
		ObjectData last = null;
		int minDivX = Mathf.Max(0, bounds.minX + 4194304 - 2048 >> 16);
		int maxDivX = Mathf.Min(127, bounds.maxX + 4194304 + 2048 >> 16);
		int minDivZ = Mathf.Max(0, bounds.minZ + 4194304 - 2048 >> 16);
		int maxDivZ = Mathf.Min(127, bounds.maxZ + 4194304 + 2048 >> 16);
		for (int i = minDivX; i <= maxDivX; i++)
		{
			for (int j = minDivZ; j <= maxDivZ; j++)
			{
				if (m_divisions[i, j].OverlapY(bounds.minY, bounds.maxY))
				{
					m_divisions[i, j].GetLargeObjects(ref result, ref last, bounds);
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Like GetLargeObjects(bounds), but also collects props from the slot cells of each division
	/// that the padded bounds cover.
	/// </summary>
	public ObjectData GetObjects(FixedBounds3D bounds)
	{
		ObjectData result = null;
		ObjectData last = null;
		int minDivX = Mathf.Max(0, bounds.minX + 4194304 - 2048 >> 16);
		int maxDivX = Mathf.Min(127, bounds.maxX + 4194304 + 2048 >> 16);
		int minDivZ = Mathf.Max(0, bounds.minZ + 4194304 - 2048 >> 16);
		int maxDivZ = Mathf.Min(127, bounds.maxZ + 4194304 + 2048 >> 16);
		for (int i = minDivX; i <= maxDivX; i++)
		{
			for (int j = minDivZ; j <= maxDivZ; j++)
			{
				if (m_divisions[i, j].OverlapY(bounds.minY, bounds.maxY))
				{
					m_divisions[i, j].GetLargeObjects(ref result, ref last, bounds);
					// Cell range inside division i is the bound's offset from that division's
					// lower edge divided by 8192 and clamped to 0..7. Example: bound x 10000 in
					// division 64 gives (10000 - 2048) >> 13 = 0 up to (10000 + 2048) >> 13 = 1.
					int minX = Mathf.Max(0, bounds.minX - (i << 16) + 4194304 - 2048 >> 13);
					int maxX = Mathf.Min(7, bounds.maxX - (i << 16) + 4194304 + 2048 >> 13);
					int minZ = Mathf.Max(0, bounds.minZ - (j << 16) + 4194304 - 2048 >> 13);
					int maxZ = Mathf.Min(7, bounds.maxZ - (j << 16) + 4194304 + 2048 >> 13);
					m_divisions[i, j].GetProps(ref result, ref last, minX, maxX, minZ, maxZ);
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Collects candidates from the divisions the ray crosses, then calls each candidate's own
	/// Raycast with distance passed by reference. The last candidate to return true becomes
	/// hitObject, and hitPoint lies at the final distance along the normalised direction. Returns
	/// false if the grid is gone or nothing reports a hit.
	/// </summary>
	public bool Raycast(Ray ray, out object hitObject, out Vector3 hitPoint, float distance, int layerMask)
	{
		Vector3 normalized = Vector3.Normalize(ray.direction);
		bool result = false;
		hitObject = null;
		hitPoint = new Vector3();
		if (m_divisions == null)
		{
			return false;
		}
		// Buildings and roads both come from the large object lists; the per-candidate layer check
		// further down filters them.
		bool checkBuildings = (layerMask & 1 << LayerMask.NameToLayer("Buildings")) != 0;
		bool checkProps = (layerMask & 1 << LayerMask.NameToLayer("Props")) != 0;
		bool checkRoads = (layerMask & 1 << LayerMask.NameToLayer("Roads")) != 0;
		bool checkDynamic = (layerMask & 1 << LayerMask.NameToLayer("Dynamic")) != 0;
		// Candidate collection and testing run between EnterSimulationData and ExitSimulationData,
		// with the exit in finally so it happens even on exceptions.
		m_gameState.EnterSimulationData();
		try
		{
			ObjectData firstObject = null;
			ObjectData lastObject = null;
			CharacterData firstCharacter = null;
			CharacterData lastCharacter = null;
			VehicleData firstVehicle = null;
			VehicleData lastVehicle = null;
			// The ray is marched along whichever of x and z changes faster, one division per step,
			// in one of four mirrored branches.
			if (Mathf.Abs(normalized.x) > Mathf.Abs(normalized.z))
			{
				if (normalized.x > 0f)
				{
					// Each step advances the point 64 units along x as divX advances by one. The
					// 0.001 floor on the divisor keeps the step finite for a near-vertical ray,
					// and start sits an eighth of a step behind the origin.
					Vector3 step = normalized * (64f / Mathf.Max(0.001f, normalized.x));
					Vector3 start = ray.origin - step * 0.125f;
					int divX = FixedMath.FloatToFixed(start.x) + 4194304 >> 16;
					// The end division is taken 8 units past distance and clamped to 127.
					// Divisions below 0 are stepped through but not searched.
					int endDivX = Mathf.Min(FixedMath.FloatToFixed(start.x + normalized.x * distance + 8f) + 4194304 >> 16, 127);
					Vector3 previous = start;
					Vector3 current = start;
					Vector3 next = start + step;
					while (divX <= endDivX)
					{
						if (divX >= 0)
						{
							// The cross-axis range comes from the segment between previous and
							// next, padded by 8192 units on each side.
							int minDivZ = Mathf.Max(0, FixedMath.FloatToFixed(Mathf.Min(previous.z, next.z)) + 4194304 - 8192 >> 16);
							int maxDivZ = Mathf.Min(127, FixedMath.FloatToFixed(Mathf.Max(previous.z, next.z)) + 4194304 + 8192 >> 16);
							if (maxDivZ >= minDivZ)
							{
								// The search box spans from previous to next, covering the step
								// before and the step after current.
								FixedBounds3D bounds = default(FixedBounds3D);
								bounds.minX = FixedMath.FloatToFixed(Mathf.Min(previous.x, next.x));
								bounds.minY = FixedMath.FloatToFixed(Mathf.Min(previous.y, next.y));
								bounds.minZ = FixedMath.FloatToFixed(Mathf.Min(previous.z, next.z));
								bounds.maxX = FixedMath.FloatToFixed(Mathf.Max(previous.x, next.x));
								bounds.maxY = FixedMath.FloatToFixed(Mathf.Max(previous.y, next.y));
								bounds.maxZ = FixedMath.FloatToFixed(Mathf.Max(previous.z, next.z));
								for (int divZ = minDivZ; divZ <= maxDivZ; divZ++)
								{
									if (m_divisions[divX, divZ].OverlapY(bounds.minY, bounds.maxY))
									{
										if (checkBuildings || checkRoads)
										{
											m_divisions[divX, divZ].GetLargeObjects(ref firstObject, ref lastObject, bounds);
										}
										// Props, characters and vehicles are gathered only while
										// current is within 512 units of start, since 512 squared
										// is 262144.
										if ((current - start).sqrMagnitude < 262144f)
										{
											int minX = Mathf.Max(0, bounds.minX - (divX << 16) + 4194304 - 4096 >> 13);
											int maxX = Mathf.Min(7, bounds.maxX - (divX << 16) + 4194304 + 4096 >> 13);
											int minZ = Mathf.Max(0, bounds.minZ - (divZ << 16) + 4194304 - 4096 >> 13);
											int maxZ = Mathf.Min(7, bounds.maxZ - (divZ << 16) + 4194304 + 4096 >> 13);
											if (checkProps)
											{
												m_divisions[divX, divZ].GetProps(ref firstObject, ref lastObject, minX, maxX, minZ, maxZ, bounds);
											}
											if (checkDynamic)
											{
												m_divisions[divX, divZ].GetCharacters(ref firstCharacter, ref lastCharacter, minX, maxX, minZ, maxZ, bounds);
												m_divisions[divX, divZ].GetVehicles(ref firstVehicle, ref lastVehicle, bounds);
											}
										}
									}
								}
							}
						}
						previous = current;
						current = next;
						next += step;
						divX++;
					}
				}
				else
				{
					// Mirror of the positive-x branch: divX counts down to endDivX, which is at
					// least 0, and indices above 127 are skipped.
					Vector3 step = normalized * (64f / Mathf.Max(0.001f, -normalized.x));
					Vector3 start = ray.origin - step * 0.125f;
					int divX = FixedMath.FloatToFixed(start.x) + 4194304 >> 16;
					int endDivX = Mathf.Max(FixedMath.FloatToFixed(start.x + normalized.x * distance - 8f) + 4194304 >> 16, 0);
					Vector3 previous = start;
					Vector3 current = start;
					Vector3 next = start + step;
					while (divX >= endDivX)
					{
						if (divX <= 127)
						{
							int minDivZ = Mathf.Max(0, FixedMath.FloatToFixed(Mathf.Min(previous.z, next.z)) + 4194304 - 8192 >> 16);
							int maxDivZ = Mathf.Min(127, FixedMath.FloatToFixed(Mathf.Max(previous.z, next.z)) + 4194304 + 8192 >> 16);
							if (maxDivZ >= minDivZ)
							{
								FixedBounds3D bounds = default(FixedBounds3D);
								bounds.minX = FixedMath.FloatToFixed(Mathf.Min(previous.x, next.x));
								bounds.minY = FixedMath.FloatToFixed(Mathf.Min(previous.y, next.y));
								bounds.minZ = FixedMath.FloatToFixed(Mathf.Min(previous.z, next.z));
								bounds.maxX = FixedMath.FloatToFixed(Mathf.Max(previous.x, next.x));
								bounds.maxY = FixedMath.FloatToFixed(Mathf.Max(previous.y, next.y));
								bounds.maxZ = FixedMath.FloatToFixed(Mathf.Max(previous.z, next.z));
								for (int divZ = minDivZ; divZ <= maxDivZ; divZ++)
								{
									if (m_divisions[divX, divZ].OverlapY(bounds.minY, bounds.maxY))
									{
										if (checkBuildings || checkRoads)
										{
											m_divisions[divX, divZ].GetLargeObjects(ref firstObject, ref lastObject, bounds);
										}
										if ((current - start).sqrMagnitude < 262144f)
										{
											int minX = Mathf.Max(0, bounds.minX - (divX << 16) + 4194304 - 4096 >> 13);
											int maxX = Mathf.Min(7, bounds.maxX - (divX << 16) + 4194304 + 4096 >> 13);
											int minZ = Mathf.Max(0, bounds.minZ - (divZ << 16) + 4194304 - 4096 >> 13);
											int maxZ = Mathf.Min(7, bounds.maxZ - (divZ << 16) + 4194304 + 4096 >> 13);
											if (checkProps)
											{
												m_divisions[divX, divZ].GetProps(ref firstObject, ref lastObject, minX, maxX, minZ, maxZ, bounds);
											}
											if (checkDynamic)
											{
												m_divisions[divX, divZ].GetCharacters(ref firstCharacter, ref lastCharacter, minX, maxX, minZ, maxZ, bounds);
												m_divisions[divX, divZ].GetVehicles(ref firstVehicle, ref lastVehicle, bounds);
											}
										}
									}
								}
							}
						}
						previous = current;
						current = next;
						next += step;
						divX--;
					}
				}
			}
			else if (normalized.z > 0f)
			{
				// Same march along z, with x as the cross axis.
				Vector3 step = normalized * (64f / Mathf.Max(0.001f, normalized.z));
				Vector3 start = ray.origin - step * 0.125f;
				int divZ = FixedMath.FloatToFixed(start.z) + 4194304 >> 16;
				int endDivZ = Mathf.Min(FixedMath.FloatToFixed(start.z + normalized.z * distance + 8f) + 4194304 >> 16, 127);
				Vector3 previous = start;
				Vector3 current = start;
				Vector3 next = start + step;
				while (divZ <= endDivZ)
				{
					if (divZ >= 0)
					{
						int minDivX = Mathf.Max(0, FixedMath.FloatToFixed(Mathf.Min(previous.x, next.x)) + 4194304 - 8192 >> 16);
						int maxDivX = Mathf.Min(127, FixedMath.FloatToFixed(Mathf.Max(previous.x, next.x)) + 4194304 + 8192 >> 16);
						if (maxDivX >= minDivX)
						{
							FixedBounds3D bounds = default(FixedBounds3D);
							bounds.minX = FixedMath.FloatToFixed(Mathf.Min(previous.x, next.x));
							bounds.minY = FixedMath.FloatToFixed(Mathf.Min(previous.y, next.y));
							bounds.minZ = FixedMath.FloatToFixed(Mathf.Min(previous.z, next.z));
							bounds.maxX = FixedMath.FloatToFixed(Mathf.Max(previous.x, next.x));
							bounds.maxY = FixedMath.FloatToFixed(Mathf.Max(previous.y, next.y));
							bounds.maxZ = FixedMath.FloatToFixed(Mathf.Max(previous.z, next.z));
							for (int divX = minDivX; divX <= maxDivX; divX++)
							{
								if (m_divisions[divX, divZ].OverlapY(bounds.minY, bounds.maxY))
								{
									if (checkBuildings || checkRoads)
									{
										m_divisions[divX, divZ].GetLargeObjects(ref firstObject, ref lastObject, bounds);
									}
									if ((current - start).sqrMagnitude < 262144f)
									{
										int minX = Mathf.Max(0, bounds.minX - (divX << 16) + 4194304 - 4096 >> 13);
										int maxX = Mathf.Min(7, bounds.maxX - (divX << 16) + 4194304 + 4096 >> 13);
										int minZ = Mathf.Max(0, bounds.minZ - (divZ << 16) + 4194304 - 4096 >> 13);
										int maxZ = Mathf.Min(7, bounds.maxZ - (divZ << 16) + 4194304 + 4096 >> 13);
										if (checkProps)
										{
											m_divisions[divX, divZ].GetProps(ref firstObject, ref lastObject, minX, maxX, minZ, maxZ, bounds);
										}
										if (checkDynamic)
										{
											m_divisions[divX, divZ].GetCharacters(ref firstCharacter, ref lastCharacter, minX, maxX, minZ, maxZ, bounds);
											m_divisions[divX, divZ].GetVehicles(ref firstVehicle, ref lastVehicle, bounds);
										}
									}
								}
							}
						}
					}
					previous = current;
					current = next;
					next += step;
					divZ++;
				}
			}
			else
			{
				// Negative-z mirror: divZ counts down to endDivZ, which is at least 0, and indices
				// above 127 are skipped.
				Vector3 step = normalized * (64f / Mathf.Max(0.001f, -normalized.z));
				Vector3 start = ray.origin - step * 0.125f;
				int divZ = FixedMath.FloatToFixed(start.z) + 4194304 >> 16;
				int endDivZ = Mathf.Max(FixedMath.FloatToFixed(start.z + normalized.z * distance - 8f) + 4194304 >> 16, 0);
				Vector3 previous = start;
				Vector3 current = start;
				Vector3 next = start + step;
				while (divZ >= endDivZ)
				{
					if (divZ <= 127)
					{
						int minDivX = Mathf.Max(0, FixedMath.FloatToFixed(Mathf.Min(previous.x, next.x)) + 4194304 - 8192 >> 16);
						int maxDivX = Mathf.Min(127, FixedMath.FloatToFixed(Mathf.Max(previous.x, next.x)) + 4194304 + 8192 >> 16);
						if (maxDivX >= minDivX)
						{
							FixedBounds3D bounds = default(FixedBounds3D);
							bounds.minX = FixedMath.FloatToFixed(Mathf.Min(previous.x, next.x));
							bounds.minY = FixedMath.FloatToFixed(Mathf.Min(previous.y, next.y));
							bounds.minZ = FixedMath.FloatToFixed(Mathf.Min(previous.z, next.z));
							bounds.maxX = FixedMath.FloatToFixed(Mathf.Max(previous.x, next.x));
							bounds.maxY = FixedMath.FloatToFixed(Mathf.Max(previous.y, next.y));
							bounds.maxZ = FixedMath.FloatToFixed(Mathf.Max(previous.z, next.z));
							for (int divX = minDivX; divX <= maxDivX; divX++)
							{
								if (m_divisions[divX, divZ].OverlapY(bounds.minY, bounds.maxY))
								{
									if (checkBuildings || checkRoads)
									{
										m_divisions[divX, divZ].GetLargeObjects(ref firstObject, ref lastObject, bounds);
									}
									if ((current - start).sqrMagnitude < 262144f)
									{
										int minX = Mathf.Max(0, bounds.minX - (divX << 16) + 4194304 - 4096 >> 13);
										int maxX = Mathf.Min(7, bounds.maxX - (divX << 16) + 4194304 + 4096 >> 13);
										int minZ = Mathf.Max(0, bounds.minZ - (divZ << 16) + 4194304 - 4096 >> 13);
										int maxZ = Mathf.Min(7, bounds.maxZ - (divZ << 16) + 4194304 + 4096 >> 13);
										if (checkProps)
										{
											m_divisions[divX, divZ].GetProps(ref firstObject, ref lastObject, minX, maxX, minZ, maxZ, bounds);
										}
										if (checkDynamic)
										{
											m_divisions[divX, divZ].GetCharacters(ref firstCharacter, ref lastCharacter, minX, maxX, minZ, maxZ, bounds);
											m_divisions[divX, divZ].GetVehicles(ref firstVehicle, ref lastVehicle, bounds);
										}
									}
								}
							}
						}
					}
					previous = current;
					current = next;
					next += step;
					divZ--;
				}
			}
			// Each candidate list is consumed as it is tested: m_tempNext is cleared on the way,
			// so the objects can be chained again by a later query. Large objects are filtered by
			// their own layer; characters and vehicles are included only through checkDynamic.
			for (ObjectData candidate = firstObject; candidate != null; candidate = firstObject)
			{
				if ((1 << candidate.GetLayer() & layerMask) != 0 && candidate.Raycast(ray.origin, normalized, ref distance))
				{
					hitObject = candidate;
					result = true;
				}
				firstObject = candidate.m_tempNext;
				candidate.m_tempNext = null;
			}
			for (CharacterData character = firstCharacter; character != null; character = firstCharacter)
			{
				if (character.Raycast(ray.origin, normalized, ref distance))
				{
					hitObject = character;
					result = true;
				}
				firstCharacter = character.m_tempNext;
				character.m_tempNext = null;
			}
			for (VehicleData vehicle = firstVehicle; vehicle != null; vehicle = firstVehicle)
			{
				if (vehicle.Raycast(ray.origin, normalized, ref distance))
				{
					hitObject = vehicle;
					result = true;
				}
				firstVehicle = vehicle.m_tempNext;
				vehicle.m_tempNext = null;
			}
		}
		finally
		{
			m_gameState.ExitSimulationData();
		}
		if (result)
		{
			// distance now holds the value left by the candidate Raycast calls.
			hitPoint = ray.origin + normalized * distance;
		}
		return result;
	}

	/// <summary>
	/// Finds large objects near o. Divisions in o's bounds padded by 2048 are tested with a box
	/// grown by 2048 on x and z and the division's own m_minY and m_maxY, and only those passing
	/// o.CheckBounds contribute.
	/// </summary>
	public ObjectData GetLargeObjects(ObjectData o)
	{
		ObjectData result = null;
		ObjectData last = null;
		int minDivX = Mathf.Max(0, o.m_bounds.minX + 4194304 - 2048 >> 16);
		int maxDivX = Mathf.Min(127, o.m_bounds.maxX + 4194304 + 2048 >> 16);
		int minDivZ = Mathf.Max(0, o.m_bounds.minZ + 4194304 - 2048 >> 16);
		int maxDivZ = Mathf.Min(127, o.m_bounds.maxZ + 4194304 + 2048 >> 16);
		for (int i = minDivX; i <= maxDivX; i++)
		{
			for (int j = minDivZ; j <= maxDivZ; j++)
			{
				if (m_divisions[i, j].OverlapY(o.m_bounds.minY, o.m_bounds.maxY))
				{
					FixedBounds3D divisionBounds;
					divisionBounds.minX = (i << 16) - 4194304 - 2048;
					divisionBounds.minY = m_divisions[i, j].m_minY;
					divisionBounds.minZ = (j << 16) - 4194304 - 2048;
					divisionBounds.maxX = (i << 16) + -4128768 + 2048;
					divisionBounds.maxY = m_divisions[i, j].m_maxY;
					divisionBounds.maxZ = (j << 16) + -4128768 + 2048;
					if (o.CheckBounds(divisionBounds))
					{
						m_divisions[i, j].GetLargeObjects(ref result, ref last, o.m_bounds);
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// As GetLargeObjects(o), plus props in the covered slot cells of each passing division.
	/// </summary>
	public ObjectData GetObjects(ObjectData o)
	{
		ObjectData result = null;
		ObjectData last = null;
		int minDivX = Mathf.Max(0, o.m_bounds.minX + 4194304 - 2048 >> 16);
		int maxDivX = Mathf.Min(127, o.m_bounds.maxX + 4194304 + 2048 >> 16);
		int minDivZ = Mathf.Max(0, o.m_bounds.minZ + 4194304 - 2048 >> 16);
		int maxDivZ = Mathf.Min(127, o.m_bounds.maxZ + 4194304 + 2048 >> 16);
		for (int i = minDivX; i <= maxDivX; i++)
		{
			for (int j = minDivZ; j <= maxDivZ; j++)
			{
				if (m_divisions[i, j].OverlapY(o.m_bounds.minY, o.m_bounds.maxY))
				{
					FixedBounds3D divisionBounds;
					divisionBounds.minX = (i << 16) - 4194304 - 2048;
					divisionBounds.minY = m_divisions[i, j].m_minY;
					divisionBounds.minZ = (j << 16) - 4194304 - 2048;
					divisionBounds.maxX = (i << 16) + -4128768 + 2048;
					divisionBounds.maxY = m_divisions[i, j].m_maxY;
					divisionBounds.maxZ = (j << 16) + -4128768 + 2048;
					if (o.CheckBounds(divisionBounds))
					{
						m_divisions[i, j].GetLargeObjects(ref result, ref last, o.m_bounds);
						int minX = Mathf.Max(0, o.m_bounds.minX - (i << 16) + 4194304 - 2048 >> 13);
						int maxX = Mathf.Min(7, o.m_bounds.maxX - (i << 16) + 4194304 + 2048 >> 13);
						int minZ = Mathf.Max(0, o.m_bounds.minZ - (j << 16) + 4194304 - 2048 >> 13);
						int maxZ = Mathf.Min(7, o.m_bounds.maxZ - (j << 16) + 4194304 + 2048 >> 13);
						m_divisions[i, j].GetProps(ref result, ref last, minX, maxX, minZ, maxZ);
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Puts a vehicle in the division under its position, clamped to the grid.
	/// </summary>
	public void AddVehicle(VehicleData vehicle)
	{
		int divX = Mathf.Clamp(vehicle.m_position.x + 4194304 >> 16, 0, 127);
		int divZ = Mathf.Clamp(vehicle.m_position.z + 4194304 >> 16, 0, 127);
		AddVehicle(vehicle, divX, divZ);
	}

	public void AddVehicle(VehicleData vehicle, int divX, int divZ)
	{
		m_divisions[divX, divZ].AddVehicle(vehicle);
	}

	/// <summary>
	/// Removes a vehicle and each trailer behind it. m_trailer is read while the vehicle is locked
	/// and before RemoveVehicle runs, and the loop then moves on to that trailer.
	/// </summary>
	public void RemoveVehicle(VehicleData vehicle)
	{
		do
		{
			while (!Monitor.TryEnter(vehicle, GameState.SYNCHRONIZE_TIMEOUT))
			{
			}
			VehicleData trailer;
			try
			{
				trailer = vehicle.m_trailer;
				vehicle.RemoveVehicle();
			}
			finally
			{
				Monitor.Exit(vehicle);
			}
			vehicle = trailer;
		}
		while (vehicle != null);
	}

	/// <summary>
	/// Sets m_forceUpdate and queues the vehicle. The membership test runs once without the lock,
	/// so an already queued vehicle skips locking, and again under the lock before linking.
	/// </summary>
	public void ForceUpdate(VehicleData vehicle)
	{
		vehicle.m_forceUpdate = true;
		if (vehicle.m_nextUpdated == null && m_lastUpdatedVehicle != vehicle)
		{
			while (!Monitor.TryEnter(m_vehicleUpdateLock, GameState.SYNCHRONIZE_TIMEOUT))
			{
			}
			try
			{
				if (vehicle.m_nextUpdated == null && m_lastUpdatedVehicle != vehicle)
				{
					vehicle.m_nextUpdated = m_firstUpdatedVehicle;
					m_firstUpdatedVehicle = vehicle;
					if (m_lastUpdatedVehicle == null)
					{
						m_lastUpdatedVehicle = vehicle;
					}
				}
			}
			finally
			{
				Monitor.Exit(m_vehicleUpdateLock);
			}
		}
	}

	public void AddCharacter(CharacterData character)
	{
		// The division comes from m_frameData2.m_position, the same position UpdateGameObjects
		// uses for distance tests.
		int divX = Mathf.Clamp(character.m_frameData2.m_position.x + 4194304 >> 16, 0, 127);
		int divZ = Mathf.Clamp(character.m_frameData2.m_position.z + 4194304 >> 16, 0, 127);
		AddCharacter(character, divX, divZ);
	}

	public void AddCharacter(CharacterData character, int divX, int divZ)
	{
		m_divisions[divX, divZ].AddCharacter(character);
	}

	/// <summary>
	/// Locks the character itself while RemoveCharacter runs.
	/// </summary>
	public void RemoveCharacter(CharacterData character)
	{
		while (!Monitor.TryEnter(character, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			character.RemoveCharacter();
		}
		finally
		{
			Monitor.Exit(character);
		}
	}

	/// <summary>
	/// Like GetProps but for character slot cells, with padding of 512 instead of 2048.
	/// </summary>
	public CharacterData GetCharacters(FixedBounds3D bounds)
	{
		CharacterData result = null;
		CharacterData last = null;
		int minDivX = Mathf.Max(0, bounds.minX + 4194304 - 512 >> 16);
		int maxDivX = Mathf.Min(127, bounds.maxX + 4194304 + 512 >> 16);
		int minDivZ = Mathf.Max(0, bounds.minZ + 4194304 - 512 >> 16);
		int maxDivZ = Mathf.Min(127, bounds.maxZ + 4194304 + 512 >> 16);
		for (int i = minDivX; i <= maxDivX; i++)
		{
			for (int j = minDivZ; j <= maxDivZ; j++)
			{
				int minX = Mathf.Max(0, bounds.minX - (i << 16) + 4194304 - 512 >> 13);
				int maxX = Mathf.Min(7, bounds.maxX - (i << 16) + 4194304 + 512 >> 13);
				int minZ = Mathf.Max(0, bounds.minZ - (j << 16) + 4194304 - 512 >> 13);
				int maxZ = Mathf.Min(7, bounds.maxZ - (j << 16) + 4194304 + 512 >> 13);
				m_divisions[i, j].GetCharacters(ref result, ref last, minX, maxX, minZ, maxZ);
			}
		}
		return result;
	}

	/// <summary>
	/// Gathers props from slot cells only; large objects are not included.
	/// </summary>
	public ObjectData GetProps(FixedBounds3D bounds)
	{
		ObjectData result = null;
		ObjectData last = null;
		int minDivX = Mathf.Max(0, bounds.minX + 4194304 - 2048 >> 16);
		int maxDivX = Mathf.Min(127, bounds.maxX + 4194304 + 2048 >> 16);
		int minDivZ = Mathf.Max(0, bounds.minZ + 4194304 - 2048 >> 16);
		int maxDivZ = Mathf.Min(127, bounds.maxZ + 4194304 + 2048 >> 16);
		for (int i = minDivX; i <= maxDivX; i++)
		{
			for (int j = minDivZ; j <= maxDivZ; j++)
			{
				int minX = Mathf.Max(0, bounds.minX - (i << 16) + 4194304 - 2048 >> 13);
				int maxX = Mathf.Min(7, bounds.maxX - (i << 16) + 4194304 + 2048 >> 13);
				int minZ = Mathf.Max(0, bounds.minZ - (j << 16) + 4194304 - 2048 >> 13);
				int maxZ = Mathf.Min(7, bounds.maxZ - (j << 16) + 4194304 + 2048 >> 13);
				m_divisions[i, j].GetProps(ref result, ref last, minX, maxX, minZ, maxZ);
			}
		}
		return result;
	}

	/// <summary>
	/// Searches only the slot cell under pos and returns the first prop within 32 units on x and z
	/// and 256 on y, or null. Example: pos x 0, z 8192 checks division (64, 64), slot 8.
	/// </summary>
	public PropData GetProp(FixedVector3D pos)
	{
		int divX = Mathf.Clamp(pos.x + 4194304 >> 16, 0, 127);
		int divZ = Mathf.Clamp(pos.z + 4194304 >> 16, 0, 127);
		if (m_divisions[divX, divZ].m_propSlots != null)
		{
			int slot = pos.z >> 10 & 56 | pos.x >> 13 & 7;
			for (PropData propData = m_divisions[divX, divZ].m_propSlots[slot]; propData != null; propData = propData.m_nextInSlot)
			{
				if (propData.m_position.x >= pos.x - 32 && propData.m_position.x <= pos.x + 32 && propData.m_position.y >= pos.y - 256 && propData.m_position.y <= pos.y + 256 && propData.m_position.z >= pos.z - 32 && propData.m_position.z <= pos.z + 32)
				{
					return propData;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Runs two per-division passes each frame. The first calls SimulationTick2 on 64 divisions
	/// spread over the map; the second calls SimulationTick on 1024 divisions, one column per
	/// 16-column block in each row, under that division's lock. One seed is threaded through every
	/// call by reference.
	/// </summary>
	public void SimulationTick(uint frame)
	{
		ulong seed = FixedMath.CalculateSeed((int)frame);
		for (int i = 0; i < 64; i++)
		{
			// index is (frame & 255) * 64 + i. Its even bits form divX and its odd bits divZ, each
			// in reversed order, so one frame's 64 divisions are scattered and every division is
			// visited once per 256 frames. Example: frame 0, i 1 gives divX 64, divZ 0; i 2 gives
			// divX 0, divZ 64.
			int index = ((int)frame & 255) << 6 | i;
			int divX = (index & 1) << 6 | (index & 4) << 3 | (index & 16) | (index & 64) >> 3 | (index & 256) >> 6 | (index & 1024) >> 9 | (index & 4096) >> 12;
			int divZ = (index & 2) << 5 | (index & 8) << 2 | (index & 32) >> 1 | (index & 128) >> 4 | (index & 512) >> 7 | (index & 2048) >> 10 | (index & 8192) >> 13;
			// WaitIfNeeded is called before every division in both passes.
			m_gameState.WaitIfNeeded();
			MapDivision division = m_divisions[divX, divZ];
			division.SimulationTick2(m_gameState, frame, divX, divZ, ref seed);
		}
		// Within each 16-column block, even blocks take column offset and odd blocks column 15 -
		// offset, so all 128 columns are covered every 16 frames. Example: frame 3 picks columns
		// 3, 28, 35, 60 and so on.
		int offset = (int)frame & 15;
		for (int j = 0; j < 128; j++)
		{
			for (int k = 0; k < 8; k++)
			{
				int divX = ((k & 1) == 0) ? (k << 4) + offset : ((k << 4) + 15 - offset);
				int divZ = j;
				m_gameState.WaitIfNeeded();
				MapDivision division = m_divisions[divX, divZ];
				while (!Monitor.TryEnter(division, GameState.SYNCHRONIZE_TIMEOUT))
				{
				}
				try
				{
					division.SimulationTick(m_gameState, frame, divX, divZ, ref seed);
				}
				finally
				{
					Monitor.Exit(division);
				}
			}
		}
	}

	/// <summary>
	/// Zeroes the city totals and the six group records, then hands every object to owner. The
	/// first pass clears m_owner on all large objects, so in the second pass the null check fires
	/// once per object even when it is listed in several divisions, and AddBuildingToCity runs once
	/// per building. Roads also pass owner to lanes whose type mask includes trams or trolleys, and
	/// every prop gets owner directly.
	/// </summary>
	public void ResetOwners(OwnerBase owner)
	{
		CityData cityData = m_gameState.m_cityManager.m_cityData;
		cityData.m_totalHomeCount = 0;
		cityData.m_totalWorkPlaceCount = 0;
		cityData.m_totalLeisureCount = 0;
		cityData.m_totalFreeHomesCount = 0;
		cityData.m_totalFreeWorkPlacesCount = 0;
		for (int i = 0; i < 6; i++)
		{
			cityData.m_groupData[i].m_homeCount = 0;
			cityData.m_groupData[i].m_workPlaceCount = 0;
			cityData.m_groupData[i].m_leisureCount = 0;
			cityData.m_groupData[i].m_freeHomesCount = 0;
			cityData.m_groupData[i].m_freeWorkPlacesCount = 0;
		}
		for (int j = 0; j <= 127; j++)
		{
			for (int k = 0; k <= 127; k++)
			{
				int largeObjectNum = m_divisions[j, k].m_largeObjectNum;
				ObjectData[] largeObjects = m_divisions[j, k].m_largeObjects;
				for (int l = 0; l < largeObjectNum; l++)
				{
					ObjectData objectData = largeObjects[l];
					objectData.m_owner = null;
				}
			}
		}
		for (int m = 0; m <= 127; m++)
		{
			for (int n = 0; n <= 127; n++)
			{
				int largeObjectNum = m_divisions[m, n].m_largeObjectNum;
				ObjectData[] largeObjects = m_divisions[m, n].m_largeObjects;
				for (int index = 0; index < largeObjectNum; index++)
				{
					ObjectData objectData = largeObjects[index];
					if (objectData.m_owner == null)
					{
						objectData.m_owner = owner;
						if (objectData is RoadData)
						{
							RoadData roadData = (RoadData)objectData;
							for (int lane = 0; lane < roadData.m_lanes.Length; lane++)
							{
								if ((roadData.m_lanes[lane].m_typeMask & RoadLane.Trams) != 0)
								{
									roadData.m_lanes[lane].m_tramOwner = owner;
								}
								if ((roadData.m_lanes[lane].m_typeMask & RoadLane.Trolleys) != 0)
								{
									roadData.m_lanes[lane].m_trolleyOwner = owner;
								}
							}
						}
						else if (objectData is BuildingData)
						{
							BuildingData buildingData = (BuildingData)objectData;
							buildingData.AddBuildingToCity();
						}
					}
				}
				PropData[] propSlots = m_divisions[m, n].m_propSlots;
				if (propSlots != null)
				{
					for (int slot = 0; slot < 64; slot++)
					{
						PropData propData = propSlots[slot];
						while (propData != null)
						{
							propData.m_owner = owner;
							propData = propData.m_nextInSlot;
						}
					}
				}
			}
		}
	}
}
