// The engine stand-in's script lifecycle: Awake and OnEnable when a behaviour becomes active,
// Start before its first Update, the per-frame calls, OnDisable and OnDestroy; each method found by
// name at any visibility, as the engine finds it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace StandIn
{
	internal static class Lifecycle
	{
		private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
		private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_methods = new Dictionary<Type, Dictionary<string, MethodInfo>>();
		private static int s_suspended;

		internal static void Clear()
		{
			s_behaviours.Clear();
			s_suspended = 0;
		}

		/// <summary>While suspended (a scene or prefab being built) added behaviours wait for
		/// ActivateTree.</summary>
		internal static void Suspend()
		{
			s_suspended++;
		}

		internal static void Resume()
		{
			s_suspended--;
		}

		internal static MethodInfo Find(Type type, string name)
		{
			Dictionary<string, MethodInfo> methods;
			if (!s_methods.TryGetValue(type, out methods))
			{
				methods = new Dictionary<string, MethodInfo>();
				s_methods[type] = methods;
			}
			MethodInfo found;
			if (methods.TryGetValue(name, out found))
				return found;
			for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				if (found != null)
					break;
			}
			methods[name] = found;
			return found;
		}

		internal static object Invoke(MonoBehaviour mb, string name)
		{
			MethodInfo m = Find(mb.GetType(), name);
			if (m == null)
				return null;
			try
			{
				return m.Invoke(mb, null);
			}
			catch (Exception e)
			{
				Engine.ReportException(e);
				return null;
			}
		}

		internal static void Added(Component c)
		{
			MonoBehaviour mb = c as MonoBehaviour;
			if (mb == null)
				return;
			s_behaviours.Add(mb);
			if (s_suspended == 0 && c.gameObject.activeInHierarchy)
				Activate(mb);
		}

		private static void Activate(MonoBehaviour mb)
		{
			if (!mb.m_awoken)
			{
				mb.m_awoken = true;
				Invoke(mb, "Awake");
			}
			if (mb.m_enabled && !mb.m_onEnableCalled && !mb.m_destroyed && mb.gameObject.activeInHierarchy)
			{
				mb.m_onEnableCalled = true;
				Invoke(mb, "OnEnable");
			}
		}

		private static void Deactivate(MonoBehaviour mb)
		{
			if (mb.m_onEnableCalled)
			{
				mb.m_onEnableCalled = false;
				Invoke(mb, "OnDisable");
			}
		}

		/// <summary>Runs Awake and OnEnable over a tree that a scene or Instantiate made.</summary>
		internal static void ActivateTree(GameObject root)
		{
			List<GameObject> tree = new List<GameObject>();
			root.CollectTree(tree);
			foreach (GameObject go in tree)
			{
				if (!go.activeInHierarchy)
					continue;
				foreach (Component c in go.m_components.ToArray())
				{
					if (c is MonoBehaviour && !c.m_destroyed)
						Activate((MonoBehaviour)c);
				}
			}
		}

		/// <summary>go's own active flag or its parent changed: its tree follows.</summary>
		internal static void ActivationChanged(GameObject go, bool wasActive)
		{
			if (s_suspended > 0 || go.activeInHierarchy == wasActive)
				return;
			bool now = go.activeInHierarchy;
			List<GameObject> tree = new List<GameObject>();
			CollectActiveSelf(go, tree);
			foreach (GameObject node in tree)
				Transition(node, now);
		}

		private static void CollectActiveSelf(GameObject go, List<GameObject> into)
		{
			into.Add(go);
			foreach (Transform child in go.transform.m_children.ToArray())
			{
				if (child.gameObject.m_activeSelf)
					CollectActiveSelf(child.gameObject, into);
			}
		}

		internal static void ActivationChangedSingle(GameObject go, bool wasActive)
		{
			if (s_suspended > 0 || go.activeInHierarchy == wasActive)
				return;
			Transition(go, go.activeInHierarchy);
		}

		private static void Transition(GameObject go, bool active)
		{
			foreach (Component c in go.m_components.ToArray())
			{
				MonoBehaviour mb = c as MonoBehaviour;
				if (mb == null || mb.m_destroyed)
					continue;
				if (active)
				{
					Activate(mb);
				}
				else
				{
					Deactivate(mb);
					Coroutines.StopAll(mb);
				}
			}
		}

		internal static void EnabledChanged(Behaviour b)
		{
			MonoBehaviour mb = b as MonoBehaviour;
			if (mb == null || s_suspended > 0 || mb.gameObject == null || !mb.gameObject.activeInHierarchy)
				return;
			if (mb.m_enabled)
				Activate(mb);
			else
				Deactivate(mb);
		}

		internal static void Destroying(Component c, bool wasActive)
		{
			MonoBehaviour mb = c as MonoBehaviour;
			if (mb == null || mb.m_destroyed)
				return;
			Deactivate(mb);
			if (mb.m_awoken)
				Invoke(mb, "OnDestroy");
			Coroutines.StopAll(mb);
			mb.m_destroyed = true;
		}

		private static bool Runs(MonoBehaviour mb)
		{
			return !mb.m_destroyed && mb.m_enabled && mb.m_awoken && mb.gameObject.activeInHierarchy && !Doomed(mb);
		}

		/// <summary>Destroyed in this frame (its destruction waits for the frame's end): the
		/// engine calls it no more.</summary>
		private static bool Doomed(MonoBehaviour mb)
		{
			if (mb.m_destroyPending)
				return true;
			for (Transform t = mb.transform; t != null; t = t.m_parent)
			{
				if (t.gameObject.m_destroyPending)
					return true;
			}
			return false;
		}

		internal static void StartPending()
		{
			foreach (MonoBehaviour mb in Snapshot())
			{
				if (mb.m_started || !Runs(mb))
					continue;
				mb.m_started = true;
				IEnumerator routine = Invoke(mb, "Start") as IEnumerator;
				if (routine != null)
					Coroutines.Start(mb, routine);
			}
		}

		/// <summary>Calls a per-frame method on every started, enabled behaviour.</summary>
		internal static void Call(string name)
		{
			foreach (MonoBehaviour mb in Snapshot())
			{
				if (!mb.m_started || !Runs(mb) || Find(mb.GetType(), name) == null)
					continue;
				// Each script's OnGUI starts from the default GUI state.
				if (name == "OnGUI")
					UnityEngine.GUI.BeginScript();
				Invoke(mb, name);
			}
		}

		/// <summary>Calls a message on every live behaviour (OnApplicationQuit), the last made
		/// first, so what a behaviour made is still there when it is called.</summary>
		internal static void CallAll(string name)
		{
			MonoBehaviour[] all = Snapshot();
			System.Array.Reverse(all);
			foreach (MonoBehaviour mb in all)
			{
				if (!mb.m_destroyed && Find(mb.GetType(), name) != null)
					Invoke(mb, name);
			}
		}

		private static MonoBehaviour[] Snapshot()
		{
			s_behaviours.RemoveAll(delegate(MonoBehaviour mb) { return mb.m_destroyed; });
			return s_behaviours.ToArray();
		}
	}
}
