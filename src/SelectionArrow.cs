using System;
using UnityEngine;

/// <summary>
/// Floating arrow above the selected object, plus a marker on the minimap and on the map panel
/// while each is shown.
/// </summary>
public class SelectionArrow : MonoBehaviour
{
	private void Awake()
	{
		if (this.m_gameState == null)
		{
			this.m_gameState = GameObject.FindGameObjectWithTag("GameState").GetComponent<GameState>();
			this.m_mainCamera = GameObject.FindGameObjectWithTag("MainCamera").GetComponent<Camera>();
			this.m_mesh = base.GetComponent<MeshRenderer>();
		}
	}

	/// <summary>
	/// Can be called before Awake has run, so it initialises lookups first.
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
		bool flag = false;
		if (this.m_infoTool != null)
		{
			if (this.m_infoTool.SelectedObject != null)
			{
				object obj = this.m_infoTool.SelectedObject;
				if (obj is CitizenData)
				{
					CitizenData citizenData = (CitizenData)obj;
					CharacterData character = citizenData.m_character;
					VehicleData car = citizenData.m_car;
					BuildingData buildingData = citizenData.m_sourceLocation;
					LineData.Vehicle currentTransport = citizenData.m_currentTransport;
					if (character != null)
					{
						obj = character;
					}
					else if (citizenData.m_status == CitizenData.Status.Driving && car != null)
					{
						obj = car;
					}
					else if (currentTransport != null)
					{
						obj = currentTransport.m_vehicle;
					}
					else if (citizenData.m_status == CitizenData.Status.Idle || citizenData.m_status == CitizenData.Status.Init || citizenData.m_status == CitizenData.Status.InitDriving || citizenData.m_status == CitizenData.Status.InitWalking || citizenData.m_status == CitizenData.Status.InitTransport)
					{
						if (buildingData != null && citizenData.m_transportIndex == 0)
						{
							obj = buildingData;
						}
					}
				}
				else if (obj is DepotData.Vehicle)
				{
					DepotData.Vehicle vehicle = (DepotData.Vehicle)obj;
					LineData.Vehicle lineVehicle = vehicle.m_lineVehicle;
					if (lineVehicle != null)
					{
						obj = lineVehicle.m_vehicle;
					}
					else
					{
						obj = vehicle.m_depot;
					}
				}
				if (obj is ObjectData)
				{
					ObjectData objectData = (ObjectData)obj;
					if (objectData.m_visible)
					{
						flag = true;
						// Arrow sits on top of the bounds rather than at their centre.
						this.m_position = (Vector3)new FixedVector3D(objectData.m_bounds.minX + objectData.m_bounds.maxX >> 1, objectData.m_bounds.maxY, objectData.m_bounds.minZ + objectData.m_bounds.maxZ >> 1);
						if (objectData is StopData)
						{
							// Stops get 5 extra units so the arrow clears them.
							this.m_position.y = this.m_position.y + 5f;
						}
					}
				}
				else if (obj is VehicleData)
				{
					VehicleData vehicleData = (VehicleData)obj;
					this.m_gameState.m_objectManager.NeedUpdate(vehicleData);
					VehicleObject vehicleObject = vehicleData.m_gameObject;
					if (vehicleObject != null)
					{
						flag = true;
						this.m_position = vehicleObject.transform.position + new Vector3(0f, (float)FixedMath.FixedToFloat(vehicleObject.m_generatedInfo.m_height), 0f);
					}
				}
				else if (obj is CharacterData)
				{
					CharacterData characterData = (CharacterData)obj;
					this.m_gameState.m_objectManager.NeedUpdate(characterData);
					CharacterObject characterObject = characterData.m_gameObject;
					if (characterObject != null)
					{
						flag = true;
						this.m_position = characterObject.transform.position + new Vector3(0f, 2f, 0f);
					}
				}
			}
			if (flag)
			{
				this.m_mesh.enabled = true;
			}
			else
			{
				// Nothing visible selected: hide the arrow and drop both map markers.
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
		// Brightness pulses between +0 and +0.5 on all channels, about once a second, using real
		// time so pausing does not freeze it.
		Color c = this.m_color + new Color(1f, 1f, 1f, 1f) * (0.25f + Mathf.Sin(Time.realtimeSinceStartup * 6f) * 0.25f);
		float num = Vector3.Distance(this.m_mainCamera.transform.position, this.m_position);
		// Scale by distance and field of view over screen height keeps the arrow roughly the same
		// on-screen size.
		float num2 = (num * 0.3f + Mathf.Sqrt(num) * 5f) * this.m_mainCamera.fov / (float)this.m_mainCamera.pixelHeight;
		base.transform.localPosition = this.m_position + new Vector3(0f, 1f + num2, 0f);
		base.transform.localScale = new Vector3(num2, num2, num2);
		this.m_mesh.material.color = c;
		// Markers are created lazily when their map opens and destroyed when it closes.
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
			// World position is scaled by map scale/8192, with world z mapped to the map's y.
			Vector3 vector = base.transform.localPosition * (this.m_miniViewport.m_minimapArea.m_scale / 8192f);
			this.m_mapItem1.transform.localPosition = new Vector3(vector.x, vector.z, 0f);
			this.m_mapItem1.color = c;
		}
		if (this.m_mapItem2 != null)
		{
			Vector3 vector2 = base.transform.localPosition * (this.m_miniViewport.m_mapPanel.m_minimapArea.m_scale / 8192f);
			this.m_mapItem2.transform.localPosition = new Vector3(vector2.x, vector2.z, 0f);
			this.m_mapItem2.color = c;
		}
	}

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
