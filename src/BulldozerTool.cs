/*
 * Implements a bulldoze tool: each frame it picks the object under the mouse, checks whether the
 * local player may remove it, and prices it. On a primary click it removes that object, or only a
 * tram or trolley lane flag from a road. LateUpdate does the picking and keeps the result in
 * shared fields (target, tram and trolley lane indices, price) that OnGUI, FinishTool,
 * BulldozeObject and GetToolTip then read. Reads and changes happen between EnterSimulationData
 * and ExitSimulationData calls. While a line-deletion confirm dialog is open, picking stops, so
 * the target stays fixed until the dialog ends or Clear runs.
 */
using UnityEngine;

public class BulldozerTool : ToolBaseAnchored {
    public AudioClip m_bulldozeSound;
    public AudioClip m_errorSound;
    public Texture2D m_bulldozeIcon;
    public ConfirmDialog m_confirmDialogPrefab;
    private Camera m_mainCamera;
    private RoadTool m_roadTool;
    [System.NonSerialized]
    private ObjectData m_colliderData;
    private ActionManager m_actionManager;
    /// <summary>
    /// Road lane index whose tram flag would be removed, or -1 when the whole object is the target.
    /// </summary>
    private int m_tramIndex;
    /// <summary>
    /// Road lane index whose trolley flag would be removed, or -1; it is only set when m_tramIndex
    /// is -1, so at most one of the two is active.
    /// </summary>
    private int m_trolleyIndex;
    /// <summary>
    /// Removal price before the session spend multiplier, shown in the tooltip and checked against
    /// the player's money.
    /// </summary>
    private long m_price;
    /// <summary>
    /// Non-null while a line-deletion confirmation is open; LateUpdate skips all picking until
    /// Clear resets it.
    /// </summary>
    private DialogWindow m_confirmDialog;

    public BulldozerTool() {
    }

    protected override void Awake() {
        base.Awake();
        m_mainCamera = GameObject.FindGameObjectWithTag("MainCamera").GetComponent<Camera>();
        m_roadTool = GetComponent<RoadTool>();
        m_actionManager = ((Component)m_gameState).GetComponent<ActionManager>();
    }

    protected void OnGUI() {
        if (!m_gameState.m_gameStarted) {
            return;
        }
        Event current = Event.current;
        // A click is only handled when the primary key is down, mouse input is enabled and the
        // action manager holds no local lock.
        if (!SettingsManager.GetKeyDown(SettingsManager.InputKeyType.ToolActionPrimary, current) || !m_toolsController.m_enableMouseInput || m_actionManager.GetLocalLock()) {
            return;
        }
        // Errors from the last frame's LateUpdate block the click and only play the error sound.
        if (m_errorCount != 0) {
            m_gameState.m_localPlayer.PlayFeedbackSound(m_errorSound);
            return;
        }
        m_gameState.EnterSimulationData();
        try {
            // LateUpdate runs again so that the target, indices, price and errors match the moment
            // of the click; FinishTool then acts only if that fresh pass raised no error.
            LateUpdate();
            if (m_errorCount == 0) {
                FinishTool();
            }
        }
        finally {
            m_gameState.ExitSimulationData();
        }
    }

