/*
 * Places a pulsing arrow above the info tool's selection and mirrors it as a marker on the minimap
 * and, when open, on the map panel. LateUpdate resolves the selection, positions and scales the
 * arrow, then creates, moves or destroys the two markers according to whether their panels are
 * active. With no info tool assigned, the arrow shows at the public m_position as set by other
 * code.
 */
using System;
using UnityEngine;

public class SelectionArrow : MonoBehaviour
{
	private void Awake()
	{
		// The lookups run only while the game state is unset, so Refresh can call this repeatedly
		// without repeating them.
		if (this.m_gameState == null)
		{
			this.m_gameState = GameObject.FindGameObjectWithTag("GameState").GetComponent<GameState>();
			this.m_mainCamera = GameObject.FindGameObjectWithTag("MainCamera").GetComponent<Camera>();
			this.m_mesh = base.GetComponent<MeshRenderer>();
		}
	}

	/// <summary>
	/// Runs setup and one placement immediately, rather than waiting for the next LateUpdate.
	/// </summary>
	public void Refresh()
	{
		this.Awake();
		this.LateUpdate();
	}

	private void LateUpdate()
	{
		if (this.m_gameState == null)
		{
			return;
		}
		bool hasTarget = false;
		if (this.m_infoTool != null)
		{
			if (this.m_infoTool.SelectedObject != null)
			{
				object selected = this.m_infoTool.SelectedObject;
				if (selected is CitizenData)
				{
					CitizenData citizenData = (CitizenData)selected;
					CharacterData character = citizenData.m_character;
					VehicleData car = citizenData.m_car;
					BuildingData buildingData = citizenData.m_sourceLocation;
					LineData.Vehicle currentTransport = citizenData.m_currentTransport;
					if (character != null)
					{
						selected = character;
					}
					else if (citizenData.m_status == CitizenData.Status.Driving && car != null)
					{
						selected = car;
					}
					else if (currentTransport != null)
					{
						selected = currentTransport.m_vehicle;
					}
					else if (citizenData.m_status == CitizenData.Status.Idle || citizenData.m_status == CitizenData.Status.Init || citizenData.m_status == CitizenData.Status.InitDriving || citizenData.m_status == CitizenData.Status.InitWalking || citizenData.m_status == CitizenData.Status.InitTransport)
					{
						if (buildingData != null && citizenData.m_transportIndex == 0)
						{
							selected = buildingData;
						}
					}
				}
				else if (selected is DepotData.Vehicle)
				{
					DepotData.Vehicle vehicle = (DepotData.Vehicle)selected;
					LineData.Vehicle lineVehicle = vehicle.m_lineVehicle;
					if (lineVehicle != null)
					{
						selected = lineVehicle.m_vehicle;
					}
					else
					{
						selected = vehicle.m_depot;
					}
				}
				if (selected is ObjectData)
				{
					ObjectData objectData = (ObjectData)selected;
					if (objectData.m_visible)
					{
						hasTarget = true;
						// The arrow sits on top of the bounds at the horizontal midpoint; stops
						// are raised a further 5 units.
						this.m_position = (Vector3)new FixedVector3D(objectData.m_bounds.minX + objectData.m_bounds.maxX >> 1, objectData.m_bounds.maxY, objectData.m_bounds.minZ + objectData.m_bounds.maxZ >> 1);
						if (objectData is StopData)
						{
							this.m_position.y = this.m_position.y + 5f;
						}
					}
				}
				else if (selected is VehicleData)
				{
					VehicleData vehicleData = (VehicleData)selected;
					this.m_gameState.m_objectManager.NeedUpdate(vehicleData);
					VehicleObject vehicleObject = vehicleData.m_gameObject;
					if (vehicleObject != null)
					{
						hasTarget = true;
						// Vehicles put the arrow at their full generated height; characters use a
						// fixed 2 units above their position.
						this.m_position = vehicleObject.transform.position + new Vector3(0f, FixedMath.FixedToFloat(vehicleObject.m_generatedInfo.m_height), 0f);
					}
				}
				else if (selected is CharacterData)
				{
					CharacterData characterData = (CharacterData)selected;
					this.m_gameState.m_objectManager.NeedUpdate(characterData);
					CharacterObject characterObject = characterData.m_gameObject;
					if (characterObject != null)
					{
						hasTarget = true;
						this.m_position = characterObject.transform.position + new Vector3(0f, 2f, 0f);
					}
				}
			}
			if (hasTarget)
			{
				this.m_mesh.enabled = true;
			}
			else
			{
				// Losing the target hides the arrow and destroys both markers, so they are
				// recreated when a new target appears.
				this.m_mesh.enabled = false;
				if (this.m_mapItem1 != null)
				{
					UnityEngine.Object.Destroy(this.m_mapItem1.gameObject);
					this.m_mapItem1 = null;
				}
				if (this.m_mapItem2 != null)
				{
					UnityEngine.Object.Destroy(this.m_mapItem2.gameObject);
					this.m_mapItem2 = null;
				}
				return;
			}
		}
		// Adds white between 0 and 0.5 to the base colour, pulsing at 6 radians per second; the
		// arrow and both markers share this colour.
		Color pulseColor = this.m_color + new Color(1f, 1f, 1f, 1f) * (0.25f + Mathf.Sin(Time.realtimeSinceStartup * 6f) * 0.25f);
		float distance = Vector3.Distance(this.m_mainCamera.transform.position, this.m_position);
		// The scale grows with distance and shrinks with pixel height, so the arrow keeps a
		// similar on-screen size. At 100 units, fov 60 and 600 pixels high, (30 + 50) * 60 / 600 =
		// 8, and the arrow is lifted 1 + 8 units above its point.
		float scale = (distance * 0.3f + Mathf.Sqrt(distance) * 5f) * this.m_mainCamera.fov / (float)this.m_mainCamera.pixelHeight;
		base.transform.localPosition = this.m_position + new Vector3(0f, 1f + scale, 0f);
		base.transform.localScale = new Vector3(scale, scale, scale);
		this.m_mesh.material.color = pulseColor;
		// A marker exists only while its panel is active: it is instantiated under the panel's
		// overlay when the panel turns on and destroyed when the panel turns off.
		if (this.m_mapItem1 == null)
		{
			if (this.m_miniViewport.m_minimapArea.gameObject.active)
			{
				this.m_mapItem1 = ((GameObject)UnityEngine.Object.Instantiate(this.m_mapItemPrefab.gameObject)).GetComponent<UISprite>();
				this.m_mapItem1.transform.parent = this.m_miniViewport.m_minimapArea.m_overlay.transform;
				this.m_mapItem1.transform.localScale = this.m_mapItemPrefab.transform.localScale;
			}
		}
		else if (!this.m_miniViewport.m_minimapArea.gameObject.active)
		{
			UnityEngine.Object.Destroy(this.m_mapItem1.gameObject);
			this.m_mapItem1 = null;
		}
		if (this.m_mapItem2 == null)
		{
			// The map panel is optional, so its marker is also removed when the panel reference is
			// null.
			if (this.m_miniViewport.m_mapPanel != null && this.m_miniViewport.m_mapPanel.gameObject.active)
			{
				this.m_mapItem2 = ((GameObject)UnityEngine.Object.Instantiate(this.m_mapItemPrefab.gameObject)).GetComponent<UISprite>();
				this.m_mapItem2.transform.parent = this.m_miniViewport.m_mapPanel.m_minimapArea.m_overlay.transform;
				this.m_mapItem2.transform.localScale = this.m_mapItemPrefab.transform.localScale;
			}
		}
		else if (this.m_miniViewport.m_mapPanel == null || !this.m_miniViewport.m_mapPanel.gameObject.active)
		{
			UnityEngine.Object.Destroy(this.m_mapItem2.gameObject);
			this.m_mapItem2 = null;
		}
		if (this.m_mapItem1 != null)
		{
			// World x and z, scaled by the panel's m_scale over 8192, become the marker's x and y
			// on the flat overlay.
			Vector3 mapPosition = base.transform.localPosition * (this.m_miniViewport.m_minimapArea.m_scale / 8192f);
			this.m_mapItem1.transform.localPosition = new Vector3(mapPosition.x, mapPosition.z, 0f);
			this.m_mapItem1.color = pulseColor;
		}
		if (this.m_mapItem2 != null)
		{
			Vector3 mapPosition = base.transform.localPosition * (this.m_miniViewport.m_mapPanel.m_minimapArea.m_scale / 8192f);
			this.m_mapItem2.transform.localPosition = new Vector3(mapPosition.x, mapPosition.z, 0f);
			this.m_mapItem2.color = pulseColor;
		}
	}

	/// <summary>
	/// The markers live under other panels rather than under this object, so they must be destroyed
	/// explicitly.
	/// </summary>
	private void OnDestroy()
	{
		if (this.m_mapItem1 != null)
		{
			UnityEngine.Object.Destroy(this.m_mapItem1.gameObject);
			this.m_mapItem1 = null;
		}
		if (this.m_mapItem2 != null)
		{
			UnityEngine.Object.Destroy(this.m_mapItem2.gameObject);
			this.m_mapItem2 = null;
		}
	}

	public MiniViewport m_miniViewport;

	public UISprite m_mapItemPrefab;

	public Color m_color = Color.red;

	public Vector3 m_position;

	public InfoTool m_infoTool;

	[NonSerialized]
	private GameState m_gameState;

	[NonSerialized]
	private Camera m_mainCamera;

	[NonSerialized]
	private UISprite m_mapItem1;

	[NonSerialized]
	private UISprite m_mapItem2;

	[NonSerialized]
	private MeshRenderer m_mesh;
}
