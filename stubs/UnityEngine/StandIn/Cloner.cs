// The engine stand-in's Instantiate: a GameObject tree is copied with its components, their
// serialized fields copied (the stand-ins' own state in full), and references to objects inside
// the copied tree pointed at their copies; Awake and OnEnable run on the copy. An asset (material,
// texture, mesh...) is copied by its CloneAsset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace StandIn
{
	internal static class Cloner
	{
		internal static UnityEngine.Object Clone(UnityEngine.Object original, Vector3? position, Quaternion? rotation)
		{
			if (original == null)
				throw new ArgumentException("The Object you want to instantiate is null.");
			GameObject go = original as GameObject;
			Component component = original as Component;
			if (component != null)
				go = component.gameObject;
			if (go == null)
			{
				UnityEngine.Object copy = original.CloneAsset();
				copy.name = original.name + "(Clone)";
				return copy;
			}
			Dictionary<UnityEngine.Object, UnityEngine.Object> map = new Dictionary<UnityEngine.Object, UnityEngine.Object>();
			GameObject root;
			Lifecycle.Suspend();
			try
			{
				root = CopyTree(go, null, map);
				foreach (KeyValuePair<UnityEngine.Object, UnityEngine.Object> pair in map)
				{
					if (pair.Key is Component && !(pair.Key is Transform))
						CopyFields(pair.Key, pair.Value, map);
				}
			}
			finally
			{
				Lifecycle.Resume();
			}
			root.name = go.name + "(Clone)";
			root.transform.localPosition = go.transform.position;
			root.transform.localRotation = go.transform.rotation;
			if (position.HasValue)
				root.transform.localPosition = position.Value;
			if (rotation.HasValue)
				root.transform.localRotation = rotation.Value;
			if (root.activeInHierarchy)
				Lifecycle.ActivateTree(root);
			return component != null ? map[component] : root;
		}

		private static GameObject CopyTree(GameObject source, Transform parent, Dictionary<UnityEngine.Object, UnityEngine.Object> map)
		{
			GameObject copy = new GameObject(source.name);
			map[source] = copy;
			map[source.transform] = copy.transform;
			copy.tag = source.tag;
			copy.layer = source.layer;
			copy.m_activeSelf = source.m_activeSelf;
			copy.m_placeholder = source.m_placeholder;
			if (parent != null)
			{
				copy.transform.m_parent = parent;
				parent.m_children.Add(copy.transform);
			}
			copy.transform.localPosition = source.transform.localPosition;
			copy.transform.localRotation = source.transform.localRotation;
			copy.transform.localScale = source.transform.localScale;
			foreach (Component c in source.m_components)
			{
				if (c is Transform || c.m_destroyed)
					continue;
				Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
				cc.m_gameObject = copy;
				copy.m_components.Add(cc);
				Lifecycle.Added(cc);
				map[c] = cc;
			}
			foreach (Transform child in source.transform.m_children)
				CopyTree(child.gameObject, copy.transform, map);
			return copy;
		}

		private static void CopyFields(UnityEngine.Object source, UnityEngine.Object target, Dictionary<UnityEngine.Object, UnityEngine.Object> map)
		{
			Behaviour b = source as Behaviour;
			if (b != null)
				((Behaviour)target).m_enabled = b.m_enabled;
			for (Type t = source.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
			{
				bool stand = !Placeholders.IsGameType(t);
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					// Game types copy only public fields here; Unity also copies private fields
					// marked SerializeField.
					if (!stand && (!f.IsPublic || f.IsInitOnly || f.IsNotSerialized))
						continue;
					if (stand && f.IsInitOnly)
						continue;
					f.SetValue(target, Map(f.GetValue(source), map, 0));
				}
			}
		}

		private static object Map(object value, Dictionary<UnityEngine.Object, UnityEngine.Object> map, int depth)
		{
			if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum)
				return value;
			UnityEngine.Object o = value as UnityEngine.Object;
			if ((object)o != null)
			{
				UnityEngine.Object mapped;
				return map.TryGetValue(o, out mapped) ? mapped : o;
			}
			if (depth > 8)
				return value;
			Array array = value as Array;
			if (array != null)
			{
				Array copy = (Array)array.Clone();
				for (int i = 0; i < copy.Length; i++)
					copy.SetValue(Map(copy.GetValue(i), map, depth + 1), i);
				return copy;
			}
			Type type = value.GetType();
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				IList list = (IList)Activator.CreateInstance(type);
				foreach (object item in (IList)value)
					list.Add(Map(item, map, depth + 1));
				return list;
			}
			// Other objects, such as instances of serializable classes, are shared by original and
			// copy here; Unity gives the copy its own.
			return value;
		}
	}
}
