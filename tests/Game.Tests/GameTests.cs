// A sandbox game runs, its city fills up, it is saved and loaded back, and its
// speed is set.
using System;
using System.Collections.Generic;
using System.IO;
using StandIn;
using UnityEngine;
using Xunit;

public class GameTests
{
	[Fact]
	public void SandboxFromItsDialogRunsAndItsClockAdvances()
	{
		// Each test hands its body to Isolated.Run by name; nameof keeps the two in step when a
		// body is renamed.
		Isolated.Run(typeof(GameTests), nameof(SandboxBody));
	}

	private static void SandboxBody()
	{
		Game.ToMainMenu();
		MenuDataStore.Menu sandbox = DataStoreManager.GetMenu("mainmenu").m_subMenus["main"].m_subMenus["sandbox"];
		Game.MenuAction("OnDialog", sandbox.m_item);
		Game.Until(delegate { return Game.Screen.Contains("SandboxDialog(Clone)/mapNameLabel: " + Locale.Get("MAP_NAME_map1")); }, 30, "the sandbox dialog with the shipped map");
		Game.Do("click SandboxDialog(Clone)/OK");
		Game.Until(delegate { return Game.State != null && Game.State.m_gameStarted; }, 900, "the sandbox game to start");
		// Errors logged while the game loads are dropped here, so the final Assert.Empty covers
		// only what happens after the start.
		Engine.Errors.Clear();
		Assert.Contains("GameHUD/Time/label: Monday 08:00", Game.Screen);
		// 300 frames at half a second each make 150 s, so the clock reaches 08:02:30, which the
		// label, showing no seconds, gives as 08:02.
		Game.Frames(300);
		// Half a second of game time a frame at normal speed.
		Assert.Contains("GameHUD/Time/label: Monday 08:02", Game.Screen);
		Assert.Contains("GameHUD/StatusBar/moneyLabel: " + Locale.FormatMoneyLong(SessionData.m_startingMoney), Game.Screen);
		CompanyData company = Game.State.m_localPlayer.m_playerData.m_companyData;
		Assert.NotNull(Game.State.m_dataManager.GetHistoryData(company, "company-value", false));
		Assert.Empty(Engine.Errors);
	}

	[Fact]
	public void SandboxDifficultyAndGoalArePickedFromTheirDropdowns()
	{
		Isolated.Run(typeof(GameTests), nameof(DropdownsBody));
	}

	private static void DropdownsBody()
	{
		Game.ToMainMenu();
		MenuDataStore.MenuItemInfo sandbox = DataStoreManager.GetMenu("mainmenu").m_subMenus["main"].m_subMenus["sandbox"].m_item;
		Game.MenuAction("OnDialog", sandbox);
		Game.Frames(2);
		Game.Do("click SandboxDialog(Clone)/difficultyDropdown/down");
		Assert.Contains("dropdownList(Clone)/items/item(Clone)[0]/label: " + Locale.Get("MENU_DIFFICULTY_EASY"), Game.Screen);
		Game.Do("click dropdownList(Clone)/items/item(Clone)[0]");
		Assert.Contains("SandboxDialog(Clone)/difficultyDropdown/label: " + Locale.Get("MENU_DIFFICULTY_EASY"), Game.Screen);
		Assert.DoesNotContain("dropdownList", Game.Screen);
		// The goal's choice reaches the dialog's handler: without a goal, its target is not set.
		Game.Do("click SandboxDialog(Clone)/goalDropdown/down", "click dropdownList(Clone)/items/item(Clone)[0]");
		Assert.False(GameObject.Find("SandboxDialog(Clone)").GetComponent<SandboxDialog>().m_goalSlider.enabled);
		Game.Do("click SandboxDialog(Clone)/OK");
		Game.Until(delegate { return Game.State != null && Game.State.m_gameStarted; }, 900, "the sandbox game to start");
		// Easy is expected to give an income multiplier of 150, both here and after the restart.
		Assert.Equal(150, Game.State.m_incomeMultiplier);
		// The dialog opened again shows the saved difficulty, and starts at it.
		Game.Do("click GameHUD/Menu", "click GameHUD/PauseMenu/item(Clone)[3]");
		// Both the tagged menu object and the menu data must be back before the dialog is opened a
		// second time.
		Game.Until(delegate { return GameObject.FindWithTag("MainMenu") != null && DataStoreManager.GetMenu("mainmenu") != null; }, 300, "the main menu");
		Game.MenuAction("OnDialog", sandbox);
		Game.Frames(2);
		Assert.Contains("SandboxDialog(Clone)/difficultyDropdown/label: " + Locale.Get("MENU_DIFFICULTY_EASY"), Game.Screen);
		Game.Do("click SandboxDialog(Clone)/OK");
		Game.Until(delegate { return Game.State != null && Game.State.m_gameStarted; }, 900, "the sandbox game to start again");
		Assert.Equal(150, Game.State.m_incomeMultiplier);
	}

