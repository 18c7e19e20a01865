// The engine stand-in's SendMessage: a method found by name on each of a GameObject's behaviours,
// at any visibility, taking the value or nothing.
using System;
using System.Reflection;
using UnityEngine;

namespace StandIn
{
	internal static class Messages
	{
		/// <summary>Calls methodName on every behaviour of go that has it; true if any had it.</summary>
		internal static bool Send(GameObject go, string methodName, object value)
		{
			if (go == null || !go.activeInHierarchy)
				return false;
			bool received = false;
			foreach (Component c in go.m_components.ToArray())
			{
				MonoBehaviour mb = c as MonoBehaviour;
				if (mb == null || mb.m_destroyed)
					continue;
				MethodInfo m = FindMethod(mb.GetType(), methodName, value);
				if (m == null)
					continue;
				received = true;
				ParameterInfo[] ps = m.GetParameters();
				object[] args = null;
				if (ps.Length == 1)
				{
					object arg = value;
					if (arg == null && ps[0].ParameterType.IsValueType)
						arg = Activator.CreateInstance(ps[0].ParameterType);
					args = new object[] { arg };
				}
				try
				{
					m.Invoke(mb, args);
				}
				catch (Exception e)
				{
					Engine.ReportException(e);
				}
			}
			return received;
		}

		private static MethodInfo FindMethod(Type type, string name, object value)
		{
			MethodInfo none = null;
			for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (m.Name != name)
						continue;
					ParameterInfo[] ps = m.GetParameters();
					if (ps.Length == 1 && (value == null || ps[0].ParameterType.IsInstanceOfType(value)))
						return m;
					if (ps.Length == 0 && none == null)
						none = m;
				}
			}
			return none;
		}
	}
}
