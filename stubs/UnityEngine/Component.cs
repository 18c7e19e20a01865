// Stand-in for the engine's Component and Behaviour: parts attached to a GameObject.
using System;
using System.Collections;
using StandIn;

namespace UnityEngine
{
	public class Component : Object
	{
		internal GameObject m_gameObject;

		public GameObject gameObject
		{
			get { return m_gameObject; }
		}

		public Transform transform
		{
			get { return m_gameObject == null ? null : m_gameObject.transform; }
		}

		public override string name
		{
			get { return m_gameObject == null ? base.name : m_gameObject.name; }
			set
			{
				if (m_gameObject != null)
					m_gameObject.name = value;
				else
					base.name = value;
			}
		}

		public Collider collider
		{
			get { return m_gameObject.collider; }
		}

		public Renderer renderer
		{
			get { return m_gameObject.renderer; }
		}

		public Camera camera
		{
			get { return m_gameObject.camera; }
		}

		public Light light
		{
			get { return m_gameObject.light; }
		}

		public Animation animation
		{
			get { return m_gameObject.GetComponent(typeof(Animation)) as Animation; }
		}

		public Rigidbody rigidbody
		{
			get { return m_gameObject.GetComponent(typeof(Rigidbody)) as Rigidbody; }
		}

		public Component GetComponent(Type type)
		{
			return m_gameObject.GetComponent(type);
		}

		public T GetComponent<T>() where T : Component
		{
			return m_gameObject.GetComponent<T>();
		}

		public Component GetComponent(string type)
		{
			return m_gameObject.GetComponent(type);
		}

		public T[] GetComponents<T>() where T : Component
		{
			return m_gameObject.GetComponents<T>();
		}

		public T GetComponentInChildren<T>() where T : Component
		{
			return m_gameObject.GetComponentInChildren<T>();
		}

		public T[] GetComponentsInChildren<T>() where T : Component
		{
			return m_gameObject.GetComponentsInChildren<T>();
		}

		public void SendMessage(string methodName)
		{
			m_gameObject.SendMessage(methodName);
		}

		public void SendMessage(string methodName, object value)
		{
			m_gameObject.SendMessage(methodName, value);
		}

		public void SendMessage(string methodName, SendMessageOptions options)
		{
			m_gameObject.SendMessage(methodName, options);
		}

		public void SendMessage(string methodName, object value, SendMessageOptions options)
		{
			m_gameObject.SendMessage(methodName, value, options);
		}

		internal override void DestroyNow()
		{
			if (m_destroyed)
				return;
			// Destroying a Transform destroys its whole GameObject in this stub. Unity refuses and
			// logs an error instead.
			if (this is Transform)
			{
				m_gameObject.DestroyNow();
				return;
			}
			Lifecycle.Destroying(this, m_gameObject.activeInHierarchy);
			m_gameObject.m_components.Remove(this);
			m_destroyed = true;
		}
	}

	public class Behaviour : Component
	{
		internal bool m_enabled = true;

		public bool enabled
		{
			get { return m_enabled; }
			set
			{
				if (m_enabled == value)
					return;
				m_enabled = value;
				Lifecycle.EnabledChanged(this);
			}
		}
	}
}
