/*
 * Places buildings, stops and depots at the mouse cursor and previews them before they are built.
 * Each LateUpdate casts a ray chosen by the kind of placement, resolves the hit into a target
 * object, and snaps and orients m_placementData against roads, junctions, water or an existing
 * stop or depot. It then runs overlap checks that may push the preview aside, and records errors,
 * price and highlight colours. OnGUI turns input into rotation and elevation changes; the primary
 * action re-runs LateUpdate and, when no errors remain, FinishTool submits an AddObjectAction and
 * prepares the next variation. SetPlaceableInfo has to run first, because LateUpdate and
 * FinishTool return early while m_placementData is null.
 */
using System;
using UnityEngine;
public class PlacementTool :  ToolBaseAnchored {
    /// <summary>
    /// Height offset in fixed-point units of 1/1024, so 3072 gives a height of 3.0 in LateUpdate.
    /// The level keys change it in steps of 1024. SetElevation clamps it to ±20480 and forces it to
    /// 0 while a stop is being placed.
    /// </summary>
    public int m_elevation;
    
    /// <summary>
    /// Prefab for the height indicator. SetElevation instantiates it when the elevation becomes
    /// nonzero and destroys the instance when it returns to zero; LateUpdate positions and
    /// stretches the instance.
    /// </summary>
    public GameObject m_heightIndicator;
    /// <summary>
    /// FinishTool unchecks this after a landmark is placed outside editor mode, together with
    /// clearing m_placementData.
    /// </summary>
    public Checkbox m_toolsButton;
    public AudioClip m_constructSound;
    public AudioClip m_errorSound;
    public AudioClip m_elevationSound;
    public override bool showPreview {
        get {
            return true;
        }
    }
    private Camera m_mainCamera;
    private RoadTool m_roadTool;
    /// <summary>
    /// Object under the cursor, resolved in the latest LateUpdate. It gets a red or green overlay,
    /// CheckOverlaps ignores it, and while m_upgrading is set FinishTool casts it to the stop or
    /// depot being replaced.
    /// </summary>
    private ObjectData m_colliderData;
    [NonSerialized]
    private PlacementData m_placementData;
    /// <summary>
    /// Snapped fixed-point position for the current frame. checkCollisions moves the preview back
    /// here whenever a push-away attempt is abandoned.
    /// </summary>
    private FixedVector3D m_currentPos;
    /// <summary>
    /// Starts and is reset far outside the map. A hidden preview is only repositioned once the
    /// cursor is more than 1 unit from this point, so after a build the fresh, hidden preview stays
    /// hidden until the mouse moves away from the spot just built on.
    /// </summary>
    private Vector3 m_lastBuildPos;
    /// <summary>
    /// Facing angle that wraps at 65536 through the &amp; 65535 masks. Rotate keys and wheel steps
    /// use 512 (1/128 turn), and a right-click tap uses 8192 (1/8 turn).
    /// </summary>
    private int m_currentAngle;
    private ObjectManager m_objectManager;
    private ActionManager m_actionManager;
    /// <summary>
    /// Passed by ref to GetVariation and RandomizeColors, so every call advances it. It is reseeded
    /// after each build and on each new selection.
    /// </summary>
    private ulong m_randomSeed;
    /// <summary>
    /// Separates a right-click tap from a right-button-held scroll. A press clears it, a scroll
    /// while held sets it, and the 1/8-turn rotation on release happens only if it is still false.
    /// </summary>
    private bool m_mouseWheelUsed;
    [NonSerialized]
    private RoadTypeDataStore.RoadTypeInfo m_roadType;
    [NonSerialized]
    private PlaceableObject m_previousPO;
    /// <summary>
    /// Rebuilt on every LateUpdate. It holds the placement value, minus the replaced object's value
    /// when upgrading, plus the value of city props that overlapping stop parts would clear, and it
    /// is floored at 0.
    /// </summary>
    private long m_price;
    [NonSerialized]
    private GameObject m_heightIndicatorInstance;
    private bool m_upgrading;
    [NonSerialized]
    public bool m_placingStop;
    [NonSerialized]
    public Vector3 m_placingPosition;
    
    /// <summary>
    /// Building generator settings that OnToolGUI edits. m_currentIteration is -1 while idle and
    /// counts frames from 0 to m_iterationCount while Update is generating.
    /// </summary>
    private int m_iterationCount = 16;
    private int m_currentIteration = -1;
    private bool m_preserveOldBuildings = true;
    
    protected override void Awake() {
        base.Awake();
        m_mainCamera = GameObject.FindGameObjectWithTag("MainCamera").GetComponent<Camera>();
        m_roadTool = GetComponent<RoadTool>();
        // The far sentinel keeps the first placement from being held back by the distance test in
        // LateUpdate.
        m_lastBuildPos = new Vector3(-1000000.0f, -1000000.0f, -1000000.0f);
        m_objectManager = m_gameState.GetComponent<ObjectManager>();
        m_actionManager = m_gameState.GetComponent<ActionManager>();
        m_randomSeed = FixedMath.CalculateSeed(UnityEngine.Random.Range(0, 32768));
    }

