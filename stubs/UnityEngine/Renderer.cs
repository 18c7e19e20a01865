// Stand-in for the engine's Renderer: the materials and visibility of a drawn object (nothing is
// drawn). `material` gives this renderer its own copy of the shared material on first use.
namespace UnityEngine
{
	public class Renderer : Component
	{
		private bool m_enabled = true;
		private bool m_castShadows = true;
		private Material m_sharedMaterial;
		private bool m_ownMaterial;

		public bool enabled
		{
			get { return m_enabled; }
			set { m_enabled = value; }
		}

		public bool castShadows
		{
			get { return m_castShadows; }
			set { m_castShadows = value; }
		}

		public Material sharedMaterial
		{
			get { return m_sharedMaterial; }
			set
			{
				m_sharedMaterial = value;
				m_ownMaterial = false;
			}
		}

		public Material material
		{
			get
			{
				if (!m_ownMaterial && m_sharedMaterial != null)
				{
					m_sharedMaterial = new Material(m_sharedMaterial);
					m_sharedMaterial.name = m_sharedMaterial.name + " (Instance)";
					m_ownMaterial = true;
				}
				return m_sharedMaterial;
			}
			set
			{
				m_sharedMaterial = value;
				m_ownMaterial = true;
			}
		}

		/// <summary>The world box around what this renders: the mesh of a MeshFilter beside it.</summary>
		public virtual Bounds bounds
		{
			get
			{
				MeshFilter filter = GetComponent(typeof(MeshFilter)) as MeshFilter;
				Mesh mesh = filter == null ? null : filter.sharedMesh;
				if (mesh == null)
					return new Bounds(transform.position, Vector3.zero);
				return mesh.bounds.Transformed(transform.localToWorldMatrix);
			}
		}
	}
}
