/// <summary>
/// Path segment that runs along a road, adding the road and its lane range to the base segment
/// data. These are serialized after the base fields in the order road, minimum lane, maximum lane,
/// and Deserialize must read them in the same order.
/// </summary>
[System.Serializable]
public class RoadPathSegment : PathManager.Segment
{
    public RoadData m_road;
    public int m_minLane;
    public int m_maxLane;
    
    /// <summary>
    /// Each value is a distinct single bit, so several can be combined with bitwise OR.
    /// </summary>
    public static readonly uint Forward = 1, Backward = 2, Trains = 16, PrivateCars = 32;
    
    public RoadPathSegment()
    {
    }
    
    public RoadPathSegment(uint typeMask, int minLane, int maxLane, uint length, uint quality, uint cost, PathManager.Segment[] connectedFrom, PathManager.Segment[] connectedTo, RoadData road)
        : base(typeMask, length, quality, cost, connectedFrom, connectedTo, null)
    {
        this.m_road = road;
        this.m_minLane = minLane;
        this.m_maxLane = maxLane;
    }
    
    public override void Serialize(DataSerializer s)
    {
        base.Serialize(s);
        
        s.WriteObject(m_road);
        s.WriteInt8(m_minLane);
        s.WriteInt8(m_maxLane);
    }
    
    public override void Deserialize(DataSerializer s)
    {
        base.Deserialize(s);
        
        m_road = (RoadData)s.ReadObject();
        m_minLane = s.ReadInt8();
        m_maxLane = s.ReadInt8();
    }
    
    public override void AfterDeserialize(DataSerializer s)
    {
        base.AfterDeserialize(s);
    }
}
