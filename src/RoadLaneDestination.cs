/*
 * Models one connection across a junction from a source lane into lane m_lane of m_road as a cubic
 * bezier v1..v4. It also holds a length, a table of curve parameters at fixed distance steps with
 * packed angle changes, a light state, a turn angle and a list of crossings. Destinations form a
 * singly linked list through m_next, headed by RoadLane.m_destinations. CalculateData builds the
 * curve and table from the two roads' end segments. CalculateCrossings then compares this curve
 * with the destinations of every lane heading into the same junction, so those need their tables
 * built first. In remoting or partial transfers the road travels as an object id; when the id
 * cannot be resolved, m_types is set to 0.
 */
using UnityEngine;
using System;
using System.Runtime.Serialization;

[Serializable]
public class RoadLaneDestination : ISerializable, IDataContainer
{
    /// <summary>
    /// Records another destination that passes within reach of this one. The limits are the last
    /// table steps of close approach, turned into distances by &lt;&lt;12; the flags mark a shared
    /// source lane or the same target lane.
    /// </summary>
    public struct Crossing
    {
        public RoadLaneDestination m_destination;
        public int m_myLimit;
        public int m_otherLimit;
        public bool m_sameSource;
        public bool m_sameDest;
    };

    public RoadData m_road;
    public FixedVector3D m_v1;
    public FixedVector3D m_v2;
    public FixedVector3D m_v3;
    public FixedVector3D m_v4;
    public int m_lane;
    public int m_length;
    /// <summary>
    /// Entry j is the curve parameter (0..32768 for the whole curve) at distance j*4096 along the
    /// curve. Bits 24 and up hold that step's signed heading change, which readers strip with
    /// &lt;&lt;8&gt;&gt;8.
    /// </summary>
    public int[] m_bezierPos;
    /// <summary>
    /// Zero here marks a destination whose road could not be resolved on load.
    /// </summary>
    public int m_types; //RoadLane
    public RoadLaneDestination m_next;
    public VehicleData m_reserved;
    public int m_lightState;
    public Crossing[] m_crossings;
    public int m_turnAngle;
    
    public RoadLaneDestination()
    {
    }
    
    protected RoadLaneDestination( SerializationInfo info, StreamingContext context )
    {
        GameState gameState = ((PlayerBase)context.Context).m_gameState;

        // Data older than this version has no type key and counts as a car connection.
        if( gameState.m_dataFormatVersion >= 2012022400 )
            m_types = info.GetInt32( "types" );
        else
            m_types = RoadLane.Cars;

        // Under remoting the sender may have written a roadID instead of the road. The missing key
        // throws SerializationException, and the id is then looked up. An id of 0 just leaves the
        // road null.
        if( context.State == StreamingContextStates.Remoting )
        {
            try
            {
                m_road = (RoadData)info.GetValue( "road", typeof(RoadData) );
            }
            catch( SerializationException )
            {
                uint roadID = info.GetUInt32( "roadID" );
                m_road = (RoadData)gameState.m_objectManager.GetObject( roadID );
                if( roadID != 0 && m_road == null )
                {
                    m_types = 0;
                    AllaNia.Log( LogLevel.Network, "Conflicting action: roadID not found!" );
                }
            }
        }
        else
        {
            m_road = (RoadData)info.GetValue( "road", typeof(RoadData) );
        }
        m_v1 = (FixedVector3D)info.GetValue( "v1", typeof(FixedVector3D) );
        m_v2 = (FixedVector3D)info.GetValue( "v2", typeof(FixedVector3D) );
        m_v3 = (FixedVector3D)info.GetValue( "v3", typeof(FixedVector3D) );
        m_v4 = (FixedVector3D)info.GetValue( "v4", typeof(FixedVector3D) );
        m_lane = info.GetInt32( "lane" );
        m_length = info.GetInt32( "length" );
        m_bezierPos = (int[])info.GetValue( "bezierPos", typeof(int[]) );
        m_next = (RoadLaneDestination)info.GetValue( "next", typeof(RoadLaneDestination) );
        m_reserved = (VehicleData)info.GetValue( "reserved", typeof(VehicleData) );
        if( gameState.m_dataFormatVersion >= 2012033000 )
            m_lightState = info.GetInt32( "lightState" );
        if( gameState.m_dataFormatVersion >= 2012041800 )
            m_turnAngle = info.GetInt32( "turnAngle" );
    }

