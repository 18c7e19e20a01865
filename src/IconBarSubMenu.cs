/*
 * Builds a grid of icon-bar buttons from a menu node's child entries, skipping entries whose store
 * item the player doesn't own, and links each button back to this menu and to the shared submenu.
 * Refresh makes three passes over the children with the same ownership filter, so the running
 * index stays aligned with the grid's controls: it counts, fills in button data, then sets
 * checkboxes and activates. It runs on every enable, and disabling this menu deactivates its
 * submenu.
 */
using UnityEngine;

using System;
using System.Collections.Generic;

public class IconBarSubMenu : MonoBehaviour
{
	[NonSerialized]
	public MenuDataStore.Menu m_buttons;
	[NonSerialized]
	public string m_id;
	public IconBarSubMenu m_parentMenu;
	public IconBarSubMenu m_subMenu;
	public GameObject m_panel;
	
	public void Refresh()
	{
		if (m_buttons == null)
			return;

		// Count buttons
		ControlGrid controlGrid = GetComponent<ControlGrid>();

		controlGrid.m_number = 0;
		foreach (KeyValuePair<string, MenuDataStore.Menu> pair in m_buttons.m_subMenus)
		{
			// Entries without an item are always shown. The same test is repeated in both later
			// passes so that index i matches control i.
			if (pair.Value.m_item != null && !Singleton<PigsManager>.instance.OwnItem(pair.Value.m_item.m_storeItem, pair.Value.m_item.m_dlcApp))
				continue;

			controlGrid.m_number++;
		}

		// Draw buttons
		controlGrid.Refresh();

		// Apply button data
		int i = 0;

		bool somethingIsSelected = false;
		foreach (KeyValuePair<string, MenuDataStore.Menu> pair in m_buttons.m_subMenus)
		{
			if (pair.Value.m_item != null && !Singleton<PigsManager>.instance.OwnItem(pair.Value.m_item.m_storeItem, pair.Value.m_item.m_dlcApp))
				continue;

			IconBarButton button = controlGrid.m_controls[i].GetComponent<IconBarButton>();
            
			button.m_parentMenu = this;
			button.m_subMenu = m_subMenu;
			button.m_fullId = m_id + "-" + pair.Key;
			button.m_id = pair.Key;
			button.m_menuItem = pair.Value;

			if (pair.Value.m_item != null)
			{
				button.m_action = pair.Value.m_item.m_action;
			}
			
			button.Refresh();

			if (pair.Value.m_selected)
			{
				somethingIsSelected = true;
			}

			i++;
		}

		i = 0;
		foreach (KeyValuePair<string, MenuDataStore.Menu> pair in m_buttons.m_subMenus)
		{
			if (pair.Value.m_item != null && !Singleton<PigsManager>.instance.OwnItem(pair.Value.m_item.m_storeItem, pair.Value.m_item.m_dlcApp))
				continue;

			IconBarButton button = controlGrid.m_controls[i].GetComponent<IconBarButton>();

			// If no visible entry was selected and a panel is set, the first visible entry is
			// marked selected in the menu data itself, so the choice persists after this refresh.
			if(!somethingIsSelected && m_panel != null)
			{
				pair.Value.m_selected = true;
				somethingIsSelected = true;
			}


			// Only entries without an item may end up with no option checked.
			button.m_checkbox.optionCanBeNone = (pair.Value.m_item == null);
			button.m_checkbox.ForceChecked(pair.Value.m_selected);

			// Need to call something
			button.OnActivate(pair.Value.m_selected);

			// Selected entries that carry an item are also sent their action name as a message,
			// with the item as argument.
			if (pair.Value.m_selected && pair.Value.m_item != null)
				button.gameObject.SendMessage(pair.Value.m_item.m_action, pair.Value.m_item, SendMessageOptions.DontRequireReceiver);

			i++;
		}
	}

	/// <summary>
	/// Linear search by short id over the grid's controls. Returns null when no button matches.
	/// </summary>
	public IconBarButton FindButton(string id)
	{
		ControlGrid controlGrid = GetComponent<ControlGrid>();

		foreach (GameObject o in controlGrid.m_controls)
		{
			IconBarButton button = o.GetComponent<IconBarButton>();

			if (button.m_id == id)
				return button;
		}

		return null;
	}

	public void OnDisable()
	{
		// Clean after self

		if (m_subMenu != null)
			m_subMenu.gameObject.SetActiveRecursively(false);
	}

	public void OnEnable()
	{
		Refresh();
	}
}
