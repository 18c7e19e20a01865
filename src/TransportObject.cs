/*
 * Vehicle component that keeps a floating label above the vehicle, showing line number, load and a
 * mood marker. It also shows a broken effect when the depot vehicle's condition is low and the
 * camera is near. Both come from the game state's instance pool on demand in LateUpdate, which
 * stores the vehicle type and game state when it creates them. OnDisable and OnDestroy use those
 * stored values to return the instances. Label visibility follows the depot vehicle's m_hudVisible
 * flag, which is set once from the owning company.
 */
using UnityEngine;
using System;


public class TransportObject : InstantiatedObject
{
    /// <summary>
    /// When null, lineVehicle and depotVehicle are null too, so the label is released and the
    /// effect never shows.
    /// </summary>
    [NonSerialized]
    public VehicleData m_vehicleData;

    HudObject m_hudObject;

    UISprite m_hudBackground;

    UILabel m_hudLabel;

    EffectObject m_brokenEffect;

    [NonSerialized]
    GameState m_gameState;

    /// <summary>
    /// Captured with m_gameState when an instance is created, so release uses the same prefab keys.
    /// </summary>
    [NonSerialized]
    VehicleTypeObject m_type;

    int m_wasPassengerCount;

    /// <summary>
    /// Capacity is read once when the label is created and serves both the text and the overfull
    /// check.
    /// </summary>
    int m_wasCapacity;

    int m_wasLine;

    char m_wasSmiley;