    public virtual void GetObjectData( SerializationInfo info, StreamingContext context )
    {
        // A registered road (object id not 0) is sent by id under remoting, and anything else is
        // sent as the object itself.
        if( context.State == StreamingContextStates.Remoting && m_road != null && m_road.m_objectID != 0 )
            info.AddValue( "roadID", m_road.m_objectID );
        else
            info.AddValue( "road", m_road );
        info.AddValue( "v1", m_v1 );
        info.AddValue( "v2", m_v2 );
        info.AddValue( "v3", m_v3 );
        info.AddValue( "v4", m_v4 );
        info.AddValue( "lane", m_lane );
        info.AddValue( "length", m_length );
        info.AddValue( "bezierPos", m_bezierPos );
        info.AddValue( "next", m_next );
        info.AddValue( "reserved", m_reserved );
        info.AddValue( "types", m_types );
        info.AddValue( "lightState", m_lightState );
        info.AddValue( "turnAngle", m_turnAngle );
    }

    /// <summary>
    /// Corner points are written with 24-bit coordinates, the lane in 8 bits, and length and turn
    /// angle in 24 bits.
    /// </summary>
    public void Serialize(DataSerializer s)
    {
        m_v1.Serialize24(s);
        m_v2.Serialize24(s);
        m_v3.Serialize24(s);
        m_v4.Serialize24(s);
        s.WriteInt8(m_lane);
        s.WriteInt24(m_length);
        s.WriteInt32Array(m_bezierPos);
        s.WriteObject(m_next);
        s.WriteObject(m_reserved);
        s.WriteInt32(m_types);
        s.WriteInt8(m_lightState);
        s.WriteInt24(m_turnAngle);
        
        // A partial stream writes the road's id, and writes the road object inline only when it
        // has no id (0).
        if( s.partial )
        {
            s.WriteUInt24( m_road != null ? m_road.m_objectID : 0 );
            s.WriteObject( m_road != null && m_road.m_objectID == 0 ? m_road : null );
        }
        else
            s.WriteObject(m_road);
    }

    public void Deserialize(DataSerializer s)
    {
        m_v1.Deserialize24(s);
        m_v2.Deserialize24(s);
        m_v3.Deserialize24(s);
        m_v4.Deserialize24(s);
        m_lane = s.ReadInt8();
        m_length = s.ReadInt24();
        m_bezierPos = s.ReadInt32Array();
        m_next = (RoadLaneDestination)s.ReadObject();
        m_reserved = (VehicleData)s.ReadObject();
        m_types = s.ReadInt32();
        m_lightState = s.ReadInt8();
        m_turnAngle = s.ReadInt24();
        
        if( s.partial )
        {
            uint roadID = s.ReadUInt24();
            m_road = (RoadData)s.ReadObject();
            // A non-zero id wins over any inline object. The `as` cast turns a wrong type into
            // null, which then zeroes m_types just like a missing object.
            if( roadID != 0 )
            {
                m_road = s.gameState.m_objectManager.GetObject(roadID) as RoadData;
                if( m_road == null )
                {
                    m_types = 0;
                    AllaNia.Log( LogLevel.Network, "Conflicting action: roadID not found or wrong type!" );
                }
            }
        }
        else
            m_road = (RoadData)s.ReadObject();
    }

    public void AfterDeserialize(DataSerializer s)
    {
    }
    
