using System.Collections.Generic;
using StandIn;
using UnityEngine;
using Xunit;

public class EconomyTests
{
	[Fact]
	public void Explore()
	{
		Isolated.Run(typeof(EconomyTests), nameof(ExploreBody));
	}

	private static HashSet<string> s_seen = new HashSet<string>();
	private static void Out(string s) { System.IO.File.AppendAllText("/tmp/econ-out.txt", s + "\n"); }

	private static void ExploreBody()
	{
		Engine.LogOutput = delegate(string s) { if (s_seen.Add(s)) Out(s); };
		Game.ToMainMenu();
		Game.StartSandbox("");
		Game.Frames(10);
		Out("=== click company");
		Game.Do("click GameHUD/Company");
		Game.Frames(5);
		Out(Game.Screen);
		Out("=== loans");
		Game.Do("click SubMenu/SubMenuButton(Clone)[3]");
		Game.Frames(2);
		Out(Game.Screen);
		Game.Do("text loanAmountEdit 50000", "text loanDurationEdit 10");
		Game.Frames(2);
		Out(Game.Screen);
		Game.Do("click takeLoanButton");
		Game.Frames(10);
		Out(Game.Screen);
		Out("=== tickets");
		Game.Do("click SubMenu/SubMenuButton(Clone)[1]");
		Game.Frames(2);
		Out(Game.Screen);
		Game.Do("text ticketArea/TicketPriceRow(Clone)[0]/masterEdit 12", "text ticketArea/TicketPriceRow(Clone)[1]/oneZoneEdit 3.50");
		Game.Frames(30);
		Out(Game.Screen);
		CompanyData company = Game.State.m_localPlayer.m_playerData.m_companyData;
		Out("prices " + company.m_vehicleTypeData[0].m_oneZone + " " + company.m_vehicleTypeData[1].m_oneZone + " loans " + (company.m_loans == null ? 0 : company.m_loans.Length) + " loans rule " + Game.State.m_loans);
	}
}
