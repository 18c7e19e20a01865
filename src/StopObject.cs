/*
 * Stop prefab component that sets price, upkeep, power use, quality and catchment from its base
 * values, scaled by the averaged rule values of its vehicle types, and drives a floating HUD for
 * placed stops. LateUpdate takes a label, a direction arrow and a catchment disc from the game
 * state's instance pool when needed. It positions them against the main camera each frame and
 * returns them to the pool when they should no longer show. OnDisable and OnDestroy return
 * whatever is still held, using the m_gameState captured from StopData at creation. HUD prefabs
 * are read from m_types[0] only.
 */
using UnityEngine;
using System;


public class StopObject : PlaceableObject
{
    /// <summary>
    /// Vehicle types this stop serves; every cost and size getter divides by its length, and all
    /// HUD prefabs come from the first entry.
    /// </summary>
    public VehicleTypeObject[] m_types;

    public int m_quality = 50;

    /// <summary>
    /// Base catchment before type scaling; GetCatchmentArea scales it by the averaged catchment
    /// rule and shifts it left ten bits.
    /// </summary>
    public int m_catchmentArea = 150;

    /// <summary>
    /// When set, the arrow and catchment disc draw at full alpha, and the passenger label shows
    /// only if the stop is a water-vehicle waypoint.
    /// </summary>
    public bool m_showArrow;

    public int m_platformHeight;

    /// <summary>
    /// Waypoints use the waypoint HUD prefab and a lower label offset, and they get no passenger
    /// text and no catchment disc.
    /// </summary>
    public bool m_waypoint;

    public BuildingObject m_entrancePrefab;

    /// <summary>
    /// Pooled label instance, non-null only while this stop holds one; LateUpdate checks
    /// m_hudVisible before anything else.
    /// </summary>
    [NonSerialized]
    public HudObject m_hudObject;

    UISprite m_hudBackground;

    UILabel m_hudLabel;

    InstantiatedObject m_arrowHud;

    InstantiatedObject m_areaHud;

    [NonSerialized]
    public bool m_hudVisible;

    /// <summary>
    /// Taken from StopData whenever a pooled instance is created; every release path goes through
    /// it.
    /// </summary>
    [NonSerialized]
    GameState m_gameState;

    /// <summary>
    /// Last passenger count and marker written to the label, so the text and its sizing are rebuilt
    /// only when one of them changes.
    /// </summary>
    int m_wasPassengerCount;

    char m_wasSmiley;

    /// <summary>
    /// Cached in Awake; lets LateUpdate fade in the arrow and disc while a stop is being placed
    /// nearby.
    /// </summary>
    PlacementTool m_placementTool;


    /// <summary>
    /// Creates the placement record for a new stop, linked back to this prefab.
    /// </summary>
    public override PlacementData CreatePlacementData()
    {
        return new StopData
        {
            m_prefabObject = this
        };
    }

    /// <summary>
    /// Multiplies the base price by the integer average of the types' stop cost rules, e.g. rules
    /// 100 and 51 average to 75, and a base price of 200 yields 15000. The product is taken in long
    /// so a large price times the factor cannot overflow int.
    /// </summary>
    public override long GetPrice()
    {
        int typeFactor = 0;

        for(int i = 0; i < m_types.Length; i++)
        {
            typeFactor += m_types[i].m_stopCostRule;
        }

        typeFactor /= m_types.Length;

        return (long)m_price * (long)typeFactor;
    }

    /// <summary>
    /// Scales base upkeep by the averaged maintenance rule as a percentage rounded to nearest, e.g.
    /// 10 with factor 75 gives (750 + 50) / 100 = 8. A nonzero base never drops below 1, and a zero
    /// base stays zero.
    /// </summary>
    public override int GetMaintenanceRequirement()
    {
        if(m_maintenanceRequirement != 0)
        {
            int typeFactor = 0;

            for(int i = 0; i < m_types.Length; i++)
            {
                typeFactor += m_types[i].m_stopMaintenanceRule;
            }

            typeFactor /= m_types.Length;

            return Mathf.Max(1, (m_maintenanceRequirement * typeFactor + 50) / 100);
        }
        else
        {
            return m_maintenanceRequirement;
        }
    }