    /// <summary>
    /// Returns without changes if either road lacks segments or lanes, or a lane index is too
    /// large.
    /// </summary>
    public void CalculateData( RoadData srcRoad, int srcLane )
    {
        if( srcRoad.m_segments == null || srcRoad.m_segments.Length == 0 )
            return;
        if( m_road.m_segments == null || m_road.m_segments.Length == 0 )
            return;
        if( srcRoad.m_lanes == null || srcRoad.m_lanes.Length <= srcLane )
            return;
        if( m_road.m_lanes == null || m_road.m_lanes.Length <= m_lane )
            return;

        int srcLaneOffset = srcRoad.CalculateLaneOffset( srcLane );
        int destLaneOffset = m_road.CalculateLaneOffset( m_lane );
        
        FixedVector2D startDir, endDir;
        // A forward source lane leaves at v4 of the last segment, heading v3 to v4. A backward one
        // leaves at v1 of the first segment, heading v2 to v1. The flipped signs put the offset on
        // the same side of the road's own direction that RoadLane.RenderGizmos uses.
        if( (srcRoad.m_lanes[srcLane].m_typeMask & RoadLane.Forward) != 0 )
        {
            RoadSegmentData srcSegment = srcRoad.m_segments[ srcRoad.m_segments.Length - 1 ];
            startDir = new FixedVector2D( srcSegment.m_v4.x - srcSegment.m_v3.x, srcSegment.m_v4.z - srcSegment.m_v3.z );
            FixedMath.Normalize2D( ref startDir, 65536 );
            m_v1 = srcSegment.m_v4;
            m_v1.x += startDir.z * srcLaneOffset >> 16;
            m_v1.z -= startDir.x * srcLaneOffset >> 16;
        }
        else
        {
            RoadSegmentData srcSegment = srcRoad.m_segments[ 0 ];
            startDir = new FixedVector2D( srcSegment.m_v1.x - srcSegment.m_v2.x, srcSegment.m_v1.z - srcSegment.m_v2.z );
            FixedMath.Normalize2D( ref startDir, 65536 );
            m_v1 = srcSegment.m_v1;
            m_v1.x -= startDir.z * srcLaneOffset >> 16;
            m_v1.z += startDir.x * srcLaneOffset >> 16;
        }
        
        // The destination point is where the lane enters m_road. endDir points out of the road,
        // back toward the junction, so both arms v1-to-v2 and v4-to-v3 reach into the junction.
        if( (m_road.m_lanes[m_lane].m_typeMask & RoadLane.Forward) != 0 )
        {
            RoadSegmentData destSegment = m_road.m_segments[ 0 ];
            endDir = new FixedVector2D( destSegment.m_v1.x - destSegment.m_v2.x, destSegment.m_v1.z - destSegment.m_v2.z );
            FixedMath.Normalize2D( ref endDir, 65536 );
            m_v4 = destSegment.m_v1;
            m_v4.x -= endDir.z * destLaneOffset >> 16;
            m_v4.z += endDir.x * destLaneOffset >> 16;
        }
        else
        {
            RoadSegmentData destSegment = m_road.m_segments[ m_road.m_segments.Length - 1 ];
            endDir = new FixedVector2D( destSegment.m_v4.x - destSegment.m_v3.x, destSegment.m_v4.z - destSegment.m_v3.z );
            FixedMath.Normalize2D( ref endDir, 65536 );
            m_v4 = destSegment.m_v4;
            m_v4.x += endDir.z * destLaneOffset >> 16;
            m_v4.z -= endDir.x * destLaneOffset >> 16;
        }
        
        int startLength, endLength;
        // When the two tangent lines meet, each arm takes 3/4 of its returned length, clamped to
        // 56..limit. Otherwise both arms are chord*3>>9. Because the directions are 65536 long and
        // shifted by 10, an arm of L moves L*64 units. So a 8192-unit chord gives limit 80, at
        // most 5120 units, and the fallback arm is 48, which is 3072 units.
        if( FixedMath.LineIntersect2D( startDir, endDir, new FixedVector2D( m_v1.x - m_v4.x, m_v1.z - m_v4.z ), out startLength, out endLength ) && startLength >= -128 && endLength >= -128 )
        {
            int limit = FixedMath.VectorLength3D( m_v1 - m_v4 ) * 5 >> 9;
            startLength = Mathf.Clamp( startLength * 3 >> 2, 56, limit );
            endLength = Mathf.Clamp( endLength * 3 >> 2, 56, limit );
        }
        else
        {
            startLength = FixedMath.VectorLength3D( m_v1 - m_v4 ) * 3 >> 9;
            endLength = startLength;
        }

        m_v2 = new FixedVector3D( m_v1.x + (startDir.x * startLength >> 10), m_v1.y, m_v1.z + (startDir.z * startLength >> 10) );
        m_v3 = new FixedVector3D( m_v4.x + (endDir.x * endLength >> 10), m_v4.y, m_v4.z + (endDir.z * endLength >> 10) );

        // calc position table
        m_length = 0;
        FixedVector3D lastPos = m_v1;
        // Measures the curve by summing 32 chords at parameters 1024, 2048, up to 32768.
        for( int i = 1; i <= 32; ++i )
        {
            long t = (long)i << 10;
            FixedVector3D pos = FixedMath.BezierPosition3D( m_v1, m_v2, m_v3, m_v4, t );
            m_length += FixedMath.VectorLength3D( pos - lastPos );
            lastPos = pos;
        }

        // calc table size
        int tableSize = (m_length + 4095 >> 12) + 1;
        if( m_bezierPos == null || m_bezierPos.Length != tableSize )
        {
            m_bezierPos = new int[tableSize];
        }
        
        // fill table
        m_length = 0;
        lastPos = m_v1;
        // Repeats the same chords and fills each table slot whose distance falls on the chord,
        // interpolating the parameter linearly. Example: a first chord of 5000 fills slot 1 with
        // 4096*1024/5000 = 838. It also fills slot 2, but the next chord starts at that slot and
        // overwrites it. Max(1, delta) stops a zero-length chord from dividing by zero.
        for( int i = 1; i <= 32; ++i )
        {
            long t = (long)i << 10;
            FixedVector3D pos = FixedMath.BezierPosition3D( m_v1, m_v2, m_v3, m_v4, t );
            int delta = FixedMath.VectorLength3D( pos - lastPos );
            int highLength = m_length + delta;
            int begin = (m_length + 4095 >> 12);
            int end = highLength + 4095 >> 12;
            for( int j = begin; j <= end; ++j )
            {
                m_bezierPos[j] = (int)(t - 1024 + ((long)((j << 12) - m_length) << 10) / Mathf.Max( 1, delta ));
            }
            m_length = highLength;
            lastPos = pos;
        }
        
        // add angle info
        int lastAngle = 0;
        // Atan2 headings use a full turn of 65536, so >>9 gives 128 steps per turn, and the wrap
        // keeps the shortest signed change. The OR can pack it above bit 24 because the parameters
        // stay below that bit.
        for( int i = 0; i < m_bezierPos.Length; ++i )
        {
            int t = Mathf.Clamp( m_bezierPos[i], 0, (1 << 15) - 1 );
            FixedVector3D pos = FixedMath.BezierTangent3D( m_v1, m_v2, m_v3, m_v4, t & ((1 << 15) - 1) );
            int angle = FixedMath.Atan2( new FixedVector2D( pos.x, pos.z ) );
            if( i != 0 )
            {
                // angle diff, range -64 .. 64 (-180 .. 180 degree)
                int deltaAngle = ( angle - lastAngle ) >> 9;
                
                if( deltaAngle > 64 )
                    deltaAngle -= 128;
                if( deltaAngle < -64 )
                    deltaAngle += 128;

                // add to bezierPos
                m_bezierPos[i] |= deltaAngle << 15+9;
            }
            lastAngle = angle;
        }

        // calc turn angle for turn lights
        m_turnAngle = ( FixedMath.Atan2( new FixedVector2D( -endDir.x, -endDir.z ) ) - FixedMath.Atan2( new FixedVector2D( startDir.x, startDir.z ) ) ) & 0xffff;
        if( m_turnAngle > 32768 ) m_turnAngle -= 65536;
    }

