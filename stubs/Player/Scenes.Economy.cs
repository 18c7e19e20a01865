// The scene table, continued: the company bar, the views bar, the petition bar and the selection
// panel of the Game scene, with the toolbar buttons that open them, as the scene file holds them.
using System.Collections.Generic;
using StandIn;
using UnityEngine;

public static partial class Scenes
{
	static partial void RegisterEconomy()
	{
		// The bars open from the toolbar (awake from the scene's start, their buttons hide them as
		// they start); the petition bar lists its petitions in a grid.
		Grow(Hud("PetitionBar"), typeof(ControlGrid));
		Grow(Hud("PetitionBar"), typeof(BoxCollider));
		Grow(Hud("Company"), typeof(Checkbox));
		Grow(Hud("Views"), typeof(Checkbox));
		s_referenceFields.AddRange(new string[] { "TutorialBar.m_companyBar", "TutorialBar.m_viewBar", "TutorialBar.m_petitionBar", "ViewBar.m_panelContainer", "GraphItem.m_viewBar", "PetitionBar.m_miniViewport", "InfoTool.m_lineBar", "InfoTool.m_transportButton" });
		AddLink("Game", LinkedEconomy);
		s_prefabs[typeof(CompanyBar)] = delegate(Component c)
		{
			CompanyBar bar = (CompanyBar)c;
			// Each page lists its rows in a grid.
			Grid(bar.m_cashflowArea, typeof(CashflowRow));
			Grid(bar.m_ticketArea, typeof(TicketPriceRow));
			Grid(bar.m_wagesArea, typeof(WagesRow));
			bar.m_loansGrid.m_prefab = Row(typeof(LoanRow));
			// The loan page: a new loan's amount and its weeks, under the loans area.
			foreach (Component part in new Component[] { bar.m_loansGrid, bar.m_loanAmountEdit, bar.m_loanDurationEdit, bar.m_loanInfoLabel, bar.m_takeLoanButton })
				part.transform.parent = bar.m_loansArea.transform;
			bar.m_loanAmountEdit.m_event = "OnLoanChange";
			bar.m_loanAmountEdit.m_min = 1000000;
			bar.m_loanAmountEdit.m_max = 100000000;
			bar.m_loanAmountEdit.m_interval = 1000000;
			bar.m_loanAmountEdit.m_value = 1000000;
			bar.m_loanDurationEdit.m_event = "OnLoanChange";
			bar.m_loanDurationEdit.m_min = 1;
			bar.m_loanDurationEdit.m_max = 520;
			bar.m_loanDurationEdit.m_value = 52;
			// A refused loan is told in the error dialog.
			bar.m_errorDialog = Prefab<ErrorDialog>("errorDialog");
		};
		s_prefabs[typeof(ViewBar)] = delegate(Component c)
		{
			ViewBar bar = (ViewBar)c;
			bar.m_keepActiveCheck.startsChecked = false;
			// The map data page: three areas, each a legend over a grid of filter checkboxes.
			GameObject area = Placeholders.Prefab("MapdataArea", new System.Type[] { typeof(BoxCollider), typeof(MapdataArea), typeof(ControlGrid) });
			area.GetComponent<ControlGrid>().m_prefab = Row(typeof(MapdataItem), typeof(Checkbox));
			bar.m_mapdataArea.AddComponent<ControlGrid>().m_prefab = area;
			// The graphs page: a button per graph, and the choice of city or company graphs.
			Grid(bar.m_graphsArea, typeof(GraphItem), typeof(Button));
			Option(bar, bar.m_graphsArea.transform, "cityGraphs", "OnCityGraphs", true).text = "City";
			Option(bar, bar.m_graphsArea.transform, "companyGraphs", "OnCompanyGraphs", false).text = "Company";
			// The companies page: a row per company, with room for its players; a player's kick
			// checkbox votes through its player.
			CompaniesRow row = Grid(bar.m_companiesArea, typeof(CompaniesRow)).m_prefab.GetComponent<CompaniesRow>();
			row.m_players = new CompaniesPlayer[4];
			for (int i = 0; i < row.m_players.Length; i++)
			{
				row.m_players[i] = Prefab<CompaniesPlayer>("player");
				row.m_players[i].transform.parent = row.transform;
				row.m_players[i].m_kickButton.eventReceiver = row.m_players[i].gameObject;
				row.m_players[i].m_kickButton.functionName = "OnKickPlayer";
			}
		};
		s_prefabs[typeof(GraphPanel)] = delegate(Component c)
		{
			// The span of a graph: a day, a week or a month.
			string[] spans = { "Day", "Week", "Month" };
			for (int i = 0; i < spans.Length; i++)
				Option(c, c.transform, spans[i].ToLowerInvariant() + "Button", "On" + spans[i] + "Button", i == ((GraphPanel)c).m_timeMode);
		};
		s_prefabs[typeof(GraphItem)] = delegate(Component c) { c.GetComponent<Button>().m_target = c.gameObject; };
		s_prefabs[typeof(MapdataItem)] = delegate(Component c)
		{
			MapdataItem item = (MapdataItem)c;
			item.m_checkbox = c.GetComponent<Checkbox>();
			item.m_checkbox.option = true;
		};
		s_prefabs[typeof(SelectionPanel)] = delegate(Component c)
		{
			// An object's window: its name, its full info, pages of items and its action buttons.
			SelectionPanel panel = (SelectionPanel)c;
			panel.m_infoLabel.m_detail = 2;
			panel.m_itemGrid.m_prefab = Row(typeof(SelectionPanelItem));
			string[] pages = { "info", "passengers", "stops", "vehicles", "vehicles1", "vehicles2", "vehicles3", "residents", "workers" };
			Checkbox[] pageButtons = { panel.m_infoButton, panel.m_passengersButton, panel.m_stopsButton, panel.m_vehiclesButton, panel.m_vehicles1Button, panel.m_vehicles2Button, panel.m_vehicles3Button, panel.m_residentsButton, panel.m_workersButton };
			for (int i = 0; i < pages.Length; i++)
			{
				Toggle(pageButtons[i], panel, "OnPageClick");
				pageButtons[i].parameter = pages[i];
				pageButtons[i].option = true;
				pageButtons[i].startsChecked = i == 0;
			}
			Toggle(panel.m_editButton, panel, "OnEditClick");
			Toggle(panel.m_buyButton, panel, "OnBuyClick");
			Toggle(panel.m_addButton, panel, "OnAddClick");
			Toggle(panel.m_timetableButton, panel, "OnTimetableClick");
			Toggle(panel.m_deleteButton, panel, "OnDeleteClick");
			Toggle(panel.m_centerButton, panel, "OnCenterClick");
			Toggle(panel.m_depotButton, panel, "OnChangeDepotClick");
			// The depot button opens its dropdown of the depots a vehicle can move to.
			DropdownBox depots = panel.m_depotButton.GetComponent<DropdownBox>();
			depots.m_target = panel.gameObject;
			depots.m_action = "OnDepotChange";
			Toggle(panel.m_activeButton, panel, "OnActivatePress");
			Toggle(panel.m_visibleButton, panel, "OnVisiblePress");
			// The buttons that the tutorial points at go by the names it looks for.
			panel.m_addButton.name = "Add Button";
			panel.m_buyButton.name = "Buy Button";
			panel.m_timetableButton.name = "Timetable Button";
			// A link in the info text tells of its object.
			Tip(panel, "m_linkTooltip", panel.m_infoLabel, "OnLinkTooltip");
		};
		// A list of objects: a checkbox row each, with the object's name.
		s_prefabs[typeof(ObjectPanel)] = delegate(Component c) { ((ObjectPanel)c).m_controlGrid.m_prefab = Row(typeof(InfoViewLabel), typeof(Checkbox)); };
		s_prefabs[typeof(TimetableDialog)] = delegate(Component c)
		{
			// Tabs for the line's timetables, and a row of hours for each group of days.
			TimetableDialog dialog = (TimetableDialog)c;
			dialog.m_timetablesGrid.m_prefab = Row(typeof(TimetableItem));
			dialog.m_dayGrid.m_prefab = Row(typeof(TimetableDay));
			Wire(dialog, "preferDropdown", "OnSizeChange");
			Wire(dialog, "copyDropdown", "OnCopySelected");
			dialog.m_intervalEdit.name = "Interval Edit";
			// Its buttons fill in the default timetable, or the one of the line chosen to copy.
			AddButton(dialog, "Default", "OnLoadDefault");
			AddButton(dialog, "Copy", "OnCopyTimetable");
		};
		s_prefabs[typeof(TimetableDay)] = delegate(Component c) { ((TimetableDay)c).m_hourGrid.m_prefab = Row(typeof(TimetableHour)); };
		s_prefabs[typeof(PetitionPanel)] = delegate(Component c)
		{
			PetitionPanel panel = (PetitionPanel)c;
			Label(panel.m_okButton, "OK");
			Label(panel.m_rejectButton, "Reject");
			Label(panel.m_closeButton, "Close");
		};
		s_prefabs[typeof(StatusBar)] = delegate(Component c)
		{
			// The money and reputation figures tell more in their tooltips.
			StatusBar bar = (StatusBar)c;
			bar.m_moneyTooltip.m_eventTarget = bar.gameObject;
			bar.m_moneyTooltip.m_eventName = "OnMoneyTooltip";
			bar.m_reputationTooltip.m_eventTarget = bar.gameObject;
			bar.m_reputationTooltip.m_eventName = "OnReputationTooltip";
		};
		s_prefabs[typeof(PetitionBar)] = delegate(Component c) { c.GetComponent<ControlGrid>().m_prefab = Row(typeof(PetitionItem)); };
		s_prefabs[typeof(TicketPriceRow)] = delegate(Component c)
		{
			// The master edit moves all the row's prices by its change from 1000.
			TicketPriceRow row = (TicketPriceRow)c;
			row.m_masterEdit.m_event = "OnMasterChange";
			row.m_masterEdit.m_value = 1000;
			Tip(row, "m_tooltip", row, null);
		};
		s_prefabs[typeof(WagesRow)] = delegate(Component c) { Tip(c, "m_tooltip", c, null); };
	}

