// Stand-in for the engine's AudioListener: the ears of the scene, and the master volume (kept).
namespace UnityEngine
{
	public sealed class AudioListener : Behaviour
	{
		private static float s_volume = 1f;

		public static float volume
		{
			get { return s_volume; }
			set { s_volume = value; }
		}
	}
}
