/*
 * Drives a day/night cycle. Update advances an hour-based clock and derives a sun height from it
 * and the latitude. It then places the sun object on a unit orbit and pushes light, color and
 * billboard data to its light, the materials, the water material and global shader values. Awake
 * must run first, since it finds the fog, water and camera-controller components that Update and
 * serializableData use. SerializableData carries the fog parameters and sun axis through
 * DataSerializer in a fixed order.
 */
using UnityEngine;
using System;
using Random=UnityEngine.Random;

public class Weather : MonoBehaviour
{
	[Serializable()]
	public struct SerializableData
	{
		public FixedVector3D	m_sunRotationAxis;
		public float			m_fogHeightFalloff;
		public float			m_fogDensityOffset;
		public float			m_fogDensity;
		public float			m_fogGroundLevel;
		/// <summary>
		/// Write order must match Deserialize: axis first, then the four fog values, each widened
		/// to double and narrowed back to float on read.
		/// </summary>
		public void Serialize(DataSerializer s)
		{
			m_sunRotationAxis.Serialize24(s);
			s.WriteDouble(m_fogHeightFalloff);
			s.WriteDouble(m_fogDensityOffset);
			s.WriteDouble(m_fogDensity);
			s.WriteDouble(m_fogGroundLevel);
		}
		public void Deserialize(DataSerializer s)
		{
			m_sunRotationAxis.Deserialize24(s);
			m_fogHeightFalloff		= (float)s.ReadDouble();
			m_fogDensityOffset		= (float)s.ReadDouble();
			m_fogDensity			= (float)s.ReadDouble();
			m_fogGroundLevel		= (float)s.ReadDouble();
		}
	};
	
	public Transform	m_sunTransform;
	public Light		m_skyLight;

	public Vector3 		m_sunRotationAxis = new Vector3(1.0f, 0.0f , 0.0f);

	public float 		m_timeScale = 1.0f;
	public float        m_timeOfADay = 24.0f; //Hour
	public float        m_daySunIntensity = 1.0f;
	public float        m_latitude = 60.0f;	//degrees
	
	/// <summary>
	/// Hours since midnight, kept between 0 and m_timeOfADay by the wrap in Update.
	/// </summary>
	public float m_timeOfDay;
	
	float m_dayLength = 12f;
	float m_nightLength = 12f;

	public ColorPalette m_sunLightPalette;
	
	public WaterBase m_water;

	/// <summary>
	/// The setters keep day plus night equal to m_timeOfADay, e.g. dayLength = 14 makes nightLength
	/// 10; Update resets m_dayLength to 20 every frame.
	/// </summary>
	public float dayLength { get { return m_dayLength; } set { m_dayLength = value; m_nightLength = m_timeOfADay - m_dayLength; } }
	public float nightLength { get { return m_nightLength; } set { m_nightLength = value; m_dayLength = m_timeOfADay - m_nightLength; } }

	Camera	m_mainCamera;
	private CameraController m_cameraController;

	[NonSerialized]
	public float m_sunHeight;
	
	float m_currentTimeScale;
	
	public float timeOfDay
	{
		get { return m_timeOfDay; }
		set { m_timeOfDay = value; }
	}
	
	public float timeScale
	{
		get { return m_currentTimeScale; }
		set { m_currentTimeScale = value; }
	}
	
	public float normalizedTimeOfDay
	{
		// Fraction of the day: 0.75 with a 24-hour day is 18:00.
		get { return m_timeOfDay / m_timeOfADay; }
		set { m_timeOfDay = value * m_timeOfADay; }
	}
	
	/// <summary>
	/// Reads and writes the Fog component found in Awake, converting the sun axis between Vector3
	/// and FixedVector3D.
	/// </summary>
	public SerializableData serializableData { get {
		return new SerializableData() { 
			m_fogHeightFalloff	= m_fog.m_fogHeightFalloff,
			m_fogDensityOffset 	= m_fog.m_fogDensityOffset,
			m_fogDensity 		= m_fog.m_fogDensity,
			m_fogGroundLevel 	= m_fog.m_fogGroundLevel,
			m_sunRotationAxis	= (FixedVector3D)m_sunRotationAxis
			};
	}
	set {
		m_fog.m_fogHeightFalloff	= value.m_fogHeightFalloff;
		m_fog.m_fogDensityOffset	= value.m_fogDensityOffset;
		m_fog.m_fogDensity			= value.m_fogDensity;
		m_fog.m_fogGroundLevel		= value.m_fogGroundLevel;
		m_sunRotationAxis			= (Vector3)value.m_sunRotationAxis;
		}
	}
	
	
	Fog m_fog;

