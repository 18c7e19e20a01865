/*
 * Describes one road's connection to a junction: its direction, angle, exit and enter lane counts,
 * and the road itself. Both the ISerializable pair and the DataSerializer pair send the road
 * either whole or, when it has a non-zero object ID, as that ID, which the reader looks up again
 * in the object manager. Each reader must read fields in the writer's order and under the same
 * mode (remoting context or partial flag).
 */
using UnityEngine;
using System.Runtime.Serialization;

[System.Serializable]
public struct JunctionRoad : ISerializable
{
    // the road segment
    [System.NonSerialized]
    public RoadData m_road;
    
    public FixedVector2D m_direction;
    
    public int m_angle;
    
    public byte m_exitLanes;
    public byte m_enterLanes;

    // this ctor is needed to deserialize this struct
    public JunctionRoad(SerializationInfo info, StreamingContext context)
    {
        if (context.State == StreamingContextStates.Remoting)
        {
            try
            {
                // The writer adds "road" only when it had no usable ID, so a missing key raises
                // SerializationException and the code falls through to the ID lookup.
                m_road = (RoadData)info.GetValue("road", typeof(RoadData));
            }
            catch (SerializationException)
            {
                uint roadID = info.GetUInt32("roadID");
                // context.Context must be a PlayerBase here, or the cast throws.
                m_road = (RoadData)((PlayerBase)context.Context).m_gameState.m_objectManager.GetObject(roadID);
                if (roadID != 0 && m_road == null)
                {
                    AllaNia.Log(LogLevel.Network, "Conflicting action: roadID not found!");
                }
            }
        }
        else
        {
            m_road = (RoadData)info.GetValue("road", typeof(RoadData));
        }
        m_direction = (FixedVector2D)info.GetValue("direction", typeof(FixedVector2D));
        m_angle = info.GetInt32("angle");
        m_exitLanes = info.GetByte("exitLanes");
        m_enterLanes = info.GetByte("enterLanes");
    }
    
    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        if (context.State == StreamingContextStates.Remoting && m_road != null && m_road.m_objectID != 0)
        {
            info.AddValue("roadID", m_road.m_objectID);
        }
        else
        {
            info.AddValue("road", m_road);
        }
        info.AddValue("direction", m_direction);
        info.AddValue("angle", m_angle);
        info.AddValue("exitLanes", m_exitLanes);
        info.AddValue("enterLanes", m_enterLanes);
    }
    
    public void Serialize(DataSerializer s)
    {
        m_direction.Serialize24(s);
        s.WriteInt24(m_angle);
        s.WriteUInt8(m_exitLanes);
        s.WriteUInt8(m_enterLanes);
        if (s.partial)
        {
            // A null road is written as ID 0. A road whose ID is 0 is sent whole in the next
            // object slot; otherwise that slot is null.
            s.WriteUInt24(m_road != null ? m_road.m_objectID : 0);
            s.WriteObject(m_road != null && m_road.m_objectID == 0 ? m_road : null);
        }
        else
        {
            s.WriteObject(m_road);
        }
    }
    
    public void Deserialize(DataSerializer s)
    {
        m_direction.Deserialize24(s);
        m_angle = s.ReadInt24();
        m_exitLanes = (byte)s.ReadUInt8();
        m_enterLanes = (byte)s.ReadUInt8();
        if (s.partial)
        {
            uint roadID = s.ReadUInt24();
            m_road = (RoadData)s.ReadObject();
            // A non-zero ID overrides whatever object was read, which matches the writer: it
            // embeds the object only when the ID is 0.
            if (roadID != 0)
            {
                m_road = s.gameState.m_objectManager.GetObject(roadID) as RoadData;
                if (m_road == null)
                {
                    AllaNia.Log(LogLevel.Network, "Conflicting action: roadID not found!");
                }
            }
        }
        else
        {
            m_road = (RoadData)s.ReadObject();
        }
    }
}
