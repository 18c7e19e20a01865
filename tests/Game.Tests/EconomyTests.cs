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
		SettingsManager.playTutorial = false;
		Game.StartSandbox("");
		Game.Frames(10);
		Out("=== line");
		GameState state = Game.State;
		LineData line = new LineData();
		line.m_gameState = state;
		line.m_type = DataStoreManager.GetVehicleTypeInfo("bus");
		line.m_number = 1;
		line.m_timeTables = new LineData.TimeTable[6];
		for (int k = 0; k < 6; k++)
			line.m_timeTables[k] = TimetableDialog.GenerateDefaultTimetable(k);
		line.UpdateBounds();
		state.m_actionManager.AddAction(new AddObjectAction(line, state.m_localPlayer));
		Game.Frames(5);
		GameObject.FindWithTag("PlayerTools").GetComponent<InfoTool>().SelectedObject = line;
		Game.Frames(5);
		Out(Game.Screen);
		Game.Do("click editButton");
		Game.Frames(3);
		Out(Game.Screen);
		Game.Do("text InputDialog(Clone)/input Downtown", "click InputDialog(Clone)/OK");
		Game.Frames(5);
		Out(Game.Screen);
		Game.Do("hover GameHUD/StatusBar/moneyTooltip");
		Game.Frames(30);
		Out(Game.Screen);
		Game.Do("click GameHUD/Views");
		Game.Frames(5);
		Game.Do("click MapdataArea(Clone)[0]/MapdataItem(Clone)[1]");
		Game.Frames(5);
		Out(Game.Screen);
		Out("view " + Game.State.m_dataManager.m_dataviewState);
	}
}
