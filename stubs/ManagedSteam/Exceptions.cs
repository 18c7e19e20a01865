// Stand-in for the platform client's exceptions (ManagedSteam.Exceptions), which Steam.Initialize
// of the real client may throw. The stand-in's Initialize succeeds; its client owns no app.
using System;

namespace ManagedSteam.Exceptions
{
	public class AlreadyLoadedException : Exception
	{
	}

	public class SteamInitializeFailedException : Exception
	{
	}

	public class SteamInterfaceInitializeFailedException : Exception
	{
	}
}
