/*
 * Replaces a line's timetables with a new array. The line is sent as an object ID and the
 * timetable array is written out itself. Once CheckAction has found the line, ApplyAction passes
 * the array to SetTimeTables unchanged.
 */
using UnityEngine;
using System;
using System.Runtime.Serialization;

/**
 * Action object for modifying the timetable of a line.
 */
[Serializable]
public class SetTimeTableAction : ActionManager.PlayerAction
{
    [NonSerialized]
    public LineData m_line;
    public LineData.TimeTable[] m_timeTables;

    public SetTimeTableAction ()
        : base () {
    }

    public SetTimeTableAction (LineData line, LineData.TimeTable[] timeTables, PlayerBase player)
        : base (player) {
        m_line = line;
        m_timeTables = timeTables;
    }

    // The special constructor is used to deserialize values.
    protected SetTimeTableAction (SerializationInfo info, StreamingContext context)
        : base (info, context) {
        m_line = m_player.m_gameState.m_objectManager.GetObject (info.GetUInt32 ("lineID")) as LineData;
        // Unlike the line, the timetables are serialized by value rather than looked up by ID.
        m_timeTables = (LineData.TimeTable[])info.GetValue ("timeTables", typeof(LineData.TimeTable[]));
    }

    public override void GetObjectData (SerializationInfo info, StreamingContext context) {
        base.GetObjectData (info, context);
        info.AddValue ("lineID", m_line.m_objectID);
        info.AddValue ("timeTables", m_timeTables);
    }

    public override void Serialize (DataSerializer s) {
        base.Serialize (s);
        s.WriteUInt24 (m_line.m_objectID);
        // The array goes through the serializer's generic object-array call, and Deserialize reads
        // it back with the matching generic call.
        s.WriteObjectArray<LineData.TimeTable> (m_timeTables);
    }

    public override void Deserialize (DataSerializer s) {
        base.Deserialize (s);
        m_line = m_player.m_gameState.m_objectManager.GetObject (s.ReadUInt24 ()) as LineData;
        m_timeTables = s.ReadObjectArray<LineData.TimeTable> ();
    }

    public override void AfterDeserialize (DataSerializer s) {
        base.AfterDeserialize (s);
    }

    public override bool CheckAction (GameState gameState) {
        return m_line != null;
    }

    public override void ApplyAction (GameState gameState) {
        AllaNia.Log (LogLevel.Core, "Applying SetTimeTableAction for player: " + m_player.m_playerData.m_name);

        // Neither an updated-object entry nor a transport manager flag is set here.
        m_line.SetTimeTables (m_timeTables);
    }
}
