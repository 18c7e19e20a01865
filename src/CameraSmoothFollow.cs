/*
 * Keeps a camera trailing a target. Each LateUpdate it eases its yaw and height toward the
 * target's, places itself m_distance behind the target along that yaw, and looks at a point
 * m_height × m_targetHeightRatio above the target's centre of mass, or above its position when it
 * has no rigidbody.
 */
using UnityEngine;

public class CameraSmoothFollow : MonoBehaviour
{
	public Transform m_target;
	public float m_distance = 10;
	public float m_height = 5;

	public float m_targetHeightRatio = 0.5f;
	public float m_heightDamping = 2;
	public float m_rotationDamping = 3;

	private void LateUpdate()
	{
		if(!m_target)
			return;

		float wantedRotationAngle = m_target.eulerAngles.y;
		float wantedHeight = m_target.position.y + m_height;
		
		float currentRotationAngle = transform.eulerAngles.y;
		float currentHeight = transform.position.y;
		
		// Damping is scaled by frame time, so higher values converge faster; e.g. 3 at 60 fps
		// covers 5% of the remaining gap per frame.
		currentRotationAngle = Mathf.LerpAngle (currentRotationAngle, wantedRotationAngle, m_rotationDamping*Time.deltaTime);
		currentHeight = Mathf.Lerp (currentHeight, wantedHeight, m_heightDamping*Time.deltaTime);
		
		Quaternion currentRotation = Quaternion.Euler (0, currentRotationAngle, 0);
		
		Vector3 pos = m_target.position;
		pos = m_target.position;
		pos -= currentRotation * Vector3.forward * m_distance;
		pos.y = currentHeight;
		
		transform.position = pos;
		
		if (m_target.rigidbody)
			transform.LookAt(m_target.rigidbody.worldCenterOfMass + Vector3.up * m_height * m_targetHeightRatio);
		else
			transform.LookAt(m_target.position + Vector3.up * m_height * m_targetHeightRatio);
	}
}