    private void LateUpdate() {
        if (!m_gameState.m_gameStarted) {
            return;
        }
        if (m_actionManager.GetLocalLock()) {
            return;
        }
        if ((UnityEngine.Object)m_confirmDialog != (UnityEngine.Object)null) {
            return;
        }
        // A remembered target whose ID has become 0 is dropped through Clear, which also removes
        // its overlay, before a new target is picked.
        if (m_colliderData != null && m_colliderData.m_objectID == 0u) {
            Clear();
        }
        // Each pass starts from NoError, so only the checks below can block the click.
        setError(null, null, ToolBase.ToolError.NoError, Vector3.zero);
        Vector3 mousePosition = Input.mousePosition;
        Ray ray = m_mainCamera.ScreenPointToRay(mousePosition);
        // Keeps the previous target so that its overlay can be switched off further down if the
        // target changes.
        ObjectData objectData = m_colliderData;
        object collider;
        Vector3 hitPos;
        bool flag = false;
        RaycastHit hit;
        // Picking order: HUD colliders first, then roads, buildings and props through the object
        // manager (limited to layers the camera draws), then terrain. A terrain hit has no
        // MapObject, so it yields no target.
        flag = Physics.Raycast(ray, out hit, 100000f, 1 << LayerMask.NameToLayer("HUD"));
        collider = hit.collider;
        hitPos = hit.point;
        if (!flag) {
            flag = m_gameState.m_objectManager.Raycast(ray, out collider, out hitPos, 20000f, (1 << LayerMask.NameToLayer("Roads") | 1 << LayerMask.NameToLayer("Buildings") | 1 << LayerMask.NameToLayer("Props")) & m_mainCamera.cullingMask);
        }
        if (!flag) {
            RaycastHit raycastHit;
            flag = Physics.Raycast(ray, out raycastHit, 100000f, 1 << LayerMask.NameToLayer("Terrain"));
            collider = raycastHit.collider;
            hitPos = raycastHit.point;
        }
        m_gameState.EnterSimulationData();
        try {
            HudObject hudObject = null;
            if (flag) {
                // A Unity collider is resolved to its MapObject, either through a HudObject's game
                // object or on the collider or its parent. The object manager can also return the
                // ObjectData itself, which is used directly.
                Component component = collider as Component;
                if (component != null) {
                    hudObject = component.GetComponent<HudObject>();
                    MapObject mapObject;
                    if (hudObject != null) {
                        mapObject = hudObject.m_gameObject.GetComponent<MapObject>();
                        // A HUD object that leads to no MapObject is not kept as the hover HUD.
                        if (mapObject == null) {
                            hudObject = null;
                        }
                    }
                    else {
                        mapObject = component.GetComponent<MapObject>();
                        if (mapObject == null && component.transform.parent != null) {
                            mapObject = component.transform.parent.GetComponent<MapObject>();
                        }
                    }
                    m_colliderData = mapObject == null ? (ObjectData)null : mapObject.m_objectData;
                }
                else {
                    m_colliderData = collider as ObjectData;
                }
                // Objects with ID 0 are never targeted.
                if (m_colliderData != null && m_colliderData.m_objectID == 0u) {
                    m_colliderData = (ObjectData)null;
                }
                // Picking any part of a stop targets the whole stop.
                if (m_colliderData != null && m_colliderData.m_parent is StopData) {
                    m_colliderData = m_colliderData.m_parent;
                }
                // Stops and depots expose their own HUD object, so hovering the model also
                // highlights the HUD.
                if (m_colliderData != null && hudObject == null) {
                    MapObject mapObject = m_colliderData.m_mapObject;
                    if (mapObject is StopObject) {
                        StopObject stopObject = (StopObject)mapObject;
                        hudObject = stopObject.m_hudObject;
                    }
                    else if (mapObject is DepotObject) {
                        DepotObject depotObject = mapObject as DepotObject;
                        hudObject = depotObject.m_hudObject;
                    }
                }
                if (m_colliderData is DepotData) {
                    DepotData depotData = (DepotData)m_colliderData;
                    // A depot that still holds any vehicle cannot be removed.
                    if (depotData.m_vehicles != null && depotData.m_vehicles.Length != 0) {
                        setError(m_colliderData, null, ToolBase.ToolError.CannotBulldozeNonEmptyDepot, hitPos);
                    }
                }
                // A junction with one road resolves to that road. With two roads, the junction can
                // be removed only if both roads match in type info, placement data, every listed
                // road type field, and lane direction: one road's enter lanes are empty exactly
                // when the other's exit lanes are. Every other case reports
                // CannotBulldozeJunction.
                if (m_colliderData is JunctionData) {
                    JunctionData junctionData = (JunctionData)m_colliderData;
                    if (junctionData.m_roads.Length == 1) {
                        m_colliderData = junctionData.m_roads[0].m_road;
                    }
                    else if (junctionData.m_roads.Length == 2) {
                        RoadData road = junctionData.m_roads[0].m_road;
                        RoadData road2 = junctionData.m_roads[1].m_road;
                        if (road.m_typeInfo == road2.m_typeInfo && road.m_placementData == road2.m_placementData
                            && ((junctionData.m_roads[0].m_enterLanes == 0) == (junctionData.m_roads[1].m_exitLanes == 0))
                            && ((junctionData.m_roads[1].m_enterLanes == 0) == (junctionData.m_roads[0].m_exitLanes == 0))
                            && road.m_type.m_type == road2.m_type.m_type
                            && road.m_type.m_sidewalkWidthR == road2.m_type.m_sidewalkWidthR
                            && road.m_type.m_laneCountA == road2.m_type.m_laneCountA
                            && road.m_type.m_platformWidth == road2.m_type.m_platformWidth
                            && road.m_type.m_laneCountB == road2.m_type.m_laneCountB
                            && road.m_type.m_sidewalkWidthL == road2.m_type.m_sidewalkWidthL
                            && road.m_type.m_busLane == road2.m_type.m_busLane
                            && road.m_type.m_parkingLane == road2.m_type.m_parkingLane
                            && road.m_type.m_shoulder == road2.m_type.m_shoulder
                            && road.m_type.m_pedestrianStreet == road2.m_type.m_pedestrianStreet
                            && road.m_type.m_expressWay == road2.m_type.m_expressWay) {
                            // Two matching roads that join the same two junctions, in either
                            // orientation, still cannot have the junction removed.
                            if ((object)road.m_startJunction == (object)road2.m_startJunction && (object)road.m_endJunction == (object)road2.m_endJunction || (object)road.m_startJunction == (object)road2.m_endJunction && (object)road.m_endJunction == (object)road2.m_startJunction) {
                                // The junction's integer position is scaled by 1/1024 to place the
                                // error; for example, x = 2048 gives 2.0.
                                setError(m_colliderData, null, ToolBase.ToolError.CannotBulldozeJunction, new Vector3((float)junctionData.m_position.x * 0.0009765625f, (float)junctionData.m_position.y * 0.0009765625f, (float)junctionData.m_position.z * 0.0009765625f));
                            }
                            else if ((UnityEngine.Object)m_gameState.m_cityManager != (UnityEngine.Object)null
                                && (road.m_owner != junctionData.m_owner && !AllowNonownedBulldoze(road) || road2.m_owner != junctionData.m_owner && !AllowNonownedBulldoze(road2))) {
                                setError(m_colliderData, null, ToolBase.ToolError.CannotBulldozeNotOwned, hitPos);
                            }
                            else if (!CheckChildOwners(road)) {
                                setError(m_colliderData, null, ToolBase.ToolError.CannotBulldozeNotOwned, hitPos);
                            }
                            else if (!CheckChildOwners(road2)) {
                                setError(m_colliderData, null, ToolBase.ToolError.CannotBulldozeNotOwned, hitPos);
                            }
                        }
                        else {
                            setError(m_colliderData, null, ToolBase.ToolError.CannotBulldozeJunction, new Vector3((float)junctionData.m_position.x * 0.0009765625f, (float)junctionData.m_position.y * 0.0009765625f, (float)junctionData.m_position.z * 0.0009765625f));
                        }
                    }
                    else {
                        setError(m_colliderData, null, ToolBase.ToolError.CannotBulldozeJunction, new Vector3((float)junctionData.m_position.x * 0.0009765625f, (float)junctionData.m_position.y * 0.0009765625f, (float)junctionData.m_position.z * 0.0009765625f));
                    }
                }
                if (m_colliderData is RoadData) {
                    RoadData roadData = (RoadData)m_colliderData;
                    // Roads that carry non-empty placement data report CannotBulldozeThisRoad and
                    // can't be removed as lane flags either.
                    if (roadData.m_placementData != null && roadData.m_placementData.m_objectID != 0u) {
                        setError(m_colliderData, null, ToolBase.ToolError.CannotBulldozeThisRoad, hitPos);
                        m_tramIndex = -1;
                        m_trolleyIndex = -1;
                    }
                    else if (roadData.m_type.m_type != RoadType.Type.Track) {
                        int roadPositionIndex = 0;
                        float t = -1f;
                        // The lane nearest the hit point becomes the candidate for both indices. A
                        // tram lane wins; the trolley index is kept only for a trolley lane when
                        // no tram lane was chosen.
                        PlacementTool.GetClosestRoadPosition(roadData, hitPos, -1, 0, ref m_tramIndex, ref roadPositionIndex, ref t);
                        m_trolleyIndex = m_tramIndex;
                        if (m_tramIndex != -1 && (roadData.m_lanes[m_tramIndex].m_typeMask & RoadLane.Trams) == 0) {
                            m_tramIndex = -1;
                        }
                        if (m_trolleyIndex != -1) {
                            if ((roadData.m_lanes[m_trolleyIndex].m_typeMask & RoadLane.Trolleys) == 0 || m_tramIndex != -1) {
                                m_trolleyIndex = -1;
                            }
                        }
                    }
                    else {
                        // Track-type roads and all non-road targets are always removed whole, so
                        // both lane indices are reset.
                        m_tramIndex = -1;
                        m_trolleyIndex = -1;
                    }
                }
                else {
                    m_tramIndex = -1;
                    m_trolleyIndex = -1;
                }
            }
            else {
                // Nothing hit leaves no target; the lane indices keep old values but are not read
                // without a target.
                m_colliderData = (ObjectData)null;
            }
            SetHoverHudObject(hudObject);
            if (m_colliderData != null) {
                // Lane-flag prices scale the type's track or trolley price by road length: price =
                // trackPrice * length * 100 >> 10. For example, 50 * 2048 * 100 >> 10 = 10000. The
                // player's own lane costs a tenth of that (1000); a city lane in the editor or
                // single player costs the full amount; any other owner is charged the full amount
                // and flagged as not owned.
                if (m_tramIndex != -1) {
                    RoadData roadData = (RoadData)m_colliderData;
                    if ((object)roadData.m_lanes[m_tramIndex].m_tramOwner == (object)m_gameState.m_localPlayer.m_playerData.m_companyData) {
                        m_price = ((long)roadData.m_typeInfo.m_trackPrice * (long)roadData.m_length * 100L >> 10) / 10L;
                    }
                    else if (SessionData.m_editorMode || (object)roadData.m_lanes[m_tramIndex].m_tramOwner == (object)m_gameState.m_cityManager.m_cityData && !SessionData.m_multiPlayer) {
                        m_price = (long)roadData.m_typeInfo.m_trackPrice * (long)roadData.m_length * 100L >> 10;
                    }
                    else {
                        m_price = (long)roadData.m_typeInfo.m_trackPrice * (long)roadData.m_length * 100L >> 10;
                        setError(null, null, ToolBase.ToolError.CannotBulldozeNotOwned, hitPos);
                    }
                }
                else if (m_trolleyIndex != -1) {
                    RoadData roadData = (RoadData)m_colliderData;
                    if ((object)roadData.m_lanes[m_trolleyIndex].m_trolleyOwner == (object)m_gameState.m_localPlayer.m_playerData.m_companyData) {
                        m_price = ((long)roadData.m_typeInfo.m_trolleyPrice * (long)roadData.m_length * 100L >> 10) / 10L;
                    }
                    else if (SessionData.m_editorMode || (object)roadData.m_lanes[m_trolleyIndex].m_trolleyOwner == (object)m_gameState.m_cityManager.m_cityData && !SessionData.m_multiPlayer) {
                        m_price = (long)roadData.m_typeInfo.m_trolleyPrice * (long)roadData.m_length * 100L >> 10;
                    }
                    else {
                        m_price = (long)roadData.m_typeInfo.m_trolleyPrice * (long)roadData.m_length * 100L >> 10;
                        setError(null, null, ToolBase.ToolError.CannotBulldozeNotOwned, hitPos);
                    }
                }
                else if ((object)m_colliderData.m_owner == (object)m_gameState.m_localPlayer.m_playerData.m_companyData) {
                    m_price = m_colliderData.GetValue() / 10L;
                    if (!CheckChildOwners(m_colliderData)) {
                        setError(m_colliderData, null, ToolBase.ToolError.CannotBulldozeNotOwned, hitPos);
                    }
                }
                else if (AllowNonownedBulldoze(m_colliderData)) {
                    m_price = m_colliderData.GetValue();
                    if (!CheckChildOwners(m_colliderData)) {
                        setError(m_colliderData, null, ToolBase.ToolError.CannotBulldozeNotOwned, hitPos);
                    }
                }
                else {
                    m_price = m_colliderData.GetValue();
                    setError(m_colliderData, null, ToolBase.ToolError.CannotBulldozeNotOwned, hitPos);
                }
            }
            else {
                m_price = 0L;
            }
            // The session spend multiplier is a percentage; for example, a price of 1000 with
            // multiplier 150 costs 1500. A zero cost never fails the money check.
            long num = m_price * m_gameState.m_spendMultiplier / 100L;
            if (num != 0 && num > m_gameState.m_localPlayer.m_playerData.m_companyData.m_money) {
                setError(null, null, ToolBase.ToolError.NotEnoughMoney, hitPos);
            }
            if (m_toolsController.m_tooltip != null) {
                m_toolsController.m_tooltip.SetObject(m_colliderData);
                m_toolsController.m_tooltip.SetLong(m_price);
            }
            // The old target loses its overlay when the pick moves away from it.
            if (objectData != m_colliderData && objectData != null) {
                objectData.SetOverlayColor(false, Color.black, -1f);
                objectData = null;
            }
            if (m_colliderData != null) {
                // The overlay is red with any error and green otherwise. The third value is the
                // trolley lane index offset by 256, or else the tram index, which is -1 for
                // whole-object removal.
                if (m_trolleyIndex != -1) {
                    m_colliderData.SetOverlayColor(true, (m_errorCount != 0) ? new Color(1f, 0f, 0f, 0.5f) : new Color(0f, 0.5f, 0f, 0.5f), (float)m_trolleyIndex + 256f);
                }
                else {
                    m_colliderData.SetOverlayColor(true, (m_errorCount != 0) ? new Color(1f, 0f, 0f, 0.5f) : new Color(0f, 0.5f, 0f, 0.5f), (float)m_tramIndex);
                }
            }
        }
        finally {
            m_gameState.ExitSimulationData();
        }
    }

