// What the engine's scene files and prefabs would have filled in, made blank: when a scene,
// Resources.Load or an asset bundle creates a game component, each of its serialized fields left
// null gets a placeholder: a link to the scene's own component of that type where a root holds
// one, else a child GameObject with the field's component (a prefab asset, outside the scene, for
// prefab fields), a blank asset (texture, material, clip...), an empty string, array or list.
// A placeholder GameObject asked for a component it lacks grows one, as the prefab would hold it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace StandIn
{
	public static class Placeholders
	{
		private const int MaxDepth = 3;

		/// <summary>Whether a field refers to a prefab (instantiated by the code) rather than to an
		/// object in the scene. The Player sets this from what its scene table knows.</summary>
		public static Func<FieldInfo, bool> IsPrefabField = delegate(FieldInfo f) { return f.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0; };

		/// <summary>Whether the scene object a field refers to starts inactive.</summary>
		public static Func<FieldInfo, bool> IsInactiveField = delegate(FieldInfo f) { return false; };

		/// <summary>Whether a field refers to an object elsewhere that the scene file would link
		/// (a button's target, an event receiver): such a field is left null.</summary>
		public static Func<FieldInfo, bool> IsReferenceField = delegate(FieldInfo f) { return false; };

		/// <summary>Called with each game component once its fields are filled: what else the
		/// prefab or scene file would hold (the Player's table knows).</summary>
		public static Action<Component> Filled;

		private static List<Component> s_links = new List<Component>();

		internal static bool IsGameType(Type t)
		{
			return t.Assembly != typeof(Placeholders).Assembly;
		}

		/// <summary>The fields the engine would serialize: public, not static, readonly or
		/// [NonSerialized], declared below MonoBehaviour.</summary>
		internal static IEnumerable<FieldInfo> SerializedFields(Type type)
		{
			for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(ScriptableObject) && t != typeof(UnityEngine.Object) && t != typeof(object); t = t.BaseType)
			{
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
				{
					if (f.IsPublic && !f.IsInitOnly && !f.IsNotSerialized)
						yield return f;
				}
			}
		}

		internal static Type Concrete(Type t)
		{
			if (t == typeof(Collider))
				return typeof(BoxCollider);
			if (t == typeof(Renderer))
				return typeof(MeshRenderer);
			if (t == typeof(Texture))
				return typeof(Texture2D);
			if (t.IsAbstract || t.IsInterface || t.ContainsGenericParameters)
				return null;
			return t;
		}

		/// <summary>Fills the components of a newly built scene, linking fields to the components
		/// on the scene's roots and on the objects kept from earlier scenes.</summary>
		internal static void FillScene(List<GameObject> roots)
		{
			s_links = new List<Component>();
			foreach (GameObject root in roots)
				s_links.AddRange(root.m_components);
			foreach (GameObject go in Engine.SceneObjects())
			{
				if (go.transform.root.gameObject.m_dontDestroyOnLoad)
					s_links.AddRange(go.m_components);
			}
			List<GameObject> all = new List<GameObject>();
			foreach (GameObject root in roots)
				root.CollectTree(all);
			foreach (GameObject go in all)
			{
				foreach (Component c in go.m_components.ToArray())
					Fill(c, 0);
			}
			s_links = new List<Component>();
		}

		internal static void Fill(object target, int depth)
		{
			if (!IsGameType(target.GetType()))
				return;
			Component owner = target as Component;
			foreach (FieldInfo f in SerializedFields(target.GetType()))
			{
				object value = f.GetValue(target);
				UnityEngine.Object o = value as UnityEngine.Object;
				if (value != null && ((object)o == null || o))
					continue;
				object filled = Make(f, owner, depth);
				if (filled != null)
					f.SetValue(target, filled);
			}
			if (owner != null && Filled != null)
				Filled(owner);
		}

		private static object Make(FieldInfo f, Component owner, int depth)
		{
			Type type = f.FieldType;
			if (type == typeof(string))
				return string.Empty;
			if (type.IsArray)
				return Array.CreateInstance(type.GetElementType(), 0);
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
				return Activator.CreateInstance(type);
			if (!typeof(UnityEngine.Object).IsAssignableFrom(type))
				return null;
			string name = f.Name.StartsWith("m_") ? f.Name.Substring(2) : f.Name;
			if (IsReferenceField(f))
				return null;
			if (type == typeof(GameObject))
			{
				if (owner == null || depth >= MaxDepth)
					return null;
				return IsPrefabField(f) ? Prefab(name, new Type[0]) : Child(owner, name, f, null);
			}
			if (typeof(Component).IsAssignableFrom(type))
			{
				foreach (Component link in s_links)
				{
					if (IsGameType(type) && type.IsInstanceOfType(link) && !link.m_destroyed)
						return link;
				}
				Type concrete = Concrete(type);
				if (concrete == null || owner == null || depth >= MaxDepth)
					return null;
				if (IsPrefabField(f))
					return Prefab(name, new Type[] { concrete }, depth + 1).GetComponent(concrete);
				return Child(owner, name, f, concrete).GetComponent(concrete);
			}
			if (typeof(ScriptableObject).IsAssignableFrom(type) || type == typeof(UnityEngine.Object))
				return null;
			return Blank(type, name);
		}

		private static GameObject Child(Component owner, string name, FieldInfo f, Type component)
		{
			Lifecycle.Suspend();
			GameObject child;
			try
			{
				child = new GameObject(name);
				child.m_placeholder = true;
				child.m_fromScene = true;
				child.m_activeSelf = !IsInactiveField(f);
				child.transform.parent = owner.transform;
				if (component != null)
					Fill(child.AddComponent(component), 1 + Depth(owner));
			}
			finally
			{
				Lifecycle.Resume();
			}
			return child;
		}

		private static int Depth(Component c)
		{
			int depth = 0;
			for (Transform t = c.transform; t.m_parent != null; t = t.m_parent)
				depth++;
			return depth;
		}

		/// <summary>A blank asset of an engine type: a texture, a material, a silent clip...</summary>
		public static UnityEngine.Object Blank(Type type, string name)
		{
			Type concrete = Concrete(type);
			if (concrete == null)
				return null;
			UnityEngine.Object asset = (UnityEngine.Object)Activator.CreateInstance(concrete, true);
			asset.name = name ?? string.Empty;
			return asset;
		}

		/// <summary>A prefab asset holding the given components, outside the scene; Instantiate
		/// makes live copies of it.</summary>
		public static GameObject Prefab(string name, Type[] components)
		{
			return Prefab(name, components, 0);
		}

		private static GameObject Prefab(string name, Type[] components, int depth)
		{
			GameObject go = new GameObject(name);
			go.m_isAsset = true;
			go.m_placeholder = true;
			go.m_fromScene = true;
			foreach (Type t in components)
			{
				Component c = go.AddComponent(t);
				Drawn(c);
				if (depth < MaxDepth)
					Fill(c, depth);
			}
			return go;
		}

		/// <summary>The game's own base class right below MonoBehaviour, or null.</summary>
		private static Type Family(Type t)
		{
			if (!IsGameType(t) || !typeof(MonoBehaviour).IsAssignableFrom(t))
				return null;
			while (t.BaseType != typeof(MonoBehaviour))
				t = t.BaseType;
			return t;
		}

		/// <summary>A placeholder's renderer draws with a blank material, as the art would give it.</summary>
		private static void Drawn(Component c)
		{
			Renderer renderer = c as Renderer;
			if (renderer != null && renderer.sharedMaterial == null)
				renderer.sharedMaterial = (Material)Blank(typeof(Material), c.gameObject.name);
		}

		/// <summary>A placeholder asked for a component it lacks: it grows one.</summary>
		internal static Component Grow(GameObject go, Type type)
		{
			Type concrete = Concrete(type);
			if (concrete == null || !typeof(Component).IsAssignableFrom(concrete))
				return null;
			// A prefab holds one object of a kind: a stop's prefab is no depot, a sprite no label.
			foreach (Component held in go.m_components)
			{
				if (Family(held.GetType()) != null && Family(held.GetType()) == Family(concrete))
					return null;
			}
			Lifecycle.Suspend();
			Component c;
			try
			{
				c = go.AddComponent(concrete);
				Drawn(c);
				Fill(c, 1 + Depth(c));
			}
			finally
			{
				Lifecycle.Resume();
			}
			if (go.activeInHierarchy)
				Lifecycle.ActivateTree(go);
			return c;
		}
	}
}
