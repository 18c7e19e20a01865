// Stand-in for the engine's coroutine and wait types: YieldInstruction, WaitForSeconds,
// WaitForEndOfFrame, Coroutine and AsyncOperation; the frame loop resumes them (StandIn.Coroutines).
using System.Collections;
using System.Collections.Generic;
using StandIn;

namespace UnityEngine
{
	public class YieldInstruction
	{
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal float m_seconds;

		public WaitForSeconds(float seconds)
		{
			m_seconds = seconds;
		}
	}

	public sealed class WaitForEndOfFrame : YieldInstruction
	{
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal MonoBehaviour m_owner;
		internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
		internal object m_waitFor;
		internal float m_resumeTime;
		internal int m_stepFrame;
		internal bool m_done;
	}

	public class AsyncOperation : YieldInstruction, IWaitable
	{
		internal bool m_isDone;
		internal float m_progress;

		public bool isDone
		{
			get { return m_isDone; }
		}

		public float progress
		{
			get { return m_isDone ? 1f : m_progress; }
		}

		bool IWaitable.IsDone
		{
			get { return isDone; }
		}
	}
}