    /// <summary>
    /// Non-owned objects may be removed in editor mode. Otherwise only city-owned objects may be
    /// removed, and city-owned roads and junctions only when exactly one company exists.
    /// </summary>
    private bool AllowNonownedBulldoze(ObjectData o) {
        return SessionData.m_editorMode || (o.m_owner == m_gameState.m_cityManager.m_cityData && (m_gameState.m_companies.Length == 1 || !(o is RoadData) && !(o is JunctionData)));
    }

    /// <summary>
    /// Returns false if anything attached to the object belongs to someone the local player may not
    /// remove. For roads, every lane's tram and trolley owner must be null, the local company, or
    /// the city (in editor mode or outside multiplayer). Then each child in the
    /// m_children/m_nextChild chain must be owned or allowed, recursively down the tree. No check
    /// stops early.
    /// </summary>
    private bool CheckChildOwners(ObjectData o) {
        bool result = true;
        if (o is RoadData) {
            RoadData roadData = (RoadData)o;
            if (roadData.m_lanes != null) {
                for (int i = 0; i < roadData.m_lanes.Length; i++) {
                    if (roadData.m_lanes[i].m_tramOwner != null
                        && (object)roadData.m_lanes[i].m_tramOwner != (object)m_gameState.m_localPlayer.m_playerData.m_companyData
                        && !(SessionData.m_editorMode || ((object)roadData.m_lanes[i].m_tramOwner == (object)m_gameState.m_cityManager.m_cityData && !SessionData.m_multiPlayer))) {
                        result = false;
                    }
                    if (roadData.m_lanes[i].m_trolleyOwner != null) {
                        if ((object)roadData.m_lanes[i].m_trolleyOwner != (object)m_gameState.m_localPlayer.m_playerData.m_companyData) {
                            if (SessionData.m_editorMode || ((object)roadData.m_lanes[i].m_trolleyOwner == (object)m_gameState.m_cityManager.m_cityData && !SessionData.m_multiPlayer)) {
                                continue;
                            }
                            result = false;
                        }
                    }
                }
            }
        }
        for (ObjectData nextChild = o.m_children; nextChild != null; nextChild = nextChild.m_nextChild) {
            if (nextChild.m_owner != m_gameState.m_localPlayer.m_playerData.m_companyData && !AllowNonownedBulldoze(nextChild)) {
                result = false;
            }
            if (!CheckChildOwners(nextChild)) {
                result = false;
            }
        }
        return result;
    }

