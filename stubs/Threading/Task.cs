// Stand-in for the thread helper library's task (Threading.Task): work handed to the dispatcher,
// which other threads can wait for.
using System;
using System.Threading;

namespace Threading
{
	public class Task
	{
		private readonly Action m_action;
		private readonly Dispatcher m_dispatcher;
		private readonly ManualResetEvent m_done = new ManualResetEvent(false);

		internal Task(Action action, Dispatcher dispatcher)
		{
			m_action = action;
			m_dispatcher = dispatcher;
		}

		/// <summary>Blocks until the work has run.</summary>
		public void Wait()
		{
			RunQueuedOnMainThread();
			m_done.WaitOne();
		}

		/// <summary>Blocks at most the given time; true when the work has run.</summary>
		public bool WaitForSeconds(float seconds)
		{
			RunQueuedOnMainThread();
			return m_done.WaitOne(TimeSpan.FromSeconds(seconds));
		}

		// The main thread would wait for itself: it runs the queue, this task included.
		private void RunQueuedOnMainThread()
		{
			if (m_dispatcher.IsMainThread)
				m_dispatcher.ProcessTasks();
		}

		internal void Run()
		{
			try
			{
				m_action();
			}
			catch (Exception e)
			{
				StandIn.Engine.ReportException(e);
			}
			finally
			{
				m_done.Set();
			}
		}
	}
}
