/*
 * Each frame, sets the global shadow distance from the camera's height above the Terrain layer,
 * using the minimum when no terrain lies below.
 */
using UnityEngine;

public class DynamicShadowQuality : MonoBehaviour 
{
	Camera m_camera;

	public float m_minShadowDistance = 400f;
	public float m_maxShadowDistance = 4000f;
	public float m_maxCameraHeight = 1500f;

	void Awake()
	{
		m_camera = GetComponent<Camera>();
	}

	void LateUpdate()
	{
		QualitySettings.shadowDistance = m_minShadowDistance;

		RaycastHit hitInfo;
		if (Physics.Raycast(m_camera.transform.position, -Vector3.up, out hitInfo, float.PositiveInfinity, 1 << LayerMask.NameToLayer("Terrain")))
		{
			// At 750 units up with the defaults, this gives 0.5 and a shadow distance of 2200.
			float num = Mathf.Clamp01(hitInfo.distance / m_maxCameraHeight);
			QualitySettings.shadowDistance = Mathf.Lerp(m_minShadowDistance, m_maxShadowDistance, num);
		}
	}
}
