/*
 * Each frame, scales the object to a rectangle of aspect m_ratio in screen pixels, covering the
 * screen when m_fillCompletely is set and fitting inside it otherwise, and shifts it along the
 * axis that differs by m_offset.
 */
using UnityEngine;

[ExecuteInEditMode]
public class BackgroundScaler : MonoBehaviour
{
	public float m_offset;

	public float m_ratio = 2f;

	public float m_scaleFactor = 1f;

	public bool m_fillCompletely = true;

	private void Update()
	{
		float num = (float)Screen.width / (float)Screen.height;
		// The sizing axis depends on both tests. Example: an 1600x800 screen with ratio 2 gives
		// num 2, which is not above 2, so with filling on the else branch scales to 1600x800.
		if ((num > m_ratio) == m_fillCompletely)
		{
			base.transform.localScale = new Vector3((float)Screen.width * m_scaleFactor, (float)Screen.width / m_ratio * m_scaleFactor, 1f);
			// With m_offset 1 the shift is half the overflow, so one edge lines up with the screen
			// edge.
			base.transform.localPosition = new Vector3(0f, (num / m_ratio - 1f) * m_offset * (float)Screen.height * m_scaleFactor * 0.5f, base.transform.localPosition.z);
		}
		else
		{
			base.transform.localScale = new Vector3((float)Screen.height * m_ratio * m_scaleFactor, (float)Screen.height * m_scaleFactor, 1f);
			base.transform.localPosition = new Vector3((m_ratio / num - 1f) * m_offset * (float)Screen.width * m_scaleFactor * 0.5f, 0f, base.transform.localPosition.z);
		}
	}
}
