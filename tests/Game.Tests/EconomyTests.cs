// The company's economy, the information views and the petitions, run from the start behind the
// ownership check: a sandbox game, then clicks and typed text on the toolbar's bars and windows.
using System;
using UnityEngine;
using Xunit;

public class EconomyTests
{
	[Fact]
	public void CompanyBarTakesTypedWagesLoansAndTicketPrices()
	{
		Isolated.Run(typeof(EconomyTests), nameof(CompanyBarBody));
	}

	private static void CompanyBarBody()
	{
		Sandbox();
		Game.Do("click GameHUD/Company");
		Page("wages");
		Game.Do("text WagesRow(Clone)[2]/wageEdit 1500", "text WagesRow(Clone)[2]/countEdit 12");
		Game.Until(delegate { return Company.m_inspectorCount == 12; }, 30, "the inspectors to be hired");
		Page("cashflow");
		// Twelve inspectors at $1,500 a day cost 12 * 1500 * 7 a week.
		Assert.Contains("CashflowRow(Clone)[7]/expense1Label: -$126,000", Game.Screen);
		Page("loans");
		Game.Do("text loanAmountEdit 50000", "text loanDurationEdit 10", "click takeLoanButton");
		Game.Until(delegate { return Game.Screen.Contains("LoanRow(Clone)/titleLabel: Loan 1"); }, 30, "the loan");
		Game.Until(delegate { return Money() > 14900000; }, 30, "the loan's money");
		Page("tickets");
		Game.Do("text TicketPriceRow(Clone)[0]/masterEdit 12");
		Game.Until(delegate { return Company.m_vehicleTypeData[0].m_oneZone == 350; }, 30, "the bus prices to move by $2");
		Assert.Contains("TicketPriceRow(Clone)[0]/oneZoneMonthlyEdit/label: $105.00", Game.Screen);
		// A row tells its vehicle type in its tooltip.
		Game.Do("hover TicketPriceRow(Clone)[0]");
		Game.Until(delegate { return Game.Screen.Contains("TooltipWindow/label: Bus\n"); }, 30, "the row's vehicle type");
	}

	[Fact]
	public void LoanBeyondTheLimitIsRefused()
	{
		Isolated.Run(typeof(EconomyTests), nameof(LoanLimitBody));
	}

	private static void LoanLimitBody()
	{
		Sandbox();
		Game.Do("click GameHUD/Company");
		Page("loans");
		// A million on a company worth a tenth of it: the rate passes 100%.
		Game.Do("text loanAmountEdit 1000000", "click takeLoanButton");
		Game.Until(delegate { return Game.Screen.Contains("textLabel: " + Locale.Get("GUI_dialog-toomuchdebt")); }, 30, "the refusal");
		Assert.Contains("loanInfoLabel: Interest 2000.00%", Game.Screen);
		Game.Frames(5);
		Assert.Null(Company.m_loans);
		Assert.True(Money() <= 10000000);
	}

	[Fact]
	public void WageEditIsSentWhenThePageIsLeft()
	{
		Isolated.Run(typeof(EconomyTests), nameof(WagePageBody));
	}

	private static void WagePageBody()
	{
		Sandbox();
		Game.Do("click GameHUD/Company");
		Page("wages");
		// The page is left before the half second that gathers a burst of edits has passed.
		Game.Do("text WagesRow(Clone)[0]/wageEdit 25", "click CompanyMenu/SubMenuButton(Clone)[1]");
		Game.Until(delegate { return Company.m_driverWage == 2500; }, 30, "the drivers' wage");
	}

	[Fact]
	public void ViewsShowMapDataGraphsAndCompanies()
	{
		Isolated.Run(typeof(EconomyTests), nameof(ViewsBody));
	}

