using System;
using UnityEngine;

/// <summary>
/// Label that shows the info tool's description of m_selectedObject at detail m_detail (0 name and
/// short info, 1 tooltip, 2 full info). Objects named in the text are links coloured [AaAbAc] by
/// their index; the link under the pointer is m_hoverObject, and a click selects it.
/// </summary>
public class InfoViewLabel : MonoBehaviour
{
	public UILabel m_label;
	public int m_detail;
	// Clipping panel of a scrolled list; a point outside its clip range hovers nothing.
	public UIPanel m_panel;

	[NonSerialized]
	public object m_selectedObject;
	[NonSerialized]
	public object m_hoverObject;

	private int m_hoverIndex = -1;
	private object[] m_links = new object[64];
	private InfoTool m_infoTool;

	public void Refresh()
	{
		if (m_infoTool == null) {
			GameObject tools = GameObject.FindGameObjectWithTag("PlayerTools");
			if (tools == null)
				return;
			m_infoTool = tools.GetComponent<InfoTool>();
		}
		Array.Clear(m_links, 0, m_links.Length);
		m_label.text = m_infoTool.FormatObjectInfo(m_selectedObject, m_detail, null, ref m_hoverObject, ref m_hoverIndex, m_links);
	}

	void LateUpdate()
	{
		// The described object changes while the game runs.
		Refresh();
	}

	void OnRaycastCollider(Vector3 position)
	{
		object link = null;
		int index = -1;
		Color c;
		if (InClipRange(position) && m_label.TestVertexColor(position, out c)) {
			// Link colours are A0-A3 in each channel: two bits of the index per channel.
			int r = Mathf.RoundToInt(c.r * 255.0f) - 0xA0;
			int g = Mathf.RoundToInt(c.g * 255.0f) - 0xA0;
			int b = Mathf.RoundToInt(c.b * 255.0f) - 0xA0;
			if (r >= 0 && r < 4 && g >= 0 && g < 4 && b >= 0 && b < 4) {
				index = r | (g << 2) | (b << 4);
				link = m_links[index];
			}
		}
		if (link == null)
			index = -1;
		if (link != m_hoverObject || index != m_hoverIndex) {
			m_hoverObject = link;
			m_hoverIndex = index;
			Refresh();
		}
	}

	void OnHover(bool isOver)
	{
		if (!isOver && m_hoverObject != null) {
			m_hoverObject = null;
			m_hoverIndex = -1;
			Refresh();
		}
	}

	void OnClick()
	{
		if (m_hoverObject != null && m_infoTool != null) {
			m_infoTool.SelectedObject = m_hoverObject;
		}
	}

	private bool InClipRange(Vector3 position)
	{
		if (m_panel == null || m_panel.clipRange.z <= 0.0f || m_panel.clipRange.w <= 0.0f)
			return true;
		Vector4 clip = m_panel.clipRange;
		Vector3 p = m_panel.transform.InverseTransformPoint(position);
		return Mathf.Abs(p.x - clip.x) <= clip.z * 0.5f && Mathf.Abs(p.y - clip.y) <= clip.w * 0.5f;
	}
}