    private void FinishTool() {
        // Without a target, the click does nothing.
        if ((m_colliderData == null)) {
            return;
        }
        // Lines go through a confirm dialog when a prefab is set; its parameter string names
        // BulldozeObject as the ok action. Everything else is removed at once.
        if (m_confirmDialogPrefab != null && m_colliderData is LineData) {
            m_confirmDialog = m_confirmDialogPrefab.CreateInstance(base.gameObject, "ok=BulldozeObject,text=deleteline");
        }
        else {
            BulldozeObject();
        }
    }

    private void BulldozeObject() {
        // Junctions and roads are removed through the road tool. A road with a chosen tram or
        // trolley lane only loses that lane's flag, so the road itself stays.
        if (m_colliderData is JunctionData) {
            JunctionData junctionData = (JunctionData)m_colliderData;
            m_roadTool.RemoveJunction(junctionData);
        }
        else if (m_colliderData is RoadData) {
            RoadData roadData = (RoadData)m_colliderData;
            if (m_tramIndex != -1) {
                m_roadTool.RemoveRoadFlag(roadData, m_tramIndex, RoadLane.Trams);
            }
            else if (m_trolleyIndex != -1) {
                m_roadTool.RemoveRoadFlag(roadData, m_trolleyIndex, RoadLane.Trolleys);
            }
            else {
                m_toolsController.EmitParticles(m_toolsController.m_constructDust, roadData, 1000);
                m_toolsController.EmitParticles(m_toolsController.m_bulldozeFragment, m_colliderData, 1000);
                m_roadTool.RemoveRoad(roadData);
            }
        }
        else {
            // Other objects emit dust and fragment particles, destroy their map object, and record
            // a RemoveObjectAction for the local player through the action manager.
            m_toolsController.EmitParticles(m_toolsController.m_constructDust, m_colliderData, 1000);
            m_toolsController.EmitParticles(m_toolsController.m_bulldozeFragment, m_colliderData, 1000);
            m_colliderData.DestroyMapObject();
            m_actionManager.AddAction(new RemoveObjectAction(m_colliderData, m_gameState.m_localPlayer));
        }
        // The target is dropped after removal so the next LateUpdate picks again.
        m_colliderData = null;
        m_gameState.m_localPlayer.PlayFeedbackSound(m_bulldozeSound);
    }

