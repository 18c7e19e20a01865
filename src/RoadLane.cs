/*
 * Describes one lane of a road: flags, length, sideways offset, a table of positions along the
 * road's bezier segments, a linked list of destinations, vehicles, and tram and trolley owners and
 * segments. It saves and loads in two ways: through .NET ISerializable (the protected constructor
 * and GetObjectData) and through DataSerializer (Serialize and Deserialize). In remoting or
 * partial transfers the owners are not sent. The receiver sets them to its own player's company
 * data when the type mask has the tram or trolley bit. RenderGizmos draws the lane by walking
 * m_bezierPos across the road's segments and then asks each destination to draw itself.
 */
using UnityEngine;
using System;
using System.Runtime.Serialization;

[Serializable]
public class RoadLane : ISerializable, IDataContainer
{
    /// <summary>
    /// Vehicle kinds use bits 24 and up, and sidewalk and platform use bits 16 and 17. Lane kinds
    /// use bits 0 to 4 and directions use bits 8 and 9, so every flag can share one int;
    /// RenderGizmos tests Forward against m_typeMask.
    /// </summary>
    public static readonly int Cars = 0x1000000;
    public static readonly int Trams = 0x02000000;
    public static readonly int Trains = 0x04000000;
    public static readonly int Trolleys = 0x08000000;
    public static readonly int Sidewalk = 0x10000;
    public static readonly int Platform = 0x20000;

    public static readonly int Forward = (1<<8);
    public static readonly int Backward = (1<<9);

    public static readonly int Regular = (1<<0);
    public static readonly int BusLane = (1<<1);
    public static readonly int Parking = (1<<2);
    public static readonly int Pedestrian = (1<<3);
    public static readonly int SpeedLimit = (1<<4);

    public int m_typeMask;
    public int m_directions;
    public int m_length;
    public int m_offset;
    public int m_reservedSpace;
    /// <summary>
    /// Each entry is read through &lt;&lt;8&gt;&gt;8, which keeps the low 24 bits and sign-extends
    /// bit 23. pos&gt;&gt;15 picks the segment and pos&amp;32767 the curve parameter, so 0x18000
    /// means segment 1 at parameter 0.
    /// </summary>
    public int[] m_bezierPos;
    public RoadLaneDestination m_destinations;
    public VehicleData m_vehicles;

    public OwnerBase m_tramOwner;
    public RoadPathSegment m_tramSegment;

    public OwnerBase m_trolleyOwner;
    public RoadPathSegment m_trolleySegment;
    
    public RoadLane()
    {
    }
    
    /// <summary>
    /// context.Context is cast straight to PlayerBase, so the caller must supply one. Fields gated
    /// by format version keep their defaults (0 or null) when the stored data is older.
    /// </summary>
    protected RoadLane( SerializationInfo info, StreamingContext context )
    {
        GameState gameState = ((PlayerBase)context.Context).m_gameState;
        m_typeMask = info.GetInt32( "typeMask" );
        m_directions = info.GetInt32( "directions" );
        m_length = info.GetInt32( "length" );
        m_offset = info.GetInt32( "offset" );
        m_bezierPos = (int[])info.GetValue( "bezierPos", typeof(int[]) );
        m_destinations = (RoadLaneDestination)info.GetValue( "destinations", typeof(RoadLaneDestination) );
        m_vehicles = (VehicleData)info.GetValue( "vehicles", typeof(VehicleData) );
        m_tramSegment = (RoadPathSegment)info.GetValue( "tramSegment", typeof(RoadPathSegment) );
        // GetObjectData leaves out the owners when remoting, so the receiving player's company
        // becomes the tram owner whenever the lane carries trams.
        if( context.State == StreamingContextStates.Remoting )
        {
            if( ( m_typeMask & Trams ) != 0 )
                m_tramOwner = ((PlayerBase)(context.Context)).m_playerData.m_companyData;
            else
                m_tramOwner = null;
        }
        else
        {
            m_tramOwner = (OwnerBase)info.GetValue( "tramOwner", typeof(OwnerBase) );
        }
        
        if( gameState.m_dataFormatVersion >= 2012020800 )
            m_reservedSpace = info.GetInt32( "reservedSpace" );

        // The trolley segment and owner exist only from this format version on, and the owner
        // follows the same remoting rule as the tram owner.
        if( gameState.m_dataFormatVersion >= 2012082200 )
        {
            m_trolleySegment = (RoadPathSegment)info.GetValue( "trolleySegment", typeof(RoadPathSegment) );
            if( context.State == StreamingContextStates.Remoting )
            {
                if( ( m_typeMask & Trolleys ) != 0 )
                    m_trolleyOwner = ((PlayerBase)(context.Context)).m_playerData.m_companyData;
                else
                    m_trolleyOwner = null;
            }
            else
            {
                m_trolleyOwner = (OwnerBase)info.GetValue( "trolleyOwner", typeof(OwnerBase) );
            }
        }
    }
    
    /// <summary>
    /// Every key is written whatever the version; only the owners are dropped under remoting,
    /// matching what the constructor expects.
    /// </summary>
    public virtual void GetObjectData( SerializationInfo info, StreamingContext context )
    {
        info.AddValue( "typeMask", m_typeMask );
        info.AddValue( "directions", m_directions );
        info.AddValue( "length", m_length );
        info.AddValue( "offset", m_offset );
        info.AddValue( "bezierPos", m_bezierPos );
        info.AddValue( "destinations", m_destinations );
        info.AddValue( "vehicles", m_vehicles );
        if( context.State != StreamingContextStates.Remoting )
        {
            info.AddValue( "tramOwner", m_tramOwner );
            info.AddValue( "trolleyOwner", m_trolleyOwner );
        }
        info.AddValue( "tramSegment", m_tramSegment );
        info.AddValue( "trolleySegment", m_trolleySegment );
        info.AddValue( "reservedSpace", m_reservedSpace );
    }

