// Stand-in for the engine's SkinnedMeshRenderer: a renderer holding its own (skinned) mesh.
namespace UnityEngine
{
	public class SkinnedMeshRenderer : Renderer
	{
		private Mesh m_sharedMesh;

		public Mesh sharedMesh
		{
			get { return m_sharedMesh; }
			set { m_sharedMesh = value; }
		}

		public override Bounds bounds
		{
			get { return m_sharedMesh == null ? new Bounds(transform.position, Vector3.zero) : m_sharedMesh.bounds.Transformed(transform.localToWorldMatrix); }
		}
	}
}
