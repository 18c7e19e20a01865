using System;
using UnityEngine;

/// <summary>
/// The large map window opened by the side panel's map button; m_minimapArea is its map.
/// </summary>
public class MapPanel : DialogWindow
{
	public MiniMapArea m_minimapArea;

	[NonSerialized]
	private MiniViewport m_miniViewport;

	public MapPanel CreateInstance(MiniViewport miniViewport)
	{
		MapPanel panel = (MapPanel)CreateInstance();
		panel.m_miniViewport = miniViewport;
		return panel;
	}

	void OnClose()
	{
		// Closed by its own button: the side panel forgets it and its map button is released.
		if (m_miniViewport != null && m_miniViewport.m_mapPanel == this) {
			m_miniViewport.m_mapPanel = null;
			m_miniViewport.m_mapButton.isChecked = false;
		}
		Destroy(gameObject);
	}
}