    /// <summary>
    /// Directions are stored in 8 bits, and length, offset and reserved space in 24 bits. A partial
    /// stream drops the position table and the owners, and Deserialize must mirror this order
    /// exactly.
    /// </summary>
    public void Serialize(DataSerializer s)
    {
        s.WriteInt32( m_typeMask );
        s.WriteInt8( m_directions );
        s.WriteInt24( m_length );
        s.WriteInt24( m_offset );
        if( !s.partial )
            s.WriteInt32Array( m_bezierPos );
        s.WriteObject( m_destinations );
        s.WriteObject( m_vehicles );
        s.WriteObject( m_tramSegment );
        s.WriteObject( m_trolleySegment );
        s.WriteInt24( m_reservedSpace );
        if( !s.partial )
        {
            s.WriteObject( m_tramOwner );
            s.WriteObject( m_trolleyOwner );
        }
    }

    public void Deserialize(DataSerializer s)
    {
        m_typeMask = s.ReadInt32();
        m_directions = s.ReadInt8();
        m_length = s.ReadInt24();
        m_offset = s.ReadInt24();
        if( !s.partial )
            m_bezierPos = s.ReadInt32Array();
        m_destinations = (RoadLaneDestination)s.ReadObject();
        m_vehicles = (VehicleData)s.ReadObject();
        m_tramSegment = (RoadPathSegment)s.ReadObject();
        m_trolleySegment = (RoadPathSegment)s.ReadObject();
        m_reservedSpace = s.ReadInt24();
        // In a partial read the position table is not read, so m_bezierPos keeps whatever this
        // instance already held. The owners are rebuilt from the reading player's company data.
        if( s.partial )
        {
            if( ( m_typeMask & Trams ) != 0 )
                m_tramOwner = s.player.m_playerData.m_companyData;
            else
                m_tramOwner = null;
            if( ( m_typeMask & Trolleys ) != 0 )
                m_trolleyOwner = s.player.m_playerData.m_companyData;
            else
                m_trolleyOwner = null;
        }
        else
        {
            m_tramOwner = (OwnerBase)s.ReadObject();
            m_trolleyOwner = (OwnerBase)s.ReadObject();
        }
    }

    public void AfterDeserialize(DataSerializer s)
    {
    }

    /// <summary>
    /// Draws nothing when the road has no segments or the table is missing.
    /// </summary>
    public void RenderGizmos( RoadData road )
    {
        if( road.m_segments == null || road.m_segments.Length == 0 )
            return;
        if( m_bezierPos == null )
            return;
        
        FixedVector2D laneDir;
        FixedVector3D lastPos;
        // A forward lane starts at v1 of the first segment and a backward lane at v4 of the last
        // one. laneDir turns the segment's direction (dx, dz) into (dz, -dx). After normalising to
        // 65536, laneDir*m_offset>>16 moves the point m_offset units sideways.
        if( ( m_typeMask & Forward ) != 0 )
        {
            RoadSegmentData segment = road.m_segments[0];
            laneDir = new FixedVector2D( segment.m_v2.z - segment.m_v1.z, segment.m_v1.x - segment.m_v2.x );
            lastPos = segment.m_v1;
        }
        else
        {
            RoadSegmentData segment = road.m_segments[road.m_segments.Length - 1];
            laneDir = new FixedVector2D( segment.m_v4.z - segment.m_v3.z, segment.m_v3.x - segment.m_v4.x );
            lastPos = segment.m_v4;
        }
        FixedMath.Normalize2D( ref laneDir, 65536 );
        lastPos.x += laneDir.x * m_offset >> 16;
        lastPos.z += laneDir.z * m_offset >> 16;
        
        // Index 0 is skipped because lastPos already holds the lane's start point.
        for( int i = 1; i < m_bezierPos.Length; ++i )
        {
            // The clamp keeps the position on the road. With 2 segments the maximum is 65535,
            // which is segment 1 at parameter 32767.
            int pos = Mathf.Clamp( m_bezierPos[i] << 8 >> 8, 0, (road.m_segments.Length << 15) - 1 );
            RoadSegmentData segment = road.m_segments[ pos >> 15 ];
            FixedVector3D p = FixedMath.BezierPosition3D( segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, pos & 32767 );

            FixedVector3D tangent = FixedMath.BezierTangent3D( segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, pos & 32767 );
            laneDir = new FixedVector2D( tangent.z, -tangent.x );
            FixedMath.Normalize2D( ref laneDir, 65536 );
            p.x += laneDir.x * m_offset >> 16;
            p.z += laneDir.z * m_offset >> 16;
            
            // Tram and trolley lanes draw in white. Other lanes alternate yellow and red per table
            // step, which shows the step spacing.
            if( m_tramSegment != null || m_trolleySegment != null )
                Gizmos.color = Color.white;
            else
                Gizmos.color = (i & 1) == 0 ? Color.yellow : Color.red;
            Gizmos.DrawLine(lastPos, p);
            lastPos = p;
        }
        
        // render destinations
        for( RoadLaneDestination next = m_destinations; next != null; next = next.m_next )
            next.RenderGizmos();
    }
}
