/*
 * One grid cell of the vehicle shop. It shows a vehicle's rendered icon, name, selection checkbox
 * and a colored stats text. Refresh reads the stat ranges gathered by
 * VehicleShopDialog.RefreshVehicles, and Colorize turns each value's place in its range into one
 * of five color tags. The icon is rendered once per VehicleObject by GenerateMaterial and cached
 * on the vehicle, so later items showing the same vehicle reuse it. Checking the box calls back
 * into the dialog through SelectVehicle.
 */
using System;
using UnityEngine;

public class VehicleShopItem : MonoBehaviour
{
	[NonSerialized]
	private PlayerBase m_player;

	[NonSerialized]
	public VehicleShopDialog m_dialog;

	[NonSerialized]
	public VehicleObject m_vehicle;

	public UILabel m_titleLabel;

	public Checkbox m_checkBox;

	public UITexture m_texture;

	public UILabel m_infoLabel;

	private void Awake()
	{
		m_player = GameObject.FindGameObjectWithTag("Player").GetComponent<PlayerBase>();
	}

	public void Refresh()
	{
		if (m_vehicle.m_iconMaterial == null)
		{
			// Only the first item to show a vehicle renders its icon. After that, m_iconMaterial
			// is shared.
			GenerateMaterial();
		}
		m_texture.material = m_vehicle.m_iconMaterial;
		m_titleLabel.text = Locale.Get("OBJECT_NAME_" + m_vehicle.m_id);
		m_checkBox.ForceChecked(m_dialog.m_selectedVehicle == m_vehicle);
		int capacity = m_vehicle.GetCapacity();
		long price = m_vehicle.GetPrice();
		int quality = m_vehicle.GetQuality();
		int acceleration = m_vehicle.m_acceleration;
		int fuelConsumption = m_vehicle.GetFuelConsumption();
		int electricityConsumption = m_vehicle.GetElectricityConsumption();
		int maintenanceRequirement = m_vehicle.GetMaintenanceRequirement();
		string text = Locale.Get("GUI_HINT_PRICE_PATTERN");
		text = text + "\n" + Locale.Get("GUI_HINT_MAINTENANCE2_PATTERN");
		// Vehicles with zero fuel consumption get the electricity line and all others the fuel
		// line. Size classes from 4 up get the class line instead of the size line.
		text = ((fuelConsumption == 0) ? (text + "\n" + Locale.Get("GUI_HINT_ELECTRICITY2_PATTERN")) : (text + "\n" + Locale.Get("GUI_HINT_FUEL2_PATTERN")));
		if ((int)m_vehicle.m_sizeClass >= 4)
		{
			text = text + "\n" + Locale.Get("GUI_HINT_VEHICLECLASS_PATTERN");
		}
		else
		{
			text = text + "\n" + Locale.Get("GUI_HINT_VEHICLESIZE_PATTERN");
		}
		// The quality pattern's {4} is rewritten to {7}, since argument 4 here is the size class
		// label and argument 7 is quality.
		text = text + "\n" + Locale.Get("GUI_HINT_SERVICEQUALITY_PATTERN").Replace("{4}", "{7}");
		// The speed line is added only for size classes below 4 and for Power.
		if ((int)m_vehicle.m_sizeClass < 4 || m_vehicle.m_sizeClass == VehicleObject.SizeClass.Power)
		{
			text = text + "\n" + Locale.Get("GUI_HINT_VEHICLESPEED_PATTERN");
		}
		// Format arguments by index: 0 name, 1 price, 2 maintenance, 3 consumption, 4 size class,
		// 5 capacity, 6 acceleration, 7 quality. Acceleration is banded as (a - 300) / 100 clamped
		// to 0–3, for example 550 gives 2. Its color uses the unclamped band over -1 to 3.
		m_infoLabel.text = string.Format(text, Locale.Get("OBJECT_NAME_" + m_vehicle.m_id), Colorize(Locale.FormatMoneyShort(price), price, m_dialog.m_minPrice, m_dialog.m_maxPrice), Colorize(Locale.FormatTimeHourMin(maintenanceRequirement), maintenanceRequirement, m_dialog.m_minMaintenance, m_dialog.m_maxMaintenance), Colorize((fuelConsumption != 0) ? fuelConsumption.ToString() : electricityConsumption.ToString(), fuelConsumption + electricityConsumption, m_dialog.m_minConsumption, m_dialog.m_maxConsumption), Locale.Get("GUI_ITEM_" + m_vehicle.m_sizeClass), Colorize(capacity.ToString(), capacity, m_dialog.m_minCapacity, m_dialog.m_maxCapacity, true), Colorize(Locale.Get("GUI_HINT_ACCELERATION_" + Mathf.Clamp((acceleration - 300) / 100, 0, 3)), (acceleration - 300) / 100, -1L, 3L, true), Colorize(Locale.FormatPercentage(quality), quality, 40L, 100L, true));
	}

