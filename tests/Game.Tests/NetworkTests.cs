// Multiplayer: a host's lobby, a second Player that joins it by address, ready, start, lockstep
// play, kick and the end of a match. The second Player is either a Player process typing console
// lines, or a second load of the game on a thread (behind the ownership check the Player alone
// cannot leave the main menu); the two talk over TCP on this machine.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using StandIn;
using UnityEngine;
using Xunit;

public class NetworkTests
{
	// What the host game dialog sends to the lobby for two companies of one player each.
	private const string Host = "mapname=map1,companies=2,players=1,iamhost,goaltarget=0,growth=100,timelimit=0,loans=100,private=0,rulesets=";

	[Fact]
	public void AConsoleJoinsTheHostsLobbyAndItsMessageArrives()
	{
		Isolated.Run(typeof(NetworkTests), nameof(ConsoleJoinBody));
	}

	private static void ConsoleJoinBody()
	{
		// The host's Console is opened at the start, so that it shows what arrives; the other
		// Player's shows with -console.
		Game.Boot(true);
		Game.Do("key shift+Escape");
		Game.Until(delegate { return Game.Screen.Contains("languageDialog"); }, 600, "the language dialog");
		Game.Do("click okButton");
		Game.Until(delegate { return Game.Screen.Contains("errorDialog"); }, 60, "the error dialog");
		int port = HostLobby("Anna", Host + ",goaltype=0");
		StringBuilder output = new StringBuilder();
		Process other = StartPlayer(output, "frames 5",
			"type setting set SettingsManager.m_playerName Bert", "key Return", "frames 2",
			"type network connect 127.0.0.1 " + port, "key Return", "frames 60",
			"type network message hello", "key Return", "frames 10", "screen", "quit");
		try
		{
			Game.Until(delegate { return Game.Screen.Contains(Slot(1, "Bert")); }, 900, "the other Player's slot");
			Game.Until(delegate { return Game.Screen.Contains("[gui] hello"); }, 300, "the other Player's message");
			Assert.True(other.WaitForExit(30000));
			other.WaitForExit();
		}
		finally
		{
			if (!other.HasExited)
				other.Kill();
		}
		Assert.Contains("Player joined: Anna", output.ToString());
	}

	[Fact]
	public void TwoPlayersReadyPlayInLockstepAndTheHostKicksTheOther()
	{
		Isolated.Run(typeof(NetworkTests), nameof(KickBody));
	}

	private static void KickBody()
	{
		Thread other = Second(nameof(KickedBody));
		Game.ToMainMenu();
		HostLobby("Anna", Host.Replace("companies=2", "companies=3") + ",goaltype=0");
		// The other Player joins the emptiest company, then takes the third.
		ReadyAndStart(Slot(2, "Bert"));
		// The other's speed reaches the host as a lockstep action of its frame.
		Game.Until(delegate { return Game.State.m_players[1].m_gameSpeed == 2; }, 300, "the other Player's speed");
		// While the other's frames do not come, the host waits for them and says so.
		Game.Until(delegate { return Game.Screen.Contains(Locale.Get("GUI_TIMEOUT_TEXT") + "\\n\\nBert: "); }, 300, "the timeout dialog");
		AppDomain.CurrentDomain.SetData("net.waited", true);
		Game.Until(delegate { return !Game.Screen.Contains(Locale.Get("GUI_TIMEOUT_TEXT")); }, 300, "the other Player's frames");
		// What a company bar's kick button does.
		GameState state = Game.State;
		state.m_actionManager.AddAction(new KickPlayerAction(1, 1, state.m_localPlayer));
		// The kicked Player leaves once its own game applies the kick.
		Game.Until(delegate { return state.m_players[1].m_kicked && !Singleton<Networking>.instance.m_players[1].m_connected; }, 300, "the kicked Player to leave");
		// The game goes on without the kicked Player's frames.
		uint frame = state.m_simulationFrame;
		Game.Frames(30);
		Assert.True(state.m_simulationFrame > frame + 20);
		End(other);
	}

	private static void KickedBody()
	{
		JoinLobby("Bert");
		Game.Until(delegate { return Game.Screen.Contains(Slot(1, "Bert")); }, 900, "the own slot");
		Game.Do("click companySlot1(Clone)[2]/playerSlot0");
		Game.Until(delegate { return Game.Screen.Contains(Slot(2, "Bert")); }, 300, "the move to the third company");
		ReadyAndStart(Slot(0, "Anna"));
		Game.Do("click TimeBar/Fast");
		// The game stops for a while, as a Player's that hangs.
		Await("net.waited");
		Game.Until(delegate { return Game.State.m_localPlayer.m_kicked && Singleton<Networking>.instance.m_connectionStatus == Networking.ConnectionStatus.None; }, 600, "the kick");
	}