	[Fact]
	public void TheMapsTownFillsUpAndItsCitizensGoToWork()
	{
		Isolated.Run(typeof(GameTests), nameof(CityBody));
	}

	private static void CityBody()
	{
		Game.ToMainMenu();
		GameState state = StartTown();
		CityData city = state.m_cityManager.m_cityData;
		// A new town starts with no citizens, so every home is free.
		Assert.Equal(0, city.m_totalCitizenCount);
		Assert.Equal(city.m_totalHomeCount, city.m_totalFreeHomesCount);
		Game.Until(delegate { return Walker(city) != null; }, 1500, "a citizen walking");
		CitizenData walker = Walker(city);
		Assert.Contains(walker, walker.m_home.m_residents);
		int population = city.m_totalCitizenCount;
		// Everybody has a home; the free homes are the empty slots that the panels show.
		Assert.Equal(city.m_totalHomeCount - population, city.m_totalFreeHomesCount);
		Assert.Equal(city.m_totalFreeHomesCount, FreeHomes(state));
		bool working = false;
		// A citizen counts as working only if its workplace also lists it among its employees; a
		// workplace set on one side alone does not pass.
		for (CitizenData c = city.m_firstCitizen; c != null; c = c.m_nextCitizen)
			working |= c.m_workPlace != null && Array.IndexOf(c.m_workPlace.m_employees, c) != -1;
		Assert.True(working);
		// The population graph, chosen in the views bar's graphs page.
		Game.Do("click GameHUD/Views");
		// The graphs button is found by its label. Cutting "/label: graphs" off the line leaves
		// the button's own path, which is then clicked.
		foreach (string line in Game.Screen.Split('\n'))
		{
			if (line.Contains("ViewsMenu/SubMenuButton(Clone)") && line.EndsWith("/label: graphs"))
				Game.Do("click " + line.Substring(0, line.Length - "/label: graphs".Length));
		}
		Game.Do("click graphsArea/cityGraphs", "click GraphItem(Clone)[0]");
		Game.Frames(300);
		string screen = Game.Screen;
		Assert.Contains("panelPrefab(Clone)/titleLabel: " + Locale.Get("GUI_GRAPH_population"), screen);
		// A legend line of the graph must name the walker's social group.
		Assert.Contains("]: " + Locale.Get("GUI_ITEM_" + walker.m_socialGroup) + "\n", screen);
		// The 300 frames at the fastest speed must add citizens.
		Assert.True(city.m_totalCitizenCount > population);
		Assert.Empty(Engine.Errors);
	}

	[Fact]
	public void ARemovedBuildingsPeopleLoseTheirHomesAndTheCountsFollow()
	{
		Isolated.Run(typeof(GameTests), nameof(RemovedBody));
	}

