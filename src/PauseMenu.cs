/*
 * Builds the pause menu's buttons from the "pausemenu" data. A first pass counts the entries
 * visible in the current session mode and sizes the grid, and a second pass fills the grid's
 * controls in the same order.
 */
using System;
using UnityEngine;

public class PauseMenu : MonoBehaviour
{
	public void Refresh()
	{
		ControlGrid controlGrid = base.GetComponent<ControlGrid>();
		MenuDataStore.Menu menu = DataStoreManager.GetMenu("pausemenu");
		controlGrid.m_number = 0;
		foreach (MenuDataStore.Menu menu2 in menu.m_subMenus.Values)
		{
			// Entries tagged "singleplayer" are hidden in multiplayer and "multiplayer" ones in
			// single player. The second loop's filter must match this exactly, or buttons and
			// entries fall out of step.
			if (!menu2.m_item.m_options.Contains("singleplayer") || !SessionData.m_multiPlayer)
			{
				if (!menu2.m_item.m_options.Contains("multiplayer") || SessionData.m_multiPlayer)
				{
					controlGrid.m_number++;
				}
			}
		}
		controlGrid.Refresh();
		int num = 0;
		foreach (MenuDataStore.Menu menu3 in menu.m_subMenus.Values)
		{
			if (!menu3.m_item.m_options.Contains("singleplayer") || !SessionData.m_multiPlayer)
			{
				if (!menu3.m_item.m_options.Contains("multiplayer") || SessionData.m_multiPlayer)
				{
					IconBarButton component = controlGrid.m_controls[num++].GetComponent<IconBarButton>();
					component.m_fullId = menu3.m_item.m_menu + "-" + menu3.m_item.m_name;
					component.m_id = menu3.m_item.m_name;
					component.m_menuItem = menu3;
					component.m_checkbox.ForceChecked(false);
					component.Refresh();
				}
			}
		}
	}

	private void OnEnable()
	{
		this.Refresh();
	}
}
