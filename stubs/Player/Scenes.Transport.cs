// The scene table, continued: what the Game and Editor scene files and the prefabs hold for the
// transport jobs: the tools, the icon bar's submenus, the line bar, the selection panel of lines,
// depots and stops, the vehicle shop and the timetable dialog, and the world's own prefabs.
using System.Collections.Generic;
using StandIn;
using UnityEngine;

public static partial class Scenes
{
	static partial void RegisterTransport()
	{
		// The world's prefabs lie on the layers that the tools' rays look at.
		Also(typeof(RoadBaseObject), delegate(Component c) { c.gameObject.layer = LayerMask.NameToLayer("Roads"); });
		Also(typeof(StopObject), delegate(Component c) { c.gameObject.layer = LayerMask.NameToLayer("Roads"); });
		Also(typeof(BuildingObject), delegate(Component c) { c.gameObject.layer = LayerMask.NameToLayer("Buildings"); });
		Also(typeof(PropObject), delegate(Component c) { c.gameObject.layer = LayerMask.NameToLayer("Props"); });
		Also(typeof(HudObject), Hud);
		// A line is drawn as a ribbon that shows when the mouse is over it, on the layer of the
		// markers that the tools' rays pick first.
		Also(typeof(LineObject), delegate(Component c) { c.gameObject.AddComponent<HudObject>(); c.gameObject.layer = LayerMask.NameToLayer("HUD"); });
		Also(typeof(LineArea), delegate(Component c) { Grid(((LineArea)c).m_controlGrid, "item", typeof(Button), typeof(LineItem)); Tip(c, "m_tooltip", ((LineArea)c).m_icon, null); });
		Also(typeof(LineItem), LineItem);
		Also(typeof(SelectionPanelItem), delegate(Component c)
		{
			// The row's delete button sells its vehicle or removes its stop; the tooltips tell
			// the price and what the row's object is.
			SelectionPanelItem item = (SelectionPanelItem)c;
			Press(item.m_deleteButton, c, "OnDeletePress");
			Tip(c, "m_deleteTooltip", item.m_deleteButton, "OnDeleteTooltip");
			Tip(c, "m_itemTooltip", item.m_mainLabel, null);
		});
		Also(typeof(VehicleShopDialog), VehicleShop);
		Also(typeof(VehicleShopItem), delegate(Component c) { Check(((VehicleShopItem)c).m_checkBox, c, "OnSelectVehicle", null); });
		Also(typeof(TimetableItem), TimetableTab);
		AddLink("Game", LinkedTransport);
	}

	/// <summary>The tools wait switched off until one is chosen; in a game they are chosen from
	/// the icon bar, not from the editor's tool window. The bar's tools and transport menus open
	/// their submenus; the transport menu opens the line bar, which starts hidden and lists the
	/// lines, depots, stops and vehicles in a grid.</summary>
	private static void LinkedTransport(List<GameObject> roots)
	{
		GameObject tools = roots.Find(delegate(GameObject go) { return go.name == "PlayerTools"; });
		foreach (ToolBase tool in tools.GetComponents<ToolBaseAnchored>())
			tool.enabled = false;
		tools.GetComponent<ToolsController>().m_showToolWindow = false;
		Transform hud = roots.Find(delegate(GameObject go) { return go.name == "GameHUD"; }).transform;
		GameObject lineBar = hud.Find("LineBar").gameObject;
		lineBar.AddComponent<BoxCollider>();
		Grid(lineBar.AddComponent<ControlGrid>(), "area", typeof(LineArea));
		lineBar.active = false;
		hud.Find("Transport").GetComponent<IconBarButton>().panel = lineBar;
		foreach (string name in new string[] { "Tools", "Transport" })
		{
			IconBarButton button = hud.Find(name).GetComponent<IconBarButton>();
			if (button.m_parentMenu != null)
				Object.DestroyImmediate(button.m_parentMenu.gameObject);
			button.m_parentMenu = null;
			SubMenus(button.m_subMenu, button.transform, 1);
		}
		tools.GetComponent<InfoTool>().m_lineBar = lineBar.GetComponent<LineBar>();
	}

	/// <summary>A marker over a stop, depot or vehicle: a background sprite coloured by the
	/// marker and a label, on the layer that the line tool's ray picks.</summary>
	private static void Hud(Component c)
	{
		HudObject hud = (HudObject)c;
		hud.gameObject.layer = LayerMask.NameToLayer("HUD");
		hud.gameObject.AddComponent<BoxCollider>().size = new Vector3(24f, 24f, 1f);
		if (hud.m_colorTarget != null)
			Object.DestroyImmediate(hud.m_colorTarget.gameObject);
		hud.m_colorTarget = Child(hud, "background", typeof(UISprite)).GetComponent<UISprite>();
		Child(hud, "label", typeof(UILabel));
	}

