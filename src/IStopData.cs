/// <summary>
/// A place a line stops at: a stop on a road (StopData) or a depot (DepotData). Lines, the line
/// tool and citizens reach the stop's road, lanes and waiting spots through it. Every implementer
/// is a PlacementData, whose position it shows.
/// </summary>
public interface IStopData
{
	FixedVector3D m_position { get { return ((PlacementData)this).m_position; } }

	RoadData GetRoad();

	int GetLaneIndex(RoadData road, bool enter);

	int GetLanePosition(RoadData road, bool enter);

	int GetSegmentPosition(RoadData road, bool enter);

	int GetQuickPosition();

	RoadPathSegment GetTramStopSegment(RoadData road, bool enter, out int laneIndex, out int lanePos);

	RoadPathSegment GetTrolleyStopSegment(RoadData road, bool enter, out int laneIndex, out int lanePos);

	bool GetCharacterPosition(out FixedVector3D doorPosition, out FixedVector3D waitPosition, ref ulong seed);

	void UpdateTeleportPosition(RoadData parent, FixedVector3D position, int angle);

	bool CanStopHere();

	int GetQuality();

	void AddToLine(LineData.Stop lineStop);

	void RemoveFromLine(LineData.Stop lineStop);
}