	/// <summary>A child of the Game scene's GameHUD in the table.</summary>
	private static RootSpec Hud(string name)
	{
		foreach (RootSpec root in Engine.Scenes["Game"])
		{
			if (root.Name != "GameHUD")
				continue;
			foreach (RootSpec child in root.Children)
			{
				if (child.Name == name)
					return child;
			}
		}
		return null;
	}

	/// <summary>Adds a component to a scene object of the table unless it has one.</summary>
	private static void Grow(RootSpec spec, System.Type type)
	{
		foreach (System.Type t in spec.Components)
		{
			if (type.IsAssignableFrom(t))
				return;
		}
		List<System.Type> components = new List<System.Type>(spec.Components);
		components.Insert(0, type);
		spec.Components = components.ToArray();
	}

	/// <summary>A toggle button of a window: each change is sent to the window's handler.</summary>
	private static void Toggle(Checkbox button, Component window, string handler)
	{
		button.eventReceiver = window.gameObject;
		button.functionName = handler;
		button.startsChecked = false;
		Label(button, button.name.Replace("Button", string.Empty));
	}

	/// <summary>One of a group of option buttons of a window: the one chosen is sent to the
	/// window's handler. Its caption is its label.</summary>
	private static UILabel Option(Component window, Transform parent, string name, string handler, bool chosen)
	{
		GameObject go = new GameObject(name);
		go.transform.parent = parent;
		go.AddComponent<BoxCollider>();
		Checkbox check = go.AddComponent<Checkbox>();
		Toggle(check, window, handler);
		check.option = true;
		check.startsChecked = chosen;
		return go.GetComponent<UILabel>();
	}

