using System;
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

	private static string Errs(ToolBase t)
	{
		string r = "";
		for (int i = 0; i < t.m_errorCount; i++) r += " " + t.m_errors[i].m_code + "(" + (t.m_errors[i].m_a == null ? "-" : t.m_errors[i].m_a.GetType().Name + t.m_errors[i].m_a.m_objectID) + "," + (t.m_errors[i].m_b == null ? "-" : t.m_errors[i].m_b.GetType().Name + t.m_errors[i].m_b.m_objectID) + ")@" + t.m_errors[i].m_pos;
		return r;
	}

	private static string At(Camera cam, float x, float z)
	{
		Vector3 p = cam.WorldToScreenPoint(new Vector3(x, 0, z));
		return "mouse " + (int)p.x + " " + (int)p.y;
	}

	private static System.Collections.Generic.List<ObjectData> Objects(GameState state)
	{
		System.Collections.Generic.List<ObjectData> list = new System.Collections.Generic.List<ObjectData>();
		for (uint id = 1; id < 2000; id++) { ObjectData o = state.m_objectManager.GetObject(id); if (o != null) list.Add(o); }
		return list;
	}

	private static void ScratchBody()
	{
		System.IO.StreamWriter log = new System.IO.StreamWriter("/tmp/tr/log.txt");
		Engine.LogOutput = delegate(string x) { log.WriteLine(x); log.Flush(); };
		Game.ToMainMenu();
		GameState state = Game.StartSandbox("");
		Game.Frames(30);
		MenuDataStore.Menu road = DataStoreManager.GetMenu("tools").m_subMenus["roads"].m_subMenus["road"];
		GameObject.Find("GameHUD/Tools").SendMessage(road.m_item.m_action, road.m_item);
		Camera cam = Camera.main;
		Engine.LogOutput("CAM " + cam.transform.position.x + "," + cam.transform.position.y + "," + cam.transform.position.z + " fwd " + cam.transform.forward.x + "," + cam.transform.forward.y + "," + cam.transform.forward.z + " fov " + cam.fieldOfView + " near " + cam.nearClipPlane);
		Engine.LogOutput("PIX " + cam.pixelWidth + "x" + cam.pixelHeight + " aspect " + cam.aspect + " center dir " + cam.ScreenPointToRay(new Vector3(cam.pixelWidth / 2f, cam.pixelHeight / 2f, 0)).direction.x + "," + cam.ScreenPointToRay(new Vector3(cam.pixelWidth / 2f, cam.pixelHeight / 2f, 0)).direction.y + " fwd->screen " + cam.WorldToScreenPoint(cam.transform.position + cam.transform.forward * 100) + " rot " + cam.transform.rotation.eulerAngles + " q " + cam.transform.rotation.x + "," + cam.transform.rotation.y + "," + cam.transform.rotation.z + "," + cam.transform.rotation.w + " parent " + (cam.transform.parent == null ? "none" : cam.transform.parent.name));
		foreach (TerrainCollider tc in UnityEngine.Object.FindObjectsOfType(typeof(TerrainCollider))) Engine.LogOutput("TER " + tc.transform.position + " size " + tc.terrainData.size + " b " + tc.bounds.min + " " + tc.bounds.max + " scale " + tc.terrainData.heightmapScale);
		for (int y = 100; y < 720; y += 100) { Ray r = cam.ScreenPointToRay(new Vector3(640, y, 0)); RaycastHit h; bool ok = Physics.Raycast(r, out h, 100000, 1 << 9); Engine.LogOutput("RAY y=" + y + " o=" + r.origin + " d=" + r.direction.x + "," + r.direction.y + "," + r.direction.z + " " + ok + " " + h.point); }
		foreach (string line in new string[] { At(cam, -1200, -3000), "mousedown 0", "mouseup 0", At(cam, -700, -3000), "mousedown 0", "mouseup 0", "mousedown 0", "mouseup 0" })
		{
			Game.Do(line);
			Game.Frames(3);
			RoadTool rt = GameObject.FindWithTag("PlayerTools").GetComponent<RoadTool>();
			Engine.LogOutput("STEP " + line + " errors=" + rt.m_errorCount + " tool=" + rt.enabled + Errs(rt));
		}
		MenuDataStore.Menu stop = DataStoreManager.GetMenu("tools").m_subMenus["structures"].m_subMenus["bus"].m_subMenus["bus-stop"];
		GameObject.Find("GameHUD/Tools").SendMessage(stop.m_item.m_action, stop.m_item);
		foreach (string line in new string[] { At(cam, -1100, -3000), "mousedown 0", "mouseup 0", At(cam, -800, -3000), "mousedown 0", "mouseup 0" })
		{
			Game.Do(line);
			Game.Frames(3);
			PlacementTool pt = GameObject.FindWithTag("PlayerTools").GetComponent<PlacementTool>();
			Engine.LogOutput("PSTEP " + line + " errors=" + pt.m_errorCount + " tool=" + pt.enabled + Errs(pt));
		}
		foreach (ObjectData o in Objects(state)) Engine.LogOutput("OBJ " + o.GetType().Name + " " + o.m_objectID + " " + o.m_bounds.GetCenter());
		System.IO.File.WriteAllText("/tmp/tr/screen.txt", Game.Screen);
		System.IO.File.WriteAllText("/tmp/tr/errors.txt", string.Join("\n", Engine.Errors));
	}
}
