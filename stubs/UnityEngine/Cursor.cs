// Stand-in for the engine's Cursor and CursorMode: the hardware cursor's image (kept, not drawn).
namespace UnityEngine
{
	public enum CursorMode
	{
		Auto = 0,
		ForceSoftware = 1
	}

	public class Cursor
	{
		internal static Texture2D s_texture;
		internal static Vector2 s_hotspot;

		public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
		{
			s_texture = texture;
			s_hotspot = hotspot;
		}
	}
}