    /// <summary>
    /// Same percentage scaling as upkeep, using the energy rule: zero consumption stays zero,
    /// otherwise the result is at least 1.
    /// </summary>
    public override int GetElectricityConsumption()
    {
        if(m_electricityConsumption != 0)
        {
            int typeFactor = 0;

            for(int i = 0; i < m_types.Length; i++)
            {
                typeFactor += m_types[i].m_stopEnergyRule;
            }

            typeFactor /= m_types.Length;

            return Mathf.Max(1, (m_electricityConsumption * typeFactor + 50) / 100);
        }
        else
        {
            return m_electricityConsumption;
        }
    }

    /// <summary>
    /// Scales quality by the averaged quality rule and clamps it to 1..100, e.g. 50 with factor 250
    /// gives 125, clamped to 100. Zero quality is returned unchanged.
    /// </summary>
    public int GetQuality()
    {
        if(m_quality != 0)
        {
            int typeFactor = 0;

            for(int i = 0; i < m_types.Length; i++)
            {
                typeFactor += m_types[i].m_stopQualityRule;
            }

            typeFactor /= m_types.Length;

            return Mathf.Clamp((m_quality * typeFactor + 50) / 100, 1, 100);
        }
        else
        {
            return m_quality;
        }
    }

    /// <summary>
    /// Scales the catchment by the averaged rule with rounding, floors it at 1, then shifts left
    /// ten bits, e.g. 150 with factor 100 stays 150 and returns 153600. There is no zero shortcut
    /// here, so a zero base still returns 1 &lt;&lt; 10.
    /// </summary>
    public int GetCatchmentArea()
    {
        int typeFactor = 0;

        for(int i = 0; i < m_types.Length; i++)
        {
            typeFactor += m_types[i].m_stopCatchmentRule;
        }

        typeFactor /= m_types.Length;

        return Mathf.Max(1, (m_catchmentArea * typeFactor + 50) / 100) << 10;
    }

    /// <summary>
    /// If no object carries the PlayerTools tag, the placement tool stays null and the placing fade
    /// in LateUpdate never applies.
    /// </summary>
    void Awake()
    {
        GameObject playerTools = GameObject.FindGameObjectWithTag("PlayerTools");

        if(playerTools != null)
        {
            m_placementTool = playerTools.GetComponent<PlacementTool>();
        }
    }

    /// <summary>
    /// Returns each still-held pooled instance with the same prefab key LateUpdate created it with.
    /// The null checks allow teardown when m_gameState or its pool is null.
    /// </summary>
    void OnDestroy()
    {
        if(m_hudObject != null)
        {
            // Detaches the label from this stop before it goes back to the pool, so a reused label
            // no longer refers here.
            m_hudObject.m_gameObject = null;

            if(m_gameState != null && m_gameState.m_hudOrganizer != null)
            {
                m_gameState.m_hudOrganizer.Remove(m_hudObject);
            }

            if(m_gameState != null && m_gameState.m_instancePool != null)
            {
                m_gameState.m_instancePool.DestroyInstance(m_waypoint ? m_types[0].m_waypointHud : m_types[0].m_stopHud, m_hudObject);
            }

            m_hudObject = null;
            m_hudBackground = null;
            m_hudLabel = null;
        }

        if(m_arrowHud != null)
        {
            if(m_gameState != null && m_gameState.m_instancePool != null)
            {
                m_gameState.m_instancePool.DestroyInstance(m_types[0].m_directionArrow, m_arrowHud);
            }
            m_arrowHud = null;
        }

        if(m_areaHud != null)
        {
            if(m_gameState != null && m_gameState.m_instancePool != null)
            {
                m_gameState.m_instancePool.DestroyInstance(m_types[0].m_catchmentArea, m_areaHud);
            }
            m_areaHud = null;
        }
    }

