// Jobs 2, 4 and 18: a sandbox game runs, is saved and loaded back, and its speed is set.
using System;
using System.IO;
using StandIn;
using UnityEngine;
using Xunit;

public class GameTests
{
	[Fact]
	public void SandboxFromItsDialogRunsAndItsClockAdvances()
	{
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
		Engine.Errors.Clear();
		Assert.Contains("GameHUD/Time/label: Monday 08:00", Game.Screen);
		Game.Frames(300);
		// Half a second of game time a frame at normal speed.
		Assert.Contains("GameHUD/Time/label: Monday 08:02", Game.Screen);
		Assert.Contains("GameHUD/StatusBar/moneyLabel: " + Locale.FormatMoneyLong(SessionData.m_startingMoney), Game.Screen);
		CompanyData company = Game.State.m_localPlayer.m_playerData.m_companyData;
		Assert.NotNull(Game.State.m_dataManager.GetHistoryData(company, "company-value", false));
		Assert.Empty(Engine.Errors);
	}

	[Fact]
	public void PauseStopsTheClockAndPlayRunsIt()
	{
		Isolated.Run(typeof(GameTests), nameof(SpeedBody));
	}

	private static void SpeedBody()
	{
		Game.ToMainMenu();
		GameState state = Game.StartSandbox(string.Empty);
		Game.Do("click GameHUD/Pause");
		DateTime paused = state.m_simulationTime;
		Game.Frames(30);
		Assert.Equal(paused, state.m_simulationTime);
		Game.Do("click GameHUD/Play");
		Game.Frames(30);
		Assert.True(state.m_simulationTime > paused);
		Game.Do("click GameHUD/Fast");
		DateTime fast = state.m_simulationTime;
		Game.Frames(30);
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
		loan.m_amount = 500000;
		state.m_actionManager.AddAction(new TakeLoanAction(loan, state.m_localPlayer));
		Game.Frames(60);
		Game.Do("click GameHUD/Pause");
		DateTime time = state.m_simulationTime;
		long money = state.m_localPlayer.m_playerData.m_companyData.m_money;
		Assert.NotEqual(SessionData.m_startingMoney, money);
		// The quick save key, then the pause menu's save under a name.
		Game.Do("key F5");
		Game.Do("click GameHUD/Menu", "click GameHUD/PauseMenu/item(Clone)[0]");
		Game.Do("text FileDialog(Clone)/nameInput mygame", "click FileDialog(Clone)/cloudCheckbox", "click FileDialog(Clone)/OK");
		string saves = Application.persistentDataPath + "/Saves/";
		Game.Until(delegate { return File.Exists(saves + "mygame.save"); }, 10, "the saved game");
		foreach (string file in new string[] { "mygame.save", "quicksave.save" })
		{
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
		Game.MenuAction("OnLoadGame", Application.persistentDataPath + "/Saves/none.save");
		Game.Until(delegate { return Game.State != null && Game.State.m_gameStarted; }, 900, "a new game to start");
		Game.Until(delegate { return Game.Screen.Contains("errorDialogPrefab(Clone)/textLabel: File not found: "); }, 10, "the error");
		Assert.Equal(new DateTime(2013, 1, 7, 8, 0, 0), Game.State.m_simulationStart);
	}
}
