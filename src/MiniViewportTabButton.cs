/*
 * A tab button that swaps its sprite between normal, hover and pressed, and shows or hides an
 * associated panel when activated. Hover does nothing while the tab is checked, so the pressed
 * sprite stays in place.
 */
using System;

using UnityEngine;

[ExecuteInEditMode]
public class MiniViewportTabButton : MonoBehaviour
{
	public UISprite target;
	public String normalSprite;
	public String hoverSprite;
	public String pressedSprite;
	public GameObject panel;
	
	private bool m_checked;
	
	void Start()
	{
		if (target == null) {
			// Falls back to the first child sprite when no target was assigned.
			target = GetComponentInChildren<UISprite>();
		}
	}
	
	void OnHover(bool isOver)
	{
		if (target != null && !m_checked) {
			target.spriteName = isOver ? hoverSprite : normalSprite;
		}
	}
	
	void OnActivate(bool ischecked)
	{
		m_checked = ischecked;
		if (target != null) {
			target.spriteName = m_checked ? pressedSprite : normalSprite;
		}
		if (panel != null) {
			panel.gameObject.SetActiveRecursively(m_checked);
		}
	}
}
