// Stand-in for the engine's AudioSettings: the audio output's settings, kept (no device).
namespace UnityEngine
{
	public sealed class AudioSettings
	{
		private static AudioSpeakerMode s_speakerMode = AudioSpeakerMode.Stereo;
		private static int s_bufferLength = 1024;
		private static int s_numBuffers = 4;

		public static AudioSpeakerMode speakerMode
		{
			get { return s_speakerMode; }
			// Stored only here; Unity restarts its audio output.
			set { s_speakerMode = value; }
		}

		public static void GetDSPBufferSize(out int bufferLength, out int numBuffers)
		{
			bufferLength = s_bufferLength;
			numBuffers = s_numBuffers;
		}

		public static void SetDSPBufferSize(int bufferLength, int numBuffers)
		{
			s_bufferLength = bufferLength;
			s_numBuffers = numBuffers;
		}
	}
}
