using StandIn;
using Xunit;

public class StartTests
{
	[Fact]
	public void StartShowsTheLanguageDialogThenRefusesAndQuits()
	{
		Isolated.Run(typeof(StartTests), nameof(StartBody));
	}

	private static void StartBody()
	{
		Game.Boot();
		Game.Until(delegate { return Game.Screen.Contains("languageDialog(Clone)/languagesArea/prefab(Clone): English"); }, 600, "the language dialog on a first run");
		Game.Do("click okButton");
		Game.Until(delegate { return Game.Screen.Contains("errorDialog(Clone)/textLabel: " + Locale.Get("GUI_dialog-steamfailed")); }, 60, "the platform error");
		Game.Do("click errorDialog(Clone)/OK");
		Assert.DoesNotContain("errorDialog", Game.Screen);
		Game.Do("key Escape");
		// The game takes the quit over: StatManager saves, cancels the engine's quit and ends the
		// process at its next Update, so no frame may run here after it.
		Assert.True(Engine.QuitCancelled);
	}
}
