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
		MenuDataStore.Menu sandbox = DataStoreManager.GetMenu("mainmenu").m_subMenus["main"].m_subMenus["sandbox"];
		Game.MenuAction("OnDialog", sandbox.m_item);
		Game.Frames(3);
		string s1 = Game.Screen;
		Game.Do("click SandboxDialog(Clone)/OK");
		Game.Until(delegate { return Game.State != null && Game.State.m_gameStarted; }, 900, "start");
		GameState state = Game.State;
		Game.Frames(200);
		System.IO.File.WriteAllText("/tmp/game/screen.txt", s1 + "\n" + Game.Screen + "\n---\n" + string.Join("\n", log.ToArray()));
	}
}
