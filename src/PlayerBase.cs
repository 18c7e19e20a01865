/*
 * Holds the state and the per-frame contract shared by players. Subclasses decide whether the
 * simulation may advance (CanChangeFrame), what happens when a frame ends (FrameFinished) and how
 * incoming data is handled (DataAvailable).
 */
using System;
using UnityEngine;

public abstract class PlayerBase : MonoBehaviour
{
	public int m_gameSpeed = 1;

	public PlayerData m_playerData;

	public GameState m_gameState;

	public bool m_disconnected;

	public bool m_kicked;

	public int m_kickVotes;

	public int m_kickPlayers;

	public bool m_waitingForFrame;

	[NonSerialized]
	public DateTime m_lastReceivedFrame = DateTime.Now;

	[NonSerialized]
	private ActionManager.PlayerActionQueue m_actionQueue;

	[NonSerialized]
	private bool m_destroyed;

	public ActionManager.PlayerActionQueue actionQueue
	{
		get
		{
			// Created on first access. Once OnDestroy has set m_destroyed, nothing re-creates it,
			// so from then on the getter returns null.
			if (m_actionQueue == null && !m_destroyed)
			{
				m_actionQueue = new ActionManager.PlayerActionQueue(this);
			}
			return m_actionQueue;
		}
	}

	public abstract bool CanChangeFrame(int inputFrame, int outputFrame);

	public abstract void FrameFinished(int inputFrame, int outputFrame);

	public virtual void PlayFeedbackSound(AudioClip clip)
	{
	}

	public abstract void DataAvailable(int type, int frameIndex, byte[] data);

	private void OnDestroy()
	{
		m_actionQueue = null;
		// Keeps actionQueue from building a new queue after destruction.
		m_destroyed = true;
	}
}
