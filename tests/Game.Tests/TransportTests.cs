// Roads and tracks, placement, lines and vehicles, in a sandbox game behind the
// ownership check. The tools are chosen as the toolbar's items choose them and driven with the
// mouse over the ground; panels and dialogs are clicked as a user clicks them.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

public class TransportTests
{
	private const string Panel = "DialogWindows/objectPanelPrefab(Clone)";

	[Fact]
	public void RoadsMeetInJunctionsTakeTramTrackAndAreBulldozed()
	{
		Isolated.Run(typeof(TransportTests), nameof(RoadsBody));
	}

	private static void RoadsBody()
	{
		GameState state = StartGame();
		Tool("tools/roads/road");
		Road(-100, -60, 100, -60);
		// A road ending on the first one's end joins it there; one ending on its middle splits it.
		Road(100, -60, 100, 60);
		Road(0, -60, 0, 60);
		Assert.Equal(4, Objects<RoadData>(state).Count);
		Assert.Single(Objects<JunctionData>(state).FindAll(delegate(JunctionData j) { return j.m_roads.Length == 3; }));
		Assert.Single(Objects<JunctionData>(state).FindAll(delegate(JunctionData j) { return j.m_roads.Length == 2; }));

		// Tram track goes onto the lanes of the road clicked.
		Tool("tools/roads/tram-track");
		Click(50, -62);
		List<RoadData> tracked = Objects<RoadData>(state).FindAll(delegate(RoadData r) { return (r.m_lanes[0].m_typeMask & RoadLane.Trams) != 0; });
		Assert.Single(tracked);
		Assert.InRange(s_centre.x + 50f, FixedMath.FixedToFloat(tracked[0].m_bounds.minX), FixedMath.FixedToFloat(tracked[0].m_bounds.maxX));

		// The side road goes; the road it split keeps its two halves, now only joined.
		Tool("tools/bulldozer");
		long money = state.m_localPlayer.m_playerData.m_companyData.m_money;
		Click(0, 30);
		Assert.Equal(3, Objects<RoadData>(state).Count);
		Assert.Empty(Objects<JunctionData>(state).FindAll(delegate(JunctionData j) { return j.m_roads.Length == 3; }));
		Assert.True(state.m_localPlayer.m_playerData.m_companyData.m_money < money, "bulldozing costs");
	}

	[Fact]
	public void SquareRootsOfLengthsRoundDownUpToTheLargestRoot()
	{
		// Road and path lengths are integer square roots, rounded down: just below a square, and at
		// the largest root, where a floating-point root rounds up.
		Assert.Equal(1023, FixedMath.Sqrt(1024L * 1024 - 1));
		Assert.Equal(int.MaxValue - 1, FixedMath.Sqrt((long)int.MaxValue * int.MaxValue - 1));
	}

	[Fact]
	public void StopsDepotsBuildingsAndPropsArePlacedAndRemoved()
	{
		Isolated.Run(typeof(TransportTests), nameof(PlacementBody));
	}

