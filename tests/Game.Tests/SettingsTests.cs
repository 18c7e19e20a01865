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
		// Each tab shows its page alone.
		Assert.Contains("SettingsDialog(Clone)/page0/qualityDropdown/label: ", Game.Screen);
		Game.Do("click SettingsDialog(Clone)/tabs/2", "click page2/edgeScrollingCheck");
		Assert.DoesNotContain("SettingsDialog(Clone)/page0/", Game.Screen);
		// A control's primary key takes the next key pressed.
		Game.Do("click page2/controlsArea/row(Clone)[8]/primaryCheck", "key J");
		Assert.Contains("page2/controlsArea/row(Clone)[8]/primaryLabel: J\n", Game.Screen);
		Game.Do("click SettingsDialog(Clone)/tabs/3", "text page3/hostPortDropdown/input 35791", "click SettingsDialog(Clone)/OK");
		// The dialog opens again on the page it was left on.
		Open("settings");
		Assert.Contains("SettingsDialog(Clone)/page3/", Game.Screen);
		Assert.DoesNotContain("SettingsDialog(Clone)/page2/", Game.Screen);
		Game.Do("key Escape");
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
		// In a game, the camera turns left by the key it was given, not by the one it had.
		SettingsManager.playTutorial = false;
		Game.StartSandbox("");
		CameraController camera = UnityEngine.Object.FindObjectOfType(typeof(CameraController)) as CameraController;
		Quaternion angle = camera.m_rotation.target;
		Game.Do("key Q");
		Assert.Equal(angle, camera.m_rotation.target);
		Game.Do("key J");
		Assert.NotEqual(angle, camera.m_rotation.target);
		NoExceptions();
	}

	[Fact]
	public void ASettingsFileThatCannotBeReadIsKeptAsItWas()
	{
		Isolated.Run(typeof(SettingsTests), nameof(LockedFileBody));
		Isolated.Run(typeof(SettingsTests), nameof(BrokenLineBody));
	}

	private static void LockedFileBody()
	{
		string text = "[Console]\nm_enable = True\n";
		Assert.Equal(text, File.ReadAllText(StartAndQuit(text, true)));
	}

	private static void BrokenLineBody()
	{
		string text = "[Console]\nm_enable = True\nm_collapse True\n";
		Assert.Equal(text, File.ReadAllText(StartAndQuit(text, false)));
	}

	/// <summary>A start on a user folder whose settings file holds text, held open by another
	/// program while the game starts where locked; the error dialog's OK quits. Returns the
	/// file.</summary>
	private static string StartAndQuit(string text, bool locked)
	{
		string user = Isolated.NewUserPath();
		string file = Path.Combine(user, "DefaultPlayer.ini");
		File.WriteAllText(file, text);
		using (FileStream other = locked ? new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None) : null)
		{
			Player.Boot(Isolated.DataPath, user);
			Game.Until(delegate { return Game.Screen.Contains("languagesArea/prefab(Clone): English"); }, 600, "the language dialog");
		}
		Game.Do("click okButton");
		Game.Until(delegate { return Game.Screen.Contains("errorDialog(Clone)/textLabel"); }, 60, "the error dialog");
		Game.Do("click errorDialog(Clone)/OK", "key Escape");
		Assert.True(Engine.QuitCancelled);
		return file;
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
		Game.Do("click SettingsDialog(Clone)/tabs/2", "click page2/edgeScrollingCheck", "click page2/mouseZoomCheck");
		Assert.False(SettingsManager.edgeScrolling);
		Assert.False(SettingsManager.mouseZoom);
		// Escape leaves a key waiting for a new one as it was; a secondary key takes the next key.
		string row = "page2/controlsArea/row(Clone)[8]/";
		Game.Do("click " + row + "primaryCheck", "key Escape", "click " + row + "secondaryCheck", "key J");
		Assert.Contains(row + "primaryLabel: Q\n", Game.Screen);
		Assert.Contains(row + "secondaryLabel: J\n", Game.Screen);
		// Shadows chosen by hand make the quality the custom entry.
		Game.Do("click SettingsDialog(Clone)/tabs/0", "click page0/shadowsDropdown/down", "click dropdownList(Clone)/items/item(Clone)[3]");
		Assert.Contains("SettingsDialog(Clone)/page0/shadowsDropdown/label: High\n", Game.Screen);
		Assert.Contains("SettingsDialog(Clone)/page0/qualityDropdown/label: Custom\n", Game.Screen);
		// Escape cancels the front dialog only.
		Game.Do("key Escape");
		Assert.True(SettingsManager.edgeScrolling);
		Assert.True(SettingsManager.mouseZoom);
		Assert.Equal(KeyCode.None, SettingsManager.GetSecondaryKey(SettingsManager.InputKeyType.CameraRotateLeft));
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
		// A rule's row tells what the rule does in its tooltip.
		Game.Do("hover RulesetDialog(Clone)/itemsGrid/rule(Clone)[0]");
		Game.Until(delegate { return Game.Screen.Contains("TooltipWindow/label: " + Locale.Get("RULESET_HINT_time-speed") + "\n"); }, 30, "the rule's hint");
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
