// The one table that the engine's scene files would hold: each scene's roots with their names,
// tags and game components, which serialized fields hold prefabs or start inactive, and the links
// between a scene's own objects. What else a scene file would fill in is made blank by the engine
// stand-in (StandIn.Placeholders).
using System.Collections.Generic;
using System.Reflection;
using StandIn;
using UnityEngine;

public static partial class Scenes
{
	/// <summary>Fields ("Type.m_field") that hold prefabs though their names do not say so.</summary>
	private static readonly List<string> s_prefabFields = new List<string>();
	/// <summary>Fields ("Type.m_field") whose scene objects start hidden.</summary>
	private static readonly List<string> s_inactiveFields = new List<string> { "MainMenu.m_creditsScroller" };
	/// <summary>Fields ("Type.m_field") that the scene file links to another object of the scene.</summary>
	private static readonly List<string> s_referenceFields = new List<string>();
	/// <summary>What a prefab of a type holds beyond its fields, set once its fields are filled.</summary>
	private static readonly Dictionary<System.Type, System.Action<Component>> s_prefabs = new Dictionary<System.Type, System.Action<Component>>();
	/// <summary>What a scene file sets on its objects before they wake, by scene.</summary>
	private static readonly Dictionary<string, System.Action<List<GameObject>>> s_links = new Dictionary<string, System.Action<List<GameObject>>>();

	// Each part of the table registers its entries in these lists.
	static partial void RegisterGame();
	static partial void RegisterEconomy();
	static partial void RegisterTransport();
	static partial void RegisterEditor();
	static partial void RegisterNetwork();
	static partial void RegisterSettings();

	public static void Register()
	{
		s_prefabFields.Clear();
		s_prefabs.Clear();
		s_links.Clear();
		s_links["Intro"] = delegate(List<GameObject> roots) { roots[1].GetComponent<IntroController>().m_sceneRoot = roots.ToArray(); };
		// The credits show over the main menu while its panel is off: they have a panel of their own.
		s_prefabs[typeof(CreditsScroller)] = delegate(Component c) { c.gameObject.AddComponent<UIPanel>(); };
		// A confirm dialog can be turned down: its Cancel keeps what it asks about.
		s_prefabs[typeof(ConfirmDialog)] = delegate(Component c) { AddButton(c, "Cancel", "OnCancel"); };
		Engine.Scenes["Intro"] = new RootSpec[]
		{
			new RootSpec("Starter", null, typeof(Starter)),
			new RootSpec("IntroController", null, typeof(IntroController)),
		};
		Engine.Scenes["MainMenu"] = new RootSpec[]
		{
			new RootSpec("MainMenu", "MainMenu", typeof(MainMenu), typeof(UIPanel)),
			new RootSpec("DialogWindows", "DialogWindows"),
			// The tooltips of the menu's dialogs (a rule's, a found game's) show in it.
			new RootSpec("TooltipWindow", null, typeof(TooltipWindow)),
		};
		RegisterGame();
		RegisterEconomy();
		RegisterTransport();
		RegisterEditor();
		RegisterNetwork();
		RegisterSettings();
		Placeholders.IsPrefabField = IsPrefab;
		Placeholders.IsInactiveField = IsInactive;
		Placeholders.IsReferenceField = IsReference;
		Placeholders.Filled = Filled;
		Engine.SceneBuilt = Linked;
	}

	/// <summary>Windows and dialogs are made from prefabs, as are the fields named so.</summary>
	private static bool IsPrefab(FieldInfo field)
	{
		return typeof(FloatingWindow).IsAssignableFrom(field.FieldType) || field.Name.ToLowerInvariant().Contains("prefab") || s_prefabFields.Contains(field.DeclaringType.Name + "." + field.Name);
	}

	/// <summary>The scene objects that start hidden.</summary>
	private static bool IsInactive(FieldInfo field)
	{
		return s_inactiveFields.Contains(field.DeclaringType.Name + "." + field.Name);
	}

	/// <summary>A button's target and a checkbox's receiver are set where the button is used.</summary>
	private static bool IsReference(FieldInfo field)
	{
		return (field.DeclaringType == typeof(Button) && field.Name == "m_target") || (field.DeclaringType == typeof(Checkbox) && field.Name == "eventReceiver") || s_referenceFields.Contains(field.DeclaringType.Name + "." + field.Name);
	}

	/// <summary>The standard buttons of a dialog, named after the handlers they call.</summary>
	private static readonly string[] s_dialogButtons = { "OK", "Close", "Apply" };

	/// <summary>What a prefab holds beyond its fields: a button field m_xButton calls its
	/// owner's handler Onx; a window has buttons for its standard handlers.</summary>
	private static void Filled(Component owner)
	{
		System.Action<Component> prefab;
		for (System.Type t = owner.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
		{
			if (s_prefabs.TryGetValue(t, out prefab))
				prefab(owner);
		}
		// Its checkboxes, dropdowns and sliders call theirs.
		WireControls(owner);
		List<string> wired = new List<string>();
		foreach (FieldInfo field in owner.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
		{
			Button button = field.GetValue(owner) as Button;
			if (button == null || button.m_target != null || !field.Name.EndsWith("Button"))
				continue;
			string handler = Handler(owner, field.Name.Substring(2, field.Name.Length - 8));
			if (handler == null)
				continue;
			button.m_target = owner.gameObject;
			button.m_event = handler;
			wired.Add(handler);
		}
		if (!(owner is FloatingWindow))
			return;
		foreach (string name in s_dialogButtons)
		{
			string handler = Handler(owner, name);
			if (handler != null && !wired.Contains(handler))
				AddButton(owner, name, handler);
		}
	}

	/// <summary>The owner's handler for a button named name: Onname, OnnamePressed or
	/// OnnameClick, in any case.</summary>
	private static string Handler(Component owner, string name)
	{
		foreach (string candidate in new string[] { "On" + name, "On" + name + "Pressed", "On" + name + "Click" })
		{
			for (System.Type t = owner.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
			{
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (string.Equals(m.Name, candidate, System.StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length <= 1)
						return m.Name;
				}
			}
		}
		return null;
	}

	/// <summary>A prefab that holds one component, made blank; its component.</summary>
	private static T Prefab<T>(string name) where T : Component
	{
		return Placeholders.Prefab(name, new System.Type[] { typeof(T) }).GetComponent<T>();
	}

	/// <summary>Adds what a part of the table links in a scene, after what is linked already.</summary>
	private static void AddLink(string scene, System.Action<List<GameObject>> link)
	{
		System.Action<List<GameObject>> before;
		s_links.TryGetValue(scene, out before);
		s_links[scene] = before + link;
	}

	/// <summary>The links between a scene's own objects.</summary>
	private static void Linked(string scene, List<GameObject> roots)
	{
		System.Action<List<GameObject>> link;
		if (s_links.TryGetValue(scene, out link))
			link(roots);
	}
}
