// Stand-in for the thread helper library's dispatcher (Threading.Dispatcher): a queue of work that
// the main thread runs, in order, at the start of each frame.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Threading
{
	public class Dispatcher
	{
		private readonly Queue<Task> m_queue = new Queue<Task>();
		private Thread m_mainThread;

		internal Dispatcher()
		{
		}

		/// <summary>Queues action for the main thread; the task tells when it has run.</summary>
		public Task Dispatch(Action action)
		{
			Task task = new Task(action, this);
			lock (m_queue)
			{
				m_queue.Enqueue(task);
			}
			return task;
		}

		internal void SetMainThread()
		{
			m_mainThread = Thread.CurrentThread;
		}

		internal bool IsMainThread
		{
			get { return m_mainThread == Thread.CurrentThread; }
		}

		/// <summary>Runs the queued work, including work queued while it runs.</summary>
		internal void ProcessTasks()
		{
			while (true)
			{
				Task task;
				lock (m_queue)
				{
					if (m_queue.Count == 0)
						return;
					task = m_queue.Dequeue();
				}
				task.Run();
			}
		}
	}
}
