// The start: does the engine player's part and no more. It sets the data folder and the user
// folder from its arguments, holds the scene table (Scenes.cs), loads the first scene (Intro) and
// runs the input script's lines (the device's stand-in) until Application.Quit or the script's end.
//   Player [DATA_FOLDER [USER_FOLDER [INPUT_SCRIPT]]]   (the script is read from stdin without one)
// Arguments that begin with '-' (such as -console) are left to the game, which reads the command line.
using System;
using System.IO;
using StandIn;

public static class Player
{
	/// <summary>Starts the engine with the folders and loads the Intro scene.</summary>
	public static void Boot(string dataPath, string userPath)
	{
		Directory.CreateDirectory(userPath);
		Engine.Boot(Path.GetFullPath(dataPath), Path.GetFullPath(userPath));
		Scenes.Register();
		Engine.LoadScene("Intro", false);
	}

	public static void RunFrames(int count)
	{
		for (int i = 0; i < count && !Engine.HasQuit; i++)
			Engine.RunFrame();
	}

	/// <summary>One line of the input script: frames N, screen, click PATH, text PATH VALUE, key
	/// NAME, mouse X Y, quit, ...</summary>
	public static bool Apply(string line)
	{
		return Engine.Apply(line);
	}

	public static string Screen()
	{
		return Engine.ScreenReport();
	}

	public static bool HasQuit
	{
		get { return Engine.HasQuit; }
	}

	public static int Main(string[] args)
	{
		args = Array.FindAll(args, delegate(string a) { return !a.StartsWith("-"); });
		string dataPath = args.Length > 0 ? args[0] : ".";
		string userPath = args.Length > 1 ? args[1] : Path.Combine(dataPath, "User");
		TextReader input = args.Length > 2 ? new StreamReader(args[2]) : System.Console.In;
		Engine.Output = delegate(string s) { System.Console.Out.WriteLine(s); System.Console.Out.Flush(); };
		Engine.Verbose = Environment.GetEnvironmentVariable("PLAYER_VERBOSE") == "1";
		Boot(dataPath, userPath);
		string line;
		while (!Engine.HasQuit && (line = input.ReadLine()) != null)
			Apply(line);
		System.Console.Out.WriteLine(Engine.HasQuit ? "[player] quit" : "[player] end of input");
		return 0;
	}
}
