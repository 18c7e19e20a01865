/*
 * Interactive tool that previews and commits new roads and tracks, and adds tram or trolley use to
 * lanes of existing roads. Each frame LateUpdate casts the mouse ray at roads and then at terrain,
 * and rebuilds a preview from reusable temporary objects: the drawn road m_road, a start and an
 * end junction, and up to two pieces of each existing road that the start or end point cuts, while
 * the originals are hidden. OnGUI turns clicks into fixed points through TryFinishTool.
 * CheckErrors, CheckRoadShape and CheckCollisions set errors and the price. FinishRoad or
 * FinishTram submit the visible temporaries as one action group, replace them with fresh instances
 * and set the action manager's local lock. Shared world data is only read or changed between
 * EnterSimulationData and ExitSimulationData.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Most state hangs on m_fixedCount: 0 means the cursor only hovers, 1 means a start point is
/// placed, and higher values count clicked control points in m_positions. Tram and Trolley types
/// skip that sequence; they connect lanes of existing roads, with m_startCollider and the start
/// lane indices remembering the previous connection.
/// </summary>
public class RoadTool : ToolBaseAnchored {
	/// <summary>
	/// Height offset for new points, in fixed-point units of 1/1024 world unit. The level keys move
	/// it by 4096 (4 units), and SetElevation clamps it to ±61440 (±60 units).
	/// </summary>
	public int m_elevation;
	public GameObject m_heightIndicator;
	public AudioClip m_buildSound;
	public AudioClip m_clickSound;
	public AudioClip m_cancelSound;
	public AudioClip m_errorSound;
	public AudioClip m_elevationSound;
	
	private Camera m_mainCamera;
	/// <summary>
	/// Control points of the road being drawn, in world units. Entries below m_fixedCount are
	/// clicked points; the entry at m_fixedCount, when present, follows the mouse. The initial
	/// capacity is 256 / 8 = 32, and AddPosition doubles it when full.
	/// </summary>
	private Vector3[] m_positions;
	/// <summary>
	/// Number of valid entries in m_positions: either m_fixedCount, or m_fixedCount + 1 once the
	/// live mouse point has been appended.
	/// </summary>
	private int m_positionCount;
	private int m_fixedCount;
	/// <summary>
	/// The road being drawn, rebuilt from m_positions by updateRoadData, with its end links set to
	/// m_startJunction and m_endJunction. FinishRoad hands the visible instance to an
	/// AddObjectAction and allocates a new one, so references to it held elsewhere go stale after a
	/// finish.
	/// </summary>
	[System.NonSerialized]
	public RoadData m_road;

	/// <summary>
	/// Existing road under the cursor. After the start is placed, it may instead be one of the
	/// start pieces when the cursor is over the road the start point cut.
	/// </summary>
	[System.NonSerialized]
	private RoadData m_roadCollider;
	/// <summary>
	/// Road that the start point was placed on, captured by AddStartPoint. In tram or trolley mode,
	/// it is the road of the last connected lane, so the next connection continues from it.
	/// </summary>
	[System.NonSerialized]
	private RoadData m_startCollider;
	[System.NonSerialized]
	private JunctionData m_junctionCollider;
	[System.NonSerialized]
	private JunctionData m_startJunctionCollider;

	/// <summary>
	/// Temporary start junction. It is a dead end from InitSingleJunction, a new three-way junction
	/// inside a road cut by SplitRoad, or a copy of an existing junction with the new road added by
	/// ExpandJunction.
	/// </summary>
	[System.NonSerialized]
	private JunctionData m_startJunction;
	[System.NonSerialized]
	private JunctionData m_endJunction;
	/// <summary>
	/// Pieces of the road cut at the start point (1 before the cut, 2 after), or copies of roads
	/// next to a junction being changed. In tram mode startRoad1 is a copy of a hovered road. Each
	/// one that is visible at finish is submitted.
	/// </summary>
	[System.NonSerialized]
	private RoadData m_startRoad1;
	[System.NonSerialized]
	private RoadData m_startRoad2;
	/// <summary>
	/// Same roles as the start pieces, for the end point.
	/// </summary>
	[System.NonSerialized]
	private RoadData m_endRoad1;
	[System.NonSerialized]
	private RoadData m_endRoad2;

	private ObjectManager m_objectManager;
	private ActionManager m_actionManager;
	private TerrainManager m_terrainManager;

	[System.NonSerialized]
	public RoadTypeDataStore.RoadTypeInfo m_typeInfo;
	/// <summary>
	/// Editable copy of the selected type, cached per type info in m_types, so lane count and
	/// toggles survive switching to another type and back.
	/// </summary>
	[System.NonSerialized]
	private RoadType m_type;
	
	/// <summary>
	/// Construction cost in internal units. The money check and the price shown divide it by 100
	/// after applying the spend multiplier.
	/// </summary>
	private long m_price;
	/// <summary>
	/// Length of the previewed road in fixed-point units; GetToolTip shifts it right by 10 for
	/// display.
	/// </summary>
	private int m_length;

	/// <summary>
	/// True when the cursor is within 12 units of the last fixed point, or when a length limit pins
	/// the end there. A click in this state finishes the road at that point.
	/// </summary>
	private bool m_mouseOverEnd;
	private Dictionary<RoadTypeDataStore.RoadTypeInfo, RoadType> m_types;
	/// <summary>
	/// Set only in editor mode while the ignore-bridges key is held. It stops CheckRoadShape from
	/// marking bridges or tunnels on m_road, and stops CheckJunctionShape from doing so on new
	/// junctions.
	/// </summary>
	private bool m_ignoreBridge;
	
	/// <summary>
	/// Whether the last preview pass hit a road or the terrain; TryFinishTool ignores clicks when
	/// it is false.
	/// </summary>
	private bool m_raycast;
	/// <summary>
	/// Lane of the hovered road chosen for tram or trolley use, and its paired lane in the other
	/// direction; -1 means none.
	/// </summary>
	private int m_currentLaneIndex;
	private int m_currentLaneIndex2;
	/// <summary>
	/// Lanes of m_startCollider from the last connection. LateUpdateTram may swap the pair so the
	/// chosen lane leads into the junction being connected.
	/// </summary>
	private int m_startLaneIndex;
	private int m_startLaneIndex2;

	[System.NonSerialized]
	private GameObject m_heightIndicatorInstance;

	public override bool showPreview {get{return true;}}
	public RoadTypeDataStore.RoadTypeInfo CurrentTypeInfo {get{return m_typeInfo;}}
	public RoadType CurrentType {get{return m_type;}}
	
	public override void RefreshAssetBrowser() {
		m_assetBrowser.ReplaceDataStores(DataStoreManager.roadTypeDataStores);
	}

	protected override void Awake() {
		base.Awake();
		m_mainCamera = GameObject.FindGameObjectWithTag("MainCamera").GetComponent<Camera>();
		// Room for 32 control points before AddPosition has to grow the array.
		m_positions = new Vector3[256 / 8];
		m_startJunction = new JunctionData();
		m_startJunction.m_gameState = m_gameState;
		m_endJunction = new JunctionData();
		m_endJunction.m_gameState = m_gameState;
		m_startRoad1 = new RoadData();
		m_startRoad1.m_gameState = m_gameState;
		m_startRoad2 = new RoadData();
		m_startRoad2.m_gameState = m_gameState;
		m_endRoad1 = new RoadData();
		m_endRoad1.m_gameState = m_gameState;
		m_endRoad2 = new RoadData();
		m_endRoad2.m_gameState = m_gameState;
		m_road = new RoadData();
		m_road.m_gameState = m_gameState;
		// Cache of edited RoadType copies keyed by type info; SetTypeInfo fills it and reuses
		// entries.
		m_types = new Dictionary<RoadTypeDataStore.RoadTypeInfo, RoadType>();
		m_objectManager = m_gameState.GetComponent<ObjectManager>();
		m_actionManager = m_gameState.GetComponent<ActionManager>();
		m_terrainManager = m_gameState.GetComponent<TerrainManager>();
	}
	
	/// <summary>
	/// Input runs only after the game has started, and only the first matching binding in the chain
	/// is handled per event. Mouse actions also need m_enableMouseInput, while the elevation and
	/// bridge keys do not.
	/// </summary>
	void OnGUI() {
		if (!m_gameState.m_gameStarted) {
			return;
		}
		
		Event current = Event.current;
		
		// Tram and trolley modes also act on release of the primary button, so press, drag and
		// release connects the lane under the press to the lane under the release.
		if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.ToolActionPrimary, current) ||
		    ((m_type.m_type == RoadType.Type.Tram || m_type.m_type == RoadType.Type.Trolley) &&
			SettingsManager.GetKeyUp(SettingsManager.InputKeyType.ToolActionPrimary, current))) {
			if (m_toolsController.m_enableMouseInput) {
				TryFinishTool();
			}
		}
		else if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.ToolActionSecondary, current) ) {
			if (m_toolsController.m_enableMouseInput) {
				// In the editor, a secondary click with nothing placed over an existing road picks
				// that road's type and its exact RoadType, reset from the road through
				// SetTypeInfo.
				if (SessionData.m_editorMode) {
					if (m_fixedCount == 0 && m_roadCollider != null) {
						m_assetBrowser.SetSelected(m_roadCollider.m_typeInfo.m_name);
						m_assetBrowser.ResetPreview();
						SetTypeInfo(m_roadCollider.m_typeInfo, m_roadCollider.m_type);
						m_gameState.m_localPlayer.PlayFeedbackSound(m_clickSound);
						return;
					}
				}
				// With two or more fixed points, a secondary click removes the last fixed point.
				// positionCount drops only when a live point was appended. Example: fixed 3, count
				// 4 becomes fixed 2, count 3, and the slot at index 2 becomes the live point again
				// on the next frame.
				if (m_fixedCount >= 2) {
					if (m_positionCount > m_fixedCount) {
						--m_positionCount;
					}
					--m_fixedCount;
					m_gameState.m_localPlayer.PlayFeedbackSound(m_cancelSound);
				}
				else {
					// With at most one fixed point the whole preview is dropped but the elevation
					// is kept; the cancel sound plays only when a start point existed.
					if (m_fixedCount >= 1) {
						m_gameState.m_localPlayer.PlayFeedbackSound(m_cancelSound);
					}
					ClearImplementation(false);
				}
			}
		}
		else if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.ToolLevelUp, current)) {
			// Each key press moves the height by 4 world units; the sound plays only when
			// SetElevation reports a change, so nothing plays at the ±60 limit.
			if (SetElevation(m_elevation + 4096)) {
				m_gameState.m_localPlayer.PlayFeedbackSound(m_elevationSound);
			}
		}
		else if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.ToolLevelDown, current)) {
			if (SetElevation(m_elevation - 4096)) {
				m_gameState.m_localPlayer.PlayFeedbackSound(m_elevationSound);
			}
		}
		else if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.ToolIgnoreBridges, current)) {
			if (SessionData.m_editorMode) {
				m_ignoreBridge = true;
			}
		}
		else if (SettingsManager.GetKeyUp(SettingsManager.InputKeyType.ToolIgnoreBridges, current)) {
			m_ignoreBridge = false;
		}
	}

	/// <summary>
	/// Returns true only when the clamped value differs from the current one. The height indicator
	/// exists only while the elevation is nonzero. It is created with zero scale and parented to
	/// the HUD object, and LateUpdateRoad sizes and places it each frame.
	/// </summary>
	public bool SetElevation(int elevation) {
		elevation = Mathf.Clamp(elevation, -61440, 61440);
		if (elevation != m_elevation) {
			m_elevation = elevation;
			if (elevation == 0) {
				if (m_heightIndicatorInstance != null) {
					Destroy(m_heightIndicatorInstance);
					m_heightIndicatorInstance = null;
				}
			}
			else if (m_heightIndicatorInstance == null) {
				m_heightIndicatorInstance = (GameObject)Object.Instantiate(m_heightIndicator);
				m_heightIndicatorInstance.transform.parent = GameObject.FindGameObjectWithTag("GameHUD").transform;
				m_heightIndicatorInstance.transform.localScale = Vector3.zero;
			}
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// Does nothing while the local action lock is held. It reruns LateUpdate inside the simulation
	/// lock first, so the click acts on a preview that matches the current cursor rather than the
	/// last frame's.
	/// </summary>
	private void TryFinishTool() {
		if (m_actionManager.GetLocalLock()) {
			return;
		}
		
		m_gameState.EnterSimulationData();
		
		try {
			LateUpdate();
		
			if (m_raycast) {
				if (m_type.m_type == RoadType.Type.Tram || m_type.m_type == RoadType.Type.Trolley) {
					if (m_errorCount == 0) {
						// The same road with the same lane pair as the last connection is ignored,
						// so a release over the press position adds nothing.
						if (m_roadCollider == m_startCollider && m_currentLaneIndex == m_startLaneIndex && m_currentLaneIndex2 == m_startLaneIndex2) {
						}
						else {
							// Finish
							
							int flag = m_type.m_type == RoadType.Type.Tram ? RoadLane.Trams : RoadLane.Trolleys;
							
							// Kept before FinishTram clears the collider fields, so the road just
							// used can become the start of the next connection.
							RoadData roadCollider = m_roadCollider;
							
							bool buildSound = false;
							// The build sound plays when a chosen lane on the hovered road still
							// lacks the flag; otherwise the connection only adds a lane
							// destination and the click sound plays.
							if (m_junctionCollider == null && m_roadCollider != null) {
								if (m_roadCollider.m_lanes != null && m_roadCollider.m_lanes.Length > m_currentLaneIndex && m_roadCollider.m_lanes.Length > m_currentLaneIndex2) {
									if (m_currentLaneIndex != -1 && (m_roadCollider.m_lanes[m_currentLaneIndex].m_typeMask & flag) == 0) {
										buildSound = true;
									}
									if (m_currentLaneIndex2 != -1 && (m_roadCollider.m_lanes[m_currentLaneIndex2].m_typeMask & flag) == 0) {
										buildSound = true;
									}
								}
							}
							else {
								buildSound = true;
							}
							if (buildSound) {
								m_gameState.m_localPlayer.PlayFeedbackSound(m_buildSound);
							}
							else {
								m_gameState.m_localPlayer.PlayFeedbackSound(m_clickSound);
							}
							FinishTram(flag);
							
							// Chains connections: the lanes and road just connected become the
							// start for the next press and release.
							m_startLaneIndex = m_currentLaneIndex;
							m_startLaneIndex2 = m_currentLaneIndex2;
							m_startCollider = roadCollider;
						}
					}
					else {
						m_gameState.m_localPlayer.PlayFeedbackSound(m_errorSound);
					}
				}
				else if (m_mouseOverEnd) {
					// Finish
					if (m_errorCount == 0 && m_fixedCount >= 2) {
						// Finishing at the last fixed point needs at least the start and one more
						// fixed point; with only the start, LateUpdateRoad has already set
						// RoadIsEmpty.
						m_gameState.m_localPlayer.PlayFeedbackSound(m_buildSound);
						m_toolsController.EmitParticles(m_toolsController.m_constructDust, m_road, 1000);
						FinishRoad();
					}
					else {
						m_gameState.m_localPlayer.PlayFeedbackSound(m_errorSound);
					}
				}
				else if (m_fixedCount == 0) {
					if (m_errorCount == 0) {
						// Create
						m_gameState.m_localPlayer.PlayFeedbackSound(m_clickSound);
						AddStartPoint();
					}
					else {
						m_gameState.m_localPlayer.PlayFeedbackSound(m_errorSound);
					}
				}
				else if (m_roadCollider != null || m_junctionCollider != null) {
					if (m_errorCount == 0) {
						// Finish
						++m_fixedCount;
						m_gameState.m_localPlayer.PlayFeedbackSound(m_buildSound);
						m_toolsController.EmitParticles(m_toolsController.m_constructDust, m_road, 1000);
						FinishRoad();
					}
					else {
						m_gameState.m_localPlayer.PlayFeedbackSound(m_errorSound);
					}
				}
				else if (m_fixedCount <= 16) {
					m_gameState.m_localPlayer.PlayFeedbackSound(m_clickSound);
					++m_fixedCount;
				}
			}
		}
		finally {
			m_gameState.ExitSimulationData();
		}
	}

	/// <summary>
	/// Only the first point moves the hovered road or junction into the start slots. The hover
	/// fields are cleared, so the next frame resolves the hover again without confusing it with the
	/// start.
	/// </summary>
	public void AddStartPoint() {
		++m_fixedCount;
		if (m_fixedCount == 1) {
			m_startCollider = m_roadCollider;
			m_startJunctionCollider = m_junctionCollider;
			m_roadCollider = null;
			m_junctionCollider = null;
		}
	}
	
	/// <summary>
	/// Commits a tram or trolley lane preview built by LateUpdateTram or RemoveRoadFlag, and does
	/// nothing unless startRoad1 is visible. Length statistics count endRoad1 when a junction
	/// connection was built, else startRoad1.
	/// </summary>
	private void FinishTram(int flag) {
		if (!m_startRoad1.m_visible) {
			return;
		}

		if (m_endRoad1.m_visible) {
			StatManager.Lock();
			try {
				StatManager.Array roadLength = StatManager.Get<StatManager.Array>("road-build-length");
				StatManager.Array roadLengthLast = StatManager.Get<StatManager.Array>("road-build-length-last");
				roadLength.Get<StatManager.Long>(string.Empty).Modify(false, m_endRoad1.m_length);
				roadLengthLast.Get<StatManager.Long>(string.Empty).Modify(true, m_endRoad1.m_length);
				if (flag == RoadLane.Trams) {
					roadLength.Get<StatManager.Long>("tram").Modify(false, m_endRoad1.m_length);
					roadLengthLast.Get<StatManager.Long>("tram").Modify(true, m_endRoad1.m_length);
				}
				else if (flag == RoadLane.Trolleys) {
					roadLength.Get<StatManager.Long>("trolley").Modify(false, m_endRoad1.m_length);
					roadLengthLast.Get<StatManager.Long>("trolley").Modify(true, m_endRoad1.m_length);
				}
			}
			finally {
				StatManager.Unlock();
			}
		}
		else {
			StatManager.Lock();
			try {
				StatManager.Array roadLength = StatManager.Get<StatManager.Array>("road-build-length");
				StatManager.Array roadLengthLast = StatManager.Get<StatManager.Array>("road-build-length-last");
				roadLength.Get<StatManager.Long>(string.Empty).Modify(false, m_startRoad1.m_length);
				roadLengthLast.Get<StatManager.Long>(string.Empty).Modify(true, m_startRoad1.m_length);
				if (flag == RoadLane.Trams) {
					roadLength.Get<StatManager.Long>("tram").Modify(false, m_startRoad1.m_length);
					roadLengthLast.Get<StatManager.Long>("tram").Modify(true, m_startRoad1.m_length);
				}
				else if (flag == RoadLane.Trolleys) {
					roadLength.Get<StatManager.Long>("trolley").Modify(false, m_startRoad1.m_length);
					roadLengthLast.Get<StatManager.Long>("trolley").Modify(true, m_startRoad1.m_length);
				}
			}
			finally {
				StatManager.Unlock();
			}
		}
		
		// Everything below runs in one action group. Only the visible road pieces are submitted,
		// as lane-flag updates; the start junction preview is dropped by allocating a new one.
		m_actionManager.BeginGroup(m_gameState.m_localPlayer);
		try {
			m_startCollider = null;
			m_roadCollider = null;
			m_startJunctionCollider = null;
			m_junctionCollider = null;
			
			if (m_startJunction.m_visible) {
				m_startJunction = new JunctionData();
				m_startJunction.m_gameState = m_gameState;
			}
			if (m_startRoad1.m_visible) {
				m_actionManager.AddAction(new UpdateLaneFlagAction(m_startRoad1, m_gameState.m_localPlayer, flag));
				m_startRoad1 = new RoadData();
				m_startRoad1.m_gameState = m_gameState;
			}
			if (m_endRoad1.m_visible) {
				m_actionManager.AddAction(new UpdateLaneFlagAction(m_endRoad1, m_gameState.m_localPlayer, flag));
				m_endRoad1 = new RoadData();
				m_endRoad1.m_gameState = m_gameState;
			}
		
			// The elevation goes back to zero after a lane connection, unlike a secondary-click
			// cancel.
			m_positionCount = 0;
			m_fixedCount = 0;
			SetElevation(0);
			m_mouseOverEnd = false;
		}
		finally {
			// Set in finally, so the local lock holds even if building an action throws;
			// LateUpdate and TryFinishTool return early while it is set.
			m_actionManager.SetLocalLock();
			m_actionManager.EndGroup(m_gameState.m_localPlayer);
		}
	}
	
	/// <summary>
	/// Runs only after the game has started, with a type selected, and while the local lock is
	/// clear. It then dispatches to the tram or road preview.
	/// </summary>
	void LateUpdate() {
		if (!m_gameState.m_gameStarted) {
			return;
		}
		if (m_actionManager.GetLocalLock() || m_type == null) {
			return;
		}
	
		// An objectID of 0 is treated throughout as not in the world (hover hits with it are
		// discarded), so any start or hover reference that lost its ID drops the whole selection.
		// The hovered road is exempt when it is one of the tool's own start pieces, which this
		// check would otherwise discard every frame.
		if (m_startCollider != null && m_startCollider.m_objectID == 0) {
			ClearImplementation(false);
		}
		if (m_roadCollider != null && m_roadCollider.m_objectID == 0 && m_roadCollider != m_startRoad1 && m_roadCollider != m_startRoad2) {
			ClearImplementation(false);
		}
		if (m_startJunctionCollider != null && m_startJunctionCollider.m_objectID == 0) {
			ClearImplementation(false);
		}
		if (m_junctionCollider != null && m_junctionCollider.m_objectID == 0) {
			ClearImplementation(false);
		}

		if (m_type.m_type == RoadType.Type.Tram || m_type.m_type == RoadType.Type.Trolley) {
			LateUpdateTram();
		}
		else {
			LateUpdateRoad();
		}
	}
	
	/// <summary>
	/// Builds the tram or trolley preview for the lane under the cursor. With a previous connection
	/// on another road, it tries to join the two lanes through their shared junction, adding a lane
	/// destination; otherwise it only marks lanes on a copy of the hovered road. The price and
	/// length come from lanes that gain the flag.
	/// </summary>
	void LateUpdateTram() {
		Vector3 mousePosition = Input.mousePosition;
		Ray mouseRay = m_mainCamera.ScreenPointToRay(mousePosition);
		
		RoadData old = m_roadCollider;
		JunctionData oldJunction = m_junctionCollider;
		
		m_raycast = false;
		object collider;
		Vector3 point;
		// Roads are tried first, limited to 20000 units and to the Roads layer only when the
		// camera renders it (<< binds tighter than &). Terrain is the fallback up to 100000 units,
		// and its collider is resolved below like a road hit.
		m_raycast = m_gameState.m_objectManager.Raycast(mouseRay, out collider, out point, 20000, 1 << LayerMask.NameToLayer("Roads") & m_mainCamera.cullingMask);
		if (!m_raycast) {
			RaycastHit hitInfo;
			m_raycast = Physics.Raycast(mouseRay, out hitInfo, 100000, 1 << LayerMask.NameToLayer("Terrain"));
			collider = hitInfo.collider;
			point = hitInfo.point;
		}
		
		// Price and length are rebuilt from zero on every pass, so values from the previous frame
		// never accumulate.
		m_price = 0;
		m_length = 0;
		
		m_gameState.EnterSimulationData();
		
		try {
			if (m_raycast) {
				setError(null, null, ToolError.NoError, Vector3.zero);
				
				ObjectData od;
				// A hit can be a Unity collider, whose MapObject is on the object or its parent,
				// or an ObjectData returned directly by the object manager.
				Component c = collider as Component;
				if (c != null) {
					MapObject mapObject = c.GetComponent<MapObject>();
					if (mapObject == null && c.transform.parent != null) {
						mapObject = c.transform.parent.GetComponent<MapObject>();
					}
					od = mapObject == null ? null : mapObject.m_objectData;
				}
				else {
					od = collider as ObjectData;
				}
				if (od != null && od.m_objectID == 0) {
					od = null;
				}
				
				m_roadCollider = od is RoadData ? (RoadData)od : null;
				m_junctionCollider = od is JunctionData ? (JunctionData)od : null;

				// The start junction is never treated as a hover target, so the end cannot
				// collapse onto the start.
				if (m_junctionCollider == m_startJunctionCollider) {
					m_junctionCollider = null;
				}

				// Every temporary is hidden and rebuilt below. startRoad1 stays visible only while
				// both a start road and a hovered road exist.
				SetIsVisible(m_startJunction, false);
				SetIsVisible(m_startRoad1, m_startCollider != null && m_roadCollider != null);
				SetIsVisible(m_startRoad2, false);
				SetIsVisible(m_endJunction, false);
				SetIsVisible(m_endRoad1, false);
				SetIsVisible(m_endRoad2, false);
				
				if (m_roadCollider != null) {
					int ci = 0;
					float fpDistance = -1;
					// Picks the lane nearest the hit point among lanes of the allowed kinds,
					// excluding parking and sidewalk lanes. Trams may use car, tram, platform and
					// pedestrian lanes; trolleys only car and trolley lanes.
					if (m_type.m_type == RoadType.Type.Tram) {
						PlacementTool.GetClosestRoadPosition(m_roadCollider, point, RoadLane.Cars | RoadLane.Trams | RoadLane.Platform | RoadLane.Pedestrian, RoadLane.Parking | RoadLane.Sidewalk, ref m_currentLaneIndex, ref ci, ref fpDistance);
					}
					else {
						PlacementTool.GetClosestRoadPosition(m_roadCollider, point, RoadLane.Cars | RoadLane.Trolleys, RoadLane.Parking | RoadLane.Sidewalk, ref m_currentLaneIndex, ref ci, ref fpDistance);
					}
					// Lanes 0..A-1 run one way and A..A+B-1 the other, so a lane's partner is the
					// mirror index A+B-1-i. Example: A=2, B=2 pairs lane 0 with 3 and lane 1 with
					// 2. A lane below A gets a partner only if the mirror lands in the B range (i
					// < B).
					m_currentLaneIndex2 = -1;
					if (m_currentLaneIndex != -1 && m_type.m_laneCountB != 0) {
						if (m_currentLaneIndex < m_roadCollider.m_type.m_laneCountA) {
							if (m_currentLaneIndex < m_roadCollider.m_type.m_laneCountB) {
								m_currentLaneIndex2 = m_roadCollider.m_type.m_laneCountA + m_roadCollider.m_type.m_laneCountB - m_currentLaneIndex - 1;
							}
						}
						else if (m_currentLaneIndex < m_roadCollider.m_type.m_laneCountA + m_roadCollider.m_type.m_laneCountB) {
							if (m_roadCollider.m_type.m_laneCountA + m_roadCollider.m_type.m_laneCountB - m_currentLaneIndex - 1 < m_roadCollider.m_type.m_laneCountA) {
								m_currentLaneIndex2 = m_roadCollider.m_type.m_laneCountA + m_roadCollider.m_type.m_laneCountB - m_currentLaneIndex - 1;
							}
						}
						else if (m_roadCollider.m_type.m_platformWidth >= 5120 && m_currentLaneIndex < m_roadCollider.m_type.m_laneCountA + m_roadCollider.m_type.m_laneCountB + 2) {
							if (m_currentLaneIndex == m_roadCollider.m_type.m_laneCountA + m_roadCollider.m_type.m_laneCountB) {
								m_currentLaneIndex2 = m_roadCollider.m_type.m_laneCountA + m_roadCollider.m_type.m_laneCountB + 1;
							}
							else {
								m_currentLaneIndex2 = m_roadCollider.m_type.m_laneCountA + m_roadCollider.m_type.m_laneCountB;
							}
						}
					}
					
					if (m_currentLaneIndex != -1) {
						JunctionData junction = null;
						bool finaliseJunction = false;
						
						// Joining lanes of two different roads: the junction used is the one the
						// start lane runs toward, given by its Forward flag. The roads' arm angles
						// at that junction are then compared.
						if (m_startCollider != null && m_startCollider != m_roadCollider) {
							int a1 = 0;
							int a2 = 0;
							if ((m_startCollider.m_lanes[m_startLaneIndex].m_typeMask & RoadLane.Forward) != 0) {
								junction = m_startCollider.m_endJunction;
							}
							else {
								junction = m_startCollider.m_startJunction;
							}
							for (int i = 0; i < junction.m_roads.Length; ++i) {
								if (junction.m_roads[i].m_road == m_startCollider) {
									a1 = junction.m_roads[i].m_angle;
								}
								if (junction.m_roads[i].m_road == m_roadCollider) {
									a2 = junction.m_roads[i].m_angle;
									// The connection is valid when the hovered lane leaves the
									// junction, i.e. it is forward exactly when its road starts
									// there. Otherwise the paired lane, if any, is swapped in; it
									// runs the other way, so it then leaves the junction.
									if ((m_roadCollider.m_startJunction == junction) != ((m_roadCollider.m_lanes[m_currentLaneIndex].m_typeMask & RoadLane.Forward) == 0)) {
										finaliseJunction = true;
									}
									else if (m_currentLaneIndex2 != -1) {
										int temp = m_currentLaneIndex2;
										m_currentLaneIndex2 = m_currentLaneIndex;
										m_currentLaneIndex = temp;
										finaliseJunction = true;
									}
								}
							}
							// If no valid lane was found, retry from the start road's paired lane,
							// which heads to the junction at the road's other end.
							if (!finaliseJunction && m_startLaneIndex2 != -1) {
								int temp = m_startLaneIndex2;
								m_startLaneIndex2 = m_startLaneIndex;
								m_startLaneIndex = temp;
								
								if ((m_startCollider.m_lanes[m_startLaneIndex].m_typeMask & RoadLane.Forward) != 0) {
									junction = m_startCollider.m_endJunction;
								}
								else {
									junction = m_startCollider.m_startJunction;
								}
								for (int i = 0; i < junction.m_roads.Length; ++i) {
									if (junction.m_roads[i].m_road == m_startCollider) {
										a1 = junction.m_roads[i].m_angle;
									}
									if (junction.m_roads[i].m_road == m_roadCollider) {
										a2 = junction.m_roads[i].m_angle;
										if ((m_roadCollider.m_startJunction == junction) != ((m_roadCollider.m_lanes[m_currentLaneIndex].m_typeMask & RoadLane.Forward) == 0)) {
											finaliseJunction = true;
										}
										else if (m_currentLaneIndex2 != -1) {
											temp = m_currentLaneIndex2;
											m_currentLaneIndex2 = m_currentLaneIndex;
											m_currentLaneIndex = temp;
											finaliseJunction = true;
										}
									}
								}
							}
							// Angles use 131072 per full turn, so ±65536 is half a turn, and the
							// difference is wrapped into that range. Arms less than 0x4000 (45
							// degrees) apart mean the path would double back by more than 135
							// degrees, so no connection is made. Example: a1=1000, a2=130000 gives
							// da=-129000, wrapped to 2072, which is rejected.
							if (finaliseJunction) {
								int da = a1 - a2;
								if (da < -65536) {
									da += 131072;
								}
								if (da > 65536) {
									da -= 131072;
								}
								if (da > -0x4000 && da < 0x4000) {
									finaliseJunction = false;
								}
								// Two track roads are never joined through this lane connection.
								if (m_startCollider.m_type.m_type == RoadType.Type.Track && m_roadCollider.m_type.m_type == RoadType.Type.Track) {
									finaliseJunction = false;
								}
							}
						}
						
						// The connection is previewed with copies: both roads are cut out as
						// startRoad1 and endRoad1, and the junction is copied with those copies in
						// place of the originals, so shape checks and meshes never touch world
						// objects.
						if (finaliseJunction) {
							CreateTempRoad(m_startCollider, m_startRoad1);
							m_junctionCollider = junction;
							CreateTempRoad(m_roadCollider, m_endRoad1);
							CreateTempJunction(junction, m_startJunction, m_startRoad1, m_endRoad1);
							
							calculateJunctionData(m_startJunction);
							m_startJunction.updateLaneData();
							m_startJunction.UpdateBounds();
							CheckJunctionShape(m_startJunction, false, false);
							m_startRoad1.UpdateBounds();
							CheckRoadShape(m_startRoad1, false, false, m_type.m_type == RoadType.Type.Trolley);
							m_startRoad1.ClearChildren(false, true);
							CheckStops(m_startRoad1, null, null);
							m_endRoad1.UpdateBounds();
							CheckRoadShape(m_endRoad1, false, false, m_type.m_type == RoadType.Type.Trolley);
							m_endRoad1.ClearChildren(false, true);
							CheckStops(m_endRoad1, null, null);
							
							m_startJunction.GenerateChildren();
							m_startRoad1.GenerateChildren(false);
							m_endRoad1.GenerateChildren(false);
							
							// Each chosen lane that lacks the flag costs price per 1024 length
							// units × 100. Example: a track price of 50 on a road of length 20480
							// (20 units) adds (50 × 20480 × 100) >> 10 = 100000, which shows as
							// 1000 at a spend multiplier of 1.
							m_price = 0;
							if (m_type.m_type == RoadType.Type.Tram) {
								if ((m_startRoad1.m_lanes[m_startLaneIndex].m_typeMask & RoadLane.Trams) == 0) {
									m_price += ((long)m_startRoad1.m_typeInfo.m_trackPrice * m_startRoad1.m_length * 100) >> 10;
								}
								// Flags are set on the copies only, so the preview shows them; the
								// world roads change only when FinishTram submits
								// UpdateLaneFlagAction.
								m_startRoad1.m_lanes[m_startLaneIndex].m_typeMask |= RoadLane.Trams;
								if (m_startLaneIndex2 != -1) {
									if ((m_startRoad1.m_lanes[m_startLaneIndex2].m_typeMask & RoadLane.Trams) == 0) {
										m_price += ((long)m_startRoad1.m_typeInfo.m_trackPrice * m_startRoad1.m_length * 100) >> 10;
									}
									m_startRoad1.m_lanes[m_startLaneIndex2].m_typeMask |= RoadLane.Trams;
								}
								if ((m_endRoad1.m_lanes[m_currentLaneIndex].m_typeMask & RoadLane.Trams) == 0) {
									m_price += ((long)m_endRoad1.m_typeInfo.m_trackPrice * m_endRoad1.m_length * 100) >> 10;
								}
								m_endRoad1.m_lanes[m_currentLaneIndex].m_typeMask |= RoadLane.Trams;
								if (m_currentLaneIndex2 != -1) {
									if ((m_endRoad1.m_lanes[m_currentLaneIndex2].m_typeMask & RoadLane.Trams) == 0) {
										m_price += ((long)m_endRoad1.m_typeInfo.m_trackPrice * m_endRoad1.m_length * 100) >> 10;
									}
									m_endRoad1.m_lanes[m_currentLaneIndex2].m_typeMask |= RoadLane.Trams;
								}
							}
							else {
								if ((m_startRoad1.m_lanes[m_startLaneIndex].m_typeMask & RoadLane.Trolleys) == 0) {
									m_price += ((long)m_startRoad1.m_typeInfo.m_trolleyPrice * m_startRoad1.m_length * 100) >> 10;
								}
								m_startRoad1.m_lanes[m_startLaneIndex].m_typeMask |= RoadLane.Trolleys;
								if (m_startLaneIndex2 != -1) {
									if ((m_startRoad1.m_lanes[m_startLaneIndex2].m_typeMask & RoadLane.Trolleys) == 0) {
										m_price += ((long)m_startRoad1.m_typeInfo.m_trolleyPrice * m_startRoad1.m_length * 100) >> 10;
									}
									m_startRoad1.m_lanes[m_startLaneIndex2].m_typeMask |= RoadLane.Trolleys;
								}
								if ((m_endRoad1.m_lanes[m_currentLaneIndex].m_typeMask & RoadLane.Trolleys) == 0) {
									m_price += ((long)m_endRoad1.m_typeInfo.m_trolleyPrice * m_endRoad1.m_length * 100) >> 10;
								}
								m_endRoad1.m_lanes[m_currentLaneIndex].m_typeMask |= RoadLane.Trolleys;
								if (m_currentLaneIndex2 != -1) {
									if ((m_endRoad1.m_lanes[m_currentLaneIndex2].m_typeMask & RoadLane.Trolleys) == 0) {
										m_price += ((long)m_endRoad1.m_typeInfo.m_trolleyPrice * m_endRoad1.m_length * 100) >> 10;
									}
									m_endRoad1.m_lanes[m_currentLaneIndex2].m_typeMask |= RoadLane.Trolleys;
								}
							}
							m_length = m_endRoad1.m_length;
							
							// Adds the tram or trolley bit to the start lane's destination toward
							// the hovered road's lane. A new destination node is prepended to the
							// linked list when none matches. The comparison uses the world road,
							// not the endRoad1 copy.
							RoadLaneDestination dest = m_startRoad1.m_lanes[m_startLaneIndex].m_destinations;
							while (dest != null) {
								if (dest.m_road == m_roadCollider && dest.m_lane == m_currentLaneIndex) {
									dest.m_types |= m_type.m_type == RoadType.Type.Tram ? RoadLane.Trams : RoadLane.Trolleys;
									break;
								}
								dest = dest.m_next;
							}
							if (dest == null) {
								dest = new RoadLaneDestination();
								dest.m_road = m_roadCollider;
								dest.m_lane = m_currentLaneIndex;
								dest.m_types = m_type.m_type == RoadType.Type.Tram ? RoadLane.Trams : RoadLane.Trolleys;
								dest.CalculateData(m_startRoad1, m_startLaneIndex);
								dest.m_next = m_startRoad1.m_lanes[m_startLaneIndex].m_destinations;
								m_startRoad1.m_lanes[m_startLaneIndex].m_destinations = dest;
							}
							// When both ends have paired lanes, the reverse route from the hovered
							// road back to the start road gets the same treatment.
							if (m_startLaneIndex2 != -1 && m_currentLaneIndex2 != -1) {
								dest = m_endRoad1.m_lanes[m_currentLaneIndex2].m_destinations;
								while (dest != null) {
									if (dest.m_road == m_startCollider && dest.m_lane == m_startLaneIndex2) {
										dest.m_types |= m_type.m_type == RoadType.Type.Tram ? RoadLane.Trams : RoadLane.Trolleys;
										break;
									}
									dest = dest.m_next;
								}
								if (dest == null) {
									dest = new RoadLaneDestination();
									dest.m_road = m_startCollider;
									dest.m_lane = m_startLaneIndex2;
									dest.m_types = m_type.m_type == RoadType.Type.Tram ? RoadLane.Trams : RoadLane.Trolleys;
									dest.CalculateData(m_endRoad1, m_currentLaneIndex2);
									dest.m_next = m_endRoad1.m_lanes[m_currentLaneIndex2].m_destinations;
									m_endRoad1.m_lanes[m_currentLaneIndex2].m_destinations = dest;
								}
							}
						}
						else {
							// Without a junction connection, only the hovered road's lanes are
							// marked. This is the first press, or a press whose turn was rejected.
							m_junctionCollider = null;
							CreateTempRoad(m_roadCollider, m_startRoad1);
							m_price = 0;
							m_startRoad1.UpdateBounds();
							CheckRoadShape(m_startRoad1, false, false, m_type.m_type == RoadType.Type.Trolley);
							m_startRoad1.ClearChildren(false, true);
							CheckStops(m_startRoad1, null, null);
							m_startRoad1.GenerateChildren(false);
							if (m_type.m_type == RoadType.Type.Tram) {
								if ((m_startRoad1.m_lanes[m_currentLaneIndex].m_typeMask & RoadLane.Trams) == 0) {
									m_price += ((long)m_startRoad1.m_typeInfo.m_trackPrice * m_startRoad1.m_length * 100) >> 10;
								}
								m_length += m_startRoad1.m_length;
								m_startRoad1.m_lanes[m_currentLaneIndex].m_typeMask |= RoadLane.Trams;
								if (m_currentLaneIndex2 != -1) {
									if ((m_startRoad1.m_lanes[m_currentLaneIndex2].m_typeMask & RoadLane.Trams) == 0) {
										m_price += ((long)m_startRoad1.m_typeInfo.m_trackPrice * m_startRoad1.m_length * 100) >> 10;
									}
									m_startRoad1.m_lanes[m_currentLaneIndex2].m_typeMask |= RoadLane.Trams;
								}
							}
							else {
								if ((m_startRoad1.m_lanes[m_currentLaneIndex].m_typeMask & RoadLane.Trolleys) == 0) {
									m_price += ((long)m_startRoad1.m_typeInfo.m_trolleyPrice * m_startRoad1.m_length * 100) >> 10;
								}
								m_length += m_startRoad1.m_length;
								m_startRoad1.m_lanes[m_currentLaneIndex].m_typeMask |= RoadLane.Trolleys;
								if (m_currentLaneIndex2 != -1) {
									if ((m_startRoad1.m_lanes[m_currentLaneIndex2].m_typeMask & RoadLane.Trolleys) == 0) {
										m_price += ((long)m_startRoad1.m_typeInfo.m_trolleyPrice * m_startRoad1.m_length * 100) >> 10;
									}
									m_startRoad1.m_lanes[m_currentLaneIndex2].m_typeMask |= RoadLane.Trolleys;
								}
							}
							
							// CreateTempRoad hid its source; the start road is shown again unless
							// it is the road now being copied.
							if (m_startCollider != null && m_roadCollider != m_startCollider) {
								SetIsVisible(m_startCollider, true);
							}
						}
					}
					else {
						// No usable lane on the hovered road gives an error. The road is restored
						// to view and the hover is dropped, so a click does nothing.
						setError(m_roadCollider, null, m_type.m_type == RoadType.Type.Tram ? ToolError.CannotBuildTramTrackHere : ToolError.CannotBuildTrolleyWiresHere, point);
						m_roadCollider.SetVisible(true);
						m_roadCollider = null;
						if (m_startCollider != null) {
							SetIsVisible(m_startCollider, true);
						}
					}
				}
				else if (m_junctionCollider != null) {
					// Junctions cannot be targeted directly in this mode; connections are made
					// through the roads that meet at them.
					setError(m_junctionCollider, null, m_type.m_type == RoadType.Type.Tram ? ToolError.CannotBuildTramTrackHere : ToolError.CannotBuildTrolleyWiresHere, point);
					m_junctionCollider = null;
					if (m_startCollider != null) {
						SetIsVisible(m_startCollider, true);
					}
				}
				else if (m_startCollider != null) {
					SetIsVisible(m_startCollider, true);
				}
				
				// Objects hovered last frame but not now are shown again, undoing the hide done by
				// CreateTempRoad.
				if (m_roadCollider != old && old != null) {
					SetIsVisible(old, true);
					UpdateRoadObject(old, false);
				}
				if (m_junctionCollider != oldJunction && oldJunction != null) {
					SetIsVisible(oldJunction, true);
					UpdateJunctionObject(oldJunction, false);
				}
			}
		} finally {
			m_gameState.ExitSimulationData();
		}
		
		if (m_price < 0) {
			m_price = 0;
		}
		
		// The money check uses the price after the spend multiplier and the /100 scale; a zero
		// display price never fails it.
		long displayPrice = (long)(m_price * m_gameState.m_spendMultiplier) / 100;
		long money = m_gameState.m_localPlayer.m_playerData.m_companyData.m_money;
		if (displayPrice != 0 && displayPrice > money) {
			setError(null, null, ToolError.NotEnoughMoney, point);
		}
		if (m_toolsController.m_tooltip != null) {
			if (m_roadCollider == null) {
				m_toolsController.m_tooltip.SetObject(null);
			}
			else {
				m_toolsController.m_tooltip.SetObject(m_startRoad1);
			}
			m_toolsController.m_tooltip.SetLong(m_price);
		}
		
		UpdateRoadObject(m_startCollider, false);
		UpdateJunctionObject(m_startJunctionCollider, false);
		UpdateRoadObject(m_roadCollider, false);
		UpdateJunctionObject(m_junctionCollider, false);
		
		UpdateRoadObject(m_road, true);
		
		// With a junction connection, each copy highlights its own lane; otherwise startRoad1
		// highlights the hovered lane. Trolley highlights pass the lane index plus 256 instead of
		// the bare index.
		if (m_endRoad1.m_visible) {
			UpdateRoadObject(m_startRoad1, true, m_type.m_type == RoadType.Type.Tram ? m_startLaneIndex : m_startLaneIndex + 256);
			UpdateRoadObject(m_endRoad1, true, m_type.m_type == RoadType.Type.Tram ? m_currentLaneIndex : m_currentLaneIndex + 256);
		}
		else {
			UpdateRoadObject(m_startRoad1, true, m_type.m_type == RoadType.Type.Tram ? m_currentLaneIndex : m_currentLaneIndex + 256);
			UpdateRoadObject(m_endRoad1, true);
		}
		UpdateRoadObject(m_startRoad2, true);
		UpdateRoadObject(m_endRoad2, true);
		
		UpdateJunctionObject(m_startJunction, true);
		UpdateJunctionObject(m_endJunction, true);
	}
	/// <summary>
	/// Copies geometry, type and junction links from src into dst and swaps which of the two is
	/// shown. m_originalRoad is carried from src when src is itself a copy, so it always names the
	/// world object, which FinishRoad later hides or removes. dst's map object is rebuilt when the
	/// type differs.
	/// </summary>
	void CreateTempRoad(RoadData src, RoadData dst) {
		if (dst.m_typeInfo != src.m_typeInfo) {
			dst.DestroyMapObject();
		}
		dst.m_typeInfo = src.m_typeInfo;
		dst.m_type = src.m_type;
		dst.m_originalRoad = src.m_originalRoad != null ? src.m_originalRoad : src;
		dst.m_originalRoad2 = null;
		dst.m_placementData = dst.m_originalRoad.m_placementData;
		dst.m_startJunction = src.m_startJunction;
		dst.m_endJunction = src.m_endJunction;
		SetSegmentCount(dst, src.m_segments.Length);
		for (int i = 0; i < src.m_segments.Length; ++i) {
			src.m_segments[i].CopyTo(dst.m_segments[i]);
		}
		dst.m_canShowHUD = false;
		SetIsVisible(src, false);
		SetIsVisible(dst, true);
	}
	/// <summary>
	/// Joins the first two roads of junction src into one road: the first road's segments, one
	/// connecting segment, then the second road's segments, each reversed where needed so the
	/// result runs away from src at both ends. It is used to remove a junction between two roads.
	/// </summary>
	void CombineRoads(JunctionData src, RoadData dst) {
		if (dst.m_typeInfo != src.m_typeInfo) {
			dst.DestroyMapObject();
		}
		RoadData a = src.m_roads[0].m_road;
		RoadData b = src.m_roads[1].m_road;
		// The roads are swapped when that makes the first road end at src and the second start at
		// src, which avoids reversing either one.
		if (a.m_startJunction == src && b.m_endJunction == src) {
			a = src.m_roads[1].m_road;
			b = src.m_roads[0].m_road;
		}
		dst.m_typeInfo = src.m_typeInfo;
		dst.m_type = a.m_type;
		dst.m_originalRoad = a;
		dst.m_originalRoad2 = b;
		dst.m_placementData = null;
		SetSegmentCount(dst, a.m_segments.Length + b.m_segments.Length + 1);
		// A road starting at src is copied backwards. Example: first road 2 segments, second 3
		// gives 6 segments; the first road's segment 0 lands at index 1 and segment 1 at index 0,
		// and index 2 is the connector.
		if (a.m_startJunction == src) {
			dst.m_startJunction = a.m_endJunction;
			for (int i = 0; i < a.m_segments.Length; ++i) {
				a.m_segments[i].CopyToInvert(dst.m_segments[a.m_segments.Length - 1 - i]);
			}
		}
		else {
			dst.m_startJunction = a.m_startJunction;
			for (int i = 0; i < a.m_segments.Length; ++i) {
				a.m_segments[i].CopyTo(dst.m_segments[i]);
			}
		}
		// The second road fills the indices after the connector. Reversed, its segment i lands at
		// aLen+bLen-i; with 2 and 3 segments, segment 0 goes to 5 and segment 2 to 3.
		if (b.m_endJunction == src) {
			dst.m_endJunction = b.m_startJunction;
			for (int i = 0; i < b.m_segments.Length; ++i) {
				b.m_segments[i].CopyToInvert(dst.m_segments[a.m_segments.Length + b.m_segments.Length - i]);
			}
		}
		else {
			dst.m_endJunction = b.m_endJunction;
			for (int i = 0; i < b.m_segments.Length; ++i) {
				b.m_segments[i].CopyTo(dst.m_segments[a.m_segments.Length + 1 + i]);
			}
		}
		// The connector spans the gap left at the junction. Its control points sit 3/5 of the way
		// toward the junction position in x and z (full difference in y), so the curve bends near
		// where the junction stood. Example: v1 at (0,0,0) and junction at (1000,500,0) in fixed
		// units give v2 = (600,500,0).
		RoadSegmentData connect = dst.m_segments[a.m_segments.Length];
		connect.m_v1 = dst.m_segments[a.m_segments.Length - 1].m_v4;
		connect.m_v4 = dst.m_segments[a.m_segments.Length + 1].m_v1;
		FixedVector3D diff = src.m_position - connect.m_v1;
		diff.x = diff.x * 3 / 5;
		diff.z = diff.z * 3 / 5;
		connect.m_v2 = connect.m_v1 + diff;
		diff = src.m_position - connect.m_v4;
		diff.x = diff.x * 3 / 5;
		diff.z = diff.z * 3 / 5;
		connect.m_v3 = connect.m_v4 + diff;
		dst.m_canShowHUD = false;
		SetIsVisible(src, false);
		SetIsVisible(a, false);
		SetIsVisible(b, false);
		SetIsVisible(dst, true);
	}
	/// <summary>
	/// Makes dst a copy of junction src in which the arms that lead to rep1's or rep2's original
	/// road point at those copies instead. The copies' end links are moved from src to dst, so
	/// calculateJunctionData and the mesh see a consistent temporary network.
	/// </summary>
	void CreateTempJunction(JunctionData src, JunctionData dst, RoadData rep1, RoadData rep2) {
		if (dst.m_roads == null || dst.m_roads.Length != src.m_roads.Length) {
			dst.m_roads = new JunctionRoad[src.m_roads.Length];
		}
		for (int i = 0; i < src.m_roads.Length; ++i) {
			dst.m_roads[i] = src.m_roads[i];
			if (rep1 != null && src.m_roads[i].m_road == rep1.m_originalRoad) {
				dst.m_roads[i].m_road = rep1;
			}
			else if (rep2 != null && src.m_roads[i].m_road == rep2.m_originalRoad) {
				dst.m_roads[i].m_road = rep2;
			}
		}
		if (dst.m_typeInfo != src.m_typeInfo) {
			dst.DestroyMapObject();
		}
		dst.m_originalJunction = src.m_originalJunction != null ? src.m_originalJunction : src;
		dst.m_position = src.m_position;
		dst.m_typeInfo = src.m_typeInfo;
		dst.m_bridge = src.m_bridge;
		dst.m_tunnel = src.m_tunnel;
		if (rep1 != null) {
			if (rep1.m_startJunction == src) {
				rep1.m_startJunction = dst;
			}
			if (rep1.m_endJunction == src) {
				rep1.m_endJunction = dst;
			}
		}
		if (rep2 != null) {
			if (rep2.m_startJunction == src) {
				rep2.m_startJunction = dst;
			}
			if (rep2.m_endJunction == src) {
				rep2.m_endJunction = dst;
			}
		}
		dst.m_canShowHUD = false;
		SetIsVisible(src, false);
		SetIsVisible(dst, true);
	}
	
	void LateUpdateRoad() {
		Vector3 mousePosition = Input.mousePosition;
		Ray mouseRay = m_mainCamera.ScreenPointToRay(mousePosition);
		
		LateUpdateRoad(mouseRay);
	}

	/// <summary>
	/// Road preview for a given ray, also callable with a ray other than the mouse. It resolves the
	/// hover and applies elevation and length limits. It then builds start and end junctions,
	/// cutting or extending existing objects as needed, and runs CheckErrors for the price.
	/// </summary>
	public void LateUpdateRoad(Ray ray) {
		Vector3 p;

		RoadData old = m_roadCollider;
		JunctionData oldJunction = m_junctionCollider;
		
		m_raycast = false;
		object collider;
		Vector3 point;
		m_raycast = m_gameState.m_objectManager.Raycast(ray, out collider, out point, 20000, 1 << LayerMask.NameToLayer("Roads") & m_mainCamera.cullingMask);
		if (!m_raycast) {
			RaycastHit hitInfo;
			m_raycast = Physics.Raycast(ray, out hitInfo, 100000, 1 << LayerMask.NameToLayer("Terrain"));
			collider = hitInfo.collider;
			point = hitInfo.point;
		}
		
		m_price = 0;
		m_length = 0;
		
		m_gameState.EnterSimulationData();
		
		try {
			if (m_raycast) {
				setError(null, null, ToolError.NoError, Vector3.zero);
				
				ObjectData od;
				Component c = collider as Component;
				if (c != null) {
					MapObject mapObject = c.GetComponent<MapObject>();
					if (mapObject == null && c.transform.parent != null) {
						mapObject = c.transform.parent.GetComponent<MapObject>();
					}
					od = mapObject == null ? null : mapObject.m_objectData;
				}
				else {
					od = collider as ObjectData;
				}
				if (od != null && od.m_objectID == 0) {
					od = null;
				}
				
				m_roadCollider = od is RoadData ? (RoadData)od : null;
				m_junctionCollider = od is JunctionData ? (JunctionData)od : null;
	
				if (m_junctionCollider == m_startJunctionCollider) {
					m_junctionCollider = null;
				}

				// World-unit height offset. When elevated, a hovered junction or road is used only
				// if it lies within 2 units of terrain plus offset; otherwise the point floats at
				// that height over the cursor. Example: elevation 8192 gives offset 8; terrain at
				// 10 puts the point at 18. A road hit at 17.5 is accepted, with p.y = 17.5 and
				// offset = 7.5.
				float offset = FixedMath.FixedToFloat(m_elevation);
				if (m_junctionCollider != null) {
					if (m_elevation != 0) {
						p = m_junctionCollider.m_position;
						p.y = m_gameState.m_terrainManager.SampleFinalHeight(p) + offset;
						if (Mathf.Abs(p.y - point.y) > 2) {
							m_junctionCollider = null;
							p.x = point.x;
							p.z = point.z;
						}
						else {
							offset += point.y - p.y;
							p.y = point.y;
						}
					}
					else {
						p = m_junctionCollider.m_position;
					}
				}
				else if (m_roadCollider != null) {
					if (m_elevation != 0) {
						p = point;
						p.y = m_gameState.m_terrainManager.SampleFinalHeight(p) + offset;
						if (Mathf.Abs(p.y - point.y) > 2) {
							m_roadCollider = null;
						}
						else {
							offset += point.y - p.y;
							p.y = point.y;
						}
					}
					else {
						p = point;
					}
				}
				else {
					p = point;
					p.y += offset;
				}
				
				// The indicator is centred halfway between the point and the ground, scaled
				// vertically by half the offset, so its size follows the height in use.
				if (m_heightIndicatorInstance != null) {
					m_heightIndicatorInstance.transform.localPosition = p - new Vector3(0, offset * 0.5f, 0);
					m_heightIndicatorInstance.transform.localScale = new Vector3(1, Mathf.Abs(offset * 0.5f), 1);
				}
				
				m_mouseOverEnd = false;
				
				// Limits: the live leg may be at most 2048 units horizontally, the fixed points at
				// most 16, and the whole path at most 4096 units. Breaking one pins the end to the
				// last fixed point and reports RoadTooLong. Example: fixed legs of 1500 and 1500
				// plus a live leg of 1200 total 4200, which is over 4096.
				if (m_fixedCount != 0) {
					Vector3 flatDiff = p - m_positions[m_fixedCount - 1];
					flatDiff.y = 0;
					float distance = flatDiff.magnitude;
					m_mouseOverEnd = distance < 12;
					if ((m_fixedCount >= 16 && !m_mouseOverEnd) || distance > 2048) {
						m_mouseOverEnd = true;
						p = m_positions[m_fixedCount - 1];
						setError(m_road, null, ToolError.RoadTooLong, p);
					}
					else {
						for (int i = 1; i < m_fixedCount; ++i) {
							distance += (m_positions[i] - m_positions[i - 1]).magnitude;
						}
						if (distance > 4096) {
							m_mouseOverEnd = true;
							p = m_positions[m_fixedCount - 1];
							setError(m_road, null, ToolError.RoadTooLong, p);
						}
					}
				}
				
				// Finishing at the last fixed point ignores anything under the cursor. With only
				// the start placed, such a finish would build an empty road, so it is flagged.
				if (m_mouseOverEnd) {
					m_junctionCollider = null;
					m_roadCollider = null;
					p = m_positions[m_fixedCount - 1];
					if (m_fixedCount == 1 && m_errorCount == 0) {
						setError(m_road, null, ToolError.RoadIsEmpty, p);
					}
				}
				
				// The start road stays hidden here because its cut pieces replace it in the
				// preview.
				if (m_roadCollider != old && old != null && old != m_startCollider) {
					SetIsVisible(old, true);
					UpdateRoadObject(old, false);
				}
				if (m_junctionCollider != oldJunction && oldJunction != null && oldJunction != m_startJunctionCollider) {
					SetIsVisible(oldJunction, true);
					UpdateJunctionObject(oldJunction, false);
				}
				
				SetIsVisible(m_startJunction, false);
				SetIsVisible(m_startRoad1, false);
				SetIsVisible(m_startRoad2, false);
				SetIsVisible(m_endJunction, false);
				SetIsVisible(m_endRoad1, false);
				SetIsVisible(m_endRoad2, false);
				
				// With nothing placed, the start preview is built only to find the start position
				// and any error at the cursor. Everything is then hidden again, so only the
				// hovered object's colour overlay is seen.
				if (m_fixedCount == 0) {
					if (m_roadCollider != null) {
						SetIsVisible(m_roadCollider, false);
						m_road.m_startJunction = m_startJunction;
						SplitRoad(m_roadCollider, m_startRoad1, m_startRoad2, m_startJunction, p, m_typeInfo.m_type.GetWidth() / 1024.0f, true, true);
						SetIsVisible(m_startJunction, true);
					}
					else if (m_junctionCollider != null) {
						SetIsVisible(m_junctionCollider, false);
						m_road.m_startJunction = m_startJunction;
						// The live point either extends the list or overwrites the slot just past
						// the fixed points.
						if (m_positionCount == m_fixedCount) {
							AddPosition(p);
						}
						else {
							m_positions[m_fixedCount] = p;
						}
						updateRoadData();
						ExpandJunction(m_junctionCollider, m_startJunction, m_road, true);
						SetIsVisible(m_startJunction, true);
					}
					else {
						m_road.m_startJunction = m_startJunction;
						if (m_positionCount == m_fixedCount) {
							AddPosition(p);
						}
						else {
							m_positions[m_fixedCount] = p;
						}
						updateRoadData();
						InitSingleJunction(m_startJunction, m_road, p, true, true);
						SetIsVisible(m_startJunction, true);
					}
					SetIsVisible(m_roadCollider, true);
					SetIsVisible(m_junctionCollider, true);
					SetIsVisible(m_startJunction, false);
					SetIsVisible(m_startRoad1, false);
					SetIsVisible(m_startRoad2, false);
					SetIsVisible(m_endJunction, false);
					SetIsVisible(m_endRoad1, false);
					SetIsVisible(m_endRoad2, false);
				}
				else if (m_fixedCount >= 1) {
					Vector3 start = new Vector3(m_startJunction.m_position.x / 1024.0f, m_startJunction.m_position.y / 1024.0f, m_startJunction.m_position.z / 1024.0f);
					if (m_roadCollider != null) {
						// Ending on the road the start point cut: that road is hidden, so the
						// nearer of its two start pieces is used instead.
						if (m_roadCollider == m_startCollider) {
							m_roadCollider = PickCloser(m_startRoad1, m_startRoad2, p);
						}
						// When the start is a junction, the arms beside the new road were copied
						// into startRoad1/2, so the end must cut those copies rather than the
						// hidden originals.
						if (m_startJunctionCollider != null) {
							if (m_roadCollider == m_startRoad1.m_originalRoad) {
								m_roadCollider = m_startRoad1;
							}
							else if (m_roadCollider == m_startRoad2.m_originalRoad) {
								m_roadCollider = m_startRoad2;
							}
						}
						// Two passes: each junction's arm data depends on the road's first and
						// last control points, which calculateEndPoints moves for both ends. The
						// first pass settles the geometry; the second reruns with junction-angle
						// checks and error reporting.
						for (int i = 1; i <= 2; ++i) {
							SetSplitPosition(m_roadCollider, m_endJunction, m_typeInfo.m_type.GetWidth() / 1024.0f, p, i == 2);
							if (m_startCollider != null) {
								SetIsVisible(m_startCollider, false);
								SplitRoad(m_startCollider, m_startRoad1, m_startRoad2, m_startJunction, start, m_typeInfo.m_type.GetWidth() / 1024.0f, false, false);
							}
							else if (m_startJunctionCollider != null) {
								SetIsVisible(m_startJunctionCollider, false);
								ExpandJunction(m_startJunctionCollider, m_startJunction, m_road, false);
							}
							else {
								InitSingleJunction(m_startJunction, m_road, p, false, false);
							}
							SetIsVisible(m_startJunction, true);
							m_road.m_endJunction = m_endJunction;
							SplitRoad(m_roadCollider, m_endRoad1, m_endRoad2, m_endJunction, p, m_typeInfo.m_type.GetWidth() / 1024.0f, false, i == 2);
						}
						SetIsVisible(m_roadCollider, false);
						SetIsVisible(m_startJunction, true);
						SetIsVisible(m_endJunction, true);
						
						CheckErrors();
					}
					else if (m_junctionCollider != null) {
						SetIsVisible(m_junctionCollider, false);
						if (m_positionCount == m_fixedCount) {
							AddPosition(p);
						}
						else {
							m_positions[m_fixedCount] = p;
						}
						for (int i = 1; i <= 2; ++i) {
							updateRoadData(i == 2);

							if (m_startCollider != null) {
								SetIsVisible(m_startCollider, false);
								SplitRoad(m_startCollider, m_startRoad1, m_startRoad2, m_startJunction, start, m_typeInfo.m_type.GetWidth() / 1024.0f, false, false);
							}
							else if (m_startJunctionCollider != null) {
								SetIsVisible(m_startJunctionCollider, false);
								ExpandJunction(m_startJunctionCollider, m_startJunction, m_road, false);
							}
							else {
								InitSingleJunction(m_startJunction, m_road, p, false, false);
							}
							SetIsVisible(m_startJunction, true);
							m_road.m_endJunction = m_endJunction;

							ExpandJunction(m_junctionCollider, m_endJunction, m_road, i == 2);
						}
						SetIsVisible(m_endJunction, true);
						SetIsVisible(m_road, true);
						
						CheckErrors();
					}
					else {
						m_road.m_endJunction = null;
						// While the cursor sits on the end, the live point is dropped and the road
						// ends at the last fixed point.
						if (m_mouseOverEnd) {
							m_positionCount = m_fixedCount;
						}
						else {
							if (m_positionCount == m_fixedCount) {
								AddPosition(p);
							}
							else {
								m_positions[m_fixedCount] = p;
							}
						}
						for (int i = 1; i <= 2; ++i) {
							updateRoadData(i == 2);
							SetIsVisible(m_road, true);

							if (m_startCollider != null) {
								SetIsVisible(m_startCollider, false);
								SplitRoad(m_startCollider, m_startRoad1, m_startRoad2, m_startJunction, start, m_typeInfo.m_type.GetWidth() / 1024.0f, false, i == 2);
							}
							else if (m_startJunctionCollider != null) {
								SetIsVisible(m_startJunctionCollider, false);
								ExpandJunction(m_startJunctionCollider, m_startJunction, m_road, i == 2);
							}
							else {
								InitSingleJunction(m_startJunction, m_road, p, false, i == 2);
							}
							SetIsVisible(m_startJunction, true);
							m_road.m_endJunction = m_endJunction;
							InitSingleJunction(m_endJunction, m_road, p, true, i == 2);
						}
						SetIsVisible(m_endJunction, true);
						CheckErrors();
					}
				}
			}
		
			if (m_price < 0) {
				m_price = 0;
			}
			
			long displayPrice = (long)(m_price * m_gameState.m_spendMultiplier) / 100;
			long money = m_gameState.m_localPlayer.m_playerData.m_companyData.m_money;
			if (displayPrice != 0 && displayPrice > money) {
				setError(null, null, ToolError.NotEnoughMoney, point);
			}
			if (m_toolsController.m_tooltip != null) {
				if (m_fixedCount == 0) {
					m_toolsController.m_tooltip.SetObject(null);
				}
				else {
					m_toolsController.m_tooltip.SetObject(m_road);
				}
				// The elevation is packed into bit 46 and up of the same long as the price, so one
				// value carries both.
				m_toolsController.m_tooltip.SetLong(m_price + (((long)m_elevation) << 46));
			}
			// On any error, originals come back, every temporary is hidden, and m_road keeps its
			// end points adjusted without error checks, so only the drawn road remains as an
			// indicator.
			if (m_errorCount != 0) {
				// Reset everything
				SetIsVisible(m_startCollider, true);
				SetIsVisible(m_startJunctionCollider, true);
				SetIsVisible(m_roadCollider, true);
				SetIsVisible(m_junctionCollider, true);
				SetIsVisible(m_startJunction, false);
				SetIsVisible(m_startRoad1, false);
				SetIsVisible(m_startRoad2, false);
				SetIsVisible(m_endJunction, false);
				SetIsVisible(m_endRoad1, false);
				SetIsVisible(m_endRoad2, false);
				calculateEndPoints(m_road, false);
			}
			// A road needs at least two points before it is shown.
			SetIsVisible(m_road, m_positionCount >= 2);
		} finally {
			m_gameState.ExitSimulationData();
		}
		
		UpdateRoadObject(m_startCollider, false);
		UpdateJunctionObject(m_startJunctionCollider, false);
		// The hover overlay is coloured only while nothing is placed.
		UpdateRoadObject(m_roadCollider, false, m_fixedCount == 0);
		UpdateJunctionObject(m_junctionCollider, false, m_fixedCount == 0);
		
		UpdateRoadObject(m_road, true);
		UpdateRoadObject(m_startRoad1, true);
		UpdateRoadObject(m_startRoad2, true);
		UpdateRoadObject(m_endRoad1, true);
		UpdateRoadObject(m_endRoad2, true);
		
		UpdateJunctionObject(m_startJunction, true);
		UpdateJunctionObject(m_endJunction, true);
		
		// A road with errors is hidden as an object, but its renderer and HUD renderer are turned
		// back on. It is lifted 0.4 units and tinted semi-transparent red, so it is drawn as a
		// marker.
		if (m_errorCount != 0 && m_road.m_visible) {
			// Fix indicators
			m_road.SetVisible(false);
			if (m_road.m_mapObject != null) {
				m_road.m_mapObject.transform.Translate(new Vector3(0, 0.4f, 0));
				m_road.SetOverlayColor(true, new Color(1.0f, 0.0f, 0.0f, 0.5f), -1);
				Renderer m = m_road.m_mapObject.gameObject.renderer;
				m.enabled = true;
				RoadObject ro = (RoadObject)m_road.m_mapObject;
				if (ro.m_hudObject != null) {
					m = ro.m_hudObject.renderer;
					m.enabled = true;
				}
			}
		}
	}
	
	/// <summary>
	/// Adds length and height to the base tooltip, converting both from fixed point by shifting
	/// right 10. Example: m_elevation 8192 shows as 8.
	/// </summary>
	public override string GetToolTip(object o, Material icon) {
		string tooltip = base.GetToolTip(o, icon);
		if (o == null) {
			return tooltip;
		}
		string lenStr = string.Format(Locale.Get("GUI_HINT_ROAD_LENGTH"), Locale.FormatNumberLarge(m_length >> 10));
		string priceStr = string.Format(Locale.Get("GUI_HINT_CONSTRUCTION_COST"), Locale.FormatMoneyShort(m_price));
		string str = lenStr + "\n" + priceStr;
		str += "\n" + string.Format(Locale.Get("GUI_HINT_HEIGHT_OFFSET2"), Locale.FormatNumberLarge(m_elevation >> 10));
		if (tooltip != null) {
			str += "\n\n" + tooltip;
		}
		return str;
	}
	
	void UpdateRoadObject(RoadData r, bool generate) {
		UpdateRoadObject(r, generate, false);
	}
	/// <summary>
	/// Visible objects get a fresh mesh and a map object before the overlay is applied. The overlay
	/// is red while any error is set and half-green otherwise; showColor decides whether it is
	/// drawn.
	/// </summary>
	void UpdateRoadObject(RoadData r, bool generate, bool showColor) {
		if (r != null && r.m_visible) {
			GenerateMesh(r);
			r.CreateMapObject(r.m_objectID != 0);
			r.SetVisible(true);
			r.SetOverlayColor(showColor, new Color(m_errorCount != 0 ? 1 : 0, m_errorCount != 0 ? 0 : 0.5f, 0.0f, 0.5f), -1);
		}
	}
	/// <summary>
	/// Same refresh as above, but the overlay is always shown and colorLane selects which lane is
	/// tinted.
	/// </summary>
	void UpdateRoadObject(RoadData r, bool generate, float colorLane) {
		if (r != null && r.m_visible) {
			GenerateMesh(r);
			r.CreateMapObject(r.m_objectID != 0);
			r.SetVisible(true);
			r.SetOverlayColor(true, new Color(m_errorCount != 0 ? 1 : 0, m_errorCount != 0 ? 0 : 0.5f, 0.0f, 0.5f), colorLane);
		}
	}
	void UpdateJunctionObject(JunctionData j, bool generate) {
		UpdateJunctionObject(j, generate, false);
	}
	void UpdateJunctionObject(JunctionData j, bool generate, bool showColor) {
		if (j != null && j.m_visible) {
			GenerateMesh(j);
			j.CreateMapObject(j.m_objectID != 0);
			j.SetVisible(true);
			j.SetOverlayColor(showColor, new Color(m_errorCount != 0 ? 1 : 0, m_errorCount != 0 ? 0 : 0.5f, 0.0f, 0.5f), -1);
		}
	}

	/// <summary>
	/// Mesh errors are logged rather than thrown, so one bad piece does not stop the preview. Only
	/// objects with an ID are finalised, and children are processed recursively through the
	/// m_nextChild chain.
	/// </summary>
	void GenerateMesh(ObjectData o) {
		try {
			o.GenerateMesh();
		} catch (System.Exception e) {
			AllaNia.Error(LogLevel.Core, e.Message + "\n" + e.StackTrace);
		}
		if (o.m_objectID != 0) {
			o.FinalizeMesh();
		}

		ObjectData child = o.m_children;
		while (child != null) {
			GenerateMesh(child);
			child = child.m_nextChild;
		}
	}
	
	public override void Clear() {
		ClearImplementation(true);
	}
	
	/// <summary>
	/// Undoes the preview: world objects still holding an ID are shown again and every temporary is
	/// hidden and refreshed. The resetElevation flag separates the public Clear, which zeroes the
	/// height, from cancelling a partial road, which keeps it.
	/// </summary>
	void ClearImplementation(bool resetElevation) {
		m_gameState.EnterSimulationData();
		try {
			SetIsVisible(m_startCollider, m_startCollider != null && m_startCollider.m_objectID != 0);
			SetIsVisible(m_startJunctionCollider, m_startJunctionCollider != null && m_startJunctionCollider.m_objectID != 0);
			SetIsVisible(m_roadCollider, m_roadCollider != null && m_roadCollider.m_objectID != 0);
			SetIsVisible(m_junctionCollider, m_junctionCollider != null && m_junctionCollider.m_objectID != 0);
			
			SetIsVisible(m_startJunction, false);
			SetIsVisible(m_startRoad1, false);
			SetIsVisible(m_startRoad2, false);
			SetIsVisible(m_endJunction, false);
			SetIsVisible(m_endRoad1, false);
			SetIsVisible(m_endRoad2, false);
			SetIsVisible(m_road, false);
			
			UpdateRoadObject(m_startCollider, false);
			UpdateJunctionObject(m_startJunctionCollider, false);
			UpdateRoadObject(m_roadCollider, false);
			UpdateJunctionObject(m_junctionCollider, false);
			UpdateRoadObject(m_road, true);
			UpdateRoadObject(m_startRoad1, true);
			UpdateRoadObject(m_startRoad2, true);
			UpdateRoadObject(m_endRoad1, true);
			UpdateRoadObject(m_endRoad2, true);
			UpdateJunctionObject(m_startJunction, true);
			UpdateJunctionObject(m_endJunction, true);
			
			m_startCollider = null;
			m_roadCollider = null;
			m_startJunctionCollider = null;
			m_junctionCollider = null;
			m_positionCount = 0;
			m_fixedCount = 0;
			if (resetElevation) {
				SetElevation(0);
			}
			m_mouseOverEnd = false;
			m_road.m_placementData = null;
			base.Clear();
		}
		finally {
			m_gameState.ExitSimulationData();
		}
	}
	
	/// <summary>
	/// Runs every check on the visible preview and computes m_price. The price is the new pieces'
	/// value minus the replaced originals', plus the value of city buildings in the way. Overlap
	/// checks compare each piece with the ones checked before it.
	/// </summary>
	void CheckErrors() {
		m_price = 0;
		
		m_road.UpdateBounds();
		CheckRoadShape(m_road, true, m_ignoreBridge, false);
		m_road.ClearChildren(false, true);
		CheckStops(m_road, null, null);
		CheckCollisions(m_road);
		m_length = m_road.m_length;
		
		if (m_startJunction.m_mapObject && m_startJunction.m_visible) {
			m_startJunction.UpdateBounds();
			CheckJunctionShape(m_startJunction, true, m_ignoreBridge && m_startJunction.m_originalJunction == null);
			CheckCollisions(m_startJunction);
			CheckCollisions(m_startJunction, m_road);
		}
		
		// Each piece below subtracts its original's value, so pieces cut from the same road would
		// subtract it several times. These flags add it back until it counts once. Example: a road
		// of value V cut into S1 and S2 gives V + (S1 - V) + (S2 - V) = S1 + S2 - V.
		bool split1 = m_startRoad1.m_mapObject && m_startRoad1.m_visible &&
				m_startRoad2.m_mapObject && m_startRoad2.m_visible &&
				m_startRoad1.m_originalRoad == m_startRoad2.m_originalRoad;
		bool split2 = m_endRoad1.m_mapObject && m_endRoad1.m_visible &&
				m_endRoad2.m_mapObject && m_endRoad2.m_visible &&
				m_endRoad1.m_originalRoad == m_endRoad2.m_originalRoad;
		bool split3 = split2 &&
				m_startRoad1.m_mapObject && m_startRoad1.m_visible &&
				m_startRoad1.m_originalRoad == m_endRoad1.m_originalRoad;
		bool split4 = split2 &&
				m_startRoad2.m_mapObject && m_startRoad2.m_visible &&
				m_startRoad2.m_originalRoad == m_endRoad1.m_originalRoad;
		if (split1) {
			m_price += m_startRoad1.m_originalRoad.GetValue();
		}
		if (split2) {
			m_price += m_endRoad1.m_originalRoad.GetValue();
		}
		if (split3) {
			m_price += m_startRoad1.m_originalRoad.GetValue();
		}
		if (split4) {
			m_price += m_startRoad2.m_originalRoad.GetValue();
		}

		if (m_startRoad1.m_mapObject && m_startRoad1.m_visible) {
			m_startRoad1.UpdateBounds();
			CheckRoadShape(m_startRoad1, true, false, false);
			m_startRoad1.ClearChildren(false, true);
			// Stops from a road cut in two are moved only once: the second piece takes them with
			// the first as an alternative parent, so each stop lands on whichever piece is nearer.
			if (!split1 && !split3) {
				CheckStops(m_startRoad1, null, null);
			}
			CheckCollisions(m_startRoad1);
			CheckCollisions(m_startRoad1, m_road);
			if (m_startJunction.m_mapObject && m_startJunction.m_visible) {
				CheckCollisions(m_startRoad1, m_startJunction);
			}
		}
		if (m_startRoad2.m_mapObject && m_startRoad2.m_visible) {
			m_startRoad2.UpdateBounds();
			CheckRoadShape(m_startRoad2, true, false, false);
			m_startRoad2.ClearChildren(false, true);
			if (!split4) {
				CheckStops(m_startRoad2, split1 ? m_startRoad1 : null, null);
			}
			CheckCollisions(m_startRoad2);
			CheckCollisions(m_startRoad2, m_road);
			if (m_startJunction.m_mapObject && m_startJunction.m_visible) {
				CheckCollisions(m_startRoad2, m_startJunction);
			}
		}
		
		if (m_endJunction.m_mapObject && m_endJunction.m_visible) {
			m_endJunction.UpdateBounds();
			CheckJunctionShape(m_endJunction, true, m_ignoreBridge && m_endJunction.m_originalJunction == null);
			CheckCollisions(m_endJunction);
			CheckCollisions(m_endJunction, m_road);
			if (m_startJunction.m_mapObject && m_startJunction.m_visible) {
				CheckCollisions(m_endJunction, m_startJunction);
			}
			if (m_startRoad1.m_mapObject && m_startRoad1.m_visible) {
				CheckCollisions(m_endJunction, m_startRoad1);
			}
			if (m_startRoad2.m_mapObject && m_startRoad2.m_visible) {
				CheckCollisions(m_endJunction, m_startRoad2);
			}
		}
		if (m_endRoad1.m_mapObject && m_endRoad1.m_visible) {
			m_endRoad1.UpdateBounds();
			CheckRoadShape(m_endRoad1, true, false, false);
			m_endRoad1.ClearChildren(false, true);
			if (!split2) {
				CheckStops(m_endRoad1, null, null);
			}
			CheckCollisions(m_endRoad1);
			CheckCollisions(m_endRoad1, m_road);
			if (m_endJunction.m_mapObject && m_endJunction.m_visible) {
				CheckCollisions(m_endRoad1, m_endJunction);
			}
			if (m_startJunction.m_mapObject && m_startJunction.m_visible) {
				CheckCollisions(m_endRoad1, m_startJunction);
			}
			if (m_startRoad1.m_mapObject && m_startRoad1.m_visible) {
				CheckCollisions(m_endRoad1, m_startRoad1);
			}
			if (m_startRoad2.m_mapObject && m_startRoad2.m_visible) {
				CheckCollisions(m_endRoad1, m_startRoad2);
			}
		}
		if (m_endRoad2.m_mapObject && m_endRoad2.m_visible) {
			m_endRoad2.UpdateBounds();
			CheckRoadShape(m_endRoad2, true, false, false);
			m_endRoad2.ClearChildren(false, true);
			// The last end piece may receive stops for up to three pieces of the same road,
			// choosing the nearest parent for each stop.
			CheckStops(m_endRoad2, split2 ? m_endRoad1 : null, split3 ? m_startRoad1 : (split4 ? m_startRoad2 : null));
			CheckCollisions(m_endRoad2);
			CheckCollisions(m_endRoad2, m_road);
			if (m_endJunction.m_mapObject && m_endJunction.m_visible) {
				CheckCollisions(m_endRoad2, m_endJunction);
			}
			if (m_startJunction.m_mapObject && m_startJunction.m_visible) {
				CheckCollisions(m_endRoad2, m_startJunction);
			}
			if (m_startRoad1.m_mapObject && m_startRoad1.m_visible) {
				CheckCollisions(m_endRoad2, m_startRoad1);
			}
			if (m_startRoad2.m_mapObject && m_startRoad2.m_visible) {
				CheckCollisions(m_endRoad2, m_startRoad2);
			}
		}
		
		// The value of each visible piece counts, minus its original's value; m_road has no
		// original when newly drawn, so it counts in full.
		m_road.GenerateChildren(false);
		m_price += m_road.GetValue();
		if (m_road.m_originalRoad != null) {
			m_price -= m_road.m_originalRoad.GetValue();
		}
		if (m_startJunction.m_mapObject && m_startJunction.m_visible) {
			m_startJunction.GenerateChildren();
			m_price += m_startJunction.GetValue();
			if (m_startJunction.m_originalJunction != null) {
				m_price -= m_startJunction.m_originalJunction.GetValue();
			}
		}
		if (m_startRoad1.m_mapObject && m_startRoad1.m_visible) {
			m_startRoad1.GenerateChildren(false);
			m_price += m_startRoad1.GetValue();
			if (m_startRoad1.m_originalRoad != null) {
				m_price -= m_startRoad1.m_originalRoad.GetValue();
			}
		}
		if (m_startRoad2.m_mapObject && m_startRoad2.m_visible) {
			m_startRoad2.GenerateChildren(false);
			m_price += m_startRoad2.GetValue();
			if (m_startRoad2.m_originalRoad != null) {
				m_price -= m_startRoad2.m_originalRoad.GetValue();
			}
		}
		if (m_endJunction.m_mapObject && m_endJunction.m_visible) {
			m_endJunction.GenerateChildren();
			m_price += m_endJunction.GetValue();
			if (m_endJunction.m_originalJunction != null) {
				m_price -= m_endJunction.m_originalJunction.GetValue();
			}
		}
		if (m_endRoad1.m_mapObject && m_endRoad1.m_visible) {
			m_endRoad1.GenerateChildren(false);
			m_price += m_endRoad1.GetValue();
			if (m_endRoad1.m_originalRoad != null) {
				m_price -= m_endRoad1.m_originalRoad.GetValue();
			}
		}
		if (m_endRoad2.m_mapObject && m_endRoad2.m_visible) {
			m_endRoad2.GenerateChildren(false);
			m_price += m_endRoad2.GetValue();
			if (m_endRoad2.m_originalRoad != null) {
				m_price -= m_endRoad2.m_originalRoad.GetValue();
			}
		}
	}
	
	/// <summary>
	/// Walks each segment at 32 samples (parameter i &lt;&lt; 10 of 32768) with edge points half
	/// the road width to each side. It sets bridge and tunnel bits per sample and the segment and
	/// road lengths. With errors on, it reports water, sharp-bend and steep-slope problems, then
	/// rebuilds the lanes.
	/// </summary>
	void CheckRoadShape(RoadData r, bool errors, bool ignoreBridge, bool forceTrolley) {
		if (r.m_segments == null || r.m_segments.Length == 0) {
			return;
		}
		r.m_lightState = m_gameState.m_simulationTime.Hour < 5 || m_gameState.m_simulationTime.Hour >= 21 ? (byte)2 : (byte)0;
		RoadSegmentData segment = r.m_segments[0];
		Vector3 originalStart = new Vector3(segment.m_v1.x / 1024.0f, segment.m_v1.y / 1024.0f, segment.m_v1.z / 1024.0f);
		
		segment = r.m_segments[r.m_segments.Length - 1];
		Vector3 originalEnd = new Vector3(segment.m_v4.x / 1024.0f, segment.m_v4.y / 1024.0f, segment.m_v4.z / 1024.0f);
		bool holeError = false;
		
		// End points closer than 5.5 units give one error and turn off the per-sample error
		// checks, which would only repeat it.
		if (errors && Vector3.Distance(originalStart, originalEnd) < 5.5f) {
			setError(r, null, ToolError.IntersectionDistanceTooSmall, (originalStart + originalEnd) * 0.5f);
			holeError = true;
		}
			   
		r.m_length = 0;
		float rw = (r.m_type.GetWidth() / 1024f) * 0.5f;
		for (int j = 0; j < r.m_segments.Length; ++j) {
			segment = r.m_segments[j];
			
			segment.m_bridgeMask = 0;
			segment.m_tunnelMask = 0;
			
			float length = 0;
			Vector3 ps = new Vector3(segment.m_v1.x / 1024.0f, segment.m_v1.y / 1024.0f, segment.m_v1.z / 1024.0f);
			Vector3 side = Vector3.Normalize(new Vector3((segment.m_v2.z / 1024.0f) - ps.z, 0, ps.x - (segment.m_v2.x / 1024.0f))) * rw;
			Vector3 ssp1 = ps + side;
			Vector3 ssp2 = ps - side;
			
			for (int i = 1; i <= 32; ++i) {
				// p = position
				// d = direction
				// s = side
				
				FixedVector3D p = FixedMath.BezierPosition3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, (i << 10));
				Vector3 p2 = new Vector3(p.x / 1024.0f, p.y / 1024.0f, p.z / 1024.0f);
				
				FixedVector3D d = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, (i << 10));
				side = Vector3.Normalize(new Vector3(d.z / 1024.0f, 0, (-d.x) / 1024.0f)) * rw;

				Vector3 ssp3 = p2 + side;
				Vector3 ssp4 = p2 - side;
				
				length += Vector3.Distance(ps, p2);
				
				float h1 = m_terrainManager.SampleFinalHeight(ssp1);
				float h2 = m_terrainManager.SampleFinalHeight(ssp2);
				float h3 = m_terrainManager.SampleFinalHeight(ssp3);
				float h4 = m_terrainManager.SampleFinalHeight(ssp4);

				if (!ignoreBridge) {
					// A bridge needs some edge more than 5 units above the terrain, and both edges
					// at one end of the sample more than 2 above. A tunnel needs some edge more
					// than 7 below, and both edges at one end more than 4 below. Each sample sets
					// bit i-1 of the mask.
					if (ssp1.y > h1 + 5 || ssp3.y > h3 + 5 || ssp2.y > h2 + 5 || ssp4.y > h4 + 5) {
						if (ssp1.y > h1 + 2 && ssp2.y > h2 + 2 || ssp3.y > h3 + 2 && ssp4.y > h4 + 2) {
							segment.m_bridgeMask |= ((uint)1) << ((i - 1) & 31);
						}
					}
					else if (ssp1.y < h1 - 7 || ssp3.y < h3 - 7 || ssp2.y < h2 - 7 || ssp4.y < h4 - 7) {
						if (ssp1.y < h1 - 4 && ssp2.y < h2 - 4 || ssp3.y < h3 - 4 && ssp4.y < h4 - 4) {
							segment.m_tunnelMask |= ((uint)1) << ((i - 1) & 31);
						}
					}
				}

				if (errors && !holeError) {
					// Water is reported where terrain and road edge are both below -9, unless this
					// sample is a tunnel.
					if ((segment.m_tunnelMask & (((uint)1) << (i - 1))) == 0 && (h1 < -9 && ssp1.y < -9 || h2 < -9 && ssp2.y < -9 || h3 < -9 && ssp3.y < -9 || h4 < -9 && ssp4.y < -9)) {
						setError(r, null, ToolError.CannotBuildToWater, (ps + p2) * 0.5f);
					}
					// An edge moving backward against the centreline (dot product at most 0) means
					// the inner side folds over itself.
					if (Vector3.Dot(ssp3 - ssp1, p2 - ps) <= 0 || Vector3.Dot(ssp4 - ssp2, p2 - ps) <= 0) {
						setError(r, null, ToolError.RoadBendTooSharp, (ps + p2) * 0.5f);
					}
					// The squared horizontal distance must be at least 4 times the squared rise,
					// so the rise is at most half the run. Example: run 1 with rise 0.6 gives 1 <
					// 1.44, which is too steep.
					if ((ssp3.x - ssp1.x) * (ssp3.x - ssp1.x) + (ssp3.z - ssp1.z) * (ssp3.z - ssp1.z) < (ssp3.y - ssp1.y) * (ssp3.y - ssp1.y) * 4 ||
						(ssp4.x - ssp2.x) * (ssp4.x - ssp2.x) + (ssp4.z - ssp2.z) * (ssp4.z - ssp2.z) < (ssp4.y - ssp2.y) * (ssp4.y - ssp2.y) * 4) {
						setError(r, null, ToolError.RoadSlopeTooSteep, (ps + p2) * 0.5f);
					}
				}
				
				ps = p2;
				ssp1 = ssp3;
				ssp2 = ssp4;
			}
			// Segment length is stored in fixed units (×1024) and summed into the road length that
			// pricing and statistics use.
			segment.m_length = (int)(length * 1024.0f);
			r.m_length += segment.m_length;
		}
		r.m_lanes = null;
		r.UpdateLaneData(true, true);
		if (errors) {
			CheckCollisions(r, r);
		}
	}
	
	/// <summary>
	/// Recreates the stops of r1's originals on the new road pieces. Each copy goes to whichever of
	/// r1, r2 or r3 has the closest suitable lane, keeps its name, number and build time, and
	/// records the old stop. Lanes are then mirrored for reversed pieces and moved to a curb lane.
	/// </summary>
	void CheckStops(RoadData r1, RoadData r2, RoadData r3) {
		for (int i = 0; i < 2; ++i) {
			RoadData o = (i == 0) ? r1.m_originalRoad : r1.m_originalRoad2;
			if (o != null) {
				ObjectData od = o.m_children;
				while (od != null) {
					if (od is StopData) {
						StopData os = (StopData)od;
						StopData s = new StopData();
						s.m_prefabObject = os.m_prefabObject;
						s.m_gameState = m_gameState;
						s.m_buildTime = os.m_buildTime;
						s.m_lockedToParent = os.m_lockedToParent;
						s.m_name = os.m_name;
						s.m_number = os.m_number;
						s.m_originalStop = os;
						
						RoadData parent = r1;
						int laneIndex = 0;
						int lanePosition = 0;
						float lanePositionDist = -1;
						PlacementTool.GetClosestRoadPosition(r1, os.m_position, s.GetLaneFlags(), 0, ref laneIndex, ref lanePosition, ref lanePositionDist);
						
						if (r2 != null) {
							int laneIndex2 = 0;
							int lanePosition2 = 0;
							float lanePositionDist2 = -1;
							PlacementTool.GetClosestRoadPosition(r2, os.m_position, s.GetLaneFlags(), 0, ref laneIndex2, ref lanePosition2, ref lanePositionDist2);
							if (lanePositionDist2 < lanePositionDist) {
								laneIndex = laneIndex2;
								lanePosition = lanePosition2;
								lanePositionDist = lanePositionDist2;
								parent = r2;
							}
						}
						if (r3 != null) {
							int laneIndex2 = 0;
							int lanePosition2 = 0;
							float lanePositionDist2 = -1;
							PlacementTool.GetClosestRoadPosition(r3, os.m_position, s.GetLaneFlags(), 0, ref laneIndex2, ref lanePosition2, ref lanePositionDist2);
							if (lanePositionDist2 < lanePositionDist) {
								laneIndex = laneIndex2;
								lanePosition = lanePosition2;
								lanePositionDist = lanePositionDist2;
								parent = r3;
							}
						}
						
						s.m_parent = parent;
						s.m_nextChild = parent.m_children;
						parent.m_children = s;
						s.m_visible = true;
						
						// If the piece runs opposite to its original, the lane index is mirrored.
						// Driving lanes map i to A+B-1-i; the two lanes past them swap. Example:
						// A+B = 4 maps lane 0 to 3, and lane 4 to 5.
						int lane = os.m_laneIndex;
						if (o.m_startJunction == parent.m_endJunction || o.m_startJunction == parent.m_endJunction.m_originalJunction ||
							o.m_endJunction == parent.m_startJunction || o.m_endJunction == parent.m_startJunction.m_originalJunction) {
							if (lane >= 0 && lane < o.m_type.m_laneCountA + o.m_type.m_laneCountB) {
								lane = o.m_type.m_laneCountA + o.m_type.m_laneCountB - lane - 1;
							}
							else if (lane >= o.m_type.m_laneCountA + o.m_type.m_laneCountB) {
								lane = (o.m_type.m_laneCountA + o.m_type.m_laneCountB)*2 + 1 - lane;
							}
						}
						
						// Waypoints keep their lane. Other stops move to the outermost lane of
						// their direction, or on one-way roads with left stopping allowed, to the
						// nearer side. Example: A=4, B=0 sends lane 3 to 3 and lane 1 to 0.
						if (os.m_prefabObject.m_waypoint) {
							s.m_laneIndex = lane;
						}
						else if (lane < parent.m_type.m_laneCountA) {
							if (parent.m_type.m_laneCountB == 0 && s.CanStopLeft() && lane >= (parent.m_type.m_laneCountA >> 1)) {
								s.m_laneIndex = parent.m_type.m_laneCountA - 1;
							}
							else {
								s.m_laneIndex = 0;
							}
						}
						else if (lane < parent.m_type.m_laneCountA + parent.m_type.m_laneCountB) {
							if (parent.m_type.m_laneCountA == 0 && s.CanStopLeft() && lane < (parent.m_type.m_laneCountB >> 1)) {
								s.m_laneIndex = 0;
							}
							else {
								s.m_laneIndex = parent.m_type.m_laneCountA + parent.m_type.m_laneCountB - 1;
							}
						}
						else {
							s.m_laneIndex = lane;
						}
						s.m_lanePosition = PlacementTool.GetLanePos(parent.m_lanes[s.m_laneIndex], lanePosition);
						s.UpdatePosition();
						s.UpdateBounds();
						s.GenerateChildren();
					}
					od = od.m_nextChild;
				}
			}
		}
	}
	
	/// <summary>
	/// Decides bridge or tunnel and traffic lights for a junction, and with errors on, checks its
	/// exit-lane count. Height is tested at the centre and at both edges of each arm's end.
	/// </summary>
	void CheckJunctionShape(JunctionData j, bool errors, bool ignoreBridge) {
		Vector3 jp = j.m_position;
		int forwardLimit = 0;
		int roadCount = 0;
		if (ignoreBridge) {
			j.m_bridge = false;
			j.m_tunnel = false;
		}
		else {
			float th = m_terrainManager.SampleFinalHeight(jp);
			bool tb = jp.y > th + 5;
			bool hb = jp.y > th + 2;
			bool tt = jp.y < th - 7;
			bool ht = jp.y < th - 4;
			
			if (j.m_roads != null) {
				for (int i = 0; i < j.m_roads.Length; ++i) {
					RoadData r = j.m_roads[i].m_road;
					if (r.m_type.m_type == RoadType.Type.Road) {
						++roadCount;
						if (!r.m_type.m_expressWay) {
							int exlnes = j.m_roads[i].m_enterLanes;
							int exlnes2 = j.m_roads[i].m_exitLanes;
							// A parking lane takes one entering lane when at least two exist, and
							// a second when the arm has no exit lanes. Example: 3 entering,
							// parking, 0 exit goes to 1, so the arm does not count toward lights.
							if (r.m_type.m_parkingLane && exlnes >= 2) {
								--exlnes;
							}
							if (r.m_type.m_parkingLane && exlnes >= 2 && exlnes2 == 0) {
								--exlnes;
							}
							if (exlnes >= 2) {
								++forwardLimit;
							}
						}
					}
					
					if (r.m_segments != null && r.m_segments.Length >= 1) {
						float rw = (r.m_type.GetWidth() / 1024f) * 0.5f;
						Vector3 p;
						if (r.m_startJunction == j || (r.m_startJunction == j.m_originalJunction && r.m_startJunction != null)) {
							p = r.m_segments[0].m_v1;
						}
						else {
							p = r.m_segments[r.m_segments.Length - 1].m_v4;
						}
						Vector3 w = Vector3.Normalize(new Vector3(j.m_roads[i].m_direction.z / 1024.0f, 0, j.m_roads[i].m_direction.x / (-1024.0f))) * rw;
						
						Vector3 ssp1 = p + w;
						Vector3 ssp2 = p - w;
						float h1 = m_terrainManager.SampleFinalHeight(ssp1);
						float h2 = m_terrainManager.SampleFinalHeight(ssp2);
						if (ssp1.y > h1 + 5 || ssp2.y > h2 + 5) {
							tb = true;
						}
						else if (ssp1.y < h1 - 7 || ssp2.y < h2 - 7) {
							tt = true;
						}
						if (ssp1.y <= h1 + 2 || ssp2.y <= h2 + 2) {
							hb = false;
						}
						else if (ssp1.y >= h1 - 4 || ssp2.y >= h2 - 4) {
							ht = false;
						}
					}
				}
			}
			// A bridge needs some point more than 5 units above terrain and no arm edge at or
			// below 2 above it. A tunnel needs some point more than 7 below, with the matching
			// depth flag still set.
			j.m_bridge = tb && hb;
			j.m_tunnel = tt && ht;
		}
		// Lights appear only with at least three Road-type arms, of which at least two are
		// non-expressway arms with two or more entering lanes.
		j.m_trafficLights = forwardLimit >= 2 && roadCount >= 3 ? (byte)2 : (byte)0;

		if (errors) {
			int exLaneCount = 0;
			if (j.m_roads != null) {
				for (int i = 0; i < j.m_roads.Length; ++i) {
					exLaneCount += j.m_roads[i].m_exitLanes;
				}
			}
			if (exLaneCount > 32) {
				setError(j, null, ToolError.TooManyExitLanes, jp);
			}
		}
	}
	
	/// <summary>
	/// Collision check of one object against the world, recursing into its children except optional
	/// ones and stops. Bounds beyond ±4194304 fixed units (4096 world units) count as a collision.
	/// City-owned buildings that overlap add their value to the price.
	/// </summary>
	void CheckCollisions(ObjectData o) {
		ObjectData originalRoad = null;
		ObjectData originalRoad2 = null;
		if (o is RoadData) {
			originalRoad = ((RoadData)o).m_originalRoad;
			originalRoad2 = ((RoadData)o).m_originalRoad2;
		}

		if (o.m_bounds.minX <= -4194304 ||
			o.m_bounds.maxX >= 4194304 ||
			o.m_bounds.minZ <= -4194304 ||
			o.m_bounds.maxZ >= 4194304) {
			setError(o, null, ToolError.CollisionWithAnotherObject, o.m_bounds.GetCenter());
		}

		int invalid = 0;
		CityData city = null;
		if (m_gameState.m_cityManager != null) {
			city = m_gameState.m_cityManager.m_cityData;
		}
		// The object manager returns candidates linked through m_tempNext. The loop clears each
		// link as it goes, so it walks the whole list even after four collisions have stopped
		// further checks.
		ObjectData p = m_objectManager.GetObjects(o);
		while (p != null) {
			if (invalid < 4 && p.m_visible && !p.m_optional) {
				bool isBuilding = p is BuildingData;
				// pp becomes the topmost ancestor, so children of a replaced road are recognised
				// as belonging to it.
				ObjectData pp = p.m_parent;
				if (pp != null) {
					for (ObjectData temp = pp.m_parent; temp != null; temp = temp.m_parent) {
						pp = temp;
					}
				}
				// Non-buildings always go on to the next test. A building collides only outside
				// editor mode, when owned by neither the city nor the local company (company
				// buildings count only when m_generated is -1), and not under the replaced road.
				if (!isBuilding || (!SessionData.m_editorMode && p.m_owner != city && (p.m_owner != m_gameState.m_localPlayer.m_playerData.m_companyData || p.m_generated == -1) && (originalRoad == null || pp != originalRoad) && (originalRoad2 == null || pp != originalRoad2))) {
					// Props are skipped unless, outside editor mode, they belong to neither the
					// city nor the local company and are not under the replaced road.
					if (p is PropData && !(!SessionData.m_editorMode && p.m_owner != city && p.m_owner != m_gameState.m_localPlayer.m_playerData.m_companyData && (originalRoad == null || pp != originalRoad) && (originalRoad2 == null || pp != originalRoad2))) {
						// Ignore collision
					}
					else if (p is StopData) {
						// Ignore collision
					}
					else {
						if (CheckCollisions(o, p)) {
							++invalid;
						}
					}
				}
				if (isBuilding && p.m_owner == city) {
					FixedBounds3D overlap = new FixedBounds3D(true);
					if (o.OverlapObject(p, ref overlap)) {
						m_price += p.GetValue();
					}
				}
			}
			ObjectData tp = p.m_tempNext;
			p.m_tempNext = null;
			p = tp;
		}
		
		ObjectData c = o.m_children;
		while (c != null) {
			if (!c.m_optional && !(c is StopData)) {
				CheckCollisions(c);
			}
			c = c.m_nextChild;
		}
	}
	
	/// <summary>
	/// Reports a collision at the centre of the overlap; dividing the sum of min and max by 2048
	/// averages them and converts from fixed units.
	/// </summary>
	bool CheckCollisions(ObjectData a, ObjectData b) {
		FixedBounds3D overlap = new FixedBounds3D(true);
		if (a.OverlapObject(b, ref overlap)) {
			setError(a, b, ToolError.CollisionWithAnotherObject, new Vector3((overlap.minX + overlap.maxX)/2048.0f, (overlap.minY + overlap.maxY)/2048.0f, (overlap.minZ + overlap.maxZ)/2048.0f));
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// A map object is created before showing, since a hidden object may never have had one.
	/// </summary>
	void SetIsVisible(RoadData r, bool visible) {
		if (r == null) {
			return;
		}
		if (visible) {
			r.CreateMapObject(r.m_objectID != 0);
		}
		r.SetVisible(visible);
	}
	/// <summary>
	/// Showing a junction also shows its arms, except the start road, which stays hidden while its
	/// pieces replace it.
	/// </summary>
	void SetIsVisible(JunctionData j, bool visible) {
		if (j == null) {
			return;
		}
		if (visible) {
			j.CreateMapObject(j.m_objectID != 0);
			if (j.m_roads != null) {
				for (int i = 0; i < j.m_roads.Length; ++i) {
					if (j.m_roads[i].m_road != m_startCollider) {
						SetIsVisible(j.m_roads[i].m_road, true);
					}
				}
			}
		}
		j.SetVisible(visible);
	}

	/// <summary>
	/// Takes the smallest squared distance from pos to r1's 32 chords per segment, then returns r2
	/// at the first chord of r2 that is closer. r1 wins ties and is returned if no r2 chord is
	/// closer.
	/// </summary>
	RoadData PickCloser(RoadData r1, RoadData r2, Vector3 pos) {
		float f = -1;
		for (int i = 0; i < r1.m_segments.Length; ++i) {
			RoadSegmentData s = r1.m_segments[i];
			Vector3 p1 = new Vector3(s.m_v1.x / 1024.0f, s.m_v1.y / 1024.0f, s.m_v1.z / 1024.0f);
			for (int j = 1; j <= 32; ++j) {
				FixedVector3D f3 = FixedMath.BezierPosition3D(s.m_v1, s.m_v2, s.m_v3, s.m_v4, (j << 10));
				Vector3 p2 = new Vector3(f3.x / 1024.0f, f3.y / 1024.0f, f3.z / 1024.0f);
				
				float f2 = COMath.DistanceFromSegmentSq(p2 - p1, p1 - pos);
				if (f == -1 || f2 < f) {
					f = f2;
				}
				
				p1 = p2;
			}
		}
		for (int i = 0; i < r2.m_segments.Length; ++i) {
			RoadSegmentData s = r2.m_segments[i];
			Vector3 p1 = new Vector3(s.m_v1.x / 1024.0f, s.m_v1.y / 1024.0f, s.m_v1.z / 1024.0f);
			for (int j = 1; j <= 32; ++j) {
				FixedVector3D f3 = FixedMath.BezierPosition3D(s.m_v1, s.m_v2, s.m_v3, s.m_v4, (j << 10));
				Vector3 p2 = new Vector3(f3.x / 1024.0f, f3.y / 1024.0f, f3.z / 1024.0f);
				float f2 = COMath.DistanceFromSegmentSq(p2 - p1, p1 - pos);
				if (f == -1 || f2 < f) {
					return r2;
				}
				p1 = p2;
			}
		}

		return r1;
	}

	/// <summary>
	/// Turns j into a dead end holding only r, cut loose from any original junction. setPos writes
	/// pos in fixed units; then the arm direction and r's end shape are rebuilt and r is shown.
	/// </summary>
	void InitSingleJunction(JunctionData j, RoadData r, Vector3 pos, bool setPos, bool errors) {
		if (j.m_roads == null || j.m_roads.Length != 1) {
			j.m_roads = new JunctionRoad[1];
		}
		j.m_originalJunction = null;
		
		if (setPos) {
			j.m_position.x = (int)(pos.x * 1024);
			j.m_position.y = (int)(pos.y * 1024);
			j.m_position.z = (int)(pos.z * 1024);
		}
		
		j.m_roads[0].m_road = r;
		j.UpdateType();
		calculateJunctionData(j);
		calculateEndPoints(r, errors);
		j.updateLaneData();
		
		SetIsVisible(r, true);
	}
	
	/// <summary>
	/// Removes junction j by merging its first two roads into m_road and submitting through
	/// FinishRoad. The start junction keeps j as its original but has no roads, so FinishJunction
	/// turns it into a removal of j. The price starts at minus j's value.
	/// </summary>
	public void RemoveJunction(JunctionData j) {
		m_gameState.EnterSimulationData();
		try {
			m_startJunction.m_originalJunction = j;
			m_startJunction.m_roads = null;
			m_startJunction.m_typeInfo = j.m_roads[0].m_road.m_typeInfo;
			SetIsVisible(m_startJunction, true);
			
			m_price = -j.GetValue();
			CombineRoads(j, m_road);
			if (m_road.m_visible) {
				m_road.UpdateBounds();
				CheckRoadShape(m_road, false, false, false);
				m_road.ClearChildren(false, true);
				CheckStops(m_road, null, null);
			}
			if (m_road.m_mapObject && m_road.m_visible) {
				m_road.GenerateChildren(false);
				m_price += m_road.GetValue();
				if (m_road.m_originalRoad != null) {
					m_price -= m_road.m_originalRoad.GetValue();
				}
			}
			
			UpdateRoadObject(m_road, true);
			
			FinishRoad();
		}
		finally {
			m_gameState.ExitSimulationData();
		}
	}

	/// <summary>
	/// Removes road r through FinishRoad: m_road gets r as its original and zero segments, which
	/// turns into a RemoveObjectAction. Both end junctions are contracted and their neighbouring
	/// roads reshaped, and the price starts at minus r's value.
	/// </summary>
	public void RemoveRoad(RoadData r) {
		m_gameState.EnterSimulationData();
		try {
			// A false result means the junction is missing or does not list r; the start junction
			// preview is then hidden and not submitted.
			if (ContractJunction(r.m_startJunction, m_startJunction, r, false)) {
				SetIsVisible(m_startJunction, true);
			}
			else {
				SetIsVisible(m_startJunction, false);
			}
			if (ContractJunction(r.m_endJunction, m_endJunction, r, false)) {
				SetIsVisible(m_endJunction, true);
			}
			else {
				SetIsVisible(m_endJunction, false);
			}
			m_road.m_originalRoad = r;
			m_road.m_originalRoad2 = null;
			m_road.m_placementData = null;
			SetSegmentCount(m_road, 0);
			SetIsVisible(m_road, true);
			m_price = -r.GetValue();
			
			if (m_startRoad1.m_visible) {
				m_startRoad1.UpdateBounds();
				CheckRoadShape(m_startRoad1, false, false, false);
				m_startRoad1.ClearChildren(false, true);
				CheckStops(m_startRoad1, null, null);
			}
			if (m_startRoad2.m_visible) {
				m_startRoad2.UpdateBounds();
				CheckRoadShape(m_startRoad2, false, false, false);
				m_startRoad2.ClearChildren(false, true);
				CheckStops(m_startRoad2, null, null);
			}
			if (m_endRoad1.m_visible) {
				m_endRoad1.UpdateBounds();
				CheckRoadShape(m_endRoad1, false, false, false);
				m_endRoad1.ClearChildren(false, true);
				CheckStops(m_endRoad1, null, null);
			}
			if (m_endRoad2.m_visible) {
				m_endRoad2.UpdateBounds();
				CheckRoadShape(m_endRoad2, false, false, false);
				m_endRoad2.ClearChildren(false, true);
				CheckStops(m_endRoad2, null, null);
			}
			if (m_startJunction.m_visible) {
				m_startJunction.UpdateBounds();
				CheckJunctionShape(m_startJunction, false, false);
			}
			if (m_endJunction.m_visible) {
				m_endJunction.UpdateBounds();
				CheckJunctionShape(m_endJunction, false, false);
			}
			
			if (m_startRoad1.m_mapObject && m_startRoad1.m_visible) {
				m_startRoad1.GenerateChildren(false);
				m_price += m_startRoad1.GetValue();
				if (m_startRoad1.m_originalRoad != null) {
					m_price -= m_startRoad1.m_originalRoad.GetValue();
				}
			}
			if (m_startRoad2.m_mapObject && m_startRoad2.m_visible) {
				m_startRoad2.GenerateChildren(false);
				m_price += m_startRoad2.GetValue();
				if (m_startRoad2.m_originalRoad != null) {
					m_price -= m_startRoad2.m_originalRoad.GetValue();
				}
			}
			if (m_endRoad1.m_mapObject && m_endRoad1.m_visible) {
				m_endRoad1.GenerateChildren(false);
				m_price += m_endRoad1.GetValue();
				if (m_endRoad1.m_originalRoad != null) {
					m_price -= m_endRoad1.m_originalRoad.GetValue();
				}
			}
			if (m_endRoad2.m_mapObject && m_endRoad2.m_visible) {
				m_endRoad2.GenerateChildren(false);
				m_price += m_endRoad2.GetValue();
				if (m_endRoad2.m_originalRoad != null) {
					m_price -= m_endRoad2.m_originalRoad.GetValue();
				}
			}
			if (m_startJunction.m_mapObject && m_startJunction.m_visible) {
				m_startJunction.GenerateChildren();
				m_price += m_startJunction.GetValue();
				if (m_startJunction.m_originalJunction != null) {
					m_price -= m_startJunction.m_originalJunction.GetValue();
				}
			}
			if (m_endJunction.m_mapObject && m_endJunction.m_visible) {
				m_endJunction.GenerateChildren();
				m_price += m_endJunction.GetValue();
				if (m_endJunction.m_originalJunction != null) {
					m_price -= m_endJunction.m_originalJunction.GetValue();
				}
			}
			
			UpdateRoadObject(m_road, true);
			UpdateRoadObject(m_startRoad1, true);
			UpdateRoadObject(m_startRoad2, true);
			UpdateRoadObject(m_endRoad1, true);
			UpdateRoadObject(m_endRoad2, true);
			UpdateJunctionObject(m_startJunction, true);
			UpdateJunctionObject(m_endJunction, true);
			
			FinishRoad();
		}
		finally {
			m_gameState.ExitSimulationData();
		}
	}
	
	/// <summary>
	/// Clears flag bits from one lane of road r through FinishTram, which submits an
	/// UpdateLaneFlagAction for the copy. Both end junctions are copied with the copy in place so
	/// lane data stays consistent.
	/// </summary>
	public void RemoveRoadFlag(RoadData r, int lane, int flag) {
		m_gameState.EnterSimulationData();
		try
		{
			CreateTempRoad(r, m_startRoad1);
			CreateTempJunction(r.m_startJunction, m_startJunction, m_startRoad1, null);
			CreateTempJunction(r.m_endJunction, m_endJunction, m_startRoad1, null);
			
			calculateJunctionData(m_startJunction);
			m_startJunction.updateLaneData();
			calculateJunctionData(m_endJunction);
			m_endJunction.updateLaneData();
			
			m_startJunction.UpdateBounds();
			CheckJunctionShape(m_startJunction, false, false);
			m_endJunction.UpdateBounds();
			CheckJunctionShape(m_endJunction, false, false);
			
			m_startRoad1.UpdateBounds();
			CheckRoadShape(m_startRoad1, false, false, false);

			// The lanes are rebuilt by CheckRoadShape before the mask is changed; clearing them
			// after that check keeps the rebuild from overwriting the change.
			m_startRoad1.m_lanes[lane].m_typeMask &= ~flag;
			
			UpdateRoadObject(m_startRoad1, true);
			UpdateJunctionObject(m_startJunction, true);
			UpdateJunctionObject(m_endJunction, true);
			
			FinishTram(flag);
		}
		finally {
			m_gameState.ExitSimulationData();
		}
	}
	
	/// <summary>
	/// Fills result with j's arms minus r. The arms just before and after r in angle order are
	/// copied into temporary pieces, because their ends are reshaped once r's arm is gone. Returns
	/// false, with no arms, when j is null or does not list r, and true otherwise.
	/// </summary>
	bool ContractJunction(JunctionData j, JunctionData result, RoadData r, bool errors) {
		if (j == null) {
			result.m_roads = new JunctionRoad[0];
			return false;
		}
		
		int newLength = Mathf.Max(0, j.m_roads.Length - 1);
		if (result.m_roads == null || result.m_roads.Length != newLength) {
			result.m_roads = new JunctionRoad[newLength];
		}
		int rIndex = -1;
		int i = 0;
		for (int ri = 0; ri < j.m_roads.Length; ++ri) {
			if (j.m_roads[ri].m_road != r) {
				// The guard stops the copy from overrunning when r is absent, since newLength then
				// undercounts by one.
				if (i != newLength) {
					result.m_roads[i++] = j.m_roads[ri];
				}
			}
			else {
				rIndex = ri;
			}
		}
		result.m_position = j.m_position;
		result.m_typeInfo = j.m_typeInfo;
		result.m_originalJunction = j;
		if (rIndex == -1) {
			result.m_roads = new JunctionRoad[0];
			return false;
		}
		// With r as the junction's only arm, the empty contracted junction leads to the junction's
		// removal at finish.
		if (result.m_roads.Length == 0) {
			return true;
		}
		
		bool road1 = false;
		bool road2 = false;
		bool road3 = false;
		bool road4 = false;
		// Example: arms [A, r, B, C] with r at 1 contract to [A, B, C]. The previous neighbour is
		// index 0 (A) and the next is index 1 (B). If r starts at j they become startRoad1 and
		// startRoad2.
		if (r.m_startJunction == j) {
			RoadData r2 = result.m_roads[(rIndex + result.m_roads.Length - 1) % result.m_roads.Length].m_road;
			SetSegmentCount(m_startRoad1, r2.m_segments.Length);
			for (int i2 = 0; i2 < r2.m_segments.Length; ++i2) {
				r2.m_segments[i2].CopyTo(m_startRoad1.m_segments[i2]);
			}
			m_startRoad1.m_startJunction = r2.m_startJunction == j ? result : r2.m_startJunction;
			m_startRoad1.m_endJunction = r2.m_endJunction == j ? result : r2.m_endJunction;
			if (r2.m_typeInfo != m_startRoad1.m_typeInfo) {
				m_startRoad1.DestroyMapObject();
			}
			m_startRoad1.m_typeInfo = r2.m_typeInfo;
			m_startRoad1.m_type = r2.m_type;
			m_startRoad1.m_originalRoad = r2.m_originalRoad != null ? r2.m_originalRoad : r2;
			m_startRoad1.m_originalRoad2 = null;
			m_startRoad1.m_placementData = m_startRoad1.m_originalRoad.m_placementData;
			result.m_roads[(rIndex + result.m_roads.Length - 1) % result.m_roads.Length].m_road = m_startRoad1;
			calculateEndPoints(m_startRoad1, errors);
			SetIsVisible(r2, false);
			UpdateRoadObject(r2, false);
			road1 = true;
			if (result.m_roads.Length >= 2) {
				r2 = result.m_roads[rIndex % result.m_roads.Length].m_road;
				SetSegmentCount(m_startRoad2, r2.m_segments.Length);
				for (int i2 = 0; i2 < r2.m_segments.Length; ++i2) {
					r2.m_segments[i2].CopyTo(m_startRoad2.m_segments[i2]);
				}
				m_startRoad2.m_startJunction = r2.m_startJunction == j ? result : r2.m_startJunction;
				m_startRoad2.m_endJunction = r2.m_endJunction == j ? result : r2.m_endJunction;
				if (r2.m_typeInfo != m_startRoad2.m_typeInfo) {
					m_startRoad2.DestroyMapObject();
				}
				m_startRoad2.m_typeInfo = r2.m_typeInfo;
				m_startRoad2.m_type = r2.m_type;
				m_startRoad2.m_originalRoad = r2.m_originalRoad != null ? r2.m_originalRoad : r2;
				m_startRoad2.m_originalRoad2 = null;
				m_startRoad2.m_placementData = m_startRoad2.m_originalRoad.m_placementData;
				result.m_roads[rIndex % result.m_roads.Length].m_road = m_startRoad2;
				calculateEndPoints(m_startRoad2, errors);
				SetIsVisible(r2, false);
				UpdateRoadObject(r2, false);
				road2 = true;
			}
			else {
				m_startRoad2.m_originalRoad = null;
				m_startRoad2.m_originalRoad2 = null;
				m_startRoad2.m_placementData = null;
			}
		}
		if (r.m_endJunction == j) {
			RoadData r2 = result.m_roads[(rIndex + result.m_roads.Length - 1) % result.m_roads.Length].m_road;
			// At r's end junction, a neighbour already copied as a start piece (a road linking
			// both ends) is reused and moved to the end slot. The start junction's reference is
			// repointed to the end piece, and the start piece is not shown separately.
			if (m_startRoad1.m_visible && m_startRoad1.m_originalRoad == r2) {
				r2 = m_startRoad1;
				road1 = false;
			}
			if (m_startRoad2.m_visible && m_startRoad2.m_originalRoad == r2) {
				r2 = m_startRoad2;
				road2 = false;
			}
			if (m_startJunction.m_visible) {
				for (int i2 = 0; i2 < m_startJunction.m_roads.Length; ++i2) {
					if (m_startJunction.m_roads[i2].m_road == r2) {
						m_startJunction.m_roads[i2].m_road = m_endRoad1;
					}
				}
			}
			SetSegmentCount(m_endRoad1, r2.m_segments.Length);
			for (int i2 = 0; i2 < r2.m_segments.Length; ++i2) {
				r2.m_segments[i2].CopyTo(m_endRoad1.m_segments[i2]);
			}
			m_endRoad1.m_startJunction = r2.m_startJunction == j ? result : r2.m_startJunction;
			m_endRoad1.m_endJunction = r2.m_endJunction == j ? result : r2.m_endJunction;
			if (r2.m_typeInfo != m_endRoad1.m_typeInfo) {
				m_endRoad1.DestroyMapObject();
			}
			m_endRoad1.m_typeInfo = r2.m_typeInfo;
			m_endRoad1.m_type = r2.m_type;
			m_endRoad1.m_originalRoad = r2.m_originalRoad != null ? r2.m_originalRoad : r2;
			m_endRoad1.m_originalRoad2 = null;
			m_endRoad1.m_placementData = m_endRoad1.m_originalRoad.m_placementData;
			result.m_roads[(rIndex + result.m_roads.Length - 1) % result.m_roads.Length].m_road = m_endRoad1;
			calculateEndPoints(m_endRoad1, errors);
			SetIsVisible(r2, false);
			UpdateRoadObject(r2, false);
			road3 = true;
			if (result.m_roads.Length >= 2) {
				r2 = result.m_roads[rIndex % result.m_roads.Length].m_road;
				if (m_startRoad1.m_visible && m_startRoad1.m_originalRoad == r2) {
					r2 = m_startRoad1;
					road1 = false;
				}
				if (m_startRoad2.m_visible && m_startRoad2.m_originalRoad == r2) {
					r2 = m_startRoad2;
					road2 = false;
				}
				if (m_startJunction.m_visible) {
					for (int i2 = 0; i2 < m_startJunction.m_roads.Length; ++i2) {
						if (m_startJunction.m_roads[i2].m_road == r2) {
							m_startJunction.m_roads[i2].m_road = m_endRoad2;
						}
					}
				}
				SetSegmentCount(m_endRoad2, r2.m_segments.Length);
				for (int i2 = 0; i2 < r2.m_segments.Length; ++i2) {
					r2.m_segments[i2].CopyTo(m_endRoad2.m_segments[i2]);
				}
				m_endRoad2.m_startJunction = r2.m_startJunction == j ? result : r2.m_startJunction;
				m_endRoad2.m_endJunction = r2.m_endJunction == j ? result : r2.m_endJunction;
				if (r2.m_typeInfo != m_endRoad2.m_typeInfo) {
					m_endRoad2.DestroyMapObject();
				}
				m_endRoad2.m_typeInfo = r2.m_typeInfo;
				m_endRoad2.m_type = r2.m_type;
				m_endRoad2.m_originalRoad = r2.m_originalRoad != null ? r2.m_originalRoad : r2;
				m_endRoad2.m_originalRoad2 = null;
				m_endRoad2.m_placementData = m_endRoad2.m_originalRoad.m_placementData;
				result.m_roads[rIndex % result.m_roads.Length].m_road = m_endRoad2;
				calculateEndPoints(m_endRoad2, errors);
				SetIsVisible(r2, false);
				UpdateRoadObject(r2, false);
				road4 = true;
			}
			else {
				m_endRoad2.m_originalRoad = null;
				m_endRoad2.m_placementData = null;
			}
		}
		result.UpdateType();
		result.updateLaneData();
		
		if (road1) {
			SetIsVisible(m_startRoad1, true);
		}
		if (road2) {
			SetIsVisible(m_startRoad2, true);
		}
		if (road3) {
			SetIsVisible(m_endRoad1, true);
		}
		if (road4) {
			SetIsVisible(m_endRoad2, true);
		}
		return true;
	}

	/// <summary>
	/// Makes result a copy of j with road r added as an extra arm. It sorts the arms by angle,
	/// copies the neighbours on each side of r into temporary pieces, and fits r's ends. Pieces go
	/// to the start slots when r starts at result, and to the end slots when r ends there.
	/// </summary>
	void ExpandJunction(JunctionData j, JunctionData result, RoadData r, bool errors) {
		if (result.m_roads == null || result.m_roads.Length != (j.m_roads.Length + 1)) {
			result.m_roads = new JunctionRoad[j.m_roads.Length + 1];
		}
		j.m_roads.CopyTo(result.m_roads, 0);
		result.m_roads[j.m_roads.Length].m_road = r;
		result.m_position = j.m_position;
		result.UpdateType();
		result.m_originalJunction = j;
		// calculateJunctionData sorts the arms by angle, so r's index is searched afterwards.
		calculateJunctionData(result);
		int rIndex = 0;
		do {
			if (result.m_roads[rIndex].m_road == r) {
				break;
			}
			++rIndex;
		} while (rIndex < result.m_roads.Length);
		
		bool road1 = false;
		bool road2 = false;
		bool road3 = false;
		bool road4 = false;
		if (r.m_startJunction == result) {
			RoadData r2 = result.m_roads[(rIndex + result.m_roads.Length - 1) % result.m_roads.Length].m_road;
			SetSegmentCount(m_startRoad1, r2.m_segments.Length);
			for (int i = 0; i < r2.m_segments.Length; ++i) {
				r2.m_segments[i].CopyTo(m_startRoad1.m_segments[i]);
			}
			m_startRoad1.m_startJunction = r2.m_startJunction == j ? result : r2.m_startJunction;
			m_startRoad1.m_endJunction = r2.m_endJunction == j ? result : r2.m_endJunction;
			if (r2.m_typeInfo != m_startRoad1.m_typeInfo) {
				m_startRoad1.DestroyMapObject();
			}
			m_startRoad1.m_typeInfo = r2.m_typeInfo;
			m_startRoad1.m_type = r2.m_type;
			m_startRoad1.m_originalRoad = r2.m_originalRoad != null ? r2.m_originalRoad : r2;
			m_startRoad1.m_originalRoad2 = null;
			m_startRoad1.m_placementData = m_startRoad1.m_originalRoad.m_placementData;
			result.m_roads[(rIndex + result.m_roads.Length - 1) % result.m_roads.Length].m_road = m_startRoad1;
			calculateEndPoints(m_startRoad1, errors);
			SetIsVisible(r2, false);
			UpdateRoadObject(r2, false);
			road1 = true;
			// With only two arms, the previous and next neighbours are the same road, so the
			// second piece is made only from three arms on.
			if (result.m_roads.Length >= 3) {
				r2 = result.m_roads[(rIndex + 1) % result.m_roads.Length].m_road;
				SetSegmentCount(m_startRoad2, r2.m_segments.Length);
				for (int i = 0; i < r2.m_segments.Length; ++i) {
					r2.m_segments[i].CopyTo(m_startRoad2.m_segments[i]);
				}
				m_startRoad2.m_startJunction = r2.m_startJunction == j ? result : r2.m_startJunction;
				m_startRoad2.m_endJunction = r2.m_endJunction == j ? result : r2.m_endJunction;
				if (r2.m_typeInfo != m_startRoad2.m_typeInfo) {
					m_startRoad2.DestroyMapObject();
				}
				m_startRoad2.m_typeInfo = r2.m_typeInfo;
				m_startRoad2.m_type = r2.m_type;
				m_startRoad2.m_originalRoad = r2.m_originalRoad != null ? r2.m_originalRoad : r2;
				m_startRoad2.m_originalRoad2 = null;
				m_startRoad2.m_placementData = m_startRoad2.m_originalRoad.m_placementData;
				result.m_roads[(rIndex + 1) % result.m_roads.Length].m_road = m_startRoad2;
				calculateEndPoints(m_startRoad2, errors);
				SetIsVisible(r2, false);
				UpdateRoadObject(r2, false);
				road2 = true;
			}
			else {
				m_startRoad2.m_originalRoad = null;
				m_startRoad2.m_originalRoad2 = null;
				m_startRoad2.m_placementData = null;
			}
		}

		if (r.m_endJunction == result) {
			RoadData r2 = result.m_roads[(rIndex + result.m_roads.Length - 1) % result.m_roads.Length].m_road;
			// A neighbour that is the start road is already cut in two; the piece attached to j is
			// used.
			if (r2 == m_startCollider) {
				r2 = r2.m_startJunction == j ? m_startRoad1 : m_startRoad2;
			}
			// When the start was a junction, a neighbour already copied as a start piece is reused
			// rather than copied again.
			if (m_startJunctionCollider != null && m_startRoad1.m_mapObject && m_startRoad1.m_visible && m_startRoad1.m_originalRoad == r2) {
				r2 = m_startRoad1;
				road1 = false;
			}
			if (m_startJunctionCollider != null && m_startRoad2.m_mapObject && m_startRoad2.m_visible && m_startRoad2.m_originalRoad == r2) {
				r2 = m_startRoad2;
				road2 = false;
			}
			// References in the start junction are repointed to the end piece so both junctions
			// share one object for that road.
			if (m_startCollider != null || m_startJunctionCollider != null) {
				for (int i = 0; i < m_startJunction.m_roads.Length; ++i) {
					if (m_startJunction.m_roads[i].m_road == r2) {
						m_startJunction.m_roads[i].m_road = m_endRoad1;
					}
				}
			}
			SetSegmentCount(m_endRoad1, r2.m_segments.Length);
			for (int i = 0; i < r2.m_segments.Length; ++i) {
				r2.m_segments[i].CopyTo(m_endRoad1.m_segments[i]);
			}
			m_endRoad1.m_startJunction = r2.m_startJunction == j ? result : r2.m_startJunction;
			m_endRoad1.m_endJunction = r2.m_endJunction == j ? result : r2.m_endJunction;
			if (r2.m_typeInfo != m_endRoad1.m_typeInfo) {
				m_endRoad1.DestroyMapObject();
			}
			m_endRoad1.m_typeInfo = r2.m_typeInfo;
			m_endRoad1.m_type = r2.m_type;
			m_endRoad1.m_originalRoad = r2.m_originalRoad != null ? r2.m_originalRoad : r2;
			m_endRoad1.m_originalRoad2 = null;
			m_endRoad1.m_placementData = m_endRoad1.m_originalRoad.m_placementData;
			result.m_roads[(rIndex + result.m_roads.Length - 1) % result.m_roads.Length].m_road = m_endRoad1;
			calculateEndPoints(m_endRoad1, errors);
			SetIsVisible(r2, false);
			UpdateRoadObject(r2, false);
			road3 = true;
			if (result.m_roads.Length >= 3) {
				r2 = result.m_roads[(rIndex + 1) % result.m_roads.Length].m_road;
				if (r2 == m_startCollider) {
					r2 = r2.m_startJunction == j ? m_startRoad1 : m_startRoad2;
				}
				if (m_startJunctionCollider != null && m_startRoad1.m_mapObject && m_startRoad1.m_visible && m_startRoad1.m_originalRoad == r2) {
					r2 = m_startRoad1;
					road1 = false;
				}
				if (m_startJunctionCollider != null && m_startRoad2.m_mapObject && m_startRoad2.m_visible && m_startRoad2.m_originalRoad == r2) {
					r2 = m_startRoad2;
					road2 = false;
				}
				if (m_startCollider != null || m_startJunctionCollider != null) {
					for (int i = 0; i < m_startJunction.m_roads.Length; ++i) {
						if (m_startJunction.m_roads[i].m_road == r2) {
							m_startJunction.m_roads[i].m_road = m_endRoad2;
						}
					}
				}
				SetSegmentCount(m_endRoad2, r2.m_segments.Length);
				for (int i = 0; i < r2.m_segments.Length; ++i) {
					r2.m_segments[i].CopyTo(m_endRoad2.m_segments[i]);
				}
				m_endRoad2.m_startJunction = r2.m_startJunction == j ? result : r2.m_startJunction;
				m_endRoad2.m_endJunction = r2.m_endJunction == j ? result : r2.m_endJunction;
				if (r2.m_typeInfo != m_endRoad2.m_typeInfo) {
					m_endRoad2.DestroyMapObject();
				}
				m_endRoad2.m_typeInfo = r2.m_typeInfo;
				m_endRoad2.m_type = r2.m_type;
				m_endRoad2.m_originalRoad = r2.m_originalRoad != null ? r2.m_originalRoad : r2;
				m_endRoad2.m_originalRoad2 = null;
				m_endRoad2.m_placementData = m_endRoad2.m_originalRoad.m_placementData;
				result.m_roads[(rIndex + 1) % result.m_roads.Length].m_road = m_endRoad2;
				calculateEndPoints(m_endRoad2, errors);
				SetIsVisible(r2, false);
				UpdateRoadObject(r2, false);
				road4 = true;
			}
			else {
				m_endRoad2.m_originalRoad = null;
				m_endRoad2.m_originalRoad2 = null;
				m_endRoad2.m_placementData = null;
			}
		}
		
		calculateEndPoints(r, errors);
		result.updateLaneData();
		
		if (road1) {
			SetIsVisible(m_startRoad1, true);
		}
		if (road2) {
			SetIsVisible(m_startRoad2, true);
		}
		if (road3) {
			SetIsVisible(m_endRoad1, true);
		}
		if (road4) {
			SetIsVisible(m_endRoad2, true);
		}
		SetIsVisible(r, true);
	}
	
	/// <summary>
	/// Places the end point on road r. It finds the nearest chord, projects pos onto it, and keeps
	/// the point at least holeWidth×0.51+7 from the road's ends. It reports
	/// IntersectionDistanceTooSmall when the road is shorter than holeWidth×1.01+14. Example:
	/// holeWidth 10 keeps 12.1 units from each end and needs a road of 24.1. The point is then
	/// stored, the junction moved and m_road rebuilt.
	/// </summary>
	void SetSplitPosition(RoadData r, JunctionData junction, float holeWidth, Vector3 pos, bool checkJunctions) {
		float length = 0;
		float mindist = -1;
		Vector3 mindistpos = pos;
		int segmentNum = -1;
		int angleNum = -1;
		for (int i = 0; i < r.m_segments.Length; ++i) {
			RoadSegmentData s = r.m_segments[i];
			Vector3 p1 = new Vector3(s.m_v1.x / 1024.0f, s.m_v1.y / 1024.0f, s.m_v1.z / 1024.0f);
			for (int j = 1; j <= 32; ++j) {
				FixedVector3D f3 = FixedMath.BezierPosition3D(s.m_v1, s.m_v2, s.m_v3, s.m_v4, (j << 10));
				Vector3 p2 = new Vector3(f3.x / 1024.0f, f3.y / 1024.0f, f3.z / 1024.0f);
				length += Vector3.Distance(p1, p2);
				float d = COMath.DistanceFromSegmentSq(p2 - p1, p1 - pos);
				if (mindist == -1 || d < mindist) {
					mindist = d;
					segmentNum = i;
					angleNum = j;
				}
				p1 = p2;
			}
		}
		
		if (segmentNum != -1) {
			RoadSegmentData s = r.m_segments[segmentNum];
			FixedVector3D f3 = FixedMath.BezierPosition3D(s.m_v1, s.m_v2, s.m_v3, s.m_v4, ((angleNum - 1) << 10));
			Vector3 p1 = new Vector3(f3.x / 1024.0f, f3.y / 1024.0f, f3.z / 1024.0f);
			f3 = FixedMath.BezierPosition3D(s.m_v1, s.m_v2, s.m_v3, s.m_v4, (angleNum << 10));
			Vector3 p2 = new Vector3(f3.x / 1024.0f, f3.y / 1024.0f, f3.z / 1024.0f);
			
			Vector3 dp = p2 - p1;
			Vector3 pos2 = pos - p1;
			
			float dpm = dp.magnitude;
			if (dpm == 0) {
				dpm = 1;
			}
			float f = Vector3.Dot(dp, pos2);
			mindistpos = p1 + dp * Mathf.Clamp(f / (dpm * dpm), 0.0f, 1.0f);
			
			if (segmentNum == 0) {
				Vector3 s1 = new Vector3(s.m_v1.x / 1024.0f, s.m_v1.y / 1024.0f, s.m_v1.z / 1024.0f);
				float dist = Vector3.Distance(s1, mindistpos);
				if (dist < holeWidth * 0.51f + 7) {
					mindistpos += dp * ((holeWidth * 0.51f + 7 - dist) / dpm);
				}
			}
			if (segmentNum == r.m_segments.Length - 1) {
				Vector3 s1 = new Vector3(s.m_v4.x / 1024.0f, s.m_v4.y / 1024.0f, s.m_v4.z / 1024.0f);
				float dist = Vector3.Distance(s1, mindistpos);
				if (dist < holeWidth * 0.51f + 7) {
					mindistpos -= dp * ((holeWidth * 0.51f + 7 - dist) / dpm);
				}
			}
			if (length < holeWidth * 1.01f + 14) {
				setError(r, null, ToolError.IntersectionDistanceTooSmall, (p1 + p2) * 0.5f);
			}
			
			if (m_positionCount == m_fixedCount) {
				AddPosition(mindistpos);
			}
			else {
				m_positions[m_fixedCount] = mindistpos;
			}
			junction.m_position.x = (int)(mindistpos.x * 1024);
			junction.m_position.y = (int)(mindistpos.y * 1024);
			junction.m_position.z = (int)(mindistpos.z * 1024);
			
			updateRoadData(checkJunctions);
		}
	}
	
	/// <summary>
	/// Cuts road r at the point nearest pos into split1 and split2 around a new three-arm junction
	/// with m_road. Eight refinement passes each trim the pieces back from the junction by radii
	/// that calculateRoadJunctionOffset derives from the previous pass. Errors are reported only on
	/// the last pass.
	/// </summary>
	void SplitRoad(RoadData r, RoadData split1, RoadData split2, JunctionData junction, Vector3 pos, float holeWidth, bool setPos, bool errors) {
		float length = 0;
		float mindist = -1;
		Vector3 mindistpos = pos;
		int segmentNum = -1;
		int angleNum = -1;
		for (int i = 0; i < r.m_segments.Length; ++i) {
			RoadSegmentData s = r.m_segments[i];
			Vector3 p1 = new Vector3(s.m_v1.x / 1024.0f, s.m_v1.y / 1024.0f, s.m_v1.z / 1024.0f);
			for (int j = 1; j <= 32; ++j) {
				FixedVector3D f3 = FixedMath.BezierPosition3D(s.m_v1, s.m_v2, s.m_v3, s.m_v4, (j << 10));
				Vector3 p2 = new Vector3(f3.x / 1024.0f, f3.y / 1024.0f, f3.z / 1024.0f);
				length += Vector3.Distance(p1, p2);
				float d = COMath.DistanceFromSegmentSq(p2 - p1, p1 - pos);
				if (mindist == -1 || d < mindist) {
					mindist = d;
					segmentNum = i;
					angleNum = j;
				}
				p1 = p2;
			}
		}
		
		if (junction.m_roads == null || junction.m_roads.Length != 3) {
			junction.m_roads = new JunctionRoad[3];
		}
		junction.m_originalJunction = null;
		junction.m_roads[0].m_road = m_road;
		junction.m_roads[1].m_road = split1;
		junction.m_roads[2].m_road = split2;
		split1.m_originalRoad = r.m_originalRoad != null ? r.m_originalRoad : r;
		split1.m_originalRoad2 = null;
		split1.m_placementData = split1.m_originalRoad.m_placementData;
		// The outer links stay null while the ends are fitted, so calculateEndPoints adjusts only
		// the ends at the new junction; they are restored afterwards.
		split1.m_startJunction = null;
		split1.m_endJunction = junction;
		split2.m_startJunction = junction;
		split2.m_endJunction = null;
		split2.m_originalRoad = split1.m_originalRoad;
		split2.m_originalRoad2 = null;
		split2.m_placementData = split2.m_originalRoad.m_placementData;
		
		// Cutting one of the start pieces again (end placed on the start road) repoints the start
		// junction at whichever new piece took over that link.
		if (r == m_startRoad1 || r == m_startRoad2) {
			for (int i = 0; i < m_startJunction.m_roads.Length; ++i) {
				if (m_startJunction.m_roads[i].m_road == r) {
					m_startJunction.m_roads[i].m_road = (r.m_startJunction == m_startJunction) ? split1 : split2;
				}
			}
		}

		float minRad1 = holeWidth / 2;
		float minRad2 = holeWidth / 2;
		
		bool pathError = false;
		Vector3 pathErrorPos = new Vector3(0, 0, 0);
		
		if (segmentNum != -1) {
			for (int repeat = 0; repeat < 8; ++repeat) {
				RoadSegmentData s = r.m_segments[segmentNum];
				FixedVector3D f3 = FixedMath.BezierPosition3D(s.m_v1, s.m_v2, s.m_v3, s.m_v4, ((angleNum - 1) << 10));
				Vector3 p1 = new Vector3(f3.x / 1024.0f, f3.y / 1024.0f, f3.z / 1024.0f);
				f3 = FixedMath.BezierPosition3D(s.m_v1, s.m_v2, s.m_v3, s.m_v4, (angleNum << 10));
				Vector3 p2 = new Vector3(f3.x / 1024.0f, f3.y / 1024.0f, f3.z / 1024.0f);
				
				Vector3 dp = p2 - p1;
				Vector3 pos2 = pos - p1;
				
				float dpm = dp.magnitude;
				if (dpm == 0) {
					dpm = 1;
				}
				float f = Vector3.Dot(dp, pos2);
				mindistpos = p1 + dp * Mathf.Clamp(f / (dpm * dpm), 0.0f, 1.0f);

				if (segmentNum == 0) {
					Vector3 s1 = new Vector3(s.m_v1.x / 1024.0f, s.m_v1.y / 1024.0f, s.m_v1.z / 1024.0f);
					float dist = Vector3.Distance(s1, mindistpos);
					if (dist < holeWidth * 0.51f + 7) {
						mindistpos += dp * ((holeWidth * 0.51f + 7 - dist) / dpm);
					}
				}
				if (segmentNum == r.m_segments.Length - 1) {
					Vector3 s1 = new Vector3(s.m_v4.x / 1024.0f, s.m_v4.y / 1024.0f, s.m_v4.z / 1024.0f);
					float dist = Vector3.Distance(s1, mindistpos);
					if (dist < holeWidth * 0.51f + 7) {
						mindistpos -= dp * ((holeWidth * 0.51f + 7 - dist) / dpm);
					}
				}
				
				pathError = length < holeWidth * 1.01f + 14;
				pathErrorPos = (p1 + p2) * 0.5f;
				
				// The live control point is written only on the first pass; later passes move only
				// the junction.
				if (repeat == 0 && setPos) {
					if (m_positionCount == m_fixedCount) {
						AddPosition(mindistpos);
					}
					else {
						m_positions[m_fixedCount] = mindistpos;
					}
					updateRoadData();
				}
				
				junction.m_position.x = (int)(mindistpos.x * 1024);
				junction.m_position.y = (int)(mindistpos.y * 1024);
				junction.m_position.z = (int)(mindistpos.z * 1024);
				
				if (r.m_typeInfo != split1.m_typeInfo) {
					split1.DestroyMapObject();
				}
				split1.m_typeInfo = r.m_typeInfo;
				split1.m_type = r.m_type;
				if (r.m_typeInfo != split2.m_typeInfo) {
					split2.DestroyMapObject();
				}
				split2.m_typeInfo = r.m_typeInfo;
				split2.m_type = r.m_type;
				
				// split1 keeps segments up to the cut one, dropping a trailing segment whose start
				// lies within max(6, 1.5×radius) of the cut. Example: cut in segment 2 gives 3; if
				// segment 2 starts 4 units away with radius 3, the limit is 6, leaving 2.
				int num = segmentNum + 1;
				while (num > 1) {
					RoadSegmentData s2 = r.m_segments[num - 1];
					Vector3 s1 = new Vector3(s2.m_v1.x / 1024.0f, s2.m_v1.y / 1024.0f, s2.m_v1.z / 1024.0f);
					if (Vector3.Distance(mindistpos, s1) >= Mathf.Max(6, minRad1 * 1.5f)) {
						break;
					}
					--num;
				}
				SetSegmentCount(split1, num);
				num = r.m_segments.Length - segmentNum;
				while (num > 1) {
					RoadSegmentData s2 = r.m_segments[r.m_segments.Length - num];
					Vector3 s1 = new Vector3(s2.m_v4.x / 1024.0f, s2.m_v4.y / 1024.0f, s2.m_v4.z / 1024.0f);
					if (Vector3.Distance(mindistpos, s1) >= Mathf.Max(6, minRad2 * 1.5f)) {
						break;
					}
					--num;
				}
				SetSegmentCount(split2, num);
				for (int n = 0; n < split1.m_segments.Length; ++n) {
					r.m_segments[n].CopyTo(split1.m_segments[n]);
				}
				for (int n = 0; n < split2.m_segments.Length; ++n) {
					r.m_segments[n + r.m_segments.Length - split2.m_segments.Length].CopyTo(split2.m_segments[n]);
				}
				// Cut parameter for split1's last segment, on the 0–32768 scale: the sample index
				// minus the radius in chord lengths. Example: sample 10, radius 4, chord 2 gives
				// (10-1-2)×1024 = 7168. A dropped segment uses the whole curve. The clamp keeps t
				// between 1/32 and 31/32.
				int t = (int)((angleNum - 1 - (minRad1 / dpm)) * 1024);
				int tt = t;
				if (split1.m_segments.Length <= segmentNum) {
					t = 32768;
				}
				t = Mathf.Clamp(t, 1024, 1024*31);
				RoadSegmentData s3 = split1.m_segments[split1.m_segments.Length - 1];
				// De Casteljau subdivision at t/32768: v2 becomes the first interpolated point and
				// v3 the second-level one, giving the first part of the curve. v4 is placed later
				// by calculateEndPoints.
				int s3v3x = s3.m_v2.x + (int)(((long)s3.m_v3.x - s3.m_v2.x) * t >> 15);
				int s3v3y = s3.m_v2.y + (int)(((long)s3.m_v3.y - s3.m_v2.y) * t >> 15);
				int s3v3z = s3.m_v2.z + (int)(((long)s3.m_v3.z - s3.m_v2.z) * t >> 15);
				s3.m_v2.x = s3.m_v1.x + (int)(((long)s3.m_v2.x - s3.m_v1.x) * t >> 15);
				s3.m_v2.y = s3.m_v1.y + (int)(((long)s3.m_v2.y - s3.m_v1.y) * t >> 15);
				s3.m_v2.z = s3.m_v1.z + (int)(((long)s3.m_v2.z - s3.m_v1.z) * t >> 15);
				s3.m_v3.x = s3.m_v2.x + (int)(((long)s3v3x - s3.m_v2.x) * t >> 15);
				s3.m_v3.y = s3.m_v2.y + (int)(((long)s3v3y - s3.m_v2.y) * t >> 15);
				s3.m_v3.z = s3.m_v2.z + (int)(((long)s3v3z - s3.m_v2.z) * t >> 15);
				// When segments were dropped, v3 is aligned with the original curve's tangent at
				// the cut, keeping its distance, so the trimmed end leaves in the direction the
				// road had there.
				if (split1.m_segments.Length <= segmentNum && tt >= 0) {
					FixedVector3D d = FixedMath.BezierTangent3D(s.m_v1, s.m_v2, s.m_v3, s.m_v4, tt);
					Vector3 t2 = new Vector3(d.x / 1024.0f, d.y / 1024.0f, d.z / 1024.0f);
					Vector3 t3 = new Vector3(s3.m_v3.x / 1024.0f, s3.m_v3.y / 1024.0f, s3.m_v3.z / 1024.0f);
					t3 = mindistpos - Vector3.Normalize(t2) * Vector3.Distance(t3, mindistpos);
					s3.m_v3.x = (int)(t3.x*1024);
					s3.m_v3.y = (int)(t3.y*1024);
					s3.m_v3.z = (int)(t3.z*1024);
				}
				
				t = (int)((angleNum + minRad2 / dpm) * 1024);
				tt = t;
				if (split2.m_segments.Length < r.m_segments.Length - segmentNum) {
					t = 0;
				}
				t = Mathf.Clamp(t, 1024, 1024*31);
				s3 = split2.m_segments[0];
				// The same subdivision for the curve's second part: v3 and v2 become the second-
				// and first-level points from the end; v1 is left for calculateEndPoints.
				int s3v2x = s3.m_v2.x + (int)(((long)s3.m_v3.x - s3.m_v2.x) * t >> 15);
				int s3v2y = s3.m_v2.y + (int)(((long)s3.m_v3.y - s3.m_v2.y) * t >> 15);
				int s3v2z = s3.m_v2.z + (int)(((long)s3.m_v3.z - s3.m_v2.z) * t >> 15);
				s3.m_v3.x = s3.m_v3.x + (int)(((long)s3.m_v4.x - s3.m_v3.x) * t >> 15);
				s3.m_v3.y = s3.m_v3.y + (int)(((long)s3.m_v4.y - s3.m_v3.y) * t >> 15);
				s3.m_v3.z = s3.m_v3.z + (int)(((long)s3.m_v4.z - s3.m_v3.z) * t >> 15);
				s3.m_v2.x = s3v2x + (int)(((long)s3.m_v3.x - s3v2x) * t >> 15);
				s3.m_v2.y = s3v2y + (int)(((long)s3.m_v3.y - s3v2y) * t >> 15);
				s3.m_v2.z = s3v2z + (int)(((long)s3.m_v3.z - s3v2z) * t >> 15);
				if (split1.m_segments.Length <= segmentNum && tt <= 32768) {
					FixedVector3D d = FixedMath.BezierTangent3D(s.m_v1, s.m_v2, s.m_v3, s.m_v4, tt);
					Vector3 t2 = new Vector3(d.x / 1024.0f, d.y / 1024.0f, d.z / 1024.0f);
					Vector3 t3 = new Vector3(s3.m_v2.x / 1024.0f, s3.m_v2.y / 1024.0f, s3.m_v2.z / 1024.0f);
					t3 = mindistpos + Vector3.Normalize(t2) * Vector3.Distance(t3, mindistpos);
					s3.m_v2.x = (int)(t3.x*1024);
					s3.m_v2.y = (int)(t3.y*1024);
					s3.m_v2.z = (int)(t3.z*1024);
				}
				calculateJunctionData(junction);
				// The radii from this pass set how far the next pass trims each piece from the
				// junction.
				minRad1 = calculateRoadJunctionOffset(split1, junction, errors && repeat == 7);
				minRad2 = calculateRoadJunctionOffset(split2, junction, errors && repeat == 7);
			}
			
			calculateEndPoints(split1, errors);
			calculateEndPoints(split2, errors);
			calculateEndPoints(m_road, errors);
			split1.m_startJunction = r.m_startJunction;
			split2.m_endJunction = r.m_endJunction;

			junction.updateLaneData();
			
			SetIsVisible(split1, true);
			SetIsVisible(split2, true);
			SetIsVisible(m_road, true);
		}
		
		junction.UpdateType();
		if (pathError && errors) {
			setError(r, junction, ToolError.IntersectionDistanceTooSmall, pathErrorPos);
		}
	}
	
	/// <summary>
	/// A road with no segments removes its originals from the world; otherwise the originals are
	/// hidden and the new road is added. Both go through the action manager.
	/// </summary>
	void FinishRoad(RoadData r) {
		if (r.m_segments == null || r.m_segments.Length == 0) {
			if (r.m_originalRoad != null) {
				r.m_originalRoad.SetVisible(false);
				r.m_originalRoad.UnFinalizeMesh();
				m_actionManager.AddAction(new RemoveObjectAction(r.m_originalRoad, m_gameState.m_localPlayer));
				r.m_originalRoad = null;
			}
			if (r.m_originalRoad2 != null) {
				r.m_originalRoad2.SetVisible(false);
				r.m_originalRoad2.UnFinalizeMesh();
				m_actionManager.AddAction(new RemoveObjectAction(r.m_originalRoad2, m_gameState.m_localPlayer));
				r.m_originalRoad2 = null;
			}
			r.m_placementData = null;
			r.DestroyMapObject();
		}
		else {
			if (r.m_originalRoad != null) {
				r.m_originalRoad.SetVisible(false);
				r.m_originalRoad.UnFinalizeMesh();
			}
			if (r.m_originalRoad2 != null) {
				r.m_originalRoad2.SetVisible(false);
				r.m_originalRoad2.UnFinalizeMesh();
			}
			m_actionManager.AddAction(new AddObjectAction(r, m_gameState.m_localPlayer));
		}
	}

	/// <summary>
	/// A junction with no arms removes its original; otherwise the original is hidden and the new
	/// junction added.
	/// </summary>
	void FinishJunction(JunctionData j) {
		if (j.m_roads == null || j.m_roads.Length == 0) {
			if (j.m_originalJunction != null) {
				j.m_originalJunction.SetVisible(false);
				j.m_originalJunction.UnFinalizeMesh();
				m_actionManager.AddAction(new RemoveObjectAction(j.m_originalJunction, m_gameState.m_localPlayer));
				j.m_originalJunction = null;
			}
			j.DestroyMapObject();
		}
		else {
			if (j.m_originalJunction != null) {
				j.m_originalJunction.SetVisible(false);
				j.m_originalJunction.UnFinalizeMesh();
			}
			m_actionManager.AddAction(new AddObjectAction(j, m_gameState.m_localPlayer));
		}
	}
	
	/// <summary>
	/// Commits the road preview: length statistics first (by Track or Road type), then one action
	/// group. Each visible temporary is finished and replaced with a fresh instance, so the
	/// submitted objects are never changed by this tool again. The new m_road takes the current
	/// type.
	/// </summary>
	public void FinishRoad() {
		if (m_road.m_visible && m_road.m_segments != null && m_road.m_segments.Length != 0 && m_road.m_type != null) {
			StatManager.Lock();
			try {
				StatManager.Array roadLength = StatManager.Get<StatManager.Array>("road-build-length");
				StatManager.Array roadLengthLast = StatManager.Get<StatManager.Array>("road-build-length-last");
				roadLength.Get<StatManager.Long>(string.Empty).Modify(false, m_road.m_length);
				roadLengthLast.Get<StatManager.Long>(string.Empty).Modify(true, m_road.m_length);
				if (m_road.m_type.m_type == RoadType.Type.Track) {
					roadLength.Get<StatManager.Long>("track").Modify(false, m_road.m_length);
					roadLengthLast.Get<StatManager.Long>("track").Modify(true, m_road.m_length);
				}
				else if (m_road.m_type.m_type == RoadType.Type.Road) {
					roadLength.Get<StatManager.Long>("road").Modify(false, m_road.m_length);
					roadLengthLast.Get<StatManager.Long>("road").Modify(true, m_road.m_length);
				}
			}
			finally {
				StatManager.Unlock();
			}
		}

		m_actionManager.BeginGroup(m_gameState.m_localPlayer);
		try {
			m_startCollider = null;
			m_roadCollider = null;
			m_startJunctionCollider = null;
			m_junctionCollider = null;
			if (m_startJunction.m_visible) {
				FinishJunction(m_startJunction);
				m_startJunction = new JunctionData();
				m_startJunction.m_gameState = m_gameState;
			}
			if (m_endJunction.m_visible) {
				FinishJunction(m_endJunction);
				m_endJunction = new JunctionData();
				m_endJunction.m_gameState = m_gameState;
			}
			if (m_road.m_visible) {
				FinishRoad(m_road);
				m_road = new RoadData();
				m_road.m_gameState = m_gameState;
				m_road.m_typeInfo = m_typeInfo;
				m_road.m_type = m_type;
			}
			if (m_startRoad1.m_visible) {
				FinishRoad(m_startRoad1);
				m_startRoad1 = new RoadData();
				m_startRoad1.m_gameState = m_gameState;
			}
			if (m_startRoad2.m_visible) {
				FinishRoad(m_startRoad2);
				m_startRoad2 = new RoadData();
				m_startRoad2.m_gameState = m_gameState;
			}
			if (m_endRoad1.m_visible) {
				FinishRoad(m_endRoad1);
				m_endRoad1 = new RoadData();
				m_endRoad1.m_gameState = m_gameState;
			}
			if (m_endRoad2.m_visible) {
				FinishRoad(m_endRoad2);
				m_endRoad2 = new RoadData();
				m_endRoad2.m_gameState = m_gameState;
			}
			
			m_positionCount = 0;
			m_fixedCount = 0;
			m_mouseOverEnd = false;
			m_road.m_placementData = null;
		}
		finally {
			m_actionManager.SetLocalLock();
			m_actionManager.EndGroup(m_gameState.m_localPlayer);
		}
	}

	/// <summary>
	/// Doubles the capacity when full, e.g. 32 to 64, keeping existing points.
	/// </summary>
	void AddPosition(Vector3 pos) {
		if (m_positionCount == m_positions.Length) {
			Vector3[] d = new Vector3[m_positionCount << 1];
			m_positions.CopyTo(d, 0);
			m_positions = d;
		}
		m_positions[m_positionCount++] = pos;
	}
	
	void OnDrawGizmos() {
		if (m_positionCount == 0) {	
			return;
		}
		Gizmos.color = m_errorCount == 0 ? new Color(1, 1, 1, 1) : new Color(1, 0, 0, 1);
		Gizmos.DrawWireSphere(m_positions[0], 5);
		for (int i = 1; i < m_positionCount; ++i) {
			Gizmos.DrawLine(m_positions[i - 1], m_positions[i]);
			Gizmos.DrawWireSphere(m_positions[i], 5);
		}
	}

	/// <summary>
	/// Keeps the first min(old, new) segments and creates fresh ones for added slots; an array of
	/// the right size is left as is.
	/// </summary>
	void SetSegmentCount(RoadData r, int num) {
		int num2 = r.m_segments == null ? 0 : r.m_segments.Length;
		if (num2 != num) {
			RoadSegmentData[] data = new RoadSegmentData[num];
			if (num2 != 0 && num != 0) {
				System.Array.Copy(r.m_segments, data, Mathf.Min(num2, num));
			}
			for (int i = num2; i < num; ++i) {
				data[i] = new RoadSegmentData();
			}
			r.m_segments = data;
		}
	}
	
	void updateRoadData() {
		updateRoadData(true);
	}
	/// <summary>
	/// Builds m_road's cubic segments through m_positions, one per pair of points. Inner tangents
	/// blend neighbouring legs, control arms are 0.3–0.5 of the leg length, and ends at a junction
	/// turn away from the other arms. The control-point heights are then clamped.
	/// </summary>
	void updateRoadData(bool checkJunctions) {
		if (m_positionCount != 0) {
			SetSegmentCount(m_road, m_positionCount - 1);
		}
		if (m_positionCount >= 2) {
			float prevDist = Vector3.Distance(m_positions[1], m_positions[0]);
			float prevDist2 = prevDist;
			float nextDist = prevDist;
			for (int i = 1; i < m_positionCount; ++i) {
				if ((i + 1) < m_positionCount) {
					nextDist = Vector3.Distance(m_positions[i + 1], m_positions[i]);
				}
				// Each leg is divided by its squared length, giving a vector of length 1/|leg|, so
				// the shorter leg has more say in the blended direction. The first leg is
				// flattened so the road leaves its start level.
				Vector3 sdir = m_positions[i - 1] - m_positions[Mathf.Max(0, i - 2)];
				Vector3 edir = m_positions[i] - m_positions[i - 1];
				if (i == 1) {
					sdir.y = 0;
					edir.y = 0;
				}
				Vector3 dir = Vector3.Normalize((sdir / Mathf.Max(1, sdir.sqrMagnitude)) + (edir / Mathf.Max(1, edir.sqrMagnitude)));
				
				Vector3 sdir2 = m_positions[i - 1] - m_positions[i];
				Vector3 edir2 = m_positions[i] - m_positions[Mathf.Min(m_positionCount - 1, i + 1)];
				if (i == m_positionCount - 1) {
					sdir2.y = 0;
					edir2.y = 0;
				}
				Vector3 dir2 = Vector3.Normalize((sdir2 / Mathf.Max(1, sdir2.sqrMagnitude)) + (edir2 / Mathf.Max(1, edir2.sqrMagnitude)));
				
				// Arms are 0.4 of the leg minus a turn term, clamped to 0.3–0.5. Example: a leg of
				// 10 continuing straight on into a leg of 10 gives dot 100, so 0.4 - 0.1 = 0.3 and
				// an arm of 3.
				float offset1 = prevDist * Mathf.Clamp(0.4f - Vector3.Dot(sdir, edir) / Mathf.Max(1, prevDist * prevDist2) * 0.1f, 0.3f, 0.5f);
				float offset2 = prevDist * Mathf.Clamp(0.4f - Vector3.Dot(sdir2, edir2) / Mathf.Max(1, prevDist * nextDist) * 0.1f, 0.3f, 0.5f);
				
				// The first point has no incoming leg, so with a following point its direction is
				// blended with the next one and it takes offset2.
				if (i == 1) {
					if (m_positionCount >= 3) {
						dir = Vector3.Normalize(dir * (1.0f - Vector3.Dot(dir, dir2) * 2.0f) + dir2);
						offset1 = offset2;
					}
					// The new road's start direction is turned at least 0.15π (27 degrees) away
					// from every other arm, or 0.76π from arms that end there when all arms are
					// expressways. Example: an arm 10 degrees to the left (0.1745 rad) turns the
					// start by 0.471 - 0.1745 = 0.297 rad.
					if (checkJunctions && m_road.m_startJunction != null && m_road.m_startJunction.m_roads != null) {
						float sangle = Mathf.Atan2(dir.x, dir.z);
						float adjustAngleLeft = 0;
						float adjustAngleRight = 0;
						bool expressWays = true;
						JunctionData j = m_road.m_startJunction;
						for (int ji = 0; ji < j.m_roads.Length; ++ji) {
							if (!j.m_roads[ji].m_road.m_type.m_expressWay) {
								expressWays = false;
							}
						}
						for (int ji = 0; ji < j.m_roads.Length; ++ji) {
							RoadData r = j.m_roads[ji].m_road;
							if (r == m_road || r == null || r.m_segments == null || r.m_segments.Length == 0) {
								continue;
							}
							Vector3 dir3;
							float maxAngle = Mathf.PI * 0.15f;
							if (r.m_endJunction == j || (r.m_endJunction == j.m_originalJunction && r.m_endJunction != null)) {
								RoadSegmentData rs = r.m_segments[r.m_segments.Length - 1];
								dir3 = new Vector3((rs.m_v3.x - j.m_position.x) / 1024.0f, 0, (rs.m_v3.z - j.m_position.z) / 1024.0f);
								if (expressWays) {
									maxAngle = Mathf.PI * 0.76f;
								}
							}
							else {
								RoadSegmentData rs = r.m_segments[0];
								dir3 = new Vector3((rs.m_v2.x - j.m_position.x) / 1024.0f, 0, (rs.m_v2.z - j.m_position.z) / 1024.0f);
							}
							dir3.Normalize();
							float tangle = Mathf.Atan2(dir3.x, dir3.z);
							float dangle = sangle - tangle;
							if (dangle > Mathf.PI) {
								dangle -= 2 * Mathf.PI;
							}
							if (dangle < -Mathf.PI) {
								dangle += 2 * Mathf.PI;
							}
							if (dangle > 0.01f) {
								adjustAngleLeft = Mathf.Max(adjustAngleLeft, maxAngle - dangle);
							}
							else if (dangle < -0.01f) {
								adjustAngleRight = Mathf.Min(adjustAngleRight, -maxAngle - dangle);
							}
						}
						if (adjustAngleLeft > 0) {
							dir = new Vector3(Mathf.Sin(sangle + adjustAngleLeft), 0, Mathf.Cos(sangle + adjustAngleLeft));
						}
						else if (adjustAngleRight < 0) {
							dir = new Vector3(Mathf.Sin(sangle + adjustAngleRight), 0, Mathf.Cos(sangle + adjustAngleRight));
						}
					}
				}
				// The last point mirrors the first: its direction blends with the previous one and
				// it is kept clear of arms at the end junction.
				if (i == m_positionCount - 1) {
					if (m_positionCount >= 3) {
						dir2 = Vector3.Normalize(dir2 * (1.0f - Vector3.Dot(dir, dir2) * 2.0f) + dir);
						offset2 = offset1;
					}
					if (checkJunctions && m_road.m_endJunction != null && m_road.m_endJunction.m_roads != null) {
						float sangle = Mathf.Atan2(dir2.x, dir2.z);
						float adjustAngleLeft = 0;
						float adjustAngleRight = 0;
						bool expressWays = true;
						JunctionData j = m_road.m_endJunction;
						for (int ji = 0; ji < j.m_roads.Length; ++ji) {
							if (!j.m_roads[ji].m_road.m_type.m_expressWay) {
								expressWays = false;
							}
						}
						for (int ji = 0; ji < j.m_roads.Length; ++ji) {
							RoadData r = j.m_roads[ji].m_road;
							if (r == m_road || r == null || r.m_segments == null || r.m_segments.Length == 0) {
								continue;
							}
							Vector3 dir3;
							float maxAngle = Mathf.PI * 0.15f;
							if (r.m_startJunction == j || (r.m_startJunction == j.m_originalJunction && r.m_startJunction != null)) {
								RoadSegmentData rs = r.m_segments[0];
								dir3 = new Vector3((rs.m_v2.x - j.m_position.x) / 1024.0f, 0, (rs.m_v2.z - j.m_position.z) / 1024.0f);
								if (expressWays) {
									maxAngle = Mathf.PI * 0.76f;
								}
							}
							else {
								RoadSegmentData rs = r.m_segments[r.m_segments.Length - 1];
								dir3 = new Vector3((rs.m_v3.x - j.m_position.x) / 1024.0f, 0, (rs.m_v3.z - j.m_position.z) / 1024.0f);
							}
							dir3.Normalize();
							float tangle = Mathf.Atan2(dir3.x, dir3.z);
							float dangle = sangle - tangle;
							if (dangle > Mathf.PI) {
								dangle -= 2 * Mathf.PI;
							}
							if (dangle < -Mathf.PI) {
								dangle += 2 * Mathf.PI;
							}
							if (dangle > 0.01f) {
								adjustAngleLeft = Mathf.Max(adjustAngleLeft, maxAngle - dangle);
							}
							else if (dangle < -0.01f) {
								adjustAngleRight = Mathf.Min(adjustAngleRight, -maxAngle - dangle);
							}
						}
						if (adjustAngleLeft > 0) {
							dir2 = new Vector3(Mathf.Sin(sangle + adjustAngleLeft), 0, Mathf.Cos(sangle + adjustAngleLeft));
						}
						else if (adjustAngleRight < 0) {
							dir2 = new Vector3(Mathf.Sin(sangle + adjustAngleRight), 0, Mathf.Cos(sangle + adjustAngleRight));
						}
					}
				}
				RoadSegmentData s = m_road.m_segments[i - 1];
				s.m_v1.x = (int)(m_positions[i - 1].x * 1024);
				s.m_v1.y = (int)(m_positions[i - 1].y * 1024);
				s.m_v1.z = (int)(m_positions[i - 1].z * 1024);
				s.m_v2.x = (int)((m_positions[i - 1].x + dir.x * offset1) * 1024);
				s.m_v2.y = (int)((m_positions[i - 1].y + dir.y * offset1) * 1024);
				s.m_v2.z = (int)((m_positions[i - 1].z + dir.z * offset1) * 1024);
				s.m_v3.x = (int)((m_positions[i].x + dir2.x * offset2) * 1024);
				s.m_v3.y = (int)((m_positions[i].y + dir2.y * offset2) * 1024);
				s.m_v3.z = (int)((m_positions[i].z + dir2.z * offset2) * 1024);
				s.m_v4.x = (int)((m_positions[i].x) * 1024);
				s.m_v4.y = (int)((m_positions[i].y) * 1024);
				s.m_v4.z = (int)((m_positions[i].z) * 1024);
				
				prevDist2 = prevDist;
				prevDist = nextDist;
			}
			
			// Control-point heights stay between the segment's end heights, widened to what the
			// previous or next segment's slope would reach. Example: ends at 10 and 20 with the
			// prior start at 4 extrapolate to 16, limiting v2.y to 10–16.
			for (int i = 1; i < m_positionCount; ++i) {
				RoadSegmentData s = m_road.m_segments[i - 1];
				int minHeight = Mathf.Min(s.m_v1.y, s.m_v4.y);
				int maxHeight = Mathf.Max(s.m_v1.y, s.m_v4.y);
				if (i > 1) {
					RoadSegmentData s2 = m_road.m_segments[i - 2];
					minHeight = Mathf.Min(Mathf.Max(minHeight, s.m_v1.y * 2 - s2.m_v1.y), s.m_v1.y);
					maxHeight = Mathf.Max(Mathf.Min(maxHeight, s.m_v1.y * 2 - s2.m_v1.y), s.m_v1.y);
				}
				s.m_v2.y = Mathf.Clamp(s.m_v2.y, minHeight, maxHeight);

				minHeight = Mathf.Min(s.m_v1.y, s.m_v4.y);
				maxHeight = Mathf.Max(s.m_v1.y, s.m_v4.y);
				if (i < m_positionCount - 1) {
					RoadSegmentData s2 = m_road.m_segments[i];
					minHeight = Mathf.Min(Mathf.Max(minHeight, s.m_v4.y * 2 - s2.m_v4.y), s.m_v4.y);
					maxHeight = Mathf.Max(Mathf.Min(maxHeight, s.m_v4.y * 2 - s2.m_v4.y), s.m_v4.y);
				}
				s.m_v3.y = Mathf.Clamp(s.m_v3.y, minHeight, maxHeight);
			}
		}
	}
	
	/// <summary>
	/// Sets each arm's direction from the junction toward its road's nearest inner control point,
	/// stored ×65536, with an angle of 131072 per full turn. Arms with no segments get zero. The
	/// arms are then bubble-sorted by ascending angle, which the neighbour lookups in this class
	/// depend on.
	/// </summary>
	void calculateJunctionData(JunctionData j) {
		for (int i = 0; i < j.m_roads.Length; ++i) {
			RoadData r = j.m_roads[i].m_road;
			if (r.m_segments == null || r.m_segments.Length == 0) {
				j.m_roads[i].m_direction = new FixedVector2D();
				j.m_roads[i].m_angle = 0;
			}
			else {
				Vector3 dir;
				if (r.m_startJunction == j || (r.m_startJunction == j.m_originalJunction && r.m_startJunction != null)) {
					RoadSegmentData s = r.m_segments[0];
					dir = new Vector3((s.m_v2.x - j.m_position.x) / 1024.0f, 0, (s.m_v2.z - j.m_position.z) / 1024.0f);
				}
				else {
					RoadSegmentData s = r.m_segments[r.m_segments.Length - 1];
					dir = new Vector3((s.m_v3.x - j.m_position.x) / 1024.0f, 0, (s.m_v3.z - j.m_position.z) / 1024.0f);
				}
				dir.Normalize();
				
				j.m_roads[i].m_direction.x = (int)(dir.x * 65536);
				j.m_roads[i].m_direction.z = (int)(dir.z * 65536);
				j.m_roads[i].m_angle = (int)(Mathf.Atan2(dir.x, dir.z) * (131072 / (2 * Mathf.PI)));
			}
		}
		
		bool swapped;
		do {
			swapped = false;
			for (int i = 1; i < j.m_roads.Length; ++i) {
				if (j.m_roads[i - 1].m_angle > j.m_roads[i].m_angle) {
					JunctionRoad temp = j.m_roads[i - 1];
					j.m_roads[i - 1] = j.m_roads[i];
					j.m_roads[i] = temp;
					swapped = true;
				}
			}
		} while (swapped);
	}

	/// <summary>
	/// Distance to pull road r's end back from junction j's centre so it clears its neighbours in
	/// angle order. It is 0 while any error exists and 3 plus extra for a lone or unmatched arm.
	/// Otherwise the widths and the angles to the previous and next arms decide it, plus 1.
	/// </summary>
	float calculateRoadJunctionOffset(RoadData r, JunctionData j, bool errors) {
		// Tracks and expressways get 5 extra units unless a neighbouring arm is an ordinary road.
		float slope = ((r.m_type.m_type == RoadType.Type.Track || r.m_type.m_expressWay) ? 5 : 0);
		if (m_errorCount != 0) {
			return 0;
		}
		if (j.m_roads.Length == 1) {
			return 3 + slope;
		}
		int ri = 0;
		for (; ri < j.m_roads.Length; ++ri) {
			if (j.m_roads[ri].m_road == r || (j.m_roads[ri].m_road == r.m_originalRoad && r.m_originalRoad != null) || (j.m_roads[ri].m_road == r.m_originalRoad2 && r.m_originalRoad2 != null)) {
				break;
			}
		}
		if (ri == j.m_roads.Length) {
			return 3 + slope;
		}
		JunctionRoad r2 = j.m_roads[(ri + j.m_roads.Length - 1) % j.m_roads.Length];
		JunctionRoad r1 = j.m_roads[ri];
		JunctionRoad r3 = j.m_roads[(ri + 1) % j.m_roads.Length];
		if (r2.m_road.m_type.m_type == RoadType.Type.Road && !r2.m_road.m_type.m_expressWay) {
			slope = 0;
		}
		if (r3.m_road.m_type.m_type == RoadType.Type.Road && !r3.m_road.m_type.m_expressWay) {
			slope = 0;
		}
		if (r2.m_direction.x == 0 && r2.m_direction.z == 0) {
			return 3 + slope;
		}
		if (r3.m_direction.x == 0 && r3.m_direction.z == 0) {
			return 3 + slope;
		}
		float rw2 = (r2.m_road.m_type.GetWidth() / 1024f) * 0.5f;
		float rw1 = (r.m_type.GetWidth() / 1024f) * 0.5f;
		float rw3 = (r3.m_road.m_type.GetWidth() / 1024f) * 0.5f;
		
		Vector3 dir3 = new Vector3(r2.m_direction.x / 65536.0f, 0, r2.m_direction.z / 65536.0f);
		Vector3 dir1 = new Vector3(r1.m_direction.x / 65536.0f, 0, r1.m_direction.z / 65536.0f);
		Vector3 dir2 = new Vector3(r3.m_direction.x / 65536.0f, 0, r3.m_direction.z / 65536.0f);
		Vector3 side;
		float minRad1 = r.m_type.m_platformWidth != 0 ? 4 : 2;
		// The cross product is the sine of the angle between the arms. Above 0.2 (about 11.5
		// degrees), the radius needed for the edges to clear is computed. Example: a 10-wide road
		// with 10-wide neighbours at ±90 degrees needs 5 on each side, giving 5+1 = 6.
		float f = dir1.x * dir3.z - dir1.z * dir3.x;
		if (Mathf.Abs(f) > 0.2f) {
			minRad1 = Mathf.Max(minRad1, ((dir3.z * rw2 + dir1.z * rw1) * dir3.z + (dir3.x * rw2 + dir1.x * rw1) * dir3.x) / f);
			// Very narrow angles are capped at 2.5 times the summed half widths and, when
			// requested, reported as IntersectionAngleTooSmall.
			if (minRad1 >= (rw2 + rw1) * 2.5001f) {
				minRad1 = (rw2 + rw1) * 2.5f;
				if (errors) {
					side = new Vector3(j.m_position.x / 1024.0f, j.m_position.y / 1024.0f, j.m_position.z / 1024.0f);
					side += (dir1 + dir3) * minRad1 * 0.5f;
					setError(j, r, ToolError.IntersectionAngleTooSmall, side);
				}
			}
		}
		else {
			// Nearly parallel arms use three times the width difference, limited to 0.8 of this
			// road's half width.
			minRad1 = Mathf.Max(minRad1, Mathf.Min(Mathf.Abs(rw2 - rw1) * 3.0f, rw1 * 0.8f));
		}
		
		float minRad2 = minRad1;
		f = dir1.z * dir2.x - dir1.x * dir2.z;
		if (Mathf.Abs(f) > 0.2f) {
			minRad2 = Mathf.Max(minRad2, ((dir2.z * rw3 + dir1.z * rw1) * dir2.z + (dir2.x * rw3 + dir1.x * rw1) * dir2.x) / f);
			if (minRad2 >= (rw3 + rw1) * 2.5001f) {
				minRad2 = (rw3 + rw1) * 2.5f;
				if (errors) {
					side = new Vector3(j.m_position.x / 1024.0f, j.m_position.y / 1024.0f, j.m_position.z / 1024.0f);
					side += (dir1 + dir3) * minRad2 * 0.5f;
					setError(j, r, ToolError.IntersectionAngleTooSmall, side);
				}
			}
		}
		else {
			minRad2 = Mathf.Max(minRad2, Mathf.Min(Mathf.Abs(rw3 - rw1) * 3.0f, rw1 * 0.8f));
		}
		
		return minRad2 + 1 + slope;
	}
	
	/// <summary>
	/// Moves each end of r that has a junction: v1 goes from the junction centre along the
	/// direction to v2 by calculateRoadJunctionOffset, at the junction's height. The control arms
	/// are shortened to 0.3–0.5 of the end chord. Example: offset 6, v2 at 10 and v4 at 30 on a
	/// line put v1 at 6 and v2 at 16, then cut the arm to 0.3×24 = 7.2, so v2 ends at 13.2.
	/// </summary>
	void calculateEndPoints(RoadData r, bool errors) {
		if (r.m_startJunction != null && r.m_segments != null && r.m_segments.Length != 0) {
			RoadSegmentData s1 = r.m_segments[0];
			RoadSegmentData s2 = r.m_segments[Mathf.Min(r.m_segments.Length - 1, 1)];
			Vector3 p1 = new Vector3(r.m_startJunction.m_position.x / 1024.0f, r.m_startJunction.m_position.y / 1024.0f, r.m_startJunction.m_position.z / 1024.0f);
			Vector3 p2 = new Vector3(s1.m_v2.x / 1024.0f, p1.y, s1.m_v2.z / 1024.0f);
			Vector3 p3 = new Vector3(s1.m_v3.x / 1024.0f, p1.y, s1.m_v3.z / 1024.0f);
			Vector3 p4 = new Vector3(s1.m_v4.x / 1024.0f, p1.y, s1.m_v4.z / 1024.0f);
			Vector3 p5 = new Vector3(s2.m_v4.x / 1024.0f, p1.y, s2.m_v4.z / 1024.0f);
			Vector3 d = Vector3.Normalize(p2 - p1) * calculateRoadJunctionOffset(r, r.m_startJunction, errors);
			Vector3 p1b = p1 + d;
			p2 += d;
			Vector3 dir1 = p1b - p4;
			Vector3 dir2 = p4 - p5;
			float dist = Vector3.Distance(p1b, p4);
			float f = Mathf.Clamp(0.4f - Vector3.Dot(dir1, dir2) / Mathf.Max(1, dist * dir2.magnitude) * 0.1f, 0.3f, 0.5f);
			float dist2 = Vector3.Distance(p2, p1b);
			if (dist2 > dist * f) {
				p2 = (p2 - p1b) * (dist * f / dist2) + p1b;
			}
			dist2 = Vector3.Distance(p3, p4);
			if (dist2 > dist * f) {
				p3 = (p3 - p4) * (dist * f / dist2) + p4;
				s1.m_v3.x = (int)(p3.x * 1024);
				s1.m_v3.z = (int)(p3.z * 1024);
			}
			s1.m_v1.x = (int)(p1b.x * 1024);
			s1.m_v1.y = (int)(p1b.y * 1024);
			s1.m_v1.z = (int)(p1b.z * 1024);
			s1.m_v2.x = (int)(p2.x * 1024);
			s1.m_v2.y = (int)(p2.y * 1024);
			s1.m_v2.z = (int)(p2.z * 1024);
		}
		if (r.m_endJunction != null && r.m_segments != null && r.m_segments.Length != 0) {
			RoadSegmentData s1 = r.m_segments[r.m_segments.Length - 1];
			RoadSegmentData s2 = r.m_segments[Mathf.Max(0, r.m_segments.Length - 2)];
			Vector3 p1 = new Vector3(r.m_endJunction.m_position.x / 1024.0f, r.m_endJunction.m_position.y / 1024.0f, r.m_endJunction.m_position.z / 1024.0f);
			Vector3 p2 = new Vector3(s2.m_v1.x / 1024.0f, p1.y, s2.m_v1.z / 1024.0f);
			Vector3 p3 = new Vector3(s1.m_v1.x / 1024.0f, p1.y, s1.m_v1.z / 1024.0f);
			Vector3 p4 = new Vector3(s1.m_v2.x / 1024.0f, p1.y, s1.m_v2.z / 1024.0f);
			Vector3 p5 = new Vector3(s1.m_v3.x / 1024.0f, p1.y, s1.m_v3.z / 1024.0f);
			Vector3 d = Vector3.Normalize(p5 - p1) * calculateRoadJunctionOffset(r, r.m_endJunction, errors);
			Vector3 p1b = p1 + d;
			p5 += d;
			Vector3 dir1 = p3 - p2;
			Vector3 dir2 = p1b - p3;
			float dist = Vector3.Distance(p3, p1b);
			float f = Mathf.Clamp(0.4f - Vector3.Dot(dir1, dir2) / Mathf.Max(1, dist * dir1.magnitude) * 0.1f, 0.3f, 0.5f);
			float dist2 = Vector3.Distance(p4, p3);
			if (dist2 > dist * f) {
				p4 = (p4 - p3) * (dist * f / dist2) + p3;
				s1.m_v2.x = (int)(p4.x * 1024);
				s1.m_v2.z = (int)(p4.z * 1024);
			}
			dist2 = Vector3.Distance(p5, p1b);
			if (dist2 > dist * f) {
				p5 = (p5 - p1b) * (dist * f / dist2) + p1b;
			}
			s1.m_v4.x = (int)(p1b.x * 1024);
			s1.m_v4.y = (int)(p1b.y * 1024);
			s1.m_v4.z = (int)(p1b.z * 1024);
			s1.m_v3.x = (int)(p5.x * 1024);
			s1.m_v3.y = (int)(p5.y * 1024);
			s1.m_v3.z = (int)(p5.z * 1024);
		}
	}
	
	/// <summary>
	/// Switching type clears the preview and picks up the cached copy for the new type. resetType,
	/// or a type with no copy yet, creates a fresh copy; resetType itself is used when given.
	/// m_road's map object is rebuilt for the new type.
	/// </summary>
	public void SetTypeInfo(RoadTypeDataStore.RoadTypeInfo typeInfo, RoadType resetType) {
		if (m_typeInfo == typeInfo && resetType == null) {
			return;
		}
		Clear();
		m_typeInfo = typeInfo;
		if (resetType != null || !m_types.TryGetValue(m_typeInfo, out m_type)) {
			m_type = new RoadType(resetType != null ? resetType : m_typeInfo.m_type);
			m_types[m_typeInfo] = m_type;
		}
		m_road.DestroyMapObject();
		m_road.m_typeInfo = m_typeInfo;
		m_road.m_type = m_type;
	}

	/// <summary>
	/// For two-way types, laneCountB follows laneCountA. Shoulders use sidewalks of 2048 (2 units)
	/// instead of 4096 (4 units).
	/// </summary>
	public void SetTypeParams(int laneCount, bool shoulder, bool busLane, bool parkingLane) {
		if (m_type.m_laneCountA != laneCount) {
			m_type.m_laneCountA = laneCount;
			if (!m_typeInfo.m_oneWay) {
				m_type.m_laneCountB = laneCount;
			}
		}
		if (m_type.m_shoulder != shoulder) {
			m_type.m_shoulder = shoulder;
			if (shoulder) {
				m_type.m_sidewalkWidthL = 2048;
				m_type.m_sidewalkWidthR = 2048;
			}
			else {
				m_type.m_sidewalkWidthL = 4096;
				m_type.m_sidewalkWidthR = 4096;
			}
		}
		m_type.m_busLane = busLane;
		m_type.m_parkingLane = parkingLane;
		m_assetBrowser.ResetPreview();
	}
	
	/// <summary>
	/// Syncs the selection from the asset browser, then draws controls for lane count, sidewalks,
	/// bus lanes and parking as the type allows. Each change resets the preview.
	/// </summary>
	public override void OnToolGUI() {
		RoadTypeDataStore.RoadTypeInfo someRoadTypeInfo = m_assetBrowser.GetSelectedAsRoadTypeInfo();
		if (someRoadTypeInfo != null && someRoadTypeInfo != m_typeInfo) {
			SetTypeInfo(someRoadTypeInfo, null);
		}
		if (m_typeInfo != null) {
			if (m_typeInfo.m_maxLaneCount != 1) {
				GUILayout.BeginHorizontal();
				GUILayout.Label(Locale.Get("ID_LANE_COUNT"));
				int newLanes = m_type.m_laneCountA;
				// A parking lane is counted inside laneCountA (2 extra on one-way, 1 on two-way),
				// so the slider shows the count without it. Example: two-way with parking and
				// laneCountA 3 shows 2; moving to 3 stores 4.
				if (m_type.m_parkingLane) {
					newLanes = (int)GUILayout.HorizontalSlider(newLanes - (m_typeInfo.m_oneWay ? 2 : 1), 1, m_typeInfo.m_maxLaneCount) + (m_typeInfo.m_oneWay ? 2 : 1);
				}
				else {
					newLanes = (int)GUILayout.HorizontalSlider(newLanes, 1, m_typeInfo.m_maxLaneCount);
				}
				if (newLanes != m_type.m_laneCountA) {
					m_type.m_laneCountA = newLanes;
					if (!m_typeInfo.m_oneWay) {
						m_type.m_laneCountB = newLanes;
					}
					m_assetBrowser.ResetPreview();
				}
				GUILayout.EndHorizontal();
			}
			
			
			if (m_typeInfo.m_editSideWalks) {
				GUILayout.BeginHorizontal();
				// The toggle shows sidewalks, so the shoulder flag is its inverse.
				bool shoulder = !GUILayout.Toggle(!m_type.m_shoulder, Locale.Get("ID_SIDEWALKS"));
				if (shoulder != m_type.m_shoulder) {
					m_type.m_shoulder = shoulder;
					if (shoulder) {
						m_type.m_sidewalkWidthL = 2048;
						m_type.m_sidewalkWidthR = 2048;
					}
					else {
						m_type.m_sidewalkWidthL = 4096;
						m_type.m_sidewalkWidthR = 4096;
					}
					m_assetBrowser.ResetPreview();
				}
				GUILayout.EndHorizontal();
			}
			
			if (m_typeInfo.m_editBusLanes) {
				GUILayout.BeginHorizontal();
				bool newBusLane = GUILayout.Toggle(m_type.m_busLane, Locale.Get("ID_BUS_LANES"));
				if (newBusLane != m_type.m_busLane) {
					m_type.m_busLane = newBusLane;
					m_assetBrowser.ResetPreview();
				}
				GUILayout.EndHorizontal();
			}
			
			if (m_typeInfo.m_editParkingSpaces) {
				GUILayout.BeginHorizontal();
				bool newLane = GUILayout.Toggle(m_type.m_parkingLane, Locale.Get("ID_PARKING_SPACES"));
				if (newLane != m_type.m_parkingLane) {
					// Turning parking on or off changes laneCountA by the same amount the lane
					// slider subtracts, keeping the driving lane count the same.
					if (newLane) {
						m_type.m_laneCountA += m_typeInfo.m_oneWay ? 2 : 1;
					}
					else {
						m_type.m_laneCountA -= m_typeInfo.m_oneWay ? 2 : 1;
					}
					if (!m_typeInfo.m_oneWay) {
						m_type.m_laneCountB = m_type.m_laneCountA;
					}
					m_type.m_parkingLane = newLane;
					m_assetBrowser.ResetPreview();
				}
				GUILayout.EndHorizontal();
			}
		}
	}
}