	private string Colorize(string s, long value, long min, long max, bool biggerIsBetter = false)
	{
		// Maps value onto bands 0–4 by integer division. Example: price 7000 in 5000–9000 gives
		// 10001 / 4001 = 2, and since lower price is better, 4 - 2 = 2. Quality 100 in 40–100
		// gives 301 / 61 = 4, the top band.
		value = ((value - min) * 5 + 1) / (max - min + 1);
		if (!biggerIsBetter)
		{
			value = 4 - value;
		}
		if (value <= 0)
		{
			return "[FF4040]" + s + "[-]";
		}
		if (value == 1)
		{
			return "[FFA040]" + s + "[-]";
		}
		if (value == 2)
		{
			return "[FFFF40]" + s + "[-]";
		}
		if (value == 3)
		{
			return "[A0FF40]" + s + "[-]";
		}
		if (value >= 4)
		{
			return "[40FF40]" + s + "[-]";
		}
		return s;
	}

	private void OnSelectVehicle(bool select)
	{
		if (select)
		{
			m_dialog.SelectVehicle(m_vehicle);
		}
	}

	private void GenerateMaterial()
	{
		GameObject gameObject = null;
		Vector3 vector = new Vector3(0.8f, 2f, -2f);
		int num = m_vehicle.m_generatedInfo.m_pivot;
		// Builds a temporary vehicle painted in the company colors. Its trailers are parented to
		// the lead vehicle, so destroying the lead removes the whole set.
		VehicleData vehicleData = new VehicleData();
		vehicleData.m_prefabObject = m_vehicle;
		vehicleData.m_tempNearCamera = true;
		vehicleData.m_forceUpdate = true;
		vehicleData.m_visibility = 1f;
		vehicleData.m_errorState = VehicleData.ErrorState.NoError;
		vehicleData.m_color1 = m_player.m_playerData.m_companyData.m_color1;
		vehicleData.m_color2 = m_player.m_playerData.m_companyData.m_color2;
		vehicleData.UpdateGameObject(0u);
		vehicleData.m_gameObject.transform.localPosition = new Vector3(0f, 0f, 0f - FixedMath.FixedToFloat(num));
		// num holds the running fixed-point distance along -z. Each trailer adds its pivot before
		// it is placed and the rest of its length minus overlap after.
		num = m_vehicle.m_generatedInfo.m_length - m_vehicle.m_generatedInfo.m_pivot - m_vehicle.m_trailerOverlap;
		VehicleObject[] trailers = m_vehicle.m_trailers;
		foreach (VehicleObject vehicleObject in trailers)
		{
			num += vehicleObject.m_generatedInfo.m_pivot;
			VehicleData vehicleData2 = new VehicleData();
			vehicleData2.m_prefabObject = vehicleObject;
			vehicleData2.m_tempNearCamera = true;
			vehicleData2.m_forceUpdate = true;
			vehicleData2.m_visibility = 1f;
			vehicleData2.m_errorState = VehicleData.ErrorState.NoError;
			vehicleData2.m_color1 = m_player.m_playerData.m_companyData.m_color1;
			vehicleData2.m_color2 = m_player.m_playerData.m_companyData.m_color2;
			vehicleData2.UpdateGameObject(0u);
			vehicleData2.m_gameObject.transform.parent = vehicleData.m_gameObject.transform;
			vehicleData2.m_gameObject.transform.localPosition = new Vector3(0f, 0f, 0f - FixedMath.FixedToFloat(num));
			num += vehicleObject.m_generatedInfo.m_length - vehicleObject.m_generatedInfo.m_pivot - vehicleObject.m_trailerOverlap;
		}
		gameObject = vehicleData.m_gameObject.gameObject;
		vector = new Vector3(-1.5f, 0.7f, 2.5f);
		RenderTexture renderTexture = new RenderTexture(256, 128, 24, RenderTextureFormat.ARGB32);
		GameObject gameObject2 = new GameObject("PreviewCamera", typeof(Camera));
		GameObject gameObject3 = new GameObject("PreviewLight", typeof(Light));
		Light light = gameObject3.light;
		light.intensity = 0.5f;
		light.type = LightType.Directional;
		light.shadows = LightShadows.Soft;
		Camera camera = gameObject2.camera;
		camera.enabled = false;
		camera.targetTexture = renderTexture;
		camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
		camera.clearFlags = CameraClearFlags.Color;
		camera.fov = 30f;
		camera.ResetAspect();
		// The camera stays disabled and sees only the Preview layer, so it draws the vehicle only
		// through the single Render call. The vehicle's own lights get that layer added to their
		// culling mask so they still light it.
		camera.cullingMask = 1 << LayerMask.NameToLayer("Preview");
		if (gameObject != null)
		{
			Utilities.SetLayerRecursively(gameObject.transform, LayerMask.NameToLayer("Preview"));
			Light[] componentsInChildren = gameObject.GetComponentsInChildren<Light>();
			foreach (Light light2 in componentsInChildren)
			{
				light2.cullingMask |= 1 << (LayerMask.NameToLayer("Preview") & 0x1F);
			}
			Renderer componentInChildren = gameObject.GetComponentInChildren<Renderer>();
			if (componentInChildren != null)
			{
				AllaNia.DrawBounds(componentInChildren.bounds, Color.red);
				// Camera distance scales with the model's half-width, at least 3 units, and the
				// light copies the camera's pose.
				float num2 = Mathf.Max(componentInChildren.bounds.extents.x, 3f);
				camera.transform.position = vector * num2;
				camera.transform.LookAt(new Vector3(0f, num2 * 0.6f, -2.5f));
				light.transform.position = camera.transform.position;
				light.transform.rotation = camera.transform.rotation;
				camera.Render();
			}
			UnityEngine.Object.DestroyImmediate(gameObject);
		}
		UnityEngine.Object.DestroyImmediate(gameObject3);
		UnityEngine.Object.DestroyImmediate(gameObject2);
		// The render texture is made active so ReadPixels copies its pixels into a readable
		// Texture2D before the render texture is destroyed.
		RenderTexture.active = renderTexture;
		Texture2D texture2D = new Texture2D(renderTexture.width, renderTexture.height, TextureFormat.ARGB32, false, false);
		texture2D.ReadPixels(new Rect(0f, 0f, renderTexture.width, renderTexture.height), 0, 0);
		texture2D.Apply();
		RenderTexture.active = null;
		UnityEngine.Object.DestroyImmediate(renderTexture);
		// The icon material clones the item's current material with the captured texture, and the
		// clone is kept on the vehicle.
		Material material = (Material)UnityEngine.Object.Instantiate(m_texture.material);
		material.mainTexture = texture2D;
		m_vehicle.m_iconMaterial = material;
	}
}
