/*
 * Holds vehicle prefab data and the values derived from it. Most Get methods scale a base stat by
 * a percentage rule on the VehicleTypeObject, rounding to nearest, and return the raw value when
 * no type is set; GetPrice multiplies by its rule without dividing, and GetAcceleration falls back
 * to a game-wide rate. CalculateCollisionArea scans child mesh vertices to fill m_generatedInfo
 * with fixed-point size, pivot and two ground anchors. OnDrawGizmosSelected draws those values
 * back, together with doors, trailer overlap, wire offset and an error-state sphere.
 */
using System;
using UnityEngine;

public class VehicleObject : InstantiatedObject
{
	public enum SizeClass
	{
		None,
		Small,
		Medium,
		Large,
		Control,
		Power,
		Trailer
	}

	public string m_id;

	public string m_storeItem;

	public int m_dlcApp;

	public VehicleTypeObject m_type;

	public GeneratedVehicleInfo m_generatedInfo;

	public int m_maxSpeed = 4096;

	public int m_acceleration = 512;

	public int m_braking = 512;

	public int m_turning = 32768;

	public int m_nodding = 512;

	public int m_socialClasses;

	public int m_areaTypes;

	public int m_quality = 50;

	public ColorPalette m_colorPalette1;

	public ColorPalette m_colorPalette2;

	/// <summary>
	/// Fixed-point positions measured from the front, as the anchors are. The gizmo draws each one
	/// at pivot minus the value.
	/// </summary>
	public int[] m_enterDoors;

	public int[] m_exitDoors;

	public int m_capacity;

	/// <summary>
	/// The gizmo places the overlap plane at this distance forward of the rear end, that is, at
	/// length minus this value.
	/// </summary>
	public int m_trailerOverlap;

	public int m_wireOffset;

	/// <summary>
	/// GetCapacity adds each trailer's raw m_capacity, not its scaled capacity, so every entry must
	/// be non-null.
	/// </summary>
	public VehicleObject[] m_trailers;

	public int m_price;

	public int m_maintenanceRequirement;

	public int m_fuelConsumption;

	public int m_electricityConsumption;

	public bool m_emergencyVehicle;

	public float m_lodBias = 1f;

	public SizeClass m_sizeClass = SizeClass.Medium;

	public AudioSource m_engineSound;

	public AudioSource m_movementSound;

	public ParticleSystem m_movementEffect;

	[NonSerialized]
	public Light m_light;

	[NonSerialized]
	public bool m_parked;

	[NonSerialized]
	public int m_colorsOn;

	[NonSerialized]
	public VehicleData m_vehicleData;

	[NonSerialized]
	public Material m_mainMaterial;

	[NonSerialized]
	public Material m_iconMaterial;

	[NonSerialized]
	public Transform m_wireBone;

	private void OnDestroy()
	{
		// Whatever is assigned to these two fields is destroyed along with this object, so they
		// should not hold materials used elsewhere.
		if (m_mainMaterial != null)
		{
			UnityEngine.Object.Destroy(m_mainMaterial);
			m_mainMaterial = null;
		}
		if (m_iconMaterial != null)
		{
			UnityEngine.Object.Destroy(m_iconMaterial);
			m_iconMaterial = null;
		}
	}

	public int GetCapacity()
	{
		// The vehicle's own capacity plus all trailer capacities, scaled once as a total.
		int totalCapacity = m_capacity;
		if (m_trailers != null)
		{
			for (int i = 0; i < m_trailers.Length; i++)
			{
				totalCapacity += m_trailers[i].m_capacity;
			}
		}
		if (m_type != null && totalCapacity != 0)
		{
			// Adding 50 before the integer division rounds to the nearest value. For example, 40
			// seats at rule 75 gives (3000+50)/100 = 30. Max(1) keeps a nonzero capacity at least
			// 1, even at rule 0.
			return Mathf.Max(1, (totalCapacity * m_type.m_vehicleCapacityRule + 50) / 100);
		}
		return totalCapacity;
	}

	public long GetPrice()
	{
		if (m_type != null)
		{
			// This is price times the cost rule, with no division by 100. A type left at the
			// default rule of 100 gives the same result as the no-type path below.
			return (long)m_price * (long)m_type.m_vehicleCostRule;
		}
		return (long)m_price * 100L;
	}

	public int GetQuality()
	{
		if (m_type != null && m_quality != 0)
		{
			// Clamped to 1–100. For example, quality 50 at rule 150 gives (7500+50)/100 = 75. A
			// base of 0 stays 0.
			return Mathf.Clamp((m_quality * m_type.m_vehicleQualityRule + 50) / 100, 1, 100);
		}
		return m_quality;
	}

