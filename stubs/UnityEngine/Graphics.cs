// Stand-in for the engine's Graphics: drawing calls. Nothing is drawn.
namespace UnityEngine
{
	public sealed class Graphics
	{
		public static void Blit(Texture source, RenderTexture dest, Material mat)
		{
			if (dest != null)
				dest.Create();
		}
	}
}
