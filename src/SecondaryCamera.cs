/*
 * Drives a second camera that frames whatever the info tool has selected, either trailing a
 * vehicle from behind or slowly orbiting any other target. Around rendering, OnPreCull prepares
 * the billboard, light and LOD managers for this view, OnPreRender swaps in this camera's shadow
 * distance and ambient light, and OnPostRender puts them back, so these callbacks must stay
 * paired. Clicking it moves the main camera controller to the framed point.
 */
using UnityEngine;

[ExecuteInEditMode]
public class SecondaryCamera : MonoBehaviour
{
	private void Awake()
	{
		this.m_camera = base.GetComponent<Camera>();
		this.m_tiltShift = base.GetComponent<TiltShift>();
	}

	private void OnDestroy()
	{
		this.m_lastObject = null;
	}

	private void LateUpdate()
	{
		if (this.m_gameState == null || this.m_infoTool == null)
		{
			return;
		}
		bool trailing = false;
		bool hasTarget = false;
		object selected = this.m_infoTool.SelectedObject;
		float distance = 200f;
		Quaternion rotation = Quaternion.identity;
		if (this.m_infoTool.SelectedObject != null)
		{
			// A citizen is followed through whatever carries it: its character, else its car while
			// driving, else its transit vehicle, else its source building when idle or starting
			// out with transport index 0; otherwise the citizen itself is kept.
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
					// The centre is the midpoint of the fixed-point bounds on each axis (the sum
					// shifted right by one). The distance is three times the larger horizontal
					// extent plus 0.7 times the height, so a 10 by 6 footprint that is 8 high
					// gives 30 + 5.6 = 35.6.
					this.m_centerPos = (Vector3)new FixedVector3D(objectData.m_bounds.minX + objectData.m_bounds.maxX >> 1, objectData.m_bounds.minY + objectData.m_bounds.maxY >> 1, objectData.m_bounds.minZ + objectData.m_bounds.maxZ >> 1);
					distance = FixedMath.FixedToFloat(Mathf.Max((objectData.m_bounds.maxX - objectData.m_bounds.minX), objectData.m_bounds.maxZ - objectData.m_bounds.minZ)) * 3f + FixedMath.FixedToFloat(objectData.m_bounds.maxY - objectData.m_bounds.minY) * 0.7f;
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
					trailing = true;
					this.m_centerPos = vehicleObject.transform.position + new Vector3(0f, FixedMath.FixedToFloat(vehicleObject.m_generatedInfo.m_height >> 1), 0f);
					distance = FixedMath.FixedToFloat(vehicleObject.m_generatedInfo.m_length) * 3f + FixedMath.FixedToFloat(vehicleObject.m_generatedInfo.m_height) * 0.7f;
					rotation = vehicleObject.transform.rotation;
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
					this.m_centerPos = characterObject.transform.position + new Vector3(0f, 1f, 0f);
					distance = 20f;
				}
			}
		}
		// A new selection, including a change to nothing, makes the next trailing frame jump
		// straight to its offset instead of easing from the old one.
		if (selected != this.m_lastObject)
		{
			this.m_resetSmooth = true;
			this.m_lastObject = selected;
		}
		// The orbit angle advances 0.1 radians per second even with no target, so orbiting resumes
		// from a new angle.
		this.m_angle += Time.deltaTime * 0.1f;
		if (hasTarget)
		{
			// Keeps the camera at least 20 units out and within half the far clip plane; without a
			// target the camera keeps its last pose.
			distance = Mathf.Clamp(distance, 20f, this.m_camera.far * 0.5f);
			if (trailing)
			{
				// Point distance units behind the vehicle along its facing.
				Vector3 target = rotation * new Vector3(0f, 0f, -distance);
				if (this.m_resetSmooth)
				{
					this.m_resetSmooth = false;
					this.m_rotationTarget = target;
				}
				else
				{
					// Each frame the offset moves a deltaTime fraction of the remaining gap, about
					// 1.7% at 60 fps, so the camera lags behind turns.
					this.m_rotationTarget = Vector3.Lerp(this.m_rotationTarget, target, Time.deltaTime);
				}
				this.m_camera.transform.position = this.m_centerPos + new Vector3(this.m_rotationTarget.x, distance * 0.2f, this.m_rotationTarget.z);
				this.m_camera.transform.LookAt(this.m_centerPos);
				// Shadow distance is five times the framing distance when trailing and 1.5 times
				// when orbiting; it also feeds the LOD and billboard calls in OnPreCull.
				this.m_newShadowDistance = distance * 5f;
			}
			else
			{
				// Orbits at half the framing distance horizontally and the full distance above the
				// centre, looking down at it.
				this.m_camera.transform.position = this.m_centerPos + new Vector3(Mathf.Sin(this.m_angle) * distance * 0.5f, distance, Mathf.Cos(this.m_angle) * distance * 0.5f);
				this.m_camera.transform.LookAt(this.m_centerPos);
				this.m_newShadowDistance = distance * 1.5f;
			}
			if (this.m_tiltShift != null)
			{
				this.m_tiltShift.focalPoint = distance;
			}
		}
	}

	private void OnEnable()
	{
		this.m_resetSmooth = true;
	}

	private void OnPreCull()
	{
		// The weather is moved to the camera's local position divided by its x scale, and that
		// same point goes to the billboard manager.
		Vector3 weatherPosition = base.transform.localPosition * (1f / base.transform.localScale.x);
		this.m_weather.transform.localPosition = weatherPosition;
		// Reflection is switched off for this camera's render, and its prior state is saved for
		// OnPostRender.
		this.m_wasReflection = this.m_reflection.enabled;
		this.m_reflection.enabled = false;
		if (this.m_gameState != null && this.m_gameState.m_billboardManager != null)
		{
			this.m_gameState.m_billboardManager.PrepareRealInstances(weatherPosition);
		}
		if (this.m_gameState != null && this.m_gameState.m_lightManager != null)
		{
			this.m_gameState.m_lightManager.CheckLights(base.transform.position);
		}
		if (this.m_gameState != null && this.m_gameState.m_lodManager != null)
		{
			this.m_gameState.m_lodManager.CheckLods(base.transform.position, this.m_newShadowDistance);
		}
		if (this.m_gameState != null && this.m_gameState.m_billboardManager != null)
		{
			this.m_gameState.m_billboardManager.PrepareRendering(base.transform, null, (!this.m_weather.m_sunTransform.light.enabled) ? 0f : this.m_weather.m_sunTransform.light.intensity, this.m_newShadowDistance);
		}
	}

	private void OnPreRender()
	{
		// The global shadow distance is saved here and put back in OnPostRender, so the change
		// lasts only for this camera's render.
		this.m_wasShadowDistance = QualitySettings.shadowDistance;
		QualitySettings.shadowDistance = this.m_newShadowDistance;
		Shader.SetGlobalMatrix("_ViewToWorldMatrix", this.m_camera.cameraToWorldMatrix);
		RenderSettings.ambientLight = this.m_weather.GetAmbientColor();
	}

	private void OnPostRender()
	{
		QualitySettings.shadowDistance = this.m_wasShadowDistance;
		// Shadow distance and reflection return to their saved values, while ambient light is set
		// to a fixed 0.25 grey.
		RenderSettings.ambientLight = new Color(0.25f, 0.25f, 0.25f, 1f);
		this.m_reflection.enabled = this.m_wasReflection;
	}

	private void OnMouseClick()
	{
		CameraController cameraController = GameObject.FindGameObjectWithTag("MainCamera").GetComponent<CameraController>();
		cameraController.position = this.m_centerPos;
	}

	public GameState m_gameState;

	public InfoTool m_infoTool;

	public Weather m_weather;

	public PlanarReflection m_reflection;

	private Camera m_camera;

	private TiltShift m_tiltShift;

	private bool m_wasReflection;

	private float m_angle;

	private Vector3 m_rotationTarget;

	private bool m_resetSmooth;

	private object m_lastObject;

	private Vector3 m_centerPos;

	private float m_wasShadowDistance = 100f;

	private float m_newShadowDistance = 100f;
}