	public int GetMaintenanceRequirement()
	{
		if (m_type != null && m_maintenanceRequirement != 0)
		{
			return Mathf.Max(1, (m_maintenanceRequirement * m_type.m_vehicleMaintenanceRule + 50) / 100);
		}
		return m_maintenanceRequirement;
	}

	public int GetFuelConsumption()
	{
		if (m_type != null && m_fuelConsumption != 0)
		{
			// Fuel and electricity both scale by the type's single energy rule.
			return Mathf.Max(1, (m_fuelConsumption * m_type.m_vehicleEnergyRule + 50) / 100);
		}
		return m_fuelConsumption;
	}

	public int GetElectricityConsumption()
	{
		if (m_type != null && m_electricityConsumption != 0)
		{
			return Mathf.Max(1, (m_electricityConsumption * m_type.m_vehicleEnergyRule + 50) / 100);
		}
		return m_electricityConsumption;
	}

	public int GetAcceleration(GameState gameState)
	{
		// Zero acceleration stays 0 on either path.
		if (m_acceleration != 0)
		{
			if (m_type != null)
			{
				return Mathf.Max(1, (m_acceleration * m_type.m_vehicleAccelerationRule + 50) / 100);
			}
			// gameState is only read here, when no type is set, so it may be null only when m_type
			// is set.
			return Mathf.Max(1, (m_acceleration * gameState.m_privateCarAcceleration + 50) / 100);
		}
		return 0;
	}

	/// <summary>
	/// Reads vertex extents from all child MeshFilter and SkinnedMeshRenderer meshes. Heights below
	/// 2 set the front and rear reach, and vertices below 0.05 count as ground contact for the
	/// anchors. For example, with front 3, rear 5 and front ground contacts at distances 2.0–2.6
	/// and rear ones at 3–4, length is 8, pivot 3, anchor1 3−2.3 = 0.7 and anchor2 3+3.5 = 6.5.
	/// </summary>
	public void CalculateCollisionArea()
	{
		MeshFilter[] meshFilters = GetComponentsInChildren<MeshFilter>();
		SkinnedMeshRenderer[] skinnedRenderers = GetComponentsInChildren<SkinnedMeshRenderer>();
		float halfWidth = 0f;
		float height = 0f;
		float front = 0f;
		float rear = 0f;
		// These sentinels stay negative when no ground vertex falls on that side, which selects
		// the fallback anchors below.
		float frontGroundMax = -100000f;
		float frontGroundMin = 100000f;
		float rearGroundMax = -100000f;
		float rearGroundMin = 100000f;
		for (int i = 0; i < meshFilters.Length; i++)
		{
			Transform meshTransform = meshFilters[i].transform;
			Vector3[] vertices = meshFilters[i].sharedMesh.vertices;
			for (int j = 0; j < vertices.Length; j++)
			{
				// TransformPoint gives world coordinates, so extents are measured about the world
				// origin and axes, not this object's transform.
				Vector3 point = meshTransform.TransformPoint(vertices[j]);
				halfWidth = Mathf.Max(halfWidth, Mathf.Abs(point.x));
				height = Mathf.Max(height, point.y);
				if (point.y < 2f)
				{
					// For MeshFilter vertices the front extent is taken along negative z. The
					// skinned loop below uses positive z.
					front = Mathf.Max(front, 0f - point.z);
					rear = Mathf.Max(rear, point.z);
				}
				if (point.y < 0.05f)
				{
					if (point.z < 0f)
					{
						// The distance is stored as a positive value, so any hit lifts
						// frontGroundMax to zero or above.
						frontGroundMax = Mathf.Max(frontGroundMax, 0f - point.z);
						frontGroundMin = Mathf.Min(frontGroundMin, 0f - point.z);
					}
					else
					{
						rearGroundMax = Mathf.Max(rearGroundMax, point.z);
						rearGroundMin = Mathf.Min(rearGroundMin, point.z);
					}
				}
			}
		}
		for (int k = 0; k < skinnedRenderers.Length; k++)
		{
			Transform meshTransform = skinnedRenderers[k].transform;
			Vector3[] vertices = skinnedRenderers[k].sharedMesh.vertices;
			for (int l = 0; l < vertices.Length; l++)
			{
				Vector3 point = meshTransform.TransformPoint(vertices[l]);
				halfWidth = Mathf.Max(halfWidth, Mathf.Abs(point.x));
				height = Mathf.Max(height, point.y);
				if (point.y < 2f)
				{
					front = Mathf.Max(front, point.z);
					rear = Mathf.Max(rear, 0f - point.z);
				}
				if (point.y < 0.05f)
				{
					if (point.z > 0f)
					{
						frontGroundMax = Mathf.Max(frontGroundMax, point.z);
						frontGroundMin = Mathf.Min(frontGroundMin, point.z);
					}
					else
					{
						rearGroundMax = Mathf.Max(rearGroundMax, 0f - point.z);
						rearGroundMin = Mathf.Min(rearGroundMin, 0f - point.z);
					}
				}
			}
		}
		// halfWidth is the largest absolute x, so doubling it gives the full width.
		m_generatedInfo.m_width = FixedMath.FloatToFixed(halfWidth * 2f);
		m_generatedInfo.m_height = FixedMath.FloatToFixed(height);
		m_generatedInfo.m_length = FixedMath.FloatToFixed(front + rear);
		m_generatedInfo.m_pivot = FixedMath.FloatToFixed(front);
		if (frontGroundMax >= 0f)
		{
			// The anchor sits at the midpoint of the front ground contacts, measured from the
			// front end.
			m_generatedInfo.m_anchor1 = FixedMath.FloatToFixed(front - (frontGroundMax + frontGroundMin) * 0.5f);
		}
		else
		{
			// With no front ground contact, the anchor goes a quarter of the way from the front
			// end to the pivot.
			m_generatedInfo.m_anchor1 = FixedMath.FloatToFixed(front * 0.25f);
		}
		if (rearGroundMax >= 0f)
		{
			m_generatedInfo.m_anchor2 = FixedMath.FloatToFixed(front + (rearGroundMax + rearGroundMin) * 0.5f);
		}
		else
		{
			// With no rear ground contact, the anchor goes a quarter of the rear reach behind the
			// pivot.
			m_generatedInfo.m_anchor2 = FixedMath.FloatToFixed(front + rear * 0.25f);
		}
	}