    /// <summary>
    /// Removes the target's overlay and forgets both the target and any open confirm dialog, then
    /// runs the base reset, all inside the simulation data section.
    /// </summary>
    public override void Clear() {
        m_gameState.EnterSimulationData();
        try {
            if (m_colliderData != null) {
                m_colliderData.SetOverlayColor(false, Color.black, -1f);
                m_colliderData = null;
            }
            m_confirmDialog = null;
            base.Clear();
        }
        finally {
            m_gameState.ExitSimulationData();
        }
    }

    /// <summary>
    /// Puts the bulldoze icon on the tooltip material as its main texture, sets the other listed
    /// texture slots to null and the listed masked colours to white.
    /// </summary>
    private void UpdateIcon(Material material, Texture2D icon) {
        material.mainTexture = icon;
        material.SetTexture("_MaskTex", (Texture)null);
        material.SetTexture("_MainTexB", (Texture)null);
        material.SetTexture("_MaskTexB", (Texture)null);
        material.SetTexture("_MainTexC", (Texture)null);
        material.SetTexture("_MainTexD", (Texture)null);
        material.SetTexture("_MainTexE", (Texture)null);
        material.SetTexture("_MainTexF", (Texture)null);
        material.SetTexture("_MaskTexF", (Texture)null);
        material.SetTexture("_MainTexG", (Texture)null);
        material.SetTexture("_MainTexH", (Texture)null);
        material.SetTexture("_MainTexI", (Texture)null);
        material.SetTexture("_MaskTexI", (Texture)null);
        material.SetColor("_MaskedColorR1", Color.white);
        material.SetColor("_MaskedColorG0", Color.white);
        material.SetColor("_MaskedColorB1", Color.white);
        material.SetColor("_MaskedColorB0", Color.white);
    }

