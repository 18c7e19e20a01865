using System;
using System.Collections.Generic;
using StandIn;
using UnityEngine;
using Xunit;

public class GameTests
{
	[Fact]
	public void Scratch()
	{
		Isolated.Run(typeof(GameTests), nameof(ScratchBody));
	}

	private static void ScratchBody()
	{
		List<string> log = new List<string>();
		Engine.LogOutput = delegate(string l) { log.Add(l); };
		Game.ToMainMenu();
		GameState state = Game.StartSandbox("filename=" + Isolated.DataPath + "/Data/Maps/map1.map");
		Game.Frames(50);
		log.Add("T1 " + state.m_simulationTime + " spd " + state.m_simulationSpeed);
		Game.Do("click GameHUD/Pause");
		Game.Frames(5);
		DateTime paused = state.m_simulationTime;
		Game.Frames(50);
		log.Add("T2 " + paused + " " + state.m_simulationTime + " spd " + state.m_simulationSpeed);
		Game.Do("click GameHUD/Play");
		Game.Frames(50);
		log.Add("T3 " + state.m_simulationTime + " spd " + state.m_simulationSpeed);
		Game.Do("key F5");
		Game.Frames(5);
		log.Add("quick " + System.IO.File.Exists(Application.persistentDataPath + "/Saves/quicksave.save"));
		Game.Do("click GameHUD/Menu");
		Game.Frames(2);
		string s1 = Game.Screen;
		Game.Do("click GameHUD/PauseMenu/item(Clone)[0]");
		Game.Frames(2);
		string s2 = Game.Screen;
		Game.Do("text FileDialog(Clone)/nameInput mygame");
		Game.Do("click FileDialog(Clone)/cloudCheckbox");
		Game.Do("click FileDialog(Clone)/OK");
		Game.Frames(2);
		string s3 = Game.Screen;
		Game.Frames(5);
		log.Add("saved " + System.IO.File.Exists(Application.persistentDataPath + "/Saves/mygame.save") + " " + state.m_simulationTime + " money " + state.m_localPlayer.m_playerData.m_companyData.m_money);
		DateTime savedTime = state.m_simulationTime;
		Game.Do("click GameHUD/PauseMenu/item(Clone)[3]");
		Game.Until(delegate { return Game.Screen.Contains("errorDialog"); }, 300, "menu");
		Game.MenuAction("OnLoadGame", Application.persistentDataPath + "/Saves/mygame.save");
		Game.Until(delegate { return Game.State != null && Game.State.m_gameStarted; }, 900, "loaded");
		log.Add("loaded " + Game.State.m_simulationTime + " money " + Game.State.m_localPlayer.m_playerData.m_companyData.m_money);
		System.IO.File.WriteAllText("/tmp/game/screen.txt", s1 + "\n" + s2 + "\n" + s3 + "\n" + Game.Screen + "\n---\n" + string.Join("\n", log.ToArray()));
	}
}