	private void OnDrawGizmosSelected()
	{
		if (m_generatedInfo != null)
		{
			Gizmos.color = Color.yellow;
			// Multiplying by 1/1024 turns the stored integers back into units. The box runs from
			// +pivot at the front to −(length−pivot) at the rear, with width>>1 as its half-width.
			Vector3 vector = base.transform.TransformPoint((float)(m_generatedInfo.m_width >> 1) * 0.0009765625f, 0f, (float)m_generatedInfo.m_pivot * 0.0009765625f);
			Vector3 vector2 = base.transform.TransformPoint((float)(-(m_generatedInfo.m_width >> 1)) * 0.0009765625f, 0f, (float)m_generatedInfo.m_pivot * 0.0009765625f);
			Vector3 vector3 = base.transform.TransformPoint((float)(-(m_generatedInfo.m_width >> 1)) * 0.0009765625f, 0f, (float)(-(m_generatedInfo.m_length - m_generatedInfo.m_pivot)) * 0.0009765625f);
			Vector3 vector4 = base.transform.TransformPoint((float)(m_generatedInfo.m_width >> 1) * 0.0009765625f, 0f, (float)(-(m_generatedInfo.m_length - m_generatedInfo.m_pivot)) * 0.0009765625f);
			Vector3 vector5 = base.transform.TransformPoint((float)(m_generatedInfo.m_width >> 1) * 0.0009765625f, (float)m_generatedInfo.m_height * 0.0009765625f, (float)m_generatedInfo.m_pivot * 0.0009765625f);
			Vector3 vector6 = base.transform.TransformPoint((float)(-(m_generatedInfo.m_width >> 1)) * 0.0009765625f, (float)m_generatedInfo.m_height * 0.0009765625f, (float)m_generatedInfo.m_pivot * 0.0009765625f);
			Vector3 vector7 = base.transform.TransformPoint((float)(-(m_generatedInfo.m_width >> 1)) * 0.0009765625f, (float)m_generatedInfo.m_height * 0.0009765625f, (float)(-(m_generatedInfo.m_length - m_generatedInfo.m_pivot)) * 0.0009765625f);
			Vector3 vector8 = base.transform.TransformPoint((float)(m_generatedInfo.m_width >> 1) * 0.0009765625f, (float)m_generatedInfo.m_height * 0.0009765625f, (float)(-(m_generatedInfo.m_length - m_generatedInfo.m_pivot)) * 0.0009765625f);
			Gizmos.DrawLine(vector, vector2);
			Gizmos.DrawLine(vector2, vector3);
			Gizmos.DrawLine(vector3, vector4);
			Gizmos.DrawLine(vector4, vector);
			Gizmos.DrawLine(vector5, vector6);
			Gizmos.DrawLine(vector6, vector7);
			Gizmos.DrawLine(vector7, vector8);
			Gizmos.DrawLine(vector8, vector5);
			Gizmos.DrawLine(vector, vector5);
			Gizmos.DrawLine(vector2, vector6);
			Gizmos.DrawLine(vector3, vector7);
			Gizmos.DrawLine(vector4, vector8);
			Gizmos.color = Color.blue;
			// The anchor lines reach a full width to each side, twice the box's half-width, and
			// sit at pivot minus each anchor.
			vector = base.transform.TransformPoint((float)m_generatedInfo.m_width * 0.0009765625f, 0f, (float)(-(m_generatedInfo.m_anchor1 - m_generatedInfo.m_pivot)) * 0.0009765625f);
			vector2 = base.transform.TransformPoint((float)(-m_generatedInfo.m_width) * 0.0009765625f, 0f, (float)(-(m_generatedInfo.m_anchor1 - m_generatedInfo.m_pivot)) * 0.0009765625f);
			vector3 = base.transform.TransformPoint((float)m_generatedInfo.m_width * 0.0009765625f, 0f, (float)(-(m_generatedInfo.m_anchor2 - m_generatedInfo.m_pivot)) * 0.0009765625f);
			vector4 = base.transform.TransformPoint((float)(-m_generatedInfo.m_width) * 0.0009765625f, 0f, (float)(-(m_generatedInfo.m_anchor2 - m_generatedInfo.m_pivot)) * 0.0009765625f);
			Gizmos.DrawLine(vector, vector2);
			Gizmos.DrawLine(vector3, vector4);
			if (m_enterDoors != null)
			{
				Gizmos.color = new Color(0f, 1f, 0f, 0.5f);
				for (int i = 0; i < m_enterDoors.Length; i++)
				{
					vector = base.transform.TransformPoint(0f, 1.5f, (float)(-(m_enterDoors[i] - m_generatedInfo.m_pivot)) * 0.0009765625f);
					// TransformDirection applies only rotation, so the cube size ignores the
					// object's scale.
					vector2 = base.transform.TransformDirection(new Vector3(4f, 2f, 1f));
					Gizmos.DrawCube(vector, vector2);
				}
			}
			if (m_exitDoors != null)
			{
				Gizmos.color = new Color(1f, 0f, 0f, 0.5f);
				for (int j = 0; j < m_exitDoors.Length; j++)
				{
					vector = base.transform.TransformPoint(0f, 1.5f, (float)(-(m_exitDoors[j] - m_generatedInfo.m_pivot)) * 0.0009765625f);
					vector2 = base.transform.TransformDirection(new Vector3(4f, 2f, 1f));
					Gizmos.DrawCube(vector, vector2);
				}
			}
			if (m_trailerOverlap != 0)
			{
				Gizmos.color = new Color(0f, 1f, 1f, 0.5f);
				// Drawn at length minus overlap from the front, converted into this box's z by
				// subtracting the pivot.
				vector = base.transform.TransformPoint(0f, 2f, (float)(-(m_generatedInfo.m_length - m_trailerOverlap - m_generatedInfo.m_pivot)) * 0.0009765625f);
				vector2 = base.transform.TransformDirection(new Vector3(4f, 6f, 0.01f));
				Gizmos.DrawCube(vector, vector2);
			}
			if (m_wireOffset != 0)
			{
				Gizmos.color = new Color(1f, 0f, 1f, 0.5f);
				vector = base.transform.TransformPoint(0f, 3f, (float)(-(m_wireOffset - m_generatedInfo.m_pivot)) * 0.0009765625f);
				vector2 = base.transform.TransformDirection(new Vector3(4f, 8f, 0.01f));
				Gizmos.DrawCube(vector, vector2);
			}
		}
		// The error sphere is drawn only when vehicle data exists and reports an error.
		if (!(m_vehicleData != null) || m_vehicleData.m_errorState == VehicleData.ErrorState.NoError)
		{
			return;
		}
		// A state not listed here keeps the colour of the last gizmo drawn above.
		switch (m_vehicleData.m_errorState)
		{
		case VehicleData.ErrorState.Deleted:
			Gizmos.color = Color.black;
			break;
		case VehicleData.ErrorState.FatalError:
			Gizmos.color = Color.red;
			break;
		case VehicleData.ErrorState.Parked:
			Gizmos.color = Color.green;
			break;
		case VehicleData.ErrorState.PathObsolete:
			Gizmos.color = Color.yellow;
			break;
		case VehicleData.ErrorState.Stopped:
			Gizmos.color = Color.white;
			break;
		case VehicleData.ErrorState.WaitingSpace:
			Gizmos.color = Color.blue;
			break;
		}
		Gizmos.DrawSphere(base.transform.TransformPoint(new Vector3(0f, 2f, 0f)), 1f);
	}
}
