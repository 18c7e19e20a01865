// Stand-in for the engine's Debug: messages go to the log callback and the Player's console;
// lines drawn for the editor's scene view are not drawn.
using StandIn;

namespace UnityEngine
{
	public static class Debug
	{
		public static void Log(object message)
		{
			Engine.Report(message == null ? "Null" : message.ToString(), string.Empty, LogType.Log);
		}

		public static void Log(object message, Object context)
		{
			Log(message);
		}

		public static void LogWarning(object message)
		{
			Engine.Report(message == null ? "Null" : message.ToString(), string.Empty, LogType.Warning);
		}

		public static void LogWarning(object message, Object context)
		{
			LogWarning(message);
		}

		public static void LogError(object message)
		{
			Engine.Report(message == null ? "Null" : message.ToString(), string.Empty, LogType.Error);
		}

		public static void LogError(object message, Object context)
		{
			LogError(message);
		}

		public static void DrawLine(Vector3 start, Vector3 end, Color color)
		{
		}

		public static void DrawRay(Vector3 start, Vector3 dir, Color color)
		{
		}
	}
}