	[Fact]
	public void ThreeCompaniesHostedFromTheDialogPlayOnAndTheHostVotesAKickOnTheCompaniesPage()
	{
		Isolated.Run(typeof(NetworkTests), nameof(ThreeBody));
	}

	private static void ThreeBody()
	{
		Thread bert = Second(nameof(BertBody));
		Thread cleo = Second(nameof(CleoBody));
		Game.ToMainMenu();
		SettingsManager.playerName = "Anna";
		SettingsManager.hostGamePort = FreePort();
		Game.MenuAction("OnDialog", DataStoreManager.GetMenu("mainmenu").m_subMenus["multiplayer"].m_subMenus["hostgame"].m_item);
		Game.Frames(2);
		Engine.Errors.Clear();
		// The mode for three companies, with the default goal: a company value of $200,000.
		Game.Do("click HostgameDialog(Clone)/modes/1", "click HostgameDialog(Clone)/OK");
		AppDomain.CurrentDomain.SetData("net.port", SettingsManager.hostGamePort);
		// One joins after the other: a Player that joins while another's join is under way would
		// hear of that one twice.
		Game.Until(delegate { return Game.Screen.Contains(Slot(1, "Bert")); }, 900, "Bert's slot");
		AppDomain.CurrentDomain.SetData("net.started", true);
		ReadyAndStart(Slot(2, "Cleo"), 3);
		GameState state = Game.State;
		Game.Until(delegate { return state.m_simulationFrame >= 100; }, 900, "a hundred frames played");
		Assert.Equal(3, state.m_companies.Length);
		Assert.Equal(-1, state.m_gameWinner);
		// With more than two players, a player's kick checkbox votes.
		Game.Do("click GameHUD/Views", "click ViewsMenu/SubMenuButton(Clone)[2]", "click CompaniesRow(Clone)[1]/player[0]/kickButton");
		Game.Until(delegate { return Game.Screen.Contains("[gui] " + string.Format(Locale.Get("GUI_MESSAGE_PLAYER_WANTS_TO_KICK"), "Anna", state.m_players[1].m_playerData.m_name)); }, 60, "the vote");
		Assert.Empty(Engine.Errors);
		AppDomain.CurrentDomain.SetData("net.waited", true);
		End(bert);
		End(cleo);
	}

	private static void BertBody()
	{
		PlayOfThree("Bert", "net.port");
	}

	private static void CleoBody()
	{
		PlayOfThree("Cleo", "net.started");
	}

	/// <summary>A player of three joins once told, readies and plays until the host has voted.</summary>
	private static void PlayOfThree(string name, string after)
	{
		Game.ToMainMenu();
		SettingsManager.playerName = name;
		Await(after);
		Join((int)AppDomain.CurrentDomain.GetData("net.port"));
		ReadyAndStart(Slot(0, "Anna"), 3);
		Game.Until(delegate { return AppDomain.CurrentDomain.GetData("net.waited") != null; }, 3000, "the host's vote");
	}

	[Fact]
	public void AMatchThatReachesItsGoalEndsForBothAndTheyMeetInTheNextLobby()
	{
		Isolated.Run(typeof(NetworkTests), nameof(EndBody));
	}

	private static void EndBody()
	{
		Thread other = Second(nameof(EndOtherBody));
		Game.ToMainMenu();
		// A company value of 0 is reached at once.
		HostLobby("Anna", Host + ",goaltype=1");
		ReadyAndStart(Slot(1, "Bert"));
		// The host's end would close the session before the other Player's game has started.
		Await("net.started");
		EndAndMeet();
		End(other);
	}

	private static void EndOtherBody()
	{
		JoinLobby("Bert");
		ReadyAndStart(Slot(0, "Anna"));
		AppDomain.CurrentDomain.SetData("net.started", true);
		EndAndMeet();
	}

	[Fact]
	public void APlayerWhoLeavesWhileLoadingDoesNotHoldUpTheOthersGame()
	{
		Isolated.Run(typeof(NetworkTests), nameof(LeaveBody));
	}

