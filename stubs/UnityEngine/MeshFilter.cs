// Stand-in for the engine's MeshFilter: holds the mesh a MeshRenderer beside it draws. `mesh`
// gives this filter its own copy of the shared mesh on first use.
namespace UnityEngine
{
	public sealed class MeshFilter : Component
	{
		private Mesh m_sharedMesh;
		private bool m_ownMesh;

		public Mesh sharedMesh
		{
			get { return m_sharedMesh; }
			set
			{
				m_sharedMesh = value;
				m_ownMesh = false;
			}
		}

		public Mesh mesh
		{
			get
			{
				if (!m_ownMesh)
				{
					Mesh copy = m_sharedMesh == null ? new Mesh() : (Mesh)m_sharedMesh.CloneAsset();
					if (m_sharedMesh != null)
						copy.name = m_sharedMesh.name + " Instance";
					m_sharedMesh = copy;
					m_ownMesh = true;
				}
				return m_sharedMesh;
			}
			set
			{
				m_sharedMesh = value;
				m_ownMesh = true;
			}
		}
	}
}