    /// <summary>
    /// Same release as OnDestroy, so a disabled stop holds no HUD instances; LateUpdate creates
    /// them again after re-enabling.
    /// </summary>
    void OnDisable()
    {
        if(m_hudObject != null)
        {
            m_hudObject.m_gameObject = null;

            if(m_gameState != null && m_gameState.m_hudOrganizer != null)
            {
                m_gameState.m_hudOrganizer.Remove(m_hudObject);
            }

            if(m_gameState != null && m_gameState.m_instancePool != null)
            {
                m_gameState.m_instancePool.DestroyInstance(m_waypoint ? m_types[0].m_waypointHud : m_types[0].m_stopHud, m_hudObject);
            }

            m_hudObject = null;
            m_hudBackground = null;
            m_hudLabel = null;
        }

        if(m_arrowHud != null)
        {
            if(m_gameState != null && m_gameState.m_instancePool != null)
            {
                m_gameState.m_instancePool.DestroyInstance(m_types[0].m_directionArrow, m_arrowHud);
            }
            m_arrowHud = null;
        }

        if(m_areaHud != null)
        {
            if(m_gameState != null && m_gameState.m_instancePool != null)
            {
                m_gameState.m_instancePool.DestroyInstance(m_types[0].m_catchmentArea, m_areaHud);
            }
            m_areaHud = null;
        }
    }

    /// <summary>
    /// Runs the HUD update at once, so instances appear or are released on enabling without waiting
    /// for the next LateUpdate.
    /// </summary>
    void OnEnable()
    {
        LateUpdate();
    }

