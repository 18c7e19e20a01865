// The map editor, the scenario editor and the campaign, from the main menu behind the ownership
// check, as the menu items start them.
using System.IO;
using StandIn;
using UnityEngine;
using Xunit;

public class EditorTests
{
	[Fact]
	public void EditorNewMapGeneratorAndBrushShapeTheGround()
	{
		Isolated.Run(typeof(EditorTests), nameof(GeneratorAndBrushBody));
	}

	private static void GeneratorAndBrushBody()
	{
		TerrainManager terrain = StartEditor("newmap", null).m_terrainManager;
		Assert.Contains("[gui] " + string.Format(Locale.Get("ID_MAP_LABEL"), string.Empty) + "\n", Game.Screen);
		Assert.Equal(0f, Highest(terrain));
		// The terrain tool opens on its generators, the Voronoi filter first.
		Game.Do("click Terrain", "click Apply");
		WaitForTools(delegate { return Highest(terrain) > 100f; }, "the Voronoi filter to raise peaks");

		// The height brush, stroked under the mouse, raises the ground there.
		Game.Do("click Edit");
		Vector3 ground = UnderMouse();
		float before = terrain.SampleFinalHeight(ground);
		Stroke(1);
		float raised = terrain.SampleFinalHeight(ground);
		Assert.True(raised > before + 7f, "raised from " + before + " to " + raised);
		// Stroked with the right button, it lowers the ground.
		Stroke(1, 1);
		Assert.True(terrain.SampleFinalHeight(ground) < raised - 7f, "lowered from " + raised + " to " + terrain.SampleFinalHeight(ground));
		// The third mode sets the day and the fog.
		Game.Do("click " + Locale.Get("ID_TE_SETTINGS"));
		Assert.Contains("[gui] " + Locale.Get("ID_FOG_SETTINGS") + "\n", Game.Screen);
	}

	[Fact]
	public void EditorFlattenBrushStopsAtItsTarget()
	{
		Isolated.Run(typeof(EditorTests), nameof(FlattenBody));
	}

	private static void FlattenBody()
	{
		TerrainManager terrain = StartEditor("newmap", null).m_terrainManager;
		Game.Do("click Terrain", "click Edit");
		Vector3 ground = UnderMouse();
		Stroke(1);
		Assert.Equal(15f, terrain.SampleFinalHeight(ground));
		// Flatten to the target 0: 7.5 a step, so the third step would go below it.
		Game.Do("click " + Locale.Get("ID_TE_FLATTEN_TT"));
		Stroke(2);
		Assert.Equal(0f, terrain.SampleFinalHeight(ground));
	}

	[Fact]
	public void EditorPaintsATextureAndPlantsTreesUnderTheBrush()
	{
		Isolated.Run(typeof(EditorTests), nameof(TexturesAndTreesBody));
	}

	private static void TexturesAndTreesBody()
	{
		GameState state = StartEditor("newmap", null);
		Game.Do("click Terrain", "click Edit", "click " + Locale.Get("ID_TE_TEXTURE_TT"));
		Vector3 ground = UnderMouse();
		// The cell of the texture map under the pointer: the map spans its cells from edge to edge.
		float span = FixedMath.FixedToFloat((state.m_terrainManager.m_resolution - 1) * state.m_terrainManager.m_scale);
		int x = Mathf.FloorToInt((ground.x / span + 0.5f) * (state.m_terrainManager.m_resolution - 1));
		int z = Mathf.FloorToInt((ground.z / span + 0.5f) * (state.m_terrainManager.m_resolution - 1));
		// The asset browser offers the terrain's textures; grass is painted to full strength in two
		// steps of 0.5.
		Game.Do("click Grass");
		Stroke(1);
		Assert.Equal(255u, state.m_terrainManager.GetAlphamaps(x, z, 1, 1)[0, 0] & 0xFF);

		Game.Do("click " + Locale.Get("ID_TE_TREE_TT"));
		Stroke(1);
		FixedBounds3D around;
		around.minX = FixedMath.FloatToFixed(ground.x - 100f);
		around.maxX = FixedMath.FloatToFixed(ground.x + 100f);
		around.minZ = FixedMath.FloatToFixed(ground.z - 100f);
		around.maxZ = FixedMath.FloatToFixed(ground.z + 100f);
		around.minY = -10485760;
		around.maxY = 10485760;
		int trees = 0;
		for (ObjectData o = state.m_objectManager.GetProps(around); o != null; )
		{
			ObjectData next = o.m_tempNext;
			o.m_tempNext = null;
			// A planted tree is drawn as a billboard.
			if (o is TreeData && ((TreeData)o).m_billboardID != -1)
				trees++;
			o = next;
		}
		Assert.True(trees > 0, "trees planted");
	}