	private static void PlacementBody()
	{
		// The shipped map, as the sandbox dialog hands it over: it has a lake north of the view.
		GameState state = StartGame("filename=" + Isolated.DataPath + "/Data/Maps/map1.map");
		Tool("tools/roads/road");
		Road(-100, -60, 100, -60);
		CompanyData company = state.m_localPlayer.m_playerData.m_companyData;
		long money = company.m_money;
		Tool("tools/structures/bus/bus-stop");
		Click(-50, -63);
		Tool("tools/structures/bus/bus-depot");
		Click(50, -57);
		// A metro depot brings its own track, as the bus depot its road.
		Tool("tools/structures/metro/metro-depot");
		Click(0, -20);
		Tool("tools/structures/landmarks/landmark");
		Click(-50, 20);
		Tool("tools/structures/props/bench");
		Click(50, 20);
		Tool("tools/structures/waterbus/waterbus-depot");
		Click(0, 110);
		StopData stop = Objects<StopData>(state)[0];
		DepotData depot = Objects<DepotData>(state)[0];
		Assert.Equal(company, stop.m_owner);
		Assert.Equal(stop.m_parent, stop.GetRoad());
		// The depot's own road joins the road it faces.
		Assert.NotNull(depot.GetRoad());
		Assert.Single(Objects<JunctionData>(state).FindAll(delegate(JunctionData j) { return j.m_roads.Length == 3; }));
		Assert.Single(Objects<LandmarkData>(state));
		Assert.Single(Objects<PropData>(state));
		Assert.Equal(RoadType.Type.Track, Objects<DepotData>(state)[1].GetRoad().m_type.m_type);
		Assert.Contains(Objects<DepotData>(state), delegate(DepotData d) { return d.m_prefabObject.m_id == "waterbus-depot"; });
		Assert.DoesNotContain(StandIn.Engine.Errors, delegate(string e) { return e.Contains("Exception"); });
		long prices = DataStoreManager.GetPlaceablePrefab("bus-depot").GetPrice() + DataStoreManager.GetPlaceablePrefab("metro-depot").GetPrice() + DataStoreManager.GetPlaceablePrefab("landmark").GetPrice()
			+ DataStoreManager.GetPlaceablePrefab("waterbus-depot").GetPrice();
		Assert.True(company.m_money <= money - prices * state.m_spendMultiplier / 100, "the depots and the landmark are paid for");

		Tool("tools/bulldozer");
		Click(-50, 20);
		Click(50, 20);
		Game.Do(Marker(stop), "mousedown 0", "mouseup 0");
		Game.Frames(2);
		Assert.Empty(Objects<LandmarkData>(state));
		Assert.Empty(Objects<PropData>(state));
		Assert.Empty(Objects<StopData>(state));
		Assert.Equal(0u, stop.m_objectID);
	}

	[Fact]
	public void LineIsDrawnThroughItsStopsAndGetsATimetable()
	{
		Isolated.Run(typeof(TransportTests), nameof(LineBody));
	}

	private static void LineBody()
	{
		GameState state = StartGame();
		Network();
		LineData line = Line(state);
		Assert.True(line.m_complete);
		Assert.Equal(3, line.m_stops.Length);
		Assert.IsType<DepotData>(line.m_stops[0].m_stop);
		// Each leg has its road path once the searches are done.
		Game.Until(delegate { return Array.TrueForAll(line.m_stops, delegate(LineData.Stop s) { return !s.m_pathDirty; }); }, 300, "the paths");
		Assert.All(line.m_stops, delegate(LineData.Stop s) { Assert.NotEmpty(s.m_path); });
		string screen = Game.Screen;
		Assert.Contains(Panel + "/nameLabel/label: Bus line 1", screen);
		Assert.Contains(Row(line.m_stops[1].m_stop) + "/mainLabel/label: Stop 1", screen);
		Assert.Contains(Row(line.m_stops[2].m_stop) + "/mainLabel/label: Stop 2", screen);
		Assert.Contains("GameHUD/LineBar/area(Clone)[0]/controlGrid/item(Clone)[0]/titleLabel: Line 1", screen);

		Timetable("8:00", "0:05");
		LineData.TimeTable table = line.m_timeTables[0];
		Assert.Equal(new TimeSpan(8, 0, 0).Ticks, table.m_startTime);
		Assert.Equal(new TimeSpan(0, 5, 0).Ticks, table.m_interval);
		// Every five minutes from 8:00 to 22:00.
		Assert.Equal(169, table.m_rows.Length);
		Assert.Equal(new TimeSpan(8, 5, 0).Ticks, table.m_rows[1].m_departure);
	}

	[Fact]
	public void VehicleBoughtAtTheDepotRunsTheLine()
	{
		Isolated.Run(typeof(TransportTests), nameof(VehicleBody));
	}

