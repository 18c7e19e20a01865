/*
 * Represents a peer whose actions arrive over the network. DataAvailable turns type 1 messages
 * into an empty group and type 0 messages into a decompressed, deserialized action, and passes
 * either to the game's action manager. CanChangeFrame holds the simulation until the queue has the
 * requested output frame. It lets frames continue early if the player is kicked or disconnected,
 * or if the connection is gone; the connection cases also post a player-left message.
 */
using System;
using System.IO;
using Ionic.Zlib;

[Serializable]
public class RemotePlayer : PlayerBase
{
	public override bool CanChangeFrame(int inputFrame, int outputFrame)
	{
		ActionManager.PlayerActionQueue obj = base.actionQueue;
		// A kicked or disconnected peer never blocks the frame.
		if (m_kicked || m_disconnected)
		{
			return true;
		}
		// A negative outputFrame skips the queue check and counts as ready.
		if (outputFrame >= 0 && !obj.CheckFrame(outputFrame))
		{
			// The index is range-checked before the players array is read.
			if (m_playerData.m_index >= 0 && m_playerData.m_index < Singleton<Networking>.instance.m_players.Length && !Singleton<Networking>.instance.m_players[m_playerData.m_index].m_connected)
			{
				m_gameState.AddMessage(string.Format(Locale.Get("GUI_MESSAGE_PLAYER_LEFT"), m_playerData.m_name), null);
				// After this flag is set, later calls return at the first check, so the left
				// message is posted only once.
				m_disconnected = true;
				return true;
			}
			if (Singleton<Networking>.instance.m_connectionStatus == Networking.ConnectionStatus.None || Singleton<Networking>.instance.m_connectionStatus == Networking.ConnectionStatus.Failed)
			{
				m_gameState.AddMessage(string.Format(Locale.Get("GUI_MESSAGE_PLAYER_LEFT"), m_playerData.m_name), null);
				m_disconnected = true;
				return true;
			}
			m_waitingForFrame = true;
			return false;
		}
		// Refreshed on every call that finds the frame ready, not on blocked calls.
		m_lastReceivedFrame = DateTime.Now;
		m_waitingForFrame = false;
		return true;
	}

	public override void FrameFinished(int inputFrame, int outputFrame)
	{
	}

	public override void DataAvailable(int type, int frameIndex, byte[] data)
	{
		if (type == 1)
		{
			ActionManager.PlayerAction emptyGroup = new ActionManager.PlayerActionGroup(this);
			emptyGroup.m_frameIndex = frameIndex;
			// For type 1 the frame index comes from the message. For type 0 it comes from the
			// deserialized action, and frameIndex goes unused.
			m_gameState.m_actionManager.AddAction(emptyGroup);
			return;
		}
		if (type == 0)
		{
			try
			{
				byte[] buffer = DeflateStream.UncompressBuffer(data);
				MemoryStream memoryStream = new MemoryStream(buffer);
				try
				{
					ActionManager.PlayerAction action = (ActionManager.PlayerAction)DataSerializer.Deserialize(memoryStream, true, 128, this);
					m_gameState.m_actionManager.AddAction(action);
				}
				finally
				{
					memoryStream.Close();
				}
			}
			catch (Exception ex)
			{
				// A payload that fails to decompress or deserialize is dropped, and its error text
				// is stored. Types other than 0 and 1 are ignored.
				m_gameState.m_errorMessage = ex.Message + "\n" + ex.StackTrace;
			}
		}
	}
}
