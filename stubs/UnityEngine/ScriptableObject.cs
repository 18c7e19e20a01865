// Stand-in for the engine's ScriptableObject: a data asset, made by the asset-bundle reader.
using System;

namespace UnityEngine
{
	public class ScriptableObject : Object
	{
		internal static ScriptableObject CreateInstance(Type type)
		{
			return (ScriptableObject)Activator.CreateInstance(type, true);
		}
	}
}
