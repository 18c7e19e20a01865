// Stand-in for the engine's Resources: assets the game loads by path. They are looked up under
// Data/Resources in the data folder: a text file becomes a TextAsset, an image a Texture2D, a .mat
// file a blank Material; a path whose last part names a game component gives a prefab holding it
// (as the game's resource prefabs are named after their script).
using System;
using System.Collections.Generic;
using System.IO;
using StandIn;

namespace UnityEngine
{
	public static class Resources
	{
		public static Object Load(string path)
		{
			return Load(path, typeof(Object));
		}

		public static Object Load(string path, Type systemTypeInstance)
		{
			string dir = Path.Combine(Engine.DataPath, "Data", "Resources");
			string folder = Path.GetDirectoryName(Path.Combine(dir, path));
			if (Directory.Exists(folder))
			{
				foreach (string file in Directory.GetFiles(folder, Path.GetFileName(path) + ".*"))
				{
					Object asset = LoadFile(file);
					if (asset != null && systemTypeInstance.IsInstanceOfType(asset))
						return asset;
				}
			}
			string name = Path.GetFileName(path);
			Type type = Engine.FindType(name);
			if (type != null && typeof(Component).IsAssignableFrom(type) && systemTypeInstance.IsAssignableFrom(typeof(GameObject)))
				return Placeholders.Prefab(name, new Type[] { type });
			return null;
		}

		public static Object[] LoadAll(string path)
		{
			List<Object> result = new List<Object>();
			string dir = Path.Combine(Engine.DataPath, "Data", "Resources", path);
			if (Directory.Exists(dir))
			{
				string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
				Array.Sort(files, StringComparer.Ordinal);
				foreach (string file in files)
				{
					Object asset = LoadFile(file);
					if (asset != null)
						result.Add(asset);
				}
			}
			return result.ToArray();
		}

		private static Object LoadFile(string file)
		{
			string ext = Path.GetExtension(file).ToLowerInvariant();
			string name = Path.GetFileNameWithoutExtension(file);
			Object asset;
			if (ext == ".png" || ext == ".jpg")
			{
				Texture2D texture = new Texture2D(2, 2);
				texture.LoadImage(File.ReadAllBytes(file));
				asset = texture;
			}
			else if (ext == ".mat")
			{
				asset = Placeholders.Blank(typeof(Material), name);
			}
			else
			{
				asset = new TextAsset(File.ReadAllBytes(file));
			}
			asset.name = name;
			return asset;
		}

		public static Object[] FindObjectsOfTypeAll(Type type)
		{
			List<Object> result = new List<Object>();
			foreach (GameObject go in Engine.AllObjects())
			{
				foreach (Component c in go.m_components)
				{
					if (type.IsInstanceOfType(c) && !c.m_destroyed)
						result.Add(c);
				}
			}
			return result.ToArray();
		}

		public static void UnloadAsset(Object assetToUnload)
		{
		}

		public static AsyncOperation UnloadUnusedAssets()
		{
			AsyncOperation op = new AsyncOperation();
			op.m_isDone = true;
			return op;
		}
	}
}
