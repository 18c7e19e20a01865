using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Each item is filed under m_menu, then optional m_subMenu1 and m_subMenu2, keyed by m_name.
/// </summary>
public class MenuDataStore : DataStore
{	
	public MenuItemInfo[] m_menuItemInfo;

	[System.Serializable]
	public class MenuItemInfo
	{	

		public string m_menu;
		public string m_subMenu1;
		public string m_subMenu2;

		public string m_name;
		public string m_action;
		public string m_object;
        public string m_options; // ok this is a bit horrid but it fixes the serialisation issues

		public int m_tutorialState;

		public GameObject m_gameObject;
		public Texture2D m_texture;

		// STEAM
		public string m_storeItem;

		// MAIN MENU
		public int m_dlcApp;

	}

	/// <summary>
	/// Tree node: a leaf has m_item set; a branch has only m_subMenus, which stays null until a
	/// child is added.
	/// </summary>
	public class Menu
	{
		public MenuItemInfo			m_item;
		public bool					m_selected;
		public Material				m_material;

		public Dictionary<string,Menu> m_subMenus;
	}


}
