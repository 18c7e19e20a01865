/*
 * Carries a request to put a stop into a line's stop list at a given position, sending the line
 * and the stop as object IDs so that the receiving side resolves them through the game state's
 * object manager. There are two wire formats: the SerializationInfo pair and the compact
 * DataSerializer pair. Each reads its fields in the same order they were written. CheckAction has
 * to pass before ApplyAction, which assumes both references are non-null.
 */
using UnityEngine;
using System;
using System.Runtime.Serialization;

/**
 * Action object for inserting a stop into a line.
 */
[Serializable]
public class InsertStopAction : ActionManager.PlayerAction
{
    [NonSerialized]
    public LineData m_line;
    [NonSerialized]
    public IStopData m_stop;
    public int m_index;

    public InsertStopAction ()
        : base () {
    }

    public InsertStopAction (LineData line, IStopData stop, int index, PlayerBase player)
        : base (player) {
        m_line = line;
        m_stop = stop;
        m_index = index;
    }

    // The special constructor is used to deserialize values.
    protected InsertStopAction (SerializationInfo info, StreamingContext context)
        : base (info, context) {
        // Resolving goes through m_player, so the base constructor must already have restored the
        // player. An ID that names no object, or names something that is not a line, yields null,
        // and CheckAction rejects it.
        m_line = m_player.m_gameState.m_objectManager.GetObject (info.GetUInt32 ("lineID")) as LineData;
        m_stop = m_player.m_gameState.m_objectManager.GetObject (info.GetUInt32 ("stopID")) as IStopData;
        m_index = info.GetInt32 ("index");
    }

    public override void GetObjectData (SerializationInfo info, StreamingContext context) {
        base.GetObjectData (info, context);
        info.AddValue ("lineID", m_line.m_objectID);
        info.AddValue ("stopID", (m_stop as ObjectData).m_objectID);
        info.AddValue ("index", m_index);
    }

    public override void Serialize (DataSerializer s) {
        base.Serialize (s);
        // A missing line or stop is written as ID 0 instead of failing. On read, ID 0 is looked up
        // like any other ID.
        s.WriteUInt24 (m_line != null ? m_line.m_objectID : 0);
        ObjectData stop = m_stop as ObjectData;
        s.WriteUInt24 (stop != null ? stop.m_objectID : 0);
        // The index is written as 16 bits, so it must fit that range to survive the round trip.
        s.WriteInt16 (m_index);
    }

    public override void Deserialize (DataSerializer s) {
        base.Deserialize (s);
        m_line = m_player.m_gameState.m_objectManager.GetObject (s.ReadUInt24 ()) as LineData;
        m_stop = m_player.m_gameState.m_objectManager.GetObject (s.ReadUInt24 ()) as IStopData;
        m_index = s.ReadInt16 ();
    }

    public override void AfterDeserialize (DataSerializer s) {
        base.AfterDeserialize (s);
    }

    public override bool CheckAction (GameState gameState) {
        return m_line != null && m_stop != null;
    }

    public override void ApplyAction (GameState gameState) {
        AllaNia.Log (LogLevel.Core, "Applying InsertStopAction for player: " + m_player.m_playerData.m_name);

        // StopsUpdated runs after the insert so the line works from its new stop list before it is
        // flagged as updated.
        m_line.InsertStop (m_index, m_stop);
        m_line.StopsUpdated ();

        gameState.AddUpdatedObject (m_line, true);
    }
}