	private static void VehicleBody()
	{
		GameState state = StartGame();
		Network();
		LineData line = Line(state);
		Timetable("8:00", "0:05");
		DepotData depot = (DepotData)line.m_stops[0].m_stop;
		long money = state.m_localPlayer.m_playerData.m_companyData.m_money;
		Buy(depot);
		Assert.Single(depot.m_vehicles);
		Assert.Equal(money - DataStoreManager.GetVehicleInfo("standard-bus").GetPrice() * state.m_spendMultiplier / 100, state.m_localPlayer.m_playerData.m_companyData.m_money);
		Assert.Contains("/nameLabel/label: Depot 1\\nVehicles available: 1 of 1", Game.Screen);
		// The depot's info lists its lines, each with its vehicles running of those it needs.
		Assert.Contains("\\n\\nVehicles running\\n\t· Bus line 1: 0 of ", Game.Screen);
		// The vehicle's delete button tells its selling price in its tooltip.
		string vehicles = "DialogWindows/objectPanelPrefab(Clone)[1]/";
		Game.Do("click " + vehicles + "vehiclesButton", "hover " + vehicles + "itemGrid/SelectionPanelItem(Clone)/deleteButton");
		string price = string.Format(Locale.Get("GUI_DEPOTPANEL_PRICE_PATTERN"), Locale.FormatMoneyLong(depot.CalculateSellingPrice(0)));
		Game.Until(delegate { return Game.Screen.Contains("TooltipWindow/label: " + Locale.Get("GUI_DEPOTPANEL_SELL") + "\\n\\n" + price + "\n"); }, 30, "the selling price");
		// Its row tells what the vehicle is.
		Game.Do("hover " + vehicles + "itemGrid/SelectionPanelItem(Clone)/mainLabel");
		Game.Until(delegate { return Game.Screen.Contains("TooltipWindow/label: Bus 1\\nOwner: Player's Transport\\nModel: Standard bus"); }, 30, "the vehicle's tooltip");

		// The next departure takes the bus out of the depot and along the road.
		Game.Until(delegate { return line.m_vehicles != null && line.m_vehicles.Length == 1; }, 3000, "the bus to leave");
		VehicleData bus = line.m_vehicles[0].m_vehicle;
		Assert.Same(depot.m_vehicles[0], line.m_vehicles[0].m_depotVehicle);
		FixedVector3D start = bus.m_position;
		Game.Frames(300);
		Assert.True(FixedMath.VectorLength3D(bus.m_position - start) > 10 * 1024, "the bus moves");
		Game.Until(delegate { return line.m_vehicles[0].m_nextStopIndex == 2; }, 6000, "the bus to reach its first stop and go on");
		Assert.Contains(Panel + "[0]/nameLabel/label: Bus line 1\\n1 of", Game.Screen);
	}

	[Fact]
	public void TrainIsCustomizedWithAPowerCarForEveryThreeCars()
	{
		Isolated.Run(typeof(TransportTests), nameof(CustomizeBody));
	}

	/// <summary>The cars the customise dialog shows, by their icons; and whether its OK takes them.</summary>
	private static string Cars()
	{
		CustomizeDialog dialog = (CustomizeDialog)UnityEngine.Object.FindObjectOfType(typeof(CustomizeDialog));
		string cars = string.Empty;
		foreach (CustomizeItem item in dialog.GetComponentsInChildren<CustomizeItem>())
			cars += item.m_icon.spriteName.Substring(4, 1);
		return cars + (dialog.m_okButton.Enabled ? " ok" : " no");
	}

