/*
 * Connects the game area's hover and tooltip events to the tools controller. Hovering turns the
 * tools' mouse input on or off, and tooltip requests ask the current tool for text unless
 * m_showTooltips is false.
 */
using UnityEngine;

[ExecuteInEditMode]
public class GameAreaController : MonoBehaviour {
	public ToolsController m_toolsController;
	private Tooltip m_tooltip;
	public bool m_showTooltips = true;
	
	void Awake() {
		m_tooltip = GetComponent<Tooltip>();
		
		if(m_toolsController != null) {
			m_toolsController.m_tooltip = m_tooltip;
		}
	}
	
	void OnHover(bool isOver) {
		if(m_toolsController != null) {
			m_toolsController.m_enableMouseInput = isOver;
		}
	}
	
	void OnShowTooltipObject(object o) {
		if(m_tooltip != null) {
			m_tooltip.m_tooltipText = m_showTooltips ? m_toolsController.currentTool.GetToolTip(o, Tooltip.m_iconMaterial) : null;
		}
	}
	
	void OnShowTooltip() {
		if(m_tooltip != null) {
			m_tooltip.m_tooltipText = m_showTooltips ? m_toolsController.currentTool.GetToolTip(null, Tooltip.m_iconMaterial) : null;
		}
	}
}
