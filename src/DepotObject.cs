/*
 * Specializes a building for vehicle depots. Capacity, maintenance and electricity are scaled by
 * percentage rules from the vehicle type, and the price by a cost rule. Each frame, LateUpdate
 * keeps a pooled HUD marker above the placed depot that shows free vehicles and total over
 * capacity, sized by camera distance and colored by depot status. OnDisable and OnDestroy return
 * the marker to the pool, and OnEnable rebuilds it at once.
 */
using System;
using UnityEngine;

public class DepotObject : BuildingObject
{
	public VehicleTypeObject m_type;
	public int m_capacity;
	[System.NonSerialized]
	public HudObject m_hudObject;
	UISprite m_hudBackground;
	UILabel m_hudLabel;
	[System.NonSerialized]
	public bool m_hudVisible;
	[System.NonSerialized]
	GameState m_gameState;

	/// <summary>
	/// Last shown counts; the label is rebuilt only when one of them changes.
	/// </summary>
	int m_wasFreeCount, m_wasTotalCount, m_wasCapacity;

	////////////////////////////////////////////////////////////////////////////
	// create PlacementData
	////////////////////////////////////////////////////////////////////////////
	public override PlacementData CreatePlacementData()
	{
		return new DepotData { m_prefabObject = this, m_capacity = GetCapacity() };
	}

	public int GetCapacity()
	{
		if(m_type != null && m_capacity != 0)
		{
			// Computes capacity × rule / 100 rounded to nearest, with at least 1: capacity 12 and
			// rule 150 give (1800 + 50) / 100 = 18, while capacity 1 and rule 33 give 0, which is
			// raised to 1. A capacity of zero stays 0.
			return Mathf.Max((m_capacity * (int)m_type.m_depotCapacityRule + 50) / 100, 1);
		}
		return m_capacity;
	}

	public override long GetPrice()
	{
		if(m_type != null)
		{
			return m_price * (long)m_type.m_depotCostRule;
		}
		// Without a type the price is multiplied by 100, as if the rule were 100.
		return m_price * 100L;
	}

	public override int GetMaintenanceRequirement()
	{
		if(m_type != null && m_maintenanceRequirement != 0)
		{
			// Same rounding and minimum of 1 as GetCapacity.
			return Mathf.Max((m_maintenanceRequirement * (int)m_type.m_depotMaintenanceRule + 50) / 100, 1);
		}
		return m_maintenanceRequirement;
	}

	public override int GetElectricityConsumption()
	{
		if(m_type != null && m_electricityConsumption != 0)
		{
			return Mathf.Max((m_electricityConsumption * (int)m_type.m_depotEnergyRule + 50) / 100, 1);
		}
		return m_electricityConsumption;
	}