	void Awake ()
	{
		// timeScale reads and writes this runtime copy, leaving m_timeScale untouched.
		m_currentTimeScale = m_timeScale;
		m_fog = GetComponent<Fog>();
		// Needs objects tagged Water and MainCamera carrying these components; any value assigned
		// to m_water beforehand is replaced.
		m_water			= GameObject.FindGameObjectWithTag("Water").GetComponent<WaterBase>();
		m_mainCamera	= GameObject.FindGameObjectWithTag("MainCamera").GetComponent<Camera>();
		m_cameraController = m_mainCamera.GetComponent<CameraController>();
	}
	
	
	void Update ()
	{
		// deltaTime is in seconds, so dividing by 3600 gives hours: at scale 1 a game hour lasts a
		// real hour, at scale 60 it lasts a real minute.
		m_timeOfDay += Time.deltaTime /3600.0f * m_currentTimeScale;
		
		if(m_timeOfDay >= m_timeOfADay)
		{
			m_timeOfDay -= m_timeOfADay;
		}

		m_dayLength = 20.0f;
		
	    float time = m_timeOfDay / m_timeOfADay;
	    
	    
	    float diameter_c = Mathf.Cos(m_latitude * Mathf.Deg2Rad);
	    
	    // c lifts the sine curve so that days run longer than nights. It is clamped to 1 -
	    // cos(latitude) so that m_sunHeight stays in [-1, 1]. At latitude 60, cos is 0.5 and c =
	    // (20 - 12) / 24, about 0.33, giving a height of 0.83 at noon, 0.33 at 06:00 and about
	    // -0.17 at midnight.
	    float c = Mathf.Clamp((m_dayLength - m_timeOfADay * 0.5f) / m_timeOfADay, diameter_c - 1.0f, 1.0f - diameter_c);

	    m_sunHeight = Mathf.Sin((time - 0.25f)* Mathf.PI * 2.0f ) * diameter_c + c;



		// Maps the sun height from [-1, 1] to [0, 0.5]; the palette lookup below uses the same
		// mapping.
		renderer.material.SetFloat("_TimeOfDay", m_sunHeight * 0.25f + 0.25f);


		Debug.DrawRay(transform.position, m_sunRotationAxis * 1000.0f, Color.red);

		float radiusY = m_sunHeight * 0.8f;
		// radiusY is at most 0.8 in size, so this stays at least 0.36 and the square root is real;
		// X, Y and Z form a unit vector that sweeps one full circle per day.
		float sqrRadiusXZ = 1.0f - radiusY * radiusY;
		float radiusX = Mathf.Sin(time * Mathf.PI * 2.0f) * Mathf.Sqrt(sqrRadiusXZ);
		float radiusZ = Mathf.Cos(time * Mathf.PI * 2.0f) * Mathf.Sqrt(sqrRadiusXZ);		
		Vector3 sunOrbit = new Vector3(radiusX, radiusY, radiusZ);
		m_sunTransform.position		= transform.position + sunOrbit * 12000.0f;
		m_sunTransform.rotation 	= Quaternion.LookRotation(-sunOrbit);		// sun should look to origo

		// Below -0.05 the light is switched off; between -0.05 and 0 the remap below fades
		// intensity from zero up to m_daySunIntensity, which it holds at or above the horizon.
		if (m_sunHeight < -0.05f)
		{
			if (m_sunTransform.light.enabled)
				m_sunTransform.light.enabled = false;
		}
		else if (!m_sunTransform.light.enabled)
			m_sunTransform.light.enabled = true;
		
		m_sunTransform.light.intensity				=  COMath.RemapClamp(m_sunHeight, -0.05f ,0.0f, 0.0f, m_daySunIntensity);
		m_sunTransform.light.color						= m_sunLightPalette.GetInterpolatedColor(m_sunHeight * 0.25f + 0.25f);

		m_skyLight.intensity = 0.14f;
		m_skyLight.color = GetFogColor();


		Color sunLightColor		 = m_sunTransform.light.color;		// The color of the materials in the game
		// Alpha carries the intensity into the sun's own material.
		sunLightColor.a			 = m_sunTransform.light.intensity;
		m_sunTransform.renderer.material.SetFloat("_SunHeight", radiusY);
		m_sunTransform.renderer.material.color	= sunLightColor;
		
		
		 	
		Vector3 		sunRight  = m_sunTransform.TransformDirection(Vector3.right);
		Vector4 		sunUp     =	             m_sunTransform.TransformDirection(Vector3.up);    sunUp.w = 0.0f;
		Vector3 		sunFront  =				   m_sunTransform.TransformDirection(Vector3.forward);
		Vector4 		sunOrigin =						       m_sunTransform.position;          sunOrigin.w = 0.0f;
		Shader.SetGlobalVector("_TreeBillboardLightRight",  (Vector4)sunRight);
		Shader.SetGlobalVector("_TreeBillboardLightUp", 	sunUp);
		Shader.SetGlobalVector("_TreeBillboardLightFront", (Vector4)sunFront);		
		Shader.SetGlobalVector("_TreeBillboardLightPos", 	sunOrigin);


		// Gives 0 at noon, 1 at midnight and 0.5 at 06:00 and 18:00; the lerps here and in both
		// getters move from their first color at noon to the second at midnight.
		float dayTime = Mathf.Abs(m_timeOfDay / m_timeOfADay * 2.0f - 1.0f);
		Color waterbaseColor       = Color.Lerp(new Color(0.13f, 0.23f, 0.26f, 0.83f),
												new Color(0.04f, 0.07f, 0.08f, 0.83f), dayTime);
		Color waterreflectionColor = Color.Lerp(new Color(0.52f, 0.62f, 0.68f, 0.33f),
												new Color(0.17f, 0.21f, 0.23f, 0.33f), dayTime);
		Color waterspecularColor           = m_sunTransform.light.color * m_sunTransform.light.intensity;

		// Underground view makes the water mostly transparent.
		if (m_cameraController.undergroundMode)
		{
			waterbaseColor.a = 0.2f;
			waterreflectionColor.a = 0.1f;
			waterspecularColor.a = 0.2f;
		}
		
		// sharedMaterial changes apply to every renderer using this material.
		m_water.sharedMaterial.SetColor("_BaseColor",		waterbaseColor 		     );
		m_water.sharedMaterial.SetColor("_ReflectionColor", waterreflectionColor     );		
		m_water.sharedMaterial.SetColor("_SpecularColor",   waterspecularColor       );

		Shader.SetGlobalColor("_WeatherAmbientColor", GetAmbientColor());
		Shader.SetGlobalColor("_WeatherSunColor", m_sunTransform.light.color				 
		                                          * m_sunTransform.light.intensity);
	}
	
