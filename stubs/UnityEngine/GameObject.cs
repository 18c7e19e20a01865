// Stand-in for the engine's GameObject: a named, tagged node holding components, active or not
// in the hierarchy; AddComponent runs Awake/OnEnable as the engine does.
using System;
using System.Collections.Generic;
using System.Reflection;
using StandIn;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal readonly List<Component> m_components = new List<Component>();
		internal bool m_activeSelf = true;
		internal bool m_dontDestroyOnLoad;
		/// <summary>A prefab or asset: outside the scene, its behaviours never run.</summary>
		internal bool m_isAsset;
		/// <summary>A blank placeholder for what a scene file would have held: asked for a
		/// component it lacks, it grows one.</summary>
		internal bool m_placeholder;
		/// <summary>The scene load that made it, so the engine fills its serialized fields.</summary>
		internal bool m_fromScene;
		private Transform m_transform;
		private string m_tag = "Untagged";

		public GameObject() : this("New Game Object")
		{
		}

		public GameObject(string name) : this(name, new Type[0])
		{
		}

		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			m_transform = new Transform();
			m_transform.m_gameObject = this;
			m_components.Add(m_transform);
			Engine.Register(this);
			foreach (Type t in components)
				AddComponent(t);
		}

		public GameObject gameObject
		{
			get { return this; }
		}

		public Transform transform
		{
			get { return m_transform; }
		}

		public string tag
		{
			get { return m_tag; }
			// Any string is kept here. Unity throws when the tag is not defined.
			set { m_tag = value; }
		}

		/// <summary>
		/// Any int is kept here. Unity accepts only layers 0 to 31 and logs an error otherwise.
		/// </summary>
		public int layer { get; set; }

		public bool activeSelf
		{
			get { return m_activeSelf; }
		}

		public bool activeInHierarchy
		{
			get
			{
				if (m_destroyed)
					return false;
				Transform parent = m_transform.m_parent;
				if (parent == null)
					return m_activeSelf && !m_isAsset;
				return m_activeSelf && parent.gameObject.activeInHierarchy;
			}
		}

		public bool active
		{
			get { return activeInHierarchy; }
			set { SetActive(value); }
		}

		public void SetActive(bool value)
		{
			if (m_activeSelf == value)
				return;
			bool was = activeInHierarchy;
			m_activeSelf = value;
			Lifecycle.ActivationChanged(this, was);
		}

		public void SetActiveRecursively(bool state)
		{
			List<GameObject> tree = new List<GameObject>();
			CollectTree(tree);
			Dictionary<GameObject, bool> was = new Dictionary<GameObject, bool>();
			foreach (GameObject go in tree)
				was[go] = go.activeInHierarchy;
			foreach (GameObject go in tree)
				go.m_activeSelf = state;
			foreach (GameObject go in tree)
				Lifecycle.ActivationChangedSingle(go, was[go]);
		}

		internal void CollectTree(List<GameObject> into)
		{
			into.Add(this);
			foreach (Transform child in m_transform.m_children.ToArray())
				child.gameObject.CollectTree(into);
		}

		public Component AddComponent(Type componentType)
		{
			foreach (object a in componentType.GetCustomAttributes(typeof(RequireComponent), true))
			{
				RequireComponent req = (RequireComponent)a;
				foreach (Type t in new Type[] { req.m_Type0, req.m_Type1, req.m_Type2 })
				{
					if (t != null && !t.IsAssignableFrom(componentType) && GetComponent(t) == null)
						AddComponent(Placeholders.Concrete(t));
				}
			}
			Component c = (Component)Activator.CreateInstance(componentType, true);
			c.m_gameObject = this;
			m_components.Add(c);
			Lifecycle.Added(c);
			return c;
		}

		public T AddComponent<T>() where T : Component
		{
			return (T)AddComponent(typeof(T));
		}

		public Component GetComponent(Type type)
		{
			foreach (Component c in m_components)
			{
				if (type.IsInstanceOfType(c) && !c.m_destroyed)
					return c;
			}
			if (m_placeholder)
				return Placeholders.Grow(this, type);
			return null;
		}

		public T GetComponent<T>() where T : Component
		{
			return GetComponent(typeof(T)) as T;
		}

		public Component GetComponent(string type)
		{
			foreach (Component c in m_components)
			{
				if (c.GetType().Name == type && !c.m_destroyed)
					return c;
			}
			return null;
		}

		public Component[] GetComponents(Type type)
		{
			List<Component> result = new List<Component>();
			foreach (Component c in m_components)
			{
				if (type.IsInstanceOfType(c) && !c.m_destroyed)
					result.Add(c);
			}
			return result.ToArray();
		}

		public T[] GetComponents<T>() where T : Component
		{
			return Convert<T>(GetComponents(typeof(T)));
		}

		/// <summary>The first active component of the type here or below; a placeholder asked for
		/// one that none holds grows it on itself, not on the objects below it.</summary>
		public Component GetComponentInChildren(Type type)
		{
			List<Component> found = new List<Component>();
			CollectInChildren(type, false, found);
			if (found.Count > 0)
				return found[0];
			if (m_placeholder)
				return Placeholders.Grow(this, type);
			return null;
		}

		public T GetComponentInChildren<T>() where T : Component
		{
			return GetComponentInChildren(typeof(T)) as T;
		}

		public Component[] GetComponentsInChildren(Type type, bool includeInactive)
		{
			List<Component> result = new List<Component>();
			CollectInChildren(type, includeInactive, result);
			return result.ToArray();
		}

		public T[] GetComponentsInChildren<T>() where T : Component
		{
			return Convert<T>(GetComponentsInChildren(typeof(T), false));
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
		{
			return Convert<T>(GetComponentsInChildren(typeof(T), includeInactive));
		}

		internal void CollectInChildren(Type type, bool includeInactive, List<Component> result)
		{
			if (!includeInactive && !activeInHierarchy && !m_isAsset)
				return;
			foreach (Component c in m_components)
			{
				if (type.IsInstanceOfType(c) && !c.m_destroyed)
					result.Add(c);
			}
			foreach (Transform child in m_transform.m_children)
				child.gameObject.CollectInChildren(type, includeInactive, result);
		}

		private static T[] Convert<T>(Component[] components) where T : Component
		{
			T[] result = new T[components.Length];
			for (int i = 0; i < components.Length; i++)
				result[i] = (T)components[i];
			return result;
		}

		public Collider collider
		{
			get { return GetComponent(typeof(Collider)) as Collider; }
		}

		public Renderer renderer
		{
			get { return GetComponent(typeof(Renderer)) as Renderer; }
		}

		public Camera camera
		{
			get { return GetComponent(typeof(Camera)) as Camera; }
		}

		public Light light
		{
			get { return GetComponent(typeof(Light)) as Light; }
		}

		public void SendMessage(string methodName)
		{
			SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
		}

		public void SendMessage(string methodName, object value)
		{
			SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
		}

		public void SendMessage(string methodName, SendMessageOptions options)
		{
			SendMessage(methodName, null, options);
		}

		public void SendMessage(string methodName, object value, SendMessageOptions options)
		{
			if (!Messages.Send(this, methodName, value) && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}

		public static GameObject Find(string name)
		{
			if (name == null)
				return null;
			if (name.Contains("/"))
			{
				string path = name.TrimStart('/');
				int slash = path.IndexOf('/');
				string rootName = slash < 0 ? path : path.Substring(0, slash);
				foreach (GameObject go in Engine.SceneObjects())
				{
					if (go.m_transform.m_parent != null || go.name != rootName || !go.activeInHierarchy)
						continue;
					if (slash < 0)
						return go;
					Transform found = go.m_transform.Find(path.Substring(slash + 1));
					if (found != null && found.gameObject.activeInHierarchy)
						return found.gameObject;
				}
				return null;
			}
			foreach (GameObject go in Engine.SceneObjects())
			{
				if (go.name == name && go.activeInHierarchy)
					return go;
			}
			return null;
		}

		public static GameObject FindWithTag(string tag)
		{
			return FindGameObjectWithTag(tag);
		}

		public static GameObject FindGameObjectWithTag(string tag)
		{
			// A tag that is not defined gives null in this stub, unlike Unity, which throws.
			foreach (GameObject go in Engine.SceneObjects())
			{
				if (go.m_tag == tag && go.activeInHierarchy)
					return go;
			}
			return null;
		}

		internal override void DestroyNow()
		{
			if (m_destroyed)
				return;
			bool wasActive = activeInHierarchy;
			foreach (Transform child in m_transform.m_children.ToArray())
				child.gameObject.DestroyNow();
			foreach (Component c in m_components.ToArray())
				Lifecycle.Destroying(c, wasActive);
			if (m_transform.m_parent != null)
				m_transform.m_parent.m_children.Remove(m_transform);
			foreach (Component c in m_components)
				c.m_destroyed = true;
			m_destroyed = true;
			Engine.Unregister(this);
		}
	}

	public enum SendMessageOptions
	{
		RequireReceiver = 0,
		DontRequireReceiver = 1
	}
}
