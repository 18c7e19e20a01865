// Stand-in for the engine's Shader: a named shader (no program) and the global shader
// properties, kept.
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class Shader : Object
	{
		private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
		private static readonly Dictionary<string, object> s_globals = new Dictionary<string, object>();

		/// <summary>A blank placeholder.</summary>
		internal Shader()
		{
		}

		/// <summary>Every shader the game names is in this build: one object per name.</summary>
		public static Shader Find(string name)
		{
			Shader shader;
			if (!s_shaders.TryGetValue(name, out shader) || shader == null)
			{
				shader = new Shader();
				shader.name = name;
				s_shaders[name] = shader;
			}
			return shader;
		}

		public static void SetGlobalColor(string propertyName, Color color)
		{
			s_globals[propertyName] = color;
		}

		public static void SetGlobalFloat(string propertyName, float value)
		{
			s_globals[propertyName] = value;
		}

		public static void SetGlobalVector(string propertyName, Vector4 vec)
		{
			s_globals[propertyName] = vec;
		}

		public static void SetGlobalMatrix(string propertyName, Matrix4x4 mat)
		{
			s_globals[propertyName] = mat;
		}

		public static void SetGlobalTexture(string propertyName, Texture tex)
		{
			s_globals[propertyName] = tex;
		}
	}
}