	private static void RemovedBody()
	{
		Game.ToMainMenu();
		GameState state = StartTown();
		CityData city = state.m_cityManager.m_cityData;
		Game.Until(delegate { return city.m_totalCitizenCount >= 20; }, 1500, "20 citizens");
		// Paused, nobody moves into a free home before the counts below are checked.
		Game.Do("click TimeBar/Pause");
		BuildingData home = city.m_firstCitizen.m_home;
		List<CitizenData> people = new List<CitizenData>();
		// Residents is a fixed set of slots, and empty ones hold null.
		foreach (CitizenData c in home.m_residents)
		{
			if (c != null)
				people.Add(c);
		}
		int homes = city.m_totalHomeCount;
		state.m_actionManager.AddAction(new RemoveObjectAction(home, state.m_localPlayer));
		Game.Frames(2);
		// The building's own home count leaves the total.
		Assert.Equal(homes - home.m_prefabObject.m_homeCount, city.m_totalHomeCount);
		// The displaced still count as citizens but hold no home, so occupied homes are citizens
		// minus displaced. With 100 homes, 25 citizens and 3 displaced, 78 are free.
		Assert.Equal(city.m_totalHomeCount - city.m_totalCitizenCount + people.Count, city.m_totalFreeHomesCount);
		Assert.Equal(city.m_totalFreeHomesCount, FreeHomes(state));
		foreach (CitizenData c in people)
		{
			Assert.Null(c.m_home);
			Assert.Contains(c, Homeless(city, c.m_socialGroup));
		}
		// They move into free homes of their groups.
		Game.Do("click TimeBar/Play");
		Game.Until(delegate { return people.TrueForAll(delegate(CitizenData c) { return c.m_home != null; }); }, 1500, "new homes");
		Assert.Equal(city.m_totalFreeHomesCount, FreeHomes(state));
	}

	[Fact]
	public void TheSidePanelsKeysAndButtonsReachTheMapZonesUndergroundAndTheSelection()
	{
		Isolated.Run(typeof(GameTests), nameof(SidePanelBody));
	}

	private static void SidePanelBody()
	{
		Game.ToMainMenu();
		GameState state = StartTown();
		// The pointer rests mid-view, where it does not scroll the view.
		Game.Do("mouse " + Screen.width / 2 + " " + Screen.height / 2);
		CameraController camera = GameObject.FindWithTag("MainCamera").GetComponent<CameraController>();
		// M, Z and U open the large map, show the zones on the minimap and switch to the
		// underground view; the toggles' clicks undo each.
		Game.Do("key M", "key Z", "key U");
		Assert.Contains("DialogWindows/panelPrefab(Clone)/", Game.Screen);
		Assert.True(state.m_minimapRenderer.m_showZones);
		Assert.True(camera.undergroundMode);
		Game.Do("click MiniViewport/mapButton", "click MiniViewport/zonesButton", "click MiniViewport/undergroundButton");
		Assert.DoesNotContain("DialogWindows/panelPrefab(Clone)/", Game.Screen);
		Assert.False(state.m_minimapRenderer.m_showZones);
		Assert.False(camera.undergroundMode);

		// With a house selected, its residents are listed and the view centres on it.
		CityData city = state.m_cityManager.m_cityData;
		Game.Until(delegate { return city.m_firstCitizen != null && city.m_firstCitizen.m_home != null; }, 1500, "a resident");
		CitizenData resident = city.m_firstCitizen;
		BuildingData home = resident.m_home;
		GameObject.FindWithTag("PlayerTools").GetComponent<InfoTool>().SelectedObject = home;
		Game.Do("click MiniViewport/residentsButton");
		Assert.Contains("DialogWindows/historyPrefab(Clone)/titleLabel: " + string.Format(Locale.Get("GUI_RESIDENT_LIST_TITLE"), home.GetName()), Game.Screen);
		Assert.Contains("/label: " + resident.GetName() + "\\n", Game.Screen);
		Game.Do("click MiniViewport/centerButton");
		// The distance is measured on the ground only, since the camera sits above what it centres
		// on.
		Assert.InRange(Flat(camera.position, home.m_position), 0f, 1f);
		// The small view frames the selection; a click on it takes the view there as well.
		Game.Do("key Home");
		Game.Until(delegate { return Flat(camera.position, Vector3.zero) < 1f; }, 200, "the view back at the centre");
		Game.Do("click MiniViewport/viewTab", "click GameHUD/SecondaryCamera");
		Assert.InRange(Flat(camera.position, home.m_position), 0f, 1f);
		// The minimap, shown again, marks the selection once: the marker hidden with it is gone.
		Game.Do("click MiniViewport/mapTab");
		int markers = 0;
		// Enumerating a Transform walks its direct children, here the markers on the overlay.
		foreach (Transform marker in GameObject.Find("MiniViewport").GetComponent<MiniViewport>().m_minimapArea.m_overlay.transform)
			markers++;
		Assert.Equal(1, markers);
		// The history lists the selections; Previous goes back to the one before.
		InfoTool info = GameObject.FindWithTag("PlayerTools").GetComponent<InfoTool>();
		// Selecting the resident after the home makes the home the earlier entry, listed second
		// and reached by Previous.
		info.SelectedObject = resident;
		Game.Do("click MiniViewport/historyButton");
		Assert.Contains("/titleLabel: " + Locale.Get("GUI_SELECTION_HISTORY_TITLE") + "\n", Game.Screen);
		Assert.Contains("/InfoViewLabel(Clone)[1]/label: " + home.GetName() + "\\n", Game.Screen);
		Game.Do("click MiniViewport/previousButton");
		Assert.Same(home, info.SelectedObject);
		Assert.Empty(Engine.Errors);
	}

