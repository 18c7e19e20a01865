using System;
using System.Collections.Generic;
using StandIn;
using UnityEngine;
using Xunit;

public class TransportTests
{
	[Fact]
	public void Scratch()
	{
		Isolated.Run(typeof(TransportTests), nameof(ScratchBody));
	}

	[Fact]
	public void Scratch2()
	{
		Isolated.Run(typeof(TransportTests), nameof(Scratch2Body));
	}

	private static void Scratch2Body()
	{
		System.IO.StreamWriter log = new System.IO.StreamWriter("/tmp/tr/log2.txt");
		Engine.LogOutput = delegate(string x) { log.WriteLine(x); log.Flush(); };
		Game.ToMainMenu();
		GameState state = Game.StartSandbox("");
		Game.Frames(30);
		Game.Do("key Home", "key Equals", "key Equals", "key Equals", "key Equals");
		Game.Frames(90);
		RaycastHit centre;
		Physics.Raycast(Camera.main.ScreenPointToRay(new Vector3(Screen.width / 2, Screen.height / 2, 0)), out centre, 100000f, 1 << LayerMask.NameToLayer("Terrain"));
		s_centre = centre.point;
		Tool("tools/roads/road");
		Road(-100, -60, 100, -60);
		Road(0, -60, 0, 60);
		Dump(state);
		Tool("tools/roads/tram-track");
		Click(At(50, -62));
		Game.Frames(5);
		foreach (ObjectData o in Objects(state)) { RoadData r = o as RoadData; if (r == null) continue; string m = ""; foreach (RoadLane l in r.m_lanes) m += " " + l.m_typeMask.ToString("x"); Engine.LogOutput("LANES " + r.m_objectID + m); }
		RoadTool rt = GameObject.FindWithTag("PlayerTools").GetComponent<RoadTool>();
		Engine.LogOutput("TRAM errors" + Errs(rt));
		Tool("tools/structures/tram/tram-stop");
		Click(At(-50, -63));
		PlacementTool pt = GameObject.FindWithTag("PlayerTools").GetComponent<PlacementTool>();
		Engine.LogOutput("TRAMSTOP plain errors" + Errs(pt));
		Click(At(50, -63));
		Engine.LogOutput("TRAMSTOP track errors" + Errs(pt));
		Tool("tools/structures/landmarks/landmark");
		Click(At(-50, 20));
		Engine.LogOutput("LANDMARK errors" + Errs(pt));
		Tool("tools/structures/props/bench");
		Click(At(50, 20));
		Engine.LogOutput("BENCH errors" + Errs(pt));
		Game.Frames(5);
		Dump(state);
		Tool("tools/bulldozer");
		BulldozerTool bt = GameObject.FindWithTag("PlayerTools").GetComponent<BulldozerTool>();
		Click(At(-50, 20));
		Engine.LogOutput("BULL landmark errors" + Errs(bt));
		Click(At(50, 20));
		Engine.LogOutput("BULL bench errors" + Errs(bt));
		Click(At(0, 30));
		Engine.LogOutput("BULL road errors" + Errs(bt));
		Game.Frames(5);
		Dump(state);
	}

	private static string Errs(ToolBase t)
	{
		string r = "";
		for (int i = 0; i < t.m_errorCount; i++) r += " " + t.m_errors[i].m_code + "(" + (t.m_errors[i].m_a == null ? "-" : t.m_errors[i].m_a.GetType().Name + t.m_errors[i].m_a.m_objectID) + "," + (t.m_errors[i].m_b == null ? "-" : t.m_errors[i].m_b.GetType().Name + t.m_errors[i].m_b.m_objectID) + ")@" + t.m_errors[i].m_pos;
		return r;
	}

	private static Vector3 s_centre;

	private static string At(float x, float z)
	{
		Vector3 p = Camera.main.WorldToScreenPoint(new Vector3(s_centre.x + x, 0, s_centre.z + z));
		return "mouse " + Mathf.RoundToInt(p.x) + " " + Mathf.RoundToInt(p.y);
	}

	private static void Click(string at)
	{
		Game.Do(at);
		Game.Do("mousedown 0", "mouseup 0");
		Game.Frames(2);
	}

	private static List<ObjectData> Objects(GameState state)
	{
		List<ObjectData> list = new List<ObjectData>();
		for (uint id = 1; id < 2000; id++) { ObjectData o = state.m_objectManager.GetObject(id); if (o != null) list.Add(o); }
		return list;
	}

	private static void Tool(string path)
	{
		string[] parts = path.Split('/');
		MenuDataStore.Menu menu = DataStoreManager.GetMenu(parts[0]);
		for (int i = 1; i < parts.Length; i++) menu = menu.m_subMenus[parts[i]];
		GameObject.Find("GameHUD/Tools").SendMessage(menu.m_item.m_action, menu.m_item);
	}

