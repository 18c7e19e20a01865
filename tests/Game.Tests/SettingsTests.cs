// Settings, profile and customisation, and rulesets: the main menu's dialogs, what they keep in
// the user folder and read back.
using System;
using System.IO;
using StandIn;
using UnityEngine;
using Xunit;

public class SettingsTests
{
	private const string UserKey = "SettingsTests.user";

	private static MenuDataStore.MenuItemInfo Item(string name)
	{
		return DataStoreManager.GetMenu("mainmenu").m_subMenus["main"].m_subMenus[name].m_item;
	}

	/// <summary>No exception was logged on the way.</summary>
	private static void NoExceptions()
	{
		Assert.DoesNotContain(Engine.Errors, delegate(string e) { return e.Contains("Exception"); });
	}

	/// <summary>What the main menu's item does: its dialog opens.</summary>
	private static void Open(string item)
	{
		Game.MenuAction("OnDialog", Item(item));
		Game.Frames(2);
	}

	[Fact]
	public void SettingsAndProfileAreKeptForTheNextStart()
	{
		Isolated.Run(typeof(SettingsTests), nameof(ChangeAndQuitBody));
		Isolated.Run(typeof(SettingsTests), nameof(NextStartBody));
	}

	private static void ChangeAndQuitBody()
	{
		Game.ToMainMenu();
		AppContext.SetData(UserKey, Application.persistentDataPath);
		Open("settings");
		Game.Do("click SettingsDialog(Clone)/edgeScrollingCheck", "text SettingsDialog(Clone)/hostPortDropdown/input 35791", "click SettingsDialog(Clone)/OK");
		Open("profile");
		Game.Do("text ProfileDialog(Clone)/playerNameInput Alice", "text ProfileDialog(Clone)/companyNameInput Alice = Sons");
		Game.Do("hover ProfileDialog(Clone)/skinColorSelector", "click ProfileDialog(Clone)/skinColorSelector", "click ProfileDialog(Clone)/page0/nextStyle1");
		Game.Do("click ProfileDialog(Clone)/tabs/1", "click ProfileDialog(Clone)/page1/nextLogo", "click ProfileDialog(Clone)/companyColor1/3", "click ProfileDialog(Clone)/OK");
		Assert.DoesNotContain("ProfileDialog", Game.Screen);
		NoExceptions();
		// The menu's quit item: the credits run, and a key quits.
		Game.MenuAction("OnQuitGame", Item("quit"));
		Game.Do("key Escape");
		Assert.True(Engine.QuitCancelled);
	}

	private static void NextStartBody()
	{
		Player.Boot(Isolated.DataPath, (string)AppContext.GetData(UserKey));
		Game.Until(delegate { return Game.Screen.Contains("errorDialog"); }, 600, "the error dialog, with no language dialog");
		Assert.False(SettingsManager.edgeScrolling);
		Assert.Equal(35791, SettingsManager.hostGamePort);
		Assert.Equal("circle", SettingsManager.companyLogo);
		Assert.Equal(0x10, SettingsManager.headStyles);
		Assert.Equal(0xFF490E14u, SettingsManager.companyColor1.ConvertColor());
		Assert.Equal(2L, StatManager.Get<StatManager.Long>("launches-application").m_value);
		Open("profile");
		Assert.Contains("ProfileDialog(Clone)/playerNameInput: Alice\n", Game.Screen);
		Assert.Contains("ProfileDialog(Clone)/companyNameInput: Alice = Sons\n", Game.Screen);
		NoExceptions();
	}

	[Fact]
	public void SettingsDialogCancelledPutsTheSettingsBack()
	{
		Isolated.Run(typeof(SettingsTests), nameof(CancelBody));
	}

	private static void CancelBody()
	{
		Game.ToMainMenu();
		Open("settings");
		Game.Do("click SettingsDialog(Clone)/edgeScrollingCheck", "click SettingsDialog(Clone)/mouseZoomCheck");
		Assert.False(SettingsManager.edgeScrolling);
		Assert.False(SettingsManager.mouseZoom);
		// Shadows chosen by hand make the quality the custom entry.
		Game.Do("click SettingsDialog(Clone)/shadowsDropdown/down", "click dropdownList(Clone)/items/item(Clone)[3]");
		Assert.Contains("SettingsDialog(Clone)/shadowsDropdown/label: High\n", Game.Screen);
		Assert.Contains("SettingsDialog(Clone)/qualityDropdown/label: Custom\n", Game.Screen);
		// Escape cancels the front dialog only.
		Game.Do("key Escape");
		Assert.True(SettingsManager.edgeScrolling);
		Assert.True(SettingsManager.mouseZoom);
		Assert.DoesNotContain("SettingsDialog", Game.Screen);
		Assert.Contains("errorDialog", Game.Screen);
		NoExceptions();
	}

