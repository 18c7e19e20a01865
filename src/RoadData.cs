using System;
using System.Runtime.Serialization;
using System.Threading;
using UnityEngine;

/**
 * This data object stores all the information about a road.
 * 
 * A road consists of multiple segments. Each segment is a bezier spline.
 *
 **/
[Serializable]
public class RoadData : RoadBaseData
{
    /// <summary>
    /// Not serialized as an object. Both deserializers look it up again by its m_name through
    /// DataStoreManager, so GetObjectData and Serialize need it to be non-null. It supplies prices,
    /// prop prefabs, light colour, quality, light distance and pillar distance, all used throughout
    /// this class.
    /// </summary>
    [NonSerialized]
    public RoadTypeDataStore.RoadTypeInfo m_typeInfo; // The road type data
    /// <summary>
    /// Serialized as a whole object. Its lane counts, its flags (pedestrian street, bus lane,
    /// parking lane, shoulder, expressway) and its platform width drive the lane layout, path
    /// segments, props, signs and the LOD texture choice.
    /// </summary>
    public RoadType m_type; // The road type data
    [NonSerialized]
    public RoadSegmentData[] m_segments; // Road geometry
    [NonSerialized]
    public RoadLane[] m_lanes; // Road lanes

    /// <summary>
    /// Fixed-point road length. It sets prop counts and spacing, the price and the LOD offset, and
    /// Serialize writes it as 24 bits. CreateMapObject applies division-based visibility only while
    /// it is below 1 &lt;&lt; 18.
    /// </summary>
    public int m_length; // Road length

    /// <summary>
    /// Vehicle path segment for the A lanes. OnAddToSimulation builds it and its three siblings,
    /// and OnRemoveFromSimulation releases them. Neighbouring roads read these segments to link
    /// their own. They travel only in full saves: GetObjectData skips them when remoting, and
    /// Serialize skips them in partial streams.
    /// </summary>
    [NonSerialized]
    public RoadPathSegment m_roadSegmentA; // Road segment A
    /// <summary>
    /// Vehicle path segment for the B lanes, which run from the end junction towards the start
    /// junction. Its source and target lists are swapped relative to the A segment.
    /// </summary>
    [NonSerialized]
    public RoadPathSegment m_roadSegmentB; // Road segment B
    /// <summary>
    /// Walking path segment on sidewalk lane m_lanes.Length - 2, flagged Forward; it is built only
    /// for Road-type roads.
    /// </summary>
    [NonSerialized]
    public RoadPathSegment m_walkSegmentA; // Walk segment A
    /// <summary>
    /// Walking path segment on sidewalk lane m_lanes.Length - 1, flagged Backward. Its source and
    /// target lists are swapped like those of m_roadSegmentB.
    /// </summary>
    [NonSerialized]
    public RoadPathSegment m_walkSegmentB; // Walk segment B

    /// <summary>
    /// Junction at the first control point. Routing, sign, mask and terrain code all read it, and
    /// OnAddToSimulation builds road and walk segments only when both junctions are set. Remoting
    /// and partial streams send only its object ID when it has one.
    /// </summary>
    [NonSerialized]
    public JunctionData m_startJunction; // Starting junction
    /// <summary>
    /// Junction at the last segment's m_v4. The B lanes start here and the A lanes end here, so the
    /// destinations of the A lanes are built against this junction.
    /// </summary>
    [NonSerialized]
    public JunctionData m_endJunction; // Ending junction
    [NonSerialized]
    public RoadData m_originalRoad; // Link to the original road (when splitted it becomes to two roads)
    [NonSerialized]
    public RoadData m_originalRoad2; // Link to the original road (when two roads are merged back to one)
    /// <summary>
    /// OverlapObject reports no overlap with this object, so a road never collides with its own
    /// placement data.
    /// </summary>
    [NonSerialized]
    public PlacementData m_placementData;

    /// <summary>
    /// Half of the type's width, set by UpdateBounds. Overlap, ray, minimap and terrain code use it
    /// as the sideways distance from the centre line when they build the quad for each curve step.
    /// </summary>
    public int m_radius;

    public int m_crossWalkState1; // Crosswalk state for start junction
    public int m_crossWalkState2; // Crosswalk state for end junction
    /// <summary>
    /// 0 by day and 2 from hour 21 through hour 4, as set by SimulationTick. Any nonzero value
    /// switches on the type's light colour in GetLightColor and in the road materials.
    /// </summary>
    public int m_lightState; // Current lighting status

    /// <summary>
    /// Meshes generated for this road. DestroyMapObject releases them and clears the field.
    /// </summary>
    [NonSerialized]
    public RoadObject.MeshData m_generatedMeshes;


    /// <summary>
    /// Parameterless constructor: every field keeps its default, so segments, lanes and type info
    /// stay null until they are assigned.
    /// </summary>
    public RoadData()
    {
    }

    /// <summary>
    /// Counterpart of GetObjectData. Fields are read by key name, so the order of reads does not
    /// matter, but the keys and version gates must match what the writer stores. m_gameState, which
    /// supplies the format version and ID lookups, must be usable once the base constructor
    /// returns.
    /// </summary>
    protected RoadData(SerializationInfo info, StreamingContext context)
        : base(info, context)
    {
        // Type info travels as its name and is resolved again from the data store.
        m_typeInfo = DataStoreManager.GetRoadTypeInfo(info.GetString("typeInfo"));
        m_type = (RoadType)info.GetValue("type", typeof(RoadType));
        m_segments = (RoadSegmentData[])info.GetValue("segments", typeof(RoadSegmentData[]));
        m_lanes = (RoadLane[])info.GetValue("lanes", typeof(RoadLane[]));

        m_length = info.GetInt32("length");

        // When remoting, GetObjectData writes each reference either as the object under its plain
        // key or as an object ID under the key with the ID suffix. SerializationInfo.GetValue
        // throws SerializationException for a missing key, so each catch block falls back to the
        // ID form.
        if (context.State == StreamingContextStates.Remoting)
        {
            try
            {
                m_startJunction = (JunctionData)info.GetValue("startJunction", typeof(JunctionData));
            }
            catch (SerializationException)
            {
                uint id = info.GetUInt32("startJunctionID");
                // The ID is looked up in this game state's object manager. A nonzero ID that
                // cannot be resolved means the sender pointed at an object that does not exist
                // here.
                m_startJunction = (JunctionData)m_gameState.m_objectManager.GetObject(id);
                if (id != 0 && m_startJunction == null)
                {
                    // A failed lookup does not throw. It marks this road with the all-ones object
                    // ID and logs a network conflict, and reading continues with the reference
                    // null.
                    m_objectID = 0xffffffff;
                    AllaNia.Log(LogLevel.Network, "Conflicting action: startJunctionID not found!");
                }
            }
            // Same object-or-ID fallback for the end junction, with the same conflict marking.
            try
            {
                m_endJunction = (JunctionData)info.GetValue("endJunction", typeof(JunctionData));
            }
            catch (SerializationException)
            {
                uint id = info.GetUInt32("endJunctionID");
                m_endJunction = (JunctionData)m_gameState.m_objectManager.GetObject(id);
                if (id != 0 && m_endJunction == null)
                {
                    m_objectID = 0xffffffff;
                    AllaNia.Log(LogLevel.Network, "Conflicting action: endJunctionID not found!");
                }
            }
            // Same fallback for the road this one was split from.
            try
            {
                m_originalRoad = (RoadData)info.GetValue("originalRoad", typeof(RoadData));
            }
            catch (SerializationException)
            {
                uint id = info.GetUInt32("originalRoadID");
                m_originalRoad = (RoadData)m_gameState.m_objectManager.GetObject(id);
                if (id != 0 && m_originalRoad == null)
                {
                    m_objectID = 0xffffffff;
                    AllaNia.Log(LogLevel.Network, "Conflicting action: originalRoadID not found!");
                }
            }
            // Fields added in later data formats are read only when the game state's format
            // version reaches their threshold, matching what writers of that version stored.
            if (m_gameState.m_dataFormatVersion >= 2012101200)
            {
                try
                {
                    m_originalRoad2 = (RoadData)info.GetValue("originalRoad2", typeof(RoadData));
                }
                catch (SerializationException)
                {
                    uint id = info.GetUInt32("originalRoad2ID");
                    m_originalRoad2 = (RoadData)m_gameState.m_objectManager.GetObject(id);
                    if (id != 0 && m_originalRoad2 == null)
                    {
                        m_objectID = 0xffffffff;
                        AllaNia.Log(LogLevel.Network, "Conflicting action: originalRoad2ID not found!");
                    }
                }
            }
            // Placement data has its own version gate, separate from that of m_originalRoad2.
            if (m_gameState.m_dataFormatVersion >= 2012031400)
            {
                try
                {
                    m_placementData = (PlacementData)info.GetValue("placementData", typeof(PlacementData));
                }
                catch (SerializationException)
                {
                    uint id = info.GetUInt32("placementDataID");
                    m_placementData = (PlacementData)m_gameState.m_objectManager.GetObject(id);
                    if (id != 0 && m_placementData == null)
                    {
                        m_objectID = 0xffffffff;
                        AllaNia.Log(LogLevel.Network, "Conflicting action: placementDataID not found!");
                    }
                }
            }
        }
        else
        {
            // Outside remoting, every reference is an object graph under its plain key, including
            // the four path segments that remoting leaves out.
            m_startJunction = (JunctionData)info.GetValue("startJunction", typeof(JunctionData));
            m_endJunction = (JunctionData)info.GetValue("endJunction", typeof(JunctionData));
            m_originalRoad = (RoadData)info.GetValue("originalRoad", typeof(RoadData));
            if (m_gameState.m_dataFormatVersion >= 2012101200)
            {
                m_originalRoad2 = (RoadData)info.GetValue("originalRoad2", typeof(RoadData));
            }

            // Path segments are read only on this branch, because GetObjectData writes them only
            // outside remoting.
            m_roadSegmentA = (RoadPathSegment)info.GetValue("roadSegmentA", typeof(RoadPathSegment));
            m_roadSegmentB = (RoadPathSegment)info.GetValue("roadSegmentB", typeof(RoadPathSegment));
            m_walkSegmentA = (RoadPathSegment)info.GetValue("walkSegmentA", typeof(RoadPathSegment));
            m_walkSegmentB = (RoadPathSegment)info.GetValue("walkSegmentB", typeof(RoadPathSegment));

            if (m_gameState.m_dataFormatVersion >= 2012031400)
            {
                m_placementData = (PlacementData)info.GetValue("placementData", typeof(PlacementData));
            }
        }
        // Crosswalk states, light state and traffic density exist only in newer formats. With
        // older data these fields keep the values they had before this constructor ran.
        if (m_gameState.m_dataFormatVersion >= 2012021501)
        {
            m_crossWalkState1 = info.GetInt32("crossWalkState1");
            m_crossWalkState2 = info.GetInt32("crossWalkState2");
        }
        if (m_gameState.m_dataFormatVersion >= 2012041600)
        {
            m_lightState = info.GetInt32("lightState");
        }
        if (m_gameState.m_dataFormatVersion >= 2012052400)
        {
            // m_trafficDensity is inherited from the base class.
            m_trafficDensity = (HistoryValue)info.GetValue("trafficDensity", typeof(HistoryValue));
        }
    }

    /// <summary>
    /// Writes every field without a version gate; the reading constructor decides from the format
    /// version which keys to expect. When remoting, a reference whose target has a nonzero object
    /// ID is sent as that ID only. A null or unregistered target is sent as the object itself.
    /// </summary>
    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        base.GetObjectData(info, context);
        // Only the type name is stored, so m_typeInfo must not be null here.
        info.AddValue("typeInfo", m_typeInfo.m_name);
        info.AddValue("type", m_type);
        info.AddValue("segments", m_segments);
        info.AddValue("lanes", m_lanes);

        info.AddValue("length", m_length);

        // Exactly one of the two keys is written for each reference, which the reader's try/catch
        // depends on.
        if (context.State == StreamingContextStates.Remoting && m_startJunction != null && m_startJunction.m_objectID != 0)
        {
            info.AddValue("startJunctionID", m_startJunction.m_objectID);
        }
        else
        {
            info.AddValue("startJunction", m_startJunction);
        }
        if (context.State == StreamingContextStates.Remoting && m_endJunction != null && m_endJunction.m_objectID != 0)
        {
            info.AddValue("endJunctionID", m_endJunction.m_objectID);
        }
        else
        {
            info.AddValue("endJunction", m_endJunction);
        }
        if (context.State == StreamingContextStates.Remoting && m_originalRoad != null && m_originalRoad.m_objectID != 0)
        {
            info.AddValue("originalRoadID", m_originalRoad.m_objectID);
        }
        else
        {
            info.AddValue("originalRoad", m_originalRoad);
        }
        if (context.State == StreamingContextStates.Remoting && m_originalRoad2 != null && m_originalRoad2.m_objectID != 0)
        {
            info.AddValue("originalRoad2ID", m_originalRoad2.m_objectID);
        }
        else
        {
            info.AddValue("originalRoad2", m_originalRoad2);
        }
        if (context.State == StreamingContextStates.Remoting && m_placementData != null && m_placementData.m_objectID != 0)
        {
            info.AddValue("placementDataID", m_placementData.m_objectID);
        }
        else
        {
            info.AddValue("placementData", m_placementData);
        }
        // Path segments are written only outside remoting.
        if (context.State != StreamingContextStates.Remoting)
        {
            info.AddValue("roadSegmentA", m_roadSegmentA);
            info.AddValue("roadSegmentB", m_roadSegmentB);
            info.AddValue("walkSegmentA", m_walkSegmentA);
            info.AddValue("walkSegmentB", m_walkSegmentB);
        }