	private static void ViewsBody()
	{
		GameState state = TransportTests.StartGame();
		Game.Do("click GameHUD/Views", "click MapdataArea(Clone)[0]/MapdataItem(Clone)[1]");
		Game.Until(delegate { return Game.State.m_dataManager.m_dataviewState == DataManager.DataviewState.Buildings; }, 30, "the buildings view");
		Assert.Contains("MapdataArea(Clone)[1]/MapdataItem(Clone)[1]/label: " + Locale.Get("GUI_ITEM_BlueCollar"), Game.Screen);
		// Its legend names the social group each colour stands for.
		Assert.Contains("MapdataArea(Clone)[0]/colorLabel: Students\n", Game.Screen);
		Page("graphs");
		Game.Do("click graphsArea/companyGraphs", "click GraphItem(Clone)[0]");
		Game.Until(delegate { return Game.Screen.Contains("GraphWindows/panelPrefab(Clone)/titleLabel: Cash flow"); }, 30, "the cash flow graph");
		string screen = Game.Screen;
		Assert.Contains("groupGrid/prefab(Clone)[5]: Bus", screen);
		Assert.Contains("panelPrefab(Clone)/maxLabel: $", screen);
		// The same graph chosen again closes its window.
		Game.Do("click GraphItem(Clone)[0]");
		Game.Frames(2);
		Assert.DoesNotContain("GraphWindows/panelPrefab", Game.Screen);
		// The company's value is charted by its parts.
		Game.Do("click GraphItem(Clone)[2]");
		Game.Until(delegate { return Game.Screen.Contains("GraphWindows/panelPrefab(Clone)/titleLabel: Company value"); }, 30, "the company value graph");
		Assert.Contains(": " + Locale.Get("GUI_ITEM_infra-value") + "\n", Game.Screen);
		Game.Do("click GraphItem(Clone)[2]");
		Page("companies");
		Assert.Contains("CompaniesRow(Clone)/nameLabel: Player's Transport\\nValue: $100,000", Game.Screen);
		// The company's players are listed by their portraits, named in their tooltips.
		Game.Do("hover CompaniesRow(Clone)/player[0]");
		Game.Until(delegate { return Game.Screen.Contains("TooltipWindow/label: " + Game.State.m_localPlayer.m_playerData.m_name); }, 30, "the player's name");

		// The coverage view: with a bus line through two stops, the depot beside them has one
		// line's coverage and a landmark far off none; filtered on trams, neither is covered.
		TransportTests.Network();
		TransportTests.Line(state);
		TransportTests.Tool("tools/structures/landmarks/landmark");
		TransportTests.Click(0, 200);
		Page("mapdata");
		Game.Do("click MapdataArea(Clone)[0]/MapdataItem(Clone)[3]");
		Assert.Contains("MapdataArea(Clone)[1]/MapdataItem(Clone)[2]/label: Tram\n", Game.Screen);
		BuildingData depot = TransportTests.Objects<DepotData>(state)[0];
		BuildingData landmark = TransportTests.Objects<LandmarkData>(state)[0];
		Assert.Equal(Legend(Color.yellow), depot.m_dataviewColor);
		Assert.Equal(Legend(Color.red), landmark.m_dataviewColor);
		Game.Do("click MapdataArea(Clone)[1]/MapdataItem(Clone)[2]");
		Assert.Equal(Legend(Color.red), depot.m_dataviewColor);
		Assert.Equal(Legend(Color.red), landmark.m_dataviewColor);
	}

	/// <summary>A legend's colour as the map data view tints a building with it.</summary>
	private static Color32 Legend(Color color)
	{
		Color32 tint = color;
		tint.a = 32;
		return tint;
	}

	[Fact]
	public void SelectionPanelShowsALineAndTakesItsNameAndTimetable()
	{
		Isolated.Run(typeof(EconomyTests), nameof(SelectionBody));
	}

	private static void SelectionBody()
	{
		Sandbox();
		LineData line = NewLine(1);
		Info.SelectedObject = line;
		Game.Until(delegate { return Game.Screen.Contains("objectPanelPrefab(Clone)/infoLabel/label: Owner: Player's Transport"); }, 30, "the line's info");
		Game.Do("click objectPanelPrefab(Clone)/editButton", "text inputDialogPrefab(Clone)/input Downtown", "click inputDialogPrefab(Clone)/OK");
		Game.Until(delegate { return Game.Screen.Contains("nameLabel/label: Bus line 1: Downtown"); }, 30, "the new name");
		// The timetable's default fills in its start; another line's, chosen to copy, its own.
		LineData other = NewLine(2);
		other.m_timeTables[0].m_startTime = new TimeSpan(7, 15, 0).Ticks;
		string dialog = "timetableDialogPrefab(Clone)/";
		Game.Do("click objectPanelPrefab(Clone)/Timetable Button", "text " + dialog + "startEdit 6:30", "click " + dialog + "Default");
		Assert.Contains(dialog + "startEdit/label: 6:00\n", Game.Screen);
		Game.Do("click " + dialog + "copyDropdown/down", "click dropdownList(Clone)/items/item(Clone)[1]", "click " + dialog + "Copy");
		Assert.Contains(dialog + "startEdit/label: 7:15\n", Game.Screen);
		Game.Do("click " + dialog + "OK");
		Game.Until(delegate { return line.m_timeTables[0].m_startTime == new TimeSpan(7, 15, 0).Ticks; }, 30, "the timetable's start");
	}

	[Fact]
	public void NameDialogStaysOpenOnANumberInUse()
	{
		Isolated.Run(typeof(EconomyTests), nameof(NumberBody));
	}

	private static void NumberBody()
	{
		Sandbox();
		NewLine(1);
		LineData second = NewLine(2);
		Info.SelectedObject = second;
		Game.Do("click objectPanelPrefab(Clone)/editButton", "text inputDialogPrefab(Clone)/numberInput 1", "click inputDialogPrefab(Clone)/OK");
		Game.Until(delegate { return Game.Screen.Contains("textLabel: " + Locale.Get("GUI_dialog-numberalreadyused")); }, 30, "the refusal");
		Assert.Contains("inputDialogPrefab(Clone)/OK", Game.Screen);
		Assert.Equal(2, second.m_number);
	}