	private static void Road(float x1, float z1, float x2, float z2)
	{
		Click(At(x1, z1));
		Click(At(x2, z2));
		Click(At(x2, z2));
		RoadTool rt = GameObject.FindWithTag("PlayerTools").GetComponent<RoadTool>();
		Engine.LogOutput("ROAD " + x1 + "," + z1 + " -> " + x2 + "," + z2 + " errors" + Errs(rt));
	}

	private static void Dump(GameState state)
	{
		foreach (ObjectData o in Objects(state))
		{
			StopData sd = o as StopData;
			RoadData rd = o as RoadData;
			JunctionData jd = o as JunctionData;
			if (sd != null) { RoadData r = sd.GetRoad(); Engine.LogOutput("STOPINFO " + sd.m_objectID + " road=" + (r == null ? 0 : r.m_objectID) + " lane=" + sd.m_laneIndex + " mask=" + (r == null ? 0 : r.m_lanes[sd.m_laneIndex].m_typeMask).ToString("x")); }
			else if (rd != null) Engine.LogOutput("ROADINFO " + rd.m_objectID + " start=" + rd.m_startJunction.m_objectID + " end=" + rd.m_endJunction.m_objectID + " v1=" + rd.m_segments[0].m_v1.x / 1024 + "," + rd.m_segments[0].m_v1.z / 1024 + " v4=" + rd.m_segments[rd.m_segments.Length - 1].m_v4.x / 1024 + "," + rd.m_segments[rd.m_segments.Length - 1].m_v4.z / 1024);
			else if (jd != null) Engine.LogOutput("JUNC " + jd.m_objectID + " roads=" + jd.m_roads.Length + " at " + jd.m_position.x / 1024 + "," + jd.m_position.z / 1024);
			else Engine.LogOutput("OBJ " + o.GetType().Name + " " + o.m_objectID);
		}
	}

