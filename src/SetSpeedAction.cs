/*
 * Records one player's requested game speed, then recomputes the shared simulation speed from
 * every player who is still connected and not kicked. The slowest request wins, and pause is
 * handled separately. In multiplayer, a message names the player when their request differs from
 * the resulting speed.
 */
using UnityEngine;
using System;
using System.Runtime.Serialization;

/**
 * Action object for setting the game speed.
 */
[Serializable]
public class SetSpeedAction : ActionManager.PlayerAction
{
    [NonSerialized]
    public int m_gameSpeed;

    public SetSpeedAction ()
        : base () {
    }

    public SetSpeedAction (int gameSpeed, PlayerBase player)
        : base (player) {
        m_gameSpeed = gameSpeed;
    }

    // The special constructor is used to deserialize values.
    protected SetSpeedAction (SerializationInfo info, StreamingContext context)
        : base (info, context) {
        m_gameSpeed = info.GetInt32 ("gameSpeed");
    }

    public override void GetObjectData (SerializationInfo info, StreamingContext context) {
        base.GetObjectData (info, context);
        info.AddValue ("gameSpeed", m_gameSpeed);
    }

    public override void Serialize (DataSerializer s) {
        base.Serialize (s);
        s.WriteInt8 (m_gameSpeed);
    }

    public override void Deserialize (DataSerializer s) {
        base.Deserialize (s);
        m_gameSpeed = s.ReadInt8 ();
    }

    public override void AfterDeserialize (DataSerializer s) {
        base.AfterDeserialize (s);
    }

    public override bool CheckAction (GameState gameState) {
        // The accepted range is 0 to 60. ApplyAction treats 0 as pause.
        return m_gameSpeed >= 0 && m_gameSpeed <= 60;
    }

    public override void ApplyAction (GameState gameState) {
        AllaNia.Log (LogLevel.Core, "Applying SetSpeedAction for player: " + m_player.m_playerData.m_name);

        // The request is stored on the player first so that the loop below includes it.
        m_player.m_gameSpeed = m_gameSpeed;
        // Starting at 60, the upper bound of the accepted range, lets any active player's request
        // lower the minimum. If no player is active, the simulation speed becomes 60.
        int gameSpeed = 60;
        int maxGameSpeed = 0;
        for (int p = 0; p < gameState.m_players.Length; ++p) {
            if (gameState.m_players[p].m_kicked || gameState.m_players[p].m_disconnected) {
                continue;
            }
            gameSpeed = Mathf.Min (gameSpeed, gameState.m_players[p].m_gameSpeed);
            maxGameSpeed = Mathf.Max (maxGameSpeed, gameState.m_players[p].m_gameSpeed);
        }

        if (gameSpeed == 0) {
            // If the lowest speed is pause set game speed to normal.
            gameState.m_simulationSpeed = Mathf.Min (1, maxGameSpeed);
        } else {
            gameState.m_simulationSpeed = gameSpeed;
        }

        // No message is posted when the request already equals the resulting speed, as for the
        // slowest active player.
        if (SessionData.m_multiPlayer && m_gameSpeed != gameState.m_simulationSpeed) {
            if (m_gameSpeed == 0) {
                gameState.AddMessage (string.Format (Locale.Get ("GUI_MESSAGE_PAUSE_TIME"), m_player.m_playerData.m_name), null);
            } else if (m_gameSpeed == 1) {
                gameState.AddMessage (string.Format (Locale.Get ("GUI_MESSAGE_NORMAL_TIME_SPEED"), m_player.m_playerData.m_name), null);
            } else if (m_gameSpeed <= 5) {
                gameState.AddMessage (string.Format (Locale.Get ("GUI_MESSAGE_FAST_TIME_SPEED"), m_player.m_playerData.m_name), null);
            } else {
                gameState.AddMessage (string.Format (Locale.Get ("GUI_MESSAGE_VERY_FAST_TIME_SPEED"), m_player.m_playerData.m_name), null);
            }
        }
    }
}
