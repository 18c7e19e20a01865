/*
 * Shows one floating tooltip for whichever Tooltip is published in Tooltip's static current
 * fields. Each frame Update compares those fields with the copy it last displayed. While they
 * differ, m_timer counts down: 0.5 s when nothing is displayed, 0.05 s after a visible tooltip.
 * Then Update takes the copy and calls Refresh, which sends the tooltip's event message so a
 * receiver can update m_tooltipText. Refresh then sizes the background, label and optional icon
 * around that text, or hides them all if the text is empty. SetTransformPos places the window
 * beside a point or box by the tooltip's alignment and keeps it on screen.
 */
using System;
using UnityEngine;

public class TooltipWindow : MonoBehaviour
{
	[NonSerialized]
	private Tooltip m_lastTooltip;
	[NonSerialized]
	private object m_lastTooltipObject;
	[NonSerialized]
	private Tooltip m_currentTooltip;
	[NonSerialized]
	private object m_currentTooltipObject;
	[NonSerialized]
	private long m_currentTooltipLong;
	[NonSerialized]
	private long m_currentTooltipLong2;
	public	UICamera	m_camera;
	public	UISprite	m_background;
	public	UILabel		m_label;
	public	UITexture	m_icon;
	public	float		m_sizeOffset = 16;
	private float		m_xoffset;
	private float		m_yoffset;
	private float		m_timer = 0.5f;
	private bool		m_visible;
	
	
	void	Awake()
	{
		if(m_icon != null)
		{
			// The copy lets Refresh change mainTexture for this icon without altering the shared
			// material.
			m_icon.material = Instantiate(m_icon.material) as Material;
		}
	}
	
	
	void	Update()
	{
		// The last fields track what is hovered now, apart from what is displayed. The timer
		// resets only while nothing is displayed, so switching from a shown tooltip keeps the 0.05
		// delay set by Refresh.
		if(Tooltip.m_currentTooltip != m_lastTooltip ||
			Tooltip.m_currentTooltipObject != m_lastTooltipObject)
		{
			m_lastTooltip = Tooltip.m_currentTooltip;
			m_lastTooltipObject = Tooltip.m_currentTooltipObject;
			if(m_currentTooltip == null)
			{
				m_timer = 0.5f;
			}
		}
		if(Tooltip.m_currentTooltip != m_currentTooltip ||
			Tooltip.m_currentTooltipObject != m_currentTooltipObject ||
			Tooltip.m_currentTooltipLong != m_currentTooltipLong ||
			Tooltip.m_currentTooltipLong2 != m_currentTooltipLong2)
		{
			// The timer runs down only while the published state differs: at 60 fps the 0.5 s
			// delay takes about 30 frames.
			m_timer -= Time.deltaTime;
			if(m_timer <= 0)
			{
				m_currentTooltip = Tooltip.m_currentTooltip;
				m_currentTooltipObject = Tooltip.m_currentTooltipObject;
				m_currentTooltipLong = Tooltip.m_currentTooltipLong;
				m_currentTooltipLong2 = Tooltip.m_currentTooltipLong2;

				Refresh();
			}
		}
		
		// A tooltip that avoids its collider is placed once in Refresh; any other follows the
		// mouse. The cursor is shifted so the screen centre is the origin, and equal edges make a
		// zero-size box at the cursor.
		if(m_visible && !m_currentTooltip.m_avoidCollider)
		{
			float	x1 = Input.mousePosition.x - Screen.width * 0.5f;
			float	x2 = Input.mousePosition.x - Screen.width * 0.5f;
			float	y1 = Input.mousePosition.y - Screen.height * 0.5f;
			float	y2 = Input.mousePosition.y - Screen.height * 0.5f;
			SetTransformPos(x1, x2, y1, y2);
		}
	}
	
	
	void	Refresh()
	{
		if(m_currentTooltip != null)
		{
			GameObject	eventTarget = m_currentTooltip.m_eventTarget;
			if(eventTarget == null)
			{
				eventTarget = m_currentTooltip.gameObject;
			}
			if(m_icon != null)
			{
				m_icon.material.mainTexture = m_currentTooltip.m_texture;
				Tooltip.m_iconMaterial = m_icon.material;
			}
			else
			{
				Tooltip.m_iconMaterial = null;
			}
			if(m_currentTooltipObject != null)
			{
				// With an object, the message name gets an "Object" suffix and carries the object;
				// DontRequireReceiver means no error when nothing handles it.
				eventTarget.SendMessage(m_currentTooltip.m_eventName + "Object", m_currentTooltipObject, SendMessageOptions.DontRequireReceiver);
			}
			else
			{
				eventTarget.SendMessage(m_currentTooltip.m_eventName, SendMessageOptions.DontRequireReceiver);
			}
			
			if(m_currentTooltip.m_tooltipText == null || m_currentTooltip.m_tooltipText == string.Empty)
			{
				m_background.gameObject.SetActiveRecursively(false);
				m_label.gameObject.SetActiveRecursively(false);
				if(m_icon != null)
				{
					m_icon.gameObject.SetActiveRecursively(false);
				}
				m_timer = 0.5f;
				m_visible = false;
			}
			else
			{
				m_label.text = m_currentTooltip.m_tooltipText;
				Vector2	size = m_label.relativeSize;
				// Adding 1, truncating and clearing the low bit gives an even size: 37.4 becomes
				// 38, 36.2 becomes 36.
				size.x = (int)(size.x * m_label.transform.localScale.x + 1) & ~1;
				size.y = (int)(size.y * m_label.transform.localScale.y + 1) & ~1;
				
				float	offset = 0;
				if(m_icon != null && m_icon.material.mainTexture != null)
				{
					float	scale = m_icon.transform.localScale.y;
					// The icon takes its y scale plus a 4-unit gap at the left, and the label is
					// shifted right by the same amount.
					size.x += scale + 4;
					size.y = Mathf.Max(size.y, scale);
					offset = scale + 4;
					m_icon.transform.localPosition = new Vector3(-size.x * 0.5f + scale * 0.5f, size.y * 0.5f - scale * 0.5f, -0.5f);
				}
				// These half-extents plus a 12-unit margin drive placement and screen clamping in
				// SetTransformPos.
				m_xoffset = size.x * 0.5f + 12;
				m_yoffset = size.y * 0.5f + 12;
				m_background.transform.localScale = new Vector3(size.x + m_sizeOffset, size.y + m_sizeOffset, 1);
				m_label.transform.localPosition = new Vector3(-size.x * 0.5f + offset, size.y * 0.5f, 0);
				m_background.gameObject.SetActiveRecursively(true);
				m_label.gameObject.SetActiveRecursively(true);
				if(m_icon != null)
				{
					m_icon.gameObject.SetActiveRecursively(m_icon.material.mainTexture != null);
				}
				if(m_currentTooltip.m_avoidCollider)
				{
					// The collider must be a BoxCollider. Its centre is moved into this window's
					// parent space and its edges passed as left, right, top and bottom.
					BoxCollider	c = (BoxCollider)m_currentTooltip.collider;
					Vector3	p = transform.parent.InverseTransformPoint(m_currentTooltip.transform.TransformPoint(c.center));
					SetTransformPos(p.x - c.size.x * 0.5f, p.x + c.size.x * 0.5f, p.y + c.size.y * 0.5f, p.y - c.size.y * 0.5f);
				}
				
				m_timer = 0.05f;
				m_visible = true;
			}
		}
		else
		{
			m_background.gameObject.SetActiveRecursively(false);
			m_label.gameObject.SetActiveRecursively(false);
			if(m_icon != null)
			{
				m_icon.gameObject.SetActiveRecursively(false);
			}

			m_timer = 0.5f;
			m_visible = false;
		}
	}
	
	
	void	SetTransformPos(float x1, float x2, float y1, float y2)
	{
		float	tempx = 0;
		float	tempy = 0;
		// x1 and x2 are the left and right edges, y1 and y2 the top and bottom. A pivot not listed
		// leaves the screen centre.
		switch(m_currentTooltip.m_align)
		{
		case UIWidget.Pivot.TopLeft:
			tempx = x1 - m_xoffset;
			tempy = y1 + m_yoffset;
			break;
		case UIWidget.Pivot.Top:
			tempx = (x1 + x2) * 0.5f;
			tempy = y1 + m_yoffset;
			break;
		case UIWidget.Pivot.TopRight:
			tempx = x2 + m_xoffset;
			tempy = y1 + m_yoffset;
			break;
		case UIWidget.Pivot.Left:
			tempx = x1 - m_xoffset;
			tempy = (y1 + y2) * 0.5f;
			break;
		case UIWidget.Pivot.Center:
			tempx = (x1 + x2) * 0.5f;
			tempy = (y1 + y2) * 0.5f;
			break;
		case UIWidget.Pivot.Right:
			tempx = x2 + m_xoffset;
			tempy = (y1 + y2) * 0.5f;
			break;
		case UIWidget.Pivot.BottomLeft:
			tempx = x1 - m_xoffset;
			tempy = y2 - m_yoffset;
			break;
		case UIWidget.Pivot.Bottom:
			tempx = (x1 + x2) * 0.5f;
			tempy = y2 - m_yoffset;
			break;
		case UIWidget.Pivot.BottomRight:
			tempx = x2 + m_xoffset;
			tempy = y2 - m_yoffset;
			break;
		}
		// For example, with a screen width of 800 and m_xoffset 100, a tempx of 350 overruns 400
		// and is pulled back to 300.
		if(tempx - m_xoffset < -Screen.width * 0.5f)
		{
			tempx = -Screen.width * 0.5f + m_xoffset;
		}
		if(tempx + m_xoffset > Screen.width * 0.5f)
		{
			tempx = Screen.width * 0.5f - m_xoffset;
		}
		if(tempy - m_yoffset < -Screen.height * 0.5f)
		{
			tempy = -Screen.height * 0.5f + m_yoffset;
		}
		if(tempy + m_yoffset > Screen.height * 0.5f)
		{
			tempy = Screen.height * 0.5f - m_yoffset;
		}
		
		// Whole-unit coordinates at a fixed depth; the transform is written only when the position
		// changes.
		Vector3	p = new Vector3(Mathf.Round(tempx), Mathf.Round(tempy), -1100);
		if(p != transform.localPosition)
		{
			transform.localPosition = p;
		}
	}
}
