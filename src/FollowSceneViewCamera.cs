/*
 * Keeps this object at the position and rotation of the camera named SceneCamera, which is
 * searched for among all loaded cameras, hidden ones included.
 */
using UnityEngine;

public class FollowSceneViewCamera : MonoBehaviour
{
	private Camera m_sceneCamera;

	public static Camera GetSceneCamera()
	{
		Camera[] cs = Resources.FindObjectsOfTypeAll (typeof(Camera)) as Camera[];
		Camera c = null;
		foreach (Camera c2 in cs) {
			if (c2.name == "SceneCamera") {
				c = c2;
				break;
			}
		}
		return c;
	}

	void LateUpdate ()
	{
		if (m_sceneCamera == null) 
		{
			// The search repeats each frame until a camera is found; copying starts on the next
			// LateUpdate after that.
			m_sceneCamera = GetSceneCamera();
		} 
		else 
		{
			transform.rotation = m_sceneCamera.transform.rotation;
			transform.position = m_sceneCamera.transform.position;
		}
	}
}