	private static void CustomizeBody()
	{
		GameState state = StartGame();
		// A metro depot and, from the end of its track, a loop that turns no sharper than a
		// train does, with a stop on each side.
		Tool("tools/structures/metro/metro-depot");
		Click(0, -20);
		Tool("tools/roads/metro-track");
		float[] loop = { 0, 10, 40, 50, 40, 100, 15, 125, -15, 125, -40, 100, -40, 50, 0, 10 };
		for (int i = 0; i + 2 < loop.Length; i += 2)
			Road(loop[i], loop[i + 1], loop[i + 2], loop[i + 3]);
		Tool("tools/structures/metro/metro-stop");
		Click(-37, 75);
		Click(37, 75);
		LineData line = Line(state, 3);
		Assert.True(line.m_complete);
		string timetable = "DialogWindows/timetableDialogPrefab(Clone)";
		// The store answers unpaid: the timetable offers no customised train.
		Game.Do("click " + Panel + "/Timetable Button");
		Assert.Contains(timetable + "/titleLabel: Timetable of Metro line 1", Game.Screen);
		Assert.DoesNotContain("customSizeButton", Game.Screen);
		// The panel's timetable button is released in the frame after the dialog closes.
		Game.Do("click " + timetable + "/Close");
		Game.Frames(1);
		// Owned by this test's own call, the item opens the customise dialog on the train
		// that the timetable gives it: control car, power car, two trailers, power car, trailer.
		Dictionary<string, int> items = new Dictionary<string, int> { { "cim2.custom_metro", 1 } };
		typeof(PigsManager).GetField("m_items", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(PigsManager.instance, items);
		Game.Do("click " + Panel + "/Timetable Button", "click " + timetable + "/customSizeButton");
		Assert.Equal("cpttpt ok", Cars());
		// A train needs a power car for every three cars.
		Game.Do("click customizeDialog(Clone)/addTrailerCarButton");
		Assert.Equal("cpttptt no", Cars());
		Game.Do("click customizeDialog(Clone)/carsGrid/car(Clone)[2]/deleteButton");
		Assert.Equal("cptptt ok", Cars());
		Game.Do("click customizeDialog(Clone)/carsGrid/car(Clone)[1]/rightButton");
		Assert.Equal("ctpptt ok", Cars());
		Game.Do("click customizeDialog(Clone)/okButton");
		Assert.Contains(timetable + "/preferDropdown/label: Custom", Game.Screen);
		Game.Do("click " + timetable + "/OK");
		Game.Frames(2);
		// The line keeps the train: slots of two bits, control car 1, power car 2, trailer 3.
		Assert.Equal(1u | 3u << 2 | 2u << 4 | 2u << 6 | 3u << 8 | 3u << 10, line.m_timeTables[0].m_trainConfiguration);
		Assert.DoesNotContain(StandIn.Engine.Errors, delegate(string e) { return e.Contains("Exception"); });
	}

	[Fact]
	public void StopsAreRefusedOnLanesTheirVehiclesDoNotUse()
	{
		Isolated.Run(typeof(TransportTests), nameof(RefusedStopBody));
	}

	private static void RefusedStopBody()
	{
		GameState state = StartGame();
		Tool("tools/roads/metro-track");
		Road(-100, -60, 100, -60);
		Tool("tools/structures/bus/bus-stop");
		Click(-50, -61);
		PlacementTool placement = GameObject.FindWithTag("PlayerTools").GetComponent<PlacementTool>();
		Assert.Equal(ToolBase.ToolError.CannotBuildStopHere, placement.m_errors[0].m_code);
		Assert.Empty(Objects<StopData>(state));
		Tool("tools/structures/metro/metro-stop");
		Click(-50, -61);
		Assert.Single(Objects<StopData>(state));
	}

	[Fact]
	public void ARefusedRoadTellsWhyInTheTooltip()
	{
		Isolated.Run(typeof(TransportTests), nameof(RefusedRoadBody));
	}

	private static void RefusedRoadBody()
	{
		StartGame();
		Tool("tools/roads/road");
		// With the pointer over the game area, a road that ends where it starts is refused.
		Game.Do("hover GameArea");
		Click(0, 0);
		Game.Until(delegate { return Game.Screen.Contains("GameHUD/TooltipWindow/label: "); }, 60, "the tool's tooltip");
		Assert.Contains(Locale.Get("GUI_ERROR_RoadIsEmpty"), Game.Screen);
	}

	[Fact]
	public void OneClickOnAToolbarEntryListsItsItems()
	{
		Isolated.Run(typeof(TransportTests), nameof(ToolbarBody));
	}

	private static void ToolbarBody()
	{
		StartGame();
		Game.Do("click GameHUD/Tools");
		Game.Do("click " + Entry("subMenu", "structures"));
		Game.Do("click " + Entry("subMenu2", "bus"));
		Assert.NotNull(Entry("subMenu3", "bus-stop"));
		Game.Do("click " + Entry("subMenu2", "landmarks"));
		Assert.NotNull(Entry("subMenu3", "landmark"));
		Assert.Null(Entry("subMenu3", "bus-stop"));
		// A chosen item closes its entry's menu; the entry opens it again with one click.
		Game.Do("click " + Entry("subMenu3", "landmark"));
		Assert.Null(Entry("subMenu2", "landmarks"));
		Game.Do("click " + Entry("subMenu", "structures"));
		Assert.NotNull(Entry("subMenu3", "landmark"));
	}

	[Fact]
	public void APurchaseBeyondTheMoneyIsRefusedWithAMessage()
	{
		Isolated.Run(typeof(TransportTests), nameof(TooDearBody));
	}

	private static void TooDearBody()
	{
		GameState state = StartGame();
		Network();
		OpenPanel(Objects<DepotData>(state)[0]);
		// Ten buses cost more than the company has: the shop says so, and OK closes the message.
		Game.Do("click Buy Button", "text quantityEdit 10", "click purchaseButton");
		Game.Frames(2);
		Assert.Contains("DialogWindows/errorDialog(Clone)/textLabel: " + Locale.Get("GUI_dialog-notenoughmoney"), Game.Screen);
		Game.Do("click errorDialog(Clone)/OK");
		Assert.DoesNotContain("errorDialog", Game.Screen);
		Assert.Contains("vehicleShopDialogPrefab(Clone)/priceLabel: ", Game.Screen);
	}

	[Fact]
	public void LineToolKeepsTheDepotFirstAndClosesOnlyWithStops()
	{
		Isolated.Run(typeof(TransportTests), nameof(LineRulesBody));
	}

	private static void LineRulesBody()
	{
		GameState state = StartGame();
		Network();
		LineData line = NewLine(state);
		LineTool tool = GameObject.FindWithTag("PlayerTools").GetComponent<LineTool>();
		DepotData depot = Objects<DepotData>(state)[0];
		List<StopData> stops = Stops(state);
		Pick(stops[0]);
		Assert.Equal(ToolBase.ToolError.StartFromDepot, tool.m_errors[0].m_code);
		Assert.Null(line.m_stops);
		Pick(depot);
		Pick(stops[0]);
		Pick(depot);
		Assert.Equal(ToolBase.ToolError.NotEnoughStops, tool.m_errors[0].m_code);
		Assert.False(line.m_complete);
		Assert.Equal(2, line.m_stops.Length);
	}

	[Fact]
	public void RemovingAStopKeepsTheLineRunning()
	{
		Isolated.Run(typeof(TransportTests), nameof(RemoveStopBody));
	}

	private static void RemoveStopBody()
	{
		GameState state = StartGame();
		Network();
		LineData line = Line(state);
		StopData first = (StopData)line.m_stops[1].m_stop;
		Assert.Equal(1, first.m_lineCount);
		// The stop's row in the line's panel has a delete button.
		Game.Do("click " + Row(first) + "/deleteButton");
		Game.Frames(3);
		Assert.Equal(2, line.m_stops.Length);
		Assert.True(line.m_complete);
		Assert.Equal(0, first.m_lineCount);
		Assert.Equal(-1, line.GetStopIndex(first));
		// The leg from the depot is searched again, now to the remaining stop.
		Game.Until(delegate { return !line.m_stops[0].m_pathDirty; }, 300, "the new path");
		Assert.NotEmpty(line.m_stops[0].m_path);
		Assert.DoesNotContain("mainLabel/label: Stop 1", Game.Screen);
	}

	[Fact]
	public void BulldozerRefusesJunctionsOfThreeRoadsAndDepotsWithVehicles()
	{
		Isolated.Run(typeof(TransportTests), nameof(RefusedBulldozeBody));
	}

	private static void RefusedBulldozeBody()
	{
		GameState state = StartGame();
		Tool("tools/roads/road");
		Road(-100, -60, 100, -60);
		Tool("tools/structures/bus/bus-depot");
		Click(0, -57);
		DepotData depot = Objects<DepotData>(state)[0];
		Buy(depot);
		Tool("tools/bulldozer");
		BulldozerTool bulldozer = GameObject.FindWithTag("PlayerTools").GetComponent<BulldozerTool>();
		JunctionData junction = Objects<JunctionData>(state).Find(delegate(JunctionData j) { return j.m_roads.Length == 3; });
		Vector3 centre = junction.m_position;
		Click(centre.x - s_centre.x, centre.z - s_centre.z);
		Assert.Equal(ToolBase.ToolError.CannotBulldozeJunction, bulldozer.m_errors[0].m_code);
		Game.Do(Marker(depot), "mousedown 0", "mouseup 0");
		Game.Frames(2);
		Assert.Equal(ToolBase.ToolError.CannotBulldozeNonEmptyDepot, bulldozer.m_errors[0].m_code);
		Assert.NotEqual(0u, depot.m_objectID);
		Assert.Equal(3, Objects<RoadData>(state).Count);
	}

	[Fact]
	public void LineIsBulldozedOnlyOnceTheDialogConfirms()
	{
		Isolated.Run(typeof(TransportTests), nameof(BulldozeLineBody));
	}

	private static void BulldozeLineBody()
	{
		GameState state = StartGame();
		Network();
		LineData line = Line(state);
		// The mouse off the view's edge, where it would scroll the view.
		Game.Do(At(0, 0));
		Game.Until(delegate { return Array.TrueForAll(line.m_stops, delegate(LineData.Stop s) { return !s.m_pathDirty; }); }, 300, "the paths");
		Game.Frames(2);
		Tool("tools/bulldozer");
		// The mouse on the middle of the line's ribbon, a click asks first; Escape keeps the line.
		Transform ribbon = line.m_mapObject.transform;
		Vector3[] v = ribbon.GetComponent<MeshFilter>().sharedMesh.vertices;
		Vector3 p = Camera.main.WorldToScreenPoint(ribbon.TransformPoint((v[v.Length / 4 * 2] + v[v.Length / 4 * 2 + 1]) * 0.5f));
		string dialog = "DialogWindows/confirmDialogPrefab(Clone)";
		Game.Do("mouse " + Mathf.RoundToInt(p.x) + " " + Mathf.RoundToInt(p.y), "mousedown 0", "mouseup 0");
		Assert.Contains(dialog + "/textLabel: " + Locale.Get("GUI_dialog-deleteline"), Game.Screen);
		Game.Do("key Escape");
		Assert.DoesNotContain(dialog, Game.Screen);
		Assert.Single(Objects<LineData>(state));
		Game.Do("mousedown 0", "mouseup 0", "click " + dialog + "/OK");
		Game.Frames(2);
		Assert.Empty(Objects<LineData>(state));
		Assert.Equal(0, Stops(state)[0].m_lineCount);
	}

	// ---- steps ----

	/// <summary>The ground point the view is centred on; the tools are used around it.</summary>
	private static Vector3 s_centre;

	/// <summary>A sandbox game from the main menu, the view centred and zoomed in (Home, =).</summary>
	internal static GameState StartGame(string options = "")
	{
		Game.ToMainMenu();
		// No tutorial, as the settings dialog's box turns it off.
		SettingsManager.playTutorial = false;
		GameState state = Game.StartSandbox(options);
		Centre();
		return state;
	}

	/// <summary>The view centred and zoomed in (Home, =); the tools are used around its centre.</summary>
	internal static void Centre()
	{
		Game.Do("key Home", "key Equals", "key Equals", "key Equals", "key Equals");
		Game.Frames(90);
		RaycastHit centre;
		Physics.Raycast(Camera.main.ScreenPointToRay(new Vector3(Screen.width / 2, Screen.height / 2, 0)), out centre, 100000f, 1 << LayerMask.NameToLayer("Terrain"));
		s_centre = centre.point;
	}

	/// <summary>What the toolbar's item does: its action sent to the bar's button with the item.</summary>
	internal static void Tool(string path)
	{
		string[] parts = path.Split('/');
		MenuDataStore.Menu menu = DataStoreManager.GetMenu(parts[0]);
		for (int i = 1; i < parts.Length; i++)
			menu = menu.m_subMenus[parts[i]];
		GameObject.Find("GameHUD/Tools").SendMessage(menu.m_item.m_action, menu.m_item);
	}

	/// <summary>The mouse over the ground at x, z from the centre of the view.</summary>
	private static string At(float x, float z)
	{
		Vector3 p = Camera.main.WorldToScreenPoint(new Vector3(s_centre.x + x, 0, s_centre.z + z));
		return "mouse " + Mathf.RoundToInt(p.x) + " " + Mathf.RoundToInt(p.y);
	}

	internal static void Click(float x, float z)
	{
		Game.Do(At(x, z), "mousedown 0", "mouseup 0");
		Game.Frames(2);
	}

	/// <summary>A road from one point to another: its start, its end, and a click on the end
	/// finishes it (a click on a road or junction finishes it at once).</summary>
	private static void Road(float x1, float z1, float x2, float z2)
	{
		Click(x1, z1);
		Click(x2, z2);
		Click(x2, z2);
	}

	/// <summary>A loop of four roads, two bus stops on its north side and a depot inside it.</summary>
	internal static void Network()
	{
		Tool("tools/roads/road");
		Road(-100, -60, 100, -60);
		Road(100, -60, 100, 60);
		Road(100, 60, -100, 60);
		Road(-100, 60, -100, -60);
		Tool("tools/structures/bus/bus-stop");
		Click(-50, -57);
		Click(50, -57);
		Tool("tools/structures/bus/bus-depot");
		Click(0, -57);
	}

	/// <summary>A new line from the line bar (the transport menu opens it), its panel open: a bus
	/// line, or one of another area of the bar (3: metro).</summary>
	private static LineData NewLine(GameState state, int area = 0)
	{
		GameObject.Find("GameHUD/Transport").SendMessage("OnActivate", true);
		Game.Frames(2);
		Game.Do("click GameHUD/LineBar/area(Clone)[" + area + "]/controlGrid/item(Clone)");
		Game.Frames(2);
		Game.Do("click " + Panel + "/Add Button");
		return Objects<LineData>(state)[0];
	}

	/// <summary>A line drawn with the line tool: depot, the stops from west to east, depot.</summary>
	internal static LineData Line(GameState state, int area = 0)
	{
		LineData line = NewLine(state, area);
		DepotData depot = Objects<DepotData>(state)[0];
		Pick(depot);
		foreach (StopData stop in Stops(state))
			Pick(stop);
		Pick(depot);
		Game.Do("mouse 0 0");
		return line;
	}

	/// <summary>The path of the toolbar's entry with that name in a tools submenu, or null.</summary>
	private static string Entry(string menu, string name)
	{
		foreach (string line in Game.Screen.Split('\n'))
		{
			if (line.StartsWith("GameHUD/Tools/" + menu + "/") && line.EndsWith("/label: " + name))
				return line.Substring(0, line.Length - name.Length - 8);
		}
		return null;
	}

	/// <summary>The mouse on the marker over a stop or depot.</summary>
	private static string Marker(PlacementData place)
	{
		HudObject marker = place is DepotData ? ((DepotObject)place.m_mapObject).m_hudObject : ((StopObject)place.m_mapObject).m_hudObject;
		Vector3 p = Camera.main.WorldToScreenPoint(marker.transform.position);
		return "mouse " + Mathf.RoundToInt(p.x) + " " + Mathf.RoundToInt(p.y);
	}

	/// <summary>A click on the marker over a stop or depot.</summary>
	private static void Pick(PlacementData place)
	{
		Game.Do(Marker(place));
		// The path to the stop is searched while the mouse rests on it.
		Game.Frames(5);
		Game.Do("mousedown 0", "mouseup 0");
		Game.Frames(2);
	}

	/// <summary>The line panel's timetable: its first table from start every interval.</summary>
	private static void Timetable(string start, string interval)
	{
		string dialog = "DialogWindows/timetableDialogPrefab(Clone)";
		Game.Do("click " + Panel + "/Timetable Button");
		Game.Do("text " + dialog + "/startEdit " + start, "text " + dialog + "/Interval Edit " + interval);
		Game.Do("click " + dialog + "/OK");
		// The line takes the tables when the action is applied.
		Game.Frames(2);
	}

	/// <summary>One vehicle from the vehicle shop of the depot's panel.</summary>
	private static void Buy(DepotData depot)
	{
		Game.Do("click " + OpenPanel(depot) + "/Buy Button");
		Game.Do("click DialogWindows/vehicleShopDialogPrefab(Clone)/purchaseButton");
		Game.Frames(3);
	}

	/// <summary>The depot's panel, opened by the info tool (the toolbar's menu closed) on a click
	/// on the depot; its path.</summary>
	internal static string OpenPanel(DepotData depot)
	{
		GameObject.Find("GameHUD/Tools").SendMessage("OnInfoTool");
		Game.Do(Marker(depot), "mousedown 0", "mouseup 0");
		Game.Frames(2);
		return StandIn.Engine.PathOf(GameObject.FindWithTag("PlayerTools").GetComponent<InfoTool>().m_selectionPanels[depot].gameObject);
	}

	/// <summary>The path of the line panel's row that shows the stop.</summary>
	private static string Row(IStopData stop)
	{
		foreach (SelectionPanelItem item in UnityEngine.Object.FindObjectsOfType(typeof(SelectionPanelItem)))
		{
			if (item.m_stop != null && item.m_stop.m_stop == stop)
				return StandIn.Engine.PathOf(item.gameObject);
		}
		return null;
	}

	/// <summary>The stops from west to east.</summary>
	private static List<StopData> Stops(GameState state)
	{
		List<StopData> stops = Objects<StopData>(state);
		stops.Sort(delegate(StopData a, StopData b) { return a.m_position.x.CompareTo(b.m_position.x); });
		return stops;
	}

	internal static List<T> Objects<T>(GameState state) where T : ObjectData
	{
		List<T> list = new List<T>();
		for (uint id = 1; id < 1000; id++)
		{
			T o = state.m_objectManager.GetObject(id) as T;
			if (o != null)
				list.Add(o);
		}
		return list;
	}
}