	private static void LeaveBody()
	{
		Thread other = Second(nameof(LeavingBody));
		Game.ToMainMenu();
		HostLobby("Anna", Host + ",goaltype=0");
		ReadyAndStart(Slot(1, "Bert"));
		Assert.False(Singleton<Networking>.instance.m_players[1].m_connected);
		End(other);
	}

	private static void LeavingBody()
	{
		JoinLobby("Bert");
		AwaitLobby(Slot(0, "Anna"));
		Game.Do("click readyCheckbox");
		Game.Until(delegate { return Singleton<Networking>.instance.m_loadingStarted; }, 300, "the loading");
		// What the Console's "network disconnect" does.
		Singleton<Networking>.instance.Disconnect();
	}

	[Fact]
	public void JoiningAnAddressWhereNoGameIsHostedShowsTheConnectionError()
	{
		Isolated.Run(typeof(NetworkTests), nameof(NoHostBody));
	}

	private static void NoHostBody()
	{
		Game.ToMainMenu();
		Join(FreePort());
		Game.Until(delegate { return Game.Screen.Contains(Locale.Get("GUI_dialog-connectionlost")); }, 300, "the connection error");
		Assert.Equal(Networking.ConnectionStatus.Failed, Singleton<Networking>.instance.m_connectionStatus);
	}

	[Fact]
	public void AnEmptyAddressIsRefusedAndATypedOneIsPeeked()
	{
		Isolated.Run(typeof(NetworkTests), nameof(ManualAddressBody));
	}

	private static void ManualAddressBody()
	{
		Game.ToMainMenu();
		MenuDataStore.MenuItemInfo item = DataStoreManager.GetMenu("mainmenu").m_subMenus["multiplayer"].m_subMenus["findgame"].m_item;
		Game.MenuAction(item.m_action, item);
		// The join-by-address prompt is the input dialog that does not allow an empty text.
		Game.Do("click FindgameDialog(Clone)/ManualAddress");
		string dialog = "DialogWindows/InputDialog(Clone)";
		Assert.Contains(dialog + "/titleLabel: " + Locale.Get("GUI_dialog-joinipaddress"), Game.Screen);
		Game.Do("text " + dialog + "/input", "click " + dialog + "/OK");
		Game.Frames(2);
		Assert.Contains(dialog + "/OK", Game.Screen);
		Networking net = Singleton<Networking>.instance;
		Assert.Equal(Networking.ConnectionStatus.None, net.m_connectionStatus);
		int port = FreePort();
		Game.Do("text " + dialog + "/input localhost:" + port, "click " + dialog + "/OK");
		Game.Frames(2);
		Assert.DoesNotContain(dialog, Game.Screen);
		Assert.Equal("localhost", net.m_connectAddress);
		Assert.Equal(port, net.m_connectPort);
	}

	/// <summary>From the main menu, the host game dialog's lobby with its options, on a free
	/// port of this machine set as the host port; returns the port.</summary>
	private static int HostLobby(string name, string options)
	{
		SettingsManager.playerName = name;
		SettingsManager.hostGamePort = FreePort();
		MenuDataStore.MenuItemInfo item = DataStoreManager.GetMenu("mainmenu").m_subMenus["multiplayer"].m_subMenus["hostgame"].m_item;
		item.m_gameObject.GetComponent<SandboxDialog>().m_lobbyDialog.CreateInstance(null, options);
		Game.Frames(1);
		Assert.Equal(Networking.ConnectionStatus.Listening, Singleton<Networking>.instance.m_connectionStatus);
		AppDomain.CurrentDomain.SetData("net.port", SettingsManager.hostGamePort);
		return SettingsManager.hostGamePort;
	}

	/// <summary>The second Player: from the main menu it joins the lobby at the host's port.</summary>
	private static void JoinLobby(string name)
	{
		Game.ToMainMenu();
		SettingsManager.playerName = name;
		Await("net.port");
		Join((int)AppDomain.CurrentDomain.GetData("net.port"));
	}

	/// <summary>The lobby that the find game dialog opens for an address.</summary>
	private static void Join(int port)
	{
		MenuDataStore.MenuItemInfo item = DataStoreManager.GetMenu("mainmenu").m_subMenus["multiplayer"].m_subMenus["findgame"].m_item;
		item.m_gameObject.GetComponent<FindgameDialog>().m_lobbyDialog.CreateInstance(null, "address=127.0.0.1,port=" + port + ",guid=");
	}