    public void RenderGizmos()
    {
        if( m_bezierPos == null )
            return;

        FixedVector3D lastPos = m_v1;
        for( int i = 1; i < m_bezierPos.Length; ++i )
        {
            // The top 8 bits are dropped and the parameter capped at 32767; there is no lower
            // clamp here.
            int pos = Mathf.Min( m_bezierPos[i] << 8 >> 8, (1 << 15) - 1 );
            FixedVector3D p = FixedMath.BezierPosition3D( m_v1, m_v2, m_v3, m_v4, pos & ((1 << 15) - 1) );
            Gizmos.color = (i & 1) == 0 ? Color.yellow : Color.red;
            Gizmos.DrawLine(lastPos, p);
            lastPos = p;
        }
    }

    /// <summary>
    /// Compares every step of d's table polyline with every step of this one. A squared 2D distance
    /// under 1&lt;&lt;22, within 2048 units, counts as close, and the highest step index of each
    /// side is kept. A crossing is stored only if some pair was close and the result array has
    /// room.
    /// </summary>
    private void CheckCrossing( ref Crossing[] result, ref int resultCount, RoadLaneDestination d, bool sameSource)
    {
        int myLimit = -1;
        int otherLimit = -1;

        FixedVector3D lastOtherPos = d.m_v1;
        for( int j = 1; j < d.m_bezierPos.Length; ++j )
        {
            int j_t = Mathf.Clamp(d.m_bezierPos[j] << 8 >> 8, 0, (1 << 15) - 1);
            FixedVector3D otherPos = FixedMath.BezierPosition3D( d.m_v1, d.m_v2, d.m_v3, d.m_v4, j_t & ((1 << 15) - 1) );

            FixedVector3D lastMyPos = m_v1;
            for( int i = 1; i < m_bezierPos.Length; ++i )
            {
                int i_t = Mathf.Clamp(m_bezierPos[i] << 8 >> 8, 0, (1 << 15) - 1);
                FixedVector3D myPos = FixedMath.BezierPosition3D( m_v1, m_v2, m_v3, m_v4, i_t & ((1 << 15) - 1) );

                long dist = FixedMath.SegmentDistanceSq2D(
                                                          new FixedVector2D( myPos.x - lastMyPos.x, myPos.z - lastMyPos.z ),
                                                          new FixedVector2D( otherPos.x - lastOtherPos.x, otherPos.z - lastOtherPos.z ),
                                                          new FixedVector2D( lastMyPos.x - lastOtherPos.x, lastMyPos.z - lastOtherPos.z )
                );

                if( dist < (1<<(11+11)) )
                {
                    myLimit = Mathf.Max( myLimit, i );
                    otherLimit = Mathf.Max( otherLimit, j );
                }
                lastMyPos = myPos;
            }
            
            lastOtherPos = otherPos;
        }


        if( otherLimit != -1 && resultCount < result.Length )
        {
            result[resultCount].m_destination = d;
            result[resultCount].m_myLimit = myLimit << 12;
            result[resultCount].m_otherLimit = otherLimit << 12;
            result[resultCount].m_sameSource = sameSource;
            result[resultCount].m_sameDest = d.m_road == m_road && d.m_lane == m_lane;
            ++resultCount;
        }
    }