	void OnDestroy()
	{
		if(m_hudObject != null)
		{
			// Unlinks the marker from this building before removing it from the organizer and
			// returning it to the pool; m_gameState is set only when a marker is created, hence
			// the null checks.
			m_hudObject.m_gameObject = null;
			if(m_gameState != null && m_gameState.m_hudOrganizer != null)
			{
				m_gameState.m_hudOrganizer.Remove(m_hudObject);
			}
			if(m_gameState != null && m_gameState.m_instancePool != null)
			{
				m_gameState.m_instancePool.DestroyInstance(m_type.m_depotHud, m_hudObject);
			}
			m_hudObject = null;
			m_hudBackground = null;
			m_hudLabel = null;
		}
	}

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
				m_gameState.m_instancePool.DestroyInstance(m_type.m_depotHud, m_hudObject);
			}
			m_hudObject = null;
			m_hudBackground = null;
			m_hudLabel = null;
		}
	}

	void OnEnable()
	{
		LateUpdate();
	}

	public void LateUpdate()
	{
		// Without placement data, or while hidden, any existing marker is released and nothing
		// more happens.
		if(m_objectData == null || !m_hudVisible)
		{
			if(m_hudObject != null)
			{
				m_hudObject.m_gameObject = null;
				if(m_gameState.m_hudOrganizer != null)
				{
					m_gameState.m_hudOrganizer.Remove(m_hudObject);
				}
				m_gameState.m_instancePool.DestroyInstance(m_type.m_depotHud, m_hudObject);
				m_hudObject = null;
				m_hudBackground = null;
				m_hudLabel = null;
			}
			return;
		}

		DepotData myDepotData = (DepotData)m_objectData;

		// A marker is created only once the placed depot has a non-zero object ID.
		if(myDepotData.m_objectID == 0)
		{
			return;
		}

		// create a hud for it
		if(m_hudObject == null)
		{
			m_gameState = myDepotData.m_gameState;
			bool isNew;

			m_hudObject = m_gameState.m_instancePool.CreateInstance<HudObject>(m_type.m_depotHud, out isNew);
			if(m_gameState.m_hudOrganizer != null)
			{
				m_gameState.m_hudOrganizer.Add(m_hudObject);
			}
			if(isNew)
			{
				// Newly pooled markers are spread over 16 parent transforms in turn; & 0xf wraps
				// index 15 back to 0.
				m_hudObject.transform.parent = m_gameState.m_poolHudObjects[m_gameState.m_nextHudPoolIndex];
				m_gameState.m_nextHudPoolIndex = (m_gameState.m_nextHudPoolIndex + 1) & 0xf;
			}
			m_hudObject.m_gameObject = gameObject;
			m_hudBackground = m_hudObject.GetComponentInChildren<UISprite>();
			m_hudBackground.color = m_type.m_defaultColor;
			m_hudLabel = m_hudObject.GetComponentInChildren<UILabel>();
			// Setting these to −1 makes the label text and size get built on the first update.
			m_wasFreeCount = -1;
			m_wasTotalCount = -1;
			m_wasCapacity = -1;
			m_hudObject.m_defaultColor = m_type.m_defaultColor;
			// The hover color lightens each channel, alpha included, by 0.5.
			m_hudObject.m_hoverColor = m_type.m_defaultColor + new Color(0.5f, 0.5f, 0.5f, 0.5f);
		}

		Camera mainCamera = Camera.mainCamera;

		if(mainCamera != null)
		{
			Transform ourTransform = m_hudObject.transform;
			Transform theirTransform = mainCamera.transform;

			Vector3 position = (Vector3)myDepotData.m_position;

			// Scale grows with depth in front of the camera times field of view over pixel height,
			// keeping the marker at about the same screen size; points behind the camera clamp to
			// 0.
			float cameraDistance = Mathf.Max(0.0f, theirTransform.InverseTransformPoint(position).z);
			float size = cameraDistance * mainCamera.fov / mainCamera.pixelHeight * 0.019f;

			// The marker sits at the building's height plus 18 × its own scale, and it copies the
			// camera rotation so it faces the viewer.
			position.y += FixedMath.FixedToFloat(m_generatedInfo.m_height) + size * 18;
			ourTransform.localPosition = position;
			ourTransform.localRotation = theirTransform.localRotation;
			ourTransform.localScale = new Vector3(size, size, size);

			// Red when m_outOfVehicles is 1; yellow for any other non-zero value, too many
			// vehicles or no lines; white otherwise.
			if(myDepotData.m_outOfVehicles == 1)
			{
				m_hudLabel.color = Color.red;
			}
			else if(myDepotData.m_tooManyVehicles || myDepotData.m_lineCount == 0 || myDepotData.m_outOfVehicles != 0)
			{
				m_hudLabel.color = new Color(1.0f, 0.9f, 0.0f, 1.0f);
			}
			else
			{
				m_hudLabel.color = Color.white;
			}

			int freeVehicles = myDepotData.m_freeVehicles;
			int vehicles = myDepotData.m_totalVehicles;
			int capacity = myDepotData.m_capacity;
			if(freeVehicles != m_wasFreeCount || vehicles != m_wasTotalCount || capacity != m_wasCapacity)
			{
				m_wasFreeCount = freeVehicles;
				m_wasTotalCount = vehicles;
				m_wasCapacity = capacity;
				m_hudLabel.text = string.Format("{0}\n{1}/{2}", freeVehicles, vehicles, capacity);

				// Width follows the label's rendered width plus 4, with a minimum of 16; the
				// background is drawn 1.25 times wider, and half the collider size is recorded as
				// the marker's screen size.
				float newWidth = Mathf.Max(16.0f, (m_hudLabel.relativeSize.x * m_hudLabel.transform.localScale.x) + 4.0f);

				BoxCollider collider = (BoxCollider)m_hudObject.collider;

				collider.size = new Vector3(newWidth, collider.size.y, collider.size.z);
				m_hudBackground.transform.localScale = new Vector3(newWidth * 1.25f, m_hudBackground.transform.localScale.y, 1.0f);
				m_hudObject.m_screenSize = collider.size * 0.5f;
			}

			// A hovered marker is lifted to depths 0 and 1. Otherwise depth falls with distance so
			// nearer markers draw over farther ones: 10 units gives −10240 for the background and
			// −10239 for the label.
			if(m_hudObject.m_isMouseOver)
			{
				m_hudBackground.depth = 0;
				m_hudLabel.depth = 1;
			}
			else
			{
				m_hudBackground.depth = -(int)(cameraDistance * 1024.0f);
				m_hudLabel.depth = 1 - (int)(cameraDistance * 1024.0f);
			}
		}
	}
}