    /// <summary>
    /// Builds the tooltip from the target shown by LateUpdate: a tram track or trolley wire label
    /// with that lane's owner, or the object's name and owner, then the destruction cost. Any base
    /// text follows after a blank line. A null object returns only the base text, with the icon
    /// unchanged.
    /// </summary>
    public override string GetToolTip(object o, Material icon) {
        string result = base.GetToolTip(o, icon);
        if (o == null) {
            return result;
        }
        UpdateIcon(icon, m_bulldozeIcon);
        string text = string.Empty;
        if (m_colliderData != null) {
            if (m_tramIndex != -1) {
                RoadData roadData = (RoadData)m_colliderData;
                text = text + Locale.Get("GUI_HINT_tools-roads-tram-track") + "\n";
                OwnerBase ownerBase = null;
                // The lane index is checked against the lane array before the owner is read.
                if (roadData.m_lanes != null && roadData.m_lanes.Length > m_tramIndex) {
                    ownerBase = roadData.m_lanes[m_tramIndex].m_tramOwner;
                }
                if (ownerBase != null) {
                    text = text + string.Format(Locale.Get("GUI_INFO_OWNER_PATTERN"), ownerBase.GetName()) + "\n";
                }
            }
            else if (m_trolleyIndex != -1) {
                RoadData roadData2 = (RoadData)m_colliderData;
                text = text + Locale.Get("GUI_HINT_tools-roads-trolley-wire") + "\n";
                OwnerBase ownerBase2 = null;
                if (roadData2.m_lanes != null && roadData2.m_lanes.Length > m_trolleyIndex) {
                    ownerBase2 = roadData2.m_lanes[m_trolleyIndex].m_trolleyOwner;
                }
                if (ownerBase2 != null) {
                    text = text + string.Format(Locale.Get("GUI_INFO_OWNER_PATTERN"), ownerBase2.GetName()) + "\n";
                }
            }
            else {
                text = text + m_colliderData.GetName() + "\n";
                OwnerBase owner = m_colliderData.m_owner;
                if (owner != null) {
                    text = text + string.Format(Locale.Get("GUI_INFO_OWNER_PATTERN"), owner.GetName()) + "\n";
                }
            }
        }
        if (result != null) {
            result = text + string.Format(Locale.Get("GUI_HINT_DESTRUCTION_COST"), Locale.FormatMoneyShort(m_price)) + "\n\n" + result;
        }
        else {
            result = text + string.Format(Locale.Get("GUI_HINT_DESTRUCTION_COST"), Locale.FormatMoneyShort(m_price));
        }
        return result;
    }
}