	[Fact]
	public void AcceptedPetitionPaysItsPrizeOnceMet()
	{
		Isolated.Run(typeof(EconomyTests), nameof(AcceptBody));
	}

	private static void AcceptBody()
	{
		Sandbox(true);
		ScenarioData.Objective petition = Petition();
		Game.Do("click PetitionItem(Clone)/button");
		Game.Until(delegate { return Game.Screen.Contains("PetitionItem(Clone)/button/label: 66%"); }, 100, "the petition under way");
		Assert.Contains("descLabel: " + Locale.Get("OBJECTIVE_DESCRIPTION_savings"), Game.Screen);
		// The bank wants $150,000 in cash: a loan brings it.
		Game.Do("click GameHUD/Company");
		Page("loans");
		Game.Do("text loanAmountEdit 50000", "click takeLoanButton");
		Game.Until(delegate { return petition.m_state == ScenarioData.Objective.State_Completed; }, 200, "the petition met");
		Game.Until(delegate { return Money() > 16900000; }, 30, "the prize of $20,000");
		Game.Until(delegate { return Game.Screen.Contains("descLabel: " + Locale.Get("OBJECTIVE_PASSED_savings")); }, 5, "the bank's thanks");
	}

	[Fact]
	public void RejectedPetitionGoesAndIsNotOfferedAgainSoon()
	{
		Isolated.Run(typeof(EconomyTests), nameof(RejectBody));
	}

	private static void RejectBody()
	{
		Sandbox(true);
		ScenarioData.Objective petition = Petition();
		Game.Do("click PetitionItem(Clone)/button", "click panelPrefab(Clone)/rejectButton");
		Game.Until(delegate { return petition.m_state == ScenarioData.Objective.State_Rejected; }, 30, "the rejection");
		Game.Until(delegate { return !Game.Screen.Contains("PetitionItem"); }, 30, "the petition to go");
		// The panel, gone with its petition, runs no more.
		Assert.DoesNotContain(StandIn.Engine.Errors, delegate(string e) { return e.Contains("Exception"); });
		Console("scenario activate random");
		Game.Frames(200);
		Assert.Single(Game.State.m_scenarioManager.m_objectives);
	}

	// ---- steps ----

	/// <summary>A sandbox game from the main menu, the tutorial turned off as the settings
	/// dialog's box turns it off; with console, the Console's key enabled.</summary>
	private static void Sandbox(bool console = false)
	{
		Game.ToMainMenu(console);
		SettingsManager.playTutorial = false;
		Game.StartSandbox("");
	}

	/// <summary>A page of an open bar, by the button of its menu that shows the page's name.</summary>
	private static void Page(string name)
	{
		foreach (string line in Game.Screen.Split('\n'))
		{
			if (line.Contains("Menu/SubMenuButton(Clone)") && line.EndsWith("/label: " + name))
			{
				Game.Do("click " + line.Substring(0, line.Length - name.Length - 8));
				return;
			}
		}
		Assert.Fail("no page " + name + "\n" + Game.Screen);
	}

	private static void Console(string command)
	{
		Game.Do("key shift+Escape", "type " + command, "key Return", "key shift+Escape");
	}

	/// <summary>A random petition, offered at once as the console's command asks.</summary>
	private static ScenarioData.Objective Petition()
	{
		Console("scenario activate random");
		Game.Until(delegate { return Game.State.m_scenarioManager.m_objectives != null; }, 200, "a petition");
		return Game.State.m_scenarioManager.m_objectives[0];
	}

	/// <summary>A new bus line, added as the line bar's new-line button adds it.</summary>
	private static LineData NewLine(int number)
	{
		GameState state = Game.State;
		LineData line = new LineData();
		line.m_gameState = state;
		line.m_type = DataStoreManager.GetVehicleTypeInfo("bus");
		line.m_number = number;
		line.m_timeTables = new LineData.TimeTable[6];
		for (int i = 0; i < 6; i++)
			line.m_timeTables[i] = TimetableDialog.GenerateDefaultTimetable(i);
		line.UpdateBounds();
		state.m_actionManager.AddAction(new AddObjectAction(line, state.m_localPlayer));
		Game.Until(delegate { return line.m_objectID != 0; }, 30, "the new line");
		return line;
	}

	private static InfoTool Info
	{
		get { return GameObject.FindWithTag("PlayerTools").GetComponent<InfoTool>(); }
	}

	private static CompanyData Company
	{
		get { return Game.State.m_localPlayer.m_playerData.m_companyData; }
	}

	/// <summary>The money on the status bar, in cents.</summary>
	private static long Money()
	{
		string screen = Game.Screen;
		int start = screen.IndexOf("moneyLabel: $") + 13;
		string text = screen.Substring(start, screen.IndexOf('\n', start) - start);
		return long.Parse(text.Replace(",", string.Empty).Replace(".", string.Empty));
	}
}
