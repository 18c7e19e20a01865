// Stand-in for the engine's Material: a shader and its named properties (colours, floats,
// vectors, matrices, textures), kept; nothing is drawn with them.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Material : Object
	{
		private Shader m_shader;
		private Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
		private Dictionary<string, float> m_floats = new Dictionary<string, float>();
		private Dictionary<string, Vector4> m_vectors = new Dictionary<string, Vector4>();
		private Dictionary<string, Matrix4x4> m_matrices = new Dictionary<string, Matrix4x4>();
		private Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();

		public Material(Shader shader)
		{
			m_shader = shader;
			name = shader == null ? string.Empty : shader.name;
		}

		public Material(Material source)
		{
			name = source.name;
			CopyFrom(source);
		}

		/// <summary>A blank placeholder.</summary>
		internal Material()
		{
		}

		private void CopyFrom(Material source)
		{
			m_shader = source.m_shader;
			m_colors = new Dictionary<string, Color>(source.m_colors);
			m_floats = new Dictionary<string, float>(source.m_floats);
			m_vectors = new Dictionary<string, Vector4>(source.m_vectors);
			m_matrices = new Dictionary<string, Matrix4x4>(source.m_matrices);
			m_textures = new Dictionary<string, Texture>(source.m_textures);
		}

		internal override Object CloneAsset()
		{
			Material copy = (Material)base.CloneAsset();
			copy.CopyFrom(this);
			return copy;
		}

		public Color color
		{
			get { return GetColor("_Color"); }
			set { SetColor("_Color", value); }
		}

		public Texture mainTexture
		{
			get { return GetTexture("_MainTex"); }
			set { SetTexture("_MainTex", value); }
		}

		public void SetColor(string propertyName, Color color)
		{
			m_colors[propertyName] = color;
		}

		public Color GetColor(string propertyName)
		{
			Color c;
			return m_colors.TryGetValue(propertyName, out c) ? c : new Color(1f, 1f, 1f, 1f);
		}

		public void SetFloat(string propertyName, float value)
		{
			m_floats[propertyName] = value;
		}

		public void SetVector(string propertyName, Vector4 vector)
		{
			m_vectors[propertyName] = vector;
		}

		public void SetMatrix(string propertyName, Matrix4x4 matrix)
		{
			m_matrices[propertyName] = matrix;
		}

		public void SetTexture(string propertyName, Texture texture)
		{
			m_textures[propertyName] = texture;
		}

		public Texture GetTexture(string propertyName)
		{
			Texture t;
			return m_textures.TryGetValue(propertyName, out t) ? t : null;
		}
	}
}
