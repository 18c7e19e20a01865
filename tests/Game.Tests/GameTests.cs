using System;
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
		System.Collections.Generic.List<string> log = new System.Collections.Generic.List<string>();
		Engine.LogOutput = delegate(string l) { log.Add(l); };
		Game.ToMainMenu();
		Engine.Errors.Clear();
		GameState state = Game.StartSandbox("");
		string t1 = state.m_simulationTime + " f" + state.m_simulationFrame + " s" + state.m_simulationSpeed + " L" + SessionData.m_loadingState;
		Game.Frames(100);
		foreach (MiniMapArea mma in UnityEngine.Object.FindObjectsOfType(typeof(MiniMapArea)))
			log.Insert(0, "MMA " + Engine.PathOf(mma.gameObject) + " frustum " + (mma.m_frustum == null));
		foreach (IconBarButton b in UnityEngine.Object.FindObjectsOfType(typeof(IconBarButton)))
			log.Insert(0, "IBB " + Engine.PathOf(b.gameObject) + " cb " + (b.m_checkbox == null) + " label " + (b.m_label == null));
		log.Insert(0, t1 + " -> " + state.m_simulationTime + " f" + state.m_simulationFrame + " s" + state.m_simulationSpeed + " L" + SessionData.m_loadingState + " fts" + state.m_frameTimeSpan + " upd" + state.m_updateCounter);
		System.IO.File.WriteAllText("/tmp/game/screen.txt", Game.Screen + "\n---\n" + string.Join("\n", log.ToArray()));
	}
}
