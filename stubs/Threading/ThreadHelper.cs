// Stand-in for the thread helper library's entry point (ThreadHelper, global namespace): the
// dispatcher of the main thread and the start of worker threads. Real threads; the dispatched
// work runs on the main thread at the start of each frame.
using System;
using Threading;

public static class ThreadHelper
{
	private static readonly Dispatcher s_dispatcher = new Dispatcher();

	/// <summary>Runs work on the main thread.</summary>
	public static Dispatcher Dispatcher
	{
		get { return s_dispatcher; }
	}

	/// <summary>Starts action on a new background thread.</summary>
	public static ActionThread CreateThread(Action action)
	{
		return new ActionThread(action);
	}

	[StandIn.Boot]
	internal static void Boot()
	{
		s_dispatcher.SetMainThread();
		StandIn.Engine.BeforeFrame += s_dispatcher.ProcessTasks;
	}
}
