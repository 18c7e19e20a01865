/*
 * Describes a road's cross-section: a kind, a right and left sidewalk width, two lane counts, a
 * platform width, and five feature flags. GetWidth adds these up, and CopyFrom and the copy
 * constructor copy every field. Serialize and Deserialize move the fields in one fixed order, with
 * widths in 16 bits, and kind and lane counts in 8.
 */
using UnityEngine;
using System;

[Serializable]
public class RoadType : IDataContainer
{
    public enum Type
    {
        AnyRoadType		= -1,
        Road			= 0,
        Track			= 1,
        Tram			= 2,
        Trolley         = 3,
        Air             = 4, // a stop's road with no walking lane; no road type of this game's data uses it
    }
    
    public RoadType.Type m_type;
    /// <summary>
    /// With these defaults GetWidth gives 3072 + 3072 + 0 + 3072 + 3072 = 12288.
    /// </summary>
    public int m_sidewalkWidthR = 3072;
    public int m_laneCountA = 1;
    public int m_platformWidth;
    public int m_laneCountB = 1;
    public int m_sidewalkWidthL = 3072;

    public bool m_busLane;
    public bool m_parkingLane;
    public bool m_shoulder;
    public bool m_pedestrianStreet;
    public bool m_expressWay;

    public RoadType()
    {
    }

    public RoadType( RoadType type )
    {
        CopyFrom(type);
    }

    public void CopyFrom( RoadType type )
    {
        m_type = type.m_type;
        m_sidewalkWidthR = type.m_sidewalkWidthR;
        m_laneCountA = type.m_laneCountA;
        m_platformWidth = type.m_platformWidth;
        m_laneCountB = type.m_laneCountB;
        m_sidewalkWidthL = type.m_sidewalkWidthL;
        m_busLane = type.m_busLane;
        m_parkingLane = type.m_parkingLane;
        m_shoulder = type.m_shoulder;
        m_pedestrianStreet = type.m_pedestrianStreet;
        m_expressWay = type.m_expressWay;
    }

    /// <summary>
    /// Each lane counts as 3072 wide. For example, two lanes on side A, a 1024 platform and one
    /// lane on side B, with default sidewalks, give 3072 + 6144 + 1024 + 3072 + 3072 = 16384.
    /// </summary>
    public int GetWidth()
    {
        int width = m_sidewalkWidthR + m_laneCountA * 3072 + m_platformWidth
                    + m_laneCountB * 3072 + m_sidewalkWidthL;
        return width;
    }
    
    public void Serialize(DataSerializer s)
    {
        // The kind, including AnyRoadType at -1, goes through the 8-bit writer and is cast back
        // from ReadInt8, so Deserialize must keep this order and these widths.
        s.WriteInt8((int)m_type);
        s.WriteInt16(m_sidewalkWidthR);
        s.WriteInt8(m_laneCountA);
        s.WriteInt16(m_platformWidth);
        s.WriteInt8(m_laneCountB);
        s.WriteInt16(m_sidewalkWidthL);
        s.WriteBool(m_busLane);
        s.WriteBool(m_parkingLane);
        s.WriteBool(m_shoulder);
        s.WriteBool(m_pedestrianStreet);
        s.WriteBool(m_expressWay);
    }
    
    public void Deserialize(DataSerializer s)
    {
        m_type = (RoadType.Type)s.ReadInt8();
        m_sidewalkWidthR = s.ReadInt16();
        m_laneCountA = s.ReadInt8();
        m_platformWidth = s.ReadInt16();
        m_laneCountB = s.ReadInt8();
        m_sidewalkWidthL = s.ReadInt16();
        m_busLane = s.ReadBool();
        m_parkingLane = s.ReadBool();
        m_shoulder = s.ReadBool();
        m_pedestrianStreet = s.ReadBool();
        m_expressWay = s.ReadBool();
    }

    public void AfterDeserialize(DataSerializer s)
    {
    }
}