    protected void OnGUI() {
        if (!m_gameState.m_gameStarted) {
            return;
        }
        Event current = Event.current;
        // The primary action is ignored while mouse input is disabled or the action manager holds
        // the local lock, which FinishTool sets after submitting an action. With errors pending it
        // only plays the error sound.
        if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.ToolActionPrimary, current)) {
            if (m_toolsController.m_enableMouseInput && !m_actionManager.GetLocalLock()) {
                if (m_errorCount != 0) {
                    m_gameState.m_localPlayer.PlayFeedbackSound(m_errorSound);
                } else {
                    m_gameState.EnterSimulationData();
                    try {
                        // Re-runs placement for this exact event before committing, so FinishTool
                        // sees the current position and error state. Building goes ahead only if
                        // that fresh pass left no errors.
                        LateUpdate();
                        if (m_errorCount == 0) {
                            FinishTool();
                        }
                    } finally {
                        m_gameState.ExitSimulationData();
                    }
                }
            }
        } else {
            if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.ToolActionSecondary, current)) {
                m_mouseWheelUsed = false;
            } else {
                if (SettingsManager.GetKeyUp(SettingsManager.InputKeyType.ToolActionSecondary, current)) {
                    if (m_toolsController.m_enableMouseInput && !m_mouseWheelUsed) {
                        // Rotates 1/8 turn on release of a right-click that had no wheel scroll.
                        // Worked example: 60000 + 8192 = 68192, and & 65535 gives 2656.
                        m_currentAngle = m_currentAngle + 8192 & 65535;
                    }
                } else {
                    if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.ToolLevelUp, current)) {
                        // SetElevation returns false when the clamped value is unchanged, so no
                        // sound plays at ±20480 or while placing a stop.
                        if (SetElevation(m_elevation + 1024)) {
                            m_gameState.m_localPlayer.PlayFeedbackSound(m_elevationSound);
                        }
                    } else {
                        if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.ToolLevelDown, current)) {
                            if (SetElevation(m_elevation - 1024)) {
                                m_gameState.m_localPlayer.PlayFeedbackSound(m_elevationSound);
                            }
                        } else {
                            if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.ToolRotateLeft, current)) {
                                m_currentAngle = m_currentAngle - 512 & 65535;
                            } else {
                                if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.ToolRotateRight, current)) {
                                    m_currentAngle = m_currentAngle + 512 & 65535;
                                }
                            }
                        }
                    }
                }
            }
        }
        // This runs outside the else-if chain, so a scroll event is handled even when a key branch
        // above also ran. It rotates 512 units in the direction of the scroll and marks the wheel
        // as used, so the button release adds no tap rotation.
        if (SettingsManager.mouseRotate && current.type == EventType.ScrollWheel && SettingsManager.GetKey(SettingsManager.InputKeyType.ToolActionSecondary)) {
            m_mouseWheelUsed = true;
            m_currentAngle = m_currentAngle + 512 * (int)Mathf.Sign(current.delta.y) & 65535;
        }
    }

    /// <summary>
    /// Spreads building generation over frames. Each frame with m_currentIteration at 0 or above
    /// makes one pass over indices 0 to 16383 with a fresh seed, then advances the counter. After
    /// m_iterationCount passes it returns to -1 and hides the bar. With 16 iterations, the first
    /// frame reports progress 1/16 = 0.0625.
    /// </summary>
    private void Update() {
        if (m_currentIteration >= 0) {
            ulong seed = FixedMath.CalculateSeed(UnityEngine.Random.Range(0, int.MaxValue));
            for (uint i = 0; i < 16384u; i += 1u) {
                // Receives the inverse of the preserve toggle.
                m_gameState.m_cityManager.GenerateBuilding(ref seed, i, !m_preserveOldBuildings);
            }
            if ((m_currentIteration += 1) == m_iterationCount) {
                m_currentIteration = -1;
                ProgressBar.Hide();
            } else {
                ProgressBar.Show("Building Generator", "Generating buildings... Please wait.", (float)m_currentIteration / (float)m_iterationCount);
            }
        }
    }

    /// <summary>
    /// Works out the preview state for the current mouse position. It first chooses raycast layers
    /// by placement kind, then, inside simulation-data access, resolves the hit to an ObjectData.
    /// It snaps the preview by case, totals the price and checks funds, updates the tooltip, and
    /// moves the highlight from the old target to the new one.
    /// </summary>
    private void LateUpdate() {
        if (!m_gameState.m_gameStarted) {
            return;
        }
        if(m_actionManager.GetLocalLock() || m_placementData == null) {
            return;
        }
        // Errors are cleared and rebuilt on every pass. OnGUI and SetVisible read m_errorCount as
        // it stands after this pass.
        setError(null, null, ToolError.NoError, Vector3.zero);
        Vector3 mousePosition = Input.mousePosition;
        Ray ray = m_mainCamera.ScreenPointToRay(mousePosition);
        // Keeps the previous frame's target, so its overlay can be cleared below if the target
        // changes.
        ObjectData colliderData = m_colliderData;
        System.Object collider = null;
        Vector3 hitPoint = Vector3.zero;
        bool hitTerrain = false;
        bool isPublicTransport = m_placementData is StopData;
        bool isDepot = m_placementData is DepotData;
        // Stops try layers in priority order and keep the first hit. Stops that are not waypoints
        // try the HUD layer first; stops that are not for water vehicles then try roads through
        // the object manager; water and terrain come last.
        if (isPublicTransport) {
            if (!((StopData)m_placementData).m_prefabObject.m_waypoint) {
                RaycastHit hitInfo;
                hitTerrain = Physics.Raycast(ray, out hitInfo, 100000.0f, 1 << LayerMask.NameToLayer("HUD"));
                collider = hitInfo.collider;
                hitPoint = hitInfo.point;
            }
            if (!hitTerrain && !((StopData)m_placementData).m_prefabObject.m_types[0].m_waterVehicle) {
                // Masking the Roads bit with the camera's culling mask gives 0 when the camera
                // does not render roads, so hidden roads cannot be targeted.
                hitTerrain = m_gameState.m_objectManager.Raycast(ray, out collider, out hitPoint, 20000.0f, 1 << LayerMask.NameToLayer("Roads") & m_mainCamera.cullingMask);
            }
            if (!hitTerrain) {
                RaycastHit hitInfo;
                hitTerrain = Physics.Raycast(ray, out hitInfo, 100000.0f, 1 << LayerMask.NameToLayer("Water") | 1 << LayerMask.NameToLayer("Terrain"));
                collider = hitInfo.collider;
                hitPoint = hitInfo.point;
            }
        } else if (isDepot) {
            RaycastHit hitInfo;
            hitTerrain = Physics.Raycast(ray, out hitInfo, 100000.0f, 1 << LayerMask.NameToLayer("HUD"));
            collider = hitInfo.collider;
            hitPoint = hitInfo.point;
            if (!hitTerrain) {
                if (((DepotObject)((DepotData)m_placementData).m_prefabObject).m_type.m_waterVehicle) {
                    RaycastHit hitInfo2;
                    hitTerrain = Physics.Raycast(ray, out hitInfo2, 100000.0f, 1 << LayerMask.NameToLayer("Water") | 1 << LayerMask.NameToLayer("Terrain"));
                    collider = hitInfo2.collider;
                    hitPoint = hitInfo2.point;
                } else {
                    hitTerrain = m_gameState.m_objectManager.Raycast(ray, out collider, out hitPoint, 20000.0f, 1 << LayerMask.NameToLayer("Roads") & m_mainCamera.cullingMask);
                    if (!hitTerrain) {
                        RaycastHit hitInfo2;
                        hitTerrain = Physics.Raycast(ray, out hitInfo2, 100000.0f, 1 << LayerMask.NameToLayer("Terrain"));
                        collider = hitInfo2.collider;
                        hitPoint = hitInfo2.point;
                    }
                }
            }
        } else {
            // Every other placeable targets terrain only.
            RaycastHit hitInfo;
            hitTerrain = Physics.Raycast(ray, out hitInfo, 100000.0f, 1 << LayerMask.NameToLayer("Terrain"));
            collider = hitInfo.collider;
            hitPoint = hitInfo.point;
        }
        m_price = 0L;
        m_upgrading = false;
        m_gameState.EnterSimulationData();
        try {
            HudObject highlighedHudObject = null;
            if (hitTerrain) {
                m_placingPosition = hitPoint;
                // Converts fixed-point to world units: 2048 gives 2.0. The indicator is centred at
                // half the height and scaled by half its absolute value, so a negative elevation
                // extends it below the hit point.
                float height = m_elevation * 0.0009765625f;
                if (m_heightIndicatorInstance != null) {
                    m_heightIndicatorInstance.transform.localPosition = hitPoint + new Vector3(0.0f, height * 0.5f, 0.0f);
                    m_heightIndicatorInstance.transform.localScale = new Vector3(1.0f, Mathf.Abs(height * 0.5f), 1.0f);
                }
                // Physics hits are Components and are mapped to data through the HudObject's
                // linked game object, the collider's own MapObject, or its parent's. The object
                // manager's raycast returns the ObjectData directly, which the else branch casts.
                Component component = collider as Component;
                if (component != null) {
                    highlighedHudObject = component.GetComponent<HudObject>();
                    MapObject mapObject;
                    if (highlighedHudObject != null) {
                        mapObject = highlighedHudObject.m_gameObject.GetComponent<MapObject>();
                    } else {
                        mapObject = component.GetComponent<MapObject>();
                    }
                    if (mapObject == null && component.transform.parent != null) {
                        mapObject = component.transform.parent.GetComponent<MapObject>();
                    }
                    m_colliderData = ((mapObject == null) ? null : mapObject.m_objectData);
                } else {
                    m_colliderData = (collider as ObjectData);
                }
                // An object with ID 0 is treated as no target at all, so it is neither highlighted
                // nor excluded from overlap checks.
                if (m_colliderData != null && m_colliderData.m_objectID == 0u) {
                    m_colliderData = null;
                }
                // Repositions while the preview is visible, or when the cursor has moved more than
                // 1 unit from the last build position. Otherwise the hidden preview stays put.
                if (m_placementData.m_visible || Vector3.Distance(m_lastBuildPos, hitPoint) > 1.0f) {
                    if (isPublicTransport) {
                        StopData stopData = (StopData)m_placementData;
                        if (stopData.m_prefabObject.m_types[0].m_waterVehicle) {
                            m_currentPos = (FixedVector3D)hitPoint;
                            if (!m_gameState.m_terrainManager.CheckWaterArea(m_currentPos, 16384)) {
                                // Water stops search backwards along the facing in 512-unit steps
                                // when the hit point is not water within radius 16384. The search
                                // tries i = 0 to 31, at most 15872 units (15.5 world units) back,
                                // and keeps the first point that passes.
                                int x = -FixedMath.Sin(m_currentAngle, 512);
                                int z = -FixedMath.Cos(m_currentAngle, 512);
                                for (int i = 0; i < 32; i++) {
                                    FixedVector3D currentPos = new FixedVector3D(m_currentPos.x + x * i, m_currentPos.y, m_currentPos.z + z * i);
                                    if (m_gameState.m_terrainManager.CheckWaterArea(currentPos, 16384)) {
                                        m_currentPos = currentPos;
                                        break;
                                    }
                                }
                            }
                            m_placementData.m_position = m_currentPos;
                            m_placementData.m_angle = m_currentAngle;
                            m_placementData.UpdatePosition();
                            checkCollisions(m_placementData);
                            // If no water point was found, the stop is flagged and hidden rather
                            // than shown in red.
                            if (!m_gameState.m_terrainManager.CheckWaterArea(m_currentPos, 16384)) {
                                setError(m_colliderData, null, ToolError.CannotBuildStopHere, hitPoint);
                                SetVisible(false);
                            } else {
                                SetVisible(true);
                            }
                        } else if (m_colliderData is StopData) {
                            StopData otherStop = (StopData)m_colliderData;
                            bool reuse = otherStop.m_prefabObject != stopData.m_prefabObject && !otherStop.m_prefabObject.m_waypoint && !stopData.m_prefabObject.m_waypoint;
                            for (int i = 0; i < otherStop.m_prefabObject.m_types.Length && reuse; i++) {
                                if (!stopData.SupportsType(otherStop.m_prefabObject.m_types[i])) {
                                    reuse = false;
                                }
                            }
                            if ((object)otherStop.m_owner != (object)m_gameState.m_localPlayer.m_playerData.m_companyData) {
                                reuse = false;
                            }
                            if (reuse) {
                                m_placementData.m_parent = otherStop.m_parent;
                                m_placementData.m_lockedToParent = otherStop.m_lockedToParent;
                                m_placementData.m_position = otherStop.m_position;
                                m_placementData.m_angle = otherStop.m_angle;
                                stopData.m_laneIndex = otherStop.m_laneIndex;
                                stopData.m_lanePosition = otherStop.m_lanePosition;
                                m_upgrading = true;
                            } else {
                                setError(m_colliderData, null, ToolError.CannotUpgradeStop, hitPoint);
                            }
                            SetVisible(false);
                        } else if (!(m_colliderData is RoadData)) {
                            setError(m_colliderData, null, ToolError.CannotBuildStopHere, hitPoint);
                            SetVisible(false);
                        } else {
                            // Stops may attach only to roads owned by the city or by the local
                            // player's company.
                            if ((object)m_colliderData.m_owner != (object)m_gameState.m_cityManager.m_cityData && (object)m_colliderData.m_owner != (object)m_gameState.m_localPlayer.m_playerData.m_companyData) {
                                setError(m_colliderData, null, ToolError.CannotBuildStopHere, hitPoint);
                                SetVisible(false);
                            } else {
                                m_placementData.m_parent = m_colliderData;
                                m_placementData.m_lockedToParent = true;
                                RoadData roadData = (RoadData)m_colliderData;
                                int laneMask = stopData.GetLaneFlags();
                                // For waypoints, lanes carrying the Parking bit are excluded from
                                // the lane search; with 0 no lane is excluded.
                                int laneMask2 = stopData.m_prefabObject.m_waypoint ? RoadLane.Parking : 0;
                                int bezierPos = 0;
                                float closestD = -1f;
                                GetClosestRoadPosition(roadData, hitPoint, laneMask, laneMask2, ref stopData.m_laneIndex, ref bezierPos, ref closestD);
                                // Lanes 0 to A-1 form the A side and A to A+B-1 the B side. Stops
                                // that are not waypoints move to that side's outer lane, index 0
                                // or A+B-1. On a one-way road with CanStopLeft they may take the
                                // opposite edge. Example: A=4, B=0, clicked lane 2 ≥ 4>>1, so lane
                                // 3 is used.
                                if (stopData.m_laneIndex != -1) {
                                    if (!stopData.m_prefabObject.m_waypoint) {
                                        if (stopData.m_laneIndex < roadData.m_type.m_laneCountA) {
                                            if (roadData.m_type.m_laneCountB == 0 && stopData.CanStopLeft() && stopData.m_laneIndex >= roadData.m_type.m_laneCountA >> 1) {
                                                stopData.m_laneIndex = roadData.m_type.m_laneCountA - 1;
                                            } else {
                                                stopData.m_laneIndex = 0;
                                            }
                                        } else {
                                            if (stopData.m_laneIndex < roadData.m_type.m_laneCountA + roadData.m_type.m_laneCountB) {
                                                if (roadData.m_type.m_laneCountA == 0 && stopData.CanStopLeft() && stopData.m_laneIndex < roadData.m_type.m_laneCountB >> 1) {
                                                    stopData.m_laneIndex = 0;
                                                } else {
                                                    stopData.m_laneIndex = roadData.m_type.m_laneCountA + roadData.m_type.m_laneCountB - 1;
                                                }
                                            }
                                        }
                                    }
                                    // Converts the road-wide bezier position into a position along
                                    // the chosen lane for the stop.
                                    stopData.m_lanePosition = GetLanePos(roadData.m_lanes[stopData.m_laneIndex], bezierPos);
                                    m_placementData.UpdatePosition();
                                    // Stops get a single overlap check without push-away, and city
                                    // buildings in the way do not count as conflicts.
                                    checkStopCollisions(m_placementData);
                                    SetVisible(true);
                                } else {
                                    setError(m_colliderData, null, ToolError.CannotBuildStopHere, hitPoint);
                                    SetVisible(false);
                                }
                            }
                        }
                    } else {
                        // Upgrading a depot requires a different prefab of the same depot type
                        // owned by the local company. Parent, position, elevation and angle are
                        // copied from the old depot, and the preview stays hidden.
                        if (isDepot && m_colliderData is DepotData) {
                            DepotData depotData = (DepotData)m_placementData;
                            DepotData otherDepot = (DepotData)m_colliderData;
                            bool reuse = otherDepot.m_prefabObject != depotData.m_prefabObject;
                            if (((DepotObject)depotData.m_prefabObject).m_type != ((DepotObject)otherDepot.m_prefabObject).m_type) {
                                reuse = false;
                            }
                            if ((object)otherDepot.m_owner != (object)m_gameState.m_localPlayer.m_playerData.m_companyData) {
                                reuse = false;
                            }
                            if (reuse) {
                                m_placementData.m_parent = otherDepot.m_parent;
                                m_placementData.m_lockedToParent = otherDepot.m_lockedToParent;
                                m_placementData.m_position = otherDepot.m_position;
                                m_placementData.m_elevation = otherDepot.m_elevation;
                                m_placementData.m_angle = otherDepot.m_angle;
                                m_upgrading = true;
                            } else {
                                setError(m_colliderData, null, ToolError.CannotUpgradeDepot, hitPoint);
                            }
                            SetVisible(false);
                        } else {
                            m_currentPos = (FixedVector3D)hitPoint;
                            DepotData depotData = m_placementData as DepotData;
                            if (isDepot && ((DepotObject)depotData.m_prefabObject).m_type.m_waterVehicle) {
                                FixedVector3D pos2 = m_currentPos;
                                // These steps point forward along the facing, unlike the backward
                                // search for water stops. Each search step moves both test points
                                // 512 units.
                                int stepX = FixedMath.Sin(m_currentAngle, 512);
                                int stepZ = FixedMath.Cos(m_currentAngle, 512);
                                // A water depot needs both its origin and a point 32 steps ahead
                                // (stepX << 5) to be in water with a 12288 radius. The search slides
                                // both points together along the facing.
                                pos2.x += stepX << 5;
                                pos2.z += stepZ << 5;
                                if (!m_gameState.m_terrainManager.CheckWaterArea(m_currentPos, 12288) || !m_gameState.m_terrainManager.CheckWaterArea(pos2, 12288)) {
                                    for (int j = 0; j < 32; j++) {
                                        pos2 = new FixedVector3D(m_currentPos.x + stepX * j, m_currentPos.y, m_currentPos.z + stepZ * j);
                                        FixedVector3D pos3 = new FixedVector3D(pos2.x + (stepX << 5), m_currentPos.y, pos2.z + (stepZ << 5));
                                        if (m_gameState.m_terrainManager.CheckWaterArea(pos2, 12288) && m_gameState.m_terrainManager.CheckWaterArea(pos3, 12288)) {
                                            m_currentPos = pos2;
                                            break;
                                        }
                                    }
                                }
                                m_placementData.m_position = m_currentPos;
                                m_placementData.m_elevation = m_elevation;
                                m_placementData.m_angle = m_currentAngle;
                                m_placementData.UpdatePosition();
                                checkCollisions(m_placementData);
                                // Re-tests the final position. A failing water depot stays visible
                                // with the error so its red tint shows, unlike a failing water
                                // stop, which is hidden.
                                pos2.x = m_currentPos.x + (stepX << 5);
                                pos2.z = m_currentPos.z + (stepZ << 5);
                                if (!m_gameState.m_terrainManager.CheckWaterArea(m_currentPos, 12288) || !m_gameState.m_terrainManager.CheckWaterArea(pos2, 12288)) {
                                    setError(m_colliderData, null, ToolError.CannotBuildDepotHere, hitPoint);
                                }
                                SetVisible(true);
                            } else {
                                // Land depots snap to a road or junction under the cursor.
                                // Otherwise they are tentatively placed at the hit point, and the
                                // first road or junction they overlap, as reported by
                                // CheckOverlaps, becomes the snap target. That call may also raise
                                // water or map-edge errors.
                                if (isDepot) {
                                    RoadData roadData = null;
                                    JunctionData junctionData = null;
                                    if (m_colliderData is RoadData) {
                                        roadData = (RoadData)m_colliderData;
                                    } else {
                                        if (m_colliderData is JunctionData) {
                                            junctionData = (JunctionData)m_colliderData;
                                        } else {
                                            ObjectData conflictA = null;
                                            ObjectData conflictB = null;
                                            FixedBounds3D area;
                                            area = new FixedBounds3D();
                                            m_placementData.m_position = m_currentPos;
                                            m_placementData.m_elevation = m_elevation;
                                            m_placementData.m_angle = m_currentAngle;
                                            m_placementData.UpdatePosition();
                                            m_placementData.UpdateBounds();
                                            if (CheckOverlaps(m_placementData, ref area, false, ref conflictA, ref conflictB, true)) {
                                                if (conflictB is RoadData) {
                                                    roadData = (RoadData)conflictB;
                                                } else {
                                                    if (conflictB is JunctionData) {
                                                        junctionData = (JunctionData)conflictB;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    if (roadData != null) {
                                        int angle;
                                        // Takes the nearest point on the road and an angle across
                                        // it. The depot is pushed out along that angle by half the
                                        // road width, the depot's front extent and a gap. It is
                                        // then rotated half a turn, so it faces opposite to the
                                        // push, back toward the road.
                                        GetClosestRoadPosition(roadData, hitPoint, out m_currentPos, out angle);
                                        // Gap is 4096 plus any extra road distance beyond the
                                        // prefab's clearance. Example: roadDistance 2048 and
                                        // clearance 1024 give 5120; with width 8192 and a front
                                        // extent of 6144, dst = 4096 + 6144 + 5120 = 15360.
                                        int org = 4096 + Mathf.Max(depotData.m_prefabObject.m_roadDistance - depotData.m_prefabObject.m_clearance, 0);
                                        // Bounds are measured at angle 0, so maxZ minus position.z
                                        // is the depot's unrotated front extent.
                                        depotData.m_angle = 0;
                                        depotData.UpdateBounds();
                                        int dst = (roadData.m_type.GetWidth() >> 1) + depotData.m_bounds.maxZ - depotData.m_position.z + org;
                                        m_currentPos.x += FixedMath.Sin(angle, dst);
                                        m_currentPos.z += FixedMath.Cos(angle, dst);
                                        m_placementData.m_position = m_currentPos;
                                        m_placementData.m_elevation = m_elevation;
                                        m_placementData.m_angle = (angle + 32768 & 65535);
                                        m_placementData.UpdatePosition();
                                        checkCollisions(m_placementData);
                                        SetVisible(true);
                                    } else if (junctionData != null) {
                                        int angle;
                                        int junctionDistance;
                                        // Same as the road case, but the distance to clear comes
                                        // from the junction's adjoining road widths and the angle
                                        // is steered away from its roads.
                                        GetClosestJunctionPosition(junctionData, hitPoint, out m_currentPos, out angle, out junctionDistance);
                                        int org = 4096 + Mathf.Max(depotData.m_prefabObject.m_roadDistance - depotData.m_prefabObject.m_clearance, 0);
                                        depotData.m_angle = 0;
                                        depotData.UpdateBounds();
                                        int dst = junctionDistance + depotData.m_bounds.maxZ - depotData.m_position.z + org;
                                        m_currentPos.x += FixedMath.Sin(angle, dst);
                                        m_currentPos.z += FixedMath.Cos(angle, dst);
                                        m_placementData.m_position = m_currentPos;
                                        m_placementData.m_elevation = m_elevation;
                                        m_placementData.m_angle = (angle + 32768 & 65535);
                                        m_placementData.UpdatePosition();
                                        checkCollisions(m_placementData);
                                        SetVisible(true);
                                    } else {
                                        // No road or junction was found; the tentative position
                                        // set above is kept and checked as it is.
                                        checkCollisions(m_placementData);
                                        SetVisible(true);
                                    }
                                } else {
                                    // Plain placeables go at the hit point with the current
                                    // elevation and angle; checkCollisions may still push them
                                    // aside.
                                    m_placementData.m_position = m_currentPos;
                                    m_placementData.m_elevation = m_elevation;
                                    m_placementData.m_angle = m_currentAngle;
                                    m_placementData.UpdatePosition();
                                    checkCollisions(m_placementData);
                                    SetVisible(true);
                                }
                            }
                        }
                    }
                }
                // Added even when the preview was not repositioned this frame, so the tooltip
                // always shows the current prefab's value.
                m_price += m_placementData.GetValue();
                if (m_upgrading) {
                    m_price -= m_colliderData.GetValue();
                }
            } else {
                SetVisible(false);
                m_colliderData = null;
            }
            SetHoverHudObject(highlighedHudObject);
            if (m_price < 0L) {
                m_price = 0L;
            }
            // The spend multiplier is a percentage: a price of 50000 at 150 costs 75000. A zero
            // cost never raises NotEnoughMoney.
            long cost = m_price * (long)m_gameState.m_spendMultiplier / 100L;
            long money = m_gameState.m_localPlayer.m_playerData.m_companyData.m_money;
            if (cost != 0L && cost > money) {
                setError(null, null, ToolError.NotEnoughMoney, hitPoint);
            }
            if (m_toolsController.m_tooltip != null) {
                m_toolsController.m_tooltip.SetObject(hitTerrain ? m_placementData : null);
                // Packs the elevation above bit 46 and the price in the bits below, in one long
                // for the tooltip.
                m_toolsController.m_tooltip.SetLong(m_price + ((long)m_elevation << 46));
            }
            // Clears the old target's tint when the target changed, then tints the current one red
            // if any error is pending and green otherwise.
            if ((colliderData != m_colliderData) && colliderData != null) {
                colliderData.SetOverlayColor(false, Color.black, -1.0f);
                colliderData = null;
            }
            if (m_colliderData != null) {
                m_colliderData.SetOverlayColor(true, (m_errorCount != 0) ? new Color(1.0f, 0.0f, 0.0f, 0.5f) : new Color(0.0f, 0.5f, 0.0f, 0.5f), -1.0f);
            }
        } finally {
            m_gameState.ExitSimulationData();
        }
    }

    /// <summary>
    /// Returns whether the elevation actually changed. Stops are forced to 0 and every value is
    /// clamped to ±20480. The indicator is created on the first nonzero value with zero scale until
    /// LateUpdate sizes it, and destroyed on return to 0.
    /// </summary>
    public bool SetElevation(int elevation) {
        if(m_placementData is StopData) {
            elevation = 0;
        }
        elevation = Mathf.Clamp(elevation, -20480, 20480);
        if (elevation == m_elevation) {
            return false;
        }
        m_elevation = elevation;
        if(elevation == 0) {
            if(m_heightIndicatorInstance != null) {
                GameObject.Destroy(m_heightIndicatorInstance);
                m_heightIndicatorInstance = null;
            }
        } else if(m_heightIndicatorInstance == null) {
            m_heightIndicatorInstance = (GameObject)GameObject.Instantiate(m_heightIndicator);
            m_heightIndicatorInstance.transform.parent = GameObject.FindGameObjectWithTag("GameHUD").transform;
            m_heightIndicatorInstance.transform.localScale = Vector3.zero;
        }
        return true;
    }

    /// <summary>
    /// Uses the m_upgrading and m_price left by the latest LateUpdate. The height line shows whole
    /// units through &gt;&gt; 10, for example 3072 → 3 and -1024 → -1, and any base tooltip text
    /// goes after a blank line.
    /// </summary>
    public override string GetToolTip(object o, Material icon) {
        string toolTip = base.GetToolTip(o, icon);
        if(o == null) {
            return toolTip;
        }
        string hint = string.Format(Locale.Get(m_upgrading ? "GUI_HINT_UPGRADE_COST" : "GUI_HINT_CONSTRUCTION_COST"), Locale.FormatMoneyShort(m_price));
        if(m_elevation != 0) {
            hint += "\n" + string.Format(Locale.Get("GUI_HINT_HEIGHT_OFFSET2"), Locale.FormatNumberLarge(m_elevation >> 10));
        }
        if(toolTip != null) {
            hint += "\n\n" + toolTip;
        }
        return hint;
    }

    /// <summary>
    /// Stored bezier positions carry extra data in their top 8 bits; &lt;&lt; 8 &gt;&gt; 8
    /// sign-extends the low 24. The code finds the pair of neighbouring points that straddles
    /// bezierPos, in either direction, and packs the index (i-1) above 12 bits with the fraction in
    /// the low 12. Example: i=3, prev 1000, next 2024, target 1512 gives 2&lt;&lt;12 | 2048 =
    /// 10240. Without a straddle the result is 0 for backward lanes and the lane end otherwise.
    /// </summary>
    public static int GetLanePos(RoadLane lane, int bezierPos) {
        for(int i = 1; i < lane.m_bezierPos.Length; i++) {
            int prevPos = lane.m_bezierPos[i - 1] << 8 >> 8;
            int nextPos = lane.m_bezierPos[i] << 8 >> 8;
            if((prevPos > bezierPos) != (nextPos > bezierPos)) {
                int lanePos = (i - 1 << 12 | (Mathf.Abs(bezierPos - prevPos) << 12) / Mathf.Max(1, Mathf.Abs(nextPos - prevPos)));
                return Mathf.Clamp(lanePos, 0, lane.m_length - 1);
            }
        }
        if((lane.m_typeMask & RoadLane.Backward) != 0) {
            return 0;
        }
        return lane.m_length - 1;
    }

    /// <summary>
    /// Samples each segment at 32 steps over the parameter range 0 to 32768 and keeps the chord
    /// nearest pos. It projects onto that chord to encode segment&lt;&lt;15 + step&lt;&lt;10 +
    /// fraction×1024; for example segment 2, step index 4 and 0.25 give 69888. It takes the signed
    /// horizontal side offset and picks the allowed lane with the nearest m_offset. lane stays -1
    /// when there are no segments or no lane passes both masks.
    /// </summary>
    public static void GetClosestRoadPosition(RoadData r, Vector3 pos, int laneMask, int laneMask2, ref int lane, ref int bezierPos, ref float closestD2) {
        lane = -1;
        bezierPos = 0;
        closestD2 = -1.0f;
        int bestSegment = -1;
        int bestStep = -1;
        for (int i = 0; i < r.m_segments.Length; i++) {
            RoadSegmentData segment = r.m_segments[i];
            Vector3 prevPoint = new Vector3(segment.m_v1.x * 0.0009765625f, segment.m_v1.y * 0.0009765625f, segment.m_v1.z * 0.0009765625f);
            for (int j = 1; j <= 32; j++) {
                FixedVector3D bezierPoint = FixedMath.BezierPosition3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, j << 10);
                Vector3 point = new Vector3(bezierPoint.x * 0.0009765625f, bezierPoint.y * 0.0009765625f, bezierPoint.z * 0.0009765625f);
                float distSq = COMath.DistanceFromSegmentSq(point - prevPoint, prevPoint - pos);
                if (closestD2 == -1.0f || distSq < closestD2) {
                    closestD2 = distSq;
                    bestSegment = i;
                    bestStep = j;
                }
                prevPoint = point;
            }
        }
        if (bestSegment != -1) {
            RoadSegmentData closestSegment = r.m_segments[bestSegment];
            FixedVector3D fixedPoint = FixedMath.BezierPosition3D(closestSegment.m_v1, closestSegment.m_v2, closestSegment.m_v3, closestSegment.m_v4, bestStep - 1 << 10);
            Vector3 start = new Vector3(fixedPoint.x * 0.0009765625f, fixedPoint.y * 0.0009765625f, fixedPoint.z * 0.0009765625f);
            fixedPoint = FixedMath.BezierPosition3D(closestSegment.m_v1, closestSegment.m_v2, closestSegment.m_v3, closestSegment.m_v4, bestStep << 10);
            Vector3 end = new Vector3(fixedPoint.x * 0.0009765625f, fixedPoint.y * 0.0009765625f, fixedPoint.z * 0.0009765625f);
            Vector3 dir = end - start;
            Vector3 toPos = pos - start;
            Vector3 normal = Vector3.Normalize(new Vector3(dir.z, 0.0f, -dir.x));
            float dot = Vector3.Dot(normal, new Vector3(toPos.x, 0.0f, toPos.z));
            int offset = FixedMath.FloatToFixed(dot);
            dot = Vector3.Dot(dir, toPos);
            bezierPos = (bestSegment << 15) + (bestStep - 1 << 10) + (int)(Mathf.Clamp(dot / Mathf.Max(0.0001f, dir.sqrMagnitude), 0.0f, 1.0f) * 1024.0f);
            int bestOffsetDiff = 1000000;
            for (int k = 0; k < r.m_lanes.Length; k++) {
                RoadLane roadLane = r.m_lanes[k];
                if ((roadLane.m_typeMask & laneMask) != 0 && (roadLane.m_typeMask & laneMask2) == 0) {
                    int offsetDiff = Mathf.Abs(roadLane.m_offset - offset);
                    if (offsetDiff < bestOffsetDiff) {
                        bestOffsetDiff = offsetDiff;
                        lane = k;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Uses the same chord search, but evaluates the curve at the projected parameter clamped to 0
    /// to 32768, giving a point on the road itself. The side normal is flipped to point away from
    /// pos and then turned half a turn by the + 32768. angle is left at 0 when the road has no
    /// segments.
    /// </summary>
    public static void GetClosestRoadPosition(RoadData r, Vector3 pos, out FixedVector3D result, out int angle) {
        float closestDistSq = -1f;
        int bestSegment = -1;
        int bestStep = -1;
        result = default(FixedVector3D);
        angle = 0;
        for (int i = 0; i < r.m_segments.Length; i++) {
            RoadSegmentData segment = r.m_segments[i];
            Vector3 prevPoint = new Vector3(segment.m_v1.x * 0.0009765625f, segment.m_v1.y * 0.0009765625f, segment.m_v1.z * 0.0009765625f);
            for (int j = 1; j <= 32; j++) {
                FixedVector3D bezierPoint = FixedMath.BezierPosition3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, j << 10);
                Vector3 point = new Vector3(bezierPoint.x * 0.0009765625f, bezierPoint.y * 0.0009765625f, bezierPoint.z * 0.0009765625f);
                float distSq = COMath.DistanceFromSegmentSq(point - prevPoint, prevPoint - pos);
                if (closestDistSq == -1f || distSq < closestDistSq) {
                    closestDistSq = distSq;
                    bestSegment = i;
                    bestStep = j;
                }
                prevPoint = point;
            }
        }
        if (bestSegment != -1) {
            RoadSegmentData closestSegment = r.m_segments[bestSegment];
            FixedVector3D fixedPoint = FixedMath.BezierPosition3D(closestSegment.m_v1, closestSegment.m_v2, closestSegment.m_v3, closestSegment.m_v4, bestStep - 1 << 10);
            Vector3 start = new Vector3(fixedPoint.x * 0.0009765625f, fixedPoint.y * 0.0009765625f, fixedPoint.z * 0.0009765625f);
            fixedPoint = FixedMath.BezierPosition3D(closestSegment.m_v1, closestSegment.m_v2, closestSegment.m_v3, closestSegment.m_v4, bestStep << 10);
            Vector3 end = new Vector3(fixedPoint.x * 0.0009765625f, fixedPoint.y * 0.0009765625f, fixedPoint.z * 0.0009765625f);
            Vector3 dir = end - start;
            Vector3 toPos = pos - start;
            float dot = Vector3.Dot(dir, toPos);
            int curvePos = (bestStep - 1 << 10) + (int)(Mathf.Clamp(dot / Mathf.Max(0.0001f, dir.sqrMagnitude), 0f, 1f) * 1024.0f);
            result = FixedMath.BezierPosition3D(closestSegment.m_v1, closestSegment.m_v2, closestSegment.m_v3, closestSegment.m_v4, Mathf.Clamp(curvePos, 0, 32768));
            Vector2 side = new Vector2(dir.z, -dir.x);
            dot = side.x * toPos.x + side.y * toPos.z;
            if (dot > 0f) {
                side = new Vector2(-dir.z, dir.x);
            }
            side.Normalize();
            angle = FixedMath.Atan2(new FixedVector2D(FixedMath.FloatToFixed(side.x), FixedMath.FloatToFixed(side.y))) + 32768 & 65535;
        }
    }

    /// <summary>
    /// Starts from the junction centre and the direction toward pos; the two half-turn additions
    /// cancel, leaving that direction's Atan2. It measures the wrapped angular gaps to the nearest
    /// road on either side and keeps their half widths. With no roads both gaps stay 65536 and
    /// distance stays 0.
    /// </summary>
    public static void GetClosestJunctionPosition(JunctionData j, Vector3 pos, out FixedVector3D result, out int angle, out int distance) {
        result = j.m_position;
        distance = 0;
        Vector2 dir = new Vector2(pos.x - FixedMath.FixedToFloat(j.m_position.x), pos.z - FixedMath.FixedToFloat(j.m_position.z));
        dir.Normalize();
        angle = FixedMath.Atan2(new FixedVector2D(FixedMath.FloatToFixed(dir.x), FixedMath.FloatToFixed(dir.y))) + 32768 & 65535;
        angle = angle + 32768 & 65535;
        int leftGap = 65536;
        int leftHalfWidth = 0;
        int rightGap = 65536;
        int rightHalfWidth = 0;
        for (int i = 0; i < j.m_roads.Length; i++) {
            int gap = angle - (j.m_roads[i].m_angle >> 1) & 65535;
            if (gap < leftGap) {
                leftGap = gap;
                leftHalfWidth = j.m_roads[i].m_road.m_type.GetWidth() >> 1;
            }
            gap = (j.m_roads[i].m_angle >> 1) - angle & 65535;
            if (gap < rightGap) {
                rightGap = gap;
                rightHalfWidth = j.m_roads[i].m_road.m_type.GetWidth() >> 1;
            }
        }
        // Gaps totalling less than 28672 are widened equally to that sum. Each side is then given
        // at least 14336 by rotating the angle away from the nearer road.
        if (leftGap + rightGap < 28672) {
            int missing = 28672 - rightGap - leftGap;
            leftGap += missing >> 1;
            rightGap += missing >> 1;
        }
        if (leftGap < 14336) {
            angle = angle + 14336 - leftGap & 65535;
            leftGap = 14336;
        } else {
            if (rightGap < 14336) {
                angle = angle - 14336 + rightGap & 65535;
                rightGap = 14336;
            }
        }
        // Below a quarter turn (16384), the half width is divided by Sin(gap, 1024) with a
        // matching << 10 scale, so the clearing distance grows as the gap narrows.
        if (leftGap < 16384) {
            leftHalfWidth = (leftHalfWidth << 10) / FixedMath.Sin(leftGap, 1024);
        }
        if (rightGap < 16384) {
            rightHalfWidth = (rightHalfWidth << 10) / FixedMath.Sin(rightGap, 1024);
        }
        distance = Mathf.Max(leftHalfWidth, rightHalfWidth);
    }

    /// <summary>
    /// Reports the first conflict for o and then its children, depth first, with c1 the overlapping
    /// part and c2 the other object. It returns at the first conflict found. Water depth and
    /// map-edge problems only add errors and do not stop the search.
    /// </summary>
    private bool CheckOverlaps(ObjectData o, ref FixedBounds3D area, bool checkAll, ref ObjectData c1, ref ObjectData c2, bool allowDemolish) {
        bool found = false;
        StopData stopData = m_placementData as StopData;
        if (stopData == null || stopData.m_prefabObject.m_types[0].m_waterVehicle) {
            PlacementData placementData = o as PlacementData;
            if (placementData != null && placementData.m_position.y < -10240) {
                setError(o, null, ToolError.CannotBuildToWater, (Vector3)placementData.m_position);
            }
        }
        // ±4194304 fixed-point units is ±4096 world units; bounds that reach that far are reported
        // as a collision at their centre.
        if (o.m_bounds.minX <= -4194304 || o.m_bounds.maxX >= 4194304 || o.m_bounds.minZ <= -4194304 || o.m_bounds.maxZ >= 4194304) {
            setError(o, null, ToolError.CollisionWithAnotherObject, (Vector3)o.m_bounds.GetCenter());
        }
        ObjectData other = m_objectManager.GetObjects(o);
        while (other != null) {
            ObjectData tempNext;
            // A stop never conflicts with the stop it replaces or with that stop's children.
            if (stopData == null || (stopData.m_originalStop != other && (stopData.m_originalStop == null || other.m_parent != stopData.m_originalStop))) {
                if (!other.m_disabled && !other.m_optional && !found && other != m_colliderData && other.OverlapObject(o, ref area, checkAll)) {
                    // With allowDemolish, city-owned buildings do not block. When o belongs to a
                    // stop and such a building is a PropData, its value is added to the price.
                    if (allowDemolish && other is BuildingData && (object)other.m_owner == (object)m_gameState.m_cityManager.m_cityData) {
                        if (o.m_parent is StopData && other is PropData) {
                            m_price += other.GetValue();
                        }
                    } else {
                        found = true;
                        c1 = o;
                        c2 = other;
                    }
                }
            }
            // The candidate list is chained through m_tempNext. Every link is cleared as it is
            // walked, even after a conflict has been found, so the whole list is unlinked.
            tempNext = other.m_tempNext;
            other.m_tempNext = null;
            other = tempNext;
        }
        if (found) {
            return found;
        }
        for (ObjectData child = o.m_children; child != null; child = child.m_nextChild) {
            if (!child.m_optional) {
                found = CheckOverlaps(child, ref area, checkAll, ref c1, ref c2, allowDemolish);
                if (found) {
                    return found;
                }
            }
        }
        return found;
    }

    /// <summary>
    /// Shifts the position and recursively moves only PlacementData children, refreshing position
    /// and bounds for each.
    /// </summary>
    private void moveObject(PlacementData o, FixedVector3D delta) {
        o.m_position += delta;
        o.UpdatePosition();
        o.UpdateBounds();
        for(ObjectData ptr = o.m_children; ptr != null; ptr = ptr.m_nextChild) {
            if(ptr is PlacementData) {
                moveObject((PlacementData)ptr, delta);
            }
        }
    }

    /// <summary>
    /// Runs one full check for stops, with demolishable city buildings allowed. The error is placed
    /// at the centre of the overlap area: (min+max) × 1/2048 is the midpoint in world units.
    /// </summary>
    public void checkStopCollisions(PlacementData o) {
        o.UpdateBounds();
        o.GenerateChildren();
        FixedBounds3D area = new FixedBounds3D(true);
        ObjectData conflictA = null;
        ObjectData conflictB = null;
        if (CheckOverlaps(o, ref area, true, ref conflictA, ref conflictB, true)) {
            setError(conflictA, conflictB, ToolError.CollisionWithAnotherObject, new Vector3((float)(area.minX + area.maxX) * 0.00048828125f, (float)(area.minY + area.maxY) * 0.00048828125f, (float)(area.minZ + area.maxZ) * 0.00048828125f));
        }
    }

    /// <summary>
    /// Places the attached road through RoadTool. The start and end points are the prefab's local
    /// X/Z offsets rotated by the object's angle, with rays cast down from 4096 units (4 world
    /// units) above the object. Each step runs only if no errors exist so far. RoadTool errors are
    /// copied over, and an invisible road becomes RoadSlopeTooSteep.
    /// </summary>
    private void CreateRoad(PlacementData o) {
        PlaceableObject placeableObject = ((BuildingData)o).m_prefabObject;
        m_roadTool.Clear();
        m_roadTool.SetTypeInfo(m_roadType, m_roadType.m_type);
        FixedVector3D pos;
        if (m_errorCount == 0) {
            m_roadTool.m_road.m_placementData = o;
            m_roadTool.m_elevation = placeableObject.m_roadStartY;
            pos.x = o.m_position.x + FixedMath.Cos(o.m_angle, placeableObject.m_roadStartX) + FixedMath.Sin(o.m_angle, placeableObject.m_roadStartZ);
            pos.y = o.m_position.y + 4096;
            pos.z = o.m_position.z - FixedMath.Sin(o.m_angle, placeableObject.m_roadStartX) + FixedMath.Cos(o.m_angle, placeableObject.m_roadStartZ);
            Ray ray = new Ray((Vector3)pos, Vector3.down);
            m_roadTool.LateUpdateRoad(ray);
        }
        if (m_errorCount == 0 && m_roadTool.m_errorCount == 0) {
            m_roadTool.AddStartPoint();
            m_roadTool.m_elevation = placeableObject.m_roadEndY;
            pos.x = o.m_position.x + FixedMath.Cos(o.m_angle, placeableObject.m_roadEndX) + FixedMath.Sin(o.m_angle, placeableObject.m_roadEndZ);
            pos.y = o.m_position.y + 4096;
            pos.z = o.m_position.z - FixedMath.Sin(o.m_angle, placeableObject.m_roadEndX) + FixedMath.Cos(o.m_angle, placeableObject.m_roadEndZ);
            Ray ray = new Ray((Vector3)pos, Vector3.down);
            m_roadTool.LateUpdateRoad(ray);
        }
        // Resets the shared RoadTool's elevation after use.
        m_roadTool.m_elevation = 0;
        if (m_roadTool.m_errorCount != 0) {
            for (int i = 0; i < m_roadTool.m_errorCount; i++) {
                setError(m_roadTool.m_errors[i].m_a, m_roadTool.m_errors[i].m_b, m_roadTool.m_errors[i].m_code, m_roadTool.m_errors[i].m_pos);
            }
        } else {
            if (!m_roadTool.m_road.m_visible) {
                setError(m_placementData, null, ToolError.RoadSlopeTooSteep, (Vector3)m_placementData.m_position);
            }
        }
    }

    /// <summary>
    /// Runs up to 8 passes and stops at the first pass with no overlap. In passes 1 to 7, a
    /// conflict in a placement part pushes the preview away from the overlap centre. Any other
    /// conflict resets it to m_currentPos with an error. Pass 8 resets it and reports any remaining
    /// full-check conflict, with demolition allowed.
    /// </summary>
    private void checkCollisions(PlacementData o) {
        bool overlapping = true;
        o.UpdateBounds();
        o.GenerateChildren();
        ObjectData skippedObject = null;
        for (int i = 1; i <= 8 && overlapping; i++) {
            overlapping = false;
            FixedBounds3D area = new FixedBounds3D(true);
            ObjectData conflictA = null;
            ObjectData conflictB = null;
            if (CheckOverlaps(o, ref area, i < 8, ref conflictA, ref conflictB, false)) {
                overlapping = true;
                if (i == 8 || !(conflictA is PlacementData)) {
                    moveObject(o, m_currentPos - o.m_position);
                    if (i == 8) {
                        if (CheckOverlaps(o, ref area, true, ref conflictA, ref conflictB, true)) {
                            setError(conflictA, conflictB, ToolError.CollisionWithAnotherObject, new Vector3((float)(area.minX + area.maxX) * 0.00048828125f, (float)(area.minY + area.maxY) * 0.00048828125f, (float)(area.minZ + area.maxZ) * 0.00048828125f));
                        }
                    } else {
                        setError(conflictA, conflictB, ToolError.CollisionWithAnotherObject, new Vector3((float)(area.minX + area.maxX) * 0.00048828125f, (float)(area.minY + area.maxY) * 0.00048828125f, (float)(area.minZ + area.maxZ) * 0.00048828125f));
                    }
                } else {
                    // A skipped object keeps overlapping true without moving anything, so later
                    // passes repeat until pass 8 resets and reports.
                    if (conflictB != skippedObject) {
                        PlacementData placementData = (PlacementData)conflictA;
                        FixedVector3D position = o.m_position;
                        FixedVector2D direction = new FixedVector2D(placementData.m_position.x - (area.minX + area.maxX >> 1), placementData.m_position.z - (area.minZ + area.maxZ >> 1));
                        // The push direction has length 8192 (8 world units). The binary search
                        // over 1 to 1024 finds the smallest fraction of it that clears the
                        // conflict, and 16 more is added as a margin. Example: high=300 moves
                        // 316/1024 × 8 ≈ 2.47 units.
                        FixedMath.Normalize2D(ref direction, 8192);
                        int low = 1;
                        int high = 1024;
                        while (low < high) {
                            int mid = (low + high) / 2;
                            FixedVector3D p = new FixedVector3D(position.x + (direction.x * mid >> 10), o.m_position.y, position.z + (direction.z * mid >> 10));
                            moveObject(o, p - o.m_position);
                            if (conflictB.OverlapObject(conflictA, ref area)) {
                                low = mid + 1;
                            } else {
                                high = mid;
                            }
                        }
                        FixedVector3D p2 = new FixedVector3D(position.x + (direction.x * (high + 16) >> 10), o.m_position.y, position.z + (direction.z * (high + 16) >> 10));
                        moveObject(o, p2 - o.m_position);
                        // If the margin position still overlaps, the push is undone and that
                        // object is skipped in later passes.
                        if (conflictB.OverlapObject(conflictA, ref area)) {
                            moveObject(o, m_currentPos - o.m_position);
                            skippedObject = conflictB;
                        }
                    }
                }
            }
        }
        // Runs even when overlaps were reported; CreateRoad skips its placement steps while errors
        // are pending.
        if (m_roadType != null) {
            CreateRoad(o);
        }
    }

    /// <summary>
    /// Logs a failed mesh build and carries on, so one failing object does not stop its children
    /// from being built.
    /// </summary>
    private void GenerateMesh(ObjectData o) {
        try {
            o.GenerateMesh();
        } catch (Exception ex) {
            AllaNia.Error(LogLevel.Core, ex.Message + "\n" + ex.StackTrace);
        }
        for(ObjectData ptr = o.m_children; ptr != null; ptr = ptr.m_nextChild) {
            GenerateMesh(ptr);
        }
    }

    /// <summary>
    /// Creates the map object and rebuilds meshes on every visible call. The red tint uses
    /// m_errorCount at the time of the call, so errors added after it in the same LateUpdate show
    /// on the preview only on the next frame.
    /// </summary>
    private void SetVisible(bool visible) {
        if(m_placementData == null) {
            return;
        }
        if(visible) {
            m_placementData.CreateMapObject(false);
            GenerateMesh(m_placementData);
            m_placementData.SetVisible(true);
            m_placementData.SetOverlayColor(m_errorCount != 0, new Color(1.0f, 0.0f, 0.0f, 0.5f), -1.0f);
            if(m_placementData.m_mapObject is StopObject) {
                StopObject mapObject = (StopObject)m_placementData.m_mapObject;
                mapObject.m_showArrow = true;
            }
        } else {
            m_placementData.SetVisible(false);
        }
    }

    /// <summary>
    /// A visible preview is submitted as a new object, grouped with the road when there is one. An
    /// upgrade submits the new stop or depot carrying the old name and number and linked to the
    /// original. SetLocalLock in finally runs even if submission throws, and blocks placement until
    /// the lock is released.
    /// </summary>
    private void FinishTool() {
        if(m_placementData == null) {
            return;
        }
        bool built = false;
        if(m_placementData.m_visible) {
            if(m_placementData.m_mapObject is StopObject) {
                StopObject mapObject = (StopObject)m_placementData.m_mapObject;
                mapObject.m_showArrow = false;
            }
            // Records the build spot in world units for the move-away test in LateUpdate.
            m_lastBuildPos = new Vector3(m_currentPos.x * 0.0009765625f, m_currentPos.y * 0.0009765625f, m_currentPos.z * 0.0009765625f);
            try {
                if(m_roadType != null) {
                    m_actionManager.BeginGroup(m_gameState.m_localPlayer);
                    m_roadTool.FinishRoad();
                }
                m_actionManager.AddAction(new AddObjectAction(m_placementData, m_gameState.m_localPlayer));
            } finally {
                m_actionManager.SetLocalLock();
                if(m_roadType != null) {
                    m_actionManager.EndGroup(m_gameState.m_localPlayer);
                }
            }
            built = true;
        } else if(m_upgrading) {
            if(m_placementData is StopData) {
                StopData stopData = (StopData)m_placementData;
                StopData originalStop = (StopData)m_colliderData;
                stopData.m_name = originalStop.m_name;
                stopData.m_number = originalStop.m_number;
                stopData.m_originalStop = originalStop;
                if(stopData.m_mapObject != null) {
                    StopObject mapObject = (StopObject)stopData.m_mapObject;
                    mapObject.m_showArrow = false;
                }
                m_placementData.SetOverlayColor(false, new Color(0.0f, 0.0f, 0.0f, 0.0f), -1.0f);
            } else if(m_placementData is DepotData) {
                DepotData depotData = (DepotData)m_placementData;
                DepotData originalDepot = (DepotData)m_colliderData;
                depotData.m_name = originalDepot.m_name;
                depotData.m_number = originalDepot.m_number;
                depotData.m_originalDepot = originalDepot;
                depotData.SetOverlayColor(false, new Color(0.0f, 0.0f, 0.0f, 0.0f), -1.0f);
            }
            m_placementData.UpdateBounds();
            m_placementData.GenerateChildren();
            m_lastBuildPos = (Vector3)m_placementData.m_position;
            try {
                m_actionManager.AddAction(new AddObjectAction(m_placementData, m_gameState.m_localPlayer));
            } finally {
                m_actionManager.SetLocalLock();
            }
            built = true;
        }
        // After a build, landmarks end the tool outside editor mode. Anything else gets a fresh
        // hidden variation with editor-random or company colours.
        if(built) {
            m_toolsController.EmitParticles(m_toolsController.m_constructDust, m_placementData, 1000);
            m_randomSeed = FixedMath.CalculateSeed(UnityEngine.Random.Range(0, 32768));
            if(!SessionData.m_editorMode && m_placementData is LandmarkData) {
                m_placementData = null;
                m_toolsButton.isChecked = false;
                m_gameState.m_localPlayer.PlayFeedbackSound(m_constructSound);
            } else {
                PlaceableObject placeableObject = m_previousPO.GetVariation(ref m_randomSeed);
                m_placementData = placeableObject.CreatePlacementData();
                if(m_placementData is BuildingData) {
                    if(SessionData.m_editorMode) {
                        ((BuildingData)m_placementData).RandomizeColors(ref m_randomSeed);
                    } else {
                        ((BuildingData)m_placementData).m_color1 = m_gameState.m_localPlayer.m_playerData.m_companyData.m_color1;
                        ((BuildingData)m_placementData).m_color2 = m_gameState.m_localPlayer.m_playerData.m_companyData.m_color2;
                    }
                }
                m_placementData.m_gameState = m_gameState;
                SetVisible(false);
                m_gameState.m_localPlayer.PlayFeedbackSound(m_constructSound);
            }
        }
    }

    /// <summary>
    /// Hides the preview, forgets the last build spot, clears the target tint and drops the
    /// elevation to 0, which destroys the indicator. All of this happens inside simulation-data
    /// access.
    /// </summary>
    public override void Clear() {
        m_gameState.EnterSimulationData();
        try {
            if(m_roadType != null) {
                m_roadTool.Clear();
            }
            SetVisible(false);
            m_lastBuildPos = new Vector3(-1000000.0f, -1000000.0f, -1000000.0f);
            if(m_colliderData != null) {
                m_colliderData.SetOverlayColor(false, Color.black, -1.0f);
                m_colliderData = null;
            }
            SetElevation(0);
            base.Clear();
        } finally {
            m_gameState.ExitSimulationData();
        }
    }

    /// <summary>
    /// One seed is advanced through every building in every division. Buildings already in the
    /// update queue are skipped; the others are queued after recolouring.
    /// </summary>
    public void RandomizeBuildingColors() {
        m_gameState.EnterSimulationData();
        try {
            ulong seed = FixedMath.CalculateSeed(UnityEngine.Random.Range(0, 32767));
            MapDivision[,] divisions = m_gameState.m_objectManager.m_divisions;
            MapDivision mapDivision;
            for(int x = 0, xlen = divisions.GetLength(0); x < xlen; ++x) {
                for(int z = 0, zlen = divisions.GetLength(1); z < zlen; ++z) {
                    mapDivision = divisions[x, z];
                    for(int i = 0; i < mapDivision.m_largeObjectNum; i++) {
                        BuildingData building = (mapDivision.m_largeObjects[i] as BuildingData);
                        if(building != null && !building.m_inUpdateQueue) {
                            building.RandomizeColors(ref seed);
                            m_gameState.AddUpdatedObject(building, false);
                        }
                    }
                }
            }
        } finally {
            m_gameState.ExitSimulationData();
        }
    }

    /// <summary>
    /// Does nothing for the prefab already selected. Otherwise it drops the old preview's map
    /// object and builds a new variation with colours: a fixed value for landmarks, random in the
    /// editor, and company colours in play.
    /// </summary>
    public void SetPlaceableInfo(PlaceableObject po) {
        if(po == m_previousPO) {
            return;
        }
        if(m_placementData != null) {
            m_placementData.DestroyMapObject();
        }
        if(m_roadType != null) {
            m_roadTool.Clear();
        }
        m_randomSeed = FixedMath.CalculateSeed(UnityEngine.Random.Range(0, 32768));
        PlaceableObject placeableObject = po.GetVariation(ref m_randomSeed);
        m_placementData = placeableObject.CreatePlacementData();
        if(m_placementData is LandmarkData) {
            ((BuildingData)m_placementData).m_color1 = 4286611584u;
            ((BuildingData)m_placementData).m_color2 = 4286611584u;
        } else if(m_placementData is BuildingData) {
            if(SessionData.m_editorMode) {
                ((BuildingData)m_placementData).RandomizeColors(ref m_randomSeed);
            } else {
                ((BuildingData)m_placementData).m_color1 = m_gameState.m_localPlayer.m_playerData.m_companyData.m_color1;
                ((BuildingData)m_placementData).m_color2 = m_gameState.m_localPlayer.m_playerData.m_companyData.m_color2;
            }
        }
        m_placementData.m_gameState = m_gameState;
        m_placingStop = (m_placementData is StopData && !((StopData)m_placementData).m_prefabObject.m_waypoint);
        m_placingPosition = new Vector3(-100000.0f, -100000.0f, -100000.0f);
        m_previousPO = po;
        // Only a non-empty road type name looks up road info; otherwise roads are not attached.
        if(placeableObject.m_roadType != string.Empty) {
            m_roadType = DataStoreManager.GetRoadTypeInfo(placeableObject.m_roadType);
        } else {
            m_roadType = null;
        }
        // Reapplies the current elevation. For a stop this forces 0 and destroys the indicator;
        // otherwise the value is unchanged and nothing happens.
        SetElevation(m_elevation);
    }

    /// <summary>
    /// The text field shows the slider value right-aligned to width 3, for example "  5". A typed
    /// number that parses replaces the slider value, and the result is clamped to min to max either
    /// way.
    /// </summary>
    private void ShowSlider(string label, ref int val, int min, int max) {
        GUILayout.BeginHorizontal();
        GUILayout.Label(label);
        val = Mathf.RoundToInt(GUILayout.HorizontalSlider((float)val, (float)min, (float)max));
        string text = string.Format("{0,3}", val);
        text = GUILayout.TextField(text, GUI.skin.label);
        int parsed;
        if(int.TryParse(text, out parsed)) {
            val = parsed;
        }
        val = Mathf.Clamp(val, min, max);
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Switches the preview when the asset browser's selection differs from m_previousPO. The
    /// generate button only sets m_currentIteration to 0; Update does the work over the following
    /// frames.
    /// </summary>
    public override void OnToolGUI() {
        PlaceableDataStore.PlaceableInfo placeableInfo = m_assetBrowser.GetSelectedAsPlaceableInfo();
        if(placeableInfo != null && placeableInfo.m_gameObject != m_previousPO) {
            SetPlaceableInfo(placeableInfo.m_gameObject);
        }
        ShowSlider(Locale.Get("ID_GENERATE_ITERATIONS"), ref m_iterationCount, 1, 64);
        GUILayout.BeginHorizontal();
        m_preserveOldBuildings = GUILayout.Toggle(m_preserveOldBuildings, Locale.Get("ID_PRESERVE_BUILDINGS"));
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        if(GUILayout.Button(Locale.Get("ID_GENERATE_BUILDINGS"))) {
            m_currentIteration = 0;
            ProgressBar.Show(Locale.Get("ID_BUILDING_GENERATOR"), Locale.Get("ID_GENERATING_BUILDINGS"), 0.0f);
        }
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        if(GUILayout.Button(Locale.Get("ID_RANDOMIZE_COLORS"))) {
            RandomizeBuildingColors();
        }
        GUILayout.EndHorizontal();
    }

    public override void RefreshAssetBrowser() {
        m_assetBrowser.m_placeableType = typeof(PlaceableObject);
        m_assetBrowser.ReplaceDataStores(DataStoreManager.placeableDataStores);
    }
}