    /// <summary>
    /// Each frame this releases everything if the HUD is hidden. Otherwise it maintains the
    /// passenger label, then computes an alpha for the arrow and catchment disc and creates,
    /// positions or releases them by it.
    /// </summary>
    public void LateUpdate()
    {
        if(!m_hudVisible)
        {
            if(m_hudObject != null)
            {
                m_hudObject.m_gameObject = null;

                if(m_gameState.m_hudOrganizer != null)
                {
                    m_gameState.m_hudOrganizer.Remove(m_hudObject);
                }

                m_gameState.m_instancePool.DestroyInstance(m_waypoint ? m_types[0].m_waypointHud : m_types[0].m_stopHud, m_hudObject);

                m_hudObject = null;
                m_hudBackground = null;
                m_hudLabel = null;
            }

            if(m_arrowHud != null)
            {
                m_gameState.m_instancePool.DestroyInstance(m_types[0].m_directionArrow, m_arrowHud);
                m_arrowHud = null;
            }

            if(m_areaHud != null)
            {
                m_gameState.m_instancePool.DestroyInstance(m_types[0].m_catchmentArea, m_areaHud);
                m_areaHud = null;
            }

            return;
        }

        // Nothing to show until placement data is attached.
        if(m_objectData == null)
        {
            return;
        }

        StopData stopData = (StopData)m_objectData;

        // The label shows for stops with an object ID or an original stop while no arrow is shown,
        // and in every case for water-vehicle waypoints.
        if((!m_showArrow && (stopData.m_objectID != 0 || stopData.m_originalStop != null)) || (m_types[0].m_waterVehicle && m_waypoint))
        {
            if(m_hudObject == null)
            {
                m_gameState = stopData.m_gameState;

                // Without a game state there is no pool, so the frame is skipped and creation is
                // tried again next frame.
                if(m_gameState == null)
                {
                    return;
                }

                bool create;
                m_hudObject = m_gameState.m_instancePool.CreateInstance<HudObject>(m_waypoint ? m_types[0].m_waypointHud : m_types[0].m_stopHud, out create);

                if(m_gameState.m_hudOrganizer != null)
                {
                    m_gameState.m_hudOrganizer.Add(m_hudObject);
                }

                // Only freshly built instances are parented; masking with 15 walks the index
                // through the 16 pool parents, e.g. 15 becomes 0.
                if(create)
                {
                    m_hudObject.transform.parent = m_gameState.m_poolHudObjects[m_gameState.m_nextHudPoolIndex];
                    m_gameState.m_nextHudPoolIndex = (m_gameState.m_nextHudPoolIndex + 1) & 15;
                }

                m_hudObject.m_gameObject = gameObject;

                m_hudBackground = m_hudObject.GetComponentInChildren<UISprite>();

                m_hudBackground.color = new Color(0.0f, 0.0f, 0.0f, 0.0f);

                // Averages the types' default colors, e.g. red and blue give (0.5, 0, 0.5, 1).
                for(int i = 0; i < m_types.Length; i++)
                {
                    m_hudBackground.color += m_types[i].m_defaultColor / (float)m_types.Length;
                }

                m_hudLabel = m_hudObject.GetComponentInChildren<UILabel>();

                // -1 differs from any non-negative count, so the text is built on the first frame.
                m_wasPassengerCount = -1;

                m_wasSmiley = '\0';

                m_hudObject.m_defaultColor = m_hudBackground.color;
                // The hover color brightens each channel by 0.5.
                m_hudObject.m_hoverColor = m_hudBackground.color + new Color(0.5f, 0.5f, 0.5f, 0.5f);
            }

            Camera camera = Camera.mainCamera;

            if(camera != null)
            {
                Transform transform = base.transform;
                Transform hudTransform = m_hudObject.transform;
                Transform cameraTransform = camera.transform;

                Vector3 position = transform.position;

                // Depth of the stop along the camera's forward axis, clamped to zero behind the
                // camera.
                float horizontalDistance = Mathf.Max(0.0f, cameraTransform.InverseTransformPoint(position).z);
                // Scale grows with depth and field of view over screen height, so the label keeps
                // a steady pixel size, e.g. depth 100, fov 60 and 600 pixels give 0.19.
                float hudScale = horizontalDistance * camera.fov / camera.pixelHeight * 0.019f;

                // With a scale of 0.19, a stop label rises 4.9 units above the stop and a waypoint
                // label 2.9.
                position.y += (m_waypoint ? 1.0f : 3.0f) + hudScale * 10.0f; // small offset for better readability

                hudTransform.localPosition = position;
                // Copying the camera's rotation turns the label to face the screen.
                hudTransform.localRotation = cameraTransform.localRotation;
                hudTransform.localScale = new Vector3(hudScale, hudScale, hudScale);

                if(m_waypoint)
                {
                    if(m_hudObject.m_isMouseOver)
                    {
                        m_hudBackground.depth = 0;
                    }
                    else
                    {
                        m_hudBackground.depth = -(int)(horizontalDistance * 1024);
                    }
                }
                else
                {
                    // A result of 1 from NotAttachedToTrack gives a red label, 2 or a stop with no
                    // lines gives yellow, and anything else gives white.
                    int notAttachedToTrack = stopData.NotAttachedToTrack();
                    char smiley = '\0';
                    int passengerCount = stopData.m_passengerCount;

                    if(notAttachedToTrack == 1)
                    {
                        m_hudLabel.color = Color.red;
                    }
                    else if(notAttachedToTrack == 2 || stopData.m_lineCount == 0)
                    {
                        m_hudLabel.color = new Color(1.0f, 0.9f, 0.0f, 1.0f);
                    }
                    else
                    {
                        m_hudLabel.color = Color.white;
                    }

                    // An angry count takes priority over an annoyed one; the chosen marker is
                    // appended in color markup.
                    if(stopData.m_angryCounter != 0)
                    {
                        smiley = 'A';
                    }
                    else if(stopData.m_annoyedCounter != 0)
                    {
                        smiley = 'O';
                    }

                    // The text is rebuilt only on change, because that also resizes the collider
                    // and background.
                    if(smiley != m_wasSmiley || passengerCount != m_wasPassengerCount)
                    {
                        m_wasPassengerCount = passengerCount;
                        m_wasSmiley = smiley;

                        if(smiley == 'A')
                        {
                            m_hudLabel.text = passengerCount.ToString() + " [FF0000]A[-]";
                        }
                        else if(smiley == 'O')
                        {
                            m_hudLabel.text = passengerCount.ToString() + " [FFFF00]O[-]";
                        }
                        else
                        {
                            m_hudLabel.text = passengerCount.ToString();
                        }

                        // Width is the rendered label width plus 4, at least 16; the background is
                        // stretched to 1.148 times that, and m_screenSize is half the collider
                        // size.
                        float width = Mathf.Max(16.0f, m_hudLabel.relativeSize.x * m_hudLabel.transform.localScale.x + 4.0f);

                        BoxCollider boxCollider = (BoxCollider)m_hudObject.collider;

                        boxCollider.size = new Vector3(width, boxCollider.size.y, boxCollider.size.z);

                        m_hudBackground.transform.localScale = new Vector3(width * 1.148f, m_hudBackground.transform.localScale.y, 1.0f);

                        m_hudObject.m_screenSize = boxCollider.size * 0.5f;
                    }

                    // A hovered label goes to depth 0; otherwise depth falls by 1024 per unit of
                    // distance, so nearer labels draw over farther ones, with the text one above
                    // its background.
                    if(m_hudObject.m_isMouseOver)
                    {
                        m_hudBackground.depth = 0;
                        m_hudLabel.depth = 1;
                    }
                    else
                    {
                        m_hudBackground.depth = -(int)(horizontalDistance * 1024);
                        m_hudLabel.depth = 1 - (int)(horizontalDistance * 1024);
                    }
                }
            }
        }
        else if(m_hudObject != null)
        {
            m_hudObject.m_gameObject = null;

            if(m_gameState.m_hudOrganizer != null)
            {
                m_gameState.m_hudOrganizer.Remove(m_hudObject);
            }

            m_gameState.m_instancePool.DestroyInstance(m_waypoint ? m_types[0].m_waypointHud : m_types[0].m_stopHud, m_hudObject);

            m_hudObject = null;
            m_hudBackground = null;
            m_hudLabel = null;
        }

        // Arrow and disc alpha is 1 with the arrow shown, and 0.4 within 1.5 times the largest
        // catchment while a non-waypoint stop is being placed, fading beyond that.
        float alpha = 0.0f;

        if(m_showArrow)
        {
            alpha = 1.0f;
        }
        else if(m_placementTool != null && !m_waypoint && m_placementTool.enabled && m_placementTool.m_placingStop && m_gameState != null)
        {
            // The squared radius is compared with the squared distance, which avoids a square
            // root.
            float radius = FixedMath.FixedToFloat(m_gameState.m_maxCatchmentArea) * 1.5f;

            radius *= radius;

            float distance = Vector3.SqrMagnitude(m_placementTool.m_placingPosition - base.transform.position);

            if(distance <= radius)
            {
                alpha = 0.4f;
            }
            else
            {
                // The falloff is linear in squared distance, e.g. 100000 past the squared radius
                // gives 0.4 - 0.25 = 0.15, and 156000 past it reaches the 0.01 cutoff.
                alpha = 0.4f - ((distance - radius) * 0.0000025f);
            }
        }

        // Below 0.01 the arrow and disc are released rather than drawn nearly invisible.
        if(alpha >= 0.01f)
        {
            // The arrow exists only for types with an arrow prefab that are not water vehicles;
            // the disc below exists only for non-waypoints.
            if(m_arrowHud == null && m_types[0].m_directionArrow != null && !m_types[0].m_waterVehicle)
            {
                m_gameState = stopData.m_gameState;

                bool create;
                m_arrowHud = m_gameState.m_instancePool.CreateInstance<InstantiatedObject>(m_types[0].m_directionArrow, out create);

                if(create)
                {
                    m_arrowHud.transform.parent = m_gameState.m_poolHudObjects[m_gameState.m_nextHudPoolIndex];
                    m_gameState.m_nextHudPoolIndex = (m_gameState.m_nextHudPoolIndex + 1) & 15;
                }

                Color color = new Color(0.0f, 0.0f, 0.0f, 0.0f);

                for(int i = 0; i < m_types.Length; i++)
                {
                    color += m_types[i].m_defaultColor / (float)m_types.Length;
                }

                // The initial color is the averaged type color at the current alpha; the disc uses
                // half of that alpha.
                color.a = alpha;

                m_arrowHud.renderer.material.color = color;
            }

            if(m_areaHud == null && m_types[0].m_catchmentArea != null && !m_waypoint)
            {
                m_gameState = stopData.m_gameState;

                bool create;
                m_areaHud = m_gameState.m_instancePool.CreateInstance<InstantiatedObject>(m_types[0].m_catchmentArea, out create);

                if(create)
                {
                    m_areaHud.transform.parent = m_gameState.m_poolHudObjects[m_gameState.m_nextHudPoolIndex];
                    m_gameState.m_nextHudPoolIndex = (m_gameState.m_nextHudPoolIndex + 1) & 15;
                }

                Color color = new Color(0.0f, 0.0f, 0.0f, 0.0f);

                for(int i = 0; i < m_types.Length; i++)
                {
                    color += m_types[i].m_defaultColor / (float)m_types.Length;
                }

                color.a = 0.5f * alpha;

                m_areaHud.renderer.material.color = color;

                // Disc size follows GetCatchmentArea converted by FixedMath.FixedToFloat, times
                // 100 / 150.
                float scale = (float)FixedMath.FixedToFloat(GetCatchmentArea()) * 100.0f / 150.0f;
                m_areaHud.transform.localScale = new Vector3(scale, scale, scale);
            }

            if(m_arrowHud != null || m_areaHud != null)
            {
                Camera camera = Camera.mainCamera;

                if(camera != null)
                {
                    Transform transform = base.transform;
                    Transform cameraTransform = camera.transform;

                    Vector3 position = transform.position;

                    float horizontalDistance = Mathf.Max(0.0f, cameraTransform.InverseTransformPoint(position).z);
                    // Arrow scale grows with the square root of depth, so unlike the label the
                    // arrow shrinks on screen as the camera moves away.
                    float hudScale = Mathf.Sqrt(horizontalDistance) * camera.fov / camera.pixelHeight * 7.5f;

                    position.y += 3.0f + hudScale * 0.3f; // small offset for better readability

                    if(m_arrowHud != null)
                    {
                        Transform hud = m_arrowHud.transform;

                        hud.localPosition = position;
                        // The arrow takes the stop's own rotation, so it points along the stop.
                        hud.localRotation = transform.rotation;
                        hud.localScale = new Vector3(hudScale, hudScale, hudScale);

                        Color color = m_arrowHud.renderer.sharedMaterial.color;

                        // Alpha is written only when it has changed, which saves a material update
                        // every frame.
                        if (alpha != color.a)
                        {
                            color.a = alpha;

                            m_arrowHud.renderer.sharedMaterial.color = color;
                        }
                    }

                    if(m_areaHud != null)
                    {
                        Transform hud = m_areaHud.transform;

                        // The disc sits at the stop's position without the height offset.
                        hud.localPosition = transform.position;
                        hud.localRotation = transform.rotation;

                        Color color = m_areaHud.renderer.sharedMaterial.color;

                        if (0.5f * alpha != color.a)
                        {
                            color.a = 0.5f * alpha;

                            m_areaHud.renderer.sharedMaterial.color = color;
                        }
                    }
                }
            }
        }
        else
        {
            // Alpha is under the cutoff, so the arrow and disc go back to the pool.
            if(m_arrowHud != null)
            {
                m_gameState.m_instancePool.DestroyInstance(m_types[0].m_directionArrow, m_arrowHud);
                m_arrowHud = null;
            }

            if(m_areaHud != null)
            {
                m_gameState.m_instancePool.DestroyInstance(m_types[0].m_catchmentArea, m_areaHud);
                m_areaHud = null;
            }
        }
    }
}