	[Fact]
	public void NormalizeMapsTheLowestGroundToItsMinimumAndTheHighestToItsMaximum()
	{
		Isolated.Run(typeof(EditorTests), nameof(NormalizeBody));
	}

	private static void NormalizeBody()
	{
		TerrainManager terrain = StartEditor("newmap", null).m_terrainManager;
		int size = terrain.m_resolution;
		float[,] heights = new float[size, size];
		heights[100, 200] = -6f;
		heights[300, 400] = 10f;
		terrain.SetHeights(0, 0, heights);
		// The normalize filter's own preset maps the map's range onto 0..1.
		Game.Do("click Terrain", "click " + Locale.Get("ID_TE_NORMALIZE_FILTER_TT"), "click Apply");
		WaitForTools(delegate { return terrain.GetHeight(400, 300) != 10f; }, "the normalize filter");
		Assert.Equal(0f, terrain.GetHeight(200, 100));
		Assert.Equal(1f, terrain.GetHeight(400, 300));
		Assert.Equal(0.375f, terrain.GetHeight(0, 0));
	}

	[Fact]
	public void GeneratorSettingsStayForTheNextEditorSession()
	{
		Isolated.Run(typeof(EditorTests), nameof(SettingsBody));
	}

	private static void SettingsBody()
	{
		StartEditor("newmap", null);
		Game.Do("click Terrain", "click " + Locale.Get("ID_TE_SINE_TT"), "click " + Locale.Get("ID_TE_ADD"));
		ExitToMenu();
		StartEditor("newmap", null);
		Game.Do("click Terrain");
		string screen = Game.Screen;
		Assert.Contains("Linear | *Sine* | Tangent", screen);
		Assert.Contains("Blend | *Add* | Subtract", screen);
	}

	[Fact]
	public void EditorSavesTheMapUnderTheUserMapsAndTheSandboxDialogListsIt()
	{
		Isolated.Run(typeof(EditorTests), nameof(SaveMapBody));
	}

	private static void SaveMapBody()
	{
		StartEditor("newmap", null);
		Game.Do("click " + Locale.Get("ID_SAVE_LEVEL_TT"), "click _", "type hills", "click OK");
		string file = Application.persistentDataPath + "/Maps/hills.map";
		Game.Until(delegate { return File.Exists(file) && !ProgressBar.IsShowing(); }, 300, "the map saved");
		Game.Frames(1);
		Assert.Contains("[gui] " + string.Format(Locale.Get("ID_MAP_LABEL"), "hills") + "\n", Game.Screen);
		ExitToMenu();
		Game.MenuAction("OnDialog", MenuItem("main", "sandbox"));
		Game.Until(delegate { return Game.Screen.Contains("SandboxDialog(Clone)/filesArea/prefab(Clone)[1]: *hills"); }, 30, "the sandbox dialog lists the map");
	}

	[Fact]
	public void ScenarioEditorSavesAnObjectiveWithItsTaskAndLoadsThem()
	{
		Isolated.Run(typeof(EditorTests), nameof(ScenarioBody));
	}

