using System;
using StandIn;
using UnityEngine;
using Xunit;

public class EngineTests
{
	[Fact]
	public void SceneComponentRunsThroughTheLifecycle()
	{
		Isolated.Run(typeof(EngineTests), nameof(SceneComponentRunsThroughTheLifecycleBody));
	}

	private static void SceneComponentRunsThroughTheLifecycleBody()
	{
		Engine.Boot(Isolated.DataPath, Isolated.NewUserPath());
		Engine.Scenes["Test"] = new RootSpec[] { new RootSpec("Background", null, typeof(BackgroundScaler)) };
		Engine.LoadScene("Test", false);
		BackgroundScaler scaler = GameObject.Find("Background").GetComponent<BackgroundScaler>();
		scaler.m_ratio = 1f;
		Engine.RunFrame();
		// A 1280x720 screen is wider than a ratio of 1: the background fills by width.
		Assert.Equal(new Vector3(Screen.width, Screen.width, 1f), scaler.transform.localScale);
		Assert.Empty(Engine.Errors);
	}
}
