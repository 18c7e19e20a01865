/*
 * Runs before each cull of the camera it is attached to, also in the editor, and moves the water
 * plane and edge objects after the camera in 128-unit steps, clamped to ±4096 per horizontal axis
 * and kept at height 0. The x and z edge objects each follow only their own axis.
 */
using System;
using UnityEngine;

[ExecuteInEditMode]
public class WaterPlaneUpdater : MonoBehaviour
{
	public GameObject m_waterPlane;

	public GameObject m_xEdges;

	public GameObject m_zEdges;

	private void OnPreCull()
	{
		if ((UnityEngine.Object)m_waterPlane != (UnityEngine.Object)null)
		{
			Vector3 position = base.transform.position;
			// Camera x 200 rounds to 256; x 5000 is clamped to 4096.
			position.x = Mathf.Clamp(Mathf.Round(position.x / 128f) * 128f, -4096f, 4096f);
			position.y = 0f;
			position.z = Mathf.Clamp(Mathf.Round(position.z / 128f) * 128f, -4096f, 4096f);
			m_waterPlane.transform.localPosition = position;
			Bounds bounds = new Bounds(Vector3.zero, new Vector3(8192f, 8192f, 8192f));
			foreach (Transform item in m_waterPlane.transform)
			{
				position = item.localPosition;
				position.y = 0f;
				item.localPosition = position;
				Bounds bounds2 = item.renderer.bounds;
				// Each child is first reset to height 0, and one whose renderer bounds miss the
				// 8192-unit cube around the origin is lifted to height 50000 until a later call
				// brings it back.
				if (!bounds2.Intersects(bounds))
				{
					position.y = 50000f;
					item.localPosition = position;
				}
			}
		}
		if ((UnityEngine.Object)m_xEdges != (UnityEngine.Object)null)
		{
			Vector3 position2 = base.transform.position;
			position2.x = Mathf.Clamp(Mathf.Round(position2.x / 128f) * 128f, -4096f, 4096f);
			position2.y = 0f;
			position2.z = 0f;
			m_xEdges.transform.localPosition = position2;
		}
		if ((UnityEngine.Object)m_zEdges != (UnityEngine.Object)null)
		{
			Vector3 position3 = base.transform.position;
			position3.x = 0f;
			position3.y = 0f;
			position3.z = Mathf.Clamp(Mathf.Round(position3.z / 128f) * 128f, -4096f, 4096f);
			m_zEdges.transform.localPosition = position3;
		}
	}
}
