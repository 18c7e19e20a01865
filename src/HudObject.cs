/*
 * Tracks whether the mouse is over a HUD element, switching an optional widget between default and
 * hover colors, and clears the hover flag when the component is disabled.
 */
using UnityEngine;

public class HudObject : InstantiatedObject
{
	public UIWidget m_colorTarget;

	public Color m_defaultColor;

	public Color m_hoverColor;

	[System.NonSerialized]
	public GameObject m_gameObject;

	[System.NonSerialized]
	public bool m_isMouseOver;

	[System.NonSerialized]
	public Vector3 m_screenPos;

	[System.NonSerialized]
	public Vector3 m_screenPos2;

	/// <summary>
	/// Starts at six units wide and six high, with zero depth.
	/// </summary>
	[System.NonSerialized]
	public Vector3 m_screenSize = new Vector3(6f, 6f, 0f);

	private void OnHover(bool isOver)
	{
		m_isMouseOver = isOver;
		if (m_colorTarget != null)
		{
			m_colorTarget.color = (isOver ? m_hoverColor : m_defaultColor);
		}
	}

	private void OnDisable()
	{
		m_isMouseOver = false;
	}
}