	/// <summary>What a button shows: its icon's name.</summary>
	private static void Label(Component button, string text)
	{
		button.gameObject.AddComponent<UILabel>().text = text;
	}

	/// <summary>The tooltip of an owner's field, on the control that a user hovers, in place of
	/// the blank one; it asks the owner's handler for its text (by default OnShowTooltip).</summary>
	private static void Tip(Component owner, string field, Component control, string handler)
	{
		Tooltip tip = control.gameObject.AddComponent<Tooltip>();
		tip.m_eventTarget = owner.gameObject;
		if (handler != null)
			tip.m_eventName = handler;
		Link(owner, field, tip);
	}

	/// <summary>A grid of rows on an area of a bar.</summary>
	private static ControlGrid Grid(GameObject area, System.Type row, params System.Type[] with)
	{
		ControlGrid grid = area.AddComponent<ControlGrid>();
		grid.m_prefab = Row(row, with);
		return grid;
	}

	/// <summary>The prefab of a grid's row: a control of the given type with the others, its size
	/// in its collider.</summary>
	private static GameObject Row(System.Type row, params System.Type[] with)
	{
		List<System.Type> components = new List<System.Type> { typeof(BoxCollider) };
		components.AddRange(with);
		components.Add(row);
		return Placeholders.Prefab(row.Name, components.ToArray());
	}

	private static void LinkedEconomy(List<GameObject> roots)
	{
		Transform hud = roots[6].transform;
		// Each button opens its bar with a menu of the bar's pages.
		foreach (string name in new string[] { "Company", "Views" })
		{
			IconBarButton button = hud.Find(name).GetComponent<IconBarButton>();
			button.m_checkbox = button.GetComponent<Checkbox>();
			button.m_checkbox.startsChecked = false;
			button.panel = hud.Find(name == "Company" ? "CompanyBar" : "ViewBar").gameObject;
			GameObject menu = new GameObject(name + "Menu");
			menu.transform.parent = hud;
			menu.SetActive(false);
			GameObject prefab = Placeholders.Prefab("SubMenuButton", new System.Type[] { typeof(BoxCollider), typeof(Checkbox), typeof(IconBarButton) });
			prefab.GetComponent<IconBarButton>().m_checkbox = prefab.GetComponent<Checkbox>();
			menu.AddComponent<ControlGrid>().m_prefab = prefab;
			button.m_subMenu = menu.AddComponent<IconBarSubMenu>();
		}
		// The tutorial watches the bars themselves; graph windows open in their own layer.
		TutorialBar tutorial = hud.Find("TutorialBar").GetComponent<TutorialBar>();
		tutorial.m_companyBar = hud.Find("CompanyBar").GetComponent<CompanyBar>();
		tutorial.m_viewBar = hud.Find("ViewBar").GetComponent<ViewBar>();
		tutorial.m_petitionBar = hud.Find("PetitionBar").GetComponent<PetitionBar>();
		tutorial.m_viewBar.m_panelContainer = GameObject.FindWithTag("GraphWindows");
		tutorial.m_petitionBar.m_miniViewport = hud.Find("MiniViewport").GetComponent<MiniViewport>();
		// The info tool opens the line bar through the transport button.
		InfoTool info = roots[5].GetComponent<InfoTool>();
		info.m_lineBar = hud.Find("LineBar").GetComponent<LineBar>();
		info.m_transportButton = hud.Find("Transport").GetComponent<IconBarButton>();
	}
}
