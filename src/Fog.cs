/*
 * Applies full-screen height fog as a camera image effect. Each render it builds the four
 * world-space rays from the camera to the far-plane corners and an exponential fog density at the
 * camera's height. It then passes these, along with fog and sun colours and the sun direction, to
 * the effect material and blits source to destination through it. The fog colour comes from the
 * weather object when one is set, and the sun values come from the light when one is set.
 * Otherwise the serialized fallback colours are used.
 */
using UnityEngine;

[ExecuteInEditMode]
[AddComponentMenu("Image Effects/Fog")]
public class Fog : ImageEffectBase {
	public float m_fogHeightFalloff;
	public float m_fogDensityOffset;
	public float m_fogDensity;
	public float m_fogGroundLevel;
	public Color m_fogColor;
	public Color m_sunColor;
	public Light m_sunLight;
	public float m_sunIntensity;
	public Weather m_weather;

	// Called by camera to apply image effect
	void OnRenderImage (RenderTexture source, RenderTexture destination) {
		// Compute Frustum Corners
		Matrix4x4 frustumCorners = Matrix4x4.identity;

		// Unity's fieldOfView is the vertical angle, so the horizontal extent comes from
		// multiplying by the aspect ratio.
		float fovWHalf = camera.fieldOfView * 0.5f;

		Vector3 toRight = camera.transform.right * camera.nearClipPlane * Mathf.Tan (fovWHalf * Mathf.Deg2Rad) * camera.aspect;
		Vector3 toTop = camera.transform.up * camera.nearClipPlane * Mathf.Tan (fovWHalf * Mathf.Deg2Rad);

		Vector3 topLeft = (camera.transform.forward * camera.nearClipPlane - toRight + toTop);
		// camScale is the top-left near-plane ray's length stretched to the far plane. The corners
		// are symmetric, so each one becomes a unit direction scaled to this same length.
		float camScale = topLeft.magnitude * camera.farClipPlane/camera.nearClipPlane;
		topLeft.Normalize();
		topLeft *= camScale;

		Vector3 topRight = (camera.transform.forward * camera.nearClipPlane + toRight + toTop);
		topRight.Normalize();
		topRight *= camScale;

		Vector3 bottomRight = (camera.transform.forward * camera.nearClipPlane + toRight - toTop);
		bottomRight.Normalize();
		bottomRight *= camScale;

		Vector3 bottomLeft = (camera.transform.forward * camera.nearClipPlane - toRight - toTop);
		bottomLeft.Normalize();
		bottomLeft *= camScale;

		frustumCorners.SetRow (0, topLeft);
		frustumCorners.SetRow (1, topRight);
		frustumCorners.SetRow (2, bottomRight);
		frustumCorners.SetRow (3, bottomLeft);

		// Calc fog height density at camera
		float heightStart = camera.transform.position.y;
		// Inspector values are scaled by 0.001, so a falloff of 2 becomes 0.002 per unit of
		// height.
		float heightDensity = m_fogHeightFalloff * 0.001f;
		float fogDensity = m_fogDensity * 0.001f;

		// Set shader props
		material.SetFloat("_FogHeightFalloff", heightDensity);
		material.SetFloat("_FogDensityOffset", m_fogDensityOffset);

		// r evaluates to ln(e) = 1.
		float r = Mathf.Log(Mathf.Exp(1));
		// Density decays exponentially with the camera's height above ground level. For example,
		// density 0.001, falloff 0.002 and a camera 500 above ground give 0.001·e^-1 ≈ 0.00037.
		float heightDensityAtCamera = r * fogDensity * Mathf.Exp(-heightDensity * (heightStart - m_fogGroundLevel));

		material.SetFloat("_FogHeightDensityAtViewer", heightDensityAtCamera);
		material.SetColor("_FogColor", m_weather != null ? (m_weather.GetFogColor() * 0.7f) : m_fogColor);
		material.SetColor("_SunColor", m_sunLight != null ? (m_sunLight.color * 0.7f) : m_sunColor);
		// Like the colour line above, this line falls back when no sun light is assigned.
		Vector3 sunDir = m_sunLight != null ? -m_sunLight.transform.forward : Vector3.zero;
		// Direction and intensity share one vector. With no light, the direction is zero.
		material.SetVector("_SunDirection_Intensity", new Vector4(sunDir.x, sunDir.y, sunDir.z, m_sunIntensity));
		material.SetMatrix("_FrustumCornersWS", frustumCorners);
		material.SetVector("_CameraWS", camera.transform.position);
		Graphics.Blit (source, destination, material);
	}
}
