using UnityEngine;

/// <summary>
/// Hint text of a control. The control under the pointer becomes the current tooltip; TooltipWindow
/// shows it after a delay, asking m_eventTarget (or this object) first to fill m_tooltipText by
/// m_eventName (or m_eventName + "Object" with the object set by SetObject).
/// </summary>
public class Tooltip : MonoBehaviour
{
	public string m_tooltipText;
	public string m_eventName = "OnShowTooltip";
	public GameObject m_eventTarget;
	public Texture m_texture;
	public UIWidget.Pivot m_align = UIWidget.Pivot.BottomRight;
	// Placed beside the control's collider instead of following the pointer
	public bool m_avoidCollider;

	public static Tooltip m_currentTooltip;
	public static object m_currentTooltipObject;
	public static long m_currentTooltipLong;
	public static long m_currentTooltipLong2;
	public static Material m_iconMaterial;

	void OnHover(bool isOver)
	{
		if (isOver) {
			m_currentTooltip = this;
			m_currentTooltipObject = null;
			m_currentTooltipLong = 0;
			m_currentTooltipLong2 = 0;
		} else if (m_currentTooltip == this) {
			m_currentTooltip = null;
		}
	}

	void OnDisable()
	{
		if (m_currentTooltip == this) {
			m_currentTooltip = null;
		}
	}

	/// <summary>
	/// The object the tooltip is about; ignored unless this is the current tooltip.
	/// </summary>
	public void SetObject(object o)
	{
		if (m_currentTooltip == this) {
			m_currentTooltipObject = o;
		}
	}

	public void SetLong(long value)
	{
		if (m_currentTooltip == this) {
			m_currentTooltipLong = value;
		}
	}

	public void SetLong2(long value)
	{
		if (m_currentTooltip == this) {
			m_currentTooltipLong2 = value;
		}
	}
}
