// The scene table, continued: the Loading scene and the Game and Editor scenes that it loads.
using System.Collections.Generic;
using StandIn;
using UnityEngine;

public static partial class Scenes
{
	static partial void RegisterGame()
	{
		s_prefabFields.AddRange(new string[] { "RoadTool.m_heightIndicator", "PlacementTool.m_heightIndicator", "InfoTool.m_inputDialog", "CompanyBar.m_errorDialog" });
		s_links["Loading"] = delegate(List<GameObject> roots) { roots[0].GetComponent<LoadingBar>().m_sceneRoot = roots.ToArray(); };
		s_links["Game"] = delegate(List<GameObject> roots) { LinkedWorld("Game", roots); };
		s_links["Editor"] = delegate(List<GameObject> roots) { LinkedWorld("Editor", roots); };
		Engine.Scenes["Loading"] = new RootSpec[] { new RootSpec("LoadingBar", null, typeof(LoadingBar)) };
		Engine.Scenes["Game"] = World(false);
		Engine.Scenes["Editor"] = World(true);
	}

	private static RootSpec[] World(bool editor)
	{
		List<RootSpec> roots = new List<RootSpec>
		{
			new RootSpec("GameState", "GameState", typeof(GameState), typeof(ActionManager), typeof(ObjectManager), typeof(TerrainManager),
				typeof(TransportManager), typeof(PathManager), typeof(DataManager), typeof(ScenarioManager), typeof(RulesetManager), typeof(CityManager),
				typeof(MinimapRenderer), typeof(LodManager), typeof(InstancePool), typeof(LightManager), typeof(BillboardManager), typeof(HudOrganizer),
				typeof(AmbientManager)),
			new RootSpec("Main Camera", "MainCamera", typeof(Camera), typeof(CameraController), typeof(AudioListener), typeof(ZoneEffect), typeof(TiltShift)),
			new RootSpec("Weather", "Weather", typeof(Weather), typeof(Fog), typeof(MeshRenderer), typeof(MeshFilter)),
			new RootSpec("Water", "Water", typeof(WaterBase), typeof(PlanarReflection)),
			new RootSpec("Player", "Player", editor ? typeof(EditorPlayer) : typeof(LocalPlayer)),
			new RootSpec("PlayerTools", "PlayerTools", editor
				? new System.Type[] { typeof(ToolsController), typeof(AssetBrowser), typeof(InfoTool), typeof(TerrainTool), typeof(RoadTool), typeof(PlacementTool),
					typeof(BulldozerTool), typeof(ZoneTool), typeof(LineTool), typeof(ScenarioTool), typeof(ToolbarTool) }
				: new System.Type[] { typeof(ToolsController), typeof(AssetBrowser), typeof(InfoTool), typeof(TerrainTool), typeof(RoadTool), typeof(PlacementTool),
					typeof(BulldozerTool), typeof(ZoneTool), typeof(LineTool), typeof(ScenarioTool) }),
		};
		if (!editor)
		{
			RootSpec hud = new RootSpec("GameHUD", "GameHUD", typeof(UIPanel));
			hud.Children = new RootSpec[]
			{
				new RootSpec("UICamera", null, typeof(Camera), typeof(UICamera)),
				new RootSpec("StatusBar", null, typeof(StatusBar)),
				new RootSpec("Time", null, typeof(TimeBarTime)),
				new RootSpec("Pause", null, typeof(Checkbox), typeof(TimeBarButton)),
				new RootSpec("Play", null, typeof(Checkbox), typeof(TimeBarButton)),
				new RootSpec("Fast", null, typeof(Checkbox), typeof(TimeBarButton)),
				new RootSpec("Fastest", null, typeof(Checkbox), typeof(TimeBarButton)),
				new RootSpec("Tools", null, typeof(IconBarButton)),
				new RootSpec("Transport", null, typeof(IconBarButton)),
				new RootSpec("Views", null, typeof(IconBarButton)),
				new RootSpec("Company", null, typeof(IconBarButton)),
				new RootSpec("Menu", null, typeof(IconBarButton)),
				new RootSpec("ViewBar", null, typeof(ViewBar)),
				new RootSpec("CompanyBar", null, typeof(CompanyBar)),
				new RootSpec("LineBar", null, typeof(LineBar)),
				new RootSpec("PetitionBar", null, typeof(PetitionBar)),
				new RootSpec("TutorialBar", null, typeof(TutorialBar)),
				new RootSpec("MiniViewport", null, typeof(MiniViewport), typeof(MiniMapArea), typeof(SelectionArrow)),
				new RootSpec("SecondaryCamera", null, typeof(Camera), typeof(SecondaryCamera)),
				new RootSpec("PauseMenu", null, typeof(ControlGrid), typeof(PauseMenu)),
				new RootSpec("GameArea", null, typeof(BoxCollider), typeof(GameAreaController), typeof(Tooltip)),
				new RootSpec("TooltipWindow", null, typeof(TooltipWindow)),
			};
			roots.Add(hud);
		}
		roots.Add(new RootSpec("DialogWindows", "DialogWindows"));
		roots.Add(new RootSpec("GraphWindows", "GraphWindows"));
		return roots.ToArray();
	}

	/// <summary>What the scene files set on their objects before they wake.</summary>
	private static void LinkedWorld(string scene, List<GameObject> roots)
	{
		GameObject state = roots[0];
		// Path layers: 0 cars, 1 tracks and trams, 2 pedestrians, 3 the transport graph, 4 trolleys.
		state.GetComponent<PathManager>().m_layerCount = 5;
		state.GetComponent<ScenarioManager>().m_canActivateObjectives = scene == "Game";
		state.GetComponent<ObjectManager>().m_cameras = new Camera[] { roots[1].GetComponent<Camera>() };
		// The tools wait disabled until the tools controller makes one current.
		foreach (ToolBase tool in roots[5].GetComponents<ToolBase>())
			tool.enabled = false;
		if (scene != "Game")
			return;
		Transform hud = roots[6].transform;
		int speed = 0;
		foreach (string name in new string[] { "Pause", "Play", "Fast", "Fastest" })
		{
			Transform button = hud.Find(name);
			button.GetComponent<TimeBarButton>().m_simulationSpeed = speed == 3 ? 4 : speed;
			Checkbox checkbox = button.GetComponent<Checkbox>();
			checkbox.option = true;
			checkbox.startsChecked = speed == 1;
			speed++;
		}
		foreach (string name in new string[] { "Tools", "Transport", "Views", "Company" })
			hud.Find(name).GetComponent<IconBarButton>().m_menu = name.ToLowerInvariant();
		hud.Find("Menu").GetComponent<IconBarButton>().m_menu = "pausemenu";
		CameraController camera = roots[1].GetComponent<CameraController>();
		camera.m_uiCamera = hud.Find("UICamera").GetComponent<Camera>();
		camera.m_pauseMenuButton = hud.Find("Menu").GetComponent<IconBarButton>();
	}
}
