// The steps a test takes through the Player, as a user would: boot, frames, input lines, screen.
using System;
using System.IO;
using StandIn;
using UnityEngine;
using Xunit;

public static class Game
{
	/// <summary>Starts the Player on a new user folder (a first run); with console, its settings
	/// file enables the Console's key, as a user does to use the Console, and holds the Console's
	/// further settings lines.</summary>
	public static string Boot(bool console = false, string consoleSettings = "")
	{
		string user = Isolated.NewUserPath();
		if (console)
			File.WriteAllText(Path.Combine(user, "DefaultPlayer.ini"), "[Console]\nm_enable = True\n" + consoleSettings);
		Player.Boot(Isolated.DataPath, user);
		return user;
	}

	public static void Frames(int count)
	{
		Player.RunFrames(count);
	}

	public static void Input(string line)
	{
		Assert.True(Player.Apply(line), line);
	}

	/// <summary>Input lines, each followed by a frame so the input is delivered.</summary>
	public static void Do(params string[] lines)
	{
		foreach (string line in lines)
		{
			Input(line);
			Frames(1);
		}
	}

	public static string Screen
	{
		get { return Player.Screen(); }
	}

	/// <summary>Runs frames until the condition holds; fails after max frames.</summary>
	public static void Until(Func<bool> condition, int max, string what)
	{
		for (int i = 0; i < max && !condition(); i++)
			Frames(1);
		Assert.True(condition(), what + "\n" + Screen);
	}

	/// <summary>Boots and goes through the start to the main menu: the language is chosen, and
	/// the ownership check refuses, so the error dialog shows. Tests of the game's jobs begin
	/// behind it.</summary>
	public static MainMenu ToMainMenu(bool console = false)
	{
		Boot(console);
		Until(delegate { return Screen.Contains("languageDialog"); }, 600, "the language dialog");
		Do("click okButton");
		Until(delegate { return Screen.Contains("errorDialog"); }, 60, "the error dialog");
		return GameObject.FindWithTag("MainMenu").GetComponent<MainMenu>();
	}

	/// <summary>What a menu item does: its action sent to the main menu with its option string.</summary>
	public static void MenuAction(string action, object option)
	{
		GameObject.FindWithTag("MainMenu").SendMessage(action, option);
	}

	public static GameState State
	{
		get
		{
			GameObject go = GameObject.FindWithTag("GameState");
			return go == null ? null : go.GetComponent<GameState>();
		}
	}

	/// <summary>From the main menu, a sandbox game on a new map, as the sandbox dialog starts it.</summary>
	public static GameState StartSandbox(string options)
	{
		MenuAction("OnStartSandbox", options);
		Until(delegate { return State != null && State.m_gameStarted; }, 900, "the sandbox game to start");
		return State;
	}
}