	public Color GetAmbientColor()
	{
		float dayTime = Mathf.Abs(m_timeOfDay / m_timeOfADay * 2.0f - 1.0f);
		
		// brightNightMode changes only the midnight end of the blend.
		return SettingsManager.brightNightMode ? Color.Lerp(new Color(0.22f, 0.22f, 0.25f, 1.0f), new Color(0.6f, 0.6f, 0.8f, 1.0f), dayTime) : Color.Lerp(new Color(0.22f, 0.22f, 0.25f, 1.0f), new Color(0.25f, 0.25f, 0.4f, 1.0f), dayTime) ;
	}
	
	public Color GetFogColor()
	{
		float dayTime = Mathf.Abs(m_timeOfDay / m_timeOfADay * 2.0f - 1.0f);
		
		return Color.Lerp(new Color(0.58f, 0.67f, 0.71f, 1.0f), new Color(0.38f, 0.47f, 0.51f, 1.00f), dayTime);
	}

	
	/// <summary>
	/// Formats hours as HH:MM:SS, wrapping hours at 24: 13.5 gives "13:30:00" and 25.25 gives
	/// "01:15:00".
	/// </summary>
	public static string FormatTime(float time)
	{
		
		float	frac = time - (int)time;
		return string.Format("{0:00}:{1:00}:{2:00}",
		                     (int)Mathf.Repeat(time, 24.0f),
		                     (int)(frac * 60.0f),
		                     ((int)(frac * 3600.0f)) % 60);
	}
	
	
}
