using UnityEngine;

/// <summary>
/// Horizontal slider over the width of its BoxCollider. m_value (m_min..m_max) places m_handle and
/// shows in m_label through m_pattern; a press on the bar, while the slider is enabled, moves the
/// value to the pressed point and sends m_event to this object and its parents.
/// </summary>
public class SliderBar : MonoBehaviour
{
	public GameObject m_handle;
	public UILabel m_label;
	public int m_value;
	public int m_min = 0;
	public int m_max = 100;
	public string m_pattern = "{0}";
	public string m_event = string.Empty;

	private Vector3 m_lastHit;

	void Update()
	{
		m_value = Mathf.Clamp(m_value, m_min, m_max);
		if (m_label != null)
			m_label.text = string.IsNullOrEmpty(m_pattern) ? m_value.ToString() : string.Format(m_pattern, m_value);
		BoxCollider box = collider as BoxCollider;
		if (m_handle != null && box != null) {
			float t = m_max > m_min ? (float)(m_value - m_min) / (m_max - m_min) : 0.0f;
			Vector3 pos = m_handle.transform.localPosition;
			pos.x = box.center.x + (t - 0.5f) * box.size.x;
			m_handle.transform.localPosition = pos;
		}
	}

	void OnRaycastCollider(Vector3 position)
	{
		m_lastHit = position;
	}

	void OnPress(bool isPressed)
	{
		BoxCollider box = collider as BoxCollider;
		if (!isPressed || !enabled || box == null || box.size.x <= 0.0f)
			return;
		Vector3 local = transform.InverseTransformPoint(m_lastHit);
		float t = Mathf.Clamp01((local.x - box.center.x) / box.size.x + 0.5f);
		int value = Mathf.RoundToInt(Mathf.Lerp(m_min, m_max, t));
		if (value != m_value) {
			m_value = value;
			Update();
			if (m_event.Length != 0) {
				for (Transform tr = transform; tr != null; tr = tr.parent)
					tr.SendMessage(m_event, SendMessageOptions.DontRequireReceiver);
			}
		}
	}
}
