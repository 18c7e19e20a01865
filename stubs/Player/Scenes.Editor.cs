// The scene table, continued: what the Editor scene file holds beyond its roots (the tools' names in
// the editor's tool window), and the campaign dialog's prefab (its rows of scenarios).
using System.Collections.Generic;
using StandIn;
using UnityEngine;

public static partial class Scenes
{
	/// <summary>The locale id of each tool's name, as the tool window and the asset browser show it.</summary>
	private static readonly Dictionary<System.Type, string> s_toolNames = new Dictionary<System.Type, string>
	{
		{ typeof(InfoTool), "ID_TOOL_INFO" },
		{ typeof(TerrainTool), "ID_TOOL_TERRAIN" },
		{ typeof(RoadTool), "ID_TOOL_ROAD" },
		{ typeof(PlacementTool), "ID_TOOL_PLACEMENT" },
		{ typeof(BulldozerTool), "ID_TOOL_BULLDOZER" },
		{ typeof(ScenarioTool), "ID_TOOL_SCENARIO" },
	};

	static partial void RegisterEditor()
	{
		AddLink("Editor", delegate(List<GameObject> roots)
		{
			GameObject tools = roots.Find(delegate(GameObject go) { return go.name == "PlayerTools"; });
			// The asset browser shows a texture on a plane of its own.
			GameObject plane = Placeholders.Prefab("PreviewPlane", new System.Type[] { typeof(MeshFilter), typeof(MeshRenderer) });
			plane.renderer.sharedMaterial = (Material)Placeholders.Blank(typeof(Material), "PreviewPlane");
			tools.GetComponent<AssetBrowser>().m_previewPlane = plane;
			foreach (ToolBase tool in tools.GetComponents<ToolBase>())
			{
				string name;
				if (s_toolNames.TryGetValue(tool.GetType(), out name))
					tool.m_toolNameID = name;
			}
		});
		// The campaign dialog lists a campaign's scenarios in rows; a row is its own box, so the
		// rows are one option group under the list and select their scenario one at a time.
		s_prefabs[typeof(CampaignDialog)] = delegate(Component c)
		{
			((CampaignDialog)c).m_scenarioArea.m_prefab = Placeholders.Prefab("row", new System.Type[] { typeof(BoxCollider), typeof(Checkbox), typeof(CampaignDialogRow) });
		};
		s_prefabs[typeof(CampaignDialogRow)] = delegate(Component c)
		{
			Checkbox box = c.GetComponent<Checkbox>();
			Link(c, "m_checkbox", box);
			box.functionName = "OnSelectScenario";
			box.option = true;
		};
	}
}
