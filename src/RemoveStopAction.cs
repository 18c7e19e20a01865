/*
 * Removes the stop at a given position from a line, sending only the line's object ID and the
 * index. The receiving side resolves the line through the object manager. After CheckAction has
 * confirmed that the line exists, ApplyAction passes the index unchanged to the line's RemoveStop.
 */
using UnityEngine;
using System;
using System.Runtime.Serialization;

/**
 * Action object for removing a stop from a line.
 */
[Serializable]
public class RemoveStopAction : ActionManager.PlayerAction
{
    [NonSerialized]
    public LineData m_line;
    public int m_index;

    public RemoveStopAction ()
        : base () {
    }

    public RemoveStopAction (LineData line, int index, PlayerBase player)
        : base (player) {
        m_line = line;
        m_index = index;
    }

    // The special constructor is used to deserialize values.
    protected RemoveStopAction (SerializationInfo info, StreamingContext context)
        : base (info, context) {
        // This needs m_player, which the base constructor sets. A missing object, or one that is
        // not a line, becomes null and fails CheckAction.
        m_line = m_player.m_gameState.m_objectManager.GetObject (info.GetUInt32 ("lineID")) as LineData;
        m_index = info.GetInt32 ("index");
    }

    public override void GetObjectData (SerializationInfo info, StreamingContext context) {
        base.GetObjectData (info, context);
        info.AddValue ("lineID", m_line.m_objectID);
        info.AddValue ("index", m_index);
    }

    public override void Serialize (DataSerializer s) {
        base.Serialize (s);
        s.WriteUInt24 (m_line.m_objectID);
        // The index is written as 16 bits, so it must fit that range.
        s.WriteInt16 (m_index);
    }

    public override void Deserialize (DataSerializer s) {
        base.Deserialize (s);
        m_line = m_player.m_gameState.m_objectManager.GetObject (s.ReadUInt24 ()) as LineData;
        m_index = s.ReadInt16 ();
    }

    public override void AfterDeserialize (DataSerializer s) {
        base.AfterDeserialize (s);
    }

    public override bool CheckAction (GameState gameState) {
        return m_line != null;
    }

    public override void ApplyAction (GameState gameState) {
        AllaNia.Log (LogLevel.Core, "Applying RemoveStopAction for player: " + m_player.m_playerData.m_name);

        m_line.RemoveStop (m_index);
        // StopsUpdated runs after the removal so the line works from the shortened stop list
        // before it is flagged as updated.
        m_line.StopsUpdated ();

        gameState.AddUpdatedObject (m_line, true);
    }
}
