/// <summary>
/// What the menu (or the lobby, or a tool that restarts the map) chose for the next session; the
/// loading screen and the game scene read it when they start. The values here are those of a plain
/// sandbox game.
/// </summary>
public static class SessionData
{
	public static bool m_editorMode;
	public static bool m_multiPlayer;
	/// <summary>
	/// The map or saved game to load, null for a new map in the editor.
	/// </summary>
	public static string m_mapToLoad;
	/// <summary>
	/// The scenario file to play, null when there is none.
	/// </summary>
	public static string m_scenario;
	public static RulesetData m_ruleset;
	public static string[] m_rulesetNames;
	/// <summary>
	/// The step LoadingBar has reached, counting up from LoadingState.Loading.
	/// </summary>
	public static int m_loadingState = LoadingState.Loading;
	/// <summary>
	/// -1 when the tutorial is not being played.
	/// </summary>
	public static int m_tutorialStep = -1;
	public static long m_startingMoney = 10000000L;
	public static int m_cityGrowth = 100;
	public static int m_goalType;
	public static int m_goalTarget;
	public static int m_timelimit;
	public static int m_spendMultiplier = 100;
	public static int m_incomeMultiplier = 100;
	public static int m_randomObjectives = 100;
	public static int m_loans = 100;
	/// <summary>
	/// A menu action and its option that the main menu opens with when it is entered again, then
	/// clears.
	/// </summary>
	public static string[] m_menuTransition;
}
