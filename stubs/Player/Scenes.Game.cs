// The scene table, continued: the Loading scene and the Game and Editor scenes that it loads.
using System.Collections.Generic;
using StandIn;
using UnityEngine;

public static partial class Scenes
{
	static partial void RegisterGame()
	{
		s_prefabFields.AddRange(new string[] { "RoadTool.m_heightIndicator", "PlacementTool.m_heightIndicator", "InfoTool.m_inputDialog", "CompanyBar.m_errorDialog" });
		// A menu button of a control grid (the pause menu's) is a checkbox.
		s_prefabs[typeof(IconBarButton)] = delegate(Component c) { Link(c, "m_checkbox", c.GetComponent<Checkbox>() ?? c.gameObject.AddComponent<Checkbox>()); };
		// A building's prefab and the far-away meshes are drawn with their materials, which the
		// game copies for each instance.
		s_prefabs[typeof(BuildingObject)] = Drawn;
		s_prefabs[typeof(BuildingLOD)] = Drawn;
		s_prefabs[typeof(RoadLOD)] = Drawn;
		s_prefabs[typeof(MiniViewport)] = MiniViewportPanel;
		// A minimap's view cone is drawn with its material, the large map's as the side panel's.
		s_prefabs[typeof(MiniMapArea)] = delegate(Component c) { Drawn(((MiniMapArea)c).m_frustum); };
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
			new RootSpec("Water", "Water", typeof(WaterBase), typeof(PlanarReflection), typeof(BoxCollider)),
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
				// The speed buttons are a group of options of their own, apart from the side panel's tabs.
				new RootSpec("TimeBar", null) { Children = new RootSpec[] {
					new RootSpec("Pause", null, typeof(Checkbox), typeof(TimeBarButton)),
					new RootSpec("Play", null, typeof(Checkbox), typeof(TimeBarButton)),
					new RootSpec("Fast", null, typeof(Checkbox), typeof(TimeBarButton)),
					new RootSpec("Fastest", null, typeof(Checkbox), typeof(TimeBarButton)) } },
				BarButton("Tools"),
				BarButton("Transport"),
				BarButton("Views"),
				BarButton("Company"),
				BarButton("Menu"),
				new RootSpec("ViewBar", null, typeof(ViewBar)),
				new RootSpec("CompanyBar", null, typeof(CompanyBar)),
				new RootSpec("LineBar", null, typeof(LineBar)),
				new RootSpec("PetitionBar", null, typeof(BoxCollider), typeof(ControlGrid), typeof(PetitionBar)),
				new RootSpec("TutorialBar", null, typeof(TutorialBar)),
				// The side panel's tabs show its minimap or the view of the selected object, which a
				// click takes the main camera to.
				new RootSpec("MiniViewport", null, typeof(MiniViewport)) { Children = new RootSpec[] { new RootSpec("MiniMap", null, typeof(MiniMap), typeof(MiniMapArea)), Tab("mapTab"), Tab("viewTab") } },
				new RootSpec("SecondaryCamera", null, typeof(Camera), typeof(BoxCollider), typeof(Button), typeof(SecondaryCamera)),
				new RootSpec("PauseMenu", null, typeof(BoxCollider), typeof(ControlGrid), typeof(PauseMenu)) { Active = false },
				new RootSpec("GameArea", null, typeof(BoxCollider), typeof(GameAreaController), typeof(Tooltip)),
				new RootSpec("TooltipWindow", null, typeof(TooltipWindow)),
			};
			roots.Add(hud);
			roots.Add(new RootSpec("SelectionArrow", null, typeof(MeshFilter), typeof(MeshRenderer), typeof(SelectionArrow)));
		}
		roots.Add(new RootSpec("DialogWindows", "DialogWindows"));
		roots.Add(new RootSpec("GraphWindows", "GraphWindows"));
		return roots.ToArray();
	}

	private static void Drawn(Component c)
	{
		if (c.renderer.sharedMaterial == null)
			c.renderer.sharedMaterial = (Material)Placeholders.Blank(typeof(Material), c.name);
	}

	/// <summary>A tab of the side panel: a checkbox that shows its panel while checked.</summary>
	private static RootSpec Tab(string name)
	{
		return new RootSpec(name, null, typeof(BoxCollider), typeof(Checkbox), typeof(MiniViewportTabButton));
	}

	/// <summary>The side panel: its toggles start off and call their handlers; its buttons act on
	/// the selection.</summary>
	private static void MiniViewportPanel(Component c)
	{
		MiniViewport panel = (MiniViewport)c;
		Toggle(panel.m_undergroundButton, panel, "OnUndergroundView");
		Toggle(panel.m_mapButton, panel, "OnShowLargeMap");
		Toggle(panel.m_zonesButton, panel, "OnToggleZones");
		string[,] buttons =
		{
			{ "previous", "OnSelectPrevious" }, { "history", "OnSelectionHistory" }, { "passengers", "OnPassengersButton" }, { "residents", "OnResidentsButton" },
			{ "workers", "OnWorkersButton" }, { "vehicles", "OnVehiclesButton" }, { "edit", "OnEditButton" }, { "center", "OnCenterButton" },
		};
		for (int i = 0; i < buttons.GetLength(0); i++)
			AddButton(panel, panel.transform, buttons[i, 0] + "Button", buttons[i, 1]).GetComponent<UILabel>().text = buttons[i, 0];
	}

	/// <summary>A button of the HUD's icon bar: a checkbox with its icon.</summary>
	private static RootSpec BarButton(string name)
	{
		RootSpec button = new RootSpec(name, null, typeof(BoxCollider), typeof(Checkbox), typeof(IconBarButton));
		button.Children = new RootSpec[] { new RootSpec("Icon", null, typeof(UISprite)) };
		return button;
	}

	/// <summary>Links a component's field to another object of the scene in place of the
	/// placeholder it was given, which goes.</summary>
	private static void Link(Component owner, string field, object value)
	{
		System.Reflection.FieldInfo f = owner.GetType().GetField(field);
		object old = f.GetValue(owner);
		GameObject placeholder = old is Component ? ((Component)old).gameObject : old as GameObject;
		f.SetValue(owner, value);
		if (placeholder != null && placeholder.transform.parent == owner.transform)
			Object.DestroyImmediate(placeholder);
	}

	/// <summary>What the scene files set on their objects before they wake.</summary>
	private static void LinkedWorld(string scene, List<GameObject> roots)
	{
		GameObject state = roots[0];
		// Path layers: 0 cars, 1 tracks and trams, 2 pedestrians, 3 the transport graph, 4 trolleys.
		state.GetComponent<PathManager>().m_layerCount = 5;
		// The terrain keeps its heights in the simulation's own buffers, which the water checks read.
		state.GetComponent<TerrainManager>().m_doubleBuffered = true;
		state.GetComponent<ScenarioManager>().m_canActivateObjectives = scene == "Game";
		state.GetComponent<ObjectManager>().m_cameras = new Camera[] { roots[1].GetComponent<Camera>() };
		// The sun is a light with a drawn disc.
		GameObject sun = roots[2].GetComponent<Weather>().m_sunTransform.gameObject;
		sun.AddComponent<Light>();
		sun.AddComponent<MeshFilter>();
		sun.AddComponent<MeshRenderer>();
		roots[3].GetComponent<WaterBase>().sharedMaterial = (Material)Placeholders.Blank(typeof(Material), "Water");
		// The water's surface, over the whole map 9 units below zero (the ground shows as shore above
		// it, trees grow no lower), on the Water layer where the water tools look for it.
		roots[3].layer = LayerMask.NameToLayer("Water");
		roots[3].transform.position = new Vector3(0f, -9f, 0f);
		roots[3].GetComponent<BoxCollider>().size = new Vector3(8192f, 0f, 8192f);
		// Every renderer of the scene has its material.
		foreach (GameObject root in roots)
		{
			foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
			{
				if (renderer.sharedMaterial == null)
					renderer.sharedMaterial = (Material)Placeholders.Blank(typeof(Material), renderer.name);
			}
		}
		// The tools of the tool window start off; the tools controller turns on the one in use.
		foreach (ToolBase tool in roots[5].GetComponents<ToolBaseAnchored>())
			tool.enabled = false;
		// The sun's palette: one white colour.
		ColorPalette sunLight = roots[2].GetComponent<Weather>().m_sunLightPalette;
		sunLight.m_colors = new int[] { -1 };
		sunLight.m_width = 1;
		sunLight.m_height = 1;
		if (scene != "Game")
			return;
		Transform hud = roots[6].transform;
		int speed = 0;
		Checkbox[] speedButtons = new Checkbox[4];
		foreach (string name in new string[] { "Pause", "Play", "Fast", "Fastest" })
		{
			Transform button = hud.Find("TimeBar/" + name);
			button.GetComponent<TimeBarButton>().m_simulationSpeed = speed == 3 ? 4 : speed;
			Checkbox checkbox = button.GetComponent<Checkbox>();
			checkbox.option = true;
			checkbox.startsChecked = speed == 1;
			speedButtons[speed++] = checkbox;
		}
		TutorialBar tutorial = hud.Find("TutorialBar").GetComponent<TutorialBar>();
		// The tutorial's button to the next step, and the dialogs it points at.
		AddButton(tutorial, "Next", "OnNextClick");
		Link(tutorial, "m_dialogWindows", roots.Find(delegate(GameObject go) { return go.name == "DialogWindows"; }));
		foreach (string name in new string[] { "Tools", "Transport", "Views", "Company", "Menu" })
		{
			IconBarButton button = hud.Find(name).GetComponent<IconBarButton>();
			button.m_menu = name == "Menu" ? "pausemenu" : name.ToLowerInvariant();
			Link(button, "m_checkbox", button.GetComponent<Checkbox>());
			button.m_checkbox.startsChecked = false;
			Link(button, "m_icon", button.transform.Find("Icon").GetComponent<UISprite>());
			// The bar's menus open submenus; the pause menu is a panel of the HUD.
			Link(button, "panel", name == "Menu" ? hud.Find("PauseMenu").gameObject : null);
			if (name == "Menu")
				Link(button, "m_subMenu", null);
			else
				Link(tutorial, "m_" + name.ToLowerInvariant() + "Button", button.GetComponent<Checkbox>());
		}
		foreach (string name in new string[] { "ViewBar", "CompanyBar", "LineBar", "PetitionBar" })
			Link(tutorial, "m_" + char.ToLowerInvariant(name[0]) + name.Substring(1), hud.Find(name).GetComponent(name));
		MiniViewport miniViewport = hud.Find("MiniViewport").GetComponent<MiniViewport>();
		Transform map = miniViewport.transform.Find("MiniMap");
		Link(miniViewport, "m_minimapArea", map.GetComponent<MiniMapArea>());
		Link(miniViewport, "m_minimap", map.GetComponent<MiniMap>());
		GameObject view = hud.Find("SecondaryCamera").gameObject;
		foreach (string name in new string[] { "mapTab", "viewTab" })
		{
			MiniViewportTabButton tab = miniViewport.transform.Find(name).GetComponent<MiniViewportTabButton>();
			Link(tab, "panel", name == "mapTab" ? map.gameObject : view);
			tab.GetComponent<Checkbox>().option = true;
			tab.GetComponent<Checkbox>().startsChecked = name == "mapTab";
			Label(tab, name.Replace("Tab", string.Empty));
		}
		Press(view.GetComponent<Button>(), view.GetComponent<SecondaryCamera>(), "OnMouseClick");
		miniViewport.m_timeBarButtons = speedButtons;
		Link(hud.Find("PetitionBar").GetComponent<PetitionBar>(), "m_miniViewport", miniViewport);
		Link(roots[7].GetComponent<SelectionArrow>(), "m_miniViewport", miniViewport);
		Link(roots[5].GetComponent<InfoTool>(), "m_transportButton", hud.Find("Transport").GetComponent<IconBarButton>());
		// The game area's tooltip asks the game area, which asks the tool in use.
		GameObject gameArea = hud.Find("GameArea").gameObject;
		Link(gameArea.GetComponent<Tooltip>(), "m_eventTarget", gameArea);
		// The pause menu's items are menu buttons.
		hud.Find("PauseMenu").GetComponent<ControlGrid>().m_prefab = Placeholders.Prefab("item", new System.Type[] { typeof(BoxCollider), typeof(Checkbox), typeof(IconBarButton) });
		CameraController camera = roots[1].GetComponent<CameraController>();
		camera.m_uiCamera = hud.Find("UICamera").GetComponent<Camera>();
		Link(camera, "m_pauseMenuButton", hud.Find("Menu").GetComponent<IconBarButton>());
	}
}