	private static void ScenarioBody()
	{
		Game.ToMainMenu();
		// The user has a map of their own; the new-scenario item's file dialog hands it over.
		string maps = Application.persistentDataPath + "/Maps";
		Directory.CreateDirectory(maps);
		File.Copy(Application.dataPath + "/Data/Maps/map1.map", maps + "/valley.map");
		StartEditor("newscenario", maps + "/valley.map");
		Game.Do("click _", "type Link the valley", "click " + Locale.Get("ID_TASK_TYPE_0"), "click " + Locale.Get("ID_TASK_TYPE_1"));
		Game.Do("click " + Locale.Get("ID_SAVE_LEVEL_TT"), "click _", "type first", "click OK");
		string file = Application.persistentDataPath + "/Scenarios/first.scenario";
		Game.Until(delegate { return File.Exists(file) && !ProgressBar.IsShowing(); }, 300, "the scenario saved");
		ExitToMenu();

		// The load-scenario item's file dialog hands the file over.
		GameState state = StartEditor("loadscenario", file);
		Assert.Equal(maps + "/valley.map", state.m_lastMapName);
		ScenarioData scenario = state.m_scenarioManager.m_scenario;
		Assert.Equal("*valley", scenario.m_mapFileName);
		Assert.Single(scenario.m_objectives);
		Assert.Equal("Link the valley", scenario.m_objectives[0].m_descriptionText);
		Assert.Equal(ScenarioData.Task.Type_BuildLines, scenario.m_objectives[0].m_tasks[0].m_type);
		string screen = Game.Screen;
		Assert.Contains("[gui] " + string.Format(Locale.Get("ID_SCENARIO_LABEL"), "first") + "\n", screen);
		Assert.Contains("[gui] [" + Locale.Get("ID_TASK_TYPE_1") + "]\n", screen);
		// The editor has one tool, so the third tool's key changes nothing.
		Game.Do("key F3");
		Assert.Contains("[gui] [" + Locale.Get("ID_TASK_TYPE_1") + "]\n", Game.Screen);
	}

	[Fact]
	public void CampaignScenarioObjectivePassesByTheConsoleCommand()
	{
		Isolated.Run(typeof(EditorTests), nameof(CampaignBody));
	}

	private static void CampaignBody()
	{
		Game.ToMainMenu(true);
		// The tutorial is switched off, as the settings dialog's tutorial box does; with it on, a
		// first campaign plays the tutorial instead.
		SettingsManager.playTutorial = false;
		Game.MenuAction("OnDialog", MenuItem("main", "campaign"));
		Game.Until(delegate { return Game.Screen.Contains("CampaignDialog(Clone)/scenarioArea/row(Clone)"); }, 30, "the campaign's scenarios");
		// The second scenario waits for the first to be completed.
		Assert.DoesNotContain(Locale.Get("SCENARIO_NAME_default-scenario2"), Game.Screen);
		Game.Do("click CampaignDialog(Clone)/difficultyDropdown/down", "click dropdownList(Clone)/items/item(Clone)[1]", "click CampaignDialog(Clone)/OK");
		Game.Until(delegate { return Game.State != null && Game.State.m_gameStarted && Game.State.m_scenarioManager.m_objectives != null; }, 900, "the scenario's objective");
		Assert.Equal(100, Game.State.m_incomeMultiplier);
		ScenarioData.Objective objective = Game.State.m_scenarioManager.m_objectives[0];
		Assert.Equal("default/scenario1", objective.m_scenarioName);
		Assert.Equal(ScenarioData.Objective.State_Waiting, objective.m_state);
		// The petition is accepted as its button does.
		Game.State.m_actionManager.AddAction(new PetitionAction(objective, true, Game.State.m_localPlayer));
		Game.Until(delegate { return objective.m_state == ScenarioData.Objective.State_Active; }, 60, "the objective taken on");
		Game.Frames(60);
		Assert.Equal(ScenarioData.Objective.State_Active, objective.m_state);
		Game.Do("key shift+Escape", "type scenario pass objective", "key Return");
		Game.Until(delegate { return objective.m_state == ScenarioData.Objective.State_Completed; }, 300, "the objective passed");

		// The scenario's last objective follows and completes it: its panel saves the game, then
		// its OK leads back to the menu, where the campaign offers the second scenario.
		string panel = "DialogWindows/panelPrefab(Clone)";
		Game.Until(delegate { return Game.Screen.Contains(panel + "/descLabel: The scenario is completed."); }, 600, "the scenario completed");
		Game.Until(delegate { return Game.Screen.Contains(panel + "/okButton"); }, 30, "the game saved");
		Game.Do("click " + panel + "/okButton");
		Game.Until(delegate { return GameObject.FindWithTag("MainMenu") != null && DataStoreManager.GetMenu("mainmenu") != null; }, 300, "the main menu");
		Game.MenuAction("OnDialog", MenuItem("main", "campaign"));
		Game.Until(delegate { return Game.Screen.Contains("CampaignDialog(Clone)/scenarioArea/row(Clone)[1]/nameLabel: " + Locale.Get("SCENARIO_NAME_default-scenario2")); }, 30, "the second scenario offered");
		// The saved difficulty shows again; the rows select one scenario at a time.
		Assert.Contains("CampaignDialog(Clone)/difficultyDropdown/label: " + Locale.Get("MENU_DIFFICULTY_NORMAL"), Game.Screen);
		Game.Do("click CampaignDialog(Clone)/scenarioArea/row(Clone)[0]");
		string first = string.Format(Locale.Get("MENU_CAMPAIGN_SCENARIO_PATTERN"), Locale.Get("SCENARIO_NAME_default-scenario1"));
		Assert.Contains("CampaignDialog(Clone)/scenarioLabel: " + first, Game.Screen);
		// The second continues from the first one's save, at the difficulty picked for it.
		Game.Do("click CampaignDialog(Clone)/scenarioArea/row(Clone)[1]", "click CampaignDialog(Clone)/difficultyDropdown/down", "click dropdownList(Clone)/items/item(Clone)[0]", "click CampaignDialog(Clone)/OK");
		Game.Until(delegate { return Game.State != null && Game.State.m_gameStarted && Game.State.m_scenarioManager.m_objectives != null; }, 900, "the second scenario's objective");
		Assert.Equal("default/scenario2", Game.State.m_scenarioManager.m_objectives[0].m_scenarioName);
		Assert.Equal(150, Game.State.m_incomeMultiplier);
	}

