/*
 * Sets the name and number of a depot, stop or line, or of one vehicle inside a depot when a
 * sub-item ID is given. The target is chosen by m_subItem and by the object's runtime type, and
 * each branch raises the matching flag on the transport manager. Any other object type passes
 * CheckAction but is left unchanged.
 */
using UnityEngine;
using System;
using System.Runtime.Serialization;

/**
 * Action object for renaming an object.
 */
[Serializable]
public class SetNameAction : ActionManager.PlayerAction
{
    [NonSerialized]
    public ObjectData m_object;
    public int m_subItem;
    public int m_number;
    public string m_name;

    public SetNameAction ()
        : base () {
    }

    public SetNameAction (ObjectData obj, int subItem, int number, string name, PlayerBase player)
        : base (player) {
        m_object = obj;
        m_subItem = subItem;
        m_number = number;
        m_name = name;
    }

    // The special constructor is used to deserialize values.
    protected SetNameAction (SerializationInfo info, StreamingContext context)
        : base (info, context) {
        m_object = m_player.m_gameState.m_objectManager.GetObject (info.GetUInt32 ("objectID"));
        m_subItem = info.GetInt32 ("subItem");
        m_name = info.GetString ("name");
    }

    public override void GetObjectData (SerializationInfo info, StreamingContext context) {
        base.GetObjectData (info, context);
        info.AddValue ("objectID", m_object.m_objectID);
        info.AddValue ("subItem", m_subItem);
        info.AddValue ("name", m_name);
    }

    public override void Serialize (DataSerializer s) {
        base.Serialize (s);
        s.WriteUInt24 (m_object.m_objectID);
        s.WriteInt32 (m_subItem);
        s.WriteInt32 (m_number);
        // The name goes through the serializer's unique-string call, and Deserialize reads it back
        // with the matching call in the same field order.
        s.WriteUniqueString (m_name);
    }

    public override void Deserialize (DataSerializer s) {
        base.Deserialize (s);
        m_object = m_player.m_gameState.m_objectManager.GetObject (s.ReadUInt24 ());
        m_subItem = s.ReadInt32 ();
        m_number = s.ReadInt32 ();
        m_name = s.ReadUniqueString ();
    }

    public override void AfterDeserialize (DataSerializer s) {
        base.AfterDeserialize (s);
    }

    public override bool CheckAction (GameState gameState) {
        return m_object != null;
    }

    public override void ApplyAction (GameState gameState) {
        AllaNia.Log (LogLevel.Core, "Applying SetNameAction for player: " + m_player.m_playerData.m_name);
        // An empty name is stored as null.
        if (m_name == String.Empty) {
            m_name = null;
        }

        // A value of -1 means the object itself. Any other value is a vehicle ID that is looked up
        // inside the depot.
        if (m_subItem != -1) {
            if (m_object is DepotData) {
                DepotData depot = (DepotData)m_object;
                // The vehicle ID is mapped to its slot in m_vehicles. The code treats -1 as "not
                // found" and then changes nothing.
                int index = depot.GetVehicleIndex(m_subItem);
                if (index != -1) {
                    depot.m_vehicles[index].m_number = m_number;
                    depot.m_vehicles[index].m_name = m_name;
                    // Only the vehicles flag is raised here, because the depot's own name and
                    // number are unchanged.
                    gameState.m_transportManager.m_vehiclesUpdated = true;
                }
            }
        } else {
            if (m_object is DepotData) {
                DepotData depot = (DepotData)m_object;
                depot.m_number = m_number;
                depot.m_name = m_name;
                // Each branch raises only the flag for its own kind of object.
                gameState.m_transportManager.m_depotsUpdated = true;
            } else if (m_object is StopData) {
                StopData stop = (StopData)m_object;
                stop.m_number = m_number;
                stop.m_name = m_name;
                gameState.m_transportManager.m_stopsUpdated = true;
            } else if (m_object is LineData) {
                LineData line = (LineData)m_object;
                line.m_number = m_number;
                line.m_name = m_name;
                gameState.m_transportManager.m_linesUpdated = true;
            }
        }
    }
}
