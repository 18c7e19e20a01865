// Stand-in for the engine's Gizmos: the editor's scene-view drawing. A player build draws no
// gizmos; the colour is kept.
namespace UnityEngine
{
	public sealed class Gizmos
	{
		private static Color s_color = Color.white;

		public static Color color
		{
			get { return s_color; }
			set { s_color = value; }
		}

		public static void DrawLine(Vector3 from, Vector3 to)
		{
		}

		public static void DrawCube(Vector3 center, Vector3 size)
		{
		}

		public static void DrawWireCube(Vector3 center, Vector3 size)
		{
		}

		public static void DrawSphere(Vector3 center, float radius)
		{
		}

		public static void DrawWireSphere(Vector3 center, float radius)
		{
		}
	}
}
