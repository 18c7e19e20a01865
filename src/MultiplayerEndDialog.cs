/*
 * Shows the end-of-match dialog in a network game and titles it with the winning company's name.
 * After a short delay it opens the lobby dialog with parameters that depend on whether this
 * machine is the server: the host reopens the lobby with its game settings, and a client reopens
 * it with its connection details.
 */
using UnityEngine;

public class MultiplayerEndDialog : DialogWindow
{
	private void Start()
	{
		this.m_gameState = GameObject.FindGameObjectWithTag("GameState").GetComponent<GameState>();
		this.m_server = Network.isServer;
		int gameWinner = this.m_gameState.m_gameWinner;
		// A winner index outside the company array, such as a negative one, leaves the title label
		// as it was.
		if (gameWinner >= 0 && gameWinner < this.m_gameState.m_companies.Length)
		{
			this.m_titleLabel.text = string.Format(Locale.Get("GUI_MULTIPLAYER_WON_PATTERN"), this.m_gameState.m_companies[gameWinner].m_name);
		}
	}

	private void Update()
	{
		if (this.m_server)
		{
			// The timer only grows while it is under its threshold, so the lobby is created
			// exactly once, on the frame the timer first reaches 0.5 s (2 s for clients).
			if (this.m_timer < 0.5f)
			{
				this.m_timer += Time.deltaTime;
				if (this.m_timer >= 0.5f)
				{
					string param = string.Concat(new object[]
					{
						"mapname=",
						Singleton<Networking>.instance.m_levelName,
						",companies=",
						Singleton<Networking>.instance.m_companyCount,
						",players=",
						Singleton<Networking>.instance.m_playersPerCompany,
						",iamhost,goaltype=",
						Singleton<Networking>.instance.m_goalType,
						",goaltarget=",
						Singleton<Networking>.instance.m_goalTarget,
						",growth=",
						Singleton<Networking>.instance.m_cityGrowth,
						",timelimit=",
						Singleton<Networking>.instance.m_timelimit,
						",loans=",
						Singleton<Networking>.instance.m_loans,
						",private=",
						LobbyDialog.m_lastPrivate,
						",loadmenu"
					});
					this.m_lobbyDialogPrefab.CreateInstance(null, param);
				}
			}
		}
		else if (this.m_timer < 2f)
		{
			this.m_timer += Time.deltaTime;
			if (this.m_timer >= 2f)
			{
				string param2 = string.Concat(new object[]
				{
					"address=",
					Singleton<Networking>.instance.m_connectAddress,
					",port=",
					Singleton<Networking>.instance.m_connectPort,
					",guid=",
					Singleton<Networking>.instance.m_connectGUID,
					",loadmenu"
				});
				this.m_lobbyDialogPrefab.CreateInstance(null, param2);
			}
		}
	}

	public UILabel m_titleLabel;

	public DialogWindow m_lobbyDialogPrefab;

	private GameState m_gameState;

	private bool m_server;

	private float m_timer;
}
