using StandIn;
using UnityEngine;
using Xunit;

public class StartTests
{
	[Fact]
	public void StartShowsTheLanguageDialogThenRefusesAndQuits()
	{
		Isolated.Run(typeof(StartTests), nameof(StartBody));
	}

	private static void StartBody()
	{
		Game.Boot();
		Game.Until(delegate { return Game.Screen.Contains("languageDialog(Clone)/languagesArea/prefab(Clone): English"); }, 600, "the language dialog on a first run");
		// The Console's key opens nothing unless its setting enables it.
		Game.Do("key shift+Escape");
		Game.Frames(2);
		Assert.DoesNotContain("[gui] Console", Game.Screen);
		Game.Do("click okButton");
		Game.Until(delegate { return Game.Screen.Contains("errorDialog(Clone)/textLabel: " + Locale.Get("GUI_dialog-steamfailed")); }, 60, "the platform error");
		Assert.True(SteamManager.instance.Failed);
		Assert.False(SteamManager.instance.Ready);
		// What rests on the check stays shut: the downloadable content, the store.
		Assert.False(PigsManager.instance.OwnItem(null, 225426));
		Assert.False(PigsManager.instance.PurchaseOffers(new string[] { "cim2.custom_metro" }));
		Game.Do("click errorDialog(Clone)/OK");
		Assert.DoesNotContain("errorDialog", Game.Screen);
		Game.Do("key Escape");
		// The game takes the quit over: StatManager saves, cancels the engine's quit and ends the
		// process at its next Update, so no frame may run here after it.
		Assert.True(Engine.QuitCancelled);
	}

	[Fact]
	public void EachMainMenuItemOpensItsPageOrDialog()
	{
		Isolated.Run(typeof(StartTests), nameof(MenuItemsBody));
	}

	/// <summary>Behind the ownership check: each top-level item of the shipped main menu, as the
	/// item does it.</summary>
	private static void MenuItemsBody()
	{
		Game.ToMainMenu();
		foreach (MenuDataStore.Menu item in DataStoreManager.GetMenu("mainmenu").m_subMenus["main"].m_subMenus.Values)
		{
			MenuDataStore.MenuItemInfo info = item.m_item;
			Game.MenuAction(info.m_action, info);
			Game.Frames(3);
			if (info.m_action == "OnDialog")
			{
				System.Type dialog = info.m_gameObject.GetComponent<DialogWindow>().GetType();
				Assert.True(Object.FindObjectOfType(dialog) != null, info.m_name + " opens " + dialog.Name);
				Game.Do("key Escape");
				Game.Frames(2);
				Assert.True(Object.FindObjectOfType(dialog) == null, info.m_name + " closes on Escape");
			}
			else if (info.m_action == "OnPage")
			{
				foreach (MenuDataStore.Menu entry in DataStoreManager.GetMenu("mainmenu").m_subMenus[info.m_object].m_subMenus.Values)
					Assert.Contains("MainMenu/itemsArea/", Game.Screen.Split(new string[] { ": " + Locale.Get("MENU_" + info.m_object + "-" + entry.m_item.m_name) + "\n" }, System.StringSplitOptions.None)[0]);
			}
			else
			{
				Assert.Equal("OnQuitGame", info.m_action);
				Assert.Contains("MainMenu/creditsScroller/label: ", Game.Screen);
			}
		}
	}
}
