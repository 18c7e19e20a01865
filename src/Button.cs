/*
 * Acts as a clickable UI control. Hover and press callbacks swap the sprite name shown by
 * spriteObject, and a press-down sends m_event to m_target. Its own enabled flag is separate from
 * the component's enabled, and it blocks both the sprite swaps and the sending. Turning the flag
 * off shows pressedSprite, and turning it back on shows regularSprite.
 */
using UnityEngine;

[ExecuteInEditMode]
public class Button:MonoBehaviour
{
	public GameObject m_target;
	public string m_event = "OnButtonPress";
	public UISprite spriteObject;
	public string regularSprite = string.Empty;
	public string pressedSprite = string.Empty;
	public string hoverSprite = string.Empty;
	public string m_parameter = string.Empty;
	public object m_object;
	private bool m_enabled = true;

	public bool Enabled {
		get { return m_enabled; }
		set { 
			if (m_enabled != value) {
				m_enabled = value;
				if (spriteObject != null) spriteObject.spriteName = m_enabled ? regularSprite : pressedSprite;
			}
		}
	}

	public void OnHover (bool isOver)
	{
		if (!m_enabled) return;

		if (spriteObject != null && hoverSprite != string.Empty)
			spriteObject.spriteName = isOver ? hoverSprite : regularSprite;
	}

	private void OnPress (bool isPressed)
	{
		if (!m_enabled) return;

		if (spriteObject != null && pressedSprite != string.Empty)
			spriteObject.spriteName = isPressed ? pressedSprite : regularSprite;

		// Only the press-down edge sends the message, and only while the component itself is also
		// enabled.
		if (isPressed && enabled && m_target != null) {
			// m_object, when set, is sent in place of the string m_parameter.
			if (m_object != null) {
				m_target.SendMessage (m_event, m_object, SendMessageOptions.DontRequireReceiver);
			} else {
				m_target.SendMessage (m_event, m_parameter, SendMessageOptions.DontRequireReceiver);
			}
		}
	}
}
