// Stand-in for the engine's Animation: plays named clips (nothing moves). There is no clip data:
// every clip asked for by name is a blank one second long, held in an AnimationState.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Animation : Behaviour
	{
		private readonly Dictionary<string, AnimationState> m_states = new Dictionary<string, AnimationState>();
		private WrapMode m_wrapMode = WrapMode.Default;
		private AnimationState m_playing;

		public WrapMode wrapMode
		{
			get { return m_wrapMode; }
			set { m_wrapMode = value; }
		}

		public AnimationState this[string name]
		{
			get
			{
				AnimationState state;
				if (!m_states.TryGetValue(name, out state))
				{
					state = new AnimationState(name);
					m_states[name] = state;
				}
				return state;
			}
		}

		public bool IsPlaying(string name)
		{
			return m_playing != null && m_playing.name == name;
		}

		public bool Play(string animation)
		{
			Stop();
			m_playing = this[animation];
			m_playing.enabled = true;
			return true;
		}

		public void CrossFade(string animation, float fadeLength)
		{
			if (IsPlaying(animation))
				return;
			Play(animation);
		}

		public void Stop()
		{
			foreach (AnimationState state in m_states.Values)
			{
				state.enabled = false;
				state.time = 0f;
			}
			m_playing = null;
		}
	}
}
