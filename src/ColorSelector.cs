/*
 * Previews the palette color under the pointer and commits it on press. OnRaycastCollider stores
 * the hit point in local space, and Update maps it to a palette cell while hovering. OnHover
 * restores the committed color on leave, and OnPress stores the previewed color and notifies
 * m_target.
 */
using UnityEngine;

public class ColorSelector : MonoBehaviour
{
	public GameObject m_target;

	public string m_event = "OnSelectColor";

	public UIWidget m_colorBox;

	public ColorPalette m_palette;

	public Color m_selected;

	private bool m_init = true;

	private bool m_hovering;

	private Vector3 m_lastRaycastPos;

	private void Update()
	{
		if (m_init)
		{
			m_colorBox.color = m_selected;
			m_init = false;
		}
		if (m_hovering)
		{
			BoxCollider boxCollider = (BoxCollider)base.collider;
			// Local coordinates span -size/2 to +size/2, so adding 0.5 after dividing gives 0 to
			// 1; x = 0 on an 8-wide palette picks column 4, and clamping keeps edge hits in range.
			int num = Mathf.Clamp((int)((m_lastRaycastPos.x / boxCollider.size.x + 0.5f) * (float)m_palette.Width), 0, m_palette.Width - 1);
			int num2 = Mathf.Clamp((int)((m_lastRaycastPos.y / boxCollider.size.y + 0.5f) * (float)m_palette.Height), 0, m_palette.Height - 1);
			Color color = m_palette.GetColor(num2 * m_palette.Width + num);
			m_colorBox.color = color;
		}
	}

	public void OnHover(bool isOver)
	{
		m_hovering = isOver;
		if (!isOver)
		{
			m_colorBox.color = m_selected;
		}
	}

	private void OnRaycastCollider(Vector3 position)
	{
		m_lastRaycastPos = base.transform.worldToLocalMatrix.MultiplyPoint(position);
	}

	private void OnPress(bool isPressed)
	{
		if (isPressed)
		{
			m_selected = m_colorBox.color;
			if (m_target != null)
			{
				m_target.SendMessage(m_event, SendMessageOptions.DontRequireReceiver);
			}
		}
	}
}