	[Fact]
	public void AFirstCampaignPlaysTheTutorialInsteadOfItsScenario()
	{
		Isolated.Run(typeof(EditorTests), nameof(TutorialBody));
	}

	private static void TutorialBody()
	{
		Game.ToMainMenu();
		Game.MenuAction("OnDialog", MenuItem("main", "campaign"));
		Game.Until(delegate { return Game.Screen.Contains("CampaignDialog(Clone)/scenarioArea/row(Clone)"); }, 30, "the campaign's scenarios");
		Game.Do("click CampaignDialog(Clone)/OK");
		Game.Until(delegate { return Game.Screen.Contains("GameHUD/TutorialBar/textLabel: " + Locale.Get("TUTORIAL_TEXT_1")); }, 900, "the tutorial's first step");
		Assert.Null(Game.State.m_scenarioManager.m_scenarioFileName);
		// The camera moved and turned, the bar's button goes on to the next step.
		Game.Do("key Home", "key Q");
		Game.Frames(30);
		Game.Do("click TutorialBar/Next");
		string second = string.Format(Locale.Get("TUTORIAL_TITLE_PATTERN"), Locale.Get("TUTORIAL_TITLE_2"), 2, 18);
		Game.Until(delegate { return Game.Screen.Contains("GameHUD/TutorialBar/titleLabel: " + second); }, 60, "the tutorial's second step");
		// The button skips on, to the graphs' step with the views bar never opened. At the vehicle
		// shop's step a depot's panel is open: the shop's and the timetable's steps find no dialog
		// of theirs under the dialog windows, and make none.
		for (int step = 3; step <= 14; step++)
		{
			Game.Do("click TutorialBar/Next");
			if (step == 6)
			{
				TransportTests.Centre();
				TransportTests.Network();
				DepotData depot = TransportTests.Objects<DepotData>(Game.State)[0];
				TransportTests.OpenPanel(depot);
				Game.Frames(2);
				// The step's pointer goes to the panel's Buy button.
				TutorialBar bar = GameObject.Find("GameHUD/TutorialBar").GetComponent<TutorialBar>();
				object target = typeof(TutorialArrow).GetField("m_target", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(bar.m_tutorialArrow);
				Assert.Same(bar.m_infoTool.m_selectionPanels[depot].m_buyButton.collider, target);
			}
			Game.Frames(60);
			string title = string.Format(Locale.Get("TUTORIAL_TITLE_PATTERN"), Locale.Get("TUTORIAL_TITLE_" + step), step, 18);
			Assert.Contains("GameHUD/TutorialBar/titleLabel: " + title, Game.Screen);
			Assert.Empty(Object.FindObjectsOfType(typeof(VehicleShopDialog)));
			Assert.Empty(Object.FindObjectsOfType(typeof(TimetableDialog)));
		}
		Assert.DoesNotContain(StandIn.Engine.Errors, delegate(string e) { return e.Contains("Exception"); });
	}

	// ---- steps ----

	private static MenuDataStore.MenuItemInfo MenuItem(string page, string name)
	{
		return DataStoreManager.GetMenu("mainmenu").m_subMenus[page].m_subMenus[name].m_item;
	}

	/// <summary>From the main menu, the editor as the editor page's item starts it: the new-map
	/// item by itself, the others with the file their dialog hands over.</summary>
	private static GameState StartEditor(string item, string file)
	{
		if (GameObject.FindWithTag("MainMenu") == null)
			Game.ToMainMenu();
		// The pointer rests on the middle of the screen.
		Game.Do("mouse " + Screen.width / 2 + " " + Screen.height / 2);
		MenuDataStore.MenuItemInfo info = MenuItem("editor", item);
		if (file == null)
			Game.MenuAction(info.m_action, info);
		else
			Game.MenuAction(Utilities.StringSplit(info.m_options, ',')[0].Substring(3), file);
		Game.Until(delegate { return Game.State != null && Game.State.m_gameStarted; }, 900, "the editor");
		Game.Frames(2);
		return Game.State;
	}

	private static void ExitToMenu()
	{
		Game.Do("click " + Locale.Get("ID_EXIT_BUTTON"), "click " + Locale.Get("ID_OK"));
		Game.Until(delegate { return GameObject.FindWithTag("MainMenu") != null && DataStoreManager.GetMenu("mainmenu") != null; }, 300, "the main menu");
	}

	/// <summary>A generator works on a thread of its own; its progress bar goes once it is done.</summary>
	private static void WaitForTools(System.Func<bool> done, string what)
	{
		Game.Until(delegate { return done() && !ProgressBar.IsShowing(); }, 20000, what);
	}

	/// <summary>The highest ground, looked for every 16 height points.</summary>
	private static float Highest(TerrainManager terrain)
	{
		float highest = float.MinValue;
		for (int z = 0; z < terrain.m_resolution; z += 16)
		{
			for (int x = 0; x < terrain.m_resolution; x += 16)
				highest = Mathf.Max(highest, terrain.GetHeight(x, z));
		}
		return highest;
	}

	/// <summary>The ground under the pointer, as the camera sees it once it has come to rest over
	/// the ground.</summary>
	private static Vector3 UnderMouse()
	{
		Transform camera = GameObject.FindWithTag("MainCamera").transform;
		Vector3 last = Vector3.zero;
		Game.Until(delegate { bool rest = camera.position == last; last = camera.position; return rest; }, 300, "the camera to rest");
		RaycastHit hit;
		Ray ray = camera.camera.ScreenPointToRay(Input.mousePosition);
		Assert.True(Physics.Raycast(ray, out hit, float.PositiveInfinity, 1 << LayerMask.NameToLayer("Terrain")), "the terrain under the pointer");
		return hit.point;
	}

	/// <summary>A button (the left one unless named) pressed where the pointer is, dragged over the
	/// same spot, released.</summary>
	private static void Stroke(int drags, int button = 0)
	{
		string at = "mouse " + Screen.width / 2 + " " + Screen.height / 2;
		Game.Do("mousedown " + button);
		for (int i = 0; i < drags; i++)
			Game.Do(at);
		Game.Do("mouseup " + button);
	}
}
