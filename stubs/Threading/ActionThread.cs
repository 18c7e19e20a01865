// Stand-in for the thread helper library's worker thread (Threading.ActionThread): runs one action
// on a background thread of its own.
using System;
using System.Threading;

namespace Threading
{
	public class ActionThread
	{
		private readonly Thread m_thread;

		internal ActionThread(Action action)
		{
			m_thread = new Thread(delegate()
			{
				try
				{
					action();
				}
				catch (Exception e)
				{
					// The engine logs what a worker throws; the process goes on.
					StandIn.Engine.ReportException(e);
				}
			});
			m_thread.IsBackground = true;
			m_thread.Start();
		}

		public bool IsAlive
		{
			get { return m_thread.IsAlive; }
		}
	}
}