    /// <summary>
    /// Which junction is used depends on whether this destination's lane is forward. Room is
    /// reserved for 32 crossings per road at the junction, and any found past that are not stored.
    /// </summary>
    public void CalculateCrossings()
    {
        JunctionData junction0;
        if( ( m_road.m_lanes[ m_lane ].m_typeMask & RoadLane.Forward ) != 0 )
            junction0 = m_road.m_startJunction;
        else
            junction0 = m_road.m_endJunction;

        Crossing[] tempResult = new Crossing[junction0.m_roads.Length * 32];
        int tempResultCount = 0;

        for( int r = 0; r < junction0.m_roads.Length; ++r )
        {
            RoadData otherRoad = junction0.m_roads[r].m_road;
            for( int j = 0; j < otherRoad.m_lanes.Length; ++j )
            {
                // Keeps only lanes that head into the junction: forward lanes of roads ending
                // there and backward lanes of roads starting there.
                if( ( (otherRoad.m_lanes[ j ].m_typeMask & RoadLane.Forward) != 0 ) != (otherRoad.m_endJunction == junction0) )
                    continue;

                // sameSource is true when this destination hangs off that lane, so its siblings
                // count as crossings from the same source.
                bool sameSource = false;
                for( RoadLaneDestination d = otherRoad.m_lanes[ j ].m_destinations; d != null; d = d.m_next )
                {
                    if( d == this )
                        sameSource = true;
                }
                
                for( RoadLaneDestination d = otherRoad.m_lanes[ j ].m_destinations; d != null; d = d.m_next )
                {
                    if( d == this )
                        continue;

                    CheckCrossing(ref tempResult, ref tempResultCount, d, sameSource);
                }
            }
        }
        
        // Copies into an array sized exactly to the crossings found.
        m_crossings = new Crossing[tempResultCount];
        for( int g = 0; g < tempResultCount; ++g )
        {
            m_crossings[g] = tempResult[g];
        }
    }
}
