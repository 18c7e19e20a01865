using UnityEngine;

/// <summary>
/// Vertical scrolling of m_scrollArea, a clipping UIPanel: the panel moves up by the scroll
/// position while its clip range moves down by as much, so the content slides under a fixed window.
/// The position runs from 0 (top) to the content's height less the window's.
/// </summary>
public class ScrollBar : MonoBehaviour
{
	public GameObject m_scrollArea;

	private float m_scrollPos;

	public void SetScrollPos(float pos)
	{
		UIPanel panel = m_scrollArea.GetComponent<UIPanel>();
		Vector4 clip = panel.clipRange;
		pos = Mathf.Clamp(pos, 0.0f, Mathf.Max(0.0f, ContentHeight(clip.y + m_scrollPos) - clip.w));
		float delta = pos - m_scrollPos;
		m_scrollPos = pos;
		m_scrollArea.transform.localPosition += new Vector3(0.0f, delta, 0.0f);
		panel.clipRange = new Vector4(clip.x, clip.y - delta, clip.z, clip.w);
	}

	/// <summary>From the window's top edge at scroll 0 down to the lowest collider in the area.</summary>
	private float ContentHeight(float clipCenterY)
	{
		UIPanel panel = m_scrollArea.GetComponent<UIPanel>();
		float top = clipCenterY + panel.clipRange.w * 0.5f;
		float bottom = top;
		foreach (BoxCollider box in m_scrollArea.GetComponentsInChildren<BoxCollider>()) {
			if (box.gameObject == m_scrollArea)
				continue;
			Vector3 low = m_scrollArea.transform.InverseTransformPoint(box.transform.TransformPoint(box.center - new Vector3(0.0f, box.size.y * 0.5f, 0.0f)));
			// Measured as it lies at scroll 0.
			bottom = Mathf.Min(bottom, low.y);
		}
		return top - bottom;
	}
}
