/*
 * Player action that requests a save of the game under a given file name. It is carried only
 * through DataSerializer. ApplyAction records the request on the game state rather than saving
 * directly.
 */
using System;

[Serializable]
public class SaveGameAction : ActionManager.PlayerAction
{
	public SaveGameAction()
	{
	}

	public SaveGameAction(string filename, PlayerBase player) : base(player)
	{
		this.m_filename = filename;
	}

	public override void Serialize(DataSerializer s)
	{
		base.Serialize(s);
		s.WriteUniqueString(this.m_filename);
	}

	public override void Deserialize(DataSerializer s)
	{
		base.Deserialize(s);
		this.m_filename = s.ReadUniqueString();
	}

	public override void AfterDeserialize(DataSerializer s)
	{
		base.AfterDeserialize(s);
	}

	public override bool CheckAction(GameState gameState)
	{
		return this.m_filename != null;
	}

	public override void ApplyAction(GameState gameState)
	{
		AllaNia.Log(LogLevel.Core, "Applying SaveGameAction for player: " + this.m_player.m_playerData.m_name);
		// While a save is already pending, later requests are ignored, so the first file name is
		// kept until m_saveRequested is reset.
		if (!gameState.m_saveRequested)
		{
			if (SessionData.m_multiPlayer)
			{
				// Only multiplayer sessions announce the save; the format receives the player name
				// and the trimmed file name.
				string format = Locale.Get("GUI_MESSAGE_SAVE_REQUESTED");
				string name = this.m_player.m_playerData.m_name;
				string fileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(this.m_filename);
				// Stripping the extension twice removes two suffixes, e.g. "saves/city.sav.gz"
				// becomes "city" in the message.
				fileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(fileNameWithoutExtension);
				gameState.AddMessage(string.Format(format, name, fileNameWithoutExtension), null);
			}
			gameState.m_saveFileName = this.m_filename;
			gameState.m_saveRequested = true;
		}
	}

	[NonSerialized]
	public string m_filename;
}
