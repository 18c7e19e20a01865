// Stand-in for the engine's AudioSource: plays clips silently. Its play position runs with game
// time (times pitch), so a clip that is not looped stops playing at its end.
using StandIn;

namespace UnityEngine
{
	public class AudioSource : Behaviour
	{
		private AudioClip m_clip;
		private float m_volume = 1f;
		private float m_pitch = 1f;
		private bool m_playing;
		private float m_startTime;
		private float m_pausedAt = -1f;

		public AudioClip clip
		{
			get { return m_clip; }
			set { m_clip = value; }
		}

		public float volume
		{
			get { return m_volume; }
			set { m_volume = Mathf.Clamp01(value); }
		}

		public float pitch
		{
			get { return m_pitch; }
			set { m_pitch = value; }
		}

		/// <summary>Seconds into the clip.</summary>
		public float time
		{
			get
			{
				if (m_clip == null)
					return 0f;
				float t = m_pausedAt >= 0f ? m_pausedAt : (m_playing ? (Engine.Time - m_startTime) * m_pitch : 0f);
				float length = m_clip.length;
				if (length <= 0f)
					return 0f;
				return Mathf.Min(t, length);
			}
			set
			{
				if (m_pausedAt >= 0f)
					m_pausedAt = value;
				else
					m_startTime = Engine.Time - value / (m_pitch == 0f ? 1f : m_pitch);
			}
		}

		public bool isPlaying
		{
			get
			{
				if (!m_playing || m_pausedAt >= 0f || m_clip == null || !enabled)
					return false;
				return (Engine.Time - m_startTime) * m_pitch < m_clip.length;
			}
		}

		public void Play()
		{
			if (m_pausedAt >= 0f && m_playing)
			{
				m_startTime = Engine.Time - m_pausedAt / (m_pitch == 0f ? 1f : m_pitch);
				m_pausedAt = -1f;
				return;
			}
			m_playing = true;
			m_pausedAt = -1f;
			m_startTime = Engine.Time;
		}

		public void Pause()
		{
			if (m_playing && m_pausedAt < 0f)
				m_pausedAt = time;
		}

		public void Stop()
		{
			m_playing = false;
			m_pausedAt = -1f;
		}

		/// <summary>A one-shot sound plays over the source's own clip: silently, at once.</summary>
		public void PlayOneShot(AudioClip clip)
		{
		}
	}
}
