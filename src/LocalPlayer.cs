/*
 * Runs the player on this machine. When a frame finishes, that frame's queued actions are moved
 * into one group, which is added back to the queue. In multiplayer the group is also sent to peers
 * compressed, or an empty-frame notice is sent if the frame had no actions. Frames may change only
 * while the queue has no current group, and Update disconnects once after a kick.
 */
using System;
using System.IO;
using Ionic.Zlib;
using UnityEngine;

[Serializable]
public class LocalPlayer : PlayerBase
{
	public AudioSource m_audioSource;

	private void Update()
	{
		if (m_kicked && !m_disconnected)
		{
			// Set before disconnecting so later Update calls skip this block and
			// Network.Disconnect runs only once.
			m_disconnected = true;
			Network.Disconnect();
		}
	}

	public override bool CanChangeFrame(int inputFrame, int outputFrame)
	{
		ActionManager.PlayerActionQueue obj = base.actionQueue;
		if (obj.m_currentGroup != null)
		{
			return false;
		}
		return true;
	}

	public override void FrameFinished(int inputFrame, int outputFrame)
	{
		ActionManager.PlayerActionQueue obj = base.actionQueue;
		ActionManager.PlayerActionGroup group = new ActionManager.PlayerActionGroup(this);
		group.m_frameIndex = inputFrame;
		obj.PopFrame(inputFrame, ref group.m_firstAction, ref group.m_lastAction);
		obj.AddAction(group);
		if (SessionData.m_multiPlayer)
		{
			if (group.m_firstAction == null)
			{
				// Type 1 is the no-action marker, which RemotePlayer.DataAvailable turns back into
				// an empty group for this frame.
				SendEmptyFrame(inputFrame);
			}
			else
			{
				SendAction(group);
			}
		}
	}

	private void SendEmptyFrame(int frameIndex)
	{
		m_gameState.SendPlayerFrame(m_playerData.m_index, 1, frameIndex);
	}

	private void SendAction(ActionManager.PlayerAction action)
	{
		MemoryStream memoryStream = new MemoryStream();
		try
		{
			// Type 0 payload, serialized with the same true and 128 arguments RemotePlayer
			// deserializes with, then Deflate-compressed to match its UncompressBuffer.
			DataSerializer.Serialize(memoryStream, true, 128, GameState.FILE_VERSION, this, action);
			byte[] data = DeflateStream.CompressBuffer(memoryStream.ToArray());
			m_gameState.SendPlayerData(m_playerData.m_index, 0, data);
		}
		finally
		{
			memoryStream.Close();
		}
	}

	public override void DataAvailable(int type, int frameIndex, byte[] data)
	{
	}

	public override void PlayFeedbackSound(AudioClip clip)
	{
		m_audioSource.PlayOneShot(clip);
	}
}
