/*
 * Holds one cubic bezier piece of a road: points v1..v4, bridge and tunnel masks and a length.
 * Generator fields and bounds are marked NonSerialized and are not written by Serialize either.
 * Only UpdateBounds fills m_bounds, so bounds of a loaded or edited segment come from calling it.
 * The DataSerializer stream holds the points in 24-bit form, both masks, and the length in 24
 * bits.
 */
using UnityEngine;
using System;

[Serializable]
public class RoadSegmentData : IDataContainer
{
    public FixedVector3D m_v1;
    public FixedVector3D m_v2;
    public FixedVector3D m_v3;
    public FixedVector3D m_v4;
    public uint m_bridgeMask;
    public uint m_tunnelMask;
    public int m_length;

    [NonSerialized]
    public int m_generatorSubCount;
    [NonSerialized]
    public uint m_generatorTempMask1;
    [NonSerialized]
    public uint m_generatorTempMask2;
    [NonSerialized]
    public FixedBounds3D m_bounds;

    public RoadSegmentData()
    {
    }

    /// <summary>
    /// Copies only the four points; the target's masks, length and bounds stay as they were.
    /// </summary>
    public void CopyTo( RoadSegmentData segment )
    {
        segment.m_v1 = m_v1;
        segment.m_v2 = m_v2;
        segment.m_v3 = m_v3;
        segment.m_v4 = m_v4;
    }

    /// <summary>
    /// Reverses the point order so the copy runs v4 to v1, which turns which end is the start.
    /// </summary>
    public void CopyToInvert( RoadSegmentData segment )
    {
        segment.m_v1 = m_v4;
        segment.m_v2 = m_v3;
        segment.m_v3 = m_v2;
        segment.m_v4 = m_v1;
    }

    /// <summary>
    /// The box around the four control points holds the whole curve, because a bezier lies inside
    /// their hull. Then x and z grow by radius, and y grows by 2048 below and 5120 above.
    /// </summary>
    public void UpdateBounds( int radius )
    {
        m_bounds.minX = Mathf.Min( Mathf.Min( m_v1.x, m_v2.x ), Mathf.Min( m_v3.x, m_v4.x ) ) - radius;
        m_bounds.minY = Mathf.Min( Mathf.Min( m_v1.y, m_v2.y ), Mathf.Min( m_v3.y, m_v4.y ) ) - 2048;
        m_bounds.minZ = Mathf.Min( Mathf.Min( m_v1.z, m_v2.z ), Mathf.Min( m_v3.z, m_v4.z ) ) - radius;
        m_bounds.maxX = Mathf.Max( Mathf.Max( m_v1.x, m_v2.x ), Mathf.Max( m_v3.x, m_v4.x ) ) + radius;
        m_bounds.maxY = Mathf.Max( Mathf.Max( m_v1.y, m_v2.y ), Mathf.Max( m_v3.y, m_v4.y ) ) + 5120;
        m_bounds.maxZ = Mathf.Max( Mathf.Max( m_v1.z, m_v2.z ), Mathf.Max( m_v3.z, m_v4.z ) ) + radius;
    }
    
    public void Serialize(DataSerializer s)
    {
        m_v1.Serialize24(s);
        m_v2.Serialize24(s);
        m_v3.Serialize24(s);
        m_v4.Serialize24(s);
        s.WriteUInt32(m_bridgeMask);
        s.WriteUInt32(m_tunnelMask);
        s.WriteInt24(m_length);
    }
    
    public void Deserialize(DataSerializer s)
    {
        m_v1.Deserialize24(s);
        m_v2.Deserialize24(s);
        m_v3.Deserialize24(s);
        m_v4.Deserialize24(s);
        m_bridgeMask = s.ReadUInt32();
        m_tunnelMask = s.ReadUInt32();
        m_length = s.ReadInt24();
    }

    public void AfterDeserialize(DataSerializer s)
    {
    }
}