        info.AddValue("crossWalkState1", m_crossWalkState1);
        info.AddValue("crossWalkState2", m_crossWalkState2);
        info.AddValue("lightState", m_lightState);
        // Traffic density is always written. The constructor reads it back only for new enough
        // format versions.
        info.AddValue("trafficDensity", m_trafficDensity);
    }

    /// <summary>
    /// Binary counterpart of Deserialize: both must handle the same fields in the same order and
    /// widths. Partial streams send each reference as a 24-bit object ID followed by an inline
    /// object, and leave the path segments out. Full streams write every reference and path segment
    /// as objects.
    /// </summary>
    public override void Serialize(DataSerializer s)
    {
        base.Serialize(s);
        // The type is written in shared-string form; Deserialize resolves the name through
        // DataStoreManager.
        s.WriteSharedString(m_typeInfo.m_name);
        s.WriteObject(m_type);
        s.WriteObjectArray(m_segments);
        s.WriteObjectArray(m_lanes);

        // Length and crosswalk states are written as 24-bit integers and the light state as 8
        // bits, so the values must fit those widths to read back unchanged.
        s.WriteInt24(m_length);

        s.WriteInt24(m_crossWalkState1);
        s.WriteInt24(m_crossWalkState2);
        s.WriteInt8(m_lightState);

        // For each reference, the ID is 0 when the reference is null. The inline object is written
        // only when the target has object ID 0, so an unregistered object travels whole while a
        // registered one goes by ID alone.
        if (s.partial)
        {
            // Example: a start junction with ID 12 writes 12 and then null; an unregistered
            // junction writes 0 and then the junction; no junction writes 0 and null.
            s.WriteUInt24(m_startJunction != null ? m_startJunction.m_objectID : 0);
            s.WriteObject((m_startJunction != null && m_startJunction.m_objectID == 0) ? m_startJunction : null);
            s.WriteUInt24(m_endJunction != null ? m_endJunction.m_objectID : 0);
            s.WriteObject((m_endJunction != null && m_endJunction.m_objectID == 0) ? m_endJunction : null);
            s.WriteUInt24(m_originalRoad != null ? m_originalRoad.m_objectID : 0);
            s.WriteObject((m_originalRoad != null && m_originalRoad.m_objectID == 0) ? m_originalRoad : null);
            s.WriteUInt24(m_originalRoad2 != null ? m_originalRoad2.m_objectID : 0);
            s.WriteObject((m_originalRoad2 != null && m_originalRoad2.m_objectID == 0) ? m_originalRoad2 : null);
            s.WriteUInt24(m_placementData != null ? m_placementData.m_objectID : 0);
            s.WriteObject((m_placementData != null && m_placementData.m_objectID == 0) ? m_placementData : null);
        }
        else
        {
            // Full streams write the references and then the four path segments as objects, in the
            // order Deserialize reads them.
            s.WriteObject(m_startJunction);
            s.WriteObject(m_endJunction);
            s.WriteObject(m_originalRoad);
            s.WriteObject(m_originalRoad2);
            s.WriteObject(m_placementData);
            s.WriteObject(m_roadSegmentA);
            s.WriteObject(m_roadSegmentB);
            s.WriteObject(m_walkSegmentA);
            s.WriteObject(m_walkSegmentB);
        }
    }

    /// <summary>
    /// Mirror of Serialize, reading the same widths in the same order; a change to one must be made
    /// in the other.
    /// </summary>
    public override void Deserialize(DataSerializer s)
    {
        base.Deserialize(s);
        m_typeInfo = DataStoreManager.GetRoadTypeInfo(s.ReadSharedString());
        m_type = (RoadType)s.ReadObject();
        m_segments = s.ReadObjectArray<RoadSegmentData>();
        m_lanes = s.ReadObjectArray<RoadLane>();

        m_length = s.ReadInt24();

        m_crossWalkState1 = s.ReadInt24();
        m_crossWalkState2 = s.ReadInt24();
        m_lightState = s.ReadInt8();

        if (s.partial)
        {
            // Reads the ID and then the inline object. A nonzero ID wins: the object is looked up
            // in the object manager, and a miss marks this road with the all-ones ID and logs a
            // conflict. With ID 0 the inline object is kept, which may be null.
            uint id = s.ReadUInt24();
            m_startJunction = (JunctionData)s.ReadObject();
            if (id != 0)
            {
                // The 'as' cast turns an object of the wrong type into null, which is then handled
                // like a missing object.
                m_startJunction = m_gameState.m_objectManager.GetObject(id) as JunctionData;
                if (m_startJunction == null)
                {
                    m_objectID = 0xffffffff;
                    AllaNia.Log(LogLevel.Network, "Conflicting action: startJunctionID not found!");
                }
            }
            id = s.ReadUInt24();
            m_endJunction = (JunctionData)s.ReadObject();
            if (id != 0)
            {
                m_endJunction = m_gameState.m_objectManager.GetObject(id) as JunctionData;
                if (m_endJunction == null)
                {
                    m_objectID = 0xffffffff;
                    AllaNia.Log(LogLevel.Network, "Conflicting action: endJunctionID not found!");
                }
            }
            id = s.ReadUInt24();
            m_originalRoad = (RoadData)s.ReadObject();
            if (id != 0)
            {
                m_originalRoad = m_gameState.m_objectManager.GetObject(id) as RoadData;
                if (m_originalRoad == null)
                {
                    m_objectID = 0xffffffff;
                    AllaNia.Log(LogLevel.Network, "Conflicting action: originalRoadID not found!");
                }
            }
            id = s.ReadUInt24();
            m_originalRoad2 = (RoadData)s.ReadObject();
            if (id != 0)
            {
                m_originalRoad2 = m_gameState.m_objectManager.GetObject(id) as RoadData;
                if (m_originalRoad2 == null)
                {
                    m_objectID = 0xffffffff;
                    AllaNia.Log(LogLevel.Network, "Conflicting action: originalRoad2ID not found!");
                }
            }
            id = s.ReadUInt24();
            m_placementData = (PlacementData)s.ReadObject();
            if (id != 0)
            {
                m_placementData = m_gameState.m_objectManager.GetObject(id) as PlacementData;
                if (m_placementData == null)
                {
                    m_objectID = 0xffffffff;
                    AllaNia.Log(LogLevel.Network, "Conflicting action: placementDataID not found!");
                }
            }
        }
        else
        {
            // Full streams carry every reference and path segment inline, in Serialize's order.
            m_startJunction = (JunctionData)s.ReadObject();
            m_endJunction = (JunctionData)s.ReadObject();
            m_originalRoad = (RoadData)s.ReadObject();
            m_originalRoad2 = (RoadData)s.ReadObject();
            m_placementData = (PlacementData)s.ReadObject();
            m_roadSegmentA = (RoadPathSegment)s.ReadObject();
            m_roadSegmentB = (RoadPathSegment)s.ReadObject();
            m_walkSegmentA = (RoadPathSegment)s.ReadObject();
            m_walkSegmentB = (RoadPathSegment)s.ReadObject();
        }
    }

    /// <summary>
    /// Runs after Deserialize to adjust what was read. Data older than the threshold format version
    /// predates the PrivateCars flag, so the road path segments of a road that allows private cars
    /// gain it, as OnAddToSimulation sets it on new segments.
    /// </summary>
    public override void AfterDeserialize(DataSerializer s)
    {
        base.AfterDeserialize(s);

        if (s.dataFormatVersion < 2013012300 && AllowPrivateCars())
        {
            if (m_roadSegmentA != null)
            {
                m_roadSegmentA.m_typeMask |= RoadPathSegment.PrivateCars;
            }
            if (m_roadSegmentB != null)
            {
                m_roadSegmentB.m_typeMask |= RoadPathSegment.PrivateCars;
            }
        }

        // After a full (non-partial) read, any reference whose target still has object ID 0 is set
        // to null, so only registered objects stay linked.
        if (!s.partial)
        {
            if (m_startJunction != null && m_startJunction.m_objectID == 0)
            {
                m_startJunction = null;
            }
            if (m_endJunction != null && m_endJunction.m_objectID == 0)
            {
                m_endJunction = null;
            }
            if (m_originalRoad != null && m_originalRoad.m_objectID == 0)
            {
                m_originalRoad = null;
            }
            if (m_originalRoad2 != null && m_originalRoad2.m_objectID == 0)
            {
                m_originalRoad2 = null;
            }
            if (m_placementData != null && m_placementData.m_objectID == 0)
            {
                m_placementData = null;
            }
        }
    }

    /// <summary>
    /// Decides whether this road's vehicle segments carry the PrivateCars flag. Only Road types
    /// that are not pedestrian streets qualify. With a bus lane, private cars need a direction that
    /// has more lanes than the bus and parking lanes take up.
    /// </summary>
    public bool AllowPrivateCars()
    {
        RoadType type = m_type;
        if (type == null)
        {
            return false;
        }
        if (type.m_type != RoadType.Type.Road)
        {
            return false;
        }
        if (type.m_pedestrianStreet)
        {
            return false;
        }
        if (type.m_busLane)
        {
            // Lanes held back on each side: 1 for the bus lane, 2 with a parking lane, and 3 on
            // one-way roads, where UpdateLaneData makes both outer lanes parking. Example: 2+2
            // lanes with bus and parking gives 2, and 2 > 2 fails, so no private cars; 4+0 gives
            // 3, and 4 > 3 allows them.
            int reservedLanes = 1;
            if (type.m_parkingLane)
            {
                reservedLanes = (type.m_laneCountA == 0 || type.m_laneCountB == 0) ? 3 : 2;
            }
            return (type.m_laneCountA > reservedLanes || type.m_laneCountB > reservedLanes);
        }
        return true;
    }

    /// <summary>
    /// Registers this road's path segments with the path manager. When both junctions are set, it
    /// builds vehicle segments (Road types that are not pedestrian streets) and walking segments
    /// (all Road types) from the neighbouring roads at each junction. It then adds tram and trolley
    /// segments for every lane and calls the base last.
    /// </summary>
    public override void OnAddToSimulation(UInt32 id)
    {
        if (m_startJunction != null && m_endJunction != null)
        {

            // Vehicle segments. At each junction, neighbours are collected in two passes, the
            // first to count and the second to fill exactly sized arrays, so both passes must
            // apply the same filters.
            if (m_type.m_type == RoadType.Type.Road && !m_type.m_pedestrianStreet)
            {
                int countA = 0;
                int countB = 0;
                int mainAngle = 0;
                // mainAngle is the angle recorded for this road in the junction's road list; if
                // the road is not found it stays 0. Neighbour angles are measured relative to it.
                for (int i = 0; i < m_startJunction.m_roads.Length; i++)
                {
                    if (m_startJunction.m_roads[i].m_road == this)
                    {
                        mainAngle = m_startJunction.m_roads[i].m_angle;
                    }
                }
                // Counts neighbours that are registered (nonzero object ID), are not pedestrian
                // streets, are of Road type, and are not within 16384 units of this road's angle.
                for (int i = 0; i < m_startJunction.m_roads.Length; i++)
                {
                    if (m_startJunction.m_roads[i].m_road == this)
                    {
                        continue;
                    }
                    // A neighbour with object ID 0 is not yet in the simulation, so it gives no
                    // segments.
                    if (m_startJunction.m_roads[i].m_road.m_objectID == 0)
                    {
                        continue;
                    }
                    if (m_startJunction.m_roads[i].m_road.m_type.m_pedestrianStreet)
                    {
                        continue;
                    }
                    if (m_startJunction.m_roads[i].m_road.m_type.m_type != RoadType.Type.Road)
                    {
                        continue;
                    }
                    // The difference is wrapped into -65536..65536, which makes 131072 a full turn
                    // and 16384 an eighth of it. Example: angles 120000 and 4000 differ by 116000,
                    // which wraps to -15072 and falls inside the excluded band.
                    int direction = m_startJunction.m_roads[i].m_angle - mainAngle;
                    if (direction < -65536)
                    {
                        direction += 131072;
                    }
                    if (direction > 65536)
                    {
                        direction -= 131072;
                    }
                    if (direction > -16384 && direction < 16384)
                    {
                        continue;
                    }
                    // At the start junction, neighbours with lanes entering the junction feed this
                    // road's A direction (sourceA), and neighbours with exit lanes receive its B
                    // traffic (sourceB).
                    if (m_startJunction.m_roads[i].m_enterLanes != 0)
                    {
                        countA++;
                    }
                    if (m_startJunction.m_roads[i].m_exitLanes != 0)
                    {
                        countB++;
                    }
                }
                // Second pass with identical filters; countA and countB are reset and reused as
                // fill positions.
                PathManager.Segment[] sourceA = new PathManager.Segment[countA];
                PathManager.Segment[] sourceB = new PathManager.Segment[countB];
                countA = 0;
                countB = 0;
                for (int i = 0; i < m_startJunction.m_roads.Length; i++)
                {
                    if (m_startJunction.m_roads[i].m_road == this)
                    {
                        continue;
                    }
                    if (m_startJunction.m_roads[i].m_road.m_objectID == 0)
                    {
                        continue;
                    }
                    if (m_startJunction.m_roads[i].m_road.m_type.m_pedestrianStreet)
                    {
                        continue;
                    }
                    if (m_startJunction.m_roads[i].m_road.m_type.m_type != RoadType.Type.Road)
                    {
                        continue;
                    }
                    int direction = m_startJunction.m_roads[i].m_angle - mainAngle;
                    if (direction < -65536)
                    {
                        direction += 131072;
                    }
                    if (direction > 65536)
                    {
                        direction -= 131072;
                    }
                    if (direction > -16384 && direction < 16384)
                    {
                        continue;
                    }
                    if (m_startJunction.m_roads[i].m_enterLanes != 0)
                    {
                        RoadData road = m_startJunction.m_roads[i].m_road;
                        // A neighbour that also starts at this junction flows into it on its B
                        // segment, and otherwise on its A segment. The opposite choice, just
                        // below, picks the segment that leaves the junction.
                        sourceA[countA++] = (road.m_startJunction == m_startJunction) ? road.m_roadSegmentB : road.m_roadSegmentA;
                    }
                    if (m_startJunction.m_roads[i].m_exitLanes != 0)
                    {
                        RoadData road = m_startJunction.m_roads[i].m_road;
                        sourceB[countB++] = (road.m_startJunction == m_startJunction) ? road.m_roadSegmentA : road.m_roadSegmentB;
                    }
                }

                // Same two passes at the end junction with the roles swapped: neighbours' exit
                // lanes receive A traffic (targetA), and their enter lanes feed B traffic
                // (targetB).
                countA = 0;
                countB = 0;
                mainAngle = 0;
                for (int i = 0; i < m_endJunction.m_roads.Length; i++)
                {
                    if (m_endJunction.m_roads[i].m_road == this)
                    {
                        mainAngle = m_endJunction.m_roads[i].m_angle;
                    }
                }
                for (int i = 0; i < m_endJunction.m_roads.Length; i++)
                {
                    if (m_endJunction.m_roads[i].m_road == this)
                    {
                        continue;
                    }
                    if (m_endJunction.m_roads[i].m_road.m_objectID == 0)
                    {
                        continue;
                    }
                    if (m_endJunction.m_roads[i].m_road.m_type.m_pedestrianStreet)
                    {
                        continue;
                    }
                    if (m_endJunction.m_roads[i].m_road.m_type.m_type != RoadType.Type.Road)
                    {
                        continue;
                    }
                    int direction = m_endJunction.m_roads[i].m_angle - mainAngle;
                    if (direction < -65536)
                    {
                        direction += 131072;
                    }
                    if (direction > 65536)
                    {
                        direction -= 131072;
                    }
                    if (direction > -16384 && direction < 16384)
                    {
                        continue;
                    }
                    if (m_endJunction.m_roads[i].m_exitLanes != 0)
                    {
                        countA++;
                    }
                    if (m_endJunction.m_roads[i].m_enterLanes != 0)
                    {
                        countB++;
                    }
                }
                PathManager.Segment[] targetA = new PathManager.Segment[countA];
                PathManager.Segment[] targetB = new PathManager.Segment[countB];
                countA = 0;
                countB = 0;
                for (int i = 0; i < m_endJunction.m_roads.Length; i++)
                {
                    if (m_endJunction.m_roads[i].m_road == this)
                    {
                        continue;
                    }
                    if (m_endJunction.m_roads[i].m_road.m_objectID == 0)
                    {
                        continue;
                    }
                    if (m_endJunction.m_roads[i].m_road.m_type.m_pedestrianStreet)
                    {
                        continue;
                    }
                    if (m_endJunction.m_roads[i].m_road.m_type.m_type != RoadType.Type.Road)
                    {
                        continue;
                    }
                    int direction = m_endJunction.m_roads[i].m_angle - mainAngle;
                    if (direction < -65536)
                    {
                        direction += 131072;
                    }
                    if (direction > 65536)
                    {
                        direction -= 131072;
                    }
                    if (direction > -16384 && direction < 16384)
                    {
                        continue;
                    }
                    if (m_endJunction.m_roads[i].m_exitLanes != 0)
                    {
                        RoadData road = m_endJunction.m_roads[i].m_road;
                        // A neighbour that ends at this junction leaves it on its B segment, and
                        // otherwise on its A segment.
                        targetA[countA++] = (road.m_endJunction == m_endJunction) ? road.m_roadSegmentB : road.m_roadSegmentA;
                    }
                    if (m_endJunction.m_roads[i].m_enterLanes != 0)
                    {
                        RoadData road = m_endJunction.m_roads[i].m_road;
                        targetB[countB++] = (road.m_endJunction == m_endJunction) ? road.m_roadSegmentA : road.m_roadSegmentB;
                    }
                }
                
                // Adds the distances from each junction centre to the road's end points, so the
                // path cost also covers the stretch inside the junctions.
                int roundAbout = FixedMath.VectorLength3D(m_startJunction.m_position - m_segments[0].m_v1) + FixedMath.VectorLength3D(m_endJunction.m_position - m_segments[m_segments.Length - 1].m_v4);
                // Example: m_length 40000 plus 8000 of junction distance gives 48000; an
                // expressway halves this to 24000, and a shoulder road scales it to 32000.
                uint length = (uint)(m_length + roundAbout);
                if (m_type.m_expressWay)
                {
                    length = length >> 1;
                }
                else if (m_type.m_shoulder)
                {
                    length = length * 2 / 3; // cheaper to jump on shoulder
                }
                // The flag is worked out once and applied to both directions.
                uint privateCarFlag = AllowPrivateCars() ? RoadPathSegment.PrivateCars : 0;
                if (m_type.m_laneCountA != 0)
                {
                    // The A segment covers lanes 0..A-1, runs from sourceA to targetA, and uses
                    // 100 minus the type quality as its cost weight; quality 80 gives 20.
                    m_roadSegmentA = new RoadPathSegment(RoadPathSegment.Forward | privateCarFlag, 0, m_type.m_laneCountA - 1, length, (uint)(100 - m_typeInfo.m_quality), 0, sourceA, targetA, this);
                }
                if (m_type.m_laneCountB != 0)
                {
                    // The B segment covers lanes A..A+B-1. Its sources are the roads entering at
                    // the end junction and its targets the roads leaving the start junction.
                    m_roadSegmentB = new RoadPathSegment(RoadPathSegment.Backward | privateCarFlag, m_type.m_laneCountA, m_type.m_laneCountA + m_type.m_laneCountB - 1, length, (uint)(100 - m_typeInfo.m_quality), 0, targetB, sourceB, this);
                }
                // The existing segments are queued together in one add action, on queue 1 for
                // Track types and 0 otherwise, matching OnRemoveFromSimulation.
                int count = 0;
                if (m_roadSegmentA != null)
                {
                    count++;
                }
                if (m_roadSegmentB != null)
                {
                    count++;
                }
                if (count != 0)
                {
                    PathManager.Segment[] segments = new PathManager.Segment[count];
                    count = 0;
                    if (m_roadSegmentA != null)
                    {
                        segments[count++] = m_roadSegmentA;
                    }
                    if (m_roadSegmentB != null)
                    {
                        segments[count++] = m_roadSegmentB;
                    }
                    m_gameState.m_pathManager.AddAction(m_type.m_type == RoadType.Type.Track ? 1 : 0, new PathManager.AddSegmentAction(segments));
                }
            }
            // Walking segments. Unlike the vehicle lists, these take every registered Road-type
            // road at the junction, including pedestrian streets and this road itself, with no
            // angle filter, and they use the neighbours' walk segments.
            if (m_type.m_type == RoadType.Type.Road)
            {
                int count = 0;
                for (int i = 0; i < m_startJunction.m_roads.Length; i++)
                {
                    if (m_startJunction.m_roads[i].m_road.m_objectID == 0)
                    {
                        continue;
                    }
                    if (m_startJunction.m_roads[i].m_road.m_type.m_type == RoadType.Type.Road)
                    {
                        count++;
                    }
                }
                // sourceA and sourceB get one entry per qualifying road, filled in the same loop,
                // so both arrays share a single count.
                PathManager.Segment[] sourceA = new PathManager.Segment[count];
                PathManager.Segment[] sourceB = new PathManager.Segment[count];
                count = 0;
                for (int i = 0; i < m_startJunction.m_roads.Length; i++)
                {
                    if (m_startJunction.m_roads[i].m_road.m_objectID == 0)
                    {
                        continue;
                    }
                    if (m_startJunction.m_roads[i].m_road.m_type.m_type == RoadType.Type.Road)
                    {
                        RoadData road = m_startJunction.m_roads[i].m_road;
                        // Same start-or-end test as for vehicles, applied to the walk segments.
                        sourceA[count] = (road.m_startJunction == m_startJunction) ? road.m_walkSegmentB : road.m_walkSegmentA;
                        sourceB[count] = (road.m_startJunction == m_startJunction) ? road.m_walkSegmentA : road.m_walkSegmentB;
                        count++;
                    }
                }
                count = 0;
                for (int i = 0; i < m_endJunction.m_roads.Length; i++)
                {
                    if (m_endJunction.m_roads[i].m_road.m_objectID == 0)
                    {
                        continue;
                    }
                    if (m_endJunction.m_roads[i].m_road.m_type.m_type == RoadType.Type.Road)
                    {
                        count++;
                    }
                }
                PathManager.Segment[] targetA = new PathManager.Segment[count];
                PathManager.Segment[] targetB = new PathManager.Segment[count];
                count = 0;
                for (int i = 0; i < m_endJunction.m_roads.Length; i++)
                {
                    if (m_endJunction.m_roads[i].m_road.m_objectID == 0)
                    {
                        continue;
                    }
                    if (m_endJunction.m_roads[i].m_road.m_type.m_type == RoadType.Type.Road)
                    {
                        RoadData road = m_endJunction.m_roads[i].m_road;
                        targetA[count] = (road.m_endJunction == m_endJunction) ? road.m_walkSegmentB : road.m_walkSegmentA;
                        targetB[count] = (road.m_endJunction == m_endJunction) ? road.m_walkSegmentA : road.m_walkSegmentB;
                        count++;
                    }
                }
                
                // For walking the cost scaling goes the other way: expressways double it and
                // shoulder roads multiply it by 3/2, so walking along them costs more than along
                // plain roads.
                int roundAbout = FixedMath.VectorLength3D(m_startJunction.m_position - m_segments[0].m_v1) + FixedMath.VectorLength3D(m_endJunction.m_position - m_segments[m_segments.Length - 1].m_v4);
                uint length = (uint)(m_length + roundAbout);
                if (m_type.m_expressWay)
                {
                    length = length * 2;
                }
                else if (m_type.m_shoulder)
                {
                    length = length * 3 / 2;
                }
                // The A walk segment sits on the sidewalk lane at Length-2 and the B walk segment
                // on the one at Length-1, matching UpdateLaneData's layout; both use the same cost
                // weight as the road.
                m_walkSegmentA = new RoadPathSegment(RoadPathSegment.Forward, m_lanes.Length - 2, m_lanes.Length - 2, length, (uint)(100 - m_typeInfo.m_quality), 0, sourceA, targetA, this);
                m_walkSegmentB = new RoadPathSegment(RoadPathSegment.Backward, m_lanes.Length - 1, m_lanes.Length - 1, length, (uint)(100 - m_typeInfo.m_quality), 0, targetB, sourceB, this);
                int segmentCount = 0;
                if (m_walkSegmentA != null)
                {
                    segmentCount++;
                }
                if (m_walkSegmentB != null)
                {
                    segmentCount++;
                }
                if (segmentCount != 0)
                {
                    PathManager.Segment[] segments = new PathManager.Segment[segmentCount];
                    segmentCount = 0;
                    if (m_walkSegmentA != null)
                    {
                        segments[segmentCount++] = m_walkSegmentA;
                    }
                    if (m_walkSegmentB != null)
                    {
                        segments[segmentCount++] = m_walkSegmentB;
                    }
                    // Walking segments go to queue 2.
                    m_gameState.m_pathManager.AddAction(2, new PathManager.AddSegmentAction(segments));
                }
            }
        }

        // A mask of -1 selects every lane. Both methods skip lanes that lack the tram or trolley
        // flag or that already have a segment. These calls run even when the junction checks above
        // fail.
        AddTrackSegments(-1);
        AddTrolleySegments(-1);

        // The base is called after this road's segments are queued.
        base.OnAddToSimulation(id);
    }

    /// <summary>
    /// Undoes OnAddToSimulation. Each pair of road or walk segments is queued for removal in one
    /// action, on the queue it was added to, after the segments' back-references to this road are
    /// cleared. The fields are then set to null, so a later add builds fresh segments.
    /// </summary>
    public override void OnRemoveFromSimulation()
    {
        int segmentCount = 0;
        if (m_roadSegmentA != null)
        {
            segmentCount++;
        }
        if (m_roadSegmentB != null)
        {
            segmentCount++;
        }
        if (segmentCount != 0)
        {
            PathManager.Segment[] roadSegments = new PathManager.Segment[segmentCount];
            segmentCount = 0;
            if (m_roadSegmentA != null)
            {
                roadSegments[segmentCount++] = m_roadSegmentA;
                m_roadSegmentA.m_road = null;
            }
            if (m_roadSegmentB != null)
            {
                roadSegments[segmentCount++] = m_roadSegmentB;
                m_roadSegmentB.m_road = null;
            }
            m_gameState.m_pathManager.AddAction(m_type.m_type == RoadType.Type.Track ? 1 : 0, new PathManager.RemoveSegmentAction(roadSegments));
            m_roadSegmentA = null;
            m_roadSegmentB = null;
        }
        segmentCount = 0;
        if (m_walkSegmentA != null)
        {
            segmentCount++;
        }
        if (m_walkSegmentB != null)
        {
            segmentCount++;
        }
        if (segmentCount != 0)
        {
            PathManager.Segment[] walkSegments = new PathManager.Segment[segmentCount];
            segmentCount = 0;
            if (m_walkSegmentA != null)
            {
                walkSegments[segmentCount++] = m_walkSegmentA;
                m_walkSegmentA.m_road = null;
            }
            if (m_walkSegmentB != null)
            {
                walkSegments[segmentCount++] = m_walkSegmentB;
                m_walkSegmentB.m_road = null;
            }
            m_gameState.m_pathManager.AddAction(2, new PathManager.RemoveSegmentAction(walkSegments));
            m_walkSegmentA = null;
            m_walkSegmentB = null;
        }

        // forceClearOwner set to true drops the tram and trolley owners of every lane, even on
        // lanes still flagged for trams or trolleys.
        RemoveTrackSegments(-1, true);
        RemoveTrolleySegments(-1, true);

        base.OnRemoveFromSimulation();
    }

    /// <summary>
    /// Queues removal, on queue 1, of the tram segments of lanes whose bits are set in lanesMask
    /// (bit i for lane i; -1 selects all). Counting first sizes the array exactly, and nothing is
    /// queued when no selected lane has a segment. Example: mask 5 (binary 101) touches only lanes
    /// 0 and 2.
    /// </summary>
    public void RemoveTrackSegments(int lanesMask, bool forceClearOwner)
    {
        int segmentCount = 0;
        for (int i = 0; i < m_lanes.Length; i++)
        {
            if ((lanesMask & (1 << i)) == 0)
            {
                continue;
            }
            if (m_lanes[i].m_tramSegment != null)
            {
                segmentCount++;
            }
        }
        if (segmentCount != 0)
        {
            PathManager.Segment[] segments = new PathManager.Segment[segmentCount];
            segmentCount = 0;
            for (int i = 0; i < m_lanes.Length; i++)
            {
                if ((lanesMask & (1 << i)) == 0)
                {
                    continue;
                }
                if (m_lanes[i].m_tramSegment != null)
                {
                    m_lanes[i].m_tramSegment.m_road = null;
                    segments[segmentCount++] = m_lanes[i].m_tramSegment;
                    m_lanes[i].m_tramSegment = null;
                    // The owner survives unless the lane no longer carries trams or the caller
                    // forces the clear. AddTrackSegments assigns the road owner only to lanes
                    // without one, so a kept owner carries over when the segment is rebuilt.
                    if ((m_lanes[i].m_typeMask & RoadLane.Trams) == 0 || forceClearOwner)
                    {
                        m_lanes[i].m_tramOwner = null;
                    }
                }
            }
            m_gameState.m_pathManager.AddAction(1, new PathManager.RemoveSegmentAction(segments));
        }
    }

    /// <summary>
    /// Same as RemoveTrackSegments for trolley segments, using the Trolleys flag and queue 4.
    /// </summary>
    public void RemoveTrolleySegments(int lanesMask, bool forceClearOwner)
    {
        int segmentCount = 0;
        for (int i = 0; i < m_lanes.Length; i++)
        {
            if ((lanesMask & (1 << i)) == 0)
            {
                continue;
            }
            if (m_lanes[i].m_trolleySegment != null)
            {
                segmentCount++;
            }
        }
        if (segmentCount != 0)
        {
            PathManager.Segment[] segments = new PathManager.Segment[segmentCount];
            segmentCount = 0;
            for (int i = 0; i < m_lanes.Length; i++)
            {
                if ((lanesMask & (1 << i)) == 0)
                {
                    continue;
                }
                if (m_lanes[i].m_trolleySegment != null)
                {
                    m_lanes[i].m_trolleySegment.m_road = null;
                    segments[segmentCount++] = m_lanes[i].m_trolleySegment;
                    m_lanes[i].m_trolleySegment = null;
                    if ((m_lanes[i].m_typeMask & RoadLane.Trolleys) == 0 || forceClearOwner)
                    {
                        m_lanes[i].m_trolleyOwner = null;
                    }
                }
            }
            m_gameState.m_pathManager.AddAction(4, new PathManager.RemoveSegmentAction(segments));
        }
    }

    /// <summary>
    /// Creates tram segments for each selected lane that has the Trams flag and no segment yet, and
    /// queues them in one add action on queue 1. Each new segment links forward to the lane's tram
    /// destinations and backward to lanes at its entry junction that list this lane as a tram
    /// destination. Only lanes that already have a segment are linked, so a segment created later
    /// is missing from these lists.
    /// </summary>
    public void AddTrackSegments(int lanesMask)
    {
        int segmentCount = 0;
        for (int i = 0; i < m_lanes.Length; i++)
        {
            if ((lanesMask & (1 << i)) == 0)
            {
                continue;
            }
            if ((m_lanes[i].m_tramSegment == null) && ((m_lanes[i].m_typeMask & RoadLane.Trams) != 0))
            {
                segmentCount++;
            }
        }
        if (segmentCount != 0)
        {
            // The junction distances are the same for every lane, so they are computed once. This
            // needs both junctions and at least one segment.
            int roundAbout = FixedMath.VectorLength3D(m_startJunction.m_position - m_segments[0].m_v1) + FixedMath.VectorLength3D(m_endJunction.m_position - m_segments[m_segments.Length - 1].m_v4);
            PathManager.Segment[] segments = new PathManager.Segment[segmentCount];
            segmentCount = 0;
            for (int i = 0; i < m_lanes.Length; i++)
            {
                if ((lanesMask & (1 << i)) == 0)
                {
                    continue;
                }
                if ((m_lanes[i].m_tramSegment == null) && ((m_lanes[i].m_typeMask & RoadLane.Trams) != 0))
                {
                    int connectionCount = 0;
                    // The first walk of the lane's destination list counts and the second fills;
                    // both apply the same test.
                    RoadLaneDestination destinations = m_lanes[i].m_destinations;
                    while (destinations != null)
                    {
                        if ((destinations.m_types & RoadLane.Trams) != 0 && destinations.m_road.m_lanes[destinations.m_lane].m_tramSegment != null)
                        {
                            connectionCount++;
                        }
                        destinations = destinations.m_next;
                    }
                    PathManager.Segment[] connectedTo = new PathManager.Segment[connectionCount];
                    connectionCount = 0;
                    destinations = m_lanes[i].m_destinations;
                    while (destinations != null)
                    {
                        if ((destinations.m_types & RoadLane.Trams) != 0 && destinations.m_road.m_lanes[destinations.m_lane].m_tramSegment != null)
                        {
                            connectedTo[connectionCount++] = destinations.m_road.m_lanes[destinations.m_lane].m_tramSegment;
                        }
                        destinations = destinations.m_next;
                    }
                    connectionCount = 0;
                    // Forward lanes begin at the start junction and backward lanes at the end
                    // junction, so incoming tram lanes are looked for there.
                    JunctionData junctionData = ((m_lanes[i].m_typeMask & RoadLane.Forward) != 0) ? m_startJunction : m_endJunction;
                    // Scans every lane of every road at that junction, this road included, for
                    // tram destinations that name this road and lane i.
                    for (int j = 0; j < junctionData.m_roads.Length; j++)
                    {
                        RoadData road = junctionData.m_roads[j].m_road;
                        for (int k = 0; k < road.m_lanes.Length; k++)
                        {
                            if (road.m_lanes[k].m_tramSegment != null)
                            {
                                destinations = road.m_lanes[k].m_destinations;
                                while (destinations != null)
                                {
                                    if ((destinations.m_types & RoadLane.Trams) != 0 && destinations.m_road == this && destinations.m_lane == i)
                                    {
                                        connectionCount++;
                                    }
                                    destinations = destinations.m_next;
                                }
                            }
                        }
                    }
                    PathManager.Segment[] connectedFrom = new PathManager.Segment[connectionCount];
                    connectionCount = 0;
                    for (int j = 0; j < junctionData.m_roads.Length; j++)
                    {
                        RoadData road = junctionData.m_roads[j].m_road;
                        for (int k = 0; k < road.m_lanes.Length; k++)
                        {
                            if (road.m_lanes[k].m_tramSegment != null)
                            {
                                destinations = road.m_lanes[k].m_destinations;
                                while (destinations != null)
                                {
                                    if ((destinations.m_types & RoadLane.Trams) != 0 && destinations.m_road == this && destinations.m_lane == i)
                                    {
                                        connectedFrom[connectionCount++] = road.m_lanes[k].m_tramSegment;
                                    }
                                    destinations = destinations.m_next;
                                }
                            }
                        }
                    }
                    // The segment direction follows the lane, and Track roads also flag the
                    // segment for trains.
                    uint flags = ((m_lanes[i].m_typeMask & RoadLane.Forward) != 0) ? RoadPathSegment.Forward : RoadPathSegment.Backward;
                    if (m_type.m_type == RoadType.Type.Track)
                    {
                        flags |= RoadPathSegment.Trains;
                    }
                    // The segment covers lane i only. Its cost length is the lane's own length
                    // plus the junction distances, and its weight is 100 minus quality.
                    m_lanes[i].m_tramSegment = new RoadPathSegment(flags, i, i, (uint)(m_lanes[i].m_length + roundAbout), (uint)(100 - m_typeInfo.m_quality), 0, connectedFrom, connectedTo, this);
                    // A lane that kept its owner through RemoveTrackSegments keeps it; otherwise
                    // the road's owner takes over.
                    if (m_lanes[i].m_tramOwner == null)
                    {
                        m_lanes[i].m_tramOwner = m_owner;
                    }
                    segments[segmentCount++] = m_lanes[i].m_tramSegment;
                }
            }
            m_gameState.m_pathManager.AddAction(1, new PathManager.AddSegmentAction(segments));
        }
    }

    /// <summary>
    /// Trolley counterpart of AddTrackSegments: the same linking through lane destinations and
    /// entry-junction lanes, using the Trolleys flag, with no train flag and queue 4.
    /// </summary>
    public void AddTrolleySegments(int lanesMask)
    {
        int segmentCount = 0;
        for (int i = 0; i < m_lanes.Length; i++)
        {
            if ((lanesMask & (1 << i)) == 0)
            {
                continue;
            }
            if ((m_lanes[i].m_trolleySegment == null) && ((m_lanes[i].m_typeMask & RoadLane.Trolleys) != 0))
            {
                segmentCount++;
            }
        }
        if (segmentCount != 0)
        {
            int roundAbout = FixedMath.VectorLength3D(m_startJunction.m_position - m_segments[0].m_v1) + FixedMath.VectorLength3D(m_endJunction.m_position - m_segments[m_segments.Length - 1].m_v4);
            PathManager.Segment[] segments = new PathManager.Segment[segmentCount];
            segmentCount = 0;
            for (int i = 0; i < m_lanes.Length; i++)
            {
                if ((lanesMask & (1 << i)) == 0)
                {
                    continue;
                }
                if ((m_lanes[i].m_trolleySegment == null) && ((m_lanes[i].m_typeMask & RoadLane.Trolleys) != 0))
                {
                    int connectionCount = 0;
                    RoadLaneDestination destinations = m_lanes[i].m_destinations;
                    while (destinations != null)
                    {
                        if ((destinations.m_types & RoadLane.Trolleys) != 0 && destinations.m_road.m_lanes[destinations.m_lane].m_trolleySegment != null)
                        {
                            connectionCount++;
                        }
                        destinations = destinations.m_next;
                    }
                    PathManager.Segment[] connectedTo = new PathManager.Segment[connectionCount];
                    connectionCount = 0;
                    destinations = m_lanes[i].m_destinations;
                    while (destinations != null)
                    {
                        if ((destinations.m_types & RoadLane.Trolleys) != 0 && destinations.m_road.m_lanes[destinations.m_lane].m_trolleySegment != null)
                        {
                            connectedTo[connectionCount++] = destinations.m_road.m_lanes[destinations.m_lane].m_trolleySegment;
                        }
                        destinations = destinations.m_next;
                    }
                    connectionCount = 0;
                    JunctionData junctionData = ((m_lanes[i].m_typeMask & RoadLane.Forward) != 0) ? m_startJunction : m_endJunction;
                    for (int j = 0; j < junctionData.m_roads.Length; j++)
                    {
                        RoadData road = junctionData.m_roads[j].m_road;
                        for (int k = 0; k < road.m_lanes.Length; k++)
                        {
                            if (road.m_lanes[k].m_trolleySegment != null)
                            {
                                destinations = road.m_lanes[k].m_destinations;
                                while (destinations != null)
                                {
                                    if ((destinations.m_types & RoadLane.Trolleys) != 0 && destinations.m_road == this && destinations.m_lane == i)
                                    {
                                        connectionCount++;
                                    }
                                    destinations = destinations.m_next;
                                }
                            }
                        }
                    }
                    PathManager.Segment[] connectedFrom = new PathManager.Segment[connectionCount];
                    connectionCount = 0;
                    for (int j = 0; j < junctionData.m_roads.Length; j++)
                    {
                        RoadData road = junctionData.m_roads[j].m_road;
                        for (int k = 0; k < road.m_lanes.Length; k++)
                        {
                            if (road.m_lanes[k].m_trolleySegment != null)
                            {
                                destinations = road.m_lanes[k].m_destinations;
                                while (destinations != null)
                                {
                                    if ((destinations.m_types & RoadLane.Trolleys) != 0 && destinations.m_road == this && destinations.m_lane == i)
                                    {
                                        connectedFrom[connectionCount++] = road.m_lanes[k].m_trolleySegment;
                                    }
                                    destinations = destinations.m_next;
                                }
                            }
                        }
                    }
                    uint flags = ((m_lanes[i].m_typeMask & RoadLane.Forward) != 0) ? RoadPathSegment.Forward : RoadPathSegment.Backward;
                    m_lanes[i].m_trolleySegment = new RoadPathSegment(flags, i, i, (uint)(m_lanes[i].m_length + roundAbout), (uint)(100 - m_typeInfo.m_quality), 0, connectedFrom, connectedTo, this);
                    if (m_lanes[i].m_trolleyOwner == null)
                    {
                        m_lanes[i].m_trolleyOwner = m_owner;
                    }
                    segments[segmentCount++] = m_lanes[i].m_trolleySegment;
                }
            }
            m_gameState.m_pathManager.AddAction(4, new PathManager.AddSegmentAction(segments));
        }
    }

    /**
     * This function calculates a bounding box around the entire road.
     */
    public override void UpdateBounds()
    {
        // With no segments, the old bounds and m_radius are left as they were.
        if (m_segments == null || m_segments.Length == 0)
        {
            return;
        }

        // Starts a new box and sets m_radius to half the type width (12288 gives 6144). Each
        // segment then computes its own bounds with that radius, and the results are merged.
        m_bounds = new FixedBounds3D(true);
        m_radius = m_type.GetWidth() >> 1;
        for (int i = 0; i < m_segments.Length; i++)
        {
            RoadSegmentData segment = m_segments[i];
            segment.UpdateBounds(m_radius);
            m_bounds.AddBounds(segment.m_bounds);
        }
    }

    /// <summary>
    /// Cheap road-wide box test first, then the per-segment boxes; returns true at the first
    /// segment box that overlaps.
    /// </summary>
    public override bool CheckBounds(FixedBounds3D bounds)
    {
        if (!m_bounds.Overlap(bounds) || m_segments == null)
        {
            return false;
        }
        for (int i = 0; i < m_segments.Length; i++)
        {
            RoadSegmentData segment = m_segments[i];
            if (segment.m_bounds.Overlap(bounds))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Layer of the prefab's game object, or 0 without type info.
    /// </summary>
    public override int GetLayer()
    {
        if (m_typeInfo != null)
        {
            return m_typeInfo.m_roadPrefab.gameObject.layer;
        }
        return 0;
    }

    /// <summary>
    /// Tracks get one localized label. Any other road gets a name derived only from its first
    /// control point: x XOR z, shifted right by 12, seeds the generator. That seed draws a street
    /// key with bound 115 and then a pattern key with bound 7, so the same start point always
    /// yields the same name. The pattern is a format string that receives the street name.
    /// </summary>
    public override string GetName()
    {
        if (m_type.m_type == RoadType.Type.Track)
        {
            return Locale.Get("GUI_ITEM_Track");
        }
        ulong seed = FixedMath.CalculateSeed((m_segments[0].m_v1.x ^ m_segments[0].m_v1.z) >> 12);
        string streetName = Locale.Get("NAME_STREET_" + FixedMath.Random(ref seed, 115));
        string pattern = Locale.Get("NAME_STREET_PATTERN_" + FixedMath.Random(ref seed, 7));
        return string.Format(pattern, streetName);
    }

    /// <summary>
    /// Base price from CalculateValue, raised by the share of bridge or tunnel bits across all
    /// segments. A bit set in both masks counts once, because the masks are combined before
    /// counting.
    /// </summary>
    public override long GetValue()
    {
        long value = CalculateValue(m_length);
        if (m_segments != null)
        {
            uint bridgeTunnelBits = 0;
            for (int i = 0; i < m_segments.Length; i++)
            {
                uint bridgeTunnelMask = m_segments[i].m_bridgeMask | m_segments[i].m_tunnelMask;
                if (bridgeTunnelMask != 0)
                {
                    bridgeTunnelBits += FixedMath.NumberOfSetBits(bridgeTunnelMask);
                }
            }
            if (bridgeTunnelBits != 0)
            {
                // Each segment contributes 32 bits. Example: 2 segments with 16 bits set in total
                // add value * 16 / 64, which is a quarter.
                value += value * bridgeTunnelBits / ((uint)m_segments.Length * 32);
            }
        }
        return value;
    }

    /// <summary>
    /// Sums a weight per lane and scales it by len / 1024. Car, pedestrian and train lanes cost 100
    /// times the type price (150 for bus lanes, 50 for parking), and tram and trolley flags add
    /// their own prices times 100. Sidewalks, and platforms without those flags, add nothing.
    /// Example: price 10, two regular lanes and len 10240 give 2000 * 10240 &gt;&gt; 10 = 20000.
    /// </summary>
    public long CalculateValue(int len)
    {
        long cost = 0;
        if (m_lanes != null)
        {
            for (int i = 0; i < m_lanes.Length; i++)
            {
                if ((m_lanes[i].m_typeMask & (RoadLane.Cars | RoadLane.Pedestrian | RoadLane.Trains)) != 0)
                {
                    if ((m_lanes[i].m_typeMask & RoadLane.BusLane) != 0)
                    {
                        cost += m_typeInfo.m_price * 150L;
                    }
                    else if ((m_lanes[i].m_typeMask & RoadLane.Parking) != 0)
                    {
                        cost += m_typeInfo.m_price * 50L;
                    }
                    else
                    {
                        cost += m_typeInfo.m_price * 100L;
                    }
                }
                if ((m_lanes[i].m_typeMask & RoadLane.Trams) != 0)
                {
                    cost += m_typeInfo.m_trackPrice * 100L;
                }
                if ((m_lanes[i].m_typeMask & RoadLane.Trolleys) != 0)
                {
                    cost += m_typeInfo.m_trolleyPrice * 100L;
                }
            }
        }
        return (cost * len) >> 10;
    }

    /// <summary>
    /// Applies the LOD division's visibility to a road added to the LOD manager (m_lod2RoadIndex
    /// not -1). A visible division recreates the map object. A hidden one returns the instance,
    /// first taking it out of the LOD manager if its current LOD is not 0.
    /// </summary>
    public override void UpdateDivisionVisible()
    {
        if (m_lod2RoadIndex == -1)
        {
            return;
        }
        if (m_divisionVisible >= 0)
        {
            CreateMapObject(false, false, false);
        }
        else if (m_gameState != null && m_mapObject != null)
        {
            RoadObject road = (RoadObject)m_mapObject;
            if (road.m_currentLod != 0)
            {
                m_gameState.m_lodManager.RemoveRoad(road);
                road.m_currentLod = 0;
            }
            road.DestroyInstance(m_gameState, m_typeInfo);
            m_mapObject = null;
        }
    }

    /// <summary>
    /// Tear-down order: the road leaves the LOD manager if it has an index; the instance leaves the
    /// manager if its LOD is not 0 and is then destroyed; the generated meshes are freed; and the
    /// base runs last.
    /// </summary>
    protected override void DestroyMapObject(bool recursiveCall, bool updateChildren)
    {
        if (m_gameState != null && m_lod2RoadIndex != -1)
        {
            m_gameState.m_lodManager.RemoveRoad(this);
        }
        if (m_gameState != null && m_mapObject != null)
        {
            RoadObject road = (RoadObject)m_mapObject;
            if (road.m_currentLod != 0)
            {
                m_gameState.m_lodManager.RemoveRoad(road);
                road.m_currentLod = 0;
            }
            road.DestroyInstance(m_gameState, m_typeInfo);
            m_mapObject = null;
        }
        if (m_generatedMeshes != null)
        {
            m_generatedMeshes.DestroyData();
            m_generatedMeshes = null;
        }
        base.DestroyMapObject(recursiveCall, updateChildren);
    }

    /// <summary>
    /// Transparent black while the light state is 0.
    /// </summary>
    public override Color GetLightColor()
    {
        return (m_lightState != 0) ? m_typeInfo.m_lightColor : new Color(0, 0, 0, 0);
    }

    /// <summary>
    /// Gets or updates the visual instance. For a registered road in a game state and shorter than
    /// 1 &lt;&lt; 18, visibility comes from a 32 x 32 division grid, and in a hidden division any
    /// instance is released. Otherwise an instance is taken from the pool, or instantiated directly
    /// outside a game state, placed at the bounds centre and given per-road material colours.
    /// </summary>
    protected override void CreateMapObject(bool enableCollider, bool recursiveCall, bool updateChildren)
    {
        if (m_gameState != null && m_objectID != 0 && m_length < (1 << 18))
        {
            if (m_lod2RoadIndex == -1)
            {
                // The bounds centre, offset by 1 << 22 and shifted right by 18, picks a grid cell
                // 1 << 18 wide, and the clamp keeps the index within 0..31. Example: a centre x of
                // 0 gives (0 + 4194304) >> 18 = 16.
                int mx = (m_bounds.minX + m_bounds.maxX >> 1) + (1 << 22) >> 18;
                int mz = (m_bounds.minZ + m_bounds.maxZ >> 1) + (1 << 22) >> 18;
                mx = Mathf.Clamp(mx, 0, 31);
                mz = Mathf.Clamp(mz, 0, 31);
                // Bit 0 of the cell's visibility maps to 1 (visible) or -1 (hidden). Only the
                // first call, before the road is added, reads the grid here; later calls go
                // through UpdateRoad.
                m_divisionVisible = (m_gameState.m_lodManager.m_buildingGroupVisibility[mz, mx] & 0x1) != 0 ? 1 : -1;
                m_gameState.m_lodManager.AddRoad(this);
            }
            else
            {
                m_gameState.m_lodManager.UpdateRoad(this);
            }
            if (m_divisionVisible == -1)
            {
                if (m_gameState != null && m_mapObject != null)
                {
                    RoadObject road = (RoadObject)m_mapObject;
                    if (road.m_currentLod != 0)
                    {
                        m_gameState.m_lodManager.RemoveRoad(road);
                        road.m_currentLod = 0;
                    }
                    road.DestroyInstance(m_gameState, m_typeInfo);
                    m_mapObject = null;
                }
                // A hidden road still runs the base before returning, just as the method does at
                // its end.
                base.CreateMapObject(enableCollider, recursiveCall, updateChildren);
                return;
            }
        }

        // Without type info no instance is made, and only the base runs.
        if (m_typeInfo != null)
        {
            if (m_mapObject == null)
            {
                bool isNew;
                if (m_gameState == null)
                {
                    // Outside a game state the prefab is instantiated directly and hung under the
                    // parent's map object, if there is one.
                    isNew = true;
                    m_mapObject = ((GameObject)UnityEngine.Object.Instantiate(m_typeInfo.m_roadPrefab.gameObject)).GetComponent<MapObject>();
                    if (m_parent != null && m_parent.m_mapObject != null)
                    {
                        m_mapObject.transform.parent = m_parent.m_mapObject.transform;
                    }
                }
                else
                {
                    // A pooled instance may be a reused one, and isNew reports a fresh one. Fresh
                    // instances are parented round-robin over 32 pool parents, with the index
                    // wrapping through & 31.
                    m_mapObject = m_gameState.m_instancePool.CreateInstance<RoadObject>(m_typeInfo.m_roadPrefab, out isNew);
                    if (!m_mapObject.renderer.enabled)
                    {
                        m_mapObject.SetVisible(m_gameState, true);
                    }
                    if (isNew)
                    {
                        m_mapObject.transform.parent = m_gameState.m_poolRoadObjects[m_gameState.m_nextRoadPoolIndex];
                        m_gameState.m_nextRoadPoolIndex = (m_gameState.m_nextRoadPoolIndex + 1) & 31;
                    }
                }
                m_mapObject.m_objectData = this;
                // Placed at the centre of the road's bounds.
                m_mapObject.transform.position = new FixedVector3D((m_bounds.minX + m_bounds.maxX) >> 1, (m_bounds.minY + m_bounds.maxY) >> 1, (m_bounds.minZ + m_bounds.maxZ) >> 1);
                if (isNew)
                {
                    RoadObject roadObject = (RoadObject)m_mapObject;
                    MeshRenderer meshRenderer = (MeshRenderer)roadObject.renderer;
                    // A fresh instance gets its own copies of the main and LOD materials, so the
                    // per-road colours set below do not change the prefab's shared material.
                    roadObject.m_mainMaterial = (Material)UnityEngine.Object.Instantiate(m_typeInfo.m_roadPrefab.renderer.sharedMaterial);
                    roadObject.m_lodMaterial = (Material)UnityEngine.Object.Instantiate(m_typeInfo.m_roadPrefab.m_lodMaterial);
                    meshRenderer.material = roadObject.m_mainMaterial;
                }
                RoadObject road = (RoadObject)m_mapObject;
                // The LOD offset is half the road length converted to float; then LOD 1 is
                // selected and the instance is registered with the LOD manager.
                road.m_lodOffset = FixedMath.FixedToFloat(m_length >> 1);
                road.SetCurrentLod(1);
                if (m_gameState != null)
                {
                    m_gameState.m_lodManager.AddRoad(road);
                }
            }
            else
            {
                // An existing instance is only moved to the current bounds centre, set to LOD 1
                // and updated in the LOD manager.
                RoadObject road = (RoadObject)m_mapObject;
                road.transform.position = new FixedVector3D((m_bounds.minX + m_bounds.maxX) >> 1, (m_bounds.minY + m_bounds.maxY) >> 1, (m_bounds.minZ + m_bounds.maxZ) >> 1);
                road.SetCurrentLod(1);
                if (m_gameState != null)
                {
                    m_gameState.m_lodManager.UpdateRoad(road);
                }
            }
            // Colours are set on every call, for new and reused instances alike, as long as the
            // main material exists.
            RoadObject mapObject = (RoadObject)m_mapObject;
            if (mapObject.m_mainMaterial != null)
            {
                // The overlay colour wins when its alpha exceeds 0.01; otherwise the data-view
                // colour is used. The light colour follows m_lightState, as in GetLightColor.
                mapObject.m_mainMaterial.SetColor("_EmissiveColor", m_overlayColor.a > 0.01f ? m_overlayColor : (Color)m_dataviewColor);
                mapObject.m_mainMaterial.SetColor("_LightColor", (m_lightState != 0) ? m_typeInfo.m_lightColor : new Color(0, 0, 0, 0));
                mapObject.m_lodMaterial.SetColor("_EmissiveColor", m_overlayColor.a > 0.01f ? m_overlayColor : (Color)m_dataviewColor);
                mapObject.m_lodMaterial.SetColor("_LightColor", (m_lightState != 0) ? m_typeInfo.m_lightColor : new Color(0, 0, 0, 0));
            }
        }
        base.CreateMapObject(enableCollider, recursiveCall, updateChildren);
    }

    /// <summary>
    /// Delegates to RoadObject, then refreshes the live instance, if there is one, with half the
    /// length as LOD offset and LOD 1.
    /// </summary>
    public override void FinalizeMesh()
    {
        RoadObject.FinalizeMesh(this);
        if (m_mapObject != null)
        {
            RoadObject road = (RoadObject)m_mapObject;
            road.m_lodOffset = FixedMath.FixedToFloat(m_length >> 1);
            road.SetCurrentLod(1);
        }
    }

    /// <summary>
    /// Same refresh after undoing the finalized mesh.
    /// </summary>
    public override void UnFinalizeMesh()
    {
        RoadObject.UnFinalizeMesh(this);
        if (m_mapObject != null)
        {
            RoadObject road = (RoadObject)m_mapObject;
            road.m_lodOffset = FixedMath.FixedToFloat(m_length >> 1);
            road.SetCurrentLod(1);
        }
    }

    /// <summary>
    /// Same refresh after generating the mesh.
    /// </summary>
    public override void GenerateMesh()
    {
        RoadObject.GenerateMesh(this);
        if (m_mapObject != null)
        {
            RoadObject road = (RoadObject)m_mapObject;
            road.m_lodOffset = FixedMath.FixedToFloat(m_length >> 1);
            road.SetCurrentLod(1);
        }
    }

    /// <summary>
    /// Default entry: wire poles are still placed when any lane carries trolleys.
    /// </summary>
    public override void GenerateChildren()
    {
        GenerateChildren(false);
    }

    /// <summary>
    /// Regenerates the props along the road as child PropData: lights and wire poles, parking
    /// meters, random props, traffic signs and bridge pillars, in that order, all drawn from one
    /// seed tied to the first control point. Generated children are hidden first. Each placement
    /// reuses a hidden child with the same prefab before creating a new one, and children still
    /// hidden at the end are unlinked. Children with m_generated -1 are left untouched throughout.
    /// </summary>
    public void GenerateChildren(bool trolleys)
    {
        // Tram-type roads get no generated children, and no cleanup either.
        if (m_type.m_type == RoadType.Type.Tram)
        {
            return;
        }
        if (m_segments == null || m_segments.Length == 0)
        {
            // With no geometry, an unregistered road drops its children through ClearChildren,
            // while a registered one keeps them.
            if (m_objectID == 0)
            {
                ClearChildren(true, false);
            }
            return;
        }
        // Retries TryEnter with the timeout until the monitor on this road is taken. The child
        // list is changed only under this lock, and the lock is released in finally before the
        // base runs.
        while (!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT))
        {
        }
        try
        {
            // Seeding from the first control point makes the prop variations and random choices
            // come out the same whenever the same geometry is regenerated.
            ulong seed = FixedMath.CalculateSeed((m_segments[0].m_v1.x ^ m_segments[0].m_v1.z) >> 12);
            ObjectData child = m_children;
            while (child != null)
            {
                ObjectData nextChild = child.m_nextChild;
                // Hide pass: registered generated children leave the object manager, and all
                // generated children become invisible, which makes them candidates for reuse
                // below.
                if (child.m_generated != -1)
                {
                    if (child.m_objectID != 0)
                    {
                        m_gameState.m_objectManager.RemoveObject(child);
                    }
                    child.m_visible = false;
                }
                child = nextChild;
            }
            int roadWidth = m_type.GetWidth();

            if (m_lanes != null)
            {
                for (int i = 0; i < m_lanes.Length; i++)
                {
                    // Any trolley lane turns trolleys on, whatever the caller passed.
                    if ((m_lanes[i].m_typeMask & RoadLane.Trolleys) != 0)
                    {
                        trolleys = true;
                    }
                }
            }

            PropObject streetLight = m_typeInfo.m_streetLight;
            PropObject tunnelLight = m_typeInfo.m_tunnelLight;
            PropObject wirePole = m_typeInfo.m_trolleyWirePole;
            // Lights and wire poles share one pass, which runs when at least one of the three
            // prefabs exists (wire poles count only on trolley roads).
            if (streetLight != null || tunnelLight != null || (wirePole != null && trolleys))
            {
                // A platform (divider) puts a single row of lights on the middle line.
                bool lightDivider = m_type.m_platformWidth != 0;
                // The spacing keeps the outer lights 1536 from each end. Example: length 40960 and
                // light distance 16384 give 3 lights, spacing (40960 - 3072) / 2 = 18944, and a
                // first distance of (40960 - 2 * 18944) >> 1 = 1536, so the lights stand at 1536,
                // 20480 and 39424. The shift applies after the subtraction.
                int lightCount = 1 + m_length / m_typeInfo.m_lightDistance;
                int spacing = (m_length - 3072) / Mathf.Max(1, lightCount - 1);
                int distance = m_length - (lightCount - 1) * spacing >> 1;
                int segmentIndex = 0;
                // Side offset from the centre line: 1024 past the inner edge of the right
                // (m_sidewalkWidthR) sidewalk, or 1024 beyond the half width on shoulder roads. On
                // bridges, shoulder roads use the half width minus 204 instead.
                int sideDistance = (!m_type.m_shoulder) ? (roadWidth / 2 - m_type.m_sidewalkWidthR + 1024) : (roadWidth / 2 + 1024);
                int bridgeSideDistance = (!m_type.m_shoulder) ? (roadWidth / 2 - m_type.m_sidewalkWidthR + 1024) : (roadWidth / 2 - 204);
                // One light row with a divider or when the road is narrower than the light
                // distance, and two otherwise. Trolleys raise the prop rows to 2, or to 3 with a
                // divider; the rows beyond the light rows are wire poles.
                int lightRows = (lightDivider || roadWidth < m_typeInfo.m_lightDistance) ? 1 : 2;
                int propRows = lightRows;
                if (trolleys)
                {
                    propRows = (lightDivider ? 3 : 2);
                }
                child = m_children;
                for (int i = 0; i < lightCount; i++)
                {
                    // Walks the distance along the segments. While the distance exceeds the
                    // current segment's length it moves on to the next segment, and at the last
                    // segment it is clamped to that segment's end. A zero-length segment ends the
                    // pass.
                    RoadSegmentData segment = m_segments[segmentIndex];
                    if (segment.m_length == 0)
                    {
                        break;
                    }
                    while (distance > segment.m_length)
                    {
                        if (segmentIndex < m_segments.Length - 1)
                        {
                            distance -= segment.m_length;
                            segmentIndex++;
                            segment = m_segments[segmentIndex];
                            if (segment.m_length == 0)
                            {
                                break;
                            }
                        }
                        else
                        {
                            distance = segment.m_length;
                        }
                    }
                    if (distance > segment.m_length)
                    {
                        break;
                    }
                    // Curve parameter on a 0..32768 scale; shifting it right by 10 gives the mask
                    // bit. Example: distance 1536 in a segment of length 8192 gives 6144, which is
                    // bit 6.
                    long bezierPos = (long)distance * 32768L / segment.m_length;
                    // The bridge and near-tunnel tests use the widened masks and the inside-tunnel
                    // test uses the narrowed one, so street lights stop a little before a tunnel
                    // while tunnel lights appear only well inside it.
                    bool onBridge = ((int)GetBridgeMask(segmentIndex) & (1 << (int)(bezierPos >> 10))) != 0;
                    bool insideTunnel = ((int)GetTunnelMask2(segmentIndex) & (1 << (int)(bezierPos >> 10))) != 0;
                    bool nearTunnel = ((int)GetTunnelMask(segmentIndex) & (1 << (int)(bezierPos >> 10))) != 0;
                    FixedVector3D tangent = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, bezierPos);
                    // Left normal of the tangent, scaled to the side offset. On bridges the
                    // narrower bridgeSideDistance is used so props stay on the deck.
                    FixedVector2D sideOffset = new FixedVector2D(tangent.z, -tangent.x);
                    FixedMath.Normalize2D(ref sideOffset, onBridge ? bridgeSideDistance : sideDistance);
                    // Prop heading: the side vector's angle plus 16384, a quarter of the 65536
                    // turn implied by the & 0xffff masks below.
                    int angle = 16384 + FixedMath.Atan2(sideOffset);
                    // A slot gets props when a tunnel light fits inside a tunnel, a street light
                    // fits away from tunnels, or a wire pole fits outside a tunnel.
                    if ((insideTunnel && tunnelLight != null) || (!nearTunnel && streetLight != null) || (!insideTunnel && trolleys && wirePole != null))
                    {
                        for (int j = 0; j < propRows; j++)
                        {
                            PropObject propObject;
                            // The middle row with a divider, and the light rows without one, use
                            // the tunnel or street light, falling back to the wire pole when that
                            // light is missing on a trolley road. The remaining rows are wire
                            // poles, which are left out inside tunnels.
                            if (lightDivider && j == propRows / 2)
                            {
                                PropObject baseProp = insideTunnel ? tunnelLight : streetLight;
                                if (baseProp == null && trolleys)
                                {
                                    baseProp = wirePole;
                                }
                                propObject = (PropObject)baseProp.GetVariation(ref seed);
                            }
                            else if (!lightDivider && j < lightRows)
                            {
                                PropObject baseProp = insideTunnel ? tunnelLight : streetLight;
                                if (baseProp == null && trolleys)
                                {
                                    baseProp = wirePole;
                                }
                                propObject = (PropObject)baseProp.GetVariation(ref seed);
                            }
                            else
                            {
                                if (insideTunnel)
                                {
                                    continue;
                                }
                                propObject = (PropObject)wirePole.GetVariation(ref seed);
                            }
                            // The reuse search starts from the head of the list and takes the
                            // first hidden, enabled, generated child with the same prefab
                            // variation. New children are pushed onto the head of m_children.
                            PropData propData = null;
                            child = m_children;
                            while (child != null)
                            {
                                if (child.m_generated != -1 && !child.m_visible && !child.m_disabled && child is PropData && ((PropData)child).m_prefabObject == propObject)
                                {
                                    propData = (PropData)child;
                                    child = child.m_nextChild;
                                    break;
                                }
                                child = child.m_nextChild;
                            }
                            if (propData == null)
                            {
                                // Fresh children are optional, share this road's owner and game
                                // state, and name it as their parent.
                                propData = (PropData)propObject.CreatePlacementData();
                                propData.m_gameState = m_gameState;
                                propData.m_owner = m_owner;
                                propData.m_parent = this;
                                propData.m_optional = true;
                                propData.m_nextChild = m_children;
                                m_children = propData;
                            }
                            // m_generated packs the segment index above 5 bits and the mask bit
                            // below, so OverlapObject can recover the segment with >> 5. Example:
                            // segment 2, bit 6 gives 70.
                            propData.m_generated = (segmentIndex << 5 | (int)(bezierPos >> 10));
                            propData.m_disabled = false;
                            propData.m_visible = true;
                            propData.m_position = FixedMath.BezierPosition3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, bezierPos);
                            // Inside a tunnel with two light rows, the pair stands at half the
                            // side offset on either side, both with the same heading.
                            if (insideTunnel && lightRows == 2)
                            {
                                if (j == 0)
                                {
                                    propData.m_position.x += sideOffset.x >> 1;
                                    propData.m_position.z += sideOffset.z >> 1;
                                }
                                else
                                {
                                    propData.m_position.x -= sideOffset.x >> 1;
                                    propData.m_position.z -= sideOffset.z >> 1;
                                }
                                propData.m_angle = (angle & 0xffff);
                            }
                            else if (insideTunnel || (lightDivider && j == propRows / 2))
                            {
                                propData.m_angle = (angle & 0xffff);
                            }
                            else if (j == 0)
                            {
                                propData.m_position.x += sideOffset.x;
                                propData.m_position.z += sideOffset.z;
                                propData.m_angle = (angle & 0xffff);
                            }
                            else
                            {
                                propData.m_position.x -= sideOffset.x;
                                propData.m_position.z -= sideOffset.z;
                                propData.m_angle = (angle + 32768 & 0xffff);
                            }
                            // Height: tunnel lights go up 4403; other props go up 280 unless the
                            // road has a shoulder or the prop stands on the middle divider.
                            if (insideTunnel)
                            {
                                propData.m_position.y += 4403;
                            }
                            else if (!lightDivider || j != propRows / 2)
                            {
                                if (!m_type.m_shoulder)
                                {
                                    propData.m_position.y += 280;
                                }
                            }
                            // Props are locked to the road except roadside props on shoulder roads
                            // that are outside tunnels and off bridges.
                            propData.m_lockedToParent = (insideTunnel || (lightDivider && j == propRows / 2) || (m_type.m_shoulder == false) || onBridge);
                            propData.m_activeState = (insideTunnel ? 2 : 1);
                            propData.UpdatePosition();
                            propData.UpdateBounds();
                            // Only a registered road registers its children with the object
                            // manager.
                            if (m_objectID != 0)
                            {
                                m_gameState.m_objectManager.AddObject(propData);
                            }
                        }
                    }
                    // Moves on to the next slot whether or not props were placed.
                    distance += spacing;
                }
            }

            // Parking meters are placed only on roads with a parking lane and no shoulder.
            PropObject parkingMeter = m_typeInfo.m_parkingMeter;
            if (parkingMeter != null && m_type.m_parkingLane && !m_type.m_shoulder)
            {
                // One meter when the road is longer than the light distance, plus one per 65536 of
                // length. Example: length 100000 with light distance 16384 gives 2 meters, spacing
                // (100000 - 3072) / 2 = 48464 and a first distance of 25768, so the meters stand
                // at 25768 and 74232.
                int meterCount = (m_length > m_typeInfo.m_lightDistance ? 1 : 0) + (m_length >> 16);
                int spacing = (m_length - 3072) / Mathf.Max(1, meterCount);
                int distance = m_length - (meterCount - 1) * spacing >> 1;
                int segmentIndex = 0;
                int sideDistance = (roadWidth >> 1) - 1024;
                // Both sides get meters on one-way roads with at least three A lanes, or when B
                // has two or more lanes; otherwise only the + side does.
                int sideCount = (((m_type.m_laneCountB == 0) && (m_type.m_laneCountA >= 3)) || (m_type.m_laneCountB >= 2)) ? 2 : 1;
                child = m_children;
                for (int i = 0; i < meterCount; i++)
                {
                    RoadSegmentData segment = m_segments[segmentIndex];
                    if (segment.m_length == 0)
                    {
                        break;
                    }
                    while (distance > segment.m_length)
                    {
                        if (segmentIndex < m_segments.Length - 1)
                        {
                            distance -= segment.m_length;
                            segmentIndex++;
                            segment = m_segments[segmentIndex];
                            if (segment.m_length == 0)
                            {
                                break;
                            }
                        }
                        else
                        {
                            distance = segment.m_length;
                        }
                    }
                    if (distance > segment.m_length)
                    {
                        break;
                    }
                    long bezierPos = (long)distance * 32768L / segment.m_length;
                    FixedVector3D tangent = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, bezierPos);
                    FixedVector2D sideOffset = new FixedVector2D(tangent.z, -tangent.x);
                    FixedMath.Normalize2D(ref sideOffset, sideDistance);
                    int angle = 16384 + FixedMath.Atan2(sideOffset);
                    // Slots alternate sides by parity. With a single side the odd slots are
                    // skipped, but they still advance the distance.
                    int sideIndex = i & 1;
                    if (sideIndex < sideCount)
                    {
                        PropObject propObject = (PropObject)parkingMeter.GetVariation(ref seed);
                        PropData propData = null;
                        child = m_children;
                        while (child != null)
                        {
                            if (child.m_generated != -1 && !child.m_visible && !child.m_disabled && child is PropData && ((PropData)child).m_prefabObject == propObject)
                            {
                                propData = (PropData)child;
                                child = child.m_nextChild;
                                break;
                            }
                            child = child.m_nextChild;
                        }
                        if (propData == null)
                        {
                            propData = (PropData)propObject.CreatePlacementData();
                            propData.m_gameState = m_gameState;
                            propData.m_owner = m_owner;
                            propData.m_parent = this;
                            propData.m_optional = true;
                            propData.m_nextChild = m_children;
                            m_children = propData;
                        }
                        propData.m_generated = (segmentIndex << 5 | (int)(bezierPos >> 10));
                        propData.m_disabled = false;
                        propData.m_visible = true;
                        propData.m_position = FixedMath.BezierPosition3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, bezierPos);
                        if (sideIndex == 0)
                        {
                            propData.m_position.x += sideOffset.x;
                            propData.m_position.z += sideOffset.z;
                            // Meters are turned a quarter turn from the side heading, in opposite
                            // senses on the two sides.
                            propData.m_angle = (angle + 16384 & 65535);
                        }
                        else
                        {
                            propData.m_position.x -= sideOffset.x;
                            propData.m_position.z -= sideOffset.z;
                            propData.m_angle = (angle - 16384 & 65535);
                        }
                        propData.m_position.y += 280;
                        propData.m_lockedToParent = true;
                        propData.UpdatePosition();
                        propData.UpdateBounds();
                        if (m_objectID != 0)
                        {
                            m_gameState.m_objectManager.AddObject(propData);
                        }
                    }
                    distance += spacing;
                }
            }
            // Random props are skipped on shoulder roads.
            PropObject randomProp = m_typeInfo.m_randomProp;
            if (randomProp != null && !m_type.m_shoulder)
            {
                // The base count, worked out as for meters, is replaced by a random draw bounded
                // by twice that count, so the number varies from road to road.
                int propCount = (m_length > m_typeInfo.m_lightDistance ? 1 : 0) + (m_length >> 16);
                if (propCount != 0)
                {
                    propCount = FixedMath.Random(ref seed, (uint)(propCount << 1));
                }
                int spacing = (m_length - 3072) / Mathf.Max(1, propCount);
                // The start distance is randomised, and a start below 1024 is replaced by 1024
                // plus a fresh draw.
                int distance = m_length - (propCount - 1) * FixedMath.Random(ref seed, (uint)(spacing << 1)) >> 1;
                if (distance < 1024)
                {
                    distance = 1024 + FixedMath.Random(ref seed, (uint)(spacing << 1));
                }
                int segmentIndex = 0;
                int sideDistance = (roadWidth >> 1) - 1024;
                child = m_children;
                for (int i = 0; i < propCount; i++)
                {
                    RoadSegmentData segment = m_segments[segmentIndex];
                    if (segment.m_length == 0)
                    {
                        break;
                    }
                    // Unlike lights and meters, this walk stops at the end of the last segment
                    // instead of clamping, so a prop slot past the end ends the pass.
                    while (distance > segment.m_length)
                    {
                        if (segmentIndex < m_segments.Length - 1)
                        {
                            distance -= segment.m_length;
                            segmentIndex++;
                            segment = m_segments[segmentIndex];
                            if (segment.m_length == 0)
                            {
                                break;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                    if (distance > segment.m_length)
                    {
                        break;
                    }
                    // A slot is used unless a draw with bound 3 returns 0. The draw happens for
                    // every slot, so the later draws follow the same sequence.
                    if (FixedMath.Random(ref seed, 3) != 0)
                    {
                        long bezierPos = (long)distance * 32768L / segment.m_length;
                        FixedVector3D tangent = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, bezierPos);
                        FixedVector2D sideOffset = new FixedVector2D(tangent.z, -tangent.x);
                        FixedMath.Normalize2D(ref sideOffset, sideDistance);
                        int angle = 16384 + FixedMath.Atan2(sideOffset);
                        PropObject propObject = (PropObject)randomProp.GetVariation(ref seed);
                        PropData propData = null;
                        child = m_children;
                        while (child != null)
                        {
                            if (child.m_generated != -1 && !child.m_visible && !child.m_disabled && child is PropData && ((PropData)child).m_prefabObject == propObject)
                            {
                                propData = (PropData)child;
                                child = child.m_nextChild;
                                break;
                            }
                            child = child.m_nextChild;
                        }
                        if (propData == null)
                        {
                            propData = (PropData)propObject.CreatePlacementData();
                            propData.m_gameState = m_gameState;
                            propData.m_owner = m_owner;
                            propData.m_parent = this;
                            propData.m_optional = true;
                            propData.m_nextChild = m_children;
                            m_children = propData;
                        }
                        propData.m_generated = (segmentIndex << 5 | (int)(bezierPos >> 10));
                        propData.m_disabled = false;
                        propData.m_visible = true;
                        propData.m_position = FixedMath.BezierPosition3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, bezierPos);
                        // The side alternates with slot parity, and the prop is turned a quarter
                        // turn like the meters.
                        if ((i & 1) == 0)
                        {
                            propData.m_position.x += sideOffset.x;
                            propData.m_position.z += sideOffset.z;
                            propData.m_angle = (angle + 16384 & 0xffff);
                        }
                        else
                        {
                            propData.m_position.x -= sideOffset.x;
                            propData.m_position.z -= sideOffset.z;
                            propData.m_angle = (angle - 16384 & 0xffff);
                        }
                        propData.m_position.y += 280;
                        propData.m_lockedToParent = true;
                        propData.UpdatePosition();
                        propData.UpdateBounds();
                        if (m_objectID != 0)
                        {
                            m_gameState.m_objectManager.AddObject(propData);
                        }
                    }
                    // The step to the next slot is random but at least 4096.
                    distance += Mathf.Max(4096, FixedMath.Random(ref seed, (uint)(spacing << 1)));
                }
            }
            // Traffic signs. Slot 0 is near the start junction and the last slot near the end
            // junction. A-side signs stand on the + side of the centre line and B-side signs on
            // the - side.
            TrafficSignSet trafficSigns = m_typeInfo.m_trafficSigns;
            // Casting to object makes this a plain reference test, bypassing any overloaded
            // inequality operator.
            if (
                (object)trafficSigns != null)
            {
                // Two more slots than lights. The spacing leaves a random margin drawn between
                // 4096 and 5120 and is centred like the lights. Example: length 32768 and light
                // distance 16384 give 4 slots.
                int slotCount = 2 + m_length / m_typeInfo.m_lightDistance;
                int spacing = (m_length - FixedMath.Random(ref seed, 4096, 5120)) / Mathf.Max(1, slotCount - 1);
                int distance = m_length - (slotCount - 1) * spacing >> 1;
                int segmentIndex = 0;
                // Signs stand 512 past the sidewalk edge rather than the lights' 1024; shoulder
                // roads on bridges use the same narrower offset as the lights.
                int sideDistance = (!m_type.m_shoulder) ? (roadWidth / 2 - m_type.m_sidewalkWidthR + 512) : (roadWidth / 2 + 512);
                int bridgeSideDistance = (!m_type.m_shoulder) ? (roadWidth / 2 - m_type.m_sidewalkWidthR + 512) : (roadWidth / 2 - 204);
                // Start-junction tallies, for B traffic arriving there on its way along the road.
                // This road and the roads it was made from are skipped.
                int startEntryRoads = 0;
                int startTracks = 0;
                int startLeftExits = 0;
                int endEntryRoads = 0;
                int endAheadExits = 0;
                int endMuchWiderRoads = 0;
                int endLeftExits = 0;
                int startRightExits = 0;
                int startAheadExits = 0;
                int startMuchWiderRoads = 0;
                int endWiderRoads = 0;
                int startWiderRoads = 0;
                int endRightExits = 0;
                int startRightNoEntry = 0;
                int endAheadNoEntry = 0;
                int endLeftNoEntry = 0;
                int startAheadNoEntry = 0;
                int endTracks = 0;
                int endRightNoEntry = 0;
                int endAheadNarrower = 0;
                int startLeftNoEntry = 0;
                int startAheadNarrower = 0;
                if (m_startJunction != null && m_startJunction.m_roads != null)
                {
                    for (int j = 0; j < m_startJunction.m_roads.Length; j++)
                    {
                        RoadData roadData = m_startJunction.m_roads[j].m_road;
                        if (roadData != this && roadData != m_originalRoad && roadData != m_originalRoad2)
                        {
                            if (roadData.m_type.m_type == RoadType.Type.Road)
                            {
                                // Entry roads are Road-type neighbours that are not pedestrian
                                // streets and have lanes entering the junction; they decide the
                                // no-motor-vehicle and forbidden-direction signs.
                                if (m_startJunction.m_roads[j].m_enterLanes != 0 && !roadData.m_type.m_pedestrianStreet)
                                {
                                    startEntryRoads++;
                                }
                                // Neighbours are classified by their position in the junction's
                                // cyclic road list. One directly before this road, with an angle
                                // gap (mod 131072) below 49152, counts as Right; one directly
                                // after it, under the same gap test, counts as Left; any other
                                // counts as Ahead. Each class splits into Exits and NoEntry,
                                // NoEntry being for no exit lanes or for pedestrian streets.
                                int nextIndex = (j + 1) % m_startJunction.m_roads.Length;
                                int prevIndex = (j + m_startJunction.m_roads.Length - 1) % m_startJunction.m_roads.Length;
                                if ((m_startJunction.m_roads[nextIndex].m_road == this || m_startJunction.m_roads[nextIndex].m_road == m_originalRoad || m_startJunction.m_roads[nextIndex].m_road == m_originalRoad2)
                                    && (m_startJunction.m_roads[nextIndex].m_angle - m_startJunction.m_roads[j].m_angle & 131071) < 49152)
                                {
                                    if (m_startJunction.m_roads[j].m_exitLanes == 0 || roadData.m_type.m_pedestrianStreet)
                                    {
                                        startRightNoEntry++;
                                    }
                                    else
                                    {
                                        startRightExits++;
                                    }
                                }
                                else if ((m_startJunction.m_roads[prevIndex].m_road == this || m_startJunction.m_roads[prevIndex].m_road == m_originalRoad || m_startJunction.m_roads[prevIndex].m_road == m_originalRoad2)
                                    && (m_startJunction.m_roads[j].m_angle - m_startJunction.m_roads[prevIndex].m_angle & 131071) < 49152)
                                {
                                    if (m_startJunction.m_roads[j].m_exitLanes == 0 || roadData.m_type.m_pedestrianStreet)
                                    {
                                        startLeftNoEntry++;
                                    }
                                    else
                                    {
                                        startLeftExits++;
                                    }
                                }
                                else if (m_startJunction.m_roads[j].m_exitLanes == 0 || roadData.m_type.m_pedestrianStreet)
                                {
                                    startAheadNoEntry++;
                                }
                                else
                                {
                                    // Narrower: an ahead exit with fewer lanes than this road's B
                                    // lane count.
                                    if (m_startJunction.m_roads[j].m_exitLanes < m_type.m_laneCountB)
                                    {
                                        startAheadNarrower++;
                                    }
                                    startAheadExits++;
                                }
                                // Wider: more lanes entering the junction than this road's B lane
                                // count; much wider: more than B + 1.
                                if (m_startJunction.m_roads[j].m_enterLanes > m_type.m_laneCountB)
                                {
                                    startWiderRoads++;
                                    if (m_startJunction.m_roads[j].m_enterLanes > m_type.m_laneCountB + 1)
                                    {
                                        startMuchWiderRoads++;
                                    }
                                }
                            }
                            else if (roadData.m_type.m_type == RoadType.Type.Track)
                            {
                                // Track neighbours are counted for the railway sign.
                                startTracks++;
                            }
                        }
                    }
                }
                // Same tally at the end junction, for traffic arriving there on the A lanes. The
                // neighbour tests are the same as at the start junction.
                if (m_endJunction != null && m_endJunction.m_roads != null)
                {
                    for (int j = 0; j < m_endJunction.m_roads.Length; j++)
                    {
                        RoadData roadData = m_endJunction.m_roads[j].m_road;
                        if (roadData != this && roadData != m_originalRoad && roadData != m_originalRoad2)
                        {
                            if (roadData.m_type.m_type == RoadType.Type.Road)
                            {
                                if (m_endJunction.m_roads[j].m_enterLanes != 0 && !roadData.m_type.m_pedestrianStreet)
                                {
                                    endEntryRoads++;
                                }
                                int nextIndex = (j + 1) % m_endJunction.m_roads.Length;
                                int prevIndex = (j + m_endJunction.m_roads.Length - 1) % m_endJunction.m_roads.Length;
                                if ((m_endJunction.m_roads[nextIndex].m_road == this || m_endJunction.m_roads[nextIndex].m_road == m_originalRoad || m_endJunction.m_roads[nextIndex].m_road == m_originalRoad2)
                                    && (m_endJunction.m_roads[nextIndex].m_angle - m_endJunction.m_roads[j].m_angle & 131071) < 49152)
                                {
                                    if (m_endJunction.m_roads[j].m_exitLanes == 0 || roadData.m_type.m_pedestrianStreet)
                                    {
                                        endRightNoEntry++;
                                    }
                                    else
                                    {
                                        endRightExits++;
                                    }
                                }
                                else if ((m_endJunction.m_roads[prevIndex].m_road == this || m_endJunction.m_roads[prevIndex].m_road == m_originalRoad || m_endJunction.m_roads[prevIndex].m_road == m_originalRoad2)
                                    && (m_endJunction.m_roads[j].m_angle - m_endJunction.m_roads[prevIndex].m_angle & 131071) < 49152)
                                {
                                    if (m_endJunction.m_roads[j].m_exitLanes == 0 || roadData.m_type.m_pedestrianStreet)
                                    {
                                        endLeftNoEntry++;
                                    }
                                    else
                                    {
                                        endLeftExits++;
                                    }
                                }
                                else if (m_endJunction.m_roads[j].m_exitLanes == 0 || roadData.m_type.m_pedestrianStreet)
                                {
                                    endAheadNoEntry++;
                                }
                                else
                                {
                                    if (m_endJunction.m_roads[j].m_exitLanes < m_type.m_laneCountA)
                                    {
                                        endAheadNarrower++;
                                    }
                                    endAheadExits++;
                                }
                                if (m_endJunction.m_roads[j].m_enterLanes > m_type.m_laneCountA)
                                {
                                    endWiderRoads++;
                                    if (m_endJunction.m_roads[j].m_enterLanes > m_type.m_laneCountA + 1)
                                    {
                                        endMuchWiderRoads++;
                                    }
                                }
                            }
                            else if (roadData.m_type.m_type == RoadType.Type.Track)
                            {
                                endTracks++;
                            }
                        }
                    }
                }
                child = m_children;
                // Slot walk like the random props': it stops at the end of the last segment.
                for (int i = 0; i < slotCount; i++)
                {
                    RoadSegmentData segment = m_segments[segmentIndex];
                    if (segment.m_length == 0)
                    {
                        break;
                    }
                    while (distance > segment.m_length)
                    {
                        if (segmentIndex < m_segments.Length - 1)
                        {
                            distance -= segment.m_length;
                            segmentIndex++;
                            segment = m_segments[segmentIndex];
                            if (segment.m_length == 0)
                            {
                                break;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                    if (distance > segment.m_length)
                    {
                        break;
                    }
                    // tunnelMask is the widened mask; it is compared below between neighbouring
                    // slots to find tunnel entrances.
                    long bezierPos = (long)distance * 32768L / segment.m_length;
                    uint tunnelMask = GetTunnelMask(segmentIndex);
                    FixedVector3D tangent = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, bezierPos);
                    PropObject signA = null;
                    PropObject signB = null;
                    // Only Road types get signs; other types just advance through the slots.
                    if (m_type.m_type == RoadType.Type.Road)
                    {
                        // First slot, A side, where the A lanes begin. Pedestrian streets with
                        // entering roads get no-motor-vehicles, parking roads get parking, and
                        // other roads without a shoulder get no-parking; one-way roads with three
                        // or more A lanes repeat the sign on the B side. A road without A lanes
                        // gets forbidden-direction when roads enter.
                        if (i == 0)
                        {
                            if (m_type.m_laneCountA != 0)
                            {
                                if (m_type.m_pedestrianStreet)
                                {
                                    if (startEntryRoads != 0)
                                    {
                                        signA = trafficSigns.m_noMotorVehicles;
                                    }
                                }
                                else if (m_type.m_parkingLane)
                                {
                                    signA = trafficSigns.m_parking;
                                    if (m_type.m_laneCountB == 0 && m_type.m_laneCountA >= 3)
                                    {
                                        signB = signA;
                                    }
                                }
                                else if (!m_type.m_shoulder)
                                {
                                    signA = trafficSigns.m_noParking;
                                    if (m_type.m_laneCountB == 0 && m_type.m_laneCountA >= 3)
                                    {
                                        signB = signA;
                                    }
                                }
                            }
                            else if (!m_type.m_pedestrianStreet && startEntryRoads != 0)
                            {
                                signA = trafficSigns.m_forbiddenDirection;
                            }
                            // First slot, B side, for B traffic reaching the start junction: the
                            // first matching rule wins. Example: no ahead exits, one ahead
                            // no-entry, one right exit and no left exit pick only-turn-right.
                            // Railway comes before every other rule when two tracks meet here.
                            if (m_type.m_laneCountB != 0 && !m_type.m_pedestrianStreet)
                            {
                                if (startTracks >= 2)
                                {
                                    signB = trafficSigns.m_railway;
                                }
                                else if (startAheadExits == 0 && startAheadNoEntry >= 1 && startRightExits >= 1 && startLeftExits == 0)
                                {
                                    signB = trafficSigns.m_onlyTurnRight;
                                }
                                else if (startAheadExits == 0 && startAheadNoEntry >= 1 && startLeftExits >= 1 && startRightExits == 0)
                                {
                                    signB = trafficSigns.m_onlyTurnLeft;
                                }
                                else if (startLeftNoEntry >= 1 && startRightExits >= 1)
                                {
                                    signB = trafficSigns.m_oneWayRight;
                                }
                                else if (startRightNoEntry >= 1 && startLeftExits >= 1)
                                {
                                    signB = trafficSigns.m_oneWayLeft;
                                }
                                else if (startAheadExits >= 1 && startLeftNoEntry >= 1 && startRightNoEntry >= 1)
                                {
                                    signB = trafficSigns.m_noTurning;
                                }
                                else if (startRightNoEntry >= 1)
                                {
                                    signB = trafficSigns.m_noTurningRight;
                                }
                                else if (startLeftNoEntry >= 1)
                                {
                                    signB = trafficSigns.m_noTurningLeft;
                                }
                                else if (startAheadNarrower == 1 && startAheadExits == 1 && startLeftExits == 0 && startRightExits == 0)
                                {
                                    signB = trafficSigns.m_narrowingRoad;
                                }
                                else if (startMuchWiderRoads >= 2 || (startWiderRoads >= 2 && startLeftExits >= 1 && startRightExits >= 1 && startAheadExits == 0))
                                {
                                    signB = trafficSigns.m_stop;
                                }
                                else if (startWiderRoads >= 2 || (startLeftExits >= 1 && startRightExits >= 1 && startAheadExits == 0))
                                {
                                    signB = trafficSigns.m_giveWay;
                                }
                                else if (m_type.m_platformWidth != 0)
                                {
                                    signB = trafficSigns.m_noTurningU;
                                }

                            }
                        }
                        else if (signB == null && m_type.m_laneCountB != 0)
                        {
                            long prevBezierPos = (long)Mathf.Clamp(distance - spacing, 0, segment.m_length - 1) * 32768L / segment.m_length;
                            FixedVector3D prevTangent = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, prevBezierPos);
                            if (((int)tunnelMask & (1 << (int)(bezierPos >> 10))) == 0 && ((int)tunnelMask & (1 << (int)(prevBezierPos >> 10))) != 0)
                            {
                                signB = trafficSigns.m_tunnel;
                            }
                            else
                            {
                                // Tangents are normalised to 65536. A y of 15000 or more at the
                                // previous slot after 14000 or less here means B traffic is about
                                // to descend, and the mirrored case means a climb. The gap between
                                // 14000 and 15000 demands a real change of slope.
                                FixedMath.Normalize3D(ref tangent, 65536);
                                FixedMath.Normalize3D(ref prevTangent, 65536);
                                if (tangent.y <= 14000 && prevTangent.y >= 15000)
                                {
                                    signB = trafficSigns.m_steepDecline;
                                }
                                else if (tangent.y >= -14000 && prevTangent.y <= -15000)
                                {
                                    signB = trafficSigns.m_steepClimb;
                                }
                            }
                            // Expressways with no other B sign: slot 1 shows traffic lights when
                            // the start junction has them, and the second-to-last slot shows a
                            // speed-limit-65 sign. With two or more B lanes the sign is repeated
                            // on the A side when that side is free.
                            if (signB == null && m_type.m_expressWay)
                            {
                                if (i == 1 && m_startJunction != null && m_startJunction.m_trafficLights != 0)
                                {
                                    signB = trafficSigns.m_trafficLights;
                                    if (m_type.m_laneCountB >= 2 && signA == null)
                                    {
                                        signA = signB;
                                    }
                                }
                                else if (i == slotCount - 2)
                                {
                                    signB = trafficSigns.m_speedLimit65;
                                    if (m_type.m_laneCountB >= 2 && signA == null)
                                    {
                                        signA = signB;
                                    }
                                }
                            }
                        }
                        // The last slot mirrors the first with A and B swapped, for the end
                        // junction. The B-side middle checks above have already run for this slot,
                        // and these rules overwrite signB when they match.
                        if (i == slotCount - 1)
                        {
                            if (m_type.m_laneCountB != 0)
                            {
                                if (m_type.m_pedestrianStreet)
                                {
                                    if (endEntryRoads != 0)
                                    {
                                        signB = trafficSigns.m_noMotorVehicles;
                                    }
                                }
                                else if (m_type.m_parkingLane)
                                {
                                    signB = trafficSigns.m_parking;
                                    if (m_type.m_laneCountA == 0 && m_type.m_laneCountB >= 3)
                                    {
                                        signA = signB;
                                    }
                                }
                                else if (!m_type.m_shoulder)
                                {
                                    signB = trafficSigns.m_noParking;
                                    if (m_type.m_laneCountA == 0 && m_type.m_laneCountB >= 3)
                                    {
                                        signA = signB;
                                    }
                                }
                            }
                            else if (!m_type.m_pedestrianStreet && endEntryRoads != 0)
                            {
                                signB = trafficSigns.m_forbiddenDirection;
                            }
                            // A traffic reaching the end junction: the same cascade as at the
                            // start, using the end tallies.
                            if (m_type.m_laneCountA != 0 && !m_type.m_pedestrianStreet)
                            {
                                if (endTracks >= 2)
                                {
                                    signA = trafficSigns.m_railway;
                                }
                                else if (endAheadExits == 0 && endAheadNoEntry >= 1 && endRightExits >= 1 && endLeftExits == 0)
                                {
                                    signA = trafficSigns.m_onlyTurnRight;
                                }
                                else if (endAheadExits == 0 && endAheadNoEntry >= 1 && endLeftExits >= 1 && endRightExits == 0)
                                {
                                    signA = trafficSigns.m_onlyTurnLeft;
                                }
                                else if (endLeftNoEntry >= 1 && endRightExits >= 1)
                                {
                                    signA = trafficSigns.m_oneWayRight;
                                }
                                else if (endRightNoEntry >= 1 && endLeftExits >= 1)
                                {
                                    signA = trafficSigns.m_oneWayLeft;
                                }
                                else if (endAheadExits >= 1 && endLeftNoEntry >= 1 && endRightNoEntry >= 1)
                                {
                                    signA = trafficSigns.m_noTurning;
                                }
                                else if (endRightNoEntry >= 1)
                                {
                                    signA = trafficSigns.m_noTurningRight;
                                }
                                else if (endLeftNoEntry >= 1)
                                {
                                    signA = trafficSigns.m_noTurningLeft;
                                }
                                else if (endAheadNarrower == 1 && endAheadExits == 1 && endLeftExits == 0 && endRightExits == 0)
                                {
                                    signA = trafficSigns.m_narrowingRoad;
                                }
                                else if (endMuchWiderRoads >= 2 || (endWiderRoads >= 2 && endLeftExits >= 1 && endRightExits >= 1 && endAheadExits == 0))
                                {
                                    signA = trafficSigns.m_stop;
                                }
                                else if (endWiderRoads >= 2 || (endLeftExits >= 1 && endRightExits >= 1 && endAheadExits == 0))
                                {
                                    signA = trafficSigns.m_giveWay;
                                }
                                else if (m_type.m_platformWidth != 0)
                                {
                                    signA = trafficSigns.m_noTurningU;
                                }
                            }
                        }
                        else if (signA == null && m_type.m_laneCountA != 0)
                        {
                            // The next position is clamped into the current segment, so across a
                            // segment boundary it is read at the segment's end.
                            long nextBezierPos = (long)Mathf.Clamp(distance + spacing, 0, segment.m_length - 1) * 32768L / segment.m_length;
                            FixedVector3D nextTangent = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, nextBezierPos);
                            if (((int)tunnelMask & (1 << (int)(bezierPos >> 10))) == 0 && ((int)tunnelMask & (1 << (int)(nextBezierPos >> 10))) != 0)
                            {
                                signA = trafficSigns.m_tunnel;
                            }
                            else
                            {
                                FixedMath.Normalize3D(ref tangent, 65536);
                                FixedMath.Normalize3D(ref nextTangent, 65536);
                                if (tangent.y <= 14000 && nextTangent.y >= 15000)
                                {
                                    signA = trafficSigns.m_steepClimb;
                                }
                                else if (tangent.y >= -14000 && nextTangent.y <= -15000)
                                {
                                    signA = trafficSigns.m_steepDecline;
                                }
                            }
                            // Expressway A signs: traffic lights at the second-to-last slot when
                            // the end junction has them, and speed limit 65 at slot 1, both
                            // repeated on the B side when there are two or more A lanes.
                            if (signA == null && m_type.m_expressWay)
                            {
                                if (i == slotCount - 2 && m_endJunction != null && m_endJunction.m_trafficLights != 0)
                                {
                                    signA = trafficSigns.m_trafficLights;
                                    if (m_type.m_laneCountA >= 2 && signB == null)
                                    {
                                        signB = signA;
                                    }
                                }
                                else if (i == 1)
                                {
                                    signA = trafficSigns.m_speedLimit65;
                                    if (m_type.m_laneCountA >= 2 && signB == null)
                                    {
                                        signB = signA;
                                    }
                                }
                            }
                        }
                    }
                    // Placement: j = 0 puts signA on the + side and j = 1 puts signB on the -
                    // side, each reusing a hidden child as the lights do.
                    if (signA != null || signB != null)
                    {
                        for (int j = 0; j < 2; j++)
                        {
                            PropObject sign = (j == 0) ? signA : signB;
                            if (sign == null)
                            {
                                continue;
                            }
                            // The bridge test for this slot selects the narrower offset for
                            // shoulder roads on bridges.
                            bool onBridge = ((int)GetBridgeMask(segmentIndex) & (1 << (int)(bezierPos >> 10))) != 0;
                            FixedVector2D sideOffset = new FixedVector2D(tangent.z, -tangent.x);
                            FixedMath.Normalize2D(ref sideOffset, onBridge ? bridgeSideDistance : sideDistance);
                            int angle = 16384 + FixedMath.Atan2(sideOffset);
                            PropObject propObject = (PropObject)sign.GetVariation(ref seed);
                            PropData propData = null;
                            child = m_children;
                            while (child != null)
                            {
                                if (child.m_generated != -1 && !child.m_visible && !child.m_disabled && child is PropData && ((PropData)child).m_prefabObject == propObject)
                                {
                                    propData = (PropData)child;
                                    child = child.m_nextChild;
                                    break;
                                }
                                child = child.m_nextChild;
                            }
                            if (propData == null)
                            {
                                propData = (PropData)propObject.CreatePlacementData();
                                propData.m_gameState = m_gameState;
                                propData.m_owner = m_owner;
                                propData.m_parent = this;
                                propData.m_optional = true;
                                propData.m_nextChild = m_children;
                                m_children = propData;
                            }
                            propData.m_generated = (segmentIndex << 5 | (int)(bezierPos >> 10));
                            propData.m_disabled = false;
                            propData.m_visible = true;
                            propData.m_position = FixedMath.BezierPosition3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, bezierPos);
                            if (j == 0)
                            {
                                propData.m_position.x += sideOffset.x;
                                propData.m_position.z += sideOffset.z;
                            }
                            else
                            {
                                propData.m_position.x -= sideOffset.x;
                                propData.m_position.z -= sideOffset.z;
                            }
                            // Each sign faces the traffic on its side. The A sign keeps the side
                            // heading when A lanes exist; the B sign turns half a turn unless the
                            // road has no B lanes. On one-way roads both signs therefore face the
                            // same way.
                            if ((j == 0 && m_type.m_laneCountA != 0) || (j == 1 && m_type.m_laneCountB == 0))
                            {
                                propData.m_angle = (angle & 0xffff);
                            }
                            else
                            {
                                propData.m_angle = (angle + 32768 & 0xffff);
                            }
                            // Signs are raised 280 except on shoulder roads.
                            if (!m_type.m_shoulder)
                            {
                                propData.m_position.y += 280;
                            }
                            propData.m_lockedToParent = true;
                            propData.UpdatePosition();
                            propData.UpdateBounds();
                            if (m_objectID != 0)
                            {
                                m_gameState.m_objectManager.AddObject(propData);
                            }
                        }
                    }
                    distance += spacing;
                }
            }
            
            // Bridge pillars. The scan walks every mask bit of the road, 32 per segment, and
            // starts a run at a bit that is set in the narrowed bridge mask and clear in the
            // widened tunnel mask. The run then extends over consecutive raw bridge bits, across
            // segment boundaries.
            PillarObject bridgePillar = m_typeInfo.m_bridgePillar;
            if (bridgePillar != null)
            {
                // Roads at least 11264 wide get two pillars per row, each a quarter of the width
                // from the centre line.
                int pillarsPerRow = (roadWidth >= 11264) ? 2 : 1;
                int bitIndex = 0;
                while (bitIndex < m_segments.Length << 5)
                {
                    RoadSegmentData segment = m_segments[bitIndex >> 5];
                    if ((GetBridgeMask2(bitIndex >> 5) & (1u << (bitIndex & 31))) == 0 || (GetTunnelMask(bitIndex >> 5) & (1u << (bitIndex & 31))) != 0)
                    {
                        bitIndex++;
                    }
                    else
                    {
                        int segmentIndex = bitIndex >> 5;
                        // runLength sums the run length in 1/32-segment units, and distance is the run's
                        // start distance within segment segmentIndex.
                        int runLength = segment.m_length >> 5;
                        int distance = (bitIndex & 31) * runLength;
                        // After the run, bitIndex points at the first bit outside it, so the outer
                        // loop resumes there.
                        while ((bitIndex = bitIndex + 1) < m_segments.Length << 5)
                        {
                            segment = m_segments[bitIndex >> 5];
                            if ((segment.m_bridgeMask & (1u << (bitIndex & 31))) == 0)
                            {
                                break;
                            }
                            runLength += segment.m_length >> 5;
                        }
                        // Pillars are centred in the run with 3072 left clear at each end.
                        // Example: bits of a 65536-long segment are 2048 each, so a 10-bit run is
                        // 20480; a pillar distance of 8192 gives 3 pillars, spacing (20480 - 6144)
                        // / 2 = 7168 and an added start of 3072, placing them 3072, 10240 and
                        // 17408 into the run.
                        int pillarCount = 1 + runLength / m_typeInfo.m_pillarDistance;
                        int spacing = (runLength - 6144) / Mathf.Max(1, pillarCount - 1);
                        distance += runLength - (pillarCount - 1) * spacing >> 1;
                        for (int i = 0; i < pillarCount; i++)
                        {
                            segment = m_segments[segmentIndex];
                            if (segment.m_length == 0)
                            {
                                break;
                            }
                            // Same walk as the lights, clamping at the last segment's end.
                            while (distance > segment.m_length)
                            {
                                if (segmentIndex < m_segments.Length - 1)
                                {
                                    distance -= segment.m_length;
                                    segmentIndex++;
                                    segment = m_segments[segmentIndex];
                                    if (segment.m_length == 0)
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    distance = segment.m_length;
                                }
                            }
                            if (distance > segment.m_length)
                            {
                                break;
                            }
                            long bezierPos = (long)distance * 32768L / segment.m_length;
                            FixedVector3D tangent = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, bezierPos);
                            FixedVector2D sideOffset = new FixedVector2D(tangent.z, -tangent.x);
                            FixedMath.Normalize2D(ref sideOffset, roadWidth >> 2);
                            int angle = 16384 + FixedMath.Atan2(sideOffset);
                            // With two pillars per row, j = 0 stands on the + side and j = 1 on
                            // the - side; a single pillar stands on the centre line.
                            for (int j = 0; j < pillarsPerRow; j++)
                            {
                                PillarObject pillarObject = (PillarObject)bridgePillar.GetVariation(ref seed);
                                PropData propData = null;
                                child = m_children;
                                while (child != null)
                                {
                                    if (child.m_generated != -1 && !child.m_visible && !child.m_disabled && child is PropData && ((PropData)child).m_prefabObject == pillarObject)
                                    {
                                        propData = (PropData)child;
                                        child = child.m_nextChild;
                                        break;
                                    }
                                    child = child.m_nextChild;
                                }
                                if (propData == null)
                                {
                                    propData = (PropData)pillarObject.CreatePlacementData();
                                    propData.m_gameState = m_gameState;
                                    propData.m_owner = m_owner;
                                    propData.m_parent = this;
                                    propData.m_optional = true;
                                    propData.m_nextChild = m_children;
                                    m_children = propData;
                                }
                                propData.m_generated = (segmentIndex << 5 | (int)(bezierPos >> 10));
                                propData.m_disabled = false;
                                propData.m_visible = true;
                                propData.m_position = FixedMath.BezierPosition3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, bezierPos);
                                if (pillarsPerRow >= 2)
                                {
                                    if (j == 0)
                                    {
                                        propData.m_position.x += sideOffset.x;
                                        propData.m_position.z += sideOffset.z;
                                    }
                                    else
                                    {
                                        propData.m_position.x -= sideOffset.x;
                                        propData.m_position.z -= sideOffset.z;
                                    }
                                }
                                // Pillars sit 1536 below the road curve, facing the side heading,
                                // and are locked to the road.
                                propData.m_position.y -= 1536;
                                propData.m_angle = (angle & 0xffff);
                                propData.m_lockedToParent = true;
                                propData.UpdatePosition();
                                propData.UpdateBounds();
                                if (m_objectID != 0)
                                {
                                    m_gameState.m_objectManager.AddObject(propData);
                                }
                            }
                            distance += spacing;
                        }
                    }
                }
            }
            // Sweep: generated children still hidden were not reused, so they are unlinked from
            // the list, lose their parent and are handed to AddUpdatedObject. prev tracks the last
            // kept child so the list can be relinked around removed ones.
            child = m_children;
            ObjectData prev = null;
            while (child != null)
            {
                ObjectData nextChild = child.m_nextChild;
                if (child.m_generated != -1 && !child.m_visible && !child.m_disabled)
                {
                    m_gameState.AddUpdatedObject(child, false);
                    child.m_nextChild = null;
                    child.m_parent = null;
                    if (prev != null)
                    {
                        prev.m_nextChild = nextChild;
                    }
                    else
                    {
                        m_children = nextChild;
                    }
                }
                else
                {
                    prev = child;
                }
                child = nextChild;
            }
        }
        finally
        {
            // The lock is released before the base method is called.
            Monitor.Exit(this);
        }
        base.GenerateChildren();
    }

    /// <summary>
    /// Per-tick update: switches the street lights by simulation hour and records traffic density
    /// for the history and the data view.
    /// </summary>
    public override void SimulationTick(uint frame, ref ulong seed)
    {
        DateTime simulationTime = m_gameState.m_simulationTime;
        // Example: hour 22 or hour 3 gives 2, and hour 12 gives 0. Only a change queues this road
        // through AddUpdatedObject.
        int lightState = ((simulationTime.Hour < 5 || simulationTime.Hour >= 21) ? 2 : 0);
        if (lightState != m_lightState)
        {
            m_lightState = lightState;
            m_gameState.AddUpdatedObject(this, false);
        }
        int reservedSpace = 0;
        int laneLength = 0;
        // Only vehicle lanes (trains, trams, trolleys, cars) that are not parking lanes count.
        for (int i = 0; i < m_lanes.Length; i++)
        {
            int typeMask = m_lanes[i].m_typeMask;
            if ((typeMask & (RoadLane.Trains | RoadLane.Trams | RoadLane.Trolleys | RoadLane.Cars)) != 0 && (typeMask & RoadLane.Parking) == 0)
            {
                // Density compares reserved space, doubled, with total lane length over
                // non-parking vehicle lanes. Length is kept non-zero for the division. The value
                // is capped at densityDivider, and both values are recorded for history and map colouring.
                reservedSpace += m_lanes[i].m_reservedSpace << 1;
                laneLength += m_lanes[i].m_length;
            }
        }
        if (laneLength == 0)
        {
            laneLength = 1;
        }
        // Below the cap, density / densityDivider works out to exactly the doubled reserved space
        // over the lane length. Example: 2000 over 64000 gives a divider of 2000 + 2000 = 4000 and
        // a density of 2000 * 4000 / 64000 = 125, which is 1/32. The ratio reaches 1 once reserved
        // space equals lane length.
        int densityDivider = reservedSpace + (laneLength >> 5);
        int density = Mathf.Min(densityDivider, (int)(((long)reservedSpace * ((long)reservedSpace + (laneLength >> 5))) / laneLength));
        m_trafficDensity.SetData(density, densityDivider, m_gameState.m_frameTimeSpan * 256L);
        if (m_gameState.m_dataManager != null)
        {
            DataViewStateUpdated(m_gameState.m_dataManager.m_dataviewState, m_gameState.m_dataManager.m_dataviewGroup, m_gameState.m_dataManager.m_dataviewGroup2, m_gameState.m_dataManager.m_dataviewGroup3, m_gameState.m_dataManager.m_dataviewTime, m_gameState.m_dataManager.m_dataviewCompany);
            DataManager dataManager = m_gameState.m_dataManager;
            if (dataManager != null)
            {
                DataViewStateUpdated(dataManager.m_dataviewState, dataManager.m_dataviewGroup, dataManager.m_dataviewGroup2, dataManager.m_dataviewGroup3, dataManager.m_dataviewTime, dataManager.m_dataviewCompany);
                // History is stored under "traffic-density" and split into Track and Road by type,
                // with both values shifted right by 5.
                HistoryData historyData = dataManager.GetHistoryData("traffic-density", true);
                historyData.AddData(m_typeInfo.m_type.m_type == RoadType.Type.Track ? "Track" : "Road", density >> 5, densityDivider >> 5);
            }
        }
    }

    /// <summary>
    /// Every road reports the urban ambient area.
    /// </summary>
    public override AmbientManager.AreaType GetAreaType()
    {
        return AmbientManager.AreaType.Urban;
    }

    /// <summary>
    /// Number of sub-steps for one segment, used by the LOD and terrain code. A length term gives
    /// (chord / 10 &gt;&gt; 10) + 1 steps. A curvature term, near 0 for straight segments and
    /// capped at 24, grows as either end tangent turns away from the chord. The larger term wins.
    /// Example: a straight segment with chord 51200 gives 5120 &gt;&gt; 10 = 5, so 6 steps.
    /// </summary>
    public static int CalculateSubSegmentCounts(RoadSegmentData segment)
    {
        FixedVector3D fixedVector3D = segment.m_v4 - segment.m_v1;
        FixedVector3D fixedVector3D2 = segment.m_v2 - segment.m_v1;
        FixedMath.Normalize3D(ref fixedVector3D2, 1024);
        FixedVector3D fixedVector3D3 = segment.m_v4 - segment.m_v3;
        FixedMath.Normalize3D(ref fixedVector3D3, 1024);
        FixedVector3D v = fixedVector3D;
        FixedMath.Normalize3D(ref v, 1024);
        // (chord + 5) / 10 rounds chord / 10 to the nearest integer.
        int num = (FixedMath.VectorLength3D(fixedVector3D) + 5) / 10;
        // Dot products of vectors of length 1024 give 1048576 when an end tangent is parallel to
        // the chord and less as it bends; the smaller of the two ends decides.
        int num2 = Mathf.Min(fixedVector3D2.x * v.x + fixedVector3D2.y * v.y + fixedVector3D2.z * v.z, fixedVector3D3.x * v.x + fixedVector3D3.y * v.y + fixedVector3D3.z * v.z);
        // Curvature term: the bend, 1048576 minus the dot, passes through two square roots and is
        // then scaled by 15 plus the rounded length term.
        num2 = FixedMath.Sqrt(FixedMath.Sqrt(Mathf.Max(0, 1048576 - num2)) << 10) * (15 + (num + 512 >> 10)) >> 10;
        return Mathf.Max(Mathf.Min(num2, 24), (num >> 10) + 1);
    }

    /// <summary>
    /// Adds to the running vertex and index counts exactly what GenerateLODdata will write for this
    /// road, and reports whether any segment has bridge or tunnel bits; the two methods must stay
    /// in step. Steps per segment are half the sub-segment count, rounded up.
    /// </summary>
    public override void CalculateLODsize(ref int vertexCount, ref int triangleCount, out bool bridge, out bool tunnel)
    {
        bridge = false;
        tunnel = false;
        if (m_segments == null || m_segments.Length == 0)
        {
            return;
        }

        int stepCount = 0;
        for (int i = 0; i < m_segments.Length; i++)
        {
            RoadSegmentData segment = m_segments[i];
            stepCount += ((CalculateSubSegmentCounts(segment) + 1) >> 1);
            if (segment.m_bridgeMask != 0)
            {
                bridge = true;
            }
            if (segment.m_tunnelMask != 0)
            {
                tunnel = true;
            }
        }
        int pillarCount = 0;
        if (m_typeInfo.m_bridgePillar != null)
        {
            // Pillars are counted under the same lock that GenerateChildren holds while it changes
            // the child list.
            while (!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT))
            {
            }
            try
            {
                for (ObjectData objectData = m_children; objectData != null; objectData = objectData.m_nextChild)
                {
                    if (objectData is PillarData && objectData.m_visible && !objectData.m_disabled)
                    {
                        pillarCount += 1;
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
        // One vertex pair per step plus the starting pair, and 6 indices (two triangles) per step.
        // A bridge triples the vertices and adds 18 indices per step. Each pillar adds 8 vertices
        // and 24 indices. Example: sub-segment counts 6 and 20 give 3 + 10 = 13 steps, 28 vertices
        // and 78 indices, plus 84 and 234 more with a bridge.
        vertexCount += stepCount + 1 << 1;
        triangleCount += stepCount * 6;
        if (bridge)
        {
            vertexCount += (stepCount + 1 << 1) * 3;
            triangleCount += stepCount * 18;
        }
        vertexCount += pillarCount << 3;
        triangleCount += pillarCount * 24;
    }

    /// <summary>
    /// Writes this road's LOD strip into the caller's arrays at vertexOffset and triangleOffset and
    /// advances both, by the amounts CalculateLODsize reports. Positions go through matrix. uvs
    /// pick a texture strip by road kind, and uvs1 carry u on the road surface with 0 or 1 for the
    /// + or - edge, and (-1, 0) on bridge and pillar faces.
    /// </summary>
    public override void GenerateLODdata(Vector3[] vertices, Vector3[] normals, Vector2[] uvs, Vector2[] uvs1, int[] triangles, Matrix4x4 matrix, float u, ref int vertexOffset, ref int triangleOffset)
    {
        if (m_segments == null || m_segments.Length == 0)
        {
            return;
        }

        // The road surface is lifted 0.1, and bridge faces reach 2 below the curve.
        Vector3 topOffset = new Vector3(0, 0.1f, 0);
        Vector3 bottomOffset = new Vector3(0, -2f, 0);
        float textureU = 0;
        float halfWidth = FixedMath.FixedToFloat(m_type.GetWidth()) * 0.5f;
        float rightEdgeV = 0;
        float leftEdgeV = 0;
        // V bounds of the strip, in texel rows over 512: fixed rows for tracks and shoulder roads,
        // a table by A lane count for divided roads, and rows centred on 132 (pedestrian) or 458
        // (other roads) with a half height taken from the width per lane.
        if (m_type.m_type == RoadType.Type.Track)
        {
            rightEdgeV = 0.34375f;
            leftEdgeV = 0.296875f;
        }
        else if (m_type.m_pedestrianStreet)
        {
            // Example: halfWidth 6 on a 1+1 pedestrian street gives 6 / 3 * 4 = 8 texels either
            // side of row 132.
            float scaledLaneCount = (float)(m_type.m_laneCountA + m_type.m_laneCountB) * 1.5f;
            float halfWidthTexels = halfWidth / scaledLaneCount * 4f;
            rightEdgeV = (132f + halfWidthTexels) / 512f;
            leftEdgeV = (132f - halfWidthTexels) / 512f;
        }
        else if (m_type.m_platformWidth != 0)
        {
            if (m_type.m_shoulder)
            {
                rightEdgeV = (208f + halfWidth) / 512f;
                leftEdgeV = (208f - halfWidth) / 512f;
            }
            else
            {
                // Lane counts outside 1..5 leave both bounds at 0.
                switch (m_type.m_laneCountA)
                {
                    case 1:
                        rightEdgeV = 0.7890625f;
                        leftEdgeV = 0.74609375f;
                        break;
                    case 2:
                        rightEdgeV = 0.74609375f;
                        leftEdgeV = 0.69140625f;
                        break;
                    case 3:
                        rightEdgeV = 0.69140625f;
                        leftEdgeV = 0.625f;
                        break;
                    case 4:
                        rightEdgeV = 0.625f;
                        leftEdgeV = 0.546875f;
                        break;
                    case 5:
                        rightEdgeV = 0.546875f;
                        leftEdgeV = 0.45703125f;
                        break;
                }
            }
        }
        else if (m_type.m_shoulder)
        {
            rightEdgeV = 0.9140625f;
            leftEdgeV = 0.875f;
        }
        else
        {
            // Example: halfWidth 9 on a 2+2 road gives 9 / 6 * 14 = 21 texels, so rows 437 to 479
            // over 512.
            float scaledLaneCount = (m_type.m_laneCountA + m_type.m_laneCountB) * 1.5f;
            float halfWidthTexels = halfWidth / scaledLaneCount * 14f;
            rightEdgeV = (458f + halfWidthTexels) / 512f;
            leftEdgeV = (458f - halfWidthTexels) / 512f;
        }
        // vertsPerStep is the number of vertices emitted per step, 2 or 8 with bridge sides. Triangles
        // reach back by vertsPerStep to the previous step's vertices, so the emit order of each step must
        // stay fixed.
        int vertsPerStep = 2;
        // A single bridge bit anywhere switches the whole road to eight vertices per step, steps
        // off the bridge included.
        bool hasBridge = false;
        for (int i = 0; i < m_segments.Length; i++)
        {
            RoadSegmentData segment = m_segments[i];
            if (segment.m_bridgeMask != 0)
            {
                hasBridge = true;
            }
        }
        if (hasBridge)
        {
            vertsPerStep += 6;
        }
        float bridgeTopV = 0.21875f;
        float bridgeBottomV = 0.1875f;
        // The start pair sits at the first control point, oriented by the v1 to v2 direction: the
        // + side first with the right-edge V, then the - side.
        RoadSegmentData firstSegment = m_segments[0];
        Vector3 startPosition = firstSegment.m_v1;
        Vector3 startTangent = firstSegment.m_v2 - startPosition;
        // The side direction is the tangent's (z, -x), flattened and normalised, then scaled to
        // half the width.
        Vector3 startSide = new Vector3(startTangent.z, 0, -startTangent.x).normalized;
        Vector3 startSideOffset = startSide * halfWidth;
        vertices[vertexOffset] = matrix.MultiplyPoint(startPosition + startSideOffset + topOffset);
        normals[vertexOffset] = Vector3.up;
        uvs[vertexOffset] = new Vector2(textureU, rightEdgeV);
        uvs1[vertexOffset] = new Vector2(u, 0);
        vertexOffset++;
        vertices[vertexOffset] = matrix.MultiplyPoint(startPosition - startSideOffset + topOffset);
        normals[vertexOffset] = Vector3.up;
        uvs[vertexOffset] = new Vector2(textureU, leftEdgeV);
        uvs1[vertexOffset] = new Vector2(u, 1);
        vertexOffset++;
        // Start bridge vertices, in the order every step repeats: + side top and bottom, - side
        // top and bottom, then the underside on the + and - sides.
        if (hasBridge)
        {
            vertices[vertexOffset] = matrix.MultiplyPoint(startPosition + startSideOffset + topOffset);
            normals[vertexOffset] = startSide;
            uvs[vertexOffset] = new Vector2(textureU, bridgeTopV);
            uvs1[vertexOffset] = new Vector2(-1, 0);
            vertexOffset++;
            vertices[vertexOffset] = matrix.MultiplyPoint(startPosition + startSideOffset + bottomOffset);
            normals[vertexOffset] = startSide;
            uvs[vertexOffset] = new Vector2(textureU, bridgeBottomV);
            uvs1[vertexOffset] = new Vector2(-1, 0);
            vertexOffset++;
            vertices[vertexOffset] = matrix.MultiplyPoint(startPosition - startSideOffset + topOffset);
            normals[vertexOffset] = -startSide;
            uvs[vertexOffset] = new Vector2(textureU, bridgeTopV);
            uvs1[vertexOffset] = new Vector2(-1, 0);
            vertexOffset++;
            vertices[vertexOffset] = matrix.MultiplyPoint(startPosition - startSideOffset + bottomOffset);
            normals[vertexOffset] = -startSide;
            uvs[vertexOffset] = new Vector2(textureU, bridgeBottomV);
            uvs1[vertexOffset] = new Vector2(-1, 0);
            vertexOffset++;
            vertices[vertexOffset] = matrix.MultiplyPoint(startPosition + startSideOffset + bottomOffset);
            normals[vertexOffset] = Vector3.down;
            uvs[vertexOffset] = new Vector2(textureU, bridgeTopV);
            uvs1[vertexOffset] = new Vector2(-1, 0);
            vertexOffset++;
            vertices[vertexOffset] = matrix.MultiplyPoint(startPosition - startSideOffset + bottomOffset);
            normals[vertexOffset] = Vector3.down;
            uvs[vertexOffset] = new Vector2(textureU, bridgeBottomV);
            uvs1[vertexOffset] = new Vector2(-1, 0);
            vertexOffset++;
        }
        Vector3 prevPosition = startPosition;
        for (int j = 0; j < m_segments.Length; j++)
        {
            RoadSegmentData segment = m_segments[j];
            // Same rounded-up half count of steps as in CalculateLODsize; each step samples the
            // curve at k / stepCount with the floating-point Bezier helpers.
            int stepCount = CalculateSubSegmentCounts(segment) + 1 >> 1;
            Vector3 v1 = segment.m_v1;
            Vector3 v2 = segment.m_v2;
            Vector3 v3 = segment.m_v3;
            Vector3 v4 = segment.m_v4;
            for (int k = 1; k <= stepCount; k++)
            {
                Vector3 position = COMath.BezierPosition(v1, v2, v3, v4, k / (float)stepCount);
                Vector3 tangent = COMath.BezierTangent(v1, v2, v3, v4, k / (float)stepCount);
                Vector3 side = new Vector3(tangent.z, 0, -tangent.x).normalized;
                Vector3 sideOffset = side * halfWidth;
                // The surface normal is tangent × side, normalised and transformed by matrix as a
                // direction.
                Vector3 normal = matrix.MultiplyVector(Vector3.Cross(tangent, sideOffset).normalized);
                // Texture U advances by the travelled distance / 12 and carries on across segment
                // boundaries.
                textureU += (position - prevPosition).magnitude * (1f / 12f);
                vertices[vertexOffset] = matrix.MultiplyPoint(position + sideOffset + topOffset);
                normals[vertexOffset] = normal;
                uvs[vertexOffset] = new Vector2(textureU, rightEdgeV);
                uvs1[vertexOffset] = new Vector2(u, 0);
                vertexOffset++;
                vertices[vertexOffset] = matrix.MultiplyPoint(position - sideOffset + topOffset);
                normals[vertexOffset] = normal;
                uvs[vertexOffset] = new Vector2(textureU, leftEdgeV);
                uvs1[vertexOffset] = new Vector2(u, 1);
                vertexOffset++;
                // Two triangles join the previous step's pair to this one, reaching back by
                // vertsPerStep. Example with a bridge: the start vertices are 0..7 and step 1
                // writes 8 and 9, giving triangles 0, 1, 8 and 8, 1, 9.
                triangles[triangleOffset++] = vertexOffset - vertsPerStep - 2;
                triangles[triangleOffset++] = vertexOffset - vertsPerStep - 1;
                triangles[triangleOffset++] = vertexOffset - 2;
                triangles[triangleOffset++] = vertexOffset - 2;
                triangles[triangleOffset++] = vertexOffset - vertsPerStep - 1;
                triangles[triangleOffset++] = vertexOffset - 1;
                if (hasBridge)
                {
                    vertices[vertexOffset] = matrix.MultiplyPoint(position + sideOffset + topOffset);
                    normals[vertexOffset] = side;
                    uvs[vertexOffset] = new Vector2(textureU, bridgeTopV);
                    uvs1[vertexOffset] = new Vector2(-1, 0);
                    vertexOffset++;
                    vertices[vertexOffset] = matrix.MultiplyPoint(position + sideOffset + bottomOffset);
                    normals[vertexOffset] = side;
                    uvs[vertexOffset] = new Vector2(textureU, bridgeBottomV);
                    uvs1[vertexOffset] = new Vector2(-1, 0);
                    vertexOffset++;
                    vertices[vertexOffset] = matrix.MultiplyPoint(position - sideOffset + topOffset);
                    normals[vertexOffset] = -side;
                    uvs[vertexOffset] = new Vector2(textureU, bridgeTopV);
                    uvs1[vertexOffset] = new Vector2(-1, 0);
                    vertexOffset++;
                    vertices[vertexOffset] = matrix.MultiplyPoint(position - sideOffset + bottomOffset);
                    normals[vertexOffset] = -side;
                    uvs[vertexOffset] = new Vector2(textureU, bridgeBottomV);
                    uvs1[vertexOffset] = new Vector2(-1, 0);
                    vertexOffset++;
                    vertices[vertexOffset] = matrix.MultiplyPoint(position + sideOffset + bottomOffset);
                    // Underside vertices use the negated surface normal.
                    normals[vertexOffset] = -normal;
                    uvs[vertexOffset] = new Vector2(textureU, bridgeTopV);
                    uvs1[vertexOffset] = new Vector2(-1, 0);
                    vertexOffset++;
                    vertices[vertexOffset] = matrix.MultiplyPoint(position - sideOffset + bottomOffset);
                    normals[vertexOffset] = -normal;
                    uvs[vertexOffset] = new Vector2(textureU, bridgeBottomV);
                    uvs1[vertexOffset] = new Vector2(-1, 0);
                    vertexOffset++;
                    // Three quads for the bridge (+ side, - side and underside), each built
                    // between the previous step's vertices and this step's.
                    triangles[triangleOffset++] = vertexOffset - vertsPerStep - 5;
                    triangles[triangleOffset++] = vertexOffset - vertsPerStep - 6;
                    triangles[triangleOffset++] = vertexOffset - 6;
                    triangles[triangleOffset++] = vertexOffset - 5;
                    triangles[triangleOffset++] = vertexOffset - vertsPerStep - 5;
                    triangles[triangleOffset++] = vertexOffset - 6;
                    triangles[triangleOffset++] = vertexOffset - vertsPerStep - 4;
                    triangles[triangleOffset++] = vertexOffset - vertsPerStep - 3;
                    triangles[triangleOffset++] = vertexOffset - 4;
                    triangles[triangleOffset++] = vertexOffset - 4;
                    triangles[triangleOffset++] = vertexOffset - vertsPerStep - 3;
                    triangles[triangleOffset++] = vertexOffset - 3;
                    triangles[triangleOffset++] = vertexOffset - vertsPerStep - 1;
                    triangles[triangleOffset++] = vertexOffset - vertsPerStep - 2;
                    triangles[triangleOffset++] = vertexOffset - 2;
                    triangles[triangleOffset++] = vertexOffset - 1;
                    triangles[triangleOffset++] = vertexOffset - vertsPerStep - 1;
                    triangles[triangleOffset++] = vertexOffset - 2;
                }
                prevPosition = position;
            }
        }
        // Pillars become four-sided boxes around each visible, enabled PillarData child, read
        // under the same lock GenerateChildren uses. The radius grows by an eighth for pillar
        // models with eight or more sides.
        if (m_typeInfo.m_bridgePillar != null)
        {
            float pillarTopV = 0.171875f;
            float pillarBottomV = 0.125f;
            int pillarRadius = m_typeInfo.m_bridgePillar.m_generatedInfo.m_radius;
            if (m_typeInfo.m_bridgePillar.m_sideCount >= 8)
            {
                pillarRadius = pillarRadius + (pillarRadius >> 3);
            }
            while (!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT))
            {
            }
            try
            {
                for (ObjectData objectData = m_children; objectData != null; objectData = objectData.m_nextChild)
                {
                    if (objectData is PillarData && objectData.m_visible && !objectData.m_disabled)
                    {
                        PillarData pillarData = (PillarData)objectData;
                        int firstVertex = vertexOffset;
                        for (int l = 0; l < 4; l++)
                        {
                            // Corners are a quarter turn apart (l << 14 of 65536), and U is the
                            // angle times 1.5258789E-05, which is 1/65536.
                            int angle = l << 14;
                            Vector3 cornerNormal = new Vector3(FixedMath.FixedToFloat(FixedMath.Cos(angle, 1024)), 0, FixedMath.FixedToFloat(FixedMath.Sin(angle, 1024)));
                            Vector3 cornerPosition = new Vector3(FixedMath.FixedToFloat(pillarData.m_position.x + FixedMath.Cos(angle, pillarRadius)), FixedMath.FixedToFloat(pillarData.m_position.y), FixedMath.FixedToFloat(pillarData.m_position.z + FixedMath.Sin(angle, pillarRadius)));
                            vertices[vertexOffset] = matrix.MultiplyPoint(cornerPosition);
                            normals[vertexOffset] = cornerNormal;
                            uvs[vertexOffset] = new Vector2(1.5258789E-05f * angle, pillarTopV);
                            uvs1[vertexOffset] = new Vector2(-1, 0);
                            vertexOffset++;
                            // Each bottom vertex lies m_height below its top vertex.
                            cornerPosition.y -= FixedMath.FixedToFloat(pillarData.m_height);
                            vertices[vertexOffset] = matrix.MultiplyPoint(cornerPosition);
                            normals[vertexOffset] = cornerNormal;
                            uvs[vertexOffset] = new Vector2(1.5258789E-05f * angle, pillarBottomV);
                            uvs1[vertexOffset] = new Vector2(-1, 0);
                            vertexOffset++;
                            triangles[triangleOffset++] = vertexOffset - 1;
                            triangles[triangleOffset++] = vertexOffset - 2;
                            // The & 7 wraps the next corner back to the first pair after the
                            // fourth. Example: for l = 3 the offset from firstVertex is 8, which
                            // gives firstVertex and firstVertex + 1.
                            triangles[triangleOffset++] = (vertexOffset - firstVertex & 7) + firstVertex;
                            triangles[triangleOffset++] = (vertexOffset - firstVertex & 7) + firstVertex;
                            triangles[triangleOffset++] = (vertexOffset - firstVertex + 1 & 7) + firstVertex;
                            triangles[triangleOffset++] = vertexOffset - 1;
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
    }

    /// <summary>
    /// Null-safe junction bridge test used by the mask helpers.
    /// </summary>
    public bool HasBridge(JunctionData j)
    {
        if (j == null)
        {
            return false;
        }
        return j.HasBridge();
    }

    /// <summary>
    /// Null-safe junction tunnel test used by the mask helpers.
    /// </summary>
    public bool HasTunnel(JunctionData j)
    {
        if (j == null)
        {
            return false;
        }
        return j.HasTunnel();
    }

    /// <summary>
    /// Widens a segment's raw bridge bits so that short bridge pieces also mark neighbouring bits:
    /// by 3 bits on segments shorter than 32768, 2 below 65536, 1 below 131072, and none above,
    /// keeping the widened stretch under 4096 of length. The spread crosses into the adjacent
    /// segments' edge bits, and a bridged junction fills the end bits. Example: bit 8 alone on a
    /// short segment becomes bits 5..11 (0xFE0).
    /// </summary>
    public uint GetBridgeMask(int segmentIndex)
    {
        uint mask = m_segments[segmentIndex].m_bridgeMask;
        if (m_segments[segmentIndex].m_length < 32768)
        {
            mask |= mask >> 1 | mask << 1 | mask >> 2 | mask << 2 | mask >> 3 | mask << 3;
            if (segmentIndex == 0)
            {
                if (HasBridge(m_startJunction))
                {
                    mask |= 7u;
                }
            }
            else
            {
                // The previous segment's top bits move into the low bits: its bit 31 sets bits
                // 0..2, bit 30 sets bits 0..1, and bit 29 sets bit 0.
                mask |= m_segments[segmentIndex - 1].m_bridgeMask >> 31 | m_segments[segmentIndex - 1].m_bridgeMask >> 30 | m_segments[segmentIndex - 1].m_bridgeMask >> 29;
            }
            if (segmentIndex == m_segments.Length - 1)
            {
                if (HasBridge(m_endJunction))
                {
                    mask |= 3758096384u;
                }
            }
            else
            {
                // The next segment's bottom bits spread into the top bits in the same way.
                mask |= m_segments[segmentIndex + 1].m_bridgeMask << 31 | m_segments[segmentIndex + 1].m_bridgeMask << 30 | m_segments[segmentIndex + 1].m_bridgeMask << 29;
            }
        }
        else if (m_segments[segmentIndex].m_length < 65536)
        {
            mask |= mask >> 1 | mask << 1 | mask >> 2 | mask << 2;
            if (segmentIndex == 0)
            {
                if (HasBridge(m_startJunction))
                {
                    mask |= 3u;
                }
            }
            else
            {
                mask |= m_segments[segmentIndex - 1].m_bridgeMask >> 31 | m_segments[segmentIndex - 1].m_bridgeMask >> 30;
            }
            if (segmentIndex == m_segments.Length - 1)
            {
                if (HasBridge(m_endJunction))
                {
                    mask |= 3221225472u;
                }
            }
            else
            {
                mask |= m_segments[segmentIndex + 1].m_bridgeMask << 31 | m_segments[segmentIndex + 1].m_bridgeMask << 30;
            }
        }
        else if (m_segments[segmentIndex].m_length < 131072)
        {
            mask |= mask >> 1 | mask << 1;
            if (segmentIndex == 0)
            {
                if (HasBridge(m_startJunction))
                {
                    mask |= 1u;
                }
            }
            else
            {
                mask |= m_segments[segmentIndex - 1].m_bridgeMask >> 31;
            }
            if (segmentIndex == m_segments.Length - 1)
            {
                if (HasBridge(m_endJunction))
                {
                    mask |= 2147483648u;
                }
            }
            else
            {
                mask |= m_segments[segmentIndex + 1].m_bridgeMask << 31;
            }
        }
        else
        {
            // Long segments widen only towards a bridged junction at a road end.
            if (segmentIndex == 0 && HasBridge(m_startJunction))
            {
                mask |= 1u;
            }
            if (segmentIndex == m_segments.Length - 1 && HasBridge(m_endJunction))
            {
                mask |= 2147483648u;
            }
        }
        return mask;
    }

    /// <summary>
    /// Narrows instead of widening: a bit survives only if the neighbouring bits on both sides are
    /// also bridge bits, counting the adjacent segments' edge bits and bridged junctions. That
    /// means 3 bits each way below length 65536, 2 below 131072 and 1 above. GenerateChildren
    /// starts pillar runs on these bits. Example: raw bits 4..20 inside a 40000-long segment keep
    /// bits 7..17.
    /// </summary>
    public uint GetBridgeMask2(int segmentIndex)
    {
        uint mask = m_segments[segmentIndex].m_bridgeMask;
        if (m_segments[segmentIndex].m_length < 65536)
        {
            // beforeN holds, at each position, the bit N places towards the start, and afterN the
            // bit N places towards the end.
            uint before1 = mask << 1;
            uint before2 = mask << 2;
            uint before3 = mask << 3;
            uint after1 = mask >> 1;
            uint after2 = mask >> 2;
            uint after3 = mask >> 3;
            if (segmentIndex == 0)
            {
                if (HasBridge(m_startJunction))
                {
                    before1 |= 1u;
                    before2 |= 3u;
                    before3 |= 7u;
                }
            }
            else
            {
                before1 |= m_segments[segmentIndex - 1].m_bridgeMask >> 31;
                before2 |= m_segments[segmentIndex - 1].m_bridgeMask >> 30;
                before3 |= m_segments[segmentIndex - 1].m_bridgeMask >> 29;
            }
            if (segmentIndex == m_segments.Length - 1)
            {
                if (HasBridge(m_endJunction))
                {
                    after1 |= 2147483648u;
                    after2 |= 3221225472u;
                    after3 |= 3758096384u;
                }
            }
            else
            {
                after1 |= m_segments[segmentIndex + 1].m_bridgeMask << 31;
                after2 |= m_segments[segmentIndex + 1].m_bridgeMask << 30;
                after3 |= m_segments[segmentIndex + 1].m_bridgeMask << 29;
            }
            mask &= (before1 & before2 & before3 & after1 & after2 & after3);
        }
        else if (m_segments[segmentIndex].m_length < 131072)
        {
            uint before1 = mask << 1;
            uint before2 = mask << 2;
            uint after1 = mask >> 1;
            uint after2 = mask >> 2;
            if (segmentIndex == 0)
            {
                if (HasBridge(m_startJunction))
                {
                    before1 |= 1u;
                    before2 |= 3u;
                }
            }
            else
            {
                before1 |= m_segments[segmentIndex - 1].m_bridgeMask >> 31;
                before2 |= m_segments[segmentIndex - 1].m_bridgeMask >> 30;
            }
            if (segmentIndex == m_segments.Length - 1)
            {
                if (HasBridge(m_endJunction))
                {
                    after1 |= 2147483648u;
                    after2 |= 3221225472u;
                }
            }
            else
            {
                after1 |= m_segments[segmentIndex + 1].m_bridgeMask << 31;
                after2 |= m_segments[segmentIndex + 1].m_bridgeMask << 30;
            }
            mask &= (before1 & before2 & after1 & after2);
        }
        else
        {
            uint before1 = mask << 1;
            uint after1 = mask >> 1;
            if (segmentIndex == 0)
            {
                if (HasBridge(m_startJunction))
                {
                    before1 |= 1u;
                }
            }
            else
            {
                before1 |= m_segments[segmentIndex - 1].m_bridgeMask >> 31;
            }
            if (segmentIndex == m_segments.Length - 1)
            {
                if (HasBridge(m_endJunction))
                {
                    after1 |= 2147483648u;
                }
            }
            else
            {
                after1 |= m_segments[segmentIndex + 1].m_bridgeMask << 31;
            }
            mask &= (before1 & after1);
        }
        return mask;
    }

    /// <summary>
    /// Tunnel version of GetBridgeMask, with the same widths and junction handling.
    /// </summary>
    public uint GetTunnelMask(int segmentIndex)
    {
        uint mask = m_segments[segmentIndex].m_tunnelMask;
        if (m_segments[segmentIndex].m_length < 32768)
        {
            mask |= (mask >> 1 | mask << 1 | mask >> 2 | mask << 2 | mask >> 3 | mask << 3);
            if (segmentIndex == 0)
            {
                if (HasTunnel(m_startJunction))
                {
                    mask |= 7u;
                }
            }
            else
            {
                mask |= (m_segments[segmentIndex - 1].m_tunnelMask >> 31 | m_segments[segmentIndex - 1].m_tunnelMask >> 30 | m_segments[segmentIndex - 1].m_tunnelMask >> 29);
            }
            if (segmentIndex == m_segments.Length - 1)
            {
                if (HasTunnel(m_endJunction))
                {
                    mask |= 0xE0000000;
                }
            }
            else
            {
                mask |= (m_segments[segmentIndex + 1].m_tunnelMask << 31 | m_segments[segmentIndex + 1].m_tunnelMask << 30 | m_segments[segmentIndex + 1].m_tunnelMask << 29);
            }
        }
        else if (m_segments[segmentIndex].m_length < 65536)
        {
            mask |= (mask >> 1 | mask << 1 | mask >> 2 | mask << 2);
            if (segmentIndex == 0)
            {
                if (HasTunnel(m_startJunction))
                {
                    mask |= 3u;
                }
            }
            else
            {
                mask |= (m_segments[segmentIndex - 1].m_tunnelMask >> 31 | m_segments[segmentIndex - 1].m_tunnelMask >> 30);
            }
            if (segmentIndex == m_segments.Length - 1)
            {
                if (HasTunnel(m_endJunction))
                {
                    mask |= 0xC0000000;
                }
            }
            else
            {
                mask |= (m_segments[segmentIndex + 1].m_tunnelMask << 31 | m_segments[segmentIndex + 1].m_tunnelMask << 30);
            }
        }
        else if (m_segments[segmentIndex].m_length < 131072)
        {
            mask |= (mask >> 1 | mask << 1);
            if (segmentIndex == 0)
            {
                if (HasTunnel(m_startJunction))
                {
                    mask |= 1u;
                }
            }
            else
            {
                mask |= m_segments[segmentIndex - 1].m_tunnelMask >> 31;
            }
            if (segmentIndex == m_segments.Length - 1)
            {
                if (HasTunnel(m_endJunction))
                {
                    mask |= 2147483648u;
                }
            }
            else
            {
                mask |= m_segments[segmentIndex + 1].m_tunnelMask << 31;
            }
        }
        else
        {
            if (segmentIndex == 0 && HasTunnel(m_startJunction))
            {
                mask |= 1u;
            }
            if (segmentIndex == m_segments.Length - 1 && HasTunnel(m_endJunction))
            {
                mask |= 2147483648u;
            }
        }
        return mask;
    }

    /// <summary>
    /// Tunnel version of GetBridgeMask2; GenerateChildren uses it to decide when a prop is inside a
    /// tunnel.
    /// </summary>
    public uint GetTunnelMask2(int segmentIndex)
    {
        uint mask = m_segments[segmentIndex].m_tunnelMask;
        if (m_segments[segmentIndex].m_length < 65536)
        {
            uint before1 = mask << 1;
            uint before2 = mask << 2;
            uint before3 = mask << 3;
            uint after1 = mask >> 1;
            uint after2 = mask >> 2;
            uint after3 = mask >> 3;
            if (segmentIndex == 0)
            {
                if (HasTunnel(m_startJunction))
                {
                    before1 |= 1u;
                    before2 |= 3u;
                    before3 |= 7u;
                }
            }
            else
            {
                before1 |= m_segments[segmentIndex - 1].m_tunnelMask >> 31;
                before2 |= m_segments[segmentIndex - 1].m_tunnelMask >> 30;
                before3 |= m_segments[segmentIndex - 1].m_tunnelMask >> 29;
            }
            if (segmentIndex == m_segments.Length - 1)
            {
                if (HasTunnel(m_endJunction))
                {
                    after1 |= 2147483648u;
                    after2 |= 3221225472u;
                    after3 |= 0xE0000000;
                }
            }
            else
            {
                after1 |= m_segments[segmentIndex + 1].m_tunnelMask << 31;
                after2 |= m_segments[segmentIndex + 1].m_tunnelMask << 30;
                after3 |= m_segments[segmentIndex + 1].m_tunnelMask << 29;
            }
            mask &= (before1 & before2 & before3 & after1 & after2 & after3);
        }
        else if (m_segments[segmentIndex].m_length < 131072)
        {
            uint before1 = mask << 1;
            uint before2 = mask << 2;
            uint after1 = mask >> 1;
            uint after2 = mask >> 2;
            if (segmentIndex == 0)
            {
                if (HasTunnel(m_startJunction))
                {
                    before1 |= 1u;
                    before2 |= 3u;
                }
            }
            else
            {
                before1 |= m_segments[segmentIndex - 1].m_tunnelMask >> 31;
                before2 |= m_segments[segmentIndex - 1].m_tunnelMask >> 30;
            }
            if (segmentIndex == m_segments.Length - 1)
            {
                if (HasTunnel(m_endJunction))
                {
                    after1 |= 2147483648u;
                    after2 |= 3221225472u;
                }
            }
            else
            {
                after1 |= m_segments[segmentIndex + 1].m_tunnelMask << 31;
                after2 |= m_segments[segmentIndex + 1].m_tunnelMask << 30;
            }
            mask &= (before1 & before2 & after1 & after2);
        }
        else
        {
            uint before1 = mask << 1;
            uint after1 = mask >> 1;
            if (segmentIndex == 0)
            {
                if (HasTunnel(m_startJunction))
                {
                    before1 |= 1u;
                }
            }
            else
            {
                before1 |= m_segments[segmentIndex - 1].m_tunnelMask >> 31;
            }
            if (segmentIndex == m_segments.Length - 1)
            {
                if (HasTunnel(m_endJunction))
                {
                    after1 |= 2147483648u;
                }
            }
            else
            {
                after1 |= m_segments[segmentIndex + 1].m_tunnelMask << 31;
            }
            mask &= (before1 & after1);
        }
        return mask;
    }

    /// <summary>
    /// Shapes the terrain under the road with one quad per sub-step of each segment, reaching
    /// m_radius to either side. Each step is classified from three flags: the previous step (C),
    /// this step (N) and the next step (C2). The flags come from the widened bridge and tunnel
    /// masks, and from the junctions at the road ends, and shift forward by one step per iteration.
    /// </summary>
    public override void UpdateTerrain(bool removing)
    {
        if (m_segments == null || m_segments.Length == 0)
        {
            return;
        }

        TerrainManager terrainManager = m_gameState.m_terrainManager;
        bool bridgeC = HasBridge(m_startJunction);
        bool tunnelC = HasTunnel(m_startJunction);
        uint bridgeM = GetBridgeMask(0);
        uint tunnelM = GetTunnelMask(0);

        int subSegmentCount = CalculateSubSegmentCounts(m_segments[0]);

        // Bits covering the first step: ~(-2 << k) keeps bits 0..k, k being the step's last bit.
        // Example: with 8 steps, 32768 / 8 - 1 = 4095 gives k = 3, so bits 0..3.
        bool bridgeN = ((int)bridgeM & ~(-2 << (32768 / subSegmentCount - 1 >> 10))) != 0;
        bool tunnelN = ((int)tunnelM & ~(-2 << (32768 / subSegmentCount - 1 >> 10))) != 0;

        for (int j = 0; j < m_segments.Length; j++)
        {
            RoadSegmentData roadSegmentData = m_segments[j];
            FixedVector3D startPoint = roadSegmentData.m_v1;
            int startPos = 0;
            // The next segment's count is computed on the current segment's last step, ready for
            // this loop.
            int stepCount = subSegmentCount;
            for (int i = 1; i <= stepCount; i++)
            {
                int endPos = i * 32768 / stepCount;
                FixedVector3D endPoint = FixedMath.BezierPosition3D(roadSegmentData.m_v1, roadSegmentData.m_v2, roadSegmentData.m_v3, roadSegmentData.m_v4, endPos);
                bool bridgeC2, tunnelC2;
                // Within a segment, the next step's bits run from endPos >> 10 to (nextEndPos - 1)
                // >> 10. At a segment end the next segment's first step is used, and at the road
                // end the end junction is used.
                if (i < stepCount)
                {
                    int nextEndPos = (i + 1) * 32768 / stepCount;
                    // Example: with 8 steps and i = 2, endPos 8192 and nextEndPos 12288 cover bits
                    // 8..11.
                    bridgeC2 = ((int)bridgeM & -1 << (endPos >> 10) & ~(-2 << (nextEndPos - 1 >> 10))) != 0;
                    tunnelC2 = ((int)tunnelM & -1 << (endPos >> 10) & ~(-2 << (nextEndPos - 1 >> 10))) != 0;
                }
                else if (j < m_segments.Length - 1)
                {
                    bridgeM = GetBridgeMask(j + 1);
                    tunnelM = GetTunnelMask(j + 1);
                    subSegmentCount = CalculateSubSegmentCounts(m_segments[j + 1]);
                    bridgeC2 = ((int)bridgeM & ~(-2 << (32768 / subSegmentCount - 1 >> 10))) != 0;
                    tunnelC2 = ((int)tunnelM & ~(-2 << (32768 / subSegmentCount - 1 >> 10))) != 0;
                }
                else
                {
                    // The last step of the road looks at the end junction itself.
                    bridgeC2 = HasBridge(m_endJunction);
                    tunnelC2 = HasTunnel(m_endJunction);
                }
                FixedVector3D startTangent = FixedMath.BezierTangent3D(roadSegmentData.m_v1, roadSegmentData.m_v2, roadSegmentData.m_v3, roadSegmentData.m_v4, startPos);
                FixedVector2D startTangent2D = new FixedVector2D(startTangent.x, startTangent.z);
                int startTangentLength = FixedMath.Normalize2D(ref startTangent2D, m_radius);
                FixedVector3D endTangent = FixedMath.BezierTangent3D(roadSegmentData.m_v1, roadSegmentData.m_v2, roadSegmentData.m_v3, roadSegmentData.m_v4, endPos);
                FixedVector2D endTangent2D = new FixedVector2D(endTangent.x, endTangent.z);
                int endTangentLength = FixedMath.Normalize2D(ref endTangent2D, m_radius);
                // A bridge needs all three steps bridged and this step not tunnelled; a tunnel
                // needs all three tunnelled; a tunnel step next to a non-tunnel step is a tunnel
                // mouth.
                bool isBridge = bridgeN && bridgeC && bridgeC2 && !tunnelN;
                bool isTunnel = tunnelN && tunnelC && tunnelC2;
                bool isTunnelMouth = tunnelN && (!tunnelC || !tunnelC2);
                int startDepth = ((Mathf.Abs(startTangent.y - endTangent.y) * 2000 + Mathf.Abs(startTangent.y) * 500 + Mathf.Abs(endTangent.y) * 500) / (startTangentLength + endTangentLength + 1));
                int endDepth = startDepth;
                if (isTunnel)
                {
                    startDepth -= 6656;
                    endDepth -= 6656;
                }
                else
                {
                    if (tunnelN && tunnelC)
                    {
                        startDepth -= 5427;
                    }
                    else if (isBridge && !tunnelC && !tunnelC2)
                    {
                        startDepth += 4096;
                    }
                    if (tunnelN && tunnelC2)
                    {
                        endDepth -= 5427;
                    }
                    else if (isBridge && !tunnelC && !tunnelC2)
                    {
                        endDepth += 4096;
                    }
                }
                FixedVector3D v = new FixedVector3D(startPoint.x - startTangent2D.z, startPoint.y - startDepth, startPoint.z + startTangent2D.x);
                FixedVector3D v2 = new FixedVector3D(endPoint.x - endTangent2D.z, endPoint.y - endDepth, endPoint.z + endTangent2D.x);
                FixedVector3D v3 = new FixedVector3D(endPoint.x + endTangent2D.z, endPoint.y - endDepth, endPoint.z - endTangent2D.x);
                FixedVector3D v4 = new FixedVector3D(startPoint.x + startTangent2D.z, startPoint.y - startDepth, startPoint.z - startTangent2D.x);
                int edges = 5;
                if (!tunnelC2 && tunnelC && tunnelN)
                {
                    edges |= 8;
                }
                if (!tunnelC && tunnelC2 && tunnelN)
                {
                    edges |= 2;
                }
                if (isTunnelMouth)
                {
                    FixedMath.Normalize3D(ref startTangent, tunnelC ? 1300 : 6000);
                    FixedMath.Normalize3D(ref endTangent, tunnelC2 ? 1300 : 6000);
                    terrainManager.ModifyTerrainWithQuad(v, v2, v3, v4, edges, removing, false, false, true, -1);
                    terrainManager.ModifyTerrainWithQuad(v - startTangent, v2 + endTangent, v3 + endTangent, v4 - startTangent, edges, removing, false, false, false, 768);
                }
                else
                {
                    terrainManager.ModifyTerrainWithQuad(v, v2, v3, v4, edges, removing, isBridge && !tunnelC && !tunnelC2, isTunnel, true, (isTunnel || isBridge) ? -1 : 959);
                }
                startPoint = endPoint;
                startPos = endPos;
                bridgeC = bridgeN;
                tunnelC = tunnelN;
                bridgeN = bridgeC2;
                tunnelN = tunnelC2;
            }
        }
    }

    public int CalculateLaneOffset(int lane)
    {
        if (lane < m_type.m_laneCountA)
        {
            return (m_type.GetWidth() >> 1) - m_type.m_sidewalkWidthR - 1536 - lane * 3072;
        }
        if (lane < m_type.m_laneCountA + m_type.m_laneCountB)
        {
            lane = m_type.m_laneCountA + m_type.m_laneCountB - 1 - lane;
            return m_type.m_sidewalkWidthR + 1536 - (m_type.GetWidth() >> 1) + lane * 3072;
        }
        if (m_type.m_platformWidth >= 5120)
        {
            if (lane == m_type.m_laneCountA + m_type.m_laneCountB)
            {
                return 1280;
            }
            return -1280;
        }
        return 0;
    }

    public void UpdateLaneData(bool updateA, bool updateB)
    {
        int num = m_type.m_laneCountA + m_type.m_laneCountB + 2;
        if (m_type.m_platformWidth >= 5120)
        {
            num += 2;
        }
        int num2 = ((m_type.m_type == RoadType.Type.Track) ? (RoadLane.Trains | RoadLane.Trams) : RoadLane.Cars);
        int num3 = ((m_type.m_type == RoadType.Type.Tram) ? RoadLane.Trams : 0) | ((m_type.m_type == RoadType.Type.Trolley) ? RoadLane.Trolleys : 0);
        int num4 = ((m_type.m_type == RoadType.Type.Track) ? 40960 : 16384);
        RoadLane[] array;
        if (m_originalRoad != null && m_originalRoad2 != null)
        {
            array = new RoadLane[m_originalRoad.m_lanes.Length];
            if (m_originalRoad.m_endJunction == m_startJunction || m_originalRoad.m_endJunction == m_startJunction.m_originalJunction)
            {
                int num5 = m_type.m_laneCountA + m_type.m_laneCountB;
                for (int i = 0; i < m_type.m_laneCountB; i++)
                {
                    array[m_type.m_laneCountA + i] = m_originalRoad.m_lanes[m_originalRoad.m_type.m_laneCountA - 1 - i];
                }
                array[num5 + 1] = m_originalRoad.m_lanes[num5];
                if (m_originalRoad.m_type.m_platformWidth >= 5120)
                {
                    array[num5 + 3] = m_originalRoad.m_lanes[num5 + 2];
                }
            }
            else
            {
                int num6 = m_type.m_laneCountA + m_type.m_laneCountB;
                for (int j = 0; j < m_type.m_laneCountB; j++)
                {
                    array[m_type.m_laneCountA + j] = m_originalRoad.m_lanes[m_originalRoad.m_type.m_laneCountA + j];
                }
                array[num6 + 1] = m_originalRoad.m_lanes[num6 + 1];
                if (m_originalRoad.m_type.m_platformWidth >= 5120)
                {
                    array[num6 + 3] = m_originalRoad.m_lanes[num6 + 3];
                }
            }
            if (m_originalRoad2.m_startJunction == m_endJunction || m_originalRoad2.m_startJunction == m_endJunction.m_originalJunction)
            {
                int num7 = m_type.m_laneCountA + m_type.m_laneCountB;
                for (int l = 0; l < m_type.m_laneCountA; l++)
                {
                    array[l] = m_originalRoad2.m_lanes[num7 - 1 - l];
                }
                array[num7] = m_originalRoad2.m_lanes[num7 + 1];
                if (m_originalRoad2.m_type.m_platformWidth >= 5120)
                {
                    array[num7 + 2] = m_originalRoad2.m_lanes[num7 + 3];
                }
            }
            else
            {
                int num8 = m_type.m_laneCountA + m_type.m_laneCountB;
                for (int m = 0; m < m_type.m_laneCountA; m++)
                {
                    array[m] = m_originalRoad2.m_lanes[m];
                }
                array[num8] = m_originalRoad2.m_lanes[num8];
                if (m_originalRoad2.m_type.m_platformWidth >= 5120)
                {
                    array[num8 + 2] = m_originalRoad2.m_lanes[num8 + 2];
                }
            }
        }
        else if (m_originalRoad != null)
        {
            array = m_originalRoad.m_lanes;
        }
        else
        {
            array = m_lanes;
        }
        if (array == null)
        {
            updateA = true;
            updateB = true;
        }
        RoadLane[] array2 = new RoadLane[num];
        for (int n = 0; n < num; n++)
        {
            if (!updateA && ((array[n].m_typeMask & RoadLane.Forward) != 0))
            {
                array2[n] = array[n];
            }
            else if (!updateB && ((array[n].m_typeMask & RoadLane.Backward) != 0))
            {
                array2[n] = array[n];
            }
            else
            {
                array2[n] = new RoadLane();
                if (m_originalRoad == null && array != null)
                {
                    array2[n].m_tramSegment = array[n].m_tramSegment;
                    array2[n].m_tramOwner = array[n].m_tramOwner;
                    array2[n].m_trolleySegment = array[n].m_trolleySegment;
                    array2[n].m_trolleyOwner = array[n].m_trolleyOwner;
                }
            }
        }
        m_lanes = array2;
        if (m_segments == null || m_segments.Length == 0)
        {
            return;
        }
        FixedVector3D[] array3 = new FixedVector3D[m_lanes.Length];
        if (updateA)
        {
            int offset = (m_type.GetWidth() >> 1) - m_type.m_sidewalkWidthR - 1536;
            FixedVector2D fxDir = new FixedVector2D(m_segments[0].m_v2.z - m_segments[0].m_v1.z, m_segments[0].m_v1.x - m_segments[0].m_v2.x);
            FixedMath.Normalize2D(ref fxDir, 65536);
            for (int num9 = 0; num9 < m_type.m_laneCountA; num9++)
            {
                m_lanes[num9].m_typeMask = num2 | num3 | RoadLane.Forward | RoadLane.Regular;
                if (m_type.m_pedestrianStreet)
                {
                    m_lanes[num9].m_typeMask = RoadLane.Forward | num3 | RoadLane.Pedestrian;
                }
                else if (num9 == 0)
                {
                    if (m_type.m_parkingLane && m_type.m_laneCountA > 1)
                    {
                        m_lanes[num9].m_typeMask = num2 | RoadLane.Forward | RoadLane.Parking;
                    }
                    else if (m_type.m_busLane)
                    {
                        m_lanes[num9].m_typeMask = (num2 | num3 | RoadLane.Forward | RoadLane.BusLane);
                    }
                }
                else if (m_type.m_busLane && num9 == 1)
                {
                    if (m_type.m_parkingLane)
                    {
                        m_lanes[num9].m_typeMask = (num2 | num3 | RoadLane.Forward | RoadLane.BusLane);
                    }
                }
                else if (num9 >= 2 && num9 == m_type.m_laneCountA - 1 && m_type.m_parkingLane && m_type.m_laneCountB == 0)
                {
                    m_lanes[num9].m_typeMask = (num2 | RoadLane.Forward | RoadLane.Parking);
                }
                if (array != null)
                {
                    if ((array[num9].m_typeMask & RoadLane.Trams) != 0 && (m_lanes[num9].m_typeMask & RoadLane.Parking) == 0)
                    {
                        m_lanes[num9].m_typeMask |= RoadLane.Trams;
                    }
                    if ((array[num9].m_typeMask & RoadLane.Trolleys) != 0 && (m_lanes[num9].m_typeMask & RoadLane.Parking) == 0)
                    {
                        m_lanes[num9].m_typeMask |= RoadLane.Trolleys;
                    }
                }
                m_lanes[num9].m_destinations = null;
                m_lanes[num9].m_directions = 0;
                m_lanes[num9].m_offset = offset;
                m_lanes[num9].m_length = 0;
                FixedVector3D fixedVector3D = m_segments[0].m_v1;
                fixedVector3D.x += fxDir.x * offset >> 16;
                fixedVector3D.z += fxDir.z * offset >> 16;
                array3[num9] = fixedVector3D;
                offset -= 3072;
            }
            if (m_type.m_platformWidth >= 5120)
            {
                offset = (m_type.GetWidth() >> 1) - m_type.m_sidewalkWidthR - m_type.m_laneCountA * 3072 - (m_type.m_platformWidth >> 1) + 1280;
                int num10 = m_type.m_laneCountA + m_type.m_laneCountB;
                m_lanes[num10].m_typeMask = RoadLane.Forward | num3 | RoadLane.Platform;
                if (array != null && (array[num10].m_typeMask & RoadLane.Trams) != 0)
                {
                    m_lanes[num10].m_typeMask |= RoadLane.Trams;
                }
                m_lanes[num10].m_destinations = null;
                m_lanes[num10].m_directions = 0;
                m_lanes[num10].m_offset = offset;
                m_lanes[num10].m_length = 0;
                FixedVector3D fixedVector3D2 = m_segments[0].m_v1;
                fixedVector3D2.x += fxDir.x * offset >> 16;
                fixedVector3D2.z += fxDir.z * offset >> 16;
                array3[num10] = fixedVector3D2;
            }
        }
        if (updateA)
        {
            int offset = (m_type.GetWidth() >> 1) - (m_type.m_sidewalkWidthR >> 1);
            FixedVector2D fxDir = new FixedVector2D(m_segments[0].m_v2.z - m_segments[0].m_v1.z, m_segments[0].m_v1.x - m_segments[0].m_v2.x);
            FixedMath.Normalize2D(ref fxDir, 65536);
            int num10 = m_lanes.Length - 2;
            m_lanes[num10].m_typeMask = (RoadLane.Forward | RoadLane.Sidewalk);
            m_lanes[num10].m_destinations = null;
            m_lanes[num10].m_directions = 0;
            m_lanes[num10].m_offset = offset;
            m_lanes[num10].m_length = 0;
            FixedVector3D fixedVector3D3 = m_segments[0].m_v1;
            fixedVector3D3.x += fxDir.x * offset >> 16;
            fixedVector3D3.z += fxDir.z * offset >> 16;
            array3[num10] = fixedVector3D3;
            offset = (m_type.m_sidewalkWidthL >> 1) - (m_type.GetWidth() >> 1);
            num10 = m_lanes.Length - 1;
            m_lanes[num10].m_typeMask = (RoadLane.Forward | RoadLane.Sidewalk);
            m_lanes[num10].m_destinations = null;
            m_lanes[num10].m_directions = 0;
            m_lanes[num10].m_offset = offset;
            m_lanes[num10].m_length = 0;
            fixedVector3D3 = m_segments[0].m_v1;
            fixedVector3D3.x += fxDir.x * offset >> 16;
            fixedVector3D3.z += fxDir.z * offset >> 16;
            array3[num10] = fixedVector3D3;
        }
        if (updateB)
        {
            int offset = m_type.m_sidewalkWidthR + 1536 - (m_type.GetWidth() >> 1);
            FixedVector2D fxDir = new FixedVector2D(m_segments[m_segments.Length - 1].m_v4.z - m_segments[m_segments.Length - 1].m_v3.z, m_segments[m_segments.Length - 1].m_v3.x - m_segments[m_segments.Length - 1].m_v4.x);
            FixedMath.Normalize2D(ref fxDir, 65536);
            for (int num10 = 0; num10 < m_type.m_laneCountB; num10++)
            {
                int num11 = m_type.m_laneCountA + m_type.m_laneCountB - 1 - num10;
                m_lanes[num11].m_typeMask = num2 | num3 | RoadLane.Backward | RoadLane.Regular;
                if (m_type.m_pedestrianStreet)
                {
                    m_lanes[num11].m_typeMask = RoadLane.Backward | num3 | RoadLane.Pedestrian;
                }
                else if (num10 == 0)
                {
                    if (m_type.m_parkingLane && m_type.m_laneCountB > 1)
                    {
                        m_lanes[num11].m_typeMask = num2 | RoadLane.Backward | RoadLane.Parking;
                    }
                    else if (m_type.m_busLane)
                    {
                        m_lanes[num11].m_typeMask = num2 | num3 | RoadLane.Backward | RoadLane.BusLane;
                    }
                }
                else if (m_type.m_busLane && num10 == 1)
                {
                    if (m_type.m_parkingLane)
                    {
                        m_lanes[num11].m_typeMask = num2 | num3 | RoadLane.Backward | RoadLane.BusLane;
                    }
                }
                else if (num10 >= 2 && num10 == m_type.m_laneCountB - 1 && m_type.m_parkingLane && m_type.m_laneCountA == 0)
                {
                    m_lanes[num11].m_typeMask = num2 | RoadLane.Backward | RoadLane.Parking;
                }
                if (array != null)
                {
                    if ((array[num11].m_typeMask & RoadLane.Trams) != 0 && (m_lanes[num11].m_typeMask & RoadLane.Parking) == 0)
                    {
                        m_lanes[num11].m_typeMask |= RoadLane.Trams;
                    }
                    if ((array[num11].m_typeMask & RoadLane.Trolleys) != 0 && (m_lanes[num11].m_typeMask & RoadLane.Parking) == 0)
                    {
                        m_lanes[num11].m_typeMask |= RoadLane.Trolleys;
                    }
                }
                m_lanes[num11].m_destinations = null;
                m_lanes[num11].m_directions = 0;
                m_lanes[num11].m_offset = offset;
                m_lanes[num11].m_length = 0;
                FixedVector3D fixedVector3D4 = m_segments[m_segments.Length - 1].m_v4;
                fixedVector3D4.x += fxDir.x * offset >> 16;
                fixedVector3D4.z += fxDir.z * offset >> 16;
                array3[num11] = fixedVector3D4;
                offset += 3072;
            }
            if (m_type.m_platformWidth >= 5120)
            {
                offset = (m_type.GetWidth() >> 1) - m_type.m_sidewalkWidthR - m_type.m_laneCountA * 3072 - (m_type.m_platformWidth >> 1) - 1280;
                int num12 = m_type.m_laneCountA + m_type.m_laneCountB + 1;
                m_lanes[num12].m_typeMask = RoadLane.Backward | num3 | RoadLane.Platform;
                if (array != null && (array[num12].m_typeMask & RoadLane.Trams) != 0)
                {
                    m_lanes[num12].m_typeMask |= RoadLane.Trams;
                }
                m_lanes[num12].m_destinations = null;
                m_lanes[num12].m_directions = 0;
                m_lanes[num12].m_offset = offset;
                m_lanes[num12].m_length = 0;
                FixedVector3D fixedVector3D5 = m_segments[m_segments.Length - 1].m_v4;
                fixedVector3D5.x += fxDir.x * offset >> 16;
                fixedVector3D5.z += fxDir.z * offset >> 16;
                array3[num12] = fixedVector3D5;
            }
        }
        if (updateA)
        {
            for (int num13 = 0; num13 < m_segments.Length; num13++)
            {
                RoadSegmentData roadSegmentData = m_segments[num13];
                for (int num14 = 1; num14 <= 32; num14++)
                {
                    long num15 = (long)(num14 << 10);
                    FixedVector3D fixedVector3D6 = FixedMath.BezierPosition3D(roadSegmentData.m_v1, roadSegmentData.m_v2, roadSegmentData.m_v3, roadSegmentData.m_v4, num15);
                    FixedVector3D fixedVector3D7 = FixedMath.BezierTangent3D(roadSegmentData.m_v1, roadSegmentData.m_v2, roadSegmentData.m_v3, roadSegmentData.m_v4, num15);
                    FixedVector2D fixedVector2D = new FixedVector2D(fixedVector3D7.z, -fixedVector3D7.x);
                    FixedMath.Normalize2D(ref fixedVector2D, 65536);
                    for (int num16 = 0; num16 < num; num16++)
                    {
                        if ((m_lanes[num16].m_typeMask & RoadLane.Forward) == 0)
                        {
                            continue;
                        }
                        FixedVector3D a = fixedVector3D6;
                        a.x += fixedVector2D.x * m_lanes[num16].m_offset >> 16;
                        a.z += fixedVector2D.z * m_lanes[num16].m_offset >> 16;
                        FixedVector3D a2 = array3[num16] - a;
                        m_lanes[num16].m_length += FixedMath.VectorLength3D(a2);
                        array3[num16] = a;
                    }
                }
            }
        }
        if (updateB)
        {
            for (int num17 = m_segments.Length - 1; num17 >= 0; num17--)
            {
                RoadSegmentData roadSegmentData2 = m_segments[num17];
                for (int num18 = 31; num18 >= 0; num18--)
                {
                    long num19 = (long)(num18 << 10);
                    FixedVector3D fixedVector3D8 = FixedMath.BezierPosition3D(roadSegmentData2.m_v1, roadSegmentData2.m_v2, roadSegmentData2.m_v3, roadSegmentData2.m_v4, num19);
                    FixedVector3D fixedVector3D9 = FixedMath.BezierTangent3D(roadSegmentData2.m_v1, roadSegmentData2.m_v2, roadSegmentData2.m_v3, roadSegmentData2.m_v4, num19);
                    FixedVector2D fixedVector2D2 = new FixedVector2D(fixedVector3D9.z, -fixedVector3D9.x);
                    FixedMath.Normalize2D(ref fixedVector2D2, 65536);
                    for (int num20 = 0; num20 < num; num20++)
                    {
                        if ((m_lanes[num20].m_typeMask & RoadLane.Backward) != 0)
                        {
                            FixedVector3D a3 = fixedVector3D8;
                            a3.x += fixedVector2D2.x * m_lanes[num20].m_offset >> 16;
                            a3.z += fixedVector2D2.z * m_lanes[num20].m_offset >> 16;
                            FixedVector3D a4 = array3[num20] - a3;
                            m_lanes[num20].m_length += FixedMath.VectorLength3D(a4);
                            array3[num20] = a3;
                        }
                    }
                }
            }
        }
        if (updateA)
        {
            FixedVector2D fixedVector2D3 = new FixedVector2D(m_segments[0].m_v2.z - m_segments[0].m_v1.z, m_segments[0].m_v1.x - m_segments[0].m_v2.x);
            FixedMath.Normalize2D(ref fixedVector2D3, 65536);
            for (int num21 = 0; num21 < num; num21++)
            {
                if ((m_lanes[num21].m_typeMask & RoadLane.Forward) == 0)
                {
                    continue;
                }
                FixedVector3D fixedVector3D10 = m_segments[0].m_v1;
                fixedVector3D10.x += fixedVector2D3.x * m_lanes[num21].m_offset >> 16;
                fixedVector3D10.z += fixedVector2D3.z * m_lanes[num21].m_offset >> 16;
                array3[num21] = fixedVector3D10;
                int num22 = (m_lanes[num21].m_length + 4095 >> 12) + 1;
                if (m_lanes[num21].m_bezierPos == null || m_lanes[num21].m_bezierPos.Length != num22)
                {
                    m_lanes[num21].m_bezierPos = new int[num22];
                }
                m_lanes[num21].m_length = 0;
            }
        }
        if (updateB)
        {
            FixedVector2D fixedVector2D4 = new FixedVector2D(m_segments[m_segments.Length - 1].m_v4.z - m_segments[m_segments.Length - 1].m_v3.z, m_segments[m_segments.Length - 1].m_v3.x - m_segments[m_segments.Length - 1].m_v4.x);
            FixedMath.Normalize2D(ref fixedVector2D4, 65536);
            for (int num23 = 0; num23 < num; num23++)
            {
                if ((m_lanes[num23].m_typeMask & RoadLane.Backward) == 0)
                {
                    continue;
                }
                FixedVector3D fixedVector3D11 = m_segments[m_segments.Length - 1].m_v4;
                fixedVector3D11.x += fixedVector2D4.x * m_lanes[num23].m_offset >> 16;
                fixedVector3D11.z += fixedVector2D4.z * m_lanes[num23].m_offset >> 16;
                array3[num23] = fixedVector3D11;
                int num24 = (m_lanes[num23].m_length + 4095 >> 12) + 1;
                if (m_lanes[num23].m_bezierPos == null || m_lanes[num23].m_bezierPos.Length != num24)
                {
                    m_lanes[num23].m_bezierPos = new int[num24];
                }
                m_lanes[num23].m_length = 0;
            }
        }
        if (updateA)
        {
            for (int num25 = 0; num25 < m_segments.Length; num25++)
            {
                RoadSegmentData roadSegmentData3 = m_segments[num25];
                for (int num26 = 1; num26 <= 32; num26++)
                {
                    long num27 = (long)(num26 << 10);
                    FixedVector3D fixedVector3D12 = FixedMath.BezierPosition3D(roadSegmentData3.m_v1, roadSegmentData3.m_v2, roadSegmentData3.m_v3, roadSegmentData3.m_v4, num27);
                    FixedVector3D fixedVector3D13 = FixedMath.BezierTangent3D(roadSegmentData3.m_v1, roadSegmentData3.m_v2, roadSegmentData3.m_v3, roadSegmentData3.m_v4, num27);
                    FixedVector2D fixedVector2D5 = new FixedVector2D(fixedVector3D13.z, -fixedVector3D13.x);
                    FixedMath.Normalize2D(ref fixedVector2D5, 65536);
                    for (int num28 = 0; num28 < num; num28++)
                    {
                        if ((m_lanes[num28].m_typeMask & RoadLane.Forward) != 0)
                        {
                            FixedVector3D a5 = fixedVector3D12;
                            a5.x += fixedVector2D5.x * m_lanes[num28].m_offset >> 16;
                            a5.z += fixedVector2D5.z * m_lanes[num28].m_offset >> 16;
                            FixedVector3D a6 = array3[num28] - a5;
                            int num29 = FixedMath.VectorLength3D(a6);
                            int length = m_lanes[num28].m_length;
                            int length2 = length + num29;
                            int length3 = m_lanes[num28].m_length + 4095 >> 12;
                            int num30 = length2 + 4095 >> 12;
                            for (int num31 = length3; num31 <= num30; num31++)
                            {
                                m_lanes[num28].m_bezierPos[num31] = (int)(((long)(num25 << 15)) + num27 - 1024L + ((long)((num31 << 12) - m_lanes[num28].m_length) << 10) / Mathf.Max(1, num29));
                            }
                            m_lanes[num28].m_length = length2;
                            array3[num28] = a5;
                        }
                    }
                }
            }
        }
        if (updateB)
        {
            for (int num32 = m_segments.Length - 1; num32 >= 0; num32--)
            {
                RoadSegmentData roadSegmentData4 = m_segments[num32];
                for (int num33 = 31; num33 >= 0; num33--)
                {
                    long num34 = (long)(num33 << 10);
                    FixedVector3D fixedVector3D14 = FixedMath.BezierPosition3D(roadSegmentData4.m_v1, roadSegmentData4.m_v2, roadSegmentData4.m_v3, roadSegmentData4.m_v4, num34);
                    FixedVector3D fixedVector3D15 = FixedMath.BezierTangent3D(roadSegmentData4.m_v1, roadSegmentData4.m_v2, roadSegmentData4.m_v3, roadSegmentData4.m_v4, num34);
                    FixedVector2D fixedVector2D6 = new FixedVector2D(fixedVector3D15.z, -fixedVector3D15.x);
                    FixedMath.Normalize2D(ref fixedVector2D6, 65536);
                    for (int num35 = 0; num35 < num; num35++)
                    {
                        if ((m_lanes[num35].m_typeMask & RoadLane.Backward) != 0)
                        {
                            FixedVector3D a7 = fixedVector3D14;
                            a7.x += fixedVector2D6.x * m_lanes[num35].m_offset >> 16;
                            a7.z += fixedVector2D6.z * m_lanes[num35].m_offset >> 16;
                            FixedVector3D a8 = array3[num35] - a7;
                            int num36 = FixedMath.VectorLength3D(a8);
                            int length4 = m_lanes[num35].m_length;
                            int length5 = length4 + num36;
                            int length6 = m_lanes[num35].m_length + 4095 >> 12;
                            int num37 = length5 + 4095 >> 12;
                            for (int num38 = length6; num38 <= num37; num38++)
                            {
                                m_lanes[num35].m_bezierPos[num38] = (int)(((long)(num32 << 15)) + num34 + 1024L - ((long)((num38 << 12) - m_lanes[num35].m_length) << 10) / Mathf.Max(1, num36));
                            }
                            m_lanes[num35].m_length = length5;
                            array3[num35] = a7;
                        }
                    }
                }
            }
        }
        for (int num39 = 0; num39 < m_lanes.Length; num39++)
        {
            if ((updateA && ((m_lanes[num39].m_typeMask & RoadLane.Forward) != 0)) || (updateB && ((m_lanes[num39].m_typeMask & RoadLane.Backward) != 0)))
            {
                int num40 = 0;
                for (int num41 = 0; num41 < m_lanes[num39].m_bezierPos.Length; num41++)
                {
                    int num42 = Mathf.Clamp(m_lanes[num39].m_bezierPos[num41], 0, (m_segments.Length << 15) - 1);
                    RoadSegmentData roadSegmentData5 = m_segments[num42 >> 15];
                    FixedVector3D v = FixedMath.BezierTangent3D(roadSegmentData5.m_v1, roadSegmentData5.m_v2, roadSegmentData5.m_v3, roadSegmentData5.m_v4, num42 & 32767);
                    int num43 = FixedMath.Atan2(new FixedVector2D(v.x, v.z));
                    if (num41 != 0)
                    {
                        int num44 = num43 - num40 >> 9;
                        if (num44 > 64)
                        {
                            num44 -= 128;
                        }
                        if (num44 < -64)
                        {
                            num44 += 128;
                        }
                        m_lanes[num39].m_bezierPos[num41] |= num44 << 24;
                    }
                    num40 = num43;
                }
            }
        }
        if (updateB)
        {
            RoadData roadData = null;
            int num45 = -1;
            int num46 = 0;
            bool flag = false;
            bool flag2 = false;
            if (m_startJunction == null)
            {
                return;
            }
            for (int num47 = 0; num47 < m_startJunction.m_roads.Length; num47++)
            {
                RoadData road = m_startJunction.m_roads[num47].m_road;
                if (road != this && m_originalRoad != null && m_originalRoad2 == null && road.m_endJunction == m_startJunction && road.m_startJunction == m_originalRoad.m_startJunction)
                {
                    roadData = road;
                }
                if (road == this || m_originalRoad == road || m_originalRoad2 == road)
                {
                    num45 = num47;
                }
                else if (road.m_type.m_shoulder && !road.m_type.m_pedestrianStreet && !m_type.m_shoulder && road.m_type.m_type == m_type.m_type)
                {
                    for (int num48 = 0; num48 < m_type.m_laneCountA; num48++)
                    {
                        m_lanes[num48].m_typeMask |= RoadLane.SpeedLimit;
                    }
                }
            }
            if (num45 == -1)
            {
                return;
            }
            for (int num49 = 0; num49 < m_startJunction.m_roads.Length; num49++)
            {
                if (m_startJunction.m_roads[num49].m_exitLanes == 0)
                {
                    continue;
                }
                if (m_startJunction.m_roads[num49].m_road.m_type.m_pedestrianStreet)
                {
                    continue;
                }
                if (m_startJunction.m_roads[num49].m_road.m_type.m_type != m_type.m_type)
                {
                    continue;
                }
                int num50 = m_startJunction.m_roads[num49].m_angle - m_startJunction.m_roads[num45].m_angle;
                if (num50 < -65536)
                {
                    num50 += 131072;
                }
                if (num50 > 65536)
                {
                    num50 -= 131072;
                }
                if (num50 <= -num4 || num50 >= num4)
                {
                    if (num50 > 0 && num50 < 57344)
                    {
                        flag2 = true;
                    }
                    if (num50 < 0 && num50 > -57344)
                    {
                        flag = true;
                    }
                    num46 += m_startJunction.m_roads[num49].m_exitLanes;
                }
            }
            int num51 = 0;
            int num52 = m_type.m_laneCountB - 1;
            if (m_type.m_parkingLane)
            {
                if (num52 - num51 >= 2 && m_type.m_laneCountA == 0 && !flag2)
                {
                    num52 = m_type.m_laneCountB - 2;
                }
                if (num52 - num51 >= 1 && !flag)
                {
                    num51 = 1;
                }
                if (m_type.m_laneCountB >= 3 && m_type.m_laneCountA == 0 && num46 <= num52 - num51)
                {
                    num52 = m_type.m_laneCountB - 2;
                }
                if (m_type.m_laneCountB >= 2 && num46 <= num52 - num51)
                {
                    num51 = 1;
                }
            }
            int num53 = num52 - num51 + 1;
            int num54 = (num45 - 1 + m_startJunction.m_roads.Length) % m_startJunction.m_roads.Length;
            int num55 = (num45 + 1) % m_startJunction.m_roads.Length;
            int num56 = 0;
            int num57 = num46 - 1;
            while (num51 <= num52 && num54 != num45 && num55 != num45)
            {
                int num50 = m_startJunction.m_roads[num54].m_angle - m_startJunction.m_roads[num45].m_angle;
                if (num50 < -65536)
                {
                    num50 += 131072;
                }
                if (num50 > 65536)
                {
                    num50 -= 131072;
                }
                int num58 = m_startJunction.m_roads[num55].m_angle - m_startJunction.m_roads[num45].m_angle;
                if (num58 < -65536)
                {
                    num58 += 131072;
                }
                if (num58 > 65536)
                {
                    num58 -= 131072;
                }
                if (Mathf.Abs(num58) < Mathf.Abs(num50))
                {
                    if (num58 <= -num4 || num58 >= num4)
                    {
                        if (!m_startJunction.m_roads[num55].m_road.m_type.m_pedestrianStreet && m_startJunction.m_roads[num55].m_road.m_type.m_type == m_type.m_type)
                        {
                            for (int num59 = m_startJunction.m_roads[num55].m_exitLanes - 1; num59 >= 0; num59--)
                            {
                                do
                                {
                                    int num60 = m_type.m_laneCountA + m_type.m_laneCountB - 1 - num52;
                                    AddDestination(m_startJunction.m_roads[num55].m_road, m_startJunction, num60, num59, num2);
                                    if (num58 >= 57344 || num58 <= -57344)
                                    {
                                        m_lanes[num60].m_directions |= 1;
                                    }
                                    else if (num58 < -49152)
                                    {
                                        m_lanes[num60].m_directions |= 2;
                                    }
                                    else if (num58 > 49152)
                                    {
                                        m_lanes[num60].m_directions |= 4;
                                    }
                                    else if (num58 < 0)
                                    {
                                        m_lanes[num60].m_directions |= 10;
                                    }
                                    else
                                    {
                                        m_lanes[num60].m_directions |= 12;
                                    }
                                    if (m_type.m_parkingLane && m_type.m_laneCountB >= 3 && m_type.m_laneCountA == 0 && num52 == m_type.m_laneCountB - 1)
                                    {
                                        num52--;
                                    }
                                    else if ((num46 - num57) * num53 > (m_type.m_laneCountB - num52) * num46 || num57 - num56 <= num52 - num51)
                                    {
                                        num52--;
                                    }
                                    num57--;
                                }
                                while (num57 < num56 && num52 >= num51 && m_type.m_type == RoadType.Type.Track);
                            }
                        }
                    }
                    if (num54 == num55)
                    {
                        break;
                    }
                    num55 = (num55 + 1) % m_startJunction.m_roads.Length;
                }
                else
                {
                    if (num50 <= -num4 || num50 >= num4)
                    {
                        if (!m_startJunction.m_roads[num54].m_road.m_type.m_pedestrianStreet && m_startJunction.m_roads[num54].m_road.m_type.m_type == m_type.m_type)
                        {
                            for (int num61 = 0; num61 < m_startJunction.m_roads[num54].m_exitLanes; num61++)
                            {
                                do
                                {
                                    int num62 = m_type.m_laneCountA + m_type.m_laneCountB - 1 - num51;
                                    AddDestination(m_startJunction.m_roads[num54].m_road, m_startJunction, num62, num61, num2);
                                    if (num50 >= 57344 || num50 <= -57344)
                                    {
                                        m_lanes[num62].m_directions |= 1;
                                    }
                                    else if (num50 < -49152)
                                    {
                                        m_lanes[num62].m_directions |= 2;
                                    }
                                    else if (num50 > 49152)
                                    {
                                        m_lanes[num62].m_directions |= 4;
                                    }
                                    else if (num50 < 0)
                                    {
                                        m_lanes[num62].m_directions |= 10;
                                    }
                                    else
                                    {
                                        m_lanes[num62].m_directions |= 12;
                                    }
                                    if (m_type.m_parkingLane && num51 == 0)
                                    {
                                        num51++;
                                    }
                                    else if ((num56 + 1) * num53 > (num51 + 1) * num46 || num57 - num56 <= num52 - num51)
                                    {
                                        num51++;
                                    }
                                    num56++;
                                }
                                while (num57 < num56 && num52 >= num51 && m_type.m_type == RoadType.Type.Track);
                            }
                        }
                    }
                    if (num54 == num55)
                    {
                        break;
                    }
                    num54 = (num54 - 1 + m_startJunction.m_roads.Length) % m_startJunction.m_roads.Length;
                }
            }
            if (roadData != null)
            {
                for (int num63 = 0; num63 < num; num63++)
                {
                    if ((m_lanes[num63].m_typeMask & RoadLane.Backward) == 0)
                    {
                        continue;
                    }
                    if ((m_lanes[num63].m_typeMask & (RoadLane.Trams | RoadLane.Trolleys)) != 0)
                    {
                        RoadLaneDestination roadLaneDestination = m_lanes[num63].m_destinations;
                        while (roadLaneDestination != null)
                        {
                            if (roadData == roadLaneDestination.m_road || roadLaneDestination.m_road.m_originalRoad == roadData)
                            {
                                if (num63 == roadLaneDestination.m_lane)
                                {
                                    roadLaneDestination.m_types |= (m_lanes[num63].m_typeMask & (RoadLane.Trains | RoadLane.Trams | RoadLane.Trolleys));
                                    break;
                                }
                            }
                            roadLaneDestination = roadLaneDestination.m_next;
                        }
                        if (roadLaneDestination == null)
                        {
                            roadLaneDestination = new RoadLaneDestination();
                            roadLaneDestination.m_road = roadData;
                            roadLaneDestination.m_lane = num63;
                            roadLaneDestination.m_types = (m_lanes[num63].m_typeMask & (RoadLane.Trains | RoadLane.Trams | RoadLane.Trolleys));
                            roadLaneDestination.CalculateData(this, num63);
                            roadLaneDestination.m_next = m_lanes[num63].m_destinations;
                            m_lanes[num63].m_destinations = roadLaneDestination;
                        }
                    }
                }
            }
            else if (array != null && array.Length == num)
            {
                for (int num64 = 0; num64 < num; num64++)
                {
                    if ((m_lanes[num64].m_typeMask & RoadLane.Backward) == 0)
                    {
                        continue;
                    }
                    for (RoadLaneDestination roadLaneDestination2 = array[num64].m_destinations; roadLaneDestination2 != null; roadLaneDestination2 = roadLaneDestination2.m_next)
                    {
                        if (m_type.m_type == RoadType.Type.Track)
                        {
                            if (roadLaneDestination2.m_road.m_type.m_type == RoadType.Type.Track)
                            {
                                continue;
                            }
                        }
                        RoadLaneDestination roadLaneDestination3;
                        for (roadLaneDestination3 = m_lanes[num64].m_destinations; roadLaneDestination3 != null; roadLaneDestination3 = roadLaneDestination3.m_next)
                        {
                            if (roadLaneDestination2.m_road == roadLaneDestination3.m_road || roadLaneDestination3.m_road.m_originalRoad == roadLaneDestination2.m_road || roadLaneDestination3.m_road.m_originalRoad2 == roadLaneDestination2.m_road)
                            {
                                if (roadLaneDestination2.m_lane == roadLaneDestination3.m_lane)
                                {
                                    if ((roadLaneDestination3.m_types & RoadLane.Trams) != 0 && (roadLaneDestination2.m_types & RoadLane.Trams) == 0)
                                    {
                                        roadLaneDestination3.m_types &= ~RoadLane.Trams;
                                    }
                                    else if ((roadLaneDestination3.m_types & RoadLane.Trams) == 0 && (roadLaneDestination2.m_types & RoadLane.Trams) != 0 && (m_lanes[num64].m_typeMask & RoadLane.Trams) != 0)
                                    {
                                        roadLaneDestination3.m_types |= RoadLane.Trams;
                                    }
                                    if ((roadLaneDestination3.m_types & RoadLane.Trolleys) != 0 && (roadLaneDestination2.m_types & RoadLane.Trolleys) == 0)
                                    {
                                        roadLaneDestination3.m_types &= ~RoadLane.Trolleys;
                                    }
                                    else if ((roadLaneDestination3.m_types & RoadLane.Trolleys) == 0 && (roadLaneDestination2.m_types & RoadLane.Trolleys) != 0 && (m_lanes[num64].m_typeMask & RoadLane.Trolleys) != 0)
                                    {
                                        roadLaneDestination3.m_types |= RoadLane.Trolleys;
                                    }
                                    break;
                                }
                            }
                        }
                        if (roadLaneDestination3 == null && (m_lanes[num64].m_typeMask & roadLaneDestination2.m_types & (RoadLane.Trams | RoadLane.Trolleys)) != 0)
                        {
                            RoadData road2 = null;
                            for (int num65 = 0; num65 < m_startJunction.m_roads.Length; num65++)
                            {
                                if (m_startJunction.m_roads[num65].m_road == roadLaneDestination2.m_road || m_startJunction.m_roads[num65].m_road.m_originalRoad == roadLaneDestination2.m_road || m_startJunction.m_roads[num65].m_road.m_originalRoad2 == roadLaneDestination2.m_road)
                                {
                                    road2 = m_startJunction.m_roads[num65].m_road;
                                }
                            }
                            if (road2 != null)
                            {
                                roadLaneDestination3 = new RoadLaneDestination();
                                roadLaneDestination3.m_road = road2;
                                roadLaneDestination3.m_lane = roadLaneDestination2.m_lane;
                                roadLaneDestination3.m_types = (roadLaneDestination2.m_types & m_lanes[num64].m_typeMask);
                                roadLaneDestination3.CalculateData(this, num64);
                                roadLaneDestination3.m_next = m_lanes[num64].m_destinations;
                                m_lanes[num64].m_destinations = roadLaneDestination3;
                            }
                        }
                    }
                }
            }
        }
        if (updateA)
        {
            RoadData roadData2 = null;
            int num45 = -1;
            int num46 = 0;
            bool flag = false;
            bool flag2 = false;
            if (m_endJunction == null)
            {
                return;
            }
            for (int num66 = 0; num66 < m_endJunction.m_roads.Length; num66++)
            {
                RoadData road3 = m_endJunction.m_roads[num66].m_road;
                if (road3 != this && m_originalRoad != null && m_originalRoad2 == null && road3.m_startJunction == m_endJunction && road3.m_endJunction == m_originalRoad.m_endJunction)
                {
                    roadData2 = road3;
                }
                if (road3 == this || m_originalRoad == road3 || m_originalRoad2 == road3)
                {
                    num45 = num66;
                }
                else if (road3.m_type.m_shoulder && !road3.m_type.m_pedestrianStreet && !m_type.m_shoulder && road3.m_type.m_type == m_type.m_type)
                {
                    for (int num67 = 0; num67 < m_type.m_laneCountB; num67++)
                    {
                        m_lanes[m_type.m_laneCountA + num67].m_typeMask |= RoadLane.SpeedLimit;
                    }
                }
            }
            if (num45 == -1)
            {
                return;
            }
            for (int num68 = 0; num68 < m_endJunction.m_roads.Length; num68++)
            {
                if (m_endJunction.m_roads[num68].m_exitLanes == 0)
                {
                    continue;
                }
                if (m_endJunction.m_roads[num68].m_road.m_type.m_pedestrianStreet)
                {
                    continue;
                }
                if (m_endJunction.m_roads[num68].m_road.m_type.m_type != m_type.m_type)
                {
                    continue;
                }
                int num69 = m_endJunction.m_roads[num68].m_angle - m_endJunction.m_roads[num45].m_angle;
                if (num69 < -65536)
                {
                    num69 += 131072;
                }
                if (num69 > 65536)
                {
                    num69 -= 131072;
                }
                if (num69 <= -num4 || num69 >= num4)
                {
                    if (num69 > 0 && num69 < 57344)
                    {
                        flag2 = true;
                    }
                    if (num69 < 0 && num69 > -57344)
                    {
                        flag = true;
                    }
                    num46 += m_endJunction.m_roads[num68].m_exitLanes;
                }
            }
            int num70 = 0;
            int num71 = m_type.m_laneCountA - 1;
            if (m_type.m_parkingLane)
            {
                if (num71 - num70 >= 2 && m_type.m_laneCountB == 0 && !flag2)
                {
                    num71 = m_type.m_laneCountA - 2;
                }
                if (num71 - num70 >= 1 && !flag)
                {
                    num70 = 1;
                }
                if (m_type.m_laneCountA >= 3 && m_type.m_laneCountB == 0 && num46 <= num71 - num70)
                {
                    num71 = m_type.m_laneCountA - 2;
                }
                if (m_type.m_laneCountA >= 2 && num46 <= num71 - num70)
                {
                    num70 = 1;
                }
            }
            int num72 = num71 - num70 + 1;
            int num73 = (num45 - 1 + m_endJunction.m_roads.Length) % m_endJunction.m_roads.Length;
            int num74 = (num45 + 1) % m_endJunction.m_roads.Length;
            int num75 = 0;
            int num76 = num46 - 1;
            while (num70 <= num71 && num73 != num45 && num74 != num45)
            {
                int num69 = m_endJunction.m_roads[num73].m_angle - m_endJunction.m_roads[num45].m_angle;
                if (num69 < -65536)
                {
                    num69 += 131072;
                }
                if (num69 > 65536)
                {
                    num69 -= 131072;
                }
                int num77 = m_endJunction.m_roads[num74].m_angle - m_endJunction.m_roads[num45].m_angle;
                if (num77 < -65536)
                {
                    num77 += 131072;
                }
                if (num77 > 65536)
                {
                    num77 -= 131072;
                }
                if (Mathf.Abs(num77) < Mathf.Abs(num69))
                {
                    if (num77 <= -num4 || num77 >= num4)
                    {
                        if (!m_endJunction.m_roads[num74].m_road.m_type.m_pedestrianStreet && m_endJunction.m_roads[num74].m_road.m_type.m_type == m_type.m_type)
                        {
                            for (int num78 = m_endJunction.m_roads[num74].m_exitLanes - 1; num78 >= 0; num78--)
                            {
                                do
                                {
                                    int num79 = num71;
                                    AddDestination(m_endJunction.m_roads[num74].m_road, m_endJunction, num79, num78, num2);
                                    if (num77 >= 57344 || num77 <= -57344)
                                    {
                                        m_lanes[num79].m_directions |= 1;
                                    }
                                    else if (num77 < -49152)
                                    {
                                        m_lanes[num79].m_directions |= 2;
                                    }
                                    else if (num77 > 49152)
                                    {
                                        m_lanes[num79].m_directions |= 4;
                                    }
                                    else if (num77 < 0)
                                    {
                                        m_lanes[num79].m_directions |= 10;
                                    }
                                    else
                                    {
                                        m_lanes[num79].m_directions |= 12;
                                    }
                                    if (m_type.m_parkingLane && m_type.m_laneCountA >= 3 && m_type.m_laneCountB == 0 && num71 == m_type.m_laneCountA - 1)
                                    {
                                        num71--;
                                    }
                                    else if ((num46 - num76) * num72 > (m_type.m_laneCountA - num71) * num46 || num76 - num75 <= num71 - num70)
                                    {
                                        num71--;
                                    }
                                    num76--;
                                }
                                while (num76 < num75 && num71 >= num70 && m_type.m_type == RoadType.Type.Track);
                            }
                        }
                    }
                    if (num73 == num74)
                    {
                        break;
                    }
                    num74 = (num74 + 1) % m_endJunction.m_roads.Length;
                }
                else
                {
                    if (num69 <= -num4 || num69 >= num4)
                    {
                        if (!m_endJunction.m_roads[num73].m_road.m_type.m_pedestrianStreet && m_endJunction.m_roads[num73].m_road.m_type.m_type == m_type.m_type)
                        {
                            for (int num80 = 0; num80 < m_endJunction.m_roads[num73].m_exitLanes; num80++)
                            {
                                do
                                {
                                    int num81 = num70;
                                    AddDestination(m_endJunction.m_roads[num73].m_road, m_endJunction, num81, num80, num2);
                                    if (num69 >= 57344 || num69 <= -57344)
                                    {
                                        m_lanes[num81].m_directions |= 1;
                                    }
                                    else if (num69 < -49152)
                                    {
                                        m_lanes[num81].m_directions |= 2;
                                    }
                                    else if (num69 > 49152)
                                    {
                                        m_lanes[num81].m_directions |= 4;
                                    }
                                    else if (num69 < 0)
                                    {
                                        m_lanes[num81].m_directions |= 10;
                                    }
                                    else
                                    {
                                        m_lanes[num81].m_directions |= 12;
                                    }
                                    if (m_type.m_parkingLane && num70 == 0)
                                    {
                                        num70++;
                                    }
                                    else if ((num75 + 1) * num72 > (num70 + 1) * num46 || num76 - num75 <= num71 - num70)
                                    {
                                        num70++;
                                    }
                                    num75++;
                                }
                                while (num76 < num75 && num71 >= num70 && m_type.m_type == RoadType.Type.Track);
                            }
                        }
                    }
                    if (num73 == num74)
                    {
                        break;
                    }
                    num73 = (num73 - 1 + m_endJunction.m_roads.Length) % m_endJunction.m_roads.Length;
                }
            }
            if (roadData2 != null)
            {
                for (int num82 = 0; num82 < num; num82++)
                {
                    if ((m_lanes[num82].m_typeMask & RoadLane.Forward) == 0)
                    {
                        continue;
                    }
                    if ((m_lanes[num82].m_typeMask & (RoadLane.Trams | RoadLane.Trolleys)) != 0)
                    {
                        RoadLaneDestination roadLaneDestination4 = m_lanes[num82].m_destinations;
                        while (roadLaneDestination4 != null)
                        {
                            if (roadData2 == roadLaneDestination4.m_road || roadLaneDestination4.m_road.m_originalRoad == roadData2)
                            {
                                if (num82 == roadLaneDestination4.m_lane)
                                {
                                    roadLaneDestination4.m_types |= (m_lanes[num82].m_typeMask & (RoadLane.Trains | RoadLane.Trams | RoadLane.Trolleys));
                                    break;
                                }
                            }
                            roadLaneDestination4 = roadLaneDestination4.m_next;
                        }
                        if (roadLaneDestination4 == null)
                        {
                            roadLaneDestination4 = new RoadLaneDestination();
                            roadLaneDestination4.m_road = roadData2;
                            roadLaneDestination4.m_lane = num82;
                            roadLaneDestination4.m_types = (m_lanes[num82].m_typeMask & (RoadLane.Trains | RoadLane.Trams | RoadLane.Trolleys));
                            roadLaneDestination4.CalculateData(this, num82);
                            roadLaneDestination4.m_next = m_lanes[num82].m_destinations;
                            m_lanes[num82].m_destinations = roadLaneDestination4;
                        }
                    }
                }
            }
            else if (array != null && array.Length == num)
            {
                for (int num83 = 0; num83 < num; num83++)
                {
                    if ((m_lanes[num83].m_typeMask & RoadLane.Forward) == 0)
                    {
                        continue;
                    }
                    for (RoadLaneDestination roadLaneDestination5 = array[num83].m_destinations; roadLaneDestination5 != null; roadLaneDestination5 = roadLaneDestination5.m_next)
                    {
                        if (m_type.m_type == RoadType.Type.Track)
                        {
                            if (roadLaneDestination5.m_road.m_type.m_type == RoadType.Type.Track)
                            {
                                continue;
                            }
                        }
                        RoadLaneDestination roadLaneDestination6;
                        for (roadLaneDestination6 = m_lanes[num83].m_destinations; roadLaneDestination6 != null; roadLaneDestination6 = roadLaneDestination6.m_next)
                        {
                            if (roadLaneDestination5.m_road == roadLaneDestination6.m_road || roadLaneDestination6.m_road.m_originalRoad == roadLaneDestination5.m_road || roadLaneDestination6.m_road.m_originalRoad2 == roadLaneDestination5.m_road)
                            {
                                if (roadLaneDestination5.m_lane == roadLaneDestination6.m_lane)
                                {
                                    if ((roadLaneDestination6.m_types & RoadLane.Trams) != 0 && (roadLaneDestination5.m_types & RoadLane.Trams) == 0)
                                    {
                                        roadLaneDestination6.m_types &= ~RoadLane.Trams;
                                    }
                                    else if ((roadLaneDestination6.m_types & RoadLane.Trams) == 0 && (roadLaneDestination5.m_types & RoadLane.Trams) != 0 && (m_lanes[num83].m_typeMask & RoadLane.Trams) != 0)
                                    {
                                        roadLaneDestination6.m_types |= RoadLane.Trams;
                                    }
                                    if ((roadLaneDestination6.m_types & RoadLane.Trolleys) != 0 && (roadLaneDestination5.m_types & RoadLane.Trolleys) == 0)
                                    {
                                        roadLaneDestination6.m_types &= ~RoadLane.Trolleys;
                                    }
                                    else if ((roadLaneDestination6.m_types & RoadLane.Trolleys) == 0 && (roadLaneDestination5.m_types & RoadLane.Trolleys) != 0 && (m_lanes[num83].m_typeMask & RoadLane.Trolleys) != 0)
                                    {
                                        roadLaneDestination6.m_types |= RoadLane.Trolleys;
                                    }
                                    break;
                                }
                            }
                        }
                        if (roadLaneDestination6 == null && (m_lanes[num83].m_typeMask & roadLaneDestination5.m_types & (RoadLane.Trams | RoadLane.Trolleys)) != 0)
                        {
                            RoadData road4 = null;
                            for (int num84 = 0; num84 < m_endJunction.m_roads.Length; num84++)
                            {
                                if (m_endJunction.m_roads[num84].m_road == roadLaneDestination5.m_road || m_endJunction.m_roads[num84].m_road.m_originalRoad == roadLaneDestination5.m_road || m_endJunction.m_roads[num84].m_road.m_originalRoad2 == roadLaneDestination5.m_road)
                                {
                                    road4 = m_endJunction.m_roads[num84].m_road;
                                }
                            }
                            if (road4 != null)
                            {
                                roadLaneDestination6 = new RoadLaneDestination();
                                roadLaneDestination6.m_road = road4;
                                roadLaneDestination6.m_lane = roadLaneDestination5.m_lane;
                                roadLaneDestination6.m_types = (roadLaneDestination5.m_types & m_lanes[num83].m_typeMask);
                                roadLaneDestination6.CalculateData(this, num83);
                                roadLaneDestination6.m_next = m_lanes[num83].m_destinations;
                                m_lanes[num83].m_destinations = roadLaneDestination6;
                            }
                        }
                    }
                }
            }
        }
    }

    private void AddDestination(RoadData road, JunctionData junction, int srcLane, int destLane, int flags)
    {
        int parkingLane = -1;
        int farParkingLane = -1;
        // Converts the target road's lane index from "nth exit lane" into its lane array index. If
        // the target has a parking lane on that side, the first exit also links to the parking
        // lane (parkingLane). On a one-way road of three or more lanes, the far parking lane is linked too
        // (farParkingLane).
        if (road.m_startJunction == junction || (road.m_startJunction != null && road.m_startJunction == junction.m_originalJunction))
        {
            if (road.m_type.m_parkingLane && road.m_type.m_laneCountA >= 2)
            {
                if (destLane == 0)
                {
                    parkingLane = 0;
                }
                if (road.m_type.m_laneCountA >= 3 && road.m_type.m_laneCountB == 0 && destLane == road.m_type.m_laneCountA - 3)
                {
                    farParkingLane = road.m_type.m_laneCountA - 1;
                }
                destLane++;
            }
        }
        else if (road.m_type.m_parkingLane && road.m_type.m_laneCountB >= 2)
        {
            if (destLane == 0)
            {
                parkingLane = road.m_type.m_laneCountA + road.m_type.m_laneCountB - 1;
            }
            if (road.m_type.m_laneCountB >= 3 && road.m_type.m_laneCountA == 0 && destLane == road.m_type.m_laneCountB - 3)
            {
                farParkingLane = 0;
            }
            destLane = road.m_type.m_laneCountA + road.m_type.m_laneCountB - 2 - destLane;
        }
        else
        {
            destLane = road.m_type.m_laneCountA + road.m_type.m_laneCountB - 1 - destLane;
        }
        RoadLaneDestination roadLaneDestination = new RoadLaneDestination();
        roadLaneDestination.m_road = road;
        roadLaneDestination.m_lane = destLane;
        roadLaneDestination.m_types = flags;
        roadLaneDestination.CalculateData(this, srcLane);
        roadLaneDestination.m_next = m_lanes[srcLane].m_destinations;
        m_lanes[srcLane].m_destinations = roadLaneDestination;
        if (parkingLane != -1)
        {
            roadLaneDestination = new RoadLaneDestination();
            roadLaneDestination.m_road = road;
            roadLaneDestination.m_lane = parkingLane;
            roadLaneDestination.m_types = flags;
            roadLaneDestination.CalculateData(this, srcLane);
            roadLaneDestination.m_next = m_lanes[srcLane].m_destinations;
            m_lanes[srcLane].m_destinations = roadLaneDestination;
        }
        if (farParkingLane != -1)
        {
            roadLaneDestination = new RoadLaneDestination();
            roadLaneDestination.m_road = road;
            roadLaneDestination.m_lane = farParkingLane;
            roadLaneDestination.m_types = flags;
            roadLaneDestination.CalculateData(this, srcLane);
            roadLaneDestination.m_next = m_lanes[srcLane].m_destinations;
            m_lanes[srcLane].m_destinations = roadLaneDestination;
        }
    }

    public override bool OverlapQuad(FixedVector2D a, FixedVector2D b, FixedVector2D c, FixedVector2D d, int minY, int maxY, ref FixedBounds3D area, int ignoreMin, int ignoreMax, bool checkAll)
    {
        bool result = false;
        FixedBounds3D quadBounds;
        quadBounds.minX = Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x));
        quadBounds.minY = minY;
        quadBounds.minZ = Mathf.Min(Mathf.Min(a.z, b.z), Mathf.Min(c.z, d.z));
        quadBounds.maxX = Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x));
        quadBounds.maxY = maxY;
        quadBounds.maxZ = Mathf.Max(Mathf.Max(a.z, b.z), Mathf.Max(c.z, d.z));
        if (!m_bounds.Overlap(quadBounds))
        {
            return result;
        }
        if (m_segments != null)
        {
            for (int i = 0; i < m_segments.Length; i++)
            {
                RoadSegmentData segment = m_segments[i];
                if ((i < ignoreMin || i > ignoreMax) && segment.m_bounds.Overlap(quadBounds))
                {
                    FixedVector3D prevPosition = segment.m_v1;
                    for (int j = 1; j <= 32; j++)
                    {
                        FixedVector3D position = FixedMath.BezierPosition3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, j << 10);
                        FixedBounds3D stepBounds;
                        stepBounds.minX = Mathf.Min(prevPosition.x, position.x) - m_radius;
                        stepBounds.minY = Mathf.Min(prevPosition.y, position.y) - 2048;
                        stepBounds.minZ = Mathf.Min(prevPosition.z, position.z) - m_radius;
                        stepBounds.maxX = Mathf.Max(prevPosition.x, position.x) + m_radius;
                        stepBounds.maxY = Mathf.Max(prevPosition.y, position.y) + 5120;
                        stepBounds.maxZ = Mathf.Max(prevPosition.z, position.z) + m_radius;
                        if (stepBounds.Overlap(quadBounds))
                        {
                            FixedVector3D tangent = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, j - 1 << 10);
                            FixedVector2D startDirection = new FixedVector2D(tangent.x, tangent.z);
                            FixedMath.Normalize2D(ref startDirection, m_radius);
                            tangent = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, j << 10);
                            FixedVector2D endDirection = new FixedVector2D(tangent.x, tangent.z);
                            FixedMath.Normalize2D(ref endDirection, m_radius);
                            FixedVector2D corner1 = new FixedVector2D(prevPosition.x - startDirection.z, prevPosition.z + startDirection.x);
                            FixedVector2D corner2 = new FixedVector2D(position.x - endDirection.z, position.z + endDirection.x);
                            FixedVector2D corner3 = new FixedVector2D(position.x + endDirection.z, position.z - endDirection.x);
                            FixedVector2D corner4 = new FixedVector2D(prevPosition.x + startDirection.z, prevPosition.z - startDirection.x);
                            if (FixedMath.QuadOverlap2D(corner1, corner2, corner3, corner4, a, b, c, d))
                            {
                                area.AddPoint(a.x, prevPosition.y + position.y >> 1, a.z);
                                area.AddPoint(b.x, prevPosition.y + position.y >> 1, b.z);
                                area.AddPoint(c.x, prevPosition.y + position.y >> 1, c.z);
                                area.AddPoint(d.x, prevPosition.y + position.y >> 1, d.z);
                                if (!checkAll)
                                {
                                    return true;
                                }
                                result = true;
                            }
                        }
                        prevPosition = position;
                    }
                }
            }
        }
        return result;
    }

    public override bool OverlapObject(ObjectData o, ref FixedBounds3D area, bool checkAll)
    {
        if (m_parent == o || o is JunctionData)
        {
            return o.OverlapObject(this, ref area, checkAll);
        }
        if (m_parent != null && m_parent.m_parent == o)
        {
            return o.OverlapObject(this, ref area, checkAll);
        }
        if (o == m_placementData)
        {
            return false;
        }
        bool result = false;
        if (m_bounds.Overlap(o.m_bounds) && m_segments != null)
        {
            for (int i = 0; i < m_segments.Length; i++)
            {
                if (o.m_parent == this && o.m_generated != -1 && Mathf.Abs(i - (o.m_generated >> 5)) <= 1)
                {
                    continue;  // children don't collide if their road segment is close
                }
                if (o.m_parent != null && o.m_parent.m_parent == this && o.m_generated != -1 && Mathf.Abs(i - (o.m_generated >> 5)) <= 1)
                {
                    continue; // children of children don't collide if their road segment is close
                }
                int ignoreMin = (o == this) ? (i - 1) : 0;
                int ignoreMax = (o == this) ? (i + 1) : -1;
                RoadSegmentData segment = m_segments[i];
                if (segment.m_bounds.Overlap(o.m_bounds))
                {
                    FixedVector3D prevPosition = segment.m_v1;
                    for (int j = 1; j <= 32; j++)
                    {
                        FixedVector3D position = FixedMath.BezierPosition3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, j << 10);
                        FixedBounds3D stepBounds;
                        stepBounds.minX = Mathf.Min(prevPosition.x, position.x) - m_radius;
                        stepBounds.minY = Mathf.Min(prevPosition.y, position.y) - 2048;
                        stepBounds.minZ = Mathf.Min(prevPosition.z, position.z) - m_radius;
                        stepBounds.maxX = Mathf.Max(prevPosition.x, position.x) + m_radius;
                        stepBounds.maxY = Mathf.Max(prevPosition.y, position.y) + 5120;
                        stepBounds.maxZ = Mathf.Max(prevPosition.z, position.z) + m_radius;
                        if (stepBounds.Overlap(o.m_bounds))
                        {
                            FixedVector3D tangent = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, j - 1 << 10);
                            FixedVector2D startDirection = new FixedVector2D(tangent.x, tangent.z);
                            FixedMath.Normalize2D(ref startDirection, m_radius);
                            tangent = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, j << 10);
                            FixedVector2D endDirection = new FixedVector2D(tangent.x, tangent.z);
                            FixedMath.Normalize2D(ref endDirection, m_radius);
                            FixedVector2D corner1 = new FixedVector2D(prevPosition.x - startDirection.z, prevPosition.z + startDirection.x);
                            FixedVector2D corner2 = new FixedVector2D(position.x - endDirection.z, position.z + endDirection.x);
                            FixedVector2D corner3 = new FixedVector2D(position.x + endDirection.z, position.z - endDirection.x);
                            FixedVector2D corner4 = new FixedVector2D(prevPosition.x + startDirection.z, prevPosition.z - startDirection.x);
                            if (o.OverlapQuad(corner1, corner2, corner3, corner4, stepBounds.minY, stepBounds.maxY, ref area, ignoreMin, ignoreMax, checkAll))
                            {
                                if (!checkAll)
                                {
                                    return true;
                                }
                                result = true;
                            }
                        }
                        prevPosition = position;
                    }
                }
            }
        }
        return result;
    }

    public override bool Raycast(Vector3 origin, Vector3 direction, ref float closest)
    {
        bool result = false;
        if (m_segments != null)
        {
            for (int i = 0; i < m_segments.Length; i++)
            {
                RoadSegmentData segment = m_segments[i];
                bool boundsHit = false;
                Vector3 nearCorner = new FixedVector3D(segment.m_bounds.minX, segment.m_bounds.minY, segment.m_bounds.minZ);
                Vector3 farCorner = new FixedVector3D(segment.m_bounds.maxX, segment.m_bounds.minY, segment.m_bounds.maxZ);
                Vector3 sizeX = new Vector3(FixedMath.FixedToFloat(segment.m_bounds.maxX - segment.m_bounds.minX), 0, 0);
                Vector3 sizeY = new Vector3(0, FixedMath.FixedToFloat(segment.m_bounds.maxY - segment.m_bounds.minY), 0);
                Vector3 sizeZ = new Vector3(0, 0, FixedMath.FixedToFloat(segment.m_bounds.maxZ - segment.m_bounds.minZ));
                if (COMath.LineRectIntersect3D(sizeX, sizeY, origin - nearCorner, direction) >= 0)
                {
                    boundsHit = true;
                }
                else if (COMath.LineRectIntersect3D(sizeZ, sizeY, origin - nearCorner, direction) >= 0)
                {
                    boundsHit = true;
                }
                else if (COMath.LineRectIntersect3D(-sizeX, sizeY, origin - farCorner, direction) >= 0)
                {
                    boundsHit = true;
                }
                else if (COMath.LineRectIntersect3D(-sizeZ, sizeY, origin - farCorner, direction) >= 0)
                {
                    boundsHit = true;
                }
                else if (COMath.LineRectIntersect3D(sizeX, sizeZ, origin - nearCorner, direction) >= 0)
                {
                    boundsHit = true;
                }
                else if (COMath.LineRectIntersect3D(sizeX, sizeZ, origin - nearCorner - sizeY, direction) >= 0)
                {
                    boundsHit = true;
                }
                if (boundsHit)
                {
                    FixedVector3D prevPosition = segment.m_v1;
                    for (int j = 1; j <= 32; j++)
                    {
                        FixedVector3D position = FixedMath.BezierPosition3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, j << 10);
                        FixedVector3D tangent = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, j - 1 << 10);
                        FixedVector2D startDirection = new FixedVector2D(tangent.x, tangent.z);
                        FixedMath.Normalize2D(ref startDirection, m_radius);
                        tangent = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, j << 10);
                        FixedVector2D endDirection = new FixedVector2D(tangent.x, tangent.z);
                        FixedMath.Normalize2D(ref endDirection, m_radius);
                        Vector3 corner1 = new FixedVector3D(prevPosition.x - startDirection.z, prevPosition.y, prevPosition.z + startDirection.x);
                        Vector3 corner2 = new FixedVector3D(position.x - endDirection.z, position.y, position.z + endDirection.x);
                        Vector3 corner3 = new FixedVector3D(position.x + endDirection.z, position.y, position.z - endDirection.x);
                        Vector3 corner4 = new FixedVector3D(prevPosition.x + startDirection.z, prevPosition.y, prevPosition.z - startDirection.x);
                        float distance = COMath.LineQuadIntersect3D(corner2 - corner1, corner4 - corner1, corner3 - corner1, origin - corner1, direction);
                        if (distance >= 0 && distance < closest)
                        {
                            closest = distance;
                            result = true;
                        }
                        prevPosition = position;
                    }
                }
            }
        }
        return result;
    }

    public override void UpdateMinimap(MinimapRenderer minimap, bool remove)
    {
        Color32 col = m_dataviewColor;
        if (col.a == 0)
        {
            col.a = 220;
        }
        if (remove)
        {
            col = new Color32(0, 0, 0, 0);
        }
        if (m_segments != null)
        {
            for (int i = 0; i < m_segments.Length; i++)
            {
                RoadSegmentData segment = m_segments[i];
                FixedVector3D prevPosition = segment.m_v1;
                for (int j = 1; j <= 32; j++)
                {
                    FixedVector3D position = FixedMath.BezierPosition3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, j << 10);
                    FixedVector3D tangent = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, j - 1 << 10);
                    FixedVector2D startDirection = new FixedVector2D(tangent.x, tangent.z);
                    FixedMath.Normalize2D(ref startDirection, m_radius);
                    tangent = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, j << 10);
                    FixedVector2D endDirection = new FixedVector2D(tangent.x, tangent.z);
                    FixedMath.Normalize2D(ref endDirection, m_radius);
                    FixedVector2D a = new FixedVector2D(prevPosition.x - startDirection.z, prevPosition.z + startDirection.x);
                    FixedVector2D b = new FixedVector2D(position.x - endDirection.z, position.z + endDirection.x);
                    FixedVector2D c = new FixedVector2D(position.x + endDirection.z, position.z - endDirection.x);
                    FixedVector2D d = new FixedVector2D(prevPosition.x + startDirection.z, prevPosition.z - startDirection.x);
                    minimap.UpdateQuad(0, col, a, b, c, d);
                    prevPosition = position;
                }
            }
        }
    }

    public override void DataViewStateUpdated(DataManager.DataviewState state, CitizenData.SocialGroup group, RoadType.Type group2, VehicleTypeObject group3, int time, CompanyData company)
    {
        Color32 color = new Color32(0, 0, 0, 0);
        switch (state)
        {
            case DataManager.DataviewState.TrafficDensity:
                if (group2 == RoadType.Type.AnyRoadType || m_typeInfo.m_type.m_type == group2)
                {
                    int density;
                    int densityDivider;
                    m_trafficDensity.GetData(out density, out densityDivider, time);
                    if (densityDivider != 0)
                    {
                        density = (int)(((long)density << 9) / densityDivider);
                    }
                    color = new Color32((byte)Mathf.Clamp(density, 0, 255), (byte)Mathf.Clamp(512 - density, 0, 255), 0, 32);
                }
                break;
        }
        if (color.r != m_dataviewColor.r || color.g != m_dataviewColor.g || color.b != m_dataviewColor.b || color.a != m_dataviewColor.a)
        {
            m_dataviewColor = color;
            if (m_gameState.m_minimapRenderer != null)
            {
                UpdateMinimap(m_gameState.m_minimapRenderer, false);
            }
            m_gameState.AddUpdatedObject(this, false);
        }
    }

    public override void SetOverlayColor(bool enabled, Color color, float parameter = -1f)
    {
        if (enabled && parameter == -1f)
        {
            m_overlayColor = color;
        }
        else
        {
            m_overlayColor = new Color(0, 0, 0, 0);
        }
        if (m_gameState != null && m_lod2RoadIndex != -1)
        {
            m_gameState.m_lodManager.UpdateRoad(this);
        }
        if (m_mapObject)
        {
            RoadObject road = (RoadObject)m_mapObject;
            if (enabled && parameter != -1f)
            {
                float trackLane = parameter < 255f ? parameter : -1f;
                float trolleyLane = parameter > 255f ? (parameter - 256f) : -1f;
                if (road.m_trackObject != null)
                {
                    road.m_trackObject.m_trackMaterial.SetColor("_EmissiveColor", color);
                    road.m_trackObject.m_trackMaterial.SetFloat("_LaneIndex", trackLane);
                }
                if (road.m_trolleyObject != null)
                {
                    road.m_trolleyObject.m_trolleyMaterial.SetColor("_EmissiveColor", color);
                    road.m_trolleyObject.m_trolleyMaterial.SetFloat("_LaneIndex", trolleyLane);
                }
            }
            else
            {
                if (road.m_trackObject != null)
                {
                    road.m_trackObject.m_trackMaterial.SetColor("_EmissiveColor", color);
                    road.m_trackObject.m_trackMaterial.SetFloat("_LaneIndex", -1f);
                }
                if (road.m_trolleyObject != null)
                {
                    road.m_trolleyObject.m_trolleyMaterial.SetColor("_EmissiveColor", color);
                    road.m_trolleyObject.m_trolleyMaterial.SetFloat("_LaneIndex", -1f);
                }
            }
            if (road.m_mainMaterial != null)
            {
                road.m_mainMaterial.SetColor("_EmissiveColor", m_overlayColor.a > 0.01f ? m_overlayColor : (Color)m_dataviewColor);
                road.m_lodMaterial.SetColor("_EmissiveColor", m_overlayColor.a > 0.01f ? m_overlayColor : (Color)m_dataviewColor);
                if (road.m_hudObject != null)
                {
                    MeshRenderer meshRenderer = (MeshRenderer)road.m_hudObject.renderer;
                    meshRenderer.sharedMaterial.SetColor("_EmissiveColor", m_overlayColor);
                }
            }
        }
    }

    public override void EmitParticles(Vector3[] positions, ref int count, int density)
    {
        int edgeOffset = Mathf.Max(m_radius - 2048, 2048);
        int num = 20;
        if (m_length > 921600)
        {
            num++;
        }
        if (m_length > 1843200)
        {
            num++;
        }
        if (m_length > 3686400)
        {
            num++;
        }
        if (m_segments != null)
        {
            for (int segmentIndex = m_segments.Length - 1; segmentIndex >= 0; segmentIndex--)
            {
                RoadSegmentData segment = m_segments[segmentIndex];
                FixedVector3D prevPosition = segment.m_v1;
                for (int i = 1; i <= 32; i++)
                {
                    FixedVector3D position = FixedMath.BezierPosition3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, i << 10);
                    FixedVector3D tangent = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, i - 1 << 10);
                    FixedVector2D startDirection = new FixedVector2D(tangent.x, tangent.z);
                    FixedMath.Normalize2D(ref startDirection, edgeOffset);
                    tangent = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, i << 10);
                    FixedVector2D endDirection = new FixedVector2D(tangent.x, tangent.z);
                    FixedMath.Normalize2D(ref endDirection, edgeOffset);
                    FixedVector3D edgeStart = new FixedVector3D(prevPosition.x - startDirection.z, prevPosition.y, prevPosition.z + startDirection.x);
                    FixedVector3D edgeEnd = new FixedVector3D(position.x - endDirection.z, position.y, position.z + endDirection.x);
                    int edgeLength = FixedMath.VectorLength3D(edgeEnd - edgeStart);
                    int particleCount = Mathf.Min((edgeLength * density >> 20) + 1, positions.Length - count);
                    if (particleCount != 0)
                    {
                        Vector3 particlePosition = edgeStart;
                        Vector3 particleStep = new Vector3(FixedMath.FixedToFloat(edgeEnd.x - edgeStart.x) / particleCount, FixedMath.FixedToFloat(edgeEnd.y - edgeStart.y) / particleCount, FixedMath.FixedToFloat(edgeEnd.z - edgeStart.z) / particleCount);
                        for (int j = 0; j < particleCount; j++)
                        {
                            positions[count++] = particlePosition;
                            particlePosition += particleStep;
                        }
                    }
                    edgeStart = new FixedVector3D(prevPosition.x + startDirection.z, prevPosition.y, prevPosition.z - startDirection.x);
                    edgeEnd = new FixedVector3D(position.x + endDirection.z, position.y, position.z - endDirection.x);
                    edgeLength = FixedMath.VectorLength3D(edgeEnd - edgeStart);
                    particleCount = Mathf.Min((edgeLength * density >> 20) + 1, positions.Length - count);
                    if (particleCount != 0)
                    {
                        Vector3 particlePosition = edgeStart;
                        Vector3 particleStep = new Vector3(FixedMath.FixedToFloat(edgeEnd.x - edgeStart.x) / particleCount, FixedMath.FixedToFloat(edgeEnd.y - edgeStart.y) / particleCount, FixedMath.FixedToFloat(edgeEnd.z - edgeStart.z) / particleCount);
                        for (int k = 0; k < particleCount; k++)
                        {
                            positions[count++] = particlePosition;
                            particlePosition += particleStep;
                        }
                    }
                    prevPosition = position;
                }
            }
        }
        base.EmitParticles(positions, ref count, density);
    }

    public override string GetModelName()
    {
        if (m_typeInfo != null)
        {
            return Locale.TryGet("GUI_HINT_tools-roads-" + m_typeInfo.m_name);
        }
        return null;
    }
}
