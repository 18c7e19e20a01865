// The engine stand-in's coroutine runner: a coroutine steps at once when started, then resumes
// each frame after Update (null, WaitForSeconds, a Coroutine, an AsyncOperation or WWW, a nested
// IEnumerator) or at the frame's end (WaitForEndOfFrame); it stops with its behaviour's object.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
	internal static class Coroutines
	{
		private static readonly List<Coroutine> s_running = new List<Coroutine>();

		internal static void Clear()
		{
			s_running.Clear();
		}

		internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
		{
			Coroutine co = new Coroutine();
			co.m_owner = owner;
			co.m_stack.Push(routine);
			Step(co);
			if (!co.m_done)
				s_running.Add(co);
			return co;
		}

		internal static void StopAll(MonoBehaviour owner)
		{
			foreach (Coroutine co in s_running)
			{
				if (ReferenceEquals(co.m_owner, owner))
					co.m_done = true;
			}
		}

		/// <summary>Resumes the coroutines whose wait is over: after Update, or at the frame's
		/// end for those waiting for it.</summary>
		internal static void Resume(bool endOfFrame)
		{
			foreach (Coroutine co in s_running.ToArray())
			{
				if (co.m_done)
					continue;
				if (co.m_owner == null || !co.m_owner.gameObject.activeInHierarchy)
				{
					co.m_done = true;
					continue;
				}
				if ((co.m_waitFor is WaitForEndOfFrame) != endOfFrame || (!endOfFrame && co.m_stepFrame == Engine.Frame) || !Ready(co))
					continue;
				Step(co);
			}
			s_running.RemoveAll(delegate(Coroutine co) { return co.m_done; });
		}

		private static bool Ready(Coroutine co)
		{
			object wait = co.m_waitFor;
			if (wait is WaitForSeconds)
				return Engine.Time >= co.m_resumeTime;
			if (wait is Coroutine)
				return ((Coroutine)wait).m_done;
			if (wait is IWaitable)
				return ((IWaitable)wait).IsDone;
			return true;
		}

		private static void Step(Coroutine co)
		{
			co.m_stepFrame = Engine.Frame;
			while (!co.m_done)
			{
				IEnumerator top = co.m_stack.Peek();
				bool moved;
				try
				{
					moved = top.MoveNext();
				}
				catch (Exception e)
				{
					Engine.ReportException(e);
					co.m_done = true;
					return;
				}
				if (!moved)
				{
					co.m_stack.Pop();
					if (co.m_stack.Count == 0)
						co.m_done = true;
					continue;
				}
				object current = top.Current;
				if (current is IEnumerator)
				{
					co.m_stack.Push((IEnumerator)current);
					continue;
				}
				co.m_waitFor = current;
				if (current is WaitForSeconds)
					co.m_resumeTime = Engine.Time + ((WaitForSeconds)current).m_seconds;
				return;
			}
		}
	}
}
