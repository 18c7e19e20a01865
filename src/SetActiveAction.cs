/*
 * Switches a line between active and inactive, sending the line's object ID and the flag. The
 * receiving side looks up the line and, once CheckAction confirms it exists, hands the flag to the
 * line's SetActive.
 */
using UnityEngine;
using System;
using System.Runtime.Serialization;

/**
 * Action object for setting the active state of a line.
 */
[Serializable]
public class SetActiveAction : ActionManager.PlayerAction
{
    [NonSerialized]
    public LineData m_line;
    public bool m_active;

    public SetActiveAction ()
        : base () {
    }

    public SetActiveAction (LineData line, bool active, PlayerBase player)
        : base (player) {
        m_line = line;
        m_active = active;
    }

    // The special constructor is used to deserialize values.
    protected SetActiveAction (SerializationInfo info, StreamingContext context)
        : base (info, context) {
        // This relies on the base constructor having set m_player. An unknown ID, or an object
        // that is not a line, leaves null here.
        m_line = m_player.m_gameState.m_objectManager.GetObject (info.GetUInt32 ("lineID")) as LineData;
        m_active = info.GetBoolean ("active");
    }

    public override void GetObjectData (SerializationInfo info, StreamingContext context) {
        base.GetObjectData (info, context);
        info.AddValue ("lineID", m_line.m_objectID);
        info.AddValue ("active", m_active);
    }

    public override void Serialize (DataSerializer s) {
        base.Serialize (s);
        s.WriteUInt24 (m_line.m_objectID);
        // The flag follows the 24-bit ID, and Deserialize reads the two back in the same order.
        s.WriteBool (m_active);
    }

    public override void Deserialize (DataSerializer s) {
        base.Deserialize (s);
        m_line = m_player.m_gameState.m_objectManager.GetObject (s.ReadUInt24 ()) as LineData;
        m_active = s.ReadBool ();
    }

    public override void AfterDeserialize (DataSerializer s) {
        base.AfterDeserialize (s);
    }

    public override bool CheckAction (GameState gameState) {
        return m_line != null;
    }

    public override void ApplyAction (GameState gameState) {
        AllaNia.Log (LogLevel.Core, "Applying SetActiveAction for player: " + m_player.m_playerData.m_name);

        // Unlike the stop actions, this does not add the line to the game state's updated objects.
        m_line.SetActive (m_active);
    }
}
