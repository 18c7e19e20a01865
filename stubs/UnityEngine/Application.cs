// Stand-in for the engine's Application: folders from the Player's arguments, level loading
// through the Player's scene table, quitting, and the log callback. A player build on Linux.
using StandIn;

namespace UnityEngine
{
	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		public static string dataPath
		{
			get { return Engine.DataPath; }
		}

		public static string persistentDataPath
		{
			get { return Engine.UserPath; }
		}

		public static bool isEditor
		{
			get { return false; }
		}

		public static bool isPlaying
		{
			get { return true; }
		}

		public static RuntimePlatform platform
		{
			get { return RuntimePlatform.LinuxPlayer; }
		}

		public static void LoadLevel(string name)
		{
			Engine.RequestLoad(name, false);
		}

		public static AsyncOperation LoadLevelAdditiveAsync(string levelName)
		{
			return Engine.RequestLoad(levelName, true);
		}

		public static void Quit()
		{
			Engine.QuitRequested = true;
		}

		public static void CancelQuit()
		{
			Engine.QuitCancelled = true;
		}

		public static void OpenURL(string url)
		{
			Engine.Log("OpenURL " + url);
		}

		public static void RegisterLogCallback(LogCallback handler)
		{
			Engine.LogHandler = handler;
		}
	}
}
