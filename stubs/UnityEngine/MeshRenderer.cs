// Stand-in for the engine's MeshRenderer: draws (nothing of) the mesh of the MeshFilter beside it.
namespace UnityEngine
{
	public class MeshRenderer : Renderer
	{
	}
}