	/// <summary>The submenus of an icon bar button, three deep: each a grid of menu buttons,
	/// hidden until a button opens it; the next one lies beside it, not in it, so that opening
	/// one does not open the next.</summary>
	private static void SubMenus(IconBarSubMenu menu, Transform button, int level)
	{
		menu.gameObject.active = false;
		ControlGrid grid = menu.GetComponent<ControlGrid>() ?? menu.gameObject.AddComponent<ControlGrid>();
		Grid(grid, "button", typeof(BoxCollider), typeof(Checkbox), typeof(IconBarButton));
		// A submenu's entries are options: the one chosen lets go of the one chosen before; an
		// entry opens no panel of its own.
		grid.m_prefab.GetComponent<Checkbox>().option = true;
		Link(grid.m_prefab.GetComponent<IconBarButton>(), "panel", null);
		if (menu.m_subMenu != null && menu.m_subMenu.transform.parent == menu.transform)
			Object.DestroyImmediate(menu.m_subMenu.gameObject);
		menu.m_subMenu = null;
		if (level == 3)
			return;
		menu.m_subMenu = Child(button, "subMenu" + (level + 1), typeof(IconBarSubMenu)).GetComponent<IconBarSubMenu>();
		SubMenus(menu.m_subMenu, button, level + 1);
	}

	/// <summary>A row of a line bar's list: a button that selects the row's object (or creates a
	/// line, or opens the vehicle shop) and a check that shows it on the map.</summary>
	private static void LineItem(Component c)
	{
		LineItem item = (LineItem)c;
		item.GetComponent<Button>().m_target = item.gameObject;
		// The row's area is the one whose list shows it.
		if (item.m_lineArea != null)
			Object.DestroyImmediate(item.m_lineArea.gameObject);
		Check(item.m_visibleCheck, item, "OnVisiblePress", null);
	}

	/// <summary>The vehicle shop: a grid of the vehicles to choose from, and how many to buy.</summary>
	private static void VehicleShop(Component c)
	{
		VehicleShopDialog shop = (VehicleShopDialog)c;
		Grid(shop.m_vehicleGrid, "vehicle", typeof(BoxCollider), typeof(VehicleShopItem));
		shop.m_quantityEdit.m_min = 1;
		shop.m_quantityEdit.m_max = 10;
		shop.m_quantityEdit.m_value = 1;
		shop.m_quantityEdit.m_event = "OnQuantityChange";
		// Too little money for the purchase is told in the error dialog.
		shop.m_errorDialog = Prefab<ErrorDialog>("errorDialog");
	}

	/// <summary>A tab of the timetable dialog: one of a group of checks, and a button that
	/// switches to its timetable.</summary>
	private static void TimetableTab(Component c)
	{
		TimetableItem tab = (TimetableItem)c;
		if (tab.m_checkbox != null && tab.m_checkbox.gameObject != tab.gameObject)
			Object.DestroyImmediate(tab.m_checkbox.gameObject);
		tab.m_checkbox = tab.GetComponent<Checkbox>() ?? tab.gameObject.AddComponent<Checkbox>();
		tab.m_checkbox.option = true;
		(tab.GetComponent<Button>() ?? tab.gameObject.AddComponent<Button>()).m_target = tab.gameObject;
	}

	/// <summary>What a prefab holds besides what another part of the table gives it.</summary>
	private static void Also(System.Type type, System.Action<Component> prefab)
	{
		System.Action<Component> other;
		if (s_prefabs.TryGetValue(type, out other))
			s_prefabs[type] = delegate(Component c) { other(c); prefab(c); };
		else
			s_prefabs[type] = prefab;
	}

	/// <summary>The grid prefabs being made: a control that links back to its list (a line bar's
	/// row to its area) holds a blank one.</summary>
	private static readonly List<string> s_grids = new List<string>();

	/// <summary>A grid whose controls are made from a prefab with these components.</summary>
	private static void Grid(ControlGrid grid, string name, params System.Type[] components)
	{
		string kind = components[components.Length - 1].Name;
		if (s_grids.Contains(kind))
			return;
		s_grids.Add(kind);
		try
		{
			grid.m_prefab = Placeholders.Prefab(name, components);
			grid.m_number = 0;
		}
		finally
		{
			s_grids.Remove(kind);
		}
	}

	/// <summary>A check whose changes call the owner's handler, with a label of its name.</summary>
	private static void Check(Checkbox check, Component owner, string handler, string parameter)
	{
		check.eventReceiver = owner.gameObject;
		check.functionName = handler;
		check.parameter = parameter ?? string.Empty;
		if (check.GetComponentsInChildren<UILabel>().Length == 0)
			Child(check, "label", typeof(UILabel)).GetComponent<UILabel>().text = check.name.Replace("Button", string.Empty).Replace("Check", string.Empty).ToLowerInvariant();
	}

	/// <summary>A button that calls the owner's handler.</summary>
	private static void Press(Button button, Component owner, string handler)
	{
		button.m_target = owner.gameObject;
		button.m_event = handler;
	}

	private static GameObject Child(Component parent, string name, System.Type component)
	{
		GameObject child = new GameObject(name);
		child.transform.parent = parent.transform;
		child.AddComponent(component);
		return child;
	}
}
