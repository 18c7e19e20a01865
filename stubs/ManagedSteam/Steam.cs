// Stand-in for the platform client's managed wrapper (ManagedSteam): its entry point Steam and the
// callback delegates. The platform is a sign-in service that can't be had here, so this is a plain
// stand-in of a client with no connection and no signed-in user: Initialize succeeds, the client
// reports itself available, but it holds no licence, so Apps.IsSubscribedApp answers no for every
// app (the caller's ownership check fails). Requests are not sent and no callback ever arrives.
using System;
using ManagedSteam.SteamTypes;

namespace ManagedSteam
{
	public delegate void CallbackEvent<T>(T value);
	public delegate void ResultEvent<T>(T value, bool ioFailure);

	public sealed class Steam
	{
		public delegate void ExceptionDelegate(Exception e);

#pragma warning disable 67 // no connection: the client never has an exception to report
		public event ExceptionDelegate ExceptionThrown;
#pragma warning restore 67

		private bool m_shutdown;

		private Steam()
		{
			Apps = new Apps();
			User = new User();
			Friends = new Friends();
			Matchmaking = new Matchmaking();
			Cloud = new Cloud();
			Stats = new Stats();
		}

		public static Steam Initialize()
		{
			return new Steam();
		}

		public Apps Apps { get; private set; }
		public User User { get; private set; }
		public Friends Friends { get; private set; }
		public Matchmaking Matchmaking { get; private set; }
		public Cloud Cloud { get; private set; }
		public Stats Stats { get; private set; }

		/// <summary>The app this client runs as: none is known to the stand-in.</summary>
		public AppID AppID
		{
			get { return new AppID(0uL); }
		}

		/// <summary>The client is there (its interfaces answer) until it is shut down.</summary>
		public bool IsAvailable
		{
			get { return !m_shutdown; }
		}

		/// <summary>Runs the callbacks that have arrived: with no connection none ever has.</summary>
		public void Update()
		{
		}

		public void ReleaseManagedResources()
		{
			m_shutdown = true;
		}

		public void Shutdown()
		{
			m_shutdown = true;
		}
	}
}
