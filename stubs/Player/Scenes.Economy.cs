// The scene table, continued: the company bar, the views bar, the petition bar and the selection
// panel of the Game scene, with the toolbar buttons that open them, as the scene file holds them.
using System.Collections.Generic;
using StandIn;
using UnityEngine;

public static partial class Scenes
{
	static partial void RegisterEconomy()
	{
		// The bars open from the toolbar; the petition bar lists its petitions in a grid.
		Hud("CompanyBar").Active = false;
		Hud("ViewBar").Active = false;
		Grow(Hud("PetitionBar"), typeof(ControlGrid));
		Grow(Hud("PetitionBar"), typeof(BoxCollider));
		Grow(Hud("Company"), typeof(Checkbox));
		Grow(Hud("Views"), typeof(Checkbox));
		System.Action<List<GameObject>> game;
		s_links.TryGetValue("Game", out game);
		s_links["Game"] = delegate(List<GameObject> roots)
		{
			if (game != null)
				game(roots);
			LinkedEconomy(roots);
		};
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
		};
		s_prefabs[typeof(PetitionBar)] = delegate(Component c) { c.GetComponent<ControlGrid>().m_prefab = Row(typeof(PetitionItem)); };
		s_prefabs[typeof(TicketPriceRow)] = delegate(Component c)
		{
			// The master edit moves all the row's prices by its change from 1000.
			TicketPriceRow row = (TicketPriceRow)c;
			row.m_masterEdit.m_event = "OnMasterChange";
			row.m_masterEdit.m_value = 1000;
		};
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

	/// <summary>A grid of rows on an area of a bar.</summary>
	private static ControlGrid Grid(GameObject area, System.Type row)
	{
		ControlGrid grid = area.AddComponent<ControlGrid>();
		grid.m_prefab = Row(row);
		return grid;
	}

	/// <summary>The prefab of a grid's row: a control of the given type, its size in its collider.</summary>
	private static GameObject Row(System.Type row)
	{
		return Placeholders.Prefab(row.Name, new System.Type[] { typeof(BoxCollider), row });
	}

	private static void LinkedEconomy(List<GameObject> roots)
	{
		Transform hud = roots[6].transform;
		Transform subMenu = hud.Find("SubMenu");
		if (subMenu == null)
		{
			GameObject go = new GameObject("SubMenu");
			go.transform.parent = hud;
			go.SetActive(false);
			GameObject prefab = Placeholders.Prefab("SubMenuButton", new System.Type[] { typeof(BoxCollider), typeof(Checkbox), typeof(IconBarButton) });
			prefab.GetComponent<IconBarButton>().m_checkbox = prefab.GetComponent<Checkbox>();
			go.AddComponent<ControlGrid>().m_prefab = prefab;
			go.AddComponent<IconBarSubMenu>();
			subMenu = go.transform;
		}
		foreach (string name in new string[] { "Company", "Views" })
		{
			IconBarButton button = hud.Find(name).GetComponent<IconBarButton>();
			button.m_checkbox = button.GetComponent<Checkbox>();
			button.m_checkbox.startsChecked = false;
			button.m_subMenu = subMenu.GetComponent<IconBarSubMenu>();
			button.panel = hud.Find(name == "Company" ? "CompanyBar" : "ViewBar").gameObject;
		}
		// The tutorial watches the bars themselves.
		TutorialBar tutorial = hud.Find("TutorialBar").GetComponent<TutorialBar>();
		Relink(ref tutorial.m_companyBar, hud.Find("CompanyBar").GetComponent<CompanyBar>());
		Relink(ref tutorial.m_viewBar, hud.Find("ViewBar").GetComponent<ViewBar>());
		Relink(ref tutorial.m_petitionBar, hud.Find("PetitionBar").GetComponent<PetitionBar>());
	}

	/// <summary>A field that the scene file links to another object of the scene: the blank
	/// placeholder made for it goes.</summary>
	private static void Relink<T>(ref T field, T target) where T : Component
	{
		if (field != null && field != target)
			Object.DestroyImmediate(field.gameObject);
		field = target;
	}
}