	/// <summary>How far apart two points are on the ground.</summary>
	private static float Flat(Vector3 a, Vector3 b)
	{
		// Height is dropped. For (3, 10, 4) and (0, 0, 0) this gives 5.
		return new Vector2(a.x - b.x, a.z - b.z).magnitude;
	}

	/// <summary>A sandbox on the shipped map, at the fastest speed.</summary>
	private static GameState StartTown()
	{
		SettingsManager.playTutorial = false;
		GameState state = Game.StartSandbox("filename=" + Application.dataPath + "/Data/Maps/map1.map");
		// Errors raised while the map loads do not count against the tests.
		Engine.Errors.Clear();
		Game.Do("click TimeBar/Fastest");
		return state;
	}

	private static CitizenData Walker(CityData city)
	{
		// Gives the first walking citizen in list order that has a character, or null when none
		// does.
		for (CitizenData c = city.m_firstCitizen; c != null; c = c.m_nextCitizen)
		{
			if (c.m_status == CitizenData.Status.Walking && c.m_character != null)
				return c;
		}
		return null;
	}

	private static List<CitizenData> Homeless(CityData city, CitizenData.SocialGroup group)
	{
		List<CitizenData> list = new List<CitizenData>();
		// Follows the group's homeless chain. A group with no homeless gives an empty list.
		for (CitizenData c = city.m_groupData[(int)group].m_homeless; c != null; c = c.m_nextHomeless)
			list.Add(c);
		return list;
	}

	/// <summary>The empty home slots of the map's buildings.</summary>
	private static int FreeHomes(GameState state)
	{
		// A building listed by more than one division is counted only once.
		HashSet<ObjectData> seen = new HashSet<ObjectData>();
		int free = 0;
		foreach (MapDivision division in state.m_objectManager.m_divisions)
		{
			// Only the first m_largeObjectNum entries of a division are in use.
			for (int i = 0; i < division.m_largeObjectNum; i++)
			{
				BuildingData building = division.m_largeObjects[i] as BuildingData;
				if (building == null || !seen.Add(building))
					continue;
				foreach (CitizenData c in building.m_residents)
				{
					// A slot is free when it is empty or when its citizen's home is another
					// building.
					if (c == null || c.m_home != building)
						free++;
				}
			}
		}
		return free;
	}

	[Fact]
	public void PauseStopsTheClockAndPlayRunsIt()
	{
		Isolated.Run(typeof(GameTests), nameof(SpeedBody));
	}

