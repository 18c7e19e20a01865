// Stand-in for the engine's Time: the frame loop's clock (a fixed step per frame) and the real
// time since the start.
using StandIn;

namespace UnityEngine
{
	public static class Time
	{
		public static float deltaTime
		{
			get { return Engine.DeltaTime; }
		}

		public static float time
		{
			get { return Engine.Time; }
		}

		public static float realtimeSinceStartup
		{
			get { return (float)Engine.RealTime.Elapsed.TotalSeconds; }
		}
	}
}
