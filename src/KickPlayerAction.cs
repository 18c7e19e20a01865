/*
 * Records one player's vote to kick another player, or to withdraw such a vote, with the target
 * chosen by index into the game state's player array. The target is kicked once enough active
 * players agree. Each voter keeps a bitmask of the players it has voted against, and the target
 * keeps a vote count, so repeated votes from one voter count once. The sign of the vote picks the
 * case: positive adds, negative removes, and zero changes no vote.
 */
using UnityEngine;
using System;
using System.Runtime.Serialization;

/**
 * Action object for kicking a player out of the game.
 */
[Serializable]
public class KickPlayerAction : ActionManager.PlayerAction
{
    [NonSerialized]
    public int m_playerIndex;
    [NonSerialized]
    public int m_vote;

    public KickPlayerAction ()
        : base () {
    }

    public KickPlayerAction (int playerIndex, int vote, PlayerBase player)
        : base (player) {
        m_playerIndex = playerIndex;
        m_vote = vote;
    }

    // The special constructor is used to deserialize values.
    protected KickPlayerAction (SerializationInfo info, StreamingContext context)
        : base (info, context) {
        m_playerIndex = info.GetInt32 ("playerIndex");
        m_vote = info.GetInt32 ("vote");
    }

    public override void GetObjectData (SerializationInfo info, StreamingContext context) {
        base.GetObjectData (info, context);
        info.AddValue ("playerIndex", m_playerIndex);
        info.AddValue ("vote", m_vote);
    }

    public override void Serialize (DataSerializer s) {
        base.Serialize (s);
        s.WriteInt16 (m_playerIndex);
        s.WriteInt16 (m_vote);
    }

    public override void Deserialize (DataSerializer s) {
        base.Deserialize (s);
        m_playerIndex = s.ReadInt16 ();
        m_vote = s.ReadInt16 ();
    }

    public override void AfterDeserialize (DataSerializer s) {
        base.AfterDeserialize (s);
    }

    public override bool CheckAction (GameState gameState) {
        // Bounding the index keeps the array access in ApplyAction in range. The vote value itself
        // is not checked.
        return m_playerIndex >= 0 && m_playerIndex < gameState.m_players.Length;
    }

    public override void ApplyAction (GameState gameState) {
        AllaNia.Log (LogLevel.Core, "Applying KickPlayerAction for player: " + m_player.m_playerData.m_name);

        PlayerBase player = gameState.m_players[m_playerIndex];
        // Once a target has been kicked, further votes against it change nothing and post no
        // message.
        if (player.m_kicked) {
            // Already voted to kick this player
            return;
        }

        if (m_vote > 0)  {
            // Vote for kicking player
            if ((m_player.m_kickPlayers & (1 << m_playerIndex)) == 0) {
                m_player.m_kickPlayers |= (1 << (m_playerIndex & 31));
                player.m_kickVotes++;
            }
        } else if (m_vote < 0 && (m_player.m_kickPlayers & (1 << m_playerIndex)) != 0) {
            // Remove vote for kicking player
            m_player.m_kickPlayers &= ~(1 << (m_playerIndex & 31));
            player.m_kickVotes--;
        }

        if (m_vote > 0) {
            // Counts players that are neither kicked nor disconnected. The target is counted too,
            // hence the minus one below.
            int activePlayerCount = 0;
            for (int p = 0; p < gameState.m_players.Length; ++p) {
                PlayerBase otherPlayer = gameState.m_players[p];
                if (otherPlayer.m_kicked || otherPlayer.m_disconnected) {
                    continue;
                }
                activePlayerCount++;
            }

            // Example: with four active players including the target, three votes are needed. With
            // two active players, one vote is enough.
            if (player.m_kickVotes >= activePlayerCount - 1) {
                // All other players have voted to kick this player
                player.m_kicked = true;
                gameState.AddMessage (string.Format (Locale.Get ("GUI_MESSAGE_PLAYER_KICKED"), player.m_playerData.m_name), null);
            }
        }

        // The "wants to kick" message is posted only when the vote did not complete the kick.
        if (m_vote > 0 && !player.m_kicked) {
            gameState.AddMessage (string.Format (Locale.Get ("GUI_MESSAGE_PLAYER_WANTS_TO_KICK"),
                m_player.m_playerData.m_name, player.m_playerData.m_name), null);
        }
    }
}
