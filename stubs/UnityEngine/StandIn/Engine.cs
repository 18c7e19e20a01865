// The engine stand-in's player loop: the object registry, the frame phases in the engine's order,
// level loading from the Player's scene table, the input script's verbs and the `screen` report.
// Not part of the engine's API: no game file imports this namespace.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace StandIn
{
	/// <summary>Marks an `internal static void M()` that the engine calls at each boot (a stand-in
	/// registering its input-script verbs or per-frame work).</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class BootAttribute : Attribute
	{
	}

	/// <summary>A component that shows text on the screen (a label, an input field).</summary>
	public interface IScreenText
	{
		string ScreenText { get; }
	}

	/// <summary>Something a coroutine can wait for.</summary>
	public interface IWaitable
	{
		bool IsDone { get; }
	}

	/// <summary>One root GameObject of a scene, as the scene file would hold it.</summary>
	public sealed class RootSpec
	{
		public string Name;
		public string Tag = "Untagged";
		public Type[] Components = new Type[0];
		public bool Active = true;
		/// <summary>Children made as the scene file would hold them: name and components.</summary>
		public RootSpec[] Children = new RootSpec[0];

		public RootSpec(string name, string tag, params Type[] components)
		{
			Name = name;
			Tag = tag ?? "Untagged";
			Components = components;
		}
	}

	public static class Engine
	{
		public static string DataPath = ".";
		public static string UserPath = ".";
		public const float DeltaTime = 1f / 30f;
		public static int Frame;
		public static float Time;
		public static readonly Stopwatch RealTime = Stopwatch.StartNew();
		public static readonly List<string> GuiLines = new List<string>();
		/// <summary>Exceptions and errors the game logged, for the Player and the tests.</summary>
		public static readonly List<string> Errors = new List<string>();
		/// <summary>Scene name to its roots: the Player fills this table.</summary>
		public static readonly Dictionary<string, RootSpec[]> Scenes = new Dictionary<string, RootSpec[]>();
		public static string LoadedLevel = string.Empty;
		public static bool QuitRequested;
		public static bool QuitCancelled;
		public static bool HasQuit;
		/// <summary>Also print the game's plain log messages (not only warnings and errors).</summary>
		public static bool Verbose;
		/// <summary>Where `screen` prints.</summary>
		public static Action<string> Output = System.Console.Out.WriteLine;
		/// <summary>Where the game's warnings and errors and the stand-ins' messages go.</summary>
		public static Action<string> LogOutput = System.Console.Error.WriteLine;
		public static event Action BeforeFrame;
		/// <summary>Called with a scene's roots once built and filled, before Awake: the links a
		/// scene file holds between its objects.</summary>
		public static Action<string, List<GameObject>> SceneBuilt;
		internal static Application.LogCallback LogHandler;

		private static readonly List<GameObject> s_objects = new List<GameObject>();
		private static readonly Dictionary<string, Action<string>> s_commands = new Dictionary<string, Action<string>>();
		private static readonly List<KeyValuePair<UnityEngine.Object, float>> s_destroyQueue = new List<KeyValuePair<UnityEngine.Object, float>>();
		private static readonly List<KeyValuePair<string, AsyncOperation>> s_loadQueue = new List<KeyValuePair<string, AsyncOperation>>();
		private static readonly Dictionary<string, Type> s_types = new Dictionary<string, Type>();

		/// <summary>Starts the engine afresh with the data and user folders: what the player does
		/// before it loads the first scene.</summary>
		public static void Boot(string dataPath, string userPath)
		{
			Reset();
			DataPath = dataPath;
			UserPath = userPath;
			RegisterCommand("frames", delegate(string n) { for (int i = int.Parse(n.Trim()); i > 0 && !HasQuit; i--) RunFrame(); });
			RegisterCommand("quit", delegate(string rest) { Application.Quit(); RunFrame(); });
			RegisterCommand("screen", delegate(string rest) { Output(ScreenReport()); });
			foreach (Type t in typeof(Engine).Assembly.GetTypes())
			{
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
				{
					if (m.IsDefined(typeof(BootAttribute), false))
						m.Invoke(null, null);
				}
			}
		}

		public static void Reset()
		{
			foreach (GameObject go in s_objects.ToArray())
			{
				if (!go.m_destroyed)
					go.DestroyNow();
			}
			s_objects.Clear();
			s_destroyQueue.Clear();
			s_loadQueue.Clear();
			s_commands.Clear();
			Coroutines.Clear();
			Lifecycle.Clear();
			GuiLines.Clear();
			Errors.Clear();
			BeforeFrame = null;
			LogHandler = null;
			Frame = 0;
			Time = 0f;
			LoadedLevel = string.Empty;
			QuitRequested = QuitCancelled = HasQuit = false;
		}

		public static void RegisterCommand(string verb, Action<string> handler)
		{
			s_commands[verb] = handler;
		}

		/// <summary>Applies one line of the input script; false when the verb is unknown.</summary>
		public static bool Apply(string line)
		{
			line = line.Trim();
			if (line.Length == 0 || line.StartsWith("#"))
				return true;
			int space = line.IndexOf(' ');
			string verb = space < 0 ? line : line.Substring(0, space);
			string rest = space < 0 ? string.Empty : line.Substring(space + 1);
			Action<string> handler;
			if (!s_commands.TryGetValue(verb, out handler))
			{
				Log("unknown input line: " + line);
				return false;
			}
			handler(rest);
			return true;
		}

		public static void Log(string message)
		{
			LogOutput("[player] " + message);
		}

		/// <summary>A message the game logged: to the log callback, and to the console when it is
		/// a warning or an error (or always, when verbose).</summary>
		internal static void Report(string condition, string stackTrace, LogType type)
		{
			if (type == LogType.Error || type == LogType.Exception)
				Errors.Add(condition);
			if (Verbose || type != LogType.Log)
				LogOutput("[" + type + "] " + condition + (type == LogType.Exception ? "\n" + stackTrace : string.Empty));
			Application.LogCallback handler = LogHandler;
			if (handler != null)
			{
				try
				{
					handler(condition, stackTrace, type);
				}
				catch (Exception e)
				{
					LogOutput("[Exception] in log callback: " + e);
				}
			}
		}

		internal static void ReportException(Exception e)
		{
			while (e is TargetInvocationException && e.InnerException != null)
				e = e.InnerException;
			Report(e.GetType().Name + ": " + e.Message, e.StackTrace ?? string.Empty, LogType.Exception);
		}

		internal static void Register(GameObject go)
		{
			s_objects.Add(go);
		}

		internal static void Unregister(GameObject go)
		{
			s_objects.Remove(go);
		}

		/// <summary>GameObjects in the scene (not prefab assets), oldest first.</summary>
		internal static IEnumerable<GameObject> SceneObjects()
		{
			foreach (GameObject go in s_objects.ToArray())
			{
				if (!go.m_destroyed && !go.transform.root.gameObject.m_isAsset)
					yield return go;
			}
		}

		internal static IEnumerable<GameObject> AllObjects()
		{
			foreach (GameObject go in s_objects.ToArray())
			{
				if (!go.m_destroyed)
					yield return go;
			}
		}

		public static Type FindType(string name)
		{
			Type found;
			if (s_types.TryGetValue(name, out found))
				return found;
			foreach (Assembly a in System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(typeof(Engine).Assembly).Assemblies)
			{
				if (a.IsDynamic)
					continue;
				Type t = a.GetType(name, false);
				if (t == null && !name.Contains("."))
					t = a.GetType("UnityEngine." + name, false);
				if (t != null)
				{
					found = t;
					if (t.Assembly != typeof(Engine).Assembly)
						break;
				}
			}
			if (found != null)
				s_types[name] = found;
			return found;
		}

		internal static void ScheduleDestroy(UnityEngine.Object obj, float delay)
		{
			if (obj.m_destroyPending)
				return;
			obj.m_destroyPending = delay <= 0f;
			s_destroyQueue.Add(new KeyValuePair<UnityEngine.Object, float>(obj, Time + delay));
		}

		internal static AsyncOperation RequestLoad(string name, bool additive)
		{
			AsyncOperation op = new AsyncOperation();
			s_loadQueue.Add(new KeyValuePair<string, AsyncOperation>(additive ? "+" + name : name, op));
			return op;
		}

		/// <summary>One frame, in the engine's order: Start, FixedUpdate, Update, coroutines,
		/// LateUpdate, OnGUI, end-of-frame coroutines, destruction, level loads, quitting.</summary>
		public static void RunFrame()
		{
			if (HasQuit)
				return;
			Frame++;
			Time += DeltaTime;
			Action before = BeforeFrame;
			if (before != null)
			{
				try
				{
					before();
				}
				catch (Exception e)
				{
					ReportException(e);
				}
			}
			Lifecycle.StartPending();
			Lifecycle.Call("FixedUpdate");
			Lifecycle.Call("Update");
			Coroutines.Resume(false);
			Lifecycle.Call("LateUpdate");
			GuiLines.Clear();
			foreach (UnityEngine.Event e in UnityEngine.Event.StandInGuiEvents())
				Lifecycle.Call("OnGUI");
			Coroutines.Resume(true);
			ProcessDestroys();
			ProcessLoads();
			if (QuitRequested)
			{
				QuitRequested = false;
				QuitCancelled = false;
				Lifecycle.CallAll("OnApplicationQuit");
				if (!QuitCancelled)
					HasQuit = true;
			}
		}

		private static void ProcessDestroys()
		{
			List<KeyValuePair<UnityEngine.Object, float>> due = new List<KeyValuePair<UnityEngine.Object, float>>();
			foreach (KeyValuePair<UnityEngine.Object, float> entry in s_destroyQueue)
			{
				if (entry.Value <= Time)
					due.Add(entry);
			}
			foreach (KeyValuePair<UnityEngine.Object, float> entry in due)
			{
				s_destroyQueue.Remove(entry);
				if (!entry.Key.m_destroyed)
					entry.Key.DestroyNow();
			}
		}

		private static void ProcessLoads()
		{
			while (s_loadQueue.Count > 0)
			{
				KeyValuePair<string, AsyncOperation> load = s_loadQueue[0];
				s_loadQueue.RemoveAt(0);
				bool additive = load.Key.StartsWith("+");
				LoadScene(additive ? load.Key.Substring(1) : load.Key, additive);
				load.Value.m_isDone = true;
			}
		}

		/// <summary>Builds a scene from the table: the roots with their components, serialized
		/// fields filled as a scene file would fill them, then Awake and OnEnable.</summary>
		public static void LoadScene(string name, bool additive)
		{
			RootSpec[] roots;
			if (!Scenes.TryGetValue(name, out roots))
			{
				Report("Level '" + name + "' (-1) couldn't be loaded because it is not in the scene table", string.Empty, LogType.Error);
				return;
			}
			if (!additive)
			{
				foreach (GameObject go in SceneObjects())
				{
					if (go.transform.m_parent == null && !go.m_dontDestroyOnLoad && !go.m_destroyed)
						go.DestroyNow();
				}
			}
			LoadedLevel = additive ? LoadedLevel + "+" + name : name;
			Log("loading scene " + name);
			List<GameObject> built = new List<GameObject>();
			Lifecycle.Suspend();
			try
			{
				foreach (RootSpec spec in roots)
					built.Add(Build(spec, null));
				Placeholders.FillScene(built);
				if (SceneBuilt != null)
					SceneBuilt(name, built);
			}
			finally
			{
				Lifecycle.Resume();
			}
			foreach (GameObject go in built)
				Lifecycle.ActivateTree(go);
		}

		private static GameObject Build(RootSpec spec, Transform parent)
		{
			GameObject go = new GameObject(spec.Name);
			go.tag = spec.Tag;
			go.m_activeSelf = spec.Active;
			go.m_fromScene = true;
			if (parent != null)
				go.transform.parent = parent;
			foreach (Type t in spec.Components)
				go.AddComponent(t);
			foreach (RootSpec child in spec.Children)
				Build(child, go.transform);
			return go;
		}

		/// <summary>The path that `screen` prints for an object: names from the root down, with
		/// [n] after a name that a sibling shares.</summary>
		public static string PathOf(GameObject go)
		{
			string part = go.name;
			Transform parent = go.transform.m_parent;
			List<GameObject> siblings = new List<GameObject>();
			if (parent != null)
			{
				foreach (Transform t in parent.m_children)
					siblings.Add(t.gameObject);
			}
			else
			{
				foreach (GameObject other in SceneObjects())
				{
					if (other.transform.m_parent == null)
						siblings.Add(other);
				}
			}
			int index = 0, count = 0;
			foreach (GameObject s in siblings)
			{
				if (s.name == go.name)
				{
					if (ReferenceEquals(s, go))
						index = count;
					count++;
				}
			}
			if (count > 1)
				part += "[" + index + "]";
			return parent == null ? part : PathOf(parent.gameObject) + "/" + part;
		}

		/// <summary>The GameObject a `screen` path names, or null. A path may leave out leading
		/// parts: the last names are matched against the end of each object's path.</summary>
		public static GameObject FindPath(string path)
		{
			path = path.Trim().Trim('/');
			GameObject suffixMatch = null;
			foreach (GameObject go in SceneObjects())
			{
				if (!go.activeInHierarchy)
					continue;
				string full = PathOf(go);
				if (full == path)
					return go;
				if (suffixMatch == null && full.EndsWith("/" + path))
					suffixMatch = go;
			}
			return suffixMatch;
		}

		/// <summary>What a person would see: the active widgets with their texts, then what OnGUI
		/// drew in the last frame.</summary>
		public static string ScreenReport()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("--- screen: frame ").Append(Frame).Append(", scene ").Append(LoadedLevel).Append(" ---\n");
			foreach (GameObject go in SceneObjects())
			{
				if (!go.activeInHierarchy)
					continue;
				foreach (Component c in go.m_components)
				{
					IScreenText text = c as IScreenText;
					if (text == null || c.m_destroyed || (c is Behaviour && !((Behaviour)c).enabled))
						continue;
					string s = text.ScreenText;
					if (!string.IsNullOrEmpty(s))
						sb.Append(PathOf(go)).Append(": ").Append(s.Replace("\n", "\\n")).Append('\n');
				}
			}
			foreach (string line in GuiLines)
				sb.Append("[gui] ").Append(line.Replace("\n", "\\n")).Append('\n');
			sb.Append("---");
			return sb.ToString();
		}
	}
}