    /// <summary>
    /// Returns the label and effect to the pool; the null checks cover a game state that was never
    /// captured.
    /// </summary>
    void OnDestroy()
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
                m_gameState.m_instancePool.DestroyInstance(m_type.m_vehicleHud, m_hudObject);
            }

            m_hudObject = null;
            m_hudLabel = null;
            m_hudBackground = null;
        }

        if(m_brokenEffect != null)
        {
            if(m_gameState != null && m_gameState.m_instancePool != null)
            {
                m_gameState.m_instancePool.DestroyInstance(m_type.m_brokenEffect, m_brokenEffect);
            }
            m_brokenEffect = null;
        }
    }

    /// <summary>
    /// Same release as OnDestroy, so a disabled vehicle holds no pooled instances; LateUpdate
    /// creates them again when needed.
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
                m_gameState.m_instancePool.DestroyInstance(m_type.m_vehicleHud, m_hudObject);
            }

            m_hudObject = null;
            m_hudLabel = null;
            m_hudBackground = null;
        }

        if(m_brokenEffect != null)
        {
            if(m_gameState != null && m_gameState.m_instancePool != null)
            {
                m_gameState.m_instancePool.DestroyInstance(m_type.m_brokenEffect, m_brokenEffect);
            }
            m_brokenEffect = null;
        }
    }

    void LateUpdate()
    {
        LineData.Vehicle lineVehicle = (m_vehicleData != null ? m_vehicleData.m_lineVehicle : null);
        DepotData.Vehicle depotVehicle = (lineVehicle != null ? lineVehicle.m_depotVehicle : null);

        // The effect needs a depot vehicle with condition below 1 << 26 that lies within 400 units
        // of the main camera; 160000 is 400 squared.
        if(depotVehicle != null && depotVehicle.m_condition < (1 << 26) && Camera.mainCamera != null && Vector3.SqrMagnitude(transform.position - Camera.mainCamera.transform.position) < 160000.0f)
        {
            if(m_brokenEffect == null && m_vehicleData.m_prefabObject.m_type.m_brokenEffect != null)
            {
                m_type = m_vehicleData.m_prefabObject.m_type;
                m_gameState = m_vehicleData.m_gameState;

                bool create;
                m_brokenEffect = m_gameState.m_instancePool.CreateInstance<EffectObject>(m_type.m_brokenEffect, out create);

                if(create)
                {
                    m_brokenEffect.transform.parent = m_gameState.m_poolVehicleObjects[m_gameState.m_nextVehiclePoolIndex];
                    // Masking with 31 walks the index through the 32 vehicle pool parents, e.g. 31
                    // becomes 0.
                    m_gameState.m_nextVehiclePoolIndex = (m_gameState.m_nextVehiclePoolIndex + 1) & 31;
                }
            }

            if(m_brokenEffect != null)
            {
                m_brokenEffect.transform.localPosition = transform.position;
                // Particle playback speed follows the simulation speed.
                m_brokenEffect.m_particleSystem.playbackSpeed = (float)m_vehicleData.m_gameState.m_simulationSpeed;
            }
        }
        else if(m_brokenEffect != null)
        {
            m_gameState.m_instancePool.DestroyInstance(m_type.m_brokenEffect, m_brokenEffect);

            m_brokenEffect = null;
        }

        // One-time setup after the game starts when the owner is a company: the label shows only
        // if that company has a local player, and clearing m_initVisible stops the check from
        // running again.
        if(depotVehicle != null && depotVehicle.m_initVisible)
        {
            if(depotVehicle.m_depot.m_gameState.m_gameStarted && depotVehicle.m_depot.m_owner is CompanyData)
            {
                depotVehicle.m_hudVisible = ((CompanyData)depotVehicle.m_depot.m_owner).m_localPlayer != null;
                depotVehicle.m_initVisible = false;
            }
        }

        // Without a depot vehicle, or with its label hidden, the label is released and the rest of
        // the frame is skipped.
        if(depotVehicle == null || !depotVehicle.m_hudVisible)
        {
            if(m_hudObject != null)
            {
                m_hudObject.m_gameObject = null;

                if(m_gameState.m_hudOrganizer != null)
                {
                    m_gameState.m_hudOrganizer.Remove(m_hudObject);
                }

                m_gameState.m_instancePool.DestroyInstance(m_type.m_vehicleHud, m_hudObject);

                m_hudObject = null;
                m_hudBackground = null;
                m_hudLabel = null;
            }

            return;
        }

        if(m_hudObject == null)
        {
            m_type = m_vehicleData.m_prefabObject.m_type;
            m_gameState = m_vehicleData.m_gameState;

            bool create;
            m_hudObject = m_gameState.m_instancePool.CreateInstance<HudObject>(m_type.m_vehicleHud, out create);

            if(m_gameState.m_hudOrganizer != null)
            {
                m_gameState.m_hudOrganizer.Add(m_hudObject);
            }

            if(create)
            {
                m_hudObject.transform.parent = m_gameState.m_poolHudObjects[m_gameState.m_nextHudPoolIndex];
                m_gameState.m_nextHudPoolIndex = (m_gameState.m_nextHudPoolIndex + 1) & 15;
            }

            m_hudObject.m_gameObject = gameObject;

            m_hudBackground = m_hudObject.GetComponentInChildren<UISprite>();

            m_hudBackground.color = m_type.m_defaultColor;

            m_hudLabel = m_hudObject.GetComponentInChildren<UILabel>();

            // -1 for the count and the line forces the text to be built on the first frame.
            m_wasPassengerCount = -1;

            m_wasCapacity = m_vehicleData.GetCapacity();

            m_wasSmiley = '\0';

            m_wasLine = -1;

            m_hudObject.m_defaultColor = m_type.m_defaultColor;
            m_hudObject.m_hoverColor = m_type.m_defaultColor + new Color(0.5f, 0.5f, 0.5f, 0.5f);
        }

        Camera camera = Camera.mainCamera;

        if(camera != null)
        {
            Transform transform = base.transform;
            Transform hudTransform = m_hudObject.transform;
            Transform cameraTransform = camera.transform;

            Vector3 position = transform.position;

            float horizontalDistance = Mathf.Max(0.0f, cameraTransform.InverseTransformPoint(position).z);
            float hudScale = horizontalDistance * camera.fov / camera.pixelHeight * 0.019f;

            // The label rides above the model's generated height, plus 12 times the scale.
            position.y += FixedMath.FixedToFloat(m_vehicleData.m_prefabObject.m_generatedInfo.m_height) + hudScale * 12.0f; // small offset for better readability

            hudTransform.localPosition = position;
            hudTransform.localRotation = cameraTransform.localRotation;
            hudTransform.localScale = new Vector3(hudScale, hudScale, hudScale);

            char smiley = '\0';
            int passengerCount = m_vehicleData.m_passengerCount;

            // Color priority is red for condition below 1 << 27, yellow for more passengers than
            // capacity, yellow for condition below 1 << 29, and white otherwise; a vehicle at 1 <<
            // 28 with spare room shows yellow.
            if(depotVehicle != null && depotVehicle.m_condition < (1 << 27))
            {
                m_hudLabel.color = Color.red;
            }
            else if(passengerCount > m_wasCapacity)
            {
                m_hudLabel.color = new Color(1.0f, 0.9f, 0.0f, 1.0f);
            }
            else if(depotVehicle != null && depotVehicle.m_condition < (1 << 29))
            {
                m_hudLabel.color = new Color(1.0f, 0.9f, 0.0f, 1.0f);
            }
            else
            {
                m_hudLabel.color = Color.white;
            }

            if(lineVehicle != null && lineVehicle.m_angryCounter != 0)
            {
                smiley = 'A';
            }
            else if(lineVehicle != null && lineVehicle.m_annoyedCounter != 0)
            {
                smiley = 'O';
            }

            // Line number 0 is shown when there is no line vehicle.
            int lineNumber = 0;

            if(lineVehicle != null)
            {
                lineNumber = lineVehicle.m_line.m_number;
            }

            if(lineNumber != m_wasLine || smiley != m_wasSmiley || passengerCount != m_wasPassengerCount)
            {
                m_wasPassengerCount = passengerCount;
                m_wasSmiley = smiley;
                m_wasLine = lineNumber;

                if(smiley == 'A')
                {
                    m_hudLabel.text = string.Format("[808080]{2}-[-]{0}/{1} [FF0000]A[-]", passengerCount, m_wasCapacity, lineNumber);
                }
                else if(smiley == 'O')
                {
                    m_hudLabel.text = string.Format("[808080]{2}-[-]{0}/{1} [FFFF00]O[-]", passengerCount, m_wasCapacity, lineNumber);
                }
                else
                {
                    m_hudLabel.text = string.Format("[808080]{2}-[-]{0}/{1}", passengerCount, m_wasCapacity, lineNumber);
                }

                // Same sizing as stop labels: text width plus 4, at least 16, a background 1.148
                // times wider, and a screen size of half the collider.
                float width = Mathf.Max(16.0f, m_hudLabel.relativeSize.x * m_hudLabel.transform.localScale.x + 4.0f);

                BoxCollider boxCollider = (BoxCollider)m_hudObject.collider;

                boxCollider.size = new Vector3(width, boxCollider.size.y, boxCollider.size.z);

                m_hudBackground.transform.localScale = new Vector3(width * 1.148f, m_hudBackground.transform.localScale.y, 1.0f);

                m_hudObject.m_screenSize = boxCollider.size * 0.5f;
            }

            // Hovered labels go to depth 0; others sink with distance so nearer ones stay on top,
            // with the text one above its background.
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