	/// <summary>A player's slot in the lobby: the first of a company of one.</summary>
	private static string Slot(int company, string name)
	{
		return "LobbyDialog(Clone)/companyArea/companySlot1(Clone)[" + company + "]/playerSlot0/nameLabel: " + name;
	}

	/// <summary>The other's slot shows, and the host has said which player is this one: a ready
	/// counts from then on.</summary>
	private static void AwaitLobby(string otherSlot)
	{
		Game.Until(delegate { return Game.Screen.Contains(otherSlot) && Array.Exists(Singleton<Networking>.instance.m_players, delegate(Networking.Player player) { return player.m_local; }); }, 900, "the other Player's slot");
	}

	/// <summary>Once the other's slot shows in the lobby, ready; both go into the game.</summary>
	private static void ReadyAndStart(string otherSlot, int players = 2)
	{
		AwaitLobby(otherSlot);
		Game.Do("click readyCheckbox");
		Game.Until(delegate { return Game.State != null && Game.State.m_gameStarted; }, 900, "the game to start");
		Assert.Equal(players, Game.State.m_players.Length);
	}

	/// <summary>The end dialog names the winner, the host's company; the host's next lobby
	/// opens, and the other Player's one joins it.</summary>
	private static void EndAndMeet()
	{
		Game.Until(delegate { return Game.Screen.Contains("titleLabel: " + string.Format(Locale.Get("GUI_MULTIPLAYER_WON_PATTERN"), Game.State.m_companies[0].m_name)); }, 300, "the end dialog");
		Game.Until(delegate { return Game.Screen.Contains(Slot(0, "Anna")) && Game.Screen.Contains(Slot(1, "Bert")); }, 600, "the next lobby");
		Assert.Equal(Network.isServer ? Networking.ConnectionStatus.Listening : Networking.ConnectionStatus.Connected, Singleton<Networking>.instance.m_connectionStatus);
	}

	private static int FreePort()
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	/// <summary>A Player process on a new user folder, reading these input lines; what it prints
	/// goes to output.</summary>
	private static Process StartPlayer(StringBuilder output, params string[] lines)
	{
		ProcessStartInfo info = new ProcessStartInfo("dotnet");
		info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
		info.ArgumentList.Add(Isolated.DataPath);
		info.ArgumentList.Add(Isolated.NewUserPath());
		info.ArgumentList.Add("-console");
		info.RedirectStandardInput = true;
		info.RedirectStandardOutput = true;
		info.RedirectStandardError = true;
		Process process = Process.Start(info);
		process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { lock (output) output.AppendLine(e.Data); };
		process.ErrorDataReceived += delegate { };
		process.BeginOutputReadLine();
		process.BeginErrorReadLine();
		process.StandardInput.Write(string.Join("\n", lines) + "\n");
		process.StandardInput.Close();
		return process;
	}

	/// <summary>A second Player in a fresh load of the game on its own thread.</summary>
	private static Thread Second(string body)
	{
		Thread thread = new Thread(delegate()
		{
			try
			{
				Isolated.Run(typeof(NetworkTests), body);
			}
			catch (Exception e)
			{
				AppDomain.CurrentDomain.SetData("net.failure", e.ToString());
			}
		});
		AppDomain.CurrentDomain.SetData("net.port", null);
		AppDomain.CurrentDomain.SetData("net.started", null);
		AppDomain.CurrentDomain.SetData("net.waited", null);
		AppDomain.CurrentDomain.SetData("net.failure", null);
		thread.Start();
		return thread;
	}

	/// <summary>Waits (running no frames) for what the other Player tells.</summary>
	private static void Await(string key)
	{
		for (int i = 0; i < 3000 && AppDomain.CurrentDomain.GetData(key) == null && AppDomain.CurrentDomain.GetData("net.failure") == null; i++)
			Thread.Sleep(10);
		Assert.True(AppDomain.CurrentDomain.GetData(key) != null, key + " " + AppDomain.CurrentDomain.GetData("net.failure"));
	}

	/// <summary>Runs the host's frames until the second Player is done; its failure fails the test.</summary>
	private static void End(Thread other)
	{
		for (int i = 0; i < 900 && other.IsAlive; i++)
			Game.Frames(1);
		Assert.True(other.Join(1000), "the second Player to finish");
		string failure = (string)AppDomain.CurrentDomain.GetData("net.failure");
		Assert.True(failure == null, failure);
	}
}
