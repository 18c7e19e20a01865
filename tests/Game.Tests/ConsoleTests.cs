// The Console (shift+Escape, where its setting enables it) from the start: its commands typed in,
// what they print read from the screen's [gui] lines.
using System;
using System.IO;
using StandIn;
using UnityEngine;
using Xunit;

public class ConsoleTests
{
	/// <summary>A first run up to the language dialog: the main menu before the error dialog.
	/// Returns the user folder.</summary>
	private static string ToLanguageDialog(string consoleSettings = "")
	{
		string user = Game.Boot(true, consoleSettings);
		Game.Until(delegate { return Game.Screen.Contains("languageDialog"); }, 600, "the language dialog");
		return user;
	}

	private static void OpenConsole()
	{
		Game.Do("key shift+Escape");
		Game.Until(delegate { return Game.Screen.Contains("[gui] Console\n"); }, 10, "the console");
	}

	/// <summary>Types a command and Return; what the console shows from the command's echo on.</summary>
	private static string Run(string command)
	{
		Game.Do("type " + command, "key Return");
		Game.Frames(1);
		string screen = Game.Screen;
		int echo = screen.LastIndexOf("[gui] >> " + command + "\n");
		Assert.True(echo >= 0, command + "\n" + screen);
		return screen.Substring(echo);
	}

	[Fact]
	public void ConsoleOpensOnItsKeyAndReadsAndChangesASetting()
	{
		Isolated.Run(typeof(ConsoleTests), nameof(ReadsAndChangesASettingBody));
	}

	private static void ReadsAndChangesASettingBody()
	{
		ToLanguageDialog();
		OpenConsole();
		Assert.Contains("[gui] << Registered commands: help exit clear close setting log locale", Run("help"));
		Run("setting set DeviceSettings.m_hostGamePort 40000");
		Assert.Equal(40000, SettingsManager.hostGamePort);
		Assert.Contains("[gui] << 40000\n", Run("setting get DeviceSettings.m_hostGamePort"));
		Run("close");
		Game.Until(delegate { return !Game.Screen.Contains("[gui] Console"); }, 120, "the console to fade out");
	}

	[Fact]
	public void LogLevelsAndLocalesAreSwitchedFromTheConsole()
	{
		Isolated.Run(typeof(ConsoleTests), nameof(LogLevelsAndLocalesBody));
	}

	private static void LogLevelsAndLocalesBody()
	{
		ToLanguageDialog();
		OpenConsole();
		Assert.Contains("\\nLocale - enabled\\n", Run("log list"));
		Assert.Contains("<< Log level Locale disabled", Run("log disable Locale"));
		Assert.Contains("\\nLocale - disabled\\n", Run("log list"));
		// A disabled level's messages are no longer logged; enabled again, they are.
		Assert.DoesNotContain("[Locale]", Run("locale set English"));
		Run("log enable Locale");
		Assert.Contains("Loading English with", Run("locale set English"));
		Assert.Contains("<< English\n", Run("locale list"));
		Assert.Contains("[gui] << Locale unloaded\n[gui] clear close exit help locale log network setting\n[gui] _\n[gui] [ ] ID_CON_COLLAPSE\n", Run("locale unload"));
		Assert.Contains("<< Locale is now set to: English\n", Run("locale set English"));
		Game.Do("type clear", "key Return");
		Game.Frames(1);
		Assert.DoesNotContain("[gui] >>", Game.Screen);
	}

	[Fact]
	public void CommandsAreCompletedRecalledAndCheckedForTheirArguments()
	{
		Isolated.Run(typeof(ConsoleTests), nameof(CompletedRecalledCheckedBody));
	}

	private static void CompletedRecalledCheckedBody()
	{
		ToLanguageDialog();
		// A dialog with settings of its own, opened and closed: its class stays known, unregistered.
		Game.MenuAction("OnDialog", DataStoreManager.GetMenu("mainmenu").m_subMenus["main"].m_subMenus["settings"].m_item);
		Game.Frames(1);
		Game.Do("click SettingsDialog(Clone)/OK");
		OpenConsole();
		Assert.DoesNotContain("Exception", Run("setting get SettingsDialog.m_hostPortHistory"));
		// A server that cannot start is reported, and the input is empty for the next command.
		string listen = Run("network listen 99999");
		Assert.Contains("[gui] << Operation failed\n", listen);
		Assert.Contains("\n[gui] _\n", listen);
		Assert.Contains("<< Unrecognized command\n", Run("sett"));
		Assert.Contains("<< Missing arguments\\nUsage: Gets the setting named", Run("setting get"));
		Assert.Contains("<< Too many arguments\\nUsage: Invoke help", Run("help me"));
		// Tab completes the command and then the setting's name, as far as it is unambiguous.
		Game.Do("type se", "key Tab", "type g", "key Tab", "type DeviceSettings.m_hostG", "key Tab");
		Game.Frames(1);
		Assert.Contains("[gui] setting get DeviceSettings.m_hostGamePort\n", Game.Screen);
		Game.Do("key Return");
		Game.Frames(1);
		Assert.Contains("<< 31183\n", Game.Screen);
		// Up brings back the commands entered, the latest first.
		Game.Do("key UpArrow", "key UpArrow");
		Game.Frames(1);
		Assert.Contains("[gui] help me\n", Game.Screen);
	}

	[Fact]
	public void ConsoleOpensOverTheErrorDialog()
	{
		Isolated.Run(typeof(ConsoleTests), nameof(OverTheErrorDialogBody));
	}

	private static void OverTheErrorDialogBody()
	{
		Game.ToMainMenu(true);
		OpenConsole();
		Assert.Contains("[gui] Loading asset bundle: Menu/Menu  [Core]\n", Game.Screen);
		// Escape also reaches the main menu, which cancels its front dialog: the error dialog's
		// cancel runs the credits, and the next key pressed quits.
		Assert.DoesNotContain("errorDialog", Game.Screen);
		Assert.Contains("creditsScroller/label", Game.Screen);
	}

	[Fact]
	public void ExitQuitsTheGame()
	{
		Isolated.Run(typeof(ConsoleTests), nameof(ExitBody));
	}

	private static void ExitBody()
	{
		// An earlier session's three commands are kept, and the history since set to hold one.
		string settings = Path.Combine(ToLanguageDialog("m_maxCommandBuffer = 1\nm_commandHistory[0] = \"help\"\nm_commandHistory[1] = \"clear\"\nm_commandHistory[2] = \"close\"\n"), "DefaultPlayer.ini");
		OpenConsole();
		Game.Do("type exit", "key Return");
		Game.Frames(1);
		// The game takes the quit over: StatManager saves the stats, cancels the engine's quit and
		// ends the process at its next Update, so no frame may run here after it.
		Assert.True(Engine.QuitCancelled);
		Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "stats")));
		// The settings keep the one command of the history, not the ones it let go.
		string saved = File.ReadAllText(settings);
		Assert.Contains("m_commandHistory[0] = \"exit\"", saved);
		Assert.DoesNotContain("m_commandHistory[1]", saved);
	}
}