	private static void ScratchBody()
	{
		System.IO.StreamWriter log = new System.IO.StreamWriter("/tmp/tr/log.txt");
		Engine.LogOutput = delegate(string x) { log.WriteLine(x); log.Flush(); };
		Game.ToMainMenu();
		GameState state = Game.StartSandbox("");
		Game.Frames(30);
		Game.Do("key Home", "key Equals", "key Equals", "key Equals", "key Equals");
		Game.Frames(90);
		RaycastHit centre;
		Physics.Raycast(Camera.main.ScreenPointToRay(new Vector3(Screen.width / 2, Screen.height / 2, 0)), out centre, 100000f, 1 << LayerMask.NameToLayer("Terrain"));
		s_centre = centre.point;
		Engine.LogOutput("CAM " + Camera.main.transform.position + " fwd " + Camera.main.transform.forward + " centre " + s_centre + " -100,-60 at " + At(-100, -60) + " 100,60 at " + At(100, 60));
		Tool("tools/roads/road");
		Road(-100, -60, 100, -60);
		Road(100, -60, 100, 60);
		Road(100, 60, -100, 60);
		Road(-100, 60, -100, -60);
		Tool("tools/structures/bus/bus-stop");
		Click(At(-50, -63));
		Click(At(50, -63));
		Tool("tools/structures/bus/bus-depot");
		Click(At(0, -57));
		Game.Frames(5);
		Dump(state);
		Engine.LogOutput("PRE sub active=" + GameObject.Find("GameHUD/Transport").GetComponent<IconBarButton>().m_subMenu.gameObject.activeInHierarchy + " self=" + GameObject.Find("GameHUD/Transport").GetComponent<IconBarButton>().m_subMenu.gameObject.activeSelf);
		GameObject.Find("GameHUD/Transport").SendMessage("OnActivate", true);
		Game.Frames(3);
		Engine.LogOutput("SCREENBAR " + Game.Screen);
		{
			IconBarButton tb = GameObject.Find("GameHUD/Transport").GetComponent<IconBarButton>();
			Engine.LogOutput("TB panel=" + tb.panel + " item=" + tb.m_menuItem + " sub=" + tb.m_subMenu + " subactive=" + (tb.m_subMenu == null ? false : tb.m_subMenu.gameObject.activeInHierarchy) + " cb=" + tb.m_checkbox.enabled + " menu=" + tb.m_menu);
			ControlGrid g = tb.m_subMenu.GetComponent<ControlGrid>();
			Engine.LogOutput("TB grid n=" + g.m_number + " prefab=" + g.m_prefab + " controls=" + (g.m_controls == null ? -1 : g.m_controls.Length) + " buttons=" + tb.m_subMenu.m_buttons + " linebar=" + GameObject.FindWithTag("PlayerTools").GetComponent<InfoTool>().m_lineBar.gameObject.activeInHierarchy);
			foreach (Transform ch in tb.m_subMenu.transform) Engine.LogOutput("TB child " + ch.name + " " + ch.gameObject.activeInHierarchy);
		}
		Game.Do("click GameHUD/LineBar/area(Clone)[0]/controlGrid/item(Clone)");
		Game.Frames(3);
		Engine.LogOutput("SCREENNEW " + Game.Screen);
		LineData[] lines = null;
		state.m_transportManager.ListLines(ref lines, state.m_localPlayer.m_playerData.m_companyData);
		LineData bus = lines[0];
		Game.Do("click DialogWindows/objectPanelPrefab(Clone)/addButton");
		Game.Frames(3);
		LineTool lt = GameObject.FindWithTag("PlayerTools").GetComponent<LineTool>();
		Engine.LogOutput("CURTOOL " + GameObject.FindWithTag("PlayerTools").GetComponent<ToolsController>().currentTool);
		List<ObjectData> order = new List<ObjectData>();
		foreach (ObjectData o in Objects(state)) if (o is DepotData) order.Add(o);
		foreach (ObjectData o in Objects(state)) if (o is StopData) order.Add(o);
		order.Add(order[0]);
		foreach (ObjectData o in order)
		{
			MapObject mo = o.m_mapObject;
			HudObject hud = o is DepotData ? ((DepotObject)mo).m_hudObject : ((StopObject)mo).m_hudObject;
			Vector3 sp = Camera.main.WorldToScreenPoint(hud.transform.position);
			Game.Do("mouse " + (int)sp.x + " " + (int)sp.y);
			Game.Frames(5);
			Game.Do("mousedown 0", "mouseup 0");
			Game.Frames(3);
			Engine.LogOutput("LSTEP errors=" + lt.m_errorCount + Errs(lt) + " stops=" + (bus.m_stops == null ? 0 : bus.m_stops.Length) + " complete=" + bus.m_complete);
		}
		Game.Do("mouse 10 10");
		DepotData dep = (DepotData)order[0];
		Engine.LogOutput("SCREENLINE " + Game.Screen);
		Game.Do("click DialogWindows/objectPanelPrefab(Clone)/timetableButton");
		Game.Frames(2);
		Engine.LogOutput("SCREENTT " + Game.Screen);
		Game.Do("text DialogWindows/timetableDialogPrefab(Clone)/startEdit 8:00", "text DialogWindows/timetableDialogPrefab(Clone)/intervalEdit 0:05");
		Game.Frames(2);
		Game.Do("click DialogWindows/timetableDialogPrefab(Clone)/OK");
		Game.Frames(3);
		Engine.LogOutput("TT rows=" + bus.m_timeTables[0].m_rows.Length + " start=" + new DateTime(bus.m_timeTables[0].m_startTime) + " interval=" + new TimeSpan(bus.m_timeTables[0].m_interval));
		InfoTool info = GameObject.FindWithTag("PlayerTools").GetComponent<InfoTool>();
		info.SelectedObject = dep;
		Game.Frames(3);
		Engine.LogOutput("SCREENDEPOT " + Game.Screen);
		Game.Do("click DialogWindows/objectPanelPrefab(Clone)[1]/buyButton");
		Game.Frames(3);
		Engine.LogOutput("SCREENSHOP " + Game.Screen);
		Game.Do("click DialogWindows/vehicleShopDialogPrefab(Clone)/purchaseButton");
		Game.Frames(3);
		Engine.LogOutput("SCREENBOUGHT " + Game.Screen);
		for (int f = 0; f < 40; f++)
		{
			Game.Frames(30);
			string v = "";
			if (bus.m_vehicles != null) foreach (LineData.Vehicle lv in bus.m_vehicles) v += " [" + lv.m_nextStopIndex + " dep " + lv.m_nextDeparture + " pos " + (lv.m_vehicle == null ? "-" : (lv.m_vehicle.m_position.x / 1024) + "," + (lv.m_vehicle.m_position.z / 1024) + " err=" + lv.m_vehicle.m_errorState + " obj=" + (lv.m_vehicle.m_gameObject != null)) + "]";
			string paths = "";
			foreach (LineData.Stop st in bus.m_stops) paths += (st.m_path == null ? "null" : st.m_path.Length.ToString()) + (st.m_pathDirty ? "*" : "") + " ";
			Engine.LogOutput("TICK " + state.m_simulationTime + " depotVehicles=" + (dep.m_vehicles == null ? 0 : dep.m_vehicles.Length) + " free=" + dep.m_freeVehicles + " lineVehicles=" + v + " paths=" + paths);
		}
	}
}
