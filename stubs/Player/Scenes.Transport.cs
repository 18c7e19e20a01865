// The scene table, continued: what the Game and Editor scene files hold for the transport tools,
// lines, depots and vehicles.
using System.Collections.Generic;
using StandIn;
using UnityEngine;

public static partial class Scenes
{
	static partial void RegisterTransport()
	{
		// The world's prefabs lie on the layers that the tools' rays look at.
		s_prefabs[typeof(RoadBaseObject)] = delegate(Component c) { c.gameObject.layer = LayerMask.NameToLayer("Roads"); };
		s_prefabs[typeof(StopObject)] = delegate(Component c) { c.gameObject.layer = LayerMask.NameToLayer("Roads"); };
		s_prefabs[typeof(BuildingObject)] = delegate(Component c) { c.gameObject.layer = LayerMask.NameToLayer("Buildings"); };
		s_prefabs[typeof(PropObject)] = delegate(Component c) { c.gameObject.layer = LayerMask.NameToLayer("Props"); };
		s_prefabs[typeof(HudObject)] = Hud;
		foreach (string scene in new string[] { "Game", "Editor" })
		{
			System.Action<List<GameObject>> world;
			s_links.TryGetValue(scene, out world);
			string name = scene;
			s_links[scene] = delegate(List<GameObject> roots)
			{
				if (world != null)
					world(roots);
				LinkedTools(name, roots);
			};
		}
	}

	/// <summary>A marker over a stop, depot or vehicle: a background sprite and a label, on the
	/// layer that the line tool's ray picks.</summary>
	private static void Hud(Component hud)
	{
		hud.gameObject.layer = LayerMask.NameToLayer("HUD");
		BoxCollider box = hud.gameObject.AddComponent<BoxCollider>();
		box.size = new Vector3(24f, 24f, 1f);
		foreach (System.Type widget in new System.Type[] { typeof(UISprite), typeof(UILabel) })
		{
			GameObject child = new GameObject(widget == typeof(UISprite) ? "background" : "label");
			child.transform.parent = hud.transform;
			child.AddComponent(widget);
		}
	}

	/// <summary>The tools wait switched off until one is chosen; in a game they are chosen from
	/// the icon bar, not from the editor's tool window.</summary>
	private static void LinkedTools(string scene, List<GameObject> roots)
	{
		GameObject tools = roots.Find(delegate(GameObject go) { return go.name == "PlayerTools"; });
		foreach (ToolBase tool in tools.GetComponents<ToolBase>())
			tool.enabled = false;
		tools.GetComponent<ToolsController>().m_showToolWindow = scene != "Game";
	}
}