	[Fact]
	public void ProfileDialogRefusesAnInvalidName()
	{
		Isolated.Run(typeof(SettingsTests), nameof(InvalidNameBody));
	}

	private static void InvalidNameBody()
	{
		Game.ToMainMenu();
		Open("profile");
		Game.Do("text ProfileDialog(Clone)/companyNameInput Alice/Sons", "click ProfileDialog(Clone)/OK");
		Assert.Contains(": " + Locale.Get("GUI_dialog-invalidcompanyname"), Game.Screen);
		Assert.Contains("ProfileDialog(Clone)/companyNameInput: Alice/Sons", Game.Screen);
		Assert.Equal(string.Format(Locale.Get("MENU_DEFAULT_COMPANY"), SettingsManager.playerName), SettingsManager.companyName);
	}

	[Fact]
	public void RulesetIsEditedSavedAndLoadedBack()
	{
		Isolated.Run(typeof(SettingsTests), nameof(RulesetBody));
	}

	private static void RulesetBody()
	{
		Game.ToMainMenu();
		Open("rulesets");
		Game.Until(delegate { return Game.Screen.Contains("itemsGrid/rule(Clone)[0]/valueEdit/label: 100%"); }, 60, "the rules");
		// A rule is kept within what the file holds and what rulesets combine to.
		Game.Do("text RulesetDialog(Clone)/itemsGrid/rule(Clone)[1]/valueEdit/input 99999");
		Assert.Contains("rule(Clone)[1]/valueEdit/label: 1000%", Game.Screen);
		Game.Do("text RulesetDialog(Clone)/itemsGrid/rule(Clone)[0]/valueEdit/input 200", "click RulesetDialog(Clone)/Save");
		Game.Frames(1);
		Game.Do("text FileDialog(Clone)/nameInput Fast", "click FileDialog(Clone)/OK");
		Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "Rulesets/Fast.ruleset")));
		Game.Do("click RulesetDialog(Clone)/New");
		Assert.Contains("rule(Clone)[0]/valueEdit/label: 100%", Game.Screen);
		Game.Do("click RulesetDialog(Clone)/Load");
		Game.Frames(1);
		Game.Do("click FileDialog(Clone)/fileGrid/prefab(Clone)", "click FileDialog(Clone)/OK");
		Game.Frames(1);
		Assert.Contains("RulesetDialog(Clone)/titleLabel: " + string.Format(Locale.Get("MENU_RULESET_EDITOR_TITLE"), "Fast"), Game.Screen);
		Assert.Contains("rule(Clone)[0]/valueEdit/label: 200%", Game.Screen);
		// Leaving with changes asks first; Cancel keeps the dialog and its changes.
		Game.Do("text RulesetDialog(Clone)/itemsGrid/rule(Clone)[0]/valueEdit/input 300", "key Escape");
		Game.Frames(1);
		Assert.Contains("ConfirmDialog(Clone)/textLabel: " + Locale.Get("GUI_dialog-rulesetquit"), Game.Screen);
		Game.Do("click ConfirmDialog(Clone)/Cancel");
		Assert.DoesNotContain("ConfirmDialog", Game.Screen);
		Assert.Contains("rule(Clone)[0]/valueEdit/label: 300%", Game.Screen);
		NoExceptions();
	}

	[Fact]
	public void RulesetsCombineByMultiplying()
	{
		RulesetData a = Rules("time-speed", 33, "car-amount", 40);
		RulesetData b = Rules("time-speed", 150, "citizen-speed", 1000);
		RulesetData c = Rules("citizen-speed", 900, "car-amount", 1);
		RulesetData combined = RulesetData.CombineRulesets(new RulesetData[] { a, null, b, c });
		// Percentages multiply, rounded to the nearest, and stay within 1..1000.
		Assert.Equal(50, combined.m_items[Key("time-speed")]);
		Assert.Equal(1, combined.m_items[Key("car-amount")]);
		Assert.Equal(1000, combined.m_items[Key("citizen-speed")]);
		Assert.Null(RulesetData.CombineRulesets(new RulesetData[] { new RulesetData() }));
	}

	private static RulesetData.Key Key(string id)
	{
		RulesetData.Key key = new RulesetData.Key();
		key.m_category = "general";
		key.m_id = id;
		return key;
	}

	private static RulesetData Rules(string id1, int value1, string id2, int value2)
	{
		RulesetData rules = new RulesetData();
		rules.m_items[Key(id1)] = value1;
		rules.m_items[Key(id2)] = value2;
		return rules;
	}
}
