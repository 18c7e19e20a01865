// The one table that the engine's scene files would hold: each scene's name and the game
// components on its roots. What else a scene file would fill in is made blank by the engine
// stand-in (StandIn.Placeholders).
using System.Collections.Generic;
using StandIn;
using UnityEngine;

public static class Scenes
{
	public static void Register()
	{
		Engine.Scenes["Intro"] = new RootSpec[]
		{
			new RootSpec("Starter", null, typeof(Starter)),
			new RootSpec("IntroController", null, typeof(IntroController)),
		};
		Engine.SceneBuilt = Linked;
	}

	/// <summary>The links between a scene's own objects.</summary>
	private static void Linked(string scene, List<GameObject> roots)
	{
		if (scene == "Intro")
			roots[1].GetComponent<IntroController>().m_sceneRoot = roots.ToArray();
	}
}
