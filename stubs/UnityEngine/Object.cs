// Stand-in for the engine's UnityEngine.Object: the base of everything the engine owns. An object
// compares equal to null once destroyed; Instantiate copies GameObject trees with their components'
// fields, remapping references inside the copied tree.
using System;
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
	public class Object
	{
		private static int s_nextId = 1;

		internal bool m_destroyed;
		internal bool m_destroyPending;
		private int m_instanceId = s_nextId++;
		private string m_name = string.Empty;

		public virtual string name
		{
			get { return m_name; }
			set { m_name = value ?? string.Empty; }
		}

		public override int GetHashCode()
		{
			return m_instanceId;
		}

		public override bool Equals(object other)
		{
			Object o = other as Object;
			if (o == null && other != null)
				return false;
			return this == o;
		}

		public override string ToString()
		{
			return name + " (" + GetType().FullName + ")";
		}

		private static bool IsAlive(Object o)
		{
			return (object)o != null && !o.m_destroyed;
		}

		public static bool operator ==(Object a, Object b)
		{
			bool aAlive = IsAlive(a), bAlive = IsAlive(b);
			if (!aAlive || !bAlive)
				return !aAlive && !bAlive;
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b)
		{
			return !(a == b);
		}

		public static implicit operator bool(Object o)
		{
			return IsAlive(o);
		}

		public static void Destroy(Object obj)
		{
			Destroy(obj, 0f);
		}

		public static void Destroy(Object obj, float t)
		{
			if (!IsAlive(obj))
				return;
			Engine.ScheduleDestroy(obj, t);
		}

		public static void DestroyImmediate(Object obj)
		{
			DestroyImmediate(obj, false);
		}

		/// <summary>
		/// allowDestroyingAssets is ignored here; the engine refuses to destroy an asset unless it
		/// is true.
		/// </summary>
		public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
		{
			if (!IsAlive(obj))
				return;
			obj.DestroyNow();
		}

		/// <summary>Really destroys the object: components and trees override this.</summary>
		internal virtual void DestroyNow()
		{
			m_destroyed = true;
		}

		public static void DontDestroyOnLoad(Object target)
		{
			GameObject go = target as GameObject;
			if ((object)go == null && target is Component)
				go = ((Component)target).gameObject;
			if ((object)go != null)
				go.transform.root.gameObject.m_dontDestroyOnLoad = true;
		}

		public static Object FindObjectOfType(Type type)
		{
			Object[] all = FindObjectsOfType(type);
			return all.Length > 0 ? all[0] : null;
		}

		public static Object[] FindObjectsOfType(Type type)
		{
			List<Object> result = new List<Object>();
			foreach (GameObject go in Engine.SceneObjects())
			{
				if (!go.activeInHierarchy)
					continue;
				if (type.IsAssignableFrom(typeof(GameObject)))
					result.Add(go);
				foreach (Component c in go.m_components)
				{
					if (type.IsInstanceOfType(c) && !c.m_destroyed)
						result.Add(c);
				}
			}
			return result.ToArray();
		}

		public static Object Instantiate(Object original)
		{
			return Cloner.Clone(original, null, null);
		}

		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
		{
			return Cloner.Clone(original, position, rotation);
		}

		/// <summary>A shallow copy of an engine asset (material, mesh, texture...); trees go
		/// through Cloner.</summary>
		internal virtual Object CloneAsset()
		{
			Object copy = (Object)MemberwiseClone();
			copy.ResetIdentity();
			return copy;
		}

		internal void ResetIdentity()
		{
			m_instanceId = s_nextId++;
			m_destroyed = false;
			m_destroyPending = false;
		}
	}
}
