// Stand-in for the engine's Screen: the player window's size and modes. There is no window: the
// size starts at 1280x720 and SetResolution changes it.
namespace UnityEngine
{
	public sealed class Screen
	{
		private static int s_width = 1280;
		private static int s_height = 720;
		private static int s_refreshRate = 60;
		private static bool s_fullScreen;
		private static bool s_lockCursor;
		private static bool s_showCursor = true;

		public static int width
		{
			get { return s_width; }
		}

		public static int height
		{
			get { return s_height; }
		}

		public static bool fullScreen
		{
			get { return s_fullScreen; }
			set { s_fullScreen = value; }
		}

		public static bool lockCursor
		{
			get { return s_lockCursor; }
			set { s_lockCursor = value; }
		}

		public static bool showCursor
		{
			get { return s_showCursor; }
			set { s_showCursor = value; }
		}

		/// <summary>The modes a common display offers.</summary>
		public static Resolution[] resolutions
		{
			get
			{
				// A fixed list here; Unity reports the display's own modes.
				int[] sizes = { 800, 600, 1024, 768, 1280, 720, 1280, 800, 1366, 768, 1600, 900, 1920, 1080 };
				Resolution[] result = new Resolution[sizes.Length / 2];
				for (int i = 0; i < result.Length; i++)
				{
					result[i].width = sizes[i * 2];
					result[i].height = sizes[i * 2 + 1];
					result[i].refreshRate = 60;
				}
				return result;
			}
		}

		/// <summary>The desktop's mode: the largest offered.</summary>
		public static Resolution currentResolution
		{
			get
			{
				Resolution[] all = resolutions;
				return all[all.Length - 1];
			}
		}

		public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate)
		{
			if (width <= 0 || height <= 0)
				return;
			// Takes effect at once here; Unity switches when the current frame ends.
			s_width = width;
			s_height = height;
			s_fullScreen = fullscreen;
			if (preferredRefreshRate > 0)
				s_refreshRate = preferredRefreshRate;
		}

		[StandIn.Boot]
		internal static void Reset()
		{
			s_width = 1280;
			s_height = 720;
			s_refreshRate = 60;
			s_fullScreen = false;
			s_lockCursor = false;
			s_showCursor = true;
		}
	}
}