	private static void SpeedBody()
	{
		Game.ToMainMenu();
		// Unlimited money, as the sandbox dialog's money rule gives it: the status bar says so.
		GameState state = Game.StartSandbox("spend=0");
		Assert.Contains("GameHUD/StatusBar/moneyLabel: " + Locale.Get("GUI_INFINITY_SYMBOL"), Game.Screen);
		Game.Do("click TimeBar/Pause");
		DateTime paused = state.m_simulationTime;
		Game.Frames(30);
		// While paused, the clock must not move at all.
		Assert.Equal(paused, state.m_simulationTime);
		Game.Do("click TimeBar/Play");
		Game.Frames(30);
		Assert.True(state.m_simulationTime > paused);
		Game.Do("click TimeBar/Fast");
		DateTime fast = state.m_simulationTime;
		Game.Frames(30);
		// At normal speed 30 frames make 15 s; Fast must go beyond that.
		Assert.True(state.m_simulationTime - fast > TimeSpan.FromSeconds(30 * 0.5));
	}

	[Fact]
	public void SavedGamesLoadBackWithTheirClockAndMoney()
	{
		Isolated.Run(typeof(GameTests), nameof(SaveBody));
	}

	private static void SaveBody()
	{
		Game.ToMainMenu();
		GameState state = Game.StartSandbox(string.Empty);
		CompanyLoanData loan = new CompanyLoanData();
		// The loan makes the money differ from the start, so the check after loading proves the
		// saved amount came back.
		loan.m_amount = 500000;
		state.m_actionManager.AddAction(new TakeLoanAction(loan, state.m_localPlayer));
		Game.Frames(60);
		// Paused, the time and money taken next stay as they are until both saves are written.
		Game.Do("click TimeBar/Pause");
		DateTime time = state.m_simulationTime;
		long money = state.m_localPlayer.m_playerData.m_companyData.m_money;
		Assert.NotEqual(SessionData.m_startingMoney, money);
		// The quick save key, then the pause menu's save under a name.
		Game.Do("key F5");
		Game.Do("click GameHUD/Menu", "click GameHUD/PauseMenu/item(Clone)[0]");
		// An empty name is refused with a message; its OK closes it.
		Game.Do("click FileDialog(Clone)/OK");
		Assert.Contains("DialogWindows/ErrorDialog(Clone)/textLabel: " + Locale.Get("GUI_dialog-invalidfilename"), Game.Screen);
		Game.Do("click ErrorDialog(Clone)/OK");
		Assert.DoesNotContain("ErrorDialog", Game.Screen);
		Game.Do("text FileDialog(Clone)/nameInput mygame", "click FileDialog(Clone)/cloudCheckbox", "click FileDialog(Clone)/OK");
		string saves = Application.persistentDataPath + "/Saves/";
		Game.Until(delegate { return File.Exists(saves + "mygame.save"); }, 10, "the saved game");
		foreach (string file in new string[] { "mygame.save", "quicksave.save" })
		{
			// Each round starts with the pause menu open. The click at the end of the round opens
			// it again for the next one.
			Game.Do("click GameHUD/PauseMenu/item(Clone)[3]");
			Game.Until(delegate { return Game.Screen.Contains("MainMenu/"); }, 60, "the main menu");
			Game.MenuAction("OnLoadGame", saves + file);
			Game.Until(delegate { return Game.State != null && Game.State.m_gameStarted; }, 900, "the saved game to load");
			Assert.Equal(time, Game.State.m_simulationTime);
			Assert.Equal(money, Game.State.m_localPlayer.m_playerData.m_companyData.m_money);
			Game.Do("click GameHUD/Menu");
		}
	}

	[Fact]
	public void AMissingSaveShowsAnErrorAndANewMap()
	{
		Isolated.Run(typeof(GameTests), nameof(MissingBody));
	}

	private static void MissingBody()
	{
		Game.ToMainMenu();
		// A missing file still leads to a game, a new one, with the map's own start time rather
		// than a saved one.
		Game.MenuAction("OnLoadGame", Application.persistentDataPath + "/Saves/none.save");
		Game.Until(delegate { return Game.State != null && Game.State.m_gameStarted; }, 900, "a new game to start");
		Game.Until(delegate { return Game.Screen.Contains("errorDialogPrefab(Clone)/textLabel: File not found: "); }, 10, "the error");
		Assert.Equal(new DateTime(2013, 1, 7, 8, 0, 0), Game.State.m_simulationStart);
	}
}
