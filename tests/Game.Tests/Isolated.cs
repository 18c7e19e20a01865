// Runs a test's body in a fresh load of the game, the engine stand-in and the Player, so each
// test starts as a new process would: no statics left from another test.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Isolated
{
	private static readonly string[] s_own = { "Stubs", "Game", "Player", "Game.Tests", "DotNetZip" };

	private class Context : AssemblyLoadContext
	{
		public Context() : base(isCollectible: false)
		{
		}

		protected override Assembly Load(AssemblyName name)
		{
			if (Array.IndexOf(s_own, name.Name) < 0)
				return null;
			return LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"));
		}
	}

	/// <summary>Calls the static method `body` of `type` inside a fresh load.</summary>
	public static void Run(Type type, string body)
	{
		Context context = new Context();
		Assembly tests = context.LoadFromAssemblyName(new AssemblyName("Game.Tests"));
		MethodInfo method = tests.GetType(type.FullName).GetMethod(body, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
		try
		{
			method.Invoke(null, null);
		}
		catch (TargetInvocationException e)
		{
			ExceptionDispatchInfo.Capture(e.InnerException).Throw();
		}
	}

	/// <summary>The repository's root: the data folder that holds Data/.</summary>
	public static string DataPath
	{
		get
		{
			string dir = AppContext.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "src", "Game.csproj")))
				dir = Path.GetDirectoryName(dir);
			return dir;
		}
	}

	/// <summary>A new, empty user folder.</summary>
	public static string NewUserPath()
	{
		string dir = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}
}
