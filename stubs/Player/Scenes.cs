// The one table that the engine's scene files would hold: each scene's roots with their names,
// tags and game components, which serialized fields hold prefabs or start inactive, and the links
// between a scene's own objects. What else a scene file would fill in is made blank by the engine
// stand-in (StandIn.Placeholders).
using System.Collections.Generic;
using System.Reflection;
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
		Engine.Scenes["MainMenu"] = new RootSpec[]
		{
			new RootSpec("MainMenu", "MainMenu", typeof(MainMenu), typeof(UIPanel)),
			new RootSpec("DialogWindows", "DialogWindows"),
		};
		Placeholders.IsPrefabField = IsPrefab;
		Placeholders.IsInactiveField = IsInactive;
		Engine.SceneBuilt = Linked;
	}

	/// <summary>Windows and dialogs are made from prefabs, as are the fields named so.</summary>
	private static bool IsPrefab(FieldInfo field)
	{
		return typeof(FloatingWindow).IsAssignableFrom(field.FieldType) || field.Name.ToLowerInvariant().Contains("prefab");
	}

	/// <summary>The scene objects that start hidden.</summary>
	private static bool IsInactive(FieldInfo field)
	{
		return field.DeclaringType == typeof(MainMenu) && field.Name == "m_creditsScroller";
	}

	/// <summary>The links between a scene's own objects.</summary>
	private static void Linked(string scene, List<GameObject> roots)
	{
		if (scene == "Intro")
			roots[1].GetComponent<IntroController>().m_sceneRoot = roots.ToArray();
	}
}
