/*
 * Simulates one road vehicle, or the head of a chain of trailer cars, moving it along a path of
 * road segments in fixed-point units and driving its pooled Unity object. Each tick,
 * SimulationTick(frame, divX, divZ) runs the head's protected SimulationTick, which takes a limit
 * from CalculateMaxSpeed, advances m_frameData2 and lets UpdatePosition cross segments; trailers
 * then follow through TrailerTick. Lanes hold doubly linked vehicle lists sorted by position, and
 * junction connections hold one reserving vehicle, so inserts, removals and reservations must stay
 * paired. m_frameData1 keeps the previous tick so GetInterpolatedPosition can blend positions for
 * UpdateGameObject.
 */
using System.Threading;
using System;
using System.IO;
using System.Runtime.Serialization;
using UnityEngine;

/**
 * Vehicle data instance.
 */
[Serializable]
public class VehicleData : ISerializable, IDataContainer
{
	// Contexts
	[NonSerialized]
	public GameState m_gameState;
	/// <summary>
	/// All context and link fields carry NonSerialized, but because the class implements
	/// ISerializable, the streaming constructor and GetObjectData decide what is stored. The owner
	/// and lane links are written except for remoting or partial DataSerializer streams; on reading
	/// those, the owner becomes the receiving player's company and the links start empty.
	/// </summary>
	[NonSerialized]
	public OwnerBase m_owner;
	[NonSerialized]
	public VehicleObject m_prefabObject;
	/// <summary>
	/// The visible instance. UpdateGameObject takes it from the instance pool only while
	/// m_tempNearCamera is set and the vehicle is not waiting for space. It goes back to the pool
	/// when the flag is clear, or after a deleted or failed vehicle has faded out.
	/// </summary>
	[NonSerialized]
	public VehicleObject m_gameObject;
	/// <summary>
	/// Only a chain head whose prefab type names a transport object gets one. It is kept while near
	/// the camera or while m_forceUpdate is set, and is moved to the same interpolated position as
	/// the vehicle.
	/// </summary>
	[NonSerialized]
	public TransportObject m_transportObject;
	
	// Divisions and lanes
	[NonSerialized]
	public VehicleData m_nextInDivision;
	/// <summary>
	/// Lane list links. RoadLane.m_vehicles is the list head and holds the smallest
	/// m_frameData2.m_segmentPos, so m_nextInLane is the vehicle ahead and m_prevInLane the one
	/// behind. InsertToLane, RemoveFromLane and CheckLaneOrder keep that order. Deleted vehicles
	/// can stay linked and are unlinked when other code meets them. m_nextInDivision is the spatial
	/// division list; SimulationTick clears it before the vehicle is re-added to another division.
	/// </summary>
	[NonSerialized]
	public VehicleData m_nextInLane;
	[NonSerialized]
	public VehicleData m_prevInLane;
	[NonSerialized]
	public VehicleData m_nextUpdated;
	[NonSerialized]
	public VehicleData m_tempNext;
	
	// Position
	public FixedVector3D m_position;
	/// <summary>
	/// m_position is the curve point at the current m_segmentPos, raised by 102 units. m_tangent is
	/// the curve tangent there, reversed on lanes without the Forward flag. UpdatePosition rewrites
	/// both after every move.
	/// </summary>
	public FixedVector3D m_tangent;
	/// <summary>
	/// Frame of the last tick. Ticks run at most once per 16-frame block, and
	/// GetInterpolatedPosition divides refFrame minus this value by 16 to get its blend factor.
	/// </summary>
	public uint m_tickFrame;
	[NonSerialized]
	public RoadPathSegment[] m_path;
	/// <summary>
	/// Two snapshots: m_frameData1 is the state at the start of the latest tick and m_frameData2
	/// the state after it. Simulation moves m_frameData2; rendering interpolates from the first to
	/// the second.
	/// </summary>
	public FrameData m_frameData1;
	public FrameData m_frameData2;
	/// <summary>
	/// New vehicles start as WaitingSpace, which keeps them still until the protected
	/// SimulationTick finds room ahead of and behind them.
	/// </summary>
	public ErrorState m_errorState = ErrorState.WaitingSpace;
	/// <summary>
	/// Lane index and position where the path ends on its last segment. AddPath clamps the lane to
	/// the road's lane count and moves the position forward by half the chain length, capped at the
	/// lane length. TryParkHere, UpdateTargetLane and DecideLaneIndex steer toward it.
	/// </summary>
	public int m_endLane;
	public int m_endPos;
	/// <summary>
	/// Grows by 16 each tick the vehicle does not move and resets to 0 when it does. InsertReserved
	/// and CheckReserved compare it with 300, 500, 3200 and 3600 to decide crosswalk requests and
	/// to release stuck junctions.
	/// </summary>
	public int m_stopTimer;
	/// <summary>
	/// Speed cap set by other vehicles through the neighbouring-lane CalculateMaxSpeed overload.
	/// The protected SimulationTick applies it once, then resets it to twice the prefab maximum
	/// speed, so each cap lasts a single tick.
	/// </summary>
	public int m_forcedMaxSpeed;
	/// <summary>
	/// Packed colours: the low three bytes are red, green and blue. m_color2 also uses its top byte
	/// as alpha when UpdateGameObject applies it to the material.
	/// </summary>
	public uint m_color1;
	public uint m_color2;
	/// <summary>
	/// Door animation request read by UpdateGameObject; it is stored as an int and written in 8
	/// bits by Serialize.
	/// </summary>
	public AnimState m_animState;
	/// <summary>
	/// Written in 16 bits by Serialize and read back the same way.
	/// </summary>
	public int m_passengerCount;
	
	// Trailer vehicles
	public VehicleData m_leader;
	/// <summary>
	/// Chain links: the head has no m_leader and m_trailer points toward the tail. AddTrailer
	/// appends at the tail, and RemoveVehicle cuts both neighbours and marks them FatalError.
	/// </summary>
	public VehicleData m_trailer;
	/// <summary>
	/// On the head, the summed length of all cars minus each coupling's m_trailerOverlap; on a
	/// trailer, the same total for itself and the cars behind it. UpdateLength sets both, and
	/// spacing, lane booking and parking checks all use it.
	/// </summary>
	public int m_totalLength;
	/// <summary>
	/// Set by AddTrailer when a trailer uses the same prefab as the vehicle it was added through.
	/// It mirrors pivot, anchors, wire offset and door positions and reverses the look direction
	/// when drawing.
	/// </summary>
	public bool m_rotated;
	
	// Statistics
	public int m_distance;
	
	// Rendering
	public bool m_tempNearCamera;
	/// <summary>
	/// m_tempNearCamera is set from outside and cleared by UpdateGameObject each call, so the
	/// visible object survives only while the flag keeps being raised. m_forceUpdate keeps only the
	/// transport object alive.
	/// </summary>
	public bool m_forceUpdate;
	/// <summary>
	/// Parking progress: TryChangeLane turns any nonzero value into 1, UpdateTargetLane sets 2 when
	/// sliding into a parking spot, and 3 lets a WaitingSpace vehicle still move and is dropped to
	/// 1 by CalculateMaxSpeed once no target lane is left.
	/// </summary>
	public int m_parkingState;
	/// <summary>
	/// Fade value from 0 to 1. It rises or falls by twice the frame time per UpdateGameObject call
	/// and is sent to the shader as the alpha of _MaskedColorR0.
	/// </summary>
	public float m_visibility;
	/// <summary>
	/// Sideways offset added to lane offsets in CalculatePosition, negated on backward lanes, and
	/// copied to trailers by AddTrailer.
	/// </summary>
	public int m_laneOffset;
	
	// Public transport
	public bool m_emergency;
	/// <summary>
	/// When this line vehicle has depot cars, the powered ones set the averaged acceleration in the
	/// protected SimulationTick. m_emergency lets the vehicle ignore light states in InsertReserved
	/// and counts as public transport for bus lanes in DecideLaneIndex.
	/// </summary>
	public LineData.Vehicle m_lineVehicle;
	
	// Constructors
	public VehicleData()
	{
	}
	
	/// <summary>
	/// Streaming constructor for the .NET formatter. context.Context must be a PlayerBase, whose
	/// game state supplies m_dataFormatVersion for the gated fields. Under remoting the lane links
	/// are not read and stay null, and the owner becomes the receiving player's company. The prefab
	/// is looked up again by its stored id.
	/// </summary>
	protected VehicleData(SerializationInfo info, StreamingContext context)
	{
		m_gameState = ((PlayerBase) context.Context).m_gameState;
		if (context.State == StreamingContextStates.Remoting)
		{
			m_owner = ((PlayerBase) context.Context).m_playerData.m_companyData;
			m_nextInDivision = null;
			m_nextInLane = null;
			m_prevInLane = null;
		}
		else
		{
			m_owner = (OwnerBase) info.GetValue("owner", typeof(OwnerBase));
			m_nextInDivision = (VehicleData) info.GetValue("nextInDivision", typeof(VehicleData));
			m_nextInLane = (VehicleData) info.GetValue("nextInLane", typeof(VehicleData));
			m_prevInLane = (VehicleData) info.GetValue("prevInLane", typeof(VehicleData));
		}
		m_prefabObject = DataStoreManager.GetVehicleInfo(info.GetString("prefabID"));
		m_position = (FixedVector3D) info.GetValue("position", typeof(FixedVector3D));
		m_tangent = (FixedVector3D) info.GetValue("tangent", typeof(FixedVector3D));
		m_tickFrame = info.GetUInt32("tickFrame");
		m_path = (RoadPathSegment[]) info.GetValue("path", typeof(RoadPathSegment[]));
		m_frameData1 = (FrameData) info.GetValue("frameData1", typeof(FrameData));
		m_frameData2 = (FrameData) info.GetValue("frameData2", typeof(FrameData));
		m_errorState = (ErrorState) info.GetInt32("errorState");
		m_endLane = info.GetInt32("endLane");
		m_endPos = info.GetInt32("endPos");
		m_stopTimer = info.GetInt32("stopTimer");
		m_forcedMaxSpeed = info.GetInt32("forcedMaxSpeed");
		m_color1 = info.GetUInt32("color1");
		m_color2 = info.GetUInt32("color2");
		m_animState = (AnimState) info.GetInt32("animState");
		m_passengerCount = info.GetInt32("passengerCount");
		m_leader = (VehicleData) info.GetValue("leader", typeof(VehicleData));
		m_trailer = (VehicleData) info.GetValue("trailer", typeof(VehicleData));
		m_totalLength = info.GetInt32("totalLength");
		m_rotated = info.GetBoolean("rotated");
		// Fields added in later data formats are read only when the saved version is at least the
		// given number. Older data leaves them at their defaults, 0 or false, since GetInt32 on an
		// absent key would throw.
		if (m_gameState.m_dataFormatVersion >= 2012051000)
		{
			m_distance = info.GetInt32("distance");
		}
		if (m_gameState.m_dataFormatVersion >= 2012061200)
		{
			m_parkingState = info.GetInt32("parkingState");
		}
		if (m_gameState.m_dataFormatVersion >= 2012083000)
		{
			m_laneOffset = info.GetInt32("laneOffset");
		}
		if (m_gameState.m_dataFormatVersion >= 2012111600)
		{
			m_emergency = info.GetBoolean("emergency");
		}
	}
	
	/// <summary>
	/// Mirror of the streaming constructor: key names and types must match it. The version-gated
	/// fields are always written, and the prefab is saved only as its m_id, so m_prefabObject must
	/// be set before saving.
	/// </summary>
	public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		if (context.State != StreamingContextStates.Remoting)
		{
			info.AddValue("owner", m_owner);
			info.AddValue("nextInDivision", m_nextInDivision);
			info.AddValue("nextInLane", m_nextInLane);
			info.AddValue("prevInLane", m_prevInLane);
		}
		info.AddValue("prefabID", m_prefabObject.m_id);
		info.AddValue("position", m_position);
		info.AddValue("tangent", m_tangent);
		info.AddValue("tickFrame", m_tickFrame);
		info.AddValue("path", m_path);
		info.AddValue("frameData1", m_frameData1);
		info.AddValue("frameData2", m_frameData2);
		info.AddValue("errorState", (int) m_errorState);
		info.AddValue("endLane", m_endLane);
		info.AddValue("endPos", m_endPos);
		info.AddValue("stopTimer", m_stopTimer);
		info.AddValue("forcedMaxSpeed", m_forcedMaxSpeed);
		info.AddValue("color1", m_color1);
		info.AddValue("color2", m_color2);
		info.AddValue("animState", (int) m_animState);
		info.AddValue("passengerCount", m_passengerCount);
		info.AddValue("leader", m_leader);
		info.AddValue("trailer", m_trailer);
		info.AddValue("totalLength", m_totalLength);
		info.AddValue("rotated", m_rotated);
		info.AddValue("distance", m_distance);
		info.AddValue("parkingState", m_parkingState);
		info.AddValue("laneOffset", m_laneOffset);
		info.AddValue("emergency", m_emergency);
	}
	
	/// <summary>
	/// Binary form for DataSerializer. Deserialize reads the same fields in the same order with the
	/// same widths (8, 16, 24 or 32 bits), so a change on one side must be made on the other, and
	/// each value must fit its width.
	/// </summary>
	public virtual void Serialize(DataSerializer s)
	{
		// A partial stream leaves out the owner and the lane and division links; Deserialize then
		// takes the owner from s.player and clears the links.
		if (!s.partial)
		{
			s.WriteObject(m_owner);
			s.WriteObject(m_nextInDivision);
			s.WriteObject(m_nextInLane);
			s.WriteObject(m_prevInLane);
		}
		s.WriteSharedString(m_prefabObject.m_id);
		m_position.Serialize24(s);
		m_tangent.Serialize24(s);
		s.WriteUInt32(m_tickFrame);
		s.WriteObjectArray(m_path);
		m_frameData1.Serialize(s);
		m_frameData2.Serialize(s);
		s.WriteInt8((int) m_errorState);
		s.WriteInt8(m_endLane);
		s.WriteInt24(m_endPos);
		s.WriteInt32(m_stopTimer);
		s.WriteInt24(m_forcedMaxSpeed);
		s.WriteUInt32(m_color1);
		s.WriteUInt32(m_color2);
		s.WriteInt8((int) m_animState);
		s.WriteInt16(m_passengerCount);
		s.WriteObject(m_leader);
		s.WriteObject(m_trailer);
		s.WriteInt24(m_totalLength);
		s.WriteBool(m_rotated);
		s.WriteInt32(m_distance);
		s.WriteInt8(m_parkingState);
		s.WriteInt16(m_laneOffset);
		s.WriteBool(m_emergency);
	}
	
	/// <summary>
	/// Restores state written by Serialize. From a full stream the lane and division links come
	/// back as object references, so the lists are rebuilt only as consistent as they were when
	/// saved.
	/// </summary>
	public virtual void Deserialize(DataSerializer s)
	{
		m_gameState = s.gameState;
		if (s.partial)
		{
			m_owner = s.player.m_playerData.m_companyData;
			m_nextInDivision = null;
			m_nextInLane = null;
			m_prevInLane = null;
		}
		else
		{
			m_owner = (OwnerBase) s.ReadObject();
			m_nextInDivision = (VehicleData) s.ReadObject();
			m_nextInLane = (VehicleData) s.ReadObject();
			m_prevInLane = (VehicleData) s.ReadObject();
		}
		m_prefabObject = DataStoreManager.GetVehicleInfo(s.ReadSharedString());
		m_position.Deserialize24(s);
		m_tangent.Deserialize24(s);
		m_tickFrame = s.ReadUInt32();
		m_path = s.ReadObjectArray<RoadPathSegment>();
		m_frameData1.Deserialize(s);
		m_frameData2.Deserialize(s);
		m_errorState = (ErrorState) s.ReadInt8();
		m_endLane = s.ReadInt8();
		m_endPos = s.ReadInt24();
		m_stopTimer = s.ReadInt32();
		m_forcedMaxSpeed = s.ReadInt24();
		m_color1 = s.ReadUInt32();
		m_color2 = s.ReadUInt32();
		m_animState = (AnimState) s.ReadInt8();
		m_passengerCount = s.ReadInt16();
		m_leader = (VehicleData) s.ReadObject();
		m_trailer = (VehicleData) s.ReadObject();
		m_totalLength = s.ReadInt24();
		m_rotated = s.ReadBool();
		m_distance = s.ReadInt32();
		m_parkingState = s.ReadInt8();
		m_laneOffset = s.ReadInt16();
		m_emergency = s.ReadBool();
	}
	
	public virtual void AfterDeserialize(DataSerializer s)
	{
	}
	
	// Set target (for flying vehicles)
	public virtual void SetTarget(FixedVector3D source, FixedVector3D target)
	{
		// Only subclasses that override SetTarget can be given a target; this base type throws on
		// every call.
		throw new Exception("SetTarget not supported on regular VehicleData");
	}
	
	// Initial pathfinding
	public bool AddPath(RoadPathSegment[] path, int startLane, int startPos, int endLane, int endPos)
	{
		while (!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT));
		// The TryEnter loop above retries with GameState.SYNCHRONIZE_TIMEOUT until it holds this
		// object's monitor, and the finally block releases it on every return path, including the
		// early rejection.
		try
		{
			// Any segment with no road rejects the whole path: the vehicle becomes FatalError,
			// returns false, and m_path is left as it was.
			for (int i = 0; i < path.Length; i++)
			{
				if (path[i].m_road == null)
				{
					m_errorState = ErrorState.FatalError;
					return false;
				}
			}
			// The length is computed lazily because the end and start positions below are offset
			// by half of it.
			if (m_totalLength == 0)
			{
				UpdateLength();
			}
			// With no current path the new one is installed from scratch; otherwise the branch
			// below appends it to the running path while cars are moving.
			if (m_path == null)
			{
				m_path = path;
				m_errorState = ErrorState.WaitingSpace;
				RoadPathSegment roadPathSegment = path[path.Length - 1];
				// Clamps the end lane to the last lane index: forward plus backward lanes, plus
				// two more when the platform is at least 5120 wide, minus one. Example: 2 + 2
				// lanes with platform width 5120 allow at most index 5, so an endLane of 7 becomes
				// 5.
				m_endLane = Mathf.Min(endLane, roadPathSegment.m_road.m_type.m_laneCountA + roadPathSegment.m_road.m_type.m_laneCountB + ((roadPathSegment.m_road.m_type.m_platformWidth >= 5120) ? 2 : 0) - 1);
				// Moves the stop point forward by half the chain length, capped at the lane
				// length. Example: endPos 10000 with m_totalLength 8192 gives 14096 unless the
				// lane is shorter.
				m_endPos = Mathf.Min(roadPathSegment.m_road.m_lanes[m_endLane].m_length, endPos + (m_totalLength >> 1));
				m_frameData2.m_prevLaneIndex = -1;
				// A startLane of -1 asks DecideLaneIndex to pick the lane for segment 0; the next
				// segment's lane is then chosen relative to it.
				m_frameData2.m_laneIndex = ((startLane != -1) ? startLane : DecideLaneIndex(0, -1));
				m_frameData2.m_targetLane = -1;
				m_frameData2.m_laneChange = 0;
				m_frameData2.m_nextLaneIndex = DecideLaneIndex(1, m_frameData2.m_laneIndex);
				m_frameData2.m_segmentIndex = 0;
				// m_segmentPos marks the front, so it starts at least one chain length into the
				// lane, leaving room for every car behind it. Example: length 8192 with startPos 0
				// gives 8192; startPos 20000 gives 24096.
				m_frameData2.m_segmentPos = Mathf.Max(m_totalLength, startPos + (m_totalLength >> 1));
				m_frameData2.m_direction = 0;
				// InsertToLaneWait sorts by m_frameData2.m_segmentPos, so it must run after the
				// lane index and position above are set.
				InsertToLaneWait(m_path[0].m_road.m_lanes[m_frameData2.m_laneIndex]);
				UpdatePosition(ref m_frameData2);
				// Both snapshots match, so the first interpolation shows no movement.
				m_frameData1 = m_frameData2;
				m_stopTimer = 0;
				
				// Update trailers
				for (VehicleData trailer = m_trailer; trailer != null; trailer = trailer.m_trailer)
				{
					// Trailers share the array and wait; their positions are copied from the
					// leader in TrailerTick once the leader has left WaitingSpace.
					trailer.m_path = path;
					trailer.m_errorState = ErrorState.WaitingSpace;
				}
			}
			else
			{
				// Extend existing path
				int trimLength = m_frameData1.m_segmentIndex - 1;
				// Segments behind the rearmost car can be dropped: trimLength is the smallest
				// previous-tick segment index in the chain minus one, floored at 0. Example: head
				// at 5 and trailer at 4 trim three segments.
				VehicleData trailer = m_trailer;
				while (trailer != null)
				{
					trimLength = Mathf.Min(trimLength, trailer.m_frameData1.m_segmentIndex - 1);
					trailer = trailer.m_trailer;
				}
				trimLength = Mathf.Max(0, trimLength);
				int dupIndex = 0;
				// When the new path begins with the current last segment (compared with ==), that
				// copy is skipped so the segment is not repeated.
				if (path[0] == m_path[m_path.Length - 1])
				{
					dupIndex++;
				}
				// Size example: old length 8, new length 5, trim 3 and one duplicate give 8 + 5 -
				// 3 - 1 = 9 entries.
				RoadPathSegment[] newPath = new RoadPathSegment[m_path.Length + path.Length - trimLength - dupIndex];
				int j = 0;
				for (int i = trimLength; i < m_path.Length; i++)
				{
					newPath[j++] = m_path[i];
				}
				for (int i = dupIndex; i < path.Length; i++)
				{
					newPath[j++] = path[i];
				}
				RoadPathSegment roadPathSegment = path[path.Length - 1];
				m_endLane = Mathf.Min(endLane, roadPathSegment.m_road.m_type.m_laneCountA + roadPathSegment.m_road.m_type.m_laneCountB + ((roadPathSegment.m_road.m_type.m_platformWidth >= 5120) ? 2 : 0) - 1);
				m_endPos = Mathf.Min(roadPathSegment.m_road.m_lanes[m_endLane].m_length, endPos + (m_totalLength >> 1));
				// Every car in the chain gets the new array and has its segment indexes in both
				// snapshots shifted down by trimLength, so they still name the same segments.
				trailer = this;
				while (trailer != null)
				{
					trailer.m_path = newPath;
					trailer.m_frameData1.m_segmentIndex -= trimLength;
					trailer.m_frameData2.m_segmentIndex -= trimLength;
					trailer = trailer.m_trailer;
				}
				// A next lane of -1 means the old path ended on this segment; now that segments
				// follow, one is chosen.
				if (m_frameData2.m_nextLaneIndex == -1)
				{
					m_frameData2.m_nextLaneIndex = DecideLaneIndex(m_frameData2.m_segmentIndex + 1, m_frameData2.m_laneIndex);
				}
				m_stopTimer = 0;
			}
			return true;
		}
		finally
		{
			Monitor.Exit(this);
		}
	}
	
	// Add trailer vehicle
	public VehicleData AddTrailer(VehicleObject prefab)
	{
		// Appends a car at the tail of the chain, not directly after this vehicle. The new car
		// shares game state, owner, colours and lane offset; its path and frames are filled later
		// by AddPath or TrailerTick, and it is not placed on any lane here.
		VehicleData vehicle = new VehicleData();
		vehicle.m_gameState = m_gameState;
		vehicle.m_prefabObject = prefab;
		vehicle.m_owner = m_owner;
		vehicle.m_color1 = m_color1;
		vehicle.m_color2 = m_color2;
		vehicle.m_laneOffset = m_laneOffset;
		vehicle.m_rotated = (prefab == m_prefabObject);
		VehicleData leader = this;
		while (leader.m_trailer != null)
		{
			leader = leader.m_trailer;
		}
		vehicle.m_leader = leader;
		leader.m_trailer = vehicle;
		// Totals are recomputed from this vehicle down the chain, so a head's m_totalLength
		// includes the new car when this is the head.
		UpdateLength();
		return vehicle;
	}
	
	// Get vehicle capacity
	public int GetCapacity()
	{
		// Sums prefab capacities along the chain, then scales by the type's percentage rule with
		// rounding and a floor of 1. Example: 40 + 10 seats with rule 120 give (6000 + 50) / 100 =
		// 60. A zero sum, or a prefab with no type, returns the raw sum.
		int capacity = m_prefabObject.m_capacity;
		VehicleData trailer = m_trailer;
		while (trailer != null)
		{
			capacity += trailer.m_prefabObject.m_capacity;
			trailer = trailer.m_trailer;
		}
		if (m_prefabObject.m_type != null && capacity != 0)
		{
			return Mathf.Max(1, (capacity * m_prefabObject.m_type.m_vehicleCapacityRule + 50) / 100);
		}
		return capacity;
	}
	
	// Recalculate total length of vehicle with trailers
	protected void UpdateLength()
	{
		// Walks the chain adding each car's length and subtracting the overlap of every coupling,
		// and recurses so each trailer holds the total for itself and the cars behind it. Example:
		// car 8192, trailer 6144, overlap 1024 give the head 13312 and the trailer 6144.
		m_totalLength = 0;
		VehicleData vehicle = this;
		while (vehicle != null)
		{
			m_totalLength += vehicle.m_prefabObject.m_generatedInfo.m_length;
			if (vehicle.m_trailer != null)
			{
				m_totalLength -= vehicle.m_prefabObject.m_trailerOverlap;
				vehicle.m_trailer.UpdateLength();
			}
			vehicle = vehicle.m_trailer;
		}
	}
	
	// Check position against bounds
	public bool CheckBounds(FixedBounds3D bounds)
	{
		// Treats the vehicle as a box reaching twice its length in x and z and twice its height in
		// y around m_position, and returns true unless that box lies wholly beyond one side of the
		// bounds.
		int length2 = m_prefabObject.m_generatedInfo.m_length << 1;
		int height2 = m_prefabObject.m_generatedInfo.m_height << 1;
		return !(m_position.x - length2 > bounds.maxX || m_position.y - height2 > bounds.maxY || m_position.z - length2 > bounds.maxZ
			|| m_position.x + length2 < bounds.minX || m_position.y + height2 < bounds.minY || m_position.z + length2 < bounds.minZ);
	}
	
	// Line test
	public bool Raycast(Vector3 origin, Vector3 direction, ref float closest)
	{
		// Without a visible object there is no transform position to test against.
		if (m_gameObject == null) return false;
		
		// Builds an oriented box from the tangent, the horizontal perpendicular and the up vector
		// scaled to the prefab's length, width and height. The tangent is scaled by minus the
		// length, so start lands on one bottom corner of the footprint.
		Vector3 tangent = (Vector3) m_tangent;
		tangent.Normalize();
		Vector3 perpendicular = new Vector3(tangent.z, 0.0f, -tangent.x);
		perpendicular.Normalize();
		Vector3 upward = Vector3.Cross(tangent, perpendicular) * FixedMath.FixedToFloat(m_prefabObject.m_generatedInfo.m_height);
		tangent *= FixedMath.FixedToFloat(-m_prefabObject.m_generatedInfo.m_length);
		perpendicular *= FixedMath.FixedToFloat(m_prefabObject.m_generatedInfo.m_width);
		Vector3 start = m_gameObject.transform.position - tangent * 0.5f - perpendicular * 0.5f;
		
		bool found = false;
		// Each LineRectIntersect3D call tests one face spanned by two edges from the current
		// corner. closest only falls for a non-negative hit nearer than its value, so one closest
		// can be carried across several vehicles.
		float v = COMath.LineRectIntersect3D(tangent, upward, origin - start, direction);
		if (v >= 0.0f && v < closest)
		{
			closest = v;
			found = true;
		}
		v = COMath.LineRectIntersect3D(perpendicular, upward, origin - start, direction);
		if (v >= 0.0f && v < closest)
		{
			closest = v;
			found = true;
		}
		
		// Moving to the diagonal corner lets the remaining two side faces use negated edges.
		start += tangent + perpendicular;
		v = COMath.LineRectIntersect3D(-tangent, upward, origin - start, direction);
		if (v >= 0.0f && v < closest)
		{
			closest = v;
			found = true;
		}
		v = COMath.LineRectIntersect3D(-perpendicular, upward, origin - start, direction);
		if (v >= 0.0f && v < closest)
		{
			closest = v;
			found = true;
		}
		
		// From the upper diagonal corner only the top face is tested; the bottom face is never
		// tested.
		start += upward;
		v = COMath.LineRectIntersect3D(-tangent, -perpendicular, origin - start, direction);
		if (v >= 0.0f && v < closest)
		{
			closest = v;
			found = true;
		}
		
		// True only when this vehicle produced a hit nearer than closest held on entry.
		return found;
	}
	
	// Update
	public bool SimulationTick(uint frame, int divX, int divZ)
	{
		// Returns true when the caller should take this vehicle out of division (divX, divZ):
		// deleted vehicles clear their link and path and leave, and vehicles that moved into
		// another division are re-added there.
		if (m_errorState == ErrorState.Deleted)
		{
			m_nextInDivision = null;
			m_path = null;
			return true;
		}
		
		// Parked vehicles are not simulated and stay in their current division.
		if (m_errorState == ErrorState.Parked) return false;
		
		// Only the chain head ticks; trailers are moved by its loop below, and every car still
		// goes through the division check.
		if (m_leader == null)
		{
			// Masking off the low four bits runs the tick at most once per 16-frame block.
			// Example: m_tickFrame 32 and frame 40 both mask to 32, so nothing happens; frame 48
			// runs.
			if ((m_tickFrame & 0xFFFFFFF0U) == (frame & 0xFFFFFFF0U)) return false;
			
			if (m_errorState != ErrorState.FatalError)
			{
				// Any exception from the tick or a trailer tick is logged and turns the head
				// FatalError; it is then never ticked again, though m_tickFrame still advances.
				try
				{
					SimulationTick();
					VehicleData trailer = m_trailer;
					while (trailer != null)
					{
						trailer.TrailerTick();
						trailer.m_tickFrame = frame;
						trailer = trailer.m_trailer;
					}
				}
				catch (Exception e)
				{
					AllaNia.Error(LogLevel.Core, e.Message + "\n" + e.StackTrace);
					m_errorState = ErrorState.FatalError;
				}
			}
			
			m_tickFrame = frame;
		}
		
		// Split between divisions
		int posX = Mathf.Clamp((m_position.x + 4194304) >> 16, 0, 127);
		int posZ = Mathf.Clamp((m_position.z + 4194304) >> 16, 0, 127);
		if (posX != divX || posZ != divZ)
		{
			m_nextInDivision = null;
			// The link is cleared first because AddVehicle relinks the vehicle into the new
			// division's list; returning true tells the caller to unlink it from the old one.
			m_gameState.m_objectManager.AddVehicle(this, posX, posZ);
			return true;
		}
		return false;
	}
	
	// Try to park vehicle here
	public bool TryParkHere()
	{
		// Parks only when the front is within 8192 of m_endPos or past it, the vehicle is NoError,
		// no lane change is pending and the current road exists.
		int segmentPos = m_frameData2.m_segmentPos;
		if (segmentPos < m_endPos - 8192) return false;
		if (m_errorState != ErrorState.NoError) return false;
		if (m_frameData2.m_targetLane != -1) return false;
		if (m_path == null || m_path[m_frameData2.m_segmentIndex].m_road == null) return false;
		
		RoadData road = m_path[m_frameData2.m_segmentIndex].m_road;
		RoadLane lane = road.m_lanes[m_frameData2.m_laneIndex];
		// Lanes with a nonzero m_directions keep 24576 clear before their end. The car must lie
		// wholly in the lane: front before the length minus that margin and rear past 0.
		int margin = (lane.m_directions != 0) ? 24576 : 0;
		if ((lane.m_typeMask & RoadLane.Parking) != 0 && segmentPos < lane.m_length - margin && segmentPos - m_totalLength > 0)
		{
			ObjectData objectData = road.m_children;
			bool nearStop = false;
			while (objectData != null)
			{
				if (objectData is StopData)
				{
					StopData stopData = (StopData) objectData;
					int stopPos = stopData.GetLanePosition(road, false);
					// The car spans segmentPos - m_totalLength to segmentPos and may not overlap
					// the band 16384 either side of a stop on the same lane. Example: stop at
					// 50000, front 40000, length 8192: rear 31808 is below 66384 and front is
					// above 33616, so it will not park.
					if (stopData.m_laneIndex == m_frameData2.m_laneIndex && segmentPos > stopPos - 16384 && segmentPos - m_totalLength < stopPos + 16384)
					{
						nearStop = true;
					}
				}
				objectData = objectData.m_nextChild;
			}
			
			if (!nearStop)
			{
				m_errorState = ErrorState.Parked;
				return true;
			}
		}
		return false;
	}
	
	// Update
	protected virtual void SimulationTick()
	{
		while (!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT));
		try
		{
			// The previous state is saved before any change so rendering can blend from it.
			m_frameData1 = m_frameData2;
			
			// A missing current road is fatal; a missing road just ahead cuts the path short so it
			// can be planned again.
			if (m_path == null || m_path[m_frameData2.m_segmentIndex].m_road == null)
			{
				m_errorState = ErrorState.FatalError;
			}
			else if (m_frameData2.m_segmentIndex < m_path.Length - 1 && m_path[m_frameData2.m_segmentIndex + 1].m_road == null)
			{
				// st is the stopping distance at full speed, maxSpeed² / braking / 2; example 1000
				// and 100 give 5000. If the lane end is nearer, the vehicle cannot stop and fails.
				// Otherwise the path shrinks to the current segment with PathObsolete, and both
				// snapshots are re-indexed to 0.
				int st = m_prefabObject.m_maxSpeed * m_prefabObject.m_maxSpeed / m_prefabObject.m_braking >> 1;
				if (m_frameData2.m_segmentPos + st >= m_path[m_frameData2.m_segmentIndex].m_road.m_lanes[m_frameData2.m_laneIndex].m_length)
				{
					m_errorState = ErrorState.FatalError;
				}
				else
				{
					m_errorState = ErrorState.PathObsolete;
					m_path = new RoadPathSegment[] {m_path[m_frameData2.m_segmentIndex]};
					m_frameData1.m_segmentIndex = 0;
					m_frameData2.m_segmentIndex = 0;
				}
			}
			else if (m_frameData2.m_segmentIndex < m_path.Length - 2 && m_path[m_frameData2.m_segmentIndex + 2].m_road == null)
			{
				// A missing road two segments ahead keeps only the current and next segments,
				// again re-indexing both snapshots.
				m_errorState = ErrorState.PathObsolete;
				m_path = new RoadPathSegment[] {m_path[m_frameData2.m_segmentIndex], m_path[m_frameData2.m_segmentIndex + 1]};
				m_frameData1.m_segmentIndex = 0;
				m_frameData2.m_segmentIndex = 0;
			}
			// Order is repaired before the spacing checks below read m_nextInLane and
			// m_prevInLane.
			CheckLaneOrder();
			
			if (m_errorState == ErrorState.WaitingSpace)
			{
				// A waiting vehicle overlaps the car ahead when that car's rear minus 512 is at or
				// behind this front. If that car also waits, a vehicle without public transport
				// type gives up as FatalError while public transport keeps waiting; if the car
				// ahead is moving, this one keeps waiting.
				if (m_nextInLane != null && m_nextInLane.m_frameData2.m_segmentPos - m_nextInLane.m_totalLength - 512 <= m_frameData2.m_segmentPos)
				{
					if (m_nextInLane.m_errorState == ErrorState.WaitingSpace)
					{
						if (m_prefabObject.m_type == null || !m_prefabObject.m_type.m_publicTransport)
						{
							m_errorState = ErrorState.FatalError;
						}
					}
				}
				else if (m_prevInLane != null && m_prevInLane.m_frameData2.m_segmentPos > m_frameData2.m_segmentPos - m_totalLength - 512)
				{
					// The car behind overlaps when its front is past this rear minus 512. Against
					// another waiting car, ordinary vehicles fail and public transport starts
					// anyway; with no overlap on either side the vehicle starts as NoError.
					if (m_prevInLane.m_errorState == ErrorState.WaitingSpace)
					{
						if (m_prefabObject.m_type == null || !m_prefabObject.m_type.m_publicTransport)
						{
							m_errorState = ErrorState.FatalError;
						}
						else
						{
							m_errorState = ErrorState.NoError;
						}
					}
				}
				else
				{
					m_errorState = ErrorState.NoError;
				}
			}
			
			if (m_errorState != ErrorState.FatalError)
			{
				// Waiting vehicles only move when m_parkingState is 3; failed ones never move.
				if (m_errorState != ErrorState.WaitingSpace || m_parkingState == 3)
				{
					// The limit is the smaller of CalculateMaxSpeed and the cap set by other
					// vehicles, never negative, and Stopped forces 0. The cap is then reset to
					// twice the prefab maximum.
					int maxSpeed = Mathf.Max(0, Mathf.Min(CalculateMaxSpeed(ref m_frameData2), m_forcedMaxSpeed));
					if (m_errorState == ErrorState.Stopped)
					{
						maxSpeed = 0;
					}
					m_forcedMaxSpeed = m_prefabObject.m_maxSpeed << 1;
					// Slowing is immediate, since the new speed is at most the limit; speeding up
					// only happens while below it.
					int targetSpeed = Mathf.Min(m_frameData2.m_speed, maxSpeed);
					if (maxSpeed > targetSpeed)
					{
						int acc = 0;
						int totalAcc = 0;
						// For line vehicles with depot cars, acceleration is the rounded mean of
						// the Power cars, each capped at 8192. Example: 3000 and 5000 give (8000 +
						// 1) / 2 = 4000. With no powered car, the prefab's own value is used.
						if (m_lineVehicle != null)
						{
							DepotData.Vehicle depotVehicle = m_lineVehicle.m_depotVehicle;
							if (depotVehicle != null)
							{
								DepotData.Vehicle[] cars = depotVehicle.m_cars;
								if (cars != null && cars.Length != 0)
								{
									for (int i = 0; i < cars.Length; i++)
									{
										if (cars[i].m_prefab.m_sizeClass == VehicleObject.SizeClass.Power)
										{
											totalAcc += Mathf.Min(cars[i].m_prefab.GetAcceleration(m_gameState), 8192);
											acc++;
										}
									}
								}
							}
						}
						if (acc == 0)
						{
							totalAcc = Mathf.Min(m_prefabObject.GetAcceleration(m_gameState), 8192);
						}
						else
						{
							totalAcc = (totalAcc + (acc >> 1)) / acc;
						}
						// The gain shrinks as speed nears the limit: min(acc, gap × acc / 8192).
						// Example: a gap of 4096 with acc 4000 adds 2000; a gap of 16384 adds the
						// full 4000.
						targetSpeed += Mathf.Min(totalAcc, (maxSpeed - m_frameData2.m_speed) * totalAcc >> 13);
					}
					// Recorded acceleration drives brake lights, nodding and engine volume; it is
					// floored at minus the braking value even when speed dropped by more.
					m_frameData2.m_acceleration = Mathf.Max(targetSpeed - m_frameData2.m_speed, -m_prefabObject.m_braking);
					m_frameData2.m_speed = targetSpeed;
					// Speed is distance per tick, so position and the distance counter both grow
					// by it.
					m_frameData2.m_segmentPos += targetSpeed;
					m_distance += targetSpeed;
					
					// A lane change completes when m_laneChange reaches clipLength, which is
					// longer for vehicles with trailers.
					int clipLength = (m_trailer != null) ? 20480 : 16384;
					if (m_frameData2.m_targetLane != -1)
					{
						// cn caps progress at the smaller of segmentPos - anchor2 + 4096 now and
						// segmentPos - anchor1 a tick ago, clamped to 0..clipLength, so near a
						// lane's start a change cannot run ahead of the car's distance into the
						// lane.
						int cn = Mathf.Clamp(Mathf.Min(m_frameData2.m_segmentPos - m_prefabObject.m_generatedInfo.m_anchor2 + 4096, m_frameData1.m_segmentPos - m_prefabObject.m_generatedInfo.m_anchor1), 0, clipLength);
						int laneChangeSpeed = m_frameData2.m_speed;
						// A negative m_laneChange is distance still to drive before the change
						// starts; it counts up by speed, and any excess becomes this tick's
						// progress. Example: -1000 at speed 1500 leaves 500.
						if (m_frameData2.m_laneChange < 0)
						{
							m_frameData2.m_laneChange += laneChangeSpeed;
							if (m_frameData2.m_laneChange > 0)
							{
								laneChangeSpeed = m_frameData2.m_laneChange;
								m_frameData2.m_laneChange = 0;
							}
							else
							{
								laneChangeSpeed = 0;
							}
						}
						if (m_parkingState >= 2) // 2 (pulling in) or 3 (toward end point)
						{
							// Parking moves sideways three times as fast with no per-tick cap;
							// otherwise progress is at most 4096 per tick.
							m_frameData2.m_laneChange = Mathf.Min(cn, m_frameData2.m_laneChange + laneChangeSpeed * 3);
						}
						else
						{
							m_frameData2.m_laneChange = Mathf.Min(cn, m_frameData2.m_laneChange + Mathf.Min(laneChangeSpeed, 4096));
						}
					}
					
					// UpdatePosition may carry the vehicle into later segments and relink it into
					// their lane lists.
					UpdatePosition(ref m_frameData2);
					
					// An unchanged segment and position count as stopped; 16 is added per tick.
					if (m_frameData2.m_segmentIndex == m_frameData1.m_segmentIndex && m_frameData2.m_segmentPos == m_frameData1.m_segmentPos)
					{
						m_stopTimer += 16;
					}
					else
					{
						m_stopTimer = 0;
					}
					
					// The switch to the target lane happens only once progress reaches clipLength.
					if (m_frameData2.m_targetLane != -1 && m_frameData2.m_laneChange >= clipLength)
					{
						TryChangeLane(ref m_frameData2);
					}
				}
			}
		}
		finally
		{
			Monitor.Exit(this);
		}
	}
	
	// Update trailer vehicle movement
	protected void TrailerTick()
	{
		while (!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT));
		try
		{
			// The state before copying tells whether this car was still waiting, which decides
			// below whether to drop interpolation.
			ErrorState oldErrorState = m_errorState;
			if (m_leader != null)
			{
				// Trailers take the leader's path and error state each tick; a trailer without a
				// leader fails.
				m_frameData1 = m_frameData2;
				m_path = m_leader.m_path;
				m_errorState = m_leader.m_errorState;
				
				CheckLaneOrder();
			}
			else
			{
				m_errorState = ErrorState.FatalError;
			}
			
			if (m_errorState != ErrorState.FatalError && m_errorState != ErrorState.WaitingSpace)
			{
				int oldSegmentIndex = m_frameData2.m_segmentIndex;
				int oldLaneIndex = m_frameData2.m_laneIndex;
				int oldNextLaneIndex = m_frameData2.m_nextLaneIndex;
				int oldPrevLaneIndex = m_frameData2.m_prevLaneIndex;
				
				// Starts from the leader's frame and moves back by the leader's length minus its
				// coupling overlap. The lane change lags by 8388608 / max(2048, speed): 2048 at
				// speed 4096, 4096 when slow.
				m_frameData2 = m_leader.m_frameData2;
				m_frameData2.m_segmentPos = m_leader.m_frameData2.m_segmentPos - m_leader.m_prefabObject.m_generatedInfo.m_length + m_leader.m_prefabObject.m_trailerOverlap;
				m_frameData2.m_laneChange = m_leader.m_frameData2.m_laneChange - 8388608 / Mathf.Max(2048, m_frameData2.m_speed);
				m_animState = m_leader.m_animState;
				m_distance = m_leader.m_distance;
				
				// A position behind the segment start moves the trailer to the previous segment:
				// its lane becomes prevLaneIndex, and prevLaneIndex is recovered from the
				// trailer's own old state when that matches, otherwise -1.
				if (m_frameData2.m_segmentPos < 0 && m_frameData2.m_segmentIndex > 0)
				{
					m_frameData2.m_segmentIndex--;
					m_frameData2.m_nextLaneIndex = m_frameData2.m_laneIndex;
					m_frameData2.m_laneIndex = m_frameData2.m_prevLaneIndex;
					if (oldSegmentIndex == m_frameData2.m_segmentIndex)
					{
						m_frameData2.m_prevLaneIndex = oldPrevLaneIndex;
					}
					else if (oldSegmentIndex == m_frameData2.m_segmentIndex - 1)
					{
						m_frameData2.m_prevLaneIndex = oldLaneIndex;
					}
					else
					{
						m_frameData2.m_prevLaneIndex = -1;
					}
					m_frameData2.m_targetLane = -1;
					m_frameData2.m_laneChange = 0;
					if (m_frameData2.m_segmentIndex < m_path.Length)
					{
						RoadPathSegment roadPathSegment = m_path[m_frameData2.m_segmentIndex];
						if (roadPathSegment.m_road != null)
						{
							// The position is re-expressed on the previous lane by adding that
							// lane's length and its connection length, since positions past a
							// lane's length lie on its connection.
							m_frameData2.m_segmentPos += roadPathSegment.m_road.m_lanes[m_frameData2.m_laneIndex].m_length;
							RoadLaneDestination roadLaneDestination = GetDestination(ref m_frameData2);
							if (roadLaneDestination != null)
							{
								m_frameData2.m_segmentPos += roadLaneDestination.m_length;
							}
							// Return "wrong way" trailers back to previous lane
							if (m_frameData2.m_segmentPos < 0 && m_frameData2.m_segmentIndex > 0 && oldLaneIndex != -1)
							{
								m_frameData2.m_segmentIndex--;
								m_frameData2.m_nextLaneIndex = m_frameData2.m_laneIndex;
								m_frameData2.m_laneIndex = m_frameData2.m_prevLaneIndex;
								m_frameData2.m_prevLaneIndex = (oldSegmentIndex == m_frameData2.m_segmentIndex) ? oldPrevLaneIndex : -1;
								roadPathSegment = m_path[m_frameData2.m_segmentIndex];
								m_frameData2.m_segmentPos += roadPathSegment.m_road.m_lanes[m_frameData2.m_laneIndex].m_length;
								roadLaneDestination = GetDestination(ref m_frameData2);
								if (roadLaneDestination != null)
								{
									m_frameData2.m_segmentPos += roadLaneDestination.m_length;
								}
							}
							// A connection reserved by the leader passes to this car, so it stays
							// held until the last car has crossed.
							if (roadLaneDestination != null && roadLaneDestination.m_reserved == m_leader)
							{
								roadLaneDestination.m_reserved = this;
							}
						}
					}
				}
				else
				{
					RoadLaneDestination roadLaneDestination = GetDestination(ref m_frameData2);
					if (roadLaneDestination != null && roadLaneDestination.m_reserved == m_leader)
					{
						roadLaneDestination.m_reserved = this;
					}
				}
				
				// Lane list membership follows segment or lane changes: the old entry is removed
				// and its reservation released, with range checks since old indexes may predate
				// path trimming, then the car is inserted into its new lane.
				if (m_frameData2.m_segmentIndex != oldSegmentIndex || m_frameData2.m_laneIndex != oldLaneIndex)
				{
					if (oldSegmentIndex >= 0 && oldSegmentIndex < m_path.Length)
					{
						RoadPathSegment roadPathSegment = m_path[oldSegmentIndex];
						if (roadPathSegment.m_road != null && roadPathSegment.m_road.m_lanes.Length > oldLaneIndex)
						{
							RoadLaneDestination roadLaneDestination = GetDestination(oldSegmentIndex, oldLaneIndex, oldNextLaneIndex);
							if (oldLaneIndex >= 0 && oldLaneIndex < roadPathSegment.m_road.m_lanes.Length)
							{
								RemoveFromLane(roadPathSegment.m_road.m_lanes[oldLaneIndex]);
								RemoveReserved(roadPathSegment.m_road, roadPathSegment.m_road.m_lanes[oldLaneIndex], roadLaneDestination);
							}
						}
					}
					if (m_frameData2.m_segmentIndex >= 0 && m_frameData2.m_segmentIndex < m_path.Length)
					{
						RoadPathSegment roadPathSegment = m_path[m_frameData2.m_segmentIndex];
						if (roadPathSegment.m_road != null && m_frameData2.m_laneIndex >= 0 && m_frameData2.m_laneIndex < roadPathSegment.m_road.m_lanes.Length)
						{
							InsertToLane(roadPathSegment.m_road.m_lanes[m_frameData2.m_laneIndex]);
						}
					}
				}
				
				UpdatePosition(ref m_frameData2);
				
				// A car that just stopped waiting gets matching snapshots, so it does not appear
				// to slide from a stale position.
				if (oldErrorState == ErrorState.WaitingSpace)
				{
					m_frameData1 = m_frameData2;
				}
			}
		}
		finally
		{
			Monitor.Exit(this);
		}
	}
	
	// Swap vehicles if out of order on lane
	protected void CheckLaneOrder()
	{
		// Repairs at most one ordering error per call by swapping with the vehicle directly ahead,
		// and only while the front is within the lane length plus the vehicle length. A deleted
		// vehicle ahead is unlinked first.
		if (m_errorState == ErrorState.Deleted) return;
		if (m_path == null || m_frameData2.m_segmentIndex < 0 || m_frameData2.m_segmentIndex >= m_path.Length) return;
		RoadData road = m_path[m_frameData2.m_segmentIndex].m_road;
		if (road == null) return;
		if (m_frameData2.m_segmentPos < road.m_lanes[m_frameData2.m_laneIndex].m_length + m_prefabObject.m_generatedInfo.m_length)
		{
			VehicleData aheadVehicle = m_nextInLane;
			if (aheadVehicle != null && aheadVehicle.m_errorState == ErrorState.Deleted)
			{
				aheadVehicle = aheadVehicle.m_nextInLane;
				m_nextInLane.m_prevInLane = null;
				m_nextInLane.m_nextInLane = null;
				m_nextInLane = aheadVehicle;
				if (aheadVehicle != null)
				{
					aheadVehicle.m_prevInLane = this;
				}
			}
			// The swap relinks four neighbours: the one behind (or the lane head), the car ahead,
			// this vehicle and the car beyond it.
			if (aheadVehicle != null && aheadVehicle.m_frameData2.m_segmentPos < m_frameData2.m_segmentPos)
			{
				if (m_prevInLane != null)
				{
					m_prevInLane.m_nextInLane = aheadVehicle;
				}
				else
				{
					road.m_lanes[m_frameData2.m_laneIndex].m_vehicles = aheadVehicle;
				}
				aheadVehicle.m_prevInLane = m_prevInLane;
				m_nextInLane = aheadVehicle.m_nextInLane;
				aheadVehicle.m_nextInLane = this;
				m_prevInLane = aheadVehicle;
				if (m_nextInLane != null)
				{
					m_nextInLane.m_prevInLane = this;
				}
			}
		}
	}
	
	// Try to change lane
	protected void TryChangeLane(ref FrameData f)
	{
		// Moves the vehicle into f.m_targetLane at once: it leaves the old lane list and
		// reservation, its position is mapped onto the target lane's curve, and it is inserted in
		// order on the new lane. Any nonzero parking state becomes 1.
		RoadData road = m_path[f.m_segmentIndex].m_road;
		RoadLaneDestination destination = GetDestination(ref f);
		RemoveFromLane(road.m_lanes[f.m_laneIndex]);
		RemoveReserved(road, road.m_lanes[f.m_laneIndex], destination);
		f.m_segmentPos = TransferSegmentPos(f.m_segmentPos, road.m_lanes[f.m_laneIndex], road.m_lanes[f.m_targetLane]);
		f.m_laneIndex = f.m_targetLane;
		f.m_targetLane = -1;
		f.m_laneChange = 0;
		InsertToLane(road.m_lanes[f.m_laneIndex]);
		if (m_parkingState != 0) m_parkingState = 1;
	}
	
	// Insert vehicle to lane
	protected void InsertToLane(RoadLane lane)
	{
		// Only the chain head books space: its total length plus 1024, capped at the lane length.
		// RemoveFromLane releases the same amount.
		if (m_leader == null)
		{
			lane.m_reservedSpace = Mathf.Min(lane.m_length, lane.m_reservedSpace + m_totalLength + 1024);
		}
		VehicleData previous = null;
		VehicleData vehicle = lane.m_vehicles;
		int fuse = 0;
		// Inserts before the first vehicle at or ahead of this position, keeping ascending order;
		// reaching the end appends at the tail. The 10000-step fuse stops on a looped list and
		// marks both vehicles FatalError.
		while (vehicle != null)
		{
			if (++fuse == 10000)
			{
				vehicle.m_errorState = ErrorState.FatalError;
				m_errorState = ErrorState.FatalError;
				break;
			}
			if (vehicle.m_frameData2.m_segmentPos >= m_frameData2.m_segmentPos)
			{
				m_nextInLane = vehicle;
				if (m_nextInLane != null)
				{
					m_nextInLane.m_prevInLane = this;
				}
				m_prevInLane = previous;
				if (previous != null)
				{
					previous.m_nextInLane = this;
				}
				else
				{
					lane.m_vehicles = this;
				}
				return;
			}
			previous = vehicle;
			vehicle = vehicle.m_nextInLane;
		}
		m_nextInLane = null;
		m_prevInLane = previous;
		if (previous != null)
		{
			previous.m_nextInLane = this;
		}
		else
		{
			lane.m_vehicles = this;
		}
	}
	
	// Insert vehicle to lane
	protected void InsertToLaneWait(RoadLane lane)
	{
		// Like InsertToLane, but on fuse overflow it returns without linking the vehicle anywhere.
		if (m_leader == null)
		{
			lane.m_reservedSpace = Mathf.Min(lane.m_length, lane.m_reservedSpace + m_totalLength + 1024);
		}
		VehicleData previous = null;
		VehicleData vehicle = lane.m_vehicles;
		int fuse = 0;
		while (vehicle != null)
		{
			if (++fuse == 10000)
			{
				vehicle.m_errorState = ErrorState.FatalError;
				m_errorState = ErrorState.FatalError;
				return;
			}
			// Goes before any car whose front reaches past this car's rear minus 1024, so a
			// spawning car is placed behind cars overlapping its span. Example: front 10000,
			// length 4000: any car at 4976 or beyond counts as ahead.
			if (vehicle.m_frameData2.m_segmentPos >= m_frameData2.m_segmentPos - m_totalLength - 1024)
			{
				m_nextInLane = vehicle;
				if (m_nextInLane != null)
				{
					m_nextInLane.m_prevInLane = this;
				}
				m_prevInLane = previous;
				if (previous != null)
				{
					previous.m_nextInLane = this;
				}
				else
				{
					lane.m_vehicles = this;
				}
				return;
			}
			previous = vehicle;
			vehicle = vehicle.m_nextInLane;
		}
		m_nextInLane = null;
		m_prevInLane = previous;
		if (previous != null)
		{
			previous.m_nextInLane = this;
		}
		else
		{
			lane.m_vehicles = this;
		}
	}
	
	// Remove vehicle from lane
	protected void RemoveFromLane(RoadLane lane)
	{
		// Unlinks the vehicle and releases the head's booking, never below 0.
		if (m_leader == null)
		{
			lane.m_reservedSpace = Mathf.Max(0, lane.m_reservedSpace - m_totalLength - 1024);
		}
		// If this vehicle is not the list head and has no predecessor, nothing on that side is
		// relinked; both links are cleared regardless.
		if (lane.m_vehicles == this)
		{
			lane.m_vehicles = m_nextInLane;
		}
		else if (m_prevInLane != null)
		{
			m_prevInLane.m_nextInLane = m_nextInLane;
		}
		if (m_nextInLane != null)
		{
			m_nextInLane.m_prevInLane = m_prevInLane;
		}
		m_prevInLane = null;
		m_nextInLane = null;
		
		// Safety to prevent no-vehicle-but-space-reserved traffic jams
		if (lane.m_vehicles == null)
		{
			lane.m_reservedSpace = 0;
		}
	}
	
	// Check that reserving new destination doesn't collide with other vehicles
	protected bool CheckReserved(ref FrameData f, RoadLaneDestination dest, RoadLaneDestination dest2, int myLimit, int otherLimit, bool sameSource, bool sameDest, ref int maxSpeed)
	{
		// Tests one crossing connection dest2 of our connection dest. For merging or shared-source
		// pairs it never blocks and only lowers maxSpeed to follow vehicles entering dest2; for
		// true crossings it returns false while dest2 is held, or its exit is occupied, near the
		// conflict point.
		RoadData road = m_path[f.m_segmentIndex].m_road;
		int laneIndex = f.m_laneIndex;
		int segmentPos = f.m_segmentPos;
		
		if (sameSource || sameDest)
		{
			// Walks from dest2's holder through its lane followers while their rear, measured past
			// their lane end, is before otherLimit.
			VehicleData reserved = dest2.m_reserved;
			if (reserved != null && reserved.m_errorState == ErrorState.Deleted)
			{
				dest2.m_reserved = null;
				reserved = null;
			}
			int fuse = 0;
			while (reserved != null && reserved.m_path != null &&
						reserved.m_path[reserved.m_frameData2.m_segmentIndex].m_road != null &&
						reserved.m_frameData2.m_segmentPos - reserved.m_totalLength - reserved.m_path[reserved.m_frameData2.m_segmentIndex].m_road.m_lanes[reserved.m_frameData2.m_laneIndex].m_length < otherLimit)
			{
				if (++fuse == 10000)
				{
					reserved.m_errorState = ErrorState.FatalError;
					m_errorState = ErrorState.FatalError;
					break;
				}
				if (reserved.m_errorState != ErrorState.WaitingSpace && reserved.m_frameData2.m_segmentIndex < reserved.m_path.Length - 1 &&
							reserved.m_path[reserved.m_frameData2.m_segmentIndex + 1].m_road == dest2.m_road &&
							reserved.m_frameData2.m_nextLaneIndex == dest2.m_lane)
				{
					// a aligns both vehicles on distance past their lane ends, theirs minus ours;
					// for a shared end it also adds the difference in connection lengths. Example:
					// they are 2000 past their lane end and we are 3000 before ours, so a = 5000.
					int a = reserved.m_frameData2.m_segmentPos - reserved.m_path[reserved.m_frameData2.m_segmentIndex].m_road.m_lanes[reserved.m_frameData2.m_laneIndex].m_length - segmentPos + road.m_lanes[laneIndex].m_length;
					if (sameDest)
					{
						a += dest.m_length - dest2.m_length;
					}
					if (a > 0)
					{
						// The follow gap subtracts their length and 1024 but is never less than
						// our distance to the lane end minus 512, so we can still reach the stop
						// line. Speed is then the one that stops behind a car going 7/8 of theirs.
						int ac = a - reserved.m_totalLength - 1024;
						ac = Mathf.Max(road.m_lanes[laneIndex].m_length - segmentPos - 512, ac);
						maxSpeed = Mathf.Min(maxSpeed, CalculateMaxSpeed(reserved.m_frameData2.m_speed * 7 >> 3, ac));
					}
				}
				
				reserved = reserved.m_nextInLane;
			}
			// Also checks the first vehicle already on dest2's exit lane, first unlinking a
			// deleted list head.
			reserved = dest2.m_road.m_lanes[dest2.m_lane].m_vehicles;
			if (reserved != null && reserved.m_errorState == ErrorState.Deleted)
			{
				reserved = reserved.m_nextInLane;
				if (reserved != null)
				{
					reserved.m_prevInLane = null;
				}
				dest2.m_road.m_lanes[dest2.m_lane].m_vehicles = reserved;
			}
			if (reserved != null && reserved.m_frameData2.m_segmentPos - reserved.m_totalLength + dest2.m_length < otherLimit)
			{
				if (sameDest || reserved.m_frameData2.m_segmentPos < reserved.m_totalLength)
				{
					if (reserved.GetDestination(reserved.m_frameData2.m_segmentIndex - 1, reserved.m_frameData2.m_prevLaneIndex, reserved.m_frameData2.m_laneIndex) == dest2)
					{
						// Same follow limit for a car that entered the exit lane through dest2
						// itself.
						int a = reserved.m_frameData2.m_segmentPos + road.m_lanes[laneIndex].m_length + dest.m_length - reserved.m_totalLength - segmentPos - 1024;
						a = Mathf.Max(road.m_lanes[laneIndex].m_length - segmentPos - 512, a);
						maxSpeed = Mathf.Min(maxSpeed, CalculateMaxSpeed(reserved.m_frameData2.m_speed * 7 >> 3, a));
					}
				}
			}
		}
		else if (segmentPos - road.m_lanes[laneIndex].m_length <= 0)
		{
			// True crossings only matter before our lane end. A holder still within otherLimit of
			// its connection and not waiting blocks us.
			VehicleData reserved = dest2.m_reserved;
			if (reserved != null && reserved.m_errorState == ErrorState.Deleted)
			{
				dest2.m_reserved = null;
				reserved = null;
			}
			if (reserved != null && reserved.m_path != null &&
						reserved.m_path[reserved.m_frameData2.m_segmentIndex].m_road != null &&
						reserved.m_frameData2.m_segmentPos - reserved.m_totalLength - reserved.m_path[reserved.m_frameData2.m_segmentIndex].m_road.m_lanes[reserved.m_frameData2.m_laneIndex].m_length < otherLimit &&
						reserved.m_errorState != ErrorState.WaitingSpace)
			{
				while (reserved.m_leader != null)
				{
					reserved = reserved.m_leader;
				}
				// The blocking chain's head, if stopped between 300 and 3600, is pushed to 3600,
				// past the 3200 crosswalk wait in InsertReserved, so it stops yielding and the
				// junction can clear.
				if (reserved.m_stopTimer > 300 && reserved.m_stopTimer < 3600)
				{
					reserved.m_stopTimer = 3600;
				}
				return false;
			}
			reserved = dest2.m_road.m_lanes[dest2.m_lane].m_vehicles;
			if (reserved != null && reserved.m_errorState == ErrorState.Deleted)
			{
				reserved = reserved.m_nextInLane;
				if (reserved != null)
				{
					reserved.m_prevInLane = null;
				}
				dest2.m_road.m_lanes[dest2.m_lane].m_vehicles = reserved;
			}
			// A car on the exit lane that came through dest2 and is not waiting blocks while its
			// rear is before min(0, otherLimit - dest2.m_length).
			if (reserved != null && reserved.m_frameData2.m_segmentPos - reserved.m_totalLength < Mathf.Min(0, otherLimit - dest2.m_length) &&
						reserved.GetDestination(reserved.m_frameData2.m_segmentIndex - 1, reserved.m_frameData2.m_prevLaneIndex, reserved.m_frameData2.m_laneIndex) == dest2 &&
						reserved.m_errorState != ErrorState.WaitingSpace)
			{
				while (reserved.m_leader != null)
				{
					reserved = reserved.m_leader;
				}
				if (reserved.m_stopTimer > 300 && reserved.m_stopTimer < 3600)
				{
					reserved.m_stopTimer = 3600;
				}
				return false;
			}
		}
		
		return true;
	}
	
	// Debug rendering
	public void DebugRender(Color color)
	{
		Debug.DrawLine((Vector3) m_position, (Vector3) m_position + new Vector3(0.0f, 20.0f, 0.0f), color);
	}
	
	// Try to reserve a lane destination to this vehicle
	protected bool InsertReserved(ref FrameData f, RoadData r, RoadLane lane, RoadLaneDestination dest, ref int maxSpeed)
	{
		// A null connection needs no reservation; crossings are computed on first use.
		if (dest == null) return true;
		if (dest.m_crossings == null)
		{
			dest.CalculateCrossings();
		}
		
		// Before the stop line, lights are checked only if the connection is free or held by a
		// vehicle with a greater position. Then a crossing from another source with m_lightState
		// not 0 blocks us whenever our m_lightState is not 1. Emergency vehicles skip this.
		if (f.m_segmentPos <= lane.m_length) // Just before intersection
		{
			// Check traffic lights with crosswalk
			if (dest.m_reserved == null || dest.m_reserved.m_frameData2.m_segmentPos > f.m_segmentPos) // Not already reserved for priority traffic
			{
				for (int i = 0; i < dest.m_crossings.Length; i++)
				{
					RoadLaneDestination otherDest = dest.m_crossings[i].m_destination;
					if (!m_emergency && dest.m_lightState != 1 && otherDest.m_lightState != 0 && !dest.m_crossings[i].m_sameSource)
					{
						return false;
					}
				}
			}
		}
		
		// Each crossing can block or slow us through CheckReserved; the first block ends the
		// attempt.
		for (int i = 0; i < dest.m_crossings.Length; i++)
		{
			RoadLaneDestination otherDest = dest.m_crossings[i].m_destination;
			if (!CheckReserved(ref f, dest, otherDest, dest.m_crossings[i].m_myLimit, dest.m_crossings[i].m_otherLimit, dest.m_crossings[i].m_sameSource, dest.m_crossings[i].m_sameDest, ref maxSpeed))
			{
				return false;
			}
		}
		
		// Need to check same lane too because of multiple vehicles on same connection
		if (!CheckReserved(ref f, dest, dest, dest.m_length, dest.m_length, true, true, ref maxSpeed))
		{
			return false;
		}
		
		// The reservation is taken only when free or held by a vehicle with a greater position.
		if (dest.m_reserved == null || dest.m_reserved.m_frameData2.m_segmentPos > f.m_segmentPos) // only here have priority
		{
			// Already reserved for pedestrian traffic
			if (dest.m_reserved == null)
			{
				// Crosswalk handshake on both roads: after 500 stopped the vehicle sets bit 1 as a
				// request; below 3200 it yields while a state is 2 or more; then it subtracts 2,
				// which RemoveReserved adds back. Example: state 0 becomes -2 with one holder. The
				// current road counts only while the front is under 1024 past the lane end.
				RoadData r2 = dest.m_road;
				RoadLane lane2 = r2.m_lanes[dest.m_lane];
				if (m_stopTimer >= 500)
				{
					if (f.m_segmentPos < lane.m_length + 1024)
					{
						if ((lane.m_typeMask & RoadLane.Forward) != 0)
						{
							r.m_crossWalkState2 |= 1;
						}
						else
						{
							r.m_crossWalkState1 |= 1;
						}
					}
					if ((lane2.m_typeMask & RoadLane.Forward) != 0)
					{
						r2.m_crossWalkState1 |= 1;
					}
					else
					{
						r2.m_crossWalkState2 |= 1;
					}
				}
				if (m_stopTimer < 3200)
				{
					if (f.m_segmentPos < lane.m_length + 1024)
					{
						if ((lane.m_typeMask & RoadLane.Forward) != 0)
						{
							if (r.m_crossWalkState2 >= 2) return false;
						}
						else
						{
							if (r.m_crossWalkState1 >= 2) return false;
						}
					}
					if ((lane2.m_typeMask & RoadLane.Forward) != 0)
					{
						if (r2.m_crossWalkState1 >= 2) return false;
					}
					else
					{
						if (r2.m_crossWalkState2 >= 2) return false;
					}
				}
				if (f.m_segmentPos < lane.m_length + 1024)
				{
					if ((lane.m_typeMask & RoadLane.Forward) != 0)
					{
						r.m_crossWalkState2 -= 2;
					}
					else
					{
						r.m_crossWalkState1 -= 2;
					}
				}
				if ((lane2.m_typeMask & RoadLane.Forward) != 0)
				{
					r2.m_crossWalkState1 -= 2;
				}
				else
				{
					r2.m_crossWalkState2 -= 2;
				}
			}
			dest.m_reserved = this;
		}
		
		return true;
	}
	
	// Release a reserved lane destination
	protected void RemoveReserved(RoadData r, RoadLane lane, RoadLaneDestination dest)
	{
		// Only the holder releases. Each crosswalk state regains 2 only while negative, undoing
		// InsertReserved, and a Forward lane maps to crossWalkState2 on this road but
		// crossWalkState1 on the far road, as on insertion.
		if (dest != null && dest.m_reserved == this)
		{
			if ((lane.m_typeMask & RoadLane.Forward) != 0)
			{
				if (r.m_crossWalkState2 < 0)
				r.m_crossWalkState2 += 2;
			}
			else
			{
				if (r.m_crossWalkState1 < 0)
				r.m_crossWalkState1 += 2;
			}
			
			RoadData r2 = dest.m_road;
			RoadLane lane2 = r2.m_lanes[dest.m_lane];
			if ((lane2.m_typeMask & RoadLane.Forward) != 0)
			{
				if (r2.m_crossWalkState1 < 0)
				r2.m_crossWalkState1 += 2;
			}
			else
			{
				if (r2.m_crossWalkState2 < 0)
				r2.m_crossWalkState2 += 2;
			}
			
			dest.m_reserved = null;
		}
	}
	
	// Calculate max speed for current speed and distance
	protected int CalculateMaxSpeed(ref FrameData f)
	{
		// Merges every limit into one speed: road speed, curves, vehicles ahead, lane-change
		// needs, stopping at the path end, junction space and reservation, connection curve, and
		// the next lane. Each stage returns early once the remaining distance exceeds the braking
		// distance.
		bool sizeLimitReached = false;
		
		RoadData road = m_path[f.m_segmentIndex].m_road;
		int maxSpeed = GetRoadSpeed(road);
		// Lookahead starts 512 past the front; maxDistance is the braking distance at that speed,
		// v² / braking / 2. Example: speed 2000 with braking 100 gives 20000.
		int targetPos = f.m_segmentPos + 512;
		int maxDistance = maxSpeed * maxSpeed / m_prefabObject.m_braking >> 1;
		maxSpeed = Mathf.Min(maxSpeed, CalculateMaxSpeed(road, f.m_laneIndex, targetPos, maxDistance));
		
		// Find first vehicle in some other lane than the one we're already in
		VehicleData otherVehicle = m_nextInLane;
		int fuse = 0;
		// Skips cars ahead that don't share our target lane once the change is past 6144, and
		// parked cars while a target lane is set.
		while (otherVehicle != null && ((f.m_laneChange >= 6144 && otherVehicle.m_frameData2.m_targetLane != f.m_targetLane) || (f.m_targetLane != -1 && otherVehicle.m_errorState == ErrorState.Parked)))
		{
			if (++fuse == 10000)
			{
				otherVehicle.m_errorState = ErrorState.FatalError;
				m_errorState = ErrorState.FatalError;
				break;
			}
			otherVehicle = otherVehicle.m_nextInLane;
		}
		// Update our max speed by distances to vehicles ahead, looking past waiting ones
		fuse = 0;
		// Waiting cars ahead are looked past, each counting only when clearly ahead. A car limits
		// us only if beyond the lookahead and not far past the lane end; parked cars count only in
		// parking states 1 or 2, and state 3 ignores all cars.
		while (true)
		{
			if (++fuse == 10000)
			{
				if (otherVehicle != null) otherVehicle.m_errorState = ErrorState.FatalError;
				m_errorState = ErrorState.FatalError;
				break;
			}
			if (otherVehicle != null && otherVehicle.m_frameData2.m_segmentPos > targetPos && otherVehicle.m_frameData2.m_segmentPos <= road.m_lanes[f.m_laneIndex].m_length + otherVehicle.m_totalLength + 1024
				&& (f.m_targetLane == -1 || otherVehicle.m_errorState != ErrorState.Parked)
				&& m_parkingState != 3
				&& (otherVehicle.m_errorState != ErrorState.WaitingSpace || otherVehicle.m_frameData2.m_segmentPos > targetPos + otherVehicle.m_totalLength + 512)
				&& (otherVehicle.m_errorState != ErrorState.Parked || m_parkingState == 2 || m_parkingState == 1))
			{
				if (otherVehicle.m_errorState == ErrorState.Deleted)
				{
					UnityEngine.Debug.Log(otherVehicle.m_prefabObject.m_id);
				}
				// Gap to their rear minus 1024, then the speed that could stop behind them at 7/8
				// of their speed. Example: a car at 30000 with length 8192 and lookahead 10512
				// gives 10272.
				int distance = otherVehicle.m_frameData2.m_segmentPos - targetPos - otherVehicle.m_totalLength - 1024;
				maxSpeed = Mathf.Min(maxSpeed, CalculateMaxSpeed(otherVehicle.m_frameData2.m_speed * 7 >> 3, distance));
			}
			if (otherVehicle == null || otherVehicle.m_errorState != ErrorState.WaitingSpace) break;
			otherVehicle = otherVehicle.m_nextInLane;
		}
		
		// Include limits for next lane segments
		RoadLaneDestination dest = GetDestination(ref f);
		// UpdateTargetLane may start a lane change, and then swaps dest for the target lane's
		// connection.
		UpdateTargetLane(ref dest, ref f);
		if (f.m_targetLane != -1)
		{
			if (f.m_laneChange > -262144)
			{
				// Change time is 4 plus 2 per lane, halved on expressways, times 1.5 with
				// shoulders and tripled when parking; the car must be able to slow to maxSpeed × 4
				// / time within the wait distance left. Example: one lane on a normal road gives
				// 6, so max speed 3000 yields 2000.
				int laneChangeTime = 4 + (Mathf.Abs(f.m_targetLane - f.m_laneIndex) << 1);
				if (road.m_type.m_expressWay)
				{
					laneChangeTime >>= 1;
				}
				else if (road.m_type.m_shoulder)
				{
					laneChangeTime = laneChangeTime * 3 >> 1;
				}
				if (m_parkingState >= 2)
				{
					laneChangeTime *= 3;
				}
				maxSpeed = Mathf.Min(maxSpeed, CalculateMaxSpeed(m_prefabObject.m_maxSpeed * 4 / laneChangeTime, Mathf.Max(0, -f.m_laneChange)));
				// Every lane crossed, including the target, is checked for neighbours ahead and
				// behind.
				int i0 = Mathf.Min(f.m_laneIndex, f.m_targetLane);
				int i1 = Mathf.Max(f.m_laneIndex, f.m_targetLane);
				for (int i = i0; i <= i1; i++)
				{
					if (i != f.m_laneIndex)
					{
						maxSpeed = Mathf.Min(maxSpeed, CalculateMaxSpeed(road, f.m_laneIndex, i, targetPos, maxDistance));
					}
				}
			}
		}
		else if (m_parkingState == 3)
		{
			m_parkingState = 1;
		}
		
		// Update distance to destination
		if (f.m_segmentIndex == m_path.Length - 1)
		{
			// targetPos becomes minus the distance left: to m_endPos on the last segment, else to
			// the lane end, 4096 short when no connection exists.
			targetPos -= m_endPos;
		}
		else
		{
			targetPos -= road.m_lanes[f.m_laneIndex].m_length;
			if (dest == null)
			{
				targetPos -= 4096;
			}
		}
		
		// Check for intersection
		maxDistance = maxSpeed * maxSpeed / m_prefabObject.m_braking >> 1;
		// With speed known, junction logic is skipped while the stop point is farther than the
		// braking distance, and a reservation held from earlier is dropped.
		if (-targetPos >= maxDistance)
		{
			if (f.m_segmentPos <= road.m_lanes[f.m_laneIndex].m_length) RemoveReserved(road, road.m_lanes[f.m_laneIndex], dest);
			return maxSpeed;
		}
		
		if (dest != null && f.m_segmentPos <= road.m_lanes[f.m_laneIndex].m_length)
		{
			// Backward lanes end at the start junction. Space is checked for other road types,
			// missing junctions, and junctions of 3 or more roads unless both roads are
			// expressways.
			JunctionData junctionData = ((road.m_lanes[f.m_laneIndex].m_typeMask & RoadLane.Backward) != 0) ? road.m_startJunction : road.m_endJunction;
			if (road.m_type.m_type != RoadType.Type.Road || junctionData == null || junctionData.m_roads == null || (junctionData.m_roads.Length >= 3 && (!road.m_type.m_expressWay || !dest.m_road.m_type.m_expressWay)))
			{
				int vehicleSpace = m_totalLength;
				
				// Find first vehicle in that other lane
				RoadLane destLane = dest.m_road.m_lanes[dest.m_lane];
				// An empty exit lane, or one whose head was deleted, resets its booked space to 0.
				if (destLane.m_vehicles == null)
				{
					destLane.m_reservedSpace = 0;
				}
				else if (destLane.m_vehicles.m_errorState == ErrorState.Deleted)
				{
					VehicleData vehicle = destLane.m_vehicles;
					destLane.m_vehicles = vehicle.m_nextInLane;
					vehicle.m_nextInLane = null;
					if (destLane.m_vehicles != null)
					{
						destLane.m_vehicles.m_prevInLane = null;
					}
					destLane.m_reservedSpace = 0;
				}
				int spaceReserved = destLane.m_reservedSpace;
				int destLength = destLane.m_length;
				
				// Find first vehicle in current lane
				otherVehicle = m_nextInLane;
				fuse = 0;
				// Cars ahead on this lane will need the exit lane too, so each adds its length
				// plus 1024, except waiting cars just ahead of us.
				for (; otherVehicle != null; otherVehicle = otherVehicle.m_nextInLane)
				{
					if (++fuse == 10000)
					{
						otherVehicle.m_errorState = ErrorState.FatalError;
						m_errorState = ErrorState.FatalError;
						break;
					}
					if (otherVehicle.m_errorState == ErrorState.WaitingSpace && otherVehicle.m_frameData2.m_segmentPos <= f.m_segmentPos + 512 + otherVehicle.m_totalLength + 512) continue;
					spaceReserved += otherVehicle.m_totalLength + 1024;
				}
				
				// Check if there's any space
				if ((spaceReserved + vehicleSpace) > Mathf.Max(vehicleSpace, destLength))
				{
					// No room: if the exit road leads on through a 2-road junction, or is an
					// expressway, 32768 more is tolerated. Example: length 20000, booked 18000,
					// own 6000 fail the first test but pass against 52768.
					junctionData = ((destLane.m_typeMask & RoadLane.Backward) != 0) ? dest.m_road.m_startJunction : dest.m_road.m_endJunction;
					if (dest.m_road.m_type.m_type == RoadType.Type.Road && ((junctionData != null && junctionData.m_roads != null && junctionData.m_roads.Length == 2) || dest.m_road.m_type.m_expressWay))
					{
						destLength += 32768;
						if ((spaceReserved + vehicleSpace) > Mathf.Max(vehicleSpace, destLength))
						{
							sizeLimitReached = true;
						}
					}
					else
					{
						sizeLimitReached = true;
					}
				}
			}
		}
		
		// Stops at the line; CalculateMaxSpeed(0, d) is the speed that halts within d.
		if (sizeLimitReached || dest == null)
		{
			maxSpeed = Mathf.Min(maxSpeed, CalculateMaxSpeed(0, -targetPos));
			if (f.m_segmentPos <= road.m_lanes[f.m_laneIndex].m_length) RemoveReserved(road, road.m_lanes[f.m_laneIndex], dest);
			return maxSpeed;
		}
		
		// Reserve intersection for us
		if (!InsertReserved(ref f, road, road.m_lanes[f.m_laneIndex], dest, ref maxSpeed))
		{
			// A refused reservation also means stopping at the line and releasing any hold.
			maxSpeed = Mathf.Min(maxSpeed, CalculateMaxSpeed(0, -targetPos));
			if (f.m_segmentPos <= road.m_lanes[f.m_laneIndex].m_length) RemoveReserved(road, road.m_lanes[f.m_laneIndex], dest);
			return maxSpeed;
		}
		
		// Update max speed by turning circle
		maxSpeed = Mathf.Min(maxSpeed, CalculateMaxSpeed(dest, targetPos, maxDistance));
		
		// Update distance to destination
		targetPos -= dest.m_length;
		// Distance now runs to the connection end; beyond braking range nothing else matters.
		if (-targetPos >= maxDistance)
		{
			return maxSpeed;
		}
		// The path ends after this connection, so the vehicle stops at its end.
		if (f.m_segmentIndex + 1 >= m_path.Length)
		{
			maxSpeed = Mathf.Min(maxSpeed, CalculateMaxSpeed(0, -targetPos));
			return maxSpeed;
		}
		
		// Continue iterating, now checking for vehicles after intersection
		road = m_path[f.m_segmentIndex + 1].m_road;
		// Curves on the next lane, measured from the current lookahead offset.
		maxSpeed = Mathf.Min(maxSpeed, CalculateMaxSpeed(road, f.m_nextLaneIndex, targetPos, maxDistance));
		
		// First vehicle in next lane
		otherVehicle = road.m_lanes[f.m_nextLaneIndex].m_vehicles;
		// The first car on the next lane limits us; a zero limit against a parked car marks this
		// vehicle FatalError.
		if (otherVehicle != null)
		{
			if (otherVehicle.m_errorState == ErrorState.Deleted)
			{
				otherVehicle = otherVehicle.m_nextInLane;
				if (otherVehicle != null)
				{
					otherVehicle.m_prevInLane = null;
				}
				road.m_lanes[f.m_nextLaneIndex].m_vehicles = otherVehicle;
			}
			if (otherVehicle != null)
			{
				int distance = otherVehicle.m_frameData2.m_segmentPos - targetPos - otherVehicle.m_totalLength - 1024;
				int limit = CalculateMaxSpeed(otherVehicle.m_frameData2.m_speed * 7 >> 3, distance);
				maxSpeed = Mathf.Min(maxSpeed, limit);
				if (limit == 0 && otherVehicle.m_errorState == ErrorState.Parked)
				{
					m_errorState = ErrorState.FatalError;
				}
			}
		}
		
		// Check for next intersection etc
		targetPos -= road.m_lanes[f.m_nextLaneIndex].m_length;
		// Past the next lane's end the vehicle prepares to stop there, as later junctions are
		// handled on later ticks.
		if (-targetPos >= maxDistance)
		{
			return maxSpeed;
		}
		maxSpeed = Mathf.Min(maxSpeed, CalculateMaxSpeed(0, -targetPos));
		return maxSpeed;
	}
	
	// Get road speed limit for this vehicle
	protected int GetRoadSpeed(RoadData road)
	{
		// Expressways double and shoulders raise by half: maxSpeed 1000 gives 2000 or 1500.
		if (road.m_type.m_expressWay)
		{
			return m_prefabObject.m_maxSpeed << 1;
		}
		if (road.m_type.m_shoulder)
		{
			return m_prefabObject.m_maxSpeed * 3 >> 1;
		}
		return m_prefabObject.m_maxSpeed;
	}
	
	// Calculate max speed for nearby vehicles
	protected int CalculateMaxSpeed(RoadData road, int srcLane, int dstLane, int offset, int maxDistance)
	{
		// Maps our lookahead onto the neighbouring lane and scans its vehicles: cars ahead beyond
		// a 16-unit band limit us, cars behind get m_forcedMaxSpeed lowered so they can stop
		// behind us. Deleted, failed and waiting cars are ignored; parked ones count only while
		// parking.
		int maxSpeed = GetRoadSpeed(road);
		int checkPos = TransferSegmentPos(offset, road.m_lanes[srcLane], road.m_lanes[dstLane]);
		VehicleData vehicle = road.m_lanes[dstLane].m_vehicles;
		int fuse = 0;
		while (vehicle != null)
		{
			if (++fuse == 10000)
			{
				vehicle.m_errorState = ErrorState.FatalError;
				m_errorState = ErrorState.FatalError;
				break;
			}
			if (vehicle.m_errorState == ErrorState.Deleted || vehicle.m_errorState == ErrorState.FatalError || vehicle.m_errorState == ErrorState.WaitingSpace)
			{
				vehicle = vehicle.m_nextInLane;
				continue;
			}
			if (vehicle.m_errorState == ErrorState.Parked)
			{
				if (m_parkingState == 1 || m_parkingState == 2)
				{
					if (vehicle.m_frameData2.m_segmentPos - vehicle.m_totalLength > checkPos - 2048)
					{
						// Early in a lane change Min(0, laneChange - 6144) is negative, so the gap
						// grows; at laneChange 0 by 6144.
						int distance = vehicle.m_frameData2.m_segmentPos - checkPos - vehicle.m_totalLength - 1024 - Mathf.Min(0, m_frameData2.m_laneChange - 6144);
						if (distance < maxDistance)
						{
							maxSpeed = Mathf.Min(maxSpeed, CalculateMaxSpeed(vehicle.m_frameData2.m_speed * 7 >> 3, distance));
						}
					}
				}
				vehicle = vehicle.m_nextInLane;
				continue;
			}
			if (vehicle.m_frameData2.m_segmentPos > checkPos + 16)
			{
				int distance = vehicle.m_frameData2.m_segmentPos - checkPos - vehicle.m_totalLength - 1024 - Mathf.Min(0, m_frameData2.m_laneChange - 6144);
				if (distance < maxDistance)
				{
					maxSpeed = Mathf.Min(maxSpeed, CalculateMaxSpeed(vehicle.m_frameData2.m_speed * 7 >> 3, distance));
				}
			}
			else if (vehicle.m_frameData2.m_segmentPos < checkPos - 16)
			{
				// desiredDistance is the other car's stopping distance at full speed using our
				// braking; closer than that, its cap is set with its own braking.
				int desiredDistance = vehicle.m_prefabObject.m_maxSpeed * vehicle.m_prefabObject.m_maxSpeed / m_prefabObject.m_braking >> 1;
				int distance = checkPos - vehicle.m_frameData2.m_segmentPos - m_totalLength - 1024 - Mathf.Min(0, m_frameData2.m_laneChange - 6144);
				if (distance < desiredDistance)
				{
					vehicle.m_forcedMaxSpeed = Mathf.Min(vehicle.m_forcedMaxSpeed, vehicle.CalculateMaxSpeed(m_frameData2.m_speed * 7 >> 3, distance));
				}
			}
			vehicle = vehicle.m_nextInLane;
		}
		return maxSpeed;
	}
	
	// Calculate max speed for changing to a certain lane
	protected int CalculateMaxSpeed(RoadData road, int lane, int offset, int maxDistance)
	{
		// Nothing is in braking range when the start lies farther back than maxDistance.
		int maxSpeed = GetRoadSpeed(road);
		if (-offset > maxDistance)
		{
			return maxSpeed;
		}
		// Samples the table every 4096 units ahead; example offset 10000 and maxDistance 20000
		// give samples 2 to 8, capped at the table end. m_turning divided by each entry's top 8
		// bits, taken absolute, is a speed that must be reachable by the sample's start.
		int i0 = Mathf.Max(offset >> 12, 1);
		int i1 = Mathf.Min(offset + maxDistance + 4095 >> 12, road.m_lanes[lane].m_bezierPos.Length - 1);
		for (int i = i0; i <= i1; i++)
		{
			int distance = Mathf.Abs(road.m_lanes[lane].m_bezierPos[i] >> 24);
			int turnAngle = m_prefabObject.m_turning / Mathf.Max(1, distance);
			if (turnAngle < maxSpeed)
			{
				int turnPos = Mathf.Max((i - 1 << 12) - offset, 0);
				maxSpeed = Mathf.Min(maxSpeed, CalculateMaxSpeed(turnAngle, turnPos));
			}
		}
		return maxSpeed;
	}
	
	// Calculate max speed for current turning radius
	protected int CalculateMaxSpeed(RoadLaneDestination dest, int offset, int maxDistance)
	{
		// Same curve check on a connection; with no road the prefab maximum is the base.
		int maxSpeed = dest.m_road != null ? GetRoadSpeed(dest.m_road) : m_prefabObject.m_maxSpeed;
		if (-offset > maxDistance)
		{
			return maxSpeed;
		}
		int i0 = Mathf.Max(offset >> 12, 1);
		int i1 = Mathf.Min(offset + maxDistance + 4095 >> 12, dest.m_bezierPos.Length - 1);
		for (int i = i0; i <= i1; i++)
		{
			int distance = Mathf.Abs(dest.m_bezierPos[i] >> 24);
			int turnAngle = m_prefabObject.m_turning / Mathf.Max(1, distance);
			if (turnAngle < maxSpeed)
			{
				int turnPos = Mathf.Max((i - 1 << 12) - offset, 0);
				maxSpeed = Mathf.Min(maxSpeed, CalculateMaxSpeed(turnAngle, turnPos));
			}
		}
		return maxSpeed;
	}
	
	// Calculate max speed for current target speed and distance
	protected int CalculateMaxSpeed(int targetSpeed, int distance)
	{
		// Highest speed from which braking reaches targetSpeed within distance: sqrt(target² + 2 ×
		// distance × braking), in long so the products cannot overflow. Example: 0, 5000 and 100
		// give 1000. A non-positive square returns 0.
		long desiredSpeedSq = (long) targetSpeed * targetSpeed + 2L * distance * m_prefabObject.m_braking;
		if (desiredSpeedSq <= 0L)
		{
			return 0;
		}
		return FixedMath.Sqrt(desiredSpeedSq);
	}
	
	// Decide which lane index we should use
	protected int DecideLaneIndex(int segmentIndex, int prevLaneIndex)
	{
		// Returns -1 for indexes outside the path or a missing road. Public transport and
		// emergency vehicles may keep bus lanes.
		if (segmentIndex < 0 || segmentIndex >= m_path.Length) return -1;
		bool publicTransport = (m_prefabObject.m_type != null && m_prefabObject.m_type.m_publicTransport) || m_emergency;
		
		// Pick a suitable lane on current road segment
		RoadPathSegment part = m_path[segmentIndex];
		RoadData road = part.m_road;
		if (road == null) return -1;
		
		int result = 0;
		int minLane = part.m_minLane;
		int maxLane = part.m_maxLane;
		
		// Use end point if last
		if (segmentIndex == m_path.Length - 1 && m_endLane != -1)
		{
			// On the last segment the end lane is used, moved one lane off a parking lane and off
			// a bus lane when the end is over 24576 in; the bus shift happens only if the new
			// index stays on the same side of laneCountA.
			result = m_endLane;
			if ((road.m_lanes[result].m_typeMask & RoadLane.Parking) != 0 && m_endPos > 24576)
			{
				// Move away from parking lane
				if (result == 0)
				{
					result++;
				}
				else
				{
					result--;
				}
			}
			if (!publicTransport && (road.m_lanes[result].m_typeMask & RoadLane.BusLane) != 0 && m_endPos > 24576)
			{
				// Avoid bus lane
				if ((road.m_lanes[result].m_typeMask & RoadLane.Forward) != 0)
				{
					if (road.m_type.m_laneCountA > result + 1)
					{
						result++;
					}
				}
				else if (road.m_type.m_laneCountA < result)
				{
					result--;
				}
			}
		}
		else
		{
			// Empty lane ranges give -1 and single-lane ranges need no scoring.
			int laneCount = maxLane - minLane + 1;
			if (laneCount <= 0) return -1;
			if (laneCount <= 1)
			{
				return minLane;
			}
			
			// Select amongst lanes with longest chains of connections
			int maxChain = -2000000000;
			result = minLane;
			for (int i = 0; i < laneCount; i++)
			{
				// Score is connection points plus 3000000 >> the distance between the previous
				// lane and the lane that reaches this candidate; same lane adds 3000000, one off
				// 1500000. When several previous lanes connect, the last one found is used.
				int points = GetConnectionPoints(segmentIndex, minLane + i, 1);
				if (prevLaneIndex != -1 && segmentIndex > 0)
				{
					RoadPathSegment previousPart = m_path[segmentIndex - 1];
					RoadData previousRoad = previousPart.m_road;
					if (previousRoad != null)
					{
						int prevIndex = prevLaneIndex;
						for (int j = previousPart.m_minLane; j <= previousPart.m_maxLane; j++)
						{
							for (RoadLaneDestination dest = previousRoad.m_lanes[j].m_destinations; dest != null; dest = dest.m_next)
							{
								if (dest.m_road == road && dest.m_lane == minLane + i && (dest.m_types & RoadLane.Cars) != 0)
								{
									prevIndex = j;
									break;
								}
							}
						}
						points += 3000000 >> (Mathf.Abs(prevIndex - prevLaneIndex) & 31);
						// Between two expressways each crossing on the connection costs 500000.
						if (road.m_type.m_expressWay && previousRoad.m_type.m_expressWay)
						{
							for (RoadLaneDestination dest = previousRoad.m_lanes[prevIndex].m_destinations; dest != null; dest = dest.m_next)
							{
								if (dest.m_road == road && dest.m_lane == minLane + i && (dest.m_types & RoadLane.Cars) != 0)
								{
									if (dest.m_crossings == null)
									{
										dest.CalculateCrossings();
									}
									points -= 500000 * dest.m_crossings.Length;
									break;
								}
							}
						}
					}
				}
				// Ties go to the later lane when part equals road.m_roadSegmentA, otherwise to the
				// earlier.
				if (road.m_roadSegmentA == part && points >= maxChain || points > maxChain)
				{
					maxChain = points;
					result = minLane + i;
				}
			}
			// Same parking and bus-lane nudges as for the last segment, applied when the lane is
			// longer than 24576.
			if ((road.m_lanes[result].m_typeMask & RoadLane.Parking) != 0 && road.m_lanes[result].m_length > 24576)
			{
				// Move away from parking lane
				if (result == 0)
				{
					result++;
				}
				else
				{
					result--;
				}
			}
			if (!publicTransport && (road.m_lanes[result].m_typeMask & RoadLane.BusLane) != 0 && road.m_lanes[result].m_length > 24576)
			{
				// Avoid bus lane
				if ((road.m_lanes[result].m_typeMask & RoadLane.Forward) != 0)
				{
					if (road.m_type.m_laneCountA > result + 1)
					{
						result++;
					}
				}
				else if (road.m_type.m_laneCountA < result)
				{
					result--;
				}
			}
		}
		
		return result;
	}
	
	// Get number of connection points down the chain
	protected int GetConnectionPoints(int segmentIndex, int laneIndex, int level)
	{
		// Scores how far a lane's car connections chain ahead, up to level 4; returns 0 at the
		// path end and -1 for a missing next road.
		if (segmentIndex + 1 >= m_path.Length || level > 4)
		{
			return 0;
		}
		RoadData road = m_path[segmentIndex].m_road;
		RoadData nextRoad = m_path[segmentIndex + 1].m_road;
		if (nextRoad == null)
		{
			return -1;
		}
		int endLane = -1;
		// On the second-to-last segment, reaching the end lane (nudged off parking as in
		// DecideLaneIndex) earns a bonus.
		if (segmentIndex == m_path.Length - 2 && m_endLane != -1)
		{
			endLane = m_endLane;
			if ((nextRoad.m_lanes[endLane].m_typeMask & RoadLane.Parking) != 0 && m_endPos > 24576)
			{
				// Move away from parking lane
				if (endLane == 0)
				{
					endLane++;
				}
				else
				{
					endLane--;
				}
			}
		}
		int maxChain = 0;
		for (RoadLaneDestination dest = road.m_lanes[laneIndex].m_destinations; dest != null; dest = dest.m_next)
		{
			if (dest.m_road == nextRoad && (dest.m_types & RoadLane.Cars) != 0)
			{
				// Each level halves: 1000000 at level 1, 500000 at level 2, plus the best child
				// score.
				int chain = (2000000 >> level) + GetConnectionPoints(segmentIndex + 1, dest.m_lane, level + 1);
				if (dest.m_lane == endLane)
				{
					chain += 1000000 >> (level & 31);
				}
				maxChain = Mathf.Max(chain, maxChain);
			}
		}
		// Booked space per 1024 units of lane length, times 1900 >> level, is subtracted. Example:
		// 8192 booked on a 32768 lane at level 1 gives 8192 / 32 × 950 = 243200.
		maxChain -= road.m_lanes[laneIndex].m_reservedSpace / (road.m_lanes[laneIndex].m_length >> 10) * (1900 >> (level & 31));
		return maxChain;
	}

	// Get destination for a frame
	protected RoadLaneDestination GetDestination(ref FrameData f)
	{
		// While a change is under way, the target lane's connection counts.
		int laneIndex = f.m_laneIndex;
		if (f.m_targetLane != -1)
		{
			laneIndex = f.m_targetLane;
		}
		return GetDestination(f.m_segmentIndex, laneIndex, f.m_nextLaneIndex);
	}
	
	// Check if we should be on another lane
	protected void UpdateTargetLane(ref RoadLaneDestination dest, ref FrameData f)
	{
		// Starts a change only when none is pending. A negative m_laneChange sets how far to drive
		// before moving across.
		if (f.m_segmentIndex >= m_path.Length || f.m_targetLane != -1) return;
		RoadData road = m_path[f.m_segmentIndex].m_road;
		if (f.m_segmentIndex == m_path.Length - 1)
		{
			// Far from the end, a car leaves a parking lane toward lane 1, or one index lower.
			if (m_endPos - f.m_segmentPos > 32768 && (road.m_lanes[f.m_laneIndex].m_typeMask & RoadLane.Parking) != 0)
			{
				f.m_targetLane = (f.m_laneIndex == 0) ? 1 : f.m_laneIndex - 1;
				f.m_laneChange = 0;
			}
			else if (m_endLane != -1 && m_endLane != f.m_laneIndex && m_endLane < road.m_lanes.Length)
			{
				if (m_parkingState == 1 && (road.m_lanes[m_endLane].m_typeMask & RoadLane.Parking) != 0)
				{
					RoadLane lane = road.m_lanes[m_endLane];
										
					// Try to find available parking space safely within endpoint
					int i0 = Mathf.Max(1024, m_endPos - 32768);
					int i1 = Mathf.Min(m_endPos + 65536, Mathf.Min(i0 + m_totalLength + 32768, lane.m_length - 1024));
					if (lane.m_directions != 0)
					{
						i1 = Mathf.Min(i1, lane.m_length - 28672);
					}
					VehicleData vehicle = lane.m_vehicles;
					int fuse = 0;
					for (; vehicle != null; vehicle = vehicle.m_nextInLane)
					{
						if (++fuse == 10000)
						{
							vehicle.m_errorState = ErrorState.FatalError;
							m_errorState = ErrorState.FatalError;
							break;
						}
						if (vehicle.m_errorState != ErrorState.Parked && vehicle.m_parkingState != 2) continue;
						if (vehicle.m_endPos <= i0) continue;
						i1 = Mathf.Min(m_endPos + 65536, vehicle.m_endPos - vehicle.m_totalLength - 1024);
						if (lane.m_directions != 0)
						{
							i1 = Mathf.Min(i1, lane.m_length - 28672);
						}
						if (i1 - i0 >= m_totalLength) break;
						i0 = vehicle.m_endPos + 2048;
					}
					
					// Set spot if tight
					if (i1 - i0 >= m_totalLength)
					{
						m_endPos = i1;
					}
					
					// Change lane
					m_parkingState = 2;
					f.m_targetLane = m_endLane;
					// Sliding in begins 7509 before the end point.
					f.m_laneChange = Mathf.Min(0, 7509 + f.m_segmentPos - m_endPos);
				}
				else if (m_endPos - f.m_segmentPos > 32768 && Mathf.Abs(m_endLane - f.m_laneIndex) >= 2)
				{
					// Two or more lanes away and far from the end, the change goes one lane at a
					// time.
					f.m_targetLane = f.m_laneIndex + ((m_endLane < f.m_laneIndex) ? -1 : 1);
					f.m_laneChange = 0;
				}
				else
				{
					f.m_targetLane = m_endLane;
					// Otherwise the end lane is targeted, starting 24576 before the end. Example:
					// end 50000 and position 10000 give -15424.
					f.m_laneChange = Mathf.Min(0, 24576 + f.m_segmentPos - m_endPos);
				}
			}
		}
		else
		{
			// On other segments, a car leaves a parking lane when far from its end or when no
			// connection exists.
			if (road.m_lanes[f.m_laneIndex].m_length - f.m_segmentPos > 32768 || dest == null)
			{
				if ((road.m_lanes[f.m_laneIndex].m_typeMask & RoadLane.Parking) != 0)
				{
					f.m_targetLane = (f.m_laneIndex == 0) ? 1 : f.m_laneIndex - 1;
					f.m_laneChange = 0;
				}
			}
			// With no connection to the planned next lane, the first lane in range that has one
			// becomes the target.
			if (dest == null && f.m_targetLane == -1)
			{
				RoadPathSegment part = m_path[f.m_segmentIndex];
				RoadData nextRoad = m_path[f.m_segmentIndex + 1].m_road;
				int minLane = part.m_minLane;
				int maxLane = part.m_maxLane;
				for (int i = minLane; i <= maxLane; i++)
				{
					RoadLaneDestination lane = road.m_lanes[i].m_destinations;
					while (lane != null && (lane.m_road != nextRoad || lane.m_lane != f.m_nextLaneIndex || (lane.m_types & RoadLane.Cars) == 0))
					{
						lane = lane.m_next;
					}
					if (lane != null)
					{
						if (road.m_lanes[f.m_laneIndex].m_length - f.m_segmentPos > 32768 && Mathf.Abs(i - f.m_laneIndex) >= 2)
						{
							f.m_targetLane = f.m_laneIndex + ((i < f.m_laneIndex) ? -1 : 1);
							f.m_laneChange = 0;
						}
						else
						{
							f.m_targetLane = i;
							// The wait ends 24576 before the lane end; for non-parking targets it
							// is the smaller of two FixedMath.Random draws between ww and 0,
							// seeded from position and lane, so the same case repeats identically.
							int ww = Mathf.Min(0, 24576 + f.m_segmentPos - road.m_lanes[f.m_laneIndex].m_length);
							if ((road.m_lanes[i].m_typeMask & RoadLane.Parking) == 0)
							{
								ulong seed = FixedMath.CalculateSeed(f.m_segmentPos + f.m_laneIndex);
								ww = Mathf.Min(FixedMath.Random(ref seed, ww, 0), FixedMath.Random(ref seed, ww, 0));
							}
							f.m_laneChange = ww;
						}
						break;
					}
				}
			}
		}
		if (f.m_targetLane != -1)
		{
			// A new target releases the old reservation, and dest is replaced for the caller
			// through the ref parameter.
			RemoveReserved(road, road.m_lanes[f.m_laneIndex], dest);
			dest = GetDestination(ref f);
		}
	}
	
	// Get destination lane
	protected RoadLaneDestination GetDestination(int segmentIndex, int laneIndex, int nextLaneIndex)
	{
		// No connection leaves the last segment. Typeless chain heads use only car connections;
		// every other vehicle accepts any type.
		if (segmentIndex < 0 || segmentIndex >= m_path.Length - 1) return null;
		int trafficType = m_prefabObject.m_type == null && m_leader == null ? RoadLane.Cars : int.MaxValue;
		RoadPathSegment part = m_path[segmentIndex];
		RoadData road = part.m_road;
		if (road == null) return null;
		RoadPathSegment nextPart = m_path[segmentIndex + 1];
		RoadData nextRoad = nextPart.m_road;
		if (laneIndex < 0 || laneIndex >= road.m_lanes.Length) return null;
		RoadLaneDestination laneInfo = road.m_lanes[laneIndex].m_destinations;
		while (laneInfo != null && (laneInfo.m_road != nextRoad || laneInfo.m_lane != nextLaneIndex || (laneInfo.m_types & trafficType) == 0))
		{
			laneInfo = laneInfo.m_next;
		}
		return laneInfo;
	}

	// Remove this vehicle safely
	public void RemoveVehicle()
	{
		// Marks this car Deleted, fails and detaches its chain neighbours, then leaves its lane
		// list and reservation. Lists that still point here skip or unlink Deleted vehicles when
		// they meet them.
		m_errorState = ErrorState.Deleted;
		if (m_leader != null)
		{
			m_leader.m_errorState = ErrorState.FatalError;
			m_leader.m_trailer = null;
			m_leader = null;
		}
		if (m_trailer != null)
		{
			m_trailer.m_errorState = ErrorState.FatalError;
			m_trailer.m_leader = null;
			m_trailer = null;
		}
		if (m_path != null && m_frameData2.m_segmentIndex >= 0 && m_frameData2.m_segmentIndex < m_path.Length)
		{
			RoadData road = m_path[m_frameData2.m_segmentIndex].m_road;
			if (road != null)
			{
				RoadLaneDestination dest = GetDestination(ref m_frameData2);
				if (m_frameData2.m_laneIndex >= 0 && m_frameData2.m_laneIndex < road.m_lanes.Length)
				{
					RemoveFromLane(road.m_lanes[m_frameData2.m_laneIndex]);
				}
				if (dest != null && m_frameData2.m_laneIndex >= 0 && m_frameData2.m_laneIndex < road.m_lanes.Length)
				{
					RemoveReserved(road, road.m_lanes[m_frameData2.m_laneIndex], dest);
				}
			}
		}
	}
	
	// Get nearest door position
	public FixedVector3D GetClosestDoorPosition(FixedVector3D target, bool enterDoors, bool exitDoors)
	{
		// Checks every door of every car in the chain, placing each doorPos back from that car's
		// position along its tangent, normalized to 1024. Returns m_position when no door
		// qualifies; -1 marks no candidate yet.
		long bestDistance = -1;
		FixedVector3D bestPosition = m_position;
		
		VehicleData vehicle = this;
		while (vehicle != null)
		{
			FixedVector3D tangent = vehicle.m_tangent;
			FixedMath.Normalize3D(ref tangent, 1024);
			if (enterDoors && vehicle.m_prefabObject.m_enterDoors != null)
			{
				for (int i = 0; i < vehicle.m_prefabObject.m_enterDoors.Length; i++)
				{
					int doorPos = vehicle.m_prefabObject.m_enterDoors[i];
					if (m_rotated)
					{
						// Mirroring uses this vehicle's m_rotated, and water vehicles measure from
						// the pivot.
						doorPos = vehicle.m_prefabObject.m_generatedInfo.m_length - doorPos;
					}
					if (m_prefabObject.m_type != null && m_prefabObject.m_type.m_waterVehicle)
					{
						doorPos -= vehicle.m_prefabObject.m_generatedInfo.m_pivot;
					}
					FixedVector3D testPosition = vehicle.m_position;
					testPosition.x -= (doorPos * tangent.x) >> 10;
					testPosition.y -= (doorPos * tangent.y) >> 10;
					testPosition.z -= (doorPos * tangent.z) >> 10;
					long distance = FixedMath.VectorLengthSq3D(testPosition - target);
					if (distance < bestDistance || bestDistance == -1)
					{
						bestDistance = distance;
						bestPosition = testPosition;
					}
				}
			}
			if (exitDoors && vehicle.m_prefabObject.m_exitDoors != null)
			{
				for (int i = 0; i < vehicle.m_prefabObject.m_exitDoors.Length; i++)
				{
					int doorPos = vehicle.m_prefabObject.m_exitDoors[i];
					if (m_rotated)
					{
						doorPos = vehicle.m_prefabObject.m_generatedInfo.m_length - doorPos;
					}
					if (m_prefabObject.m_type != null && m_prefabObject.m_type.m_waterVehicle)
					{
						doorPos -= vehicle.m_prefabObject.m_generatedInfo.m_pivot;
					}
					FixedVector3D testPosition = vehicle.m_position;
					testPosition.x -= (doorPos * tangent.x) >> 10;
					testPosition.y -= (doorPos * tangent.y) >> 10;
					testPosition.z -= (doorPos * tangent.z) >> 10;
					long distance = FixedMath.VectorLengthSq3D(testPosition - target);
					if (distance < bestDistance || bestDistance == -1)
					{
						bestDistance = distance;
						bestPosition = testPosition;
					}
				}
			}
			vehicle = vehicle.m_trailer;
		}
		return bestPosition;
	}
	
	// Update position / tangent according to frame data
	protected void UpdatePosition(ref FrameData f)
	{
		// Rolls the front into later segments while it is past the lane plus connection length,
		// carrying the overflow, then recomputes m_position and m_tangent.
		if (m_path == null || m_path.Length <= f.m_segmentIndex)
		{
			return;
		}
		RoadData road = m_path[f.m_segmentIndex].m_road;
		if (road == null) return;
		RoadLaneDestination dest = GetDestination(ref f);
		if (f.m_laneIndex < 0 || f.m_laneIndex >= road.m_lanes.Length) return;
		int laneLength = road.m_lanes[f.m_laneIndex].m_length;
		if (dest != null) laneLength += dest.m_length;
		
		while (f.m_segmentPos > laneLength)
		{
			// On the last segment the position is clamped to the end instead.
			if (f.m_segmentIndex < m_path.Length - 1)
			{
				RemoveFromLane(road.m_lanes[f.m_laneIndex]);
				RemoveReserved(road, road.m_lanes[f.m_laneIndex], dest);
				f.m_segmentPos -= laneLength;
				f.m_segmentIndex++;
				// A change under way at the boundary counts as done: the target lane becomes the
				// previous lane. The rendering snapshot is settled too, so interpolation stays
				// consistent.
				if (f.m_targetLane != -1)
				{
					f.m_prevLaneIndex = f.m_targetLane;
					f.m_targetLane = -1;
					f.m_laneChange = 0;
				}
				else
				{
					f.m_prevLaneIndex = f.m_laneIndex;
				}
				if (m_frameData1.m_targetLane != -1)
				{
					m_frameData1.m_laneIndex = m_frameData1.m_targetLane;
					m_frameData1.m_targetLane = -1;
					m_frameData1.m_laneChange = 0;
				}
				// The planned next lane becomes current, a new one is chosen, and the car joins
				// that lane's list.
				f.m_laneIndex = f.m_nextLaneIndex;
				f.m_nextLaneIndex = DecideLaneIndex(f.m_segmentIndex + 1, f.m_laneIndex);
				road = m_path[f.m_segmentIndex].m_road;
				if (road == null) return;
				dest = GetDestination(ref f);
				laneLength = road.m_lanes[f.m_laneIndex].m_length;
				if (dest != null) laneLength += dest.m_length;
				InsertToLane(road.m_lanes[f.m_laneIndex]);
			}
			else
			{
				f.m_segmentPos = laneLength;
			}
		}
		
		// Only chain heads set signals. A nonzero m_direction is cleared on the next call, so the
		// signal alternates between ticks.
		if (m_leader == null)
		{
			if (f.m_direction == 0)
			{
				if (f.m_targetLane != -1 && f.m_laneChange >= -8192)
				{
					// Lane change: 1 when a Forward lane moves to a lower index or a backward lane
					// to a higher one, else -1. Turns of 8192 or more signal within 32768 of the
					// lane end; parking lanes and the last 16384 pick a side from lane counts.
					f.m_direction = (((road.m_lanes[f.m_laneIndex].m_typeMask & RoadLane.Forward) != 0) == (f.m_targetLane < f.m_laneIndex)) ? 1 : -1;
				}
				else if (f.m_segmentPos > road.m_lanes[f.m_laneIndex].m_length - 32768 && dest != null && Mathf.Abs(dest.m_turnAngle) >= 8192)
				{
					f.m_direction = (dest.m_turnAngle > 0) ? 1 : -1;
				}
				else if ((road.m_lanes[f.m_laneIndex].m_typeMask & RoadLane.Parking) != 0 || (f.m_segmentIndex == m_path.Length - 1 && f.m_segmentPos >= m_endPos - 16384))
				{
					if (road.m_type.m_laneCountB != 0 || road.m_type.m_laneCountA == 1)
					{
						f.m_direction = 1;
					}
					else if (road.m_type.m_laneCountA == 2)
					{
						f.m_direction = (f.m_laneIndex == 0 || (road.m_lanes[0].m_typeMask & RoadLane.Parking) != 0) ? 1 : -1;
					}
					else
					{
						f.m_direction = (f.m_laneIndex <= 1) ? 1 : -1;
					}
				}
			}
			else
			{
				f.m_direction = 0;
			}
		}
		
		// On the connection, entries are 4096 apart and their low 24 bits, sign-extended, are
		// interpolated. Example: 6144 past the lane end blends entries 1 and 2 halfway.
		if (f.m_segmentPos > road.m_lanes[f.m_laneIndex].m_length)
		{
			int fixedPos = f.m_segmentPos - road.m_lanes[f.m_laneIndex].m_length;
			int p = dest.m_bezierPos[fixedPos >> 12] << 8 >> 8;
			int q = dest.m_bezierPos[fixedPos + 4095 >> 12] << 8 >> 8;
			int r = Mathf.Clamp((int) (p + ((long) (q - p) * (long) (fixedPos & 4095) >> 12)), 0, 32767);
			m_position = FixedMath.BezierPosition3D(dest.m_v1, dest.m_v2, dest.m_v3, dest.m_v4, r);
			m_tangent = FixedMath.BezierTangent3D(dest.m_v1, dest.m_v2, dest.m_v3, dest.m_v4, r);
			m_position.y += 102;
		}
		else
		{
			// After 4096 of progress the car is drawn on the target lane.
			int laneIndex = f.m_laneIndex;
			int laneFixedPos = Mathf.Max(0, f.m_segmentPos);
			if (f.m_targetLane != -1 && f.m_laneChange > 4096)
			{
				laneIndex = f.m_targetLane;
				laneFixedPos = TransferSegmentPos(laneFixedPos, road.m_lanes[f.m_laneIndex], road.m_lanes[laneIndex]);
			}
			int p = road.m_lanes[laneIndex].m_bezierPos[laneFixedPos >> 12] << 8 >> 8;
			int q = road.m_lanes[laneIndex].m_bezierPos[laneFixedPos + 4095 >> 12] << 8 >> 8;
			// Bits above 15 pick the road segment and the low 15 bits the curve parameter within
			// it.
			int r = Mathf.Clamp((int) (p + ((long) (q - p) * (long) (laneFixedPos & 4095) >> 12)), 0, (road.m_segments.Length << 15) - 1);
			RoadSegmentData c = road.m_segments[r >> 15];
			m_position = FixedMath.BezierPosition3D(c.m_v1, c.m_v2, c.m_v3, c.m_v4, r & 32767);
			m_tangent = FixedMath.BezierTangent3D(c.m_v1, c.m_v2, c.m_v3, c.m_v4, r & 32767);
			// The offset is sideways along the horizontal normal by the lane offset; backward
			// lanes reverse the tangent.
			FixedVector2D offset = new FixedVector2D(m_tangent.z, -m_tangent.x);
			FixedMath.Normalize2D(ref offset, 65536);
			m_position.x += offset.x * road.m_lanes[laneIndex].m_offset >> 16;
			m_position.y += 102;
			m_position.z += offset.z * road.m_lanes[laneIndex].m_offset >> 16;
			if ((road.m_lanes[laneIndex].m_typeMask & RoadLane.Forward) == 0)
			{
				m_tangent.x = -m_tangent.x;
				m_tangent.y = -m_tangent.y;
				m_tangent.z = -m_tangent.z;
			}
		}
	}
	
	// Transfer segmentPos to another lane
	public static int TransferSegmentPos(int srcPos, RoadLane srcLane, RoadLane dstLane)
	{
		// Past the source end, the same overshoot is kept past the target end. Otherwise the
		// source curve parameter is binary-searched in the target table, rising on Forward lanes,
		// falling otherwise. Example: i0 3, entries 1000 and 1200, parameter 1100 give 12288 +
		// 2048 = 14336.
		if (srcPos >= srcLane.m_length)
		{
			return dstLane.m_length + srcPos - srcLane.m_length;
		}
		if (srcPos < 0)
		{
			srcPos = 0;
		}
		int p = srcLane.m_bezierPos[srcPos >> 12] << 8 >> 8;
		int q = srcLane.m_bezierPos[srcPos + 4095 >> 12] << 8 >> 8;
		int bezierPos = (int) (p + ((long) (q - p) * (long) (srcPos & 4095) >> 12));
		// Interpolated target segmentPos
		int i0 = 0;
		int i1 = dstLane.m_bezierPos.Length - 1;
		while (i1 - i0 > 1)
		{
			int im = (i0 + i1) >> 1;
			p = dstLane.m_bezierPos[im] << 8 >> 8;
			if (p < bezierPos == ((dstLane.m_typeMask & RoadLane.Forward) != 0))
			{
				i0 = im;
			}
			else
			{
				i1 = im;
			}
		}
		p = dstLane.m_bezierPos[i0] << 8 >> 8;
		q = dstLane.m_bezierPos[i1] << 8 >> 8;
		if (q == p) // Prevent division by zero
		{
			q++;
		}
		return Mathf.Clamp((i0 << 12) + ((bezierPos - p) << 12) / (q - p), 0, dstLane.m_length);
	}
	
	// Convert bezierPos to target lane segmentPos
	public static int TransferSegmentPos(int bezierPos, RoadLane dstLane)
	{
		// Same search as above, starting from a curve parameter instead of a source lane position.
		int p, q;
		// Interpolated target segmentPos
		int i0 = 0;
		int i1 = dstLane.m_bezierPos.Length - 1;
		while (i1 - i0 > 1)
		{
			int im = (i0 + i1) >> 1;
			p = dstLane.m_bezierPos[im] << 8 >> 8;
			if (p < bezierPos == ((dstLane.m_typeMask & RoadLane.Forward) != 0))
			{
				i0 = im;
			}
			else
			{
				i1 = im;
			}
		}
		p = dstLane.m_bezierPos[i0] << 8 >> 8;
		q = dstLane.m_bezierPos[i1] << 8 >> 8;
		if (q == p) // Prevent division by zero
		{
			q++;
		}
		return Mathf.Clamp((i0 << 12) + ((bezierPos - p) << 12) / (q - p), 0, dstLane.m_length);
	}
	
	// Calculate exact bezier position
	protected bool CalculatePosition(ref FrameData f, int segmentPos, int laneChange, ref Vector3 result)
	{
		// Computes a world point at segmentPos for rendering, blending lanes by laneChange. A
		// change finished this tick still blends using the previous snapshot's lanes.
		RoadData road = m_path[f.m_segmentIndex].m_road;
		if (road == null) return false;
		RoadLaneDestination destination = null;
		int targetSegmentPos = segmentPos;
		int targetLane = f.m_laneIndex;
		int lane = f.m_laneIndex;
		int targetLane2 = f.m_targetLane;
		if (m_frameData1.m_targetLane != -1 && f.m_targetLane == -1)
		{
			lane = m_frameData1.m_laneIndex;
			targetLane2 = m_frameData1.m_targetLane;
		}
		if (targetLane < 0 || targetLane >= road.m_lanes.Length) return false;
		
		// Behind the segment start, the previous lane and its connection are used with no
		// blending; at segment 0 the position clamps to 0.
		if (targetSegmentPos < 0)
		{
			// Before segment start
			targetLane2 = -1;
			if (f.m_segmentIndex == 0)
			{
				targetSegmentPos = 0;
			}
			else
			{
				road = m_path[f.m_segmentIndex - 1].m_road;
				if (road == null) return false;
				destination = GetDestination(f.m_segmentIndex - 1, f.m_prevLaneIndex, f.m_laneIndex);
				if (destination == null) return false;
				targetSegmentPos += destination.m_length;
				if (f.m_prevLaneIndex < 0 || f.m_prevLaneIndex >= road.m_lanes.Length) return false;
				targetSegmentPos += road.m_lanes[f.m_prevLaneIndex].m_length;
				targetLane = f.m_prevLaneIndex;
				if (targetSegmentPos < 0)
				{
					targetSegmentPos = 0;
				}
			}
		}
		else if (targetSegmentPos > road.m_lanes[targetLane].m_length)
		{
			// After segment end
			destination = GetDestination(ref f);
			if (destination == null) return false;
		}
		
		if (targetSegmentPos > road.m_lanes[targetLane].m_length)
		{
			if (destination != null)
			{
				targetSegmentPos = Mathf.Min(targetSegmentPos - road.m_lanes[targetLane].m_length, destination.m_length);
				int p = destination.m_bezierPos[targetSegmentPos >> 12] << 8 >> 8;
				int q = destination.m_bezierPos[targetSegmentPos + 4095 >> 12] << 8 >> 8;
				int bezierPos = Mathf.Clamp((int) (p + ((long) (q - p) * (long) (targetSegmentPos & 4095) >> 12)), 0, 32767);
				// On a connection during a change, the curve start is shifted to the source and
				// target lane offsets, and sine easing blends them: 0 at 0, 0.5 at 6144, 1 at
				// 12288.
				if (targetLane2 != -1)
				{
					bool reversed = (road.m_lanes[lane].m_typeMask & RoadLane.Backward) != 0;
					
					// Calculate offset
					RoadSegmentData d = reversed ? road.m_segments[0] : road.m_segments[road.m_segments.Length - 1];
					FixedVector2D vector = reversed ? new FixedVector2D(d.m_v2.z - d.m_v1.z, d.m_v1.x - d.m_v2.x) : new FixedVector2D(d.m_v4.z - d.m_v3.z, d.m_v3.x - d.m_v4.x);
					FixedMath.Normalize2D(ref vector, 65536);
					FixedVector3D v = (reversed ? d.m_v1 : d.m_v4);
					int laneOffset = reversed ? -m_laneOffset : m_laneOffset;
					v.x += vector.x * (road.m_lanes[lane].m_offset + laneOffset) >> 16;
					v.z += vector.z * (road.m_lanes[lane].m_offset + laneOffset) >> 16;
					Vector3 interpolated1 = (Vector3) FixedMath.BezierPosition3D(v, destination.m_v2, destination.m_v3, destination.m_v4, bezierPos);
					
					// Calculate offset
					v = (reversed ? d.m_v1 : d.m_v4);
					v.x += vector.x * (road.m_lanes[targetLane2].m_offset + laneOffset) >> 16;
					v.z += vector.z * (road.m_lanes[targetLane2].m_offset + laneOffset) >> 16;
					Vector3 interpolated2 = (Vector3) FixedMath.BezierPosition3D(v, destination.m_v2, destination.m_v3, destination.m_v4, bezierPos);
					
					float t = (Mathf.Sin((Mathf.Clamp(laneChange * (1.0f / 12288.0f), 0.0f, 1.0f) - 0.5f) * Mathf.PI) + 1.0f) * 0.5f;
					result = interpolated1 + (interpolated2 - interpolated1) * t;
				}
				else
				{
					result = (Vector3) FixedMath.BezierPosition3D(destination.m_v1, destination.m_v2, destination.m_v3, destination.m_v4, bezierPos);
					Vector3 tangent = (Vector3) FixedMath.BezierTangent3D(destination.m_v1, destination.m_v2, destination.m_v3, destination.m_v4, bezierPos);
					Vector3 offset = Vector3.Normalize(new Vector3(tangent.z, 0.0f, -tangent.x));
					result = result + offset * FixedMath.FixedToFloat(m_laneOffset);
				}
				return true;
			}
			targetSegmentPos = road.m_lanes[targetLane].m_length;
		}
		
		if (m_frameData1.m_segmentIndex < 0 || m_frameData1.m_segmentIndex >= m_path.Length) return false;

		// A change on the same road uses one curve parameter for both points, which differ only by
		// lane offset.
		if (targetLane2 != -1 && road == m_path[f.m_segmentIndex].m_road && road == m_path[m_frameData1.m_segmentIndex].m_road)
		{
			bool reversed = (road.m_lanes[targetLane].m_typeMask & RoadLane.Backward) != 0;
			
			// Interpolate pos on current lane
			int p = road.m_lanes[targetLane].m_bezierPos[targetSegmentPos >> 12] << 8 >> 8;
			int q = road.m_lanes[targetLane].m_bezierPos[targetSegmentPos + 4095 >> 12] << 8 >> 8;
			int bezierPos = Mathf.Clamp((int) (p + ((long) (q - p) * (long) (targetSegmentPos & 4095) >> 12)), 0, (road.m_segments.Length << 15) - 1);
			RoadSegmentData d = road.m_segments[bezierPos >> 15];
			Vector3 interpolated1 = (Vector3) FixedMath.BezierPosition3D(d.m_v1, d.m_v2, d.m_v3, d.m_v4, bezierPos & 32767);
			Vector3 tangent = (Vector3) FixedMath.BezierTangent3D(d.m_v1, d.m_v2, d.m_v3, d.m_v4, bezierPos & 32767);
			Vector3 offset = Vector3.Normalize(new Vector3(tangent.z, 0.0f, -tangent.x));
			int laneOffset = reversed ? -m_laneOffset : m_laneOffset;
			interpolated1 += offset * FixedMath.FixedToFloat(road.m_lanes[lane].m_offset + laneOffset);
			
			// Interpolate pos on target lane
			d = road.m_segments[bezierPos >> 15];
			Vector3 interpolated2 = (Vector3) FixedMath.BezierPosition3D(d.m_v1, d.m_v2, d.m_v3, d.m_v4, bezierPos & 32767);
			tangent = (Vector3) FixedMath.BezierTangent3D(d.m_v1, d.m_v2, d.m_v3, d.m_v4, bezierPos & 32767);
			offset = Vector3.Normalize(new Vector3(tangent.z, 0.0f, -tangent.x));
			interpolated2 += offset * FixedMath.FixedToFloat(road.m_lanes[targetLane2].m_offset + laneOffset);
			
			float t = (Mathf.Sin((Mathf.Clamp(laneChange * (1.0f / 12288.0f), 0.0f, 1.0f) - 0.5f) * Mathf.PI) + 1.0f) * 0.5f;
			result = interpolated1 + (interpolated2 - interpolated1) * t;
			return true;
		}
		
		// Interpolation fallback
		{
			// Fallback: one lane point with its offset, no blending.
			bool reversed = (road.m_lanes[targetLane].m_typeMask & RoadLane.Backward) != 0;
			int p = road.m_lanes[targetLane].m_bezierPos[targetSegmentPos >> 12] << 8 >> 8;
			int q = road.m_lanes[targetLane].m_bezierPos[targetSegmentPos + 4095 >> 12] << 8 >> 8;
			int bezierPos = Mathf.Clamp((int) (p + ((long) (q - p) * (long) (targetSegmentPos & 4095) >> 12)), 0, (road.m_segments.Length << 15) - 1);
			RoadSegmentData d = road.m_segments[bezierPos >> 15];
			result = (Vector3) FixedMath.BezierPosition3D(d.m_v1, d.m_v2, d.m_v3, d.m_v4, bezierPos & 32767);
			Vector3 tangent = (Vector3) FixedMath.BezierTangent3D(d.m_v1, d.m_v2, d.m_v3, d.m_v4, bezierPos & 32767);
			Vector3 offset = Vector3.Normalize(new Vector3(tangent.z, 0.0f, -tangent.x));
			int laneOffset = reversed ? -m_laneOffset : m_laneOffset;
			result += offset * FixedMath.FixedToFloat(road.m_lanes[targetLane].m_offset + laneOffset);
			return true;
		}
	}
	
	// Calculate wire bezier position
	protected bool CalculateWirePosition(ref FrameData f, int segmentPos, int laneChange, ref Vector3 result)
	{
		// The wire follows the segment's m_minLane lane.
		RoadData road = m_path[f.m_segmentIndex].m_road;
		if (road == null) return false;
		RoadLaneDestination destination = null;
		int targetSegmentPos = segmentPos;
		int targetLane2 = m_path[f.m_segmentIndex].m_minLane;
		if (targetLane2 < 0 || targetLane2 >= road.m_lanes.Length) return false;
		
		// Calculate world position
		if (targetSegmentPos < 0)
		{
			if (f.m_segmentIndex == 0)
			{
				targetSegmentPos = 0;
			}
			else
			{
				road = m_path[f.m_segmentIndex - 1].m_road;
				if (road == null) return false;
				destination = GetDestination(f.m_segmentIndex - 1, f.m_prevLaneIndex, f.m_laneIndex);
				if (destination == null) return false;
				targetSegmentPos += destination.m_length;
				if (f.m_prevLaneIndex < 0 || f.m_prevLaneIndex >= road.m_lanes.Length) return false;
				targetSegmentPos += road.m_lanes[f.m_prevLaneIndex].m_length;
				targetLane2 = m_path[f.m_segmentIndex - 1].m_minLane;
				if (targetSegmentPos < 0)
				{
					targetSegmentPos = 0;
				}
			}
		}
		else if (targetSegmentPos > road.m_lanes[targetLane2].m_length)
		{
			destination = GetDestination(ref f);
			if (destination == null) return false;
		}
		
		if (targetSegmentPos > road.m_lanes[targetLane2].m_length)
		{
			if (destination != null)
			{
				targetSegmentPos = Mathf.Min(targetSegmentPos - road.m_lanes[targetLane2].m_length, destination.m_length);
				int p = destination.m_bezierPos[targetSegmentPos >> 12] << 8 >> 8;
				int q = destination.m_bezierPos[targetSegmentPos + 4095 >> 12] << 8 >> 8;
				int fixedPos = Mathf.Clamp((int) (p + ((long) (q - p) * (long) (targetSegmentPos & 4095) >> 12)), 0, 32767);
				// On connections the wire is straight between points at quarters of the curve.
				// Example: 10000 lies between 8192 and 16384, about 22 percent along. 5.55 is
				// added in height.
				p = fixedPos & 24576;
				q = Mathf.Min(p + 8192, 32768);
				Vector3 v1 = (Vector3) FixedMath.BezierPosition3D(destination.m_v1, destination.m_v2, destination.m_v3, destination.m_v4, p);
				Vector3 v2 = (Vector3) FixedMath.BezierPosition3D(destination.m_v1, destination.m_v2, destination.m_v3, destination.m_v4, q);
				result = Vector3.Lerp(v1, v2, ((fixedPos - p) * (1.0f / 8192.0f))) + new Vector3(0.0f, 5.55f, 0.0f);
				return true;
			}
			targetSegmentPos = road.m_lanes[targetLane2].m_length;
		}
		
		// Interpolate pos on current lane
		int p1 = road.m_lanes[targetLane2].m_bezierPos[targetSegmentPos >> 12] << 8 >> 8;
		int q1 = road.m_lanes[targetLane2].m_bezierPos[targetSegmentPos + 4095 >> 12] << 8 >> 8;
		int bezierPos = Mathf.Clamp((int) (p1 + ((long) (q1 - p1) * (long) (targetSegmentPos & 4095) >> 12)), 0, (road.m_segments.Length << 15) - 1);
		// Poles: points = 2 + length / light distance, spacing leaves 3072 in all. Example: 100000
		// and 30000 give 5 points, space 32309, first offset 1536. Pole parameters are found
		// segment by segment.
		int points = 2 + road.m_length / road.m_typeInfo.m_lightDistance;
		int space = (road.m_length - 3072) / Mathf.Max(1, points - 2);
		int offset = (road.m_length - (points - 2) * space) >> 1;
		int segment = 0;
		p1 = 0;
		q1 = (road.m_segments.Length << 15) - 1;
		for (int i = 1; i < points; i++)
		{
			RoadSegmentData d = road.m_segments[segment];
			if (d.m_length == 0)
			{
				break;
			}
			while (offset > d.m_length)
			{
				if (segment < road.m_segments.Length - 1)
				{
					offset -= d.m_length;
					d = road.m_segments[++segment];
					if (d.m_length == 0)
					{
						break;
					}
				}
				else
				{
					offset = d.m_length;
				}
			}
			if (offset > d.m_length)
			{
				break;
			}
			int x2 = (segment << 15) | (int) (((long) offset << 15) / d.m_length);
			if (x2 < bezierPos)
			{
				p1 = x2;
			}
			else
			{
				q1 = x2;
				break;
			}
			offset += space;
		}
		RoadSegmentData c1 = road.m_segments[p1 >> 15];
		Vector3 target1 = (Vector3) FixedMath.BezierPosition3D(c1.m_v1, c1.m_v2, c1.m_v3, c1.m_v4, p1 & 32767);
		Vector3 tangent1 = (Vector3) FixedMath.BezierTangent3D(c1.m_v1, c1.m_v2, c1.m_v3, c1.m_v4, p1 & 32767);
		Vector3 offset1 = Vector3.Normalize(new Vector3(tangent1.z, 0.0f, -tangent1.x));
		target1 += offset1 * FixedMath.FixedToFloat(road.m_lanes[targetLane2].m_offset);
		RoadSegmentData c2 = road.m_segments[q1 >> 15];
		Vector3 target2 = (Vector3) FixedMath.BezierPosition3D(c2.m_v1, c2.m_v2, c2.m_v3, c2.m_v4, (q1 & 32767));
		tangent1 = (Vector3) FixedMath.BezierTangent3D(c2.m_v1, c2.m_v2, c2.m_v3, c2.m_v4, q1 & 32767);
		offset1 = Vector3.Normalize(new Vector3(tangent1.z, 0.0f, -tangent1.x));
		target2 += offset1 * FixedMath.FixedToFloat(road.m_lanes[targetLane2].m_offset);
		RoadSegmentData c0 = road.m_segments[bezierPos >> 15];
		Vector3 src = (Vector3) FixedMath.BezierPosition3D(c0.m_v1, c0.m_v2, c0.m_v3, c0.m_v4, bezierPos & 32767);
		tangent1 = (Vector3) FixedMath.BezierTangent3D(c0.m_v1, c0.m_v2, c0.m_v3, c0.m_v4, bezierPos & 32767);
		offset1 = Vector3.Normalize(new Vector3(tangent1.z, 0.0f, -tangent1.x));
		src += offset1 * FixedMath.FixedToFloat(road.m_lanes[targetLane2].m_offset);
		Vector3 diff = target2 - target1;
		// Projects the car's point onto the line between the surrounding poles; Max(1,
		// sqrMagnitude) guards a zero-length span.
		result = target1 + diff * (Vector3.Dot(src - target1, diff) / Mathf.Max(1.0f, diff.sqrMagnitude)) + new Vector3(0.0f, 5.55f, 0.0f);
		return true;
	}
	
	// Update position / tangent in game world space
	protected virtual bool GetInterpolatedPosition(uint refFrame, ref Vector3 pos, ref Vector3 look, ref Vector3 wirePos, ref float speed, ref float enginePitch, ref float acceleration, ref float direction)
	{
		// Fills pose, speed and sound values for refFrame; returns false when the path or a lane
		// index is invalid.
		bool valid = true;
		while (!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT));
		try
		{
			if (m_path != null)
			{
				// t is the fraction of a 16-frame tick since m_tickFrame.
				float t = ((int) (refFrame - m_tickFrame)) * (1.0f / 16.0f);
				// s eases between 2t - t² and t² by the share of new speed; equal speeds give s =
				// t. At t = 0.5 the two ends are 0.75 and 0.25.
				float s = Mathf.Lerp(2.0f * t - t * t, t * t, m_frameData2.m_speed / Mathf.Max(1.0f, m_frameData1.m_speed + m_frameData2.m_speed));
				int index2 = m_frameData1.m_segmentIndex;
				int pos2 = m_frameData1.m_segmentPos;
				int lc = Mathf.Min(m_frameData1.m_laneChange, 16384);
				// After a segment change the old position is re-expressed relative to the new
				// segment, so it turns negative.
				if (index2 < m_frameData2.m_segmentIndex)
				{
					if (m_path[index2].m_road == null)
					{
						valid = false;
					}
					else if (m_frameData1.m_laneIndex >= 0 && m_frameData1.m_laneIndex < m_path[index2].m_road.m_lanes.Length)
					{
						pos2 -= m_path[index2].m_road.m_lanes[m_frameData1.m_laneIndex].m_length;
						RoadLaneDestination destination = GetDestination(ref m_frameData1);
						if (destination != null) pos2 -= destination.m_length;
					}
					else
					{
						valid = false;
					}
				}
				// A change finished this tick maps the old position onto the new lane and runs lc
				// up to 16384.
				if (m_frameData1.m_targetLane != -1 && m_frameData2.m_targetLane == -1)
				{
					RoadData road = m_path[m_frameData1.m_segmentIndex].m_road;
					if (road != null && m_frameData1.m_laneIndex >= 0 && m_frameData1.m_laneIndex < road.m_lanes.Length && m_frameData2.m_laneIndex >= 0 && m_frameData2.m_laneIndex < road.m_lanes.Length)
					{
						pos2 = TransferSegmentPos(pos2, road.m_lanes[m_frameData1.m_laneIndex], road.m_lanes[m_frameData2.m_laneIndex]);
						pos2 += (int) ((m_frameData2.m_segmentPos - pos2) * s);
					}
					lc += (int) ((16384 - lc) * s);
				}
				else
				{
					pos2 += (int) ((m_frameData2.m_segmentPos - pos2) * s);
					lc += (int) ((Mathf.Min(m_frameData2.m_laneChange, 16384) - lc) * s);
				}
				Vector3 p1 = Vector3.zero;
				Vector3 p2 = Vector3.zero;
				int pivot, anchor1, anchor2, wireOffset;
				// Rotated cars mirror pivot, both anchors and the wire offset about the length.
				if (m_rotated)
				{
					pivot = m_prefabObject.m_generatedInfo.m_length - m_prefabObject.m_generatedInfo.m_pivot;
					anchor1 = m_prefabObject.m_generatedInfo.m_length - m_prefabObject.m_generatedInfo.m_anchor2;
					anchor2 = m_prefabObject.m_generatedInfo.m_length - m_prefabObject.m_generatedInfo.m_anchor1;
					wireOffset = m_prefabObject.m_generatedInfo.m_length - m_prefabObject.m_wireOffset;
				}
				else
				{
					pivot = m_prefabObject.m_generatedInfo.m_pivot;
					anchor1 = m_prefabObject.m_generatedInfo.m_anchor1;
					anchor2 = m_prefabObject.m_generatedInfo.m_anchor2;
					wireOffset = m_prefabObject.m_wireOffset;
				}
				// Couplings sit at half the overlap on each side.
				if (m_leader != null)
				{
					anchor1 = m_leader.m_prefabObject.m_trailerOverlap >> 1;
				}
				if (m_trailer != null)
				{
					anchor2 = m_prefabObject.m_generatedInfo.m_length - (m_prefabObject.m_trailerOverlap >> 1);
				}
				speed = Mathf.Lerp(m_frameData1.m_speed, m_frameData2.m_speed, t);
				valid = valid && CalculatePosition(ref m_frameData2, pos2 - anchor1, lc, ref p1);
				// The rear point lags in lane change as in TrailerTick.
				valid = valid && CalculatePosition(ref m_frameData2, pos2 - anchor2, lc - 8388608 / Mathf.Max(2048, (int) speed), ref p2);
				if (m_gameObject != null && m_gameObject.m_wireBone != null)
				{
					valid = valid && CalculateWirePosition(ref m_frameData2, pos2 - wireOffset, lc, ref wirePos);
				}
				// Position is interpolated to the pivot; look runs from the rear point to the
				// front point.
				float pd = pivot - anchor1;
				float nd = anchor2 - anchor1;
				pos = Vector3.Lerp(p1, p2, pd / Mathf.Max(0.01f, nd));
				pos.y += 0.1f;
				look = p1 - p2;
				// Engine pitch is a sawtooth repeating every maxSpeed × 11/32 plus min(2 × speed,
				// maxSpeed/4). Example: max 3200 repeats every 1100.
				int noddingEffectSpeed = m_prefabObject.m_maxSpeed >> 2;
				int maxPitchSpeed = m_prefabObject.m_maxSpeed * 11 >> 5;
				enginePitch = Mathf.Lerp((float) (m_frameData1.m_speed % maxPitchSpeed + Mathf.Min(m_frameData1.m_speed << 1, noddingEffectSpeed)), (float) (m_frameData2.m_speed % maxPitchSpeed + Mathf.Min(m_frameData2.m_speed << 1, noddingEffectSpeed)), t);
				acceleration = Mathf.Lerp(m_frameData1.m_acceleration, m_frameData2.m_acceleration, t);
				direction = Mathf.Lerp(m_frameData1.m_direction, m_frameData2.m_direction, t);
			}
			else
			{
				valid = false;
			}
		}
		finally
		{
			Monitor.Exit(this);
		}
		return valid;
	}
	
	// Update game object state
	public bool UpdateGameObject(uint refFrame)
	{
		// Returns false only when a deleted or failed vehicle has faded out, telling the caller to
		// dispose of it.
		if (m_errorState == ErrorState.Deleted || m_errorState == ErrorState.FatalError)
		{
			// This vehicle no longer exists, fade out quickly and dispose
			if (m_transportObject != null)
			{
				m_transportObject.m_vehicleData = null;
				m_gameState.m_instancePool.DestroyInstance(m_prefabObject.m_type.m_transportObject, m_transportObject);
				m_transportObject = null;
			}
			if (m_gameObject != null)
			{
				// Fading at twice the frame time, full visibility vanishes in half a second.
				m_visibility -= Time.deltaTime * 2.0f;
				if (m_visibility <= 0.0f)
				{
					if (m_gameObject.m_light != null)
					{
						m_gameState.m_lightManager.DisableCarLight(m_gameObject.m_light);
					}
					if (m_gameObject.m_movementEffect != null)
					{
						m_gameObject.m_movementEffect.Clear();
					}
					m_gameObject.m_vehicleData = null;
					m_gameState.m_instancePool.DestroyInstance(m_prefabObject, m_gameObject);
					m_gameObject = null;
				}
				else
				{
					// Update visual effect
					if (m_gameObject.m_light != null && !m_gameObject.m_parked)
					{
						m_gameObject.m_light.intensity = m_visibility * 5.0f;
						m_gameState.m_lightManager.EnableCarLight(m_gameObject.m_light);
					}
					if (m_gameObject.m_mainMaterial != null)
					{
						m_gameObject.m_mainMaterial.SetColor("_MaskedColorR0", new Color((m_color1 >> 16 & 255U) * (1.0f / 255.0f),
								(m_color1 >> 8 & 255U) * (1.0f / 255.0f), (m_color1 & 255U) * (1.0f / 255.0f), m_visibility));
					}
					
					// Don't dispose game object yet
					return true;
				}
			}
			
			// Dispose game object
			return false;
		}
		
		// Maintain transport object creation
		if (m_tempNearCamera || m_forceUpdate)
		{
			// Transport objects exist only for chain heads whose type defines one; new pooled
			// instances take one of 32 parents in turn.
			if (m_transportObject == null && m_prefabObject.m_type != null && m_prefabObject.m_type.m_transportObject != null && m_leader == null && m_gameState != null)
			{
				bool created;
				m_transportObject = m_gameState.m_instancePool.CreateInstance<TransportObject>(m_prefabObject.m_type.m_transportObject, out created);
				m_transportObject.m_vehicleData = this;
				if (created)
				{
					m_transportObject.transform.parent = m_gameState.m_poolVehicleObjects[m_gameState.m_nextVehiclePoolIndex];
					m_gameState.m_nextVehiclePoolIndex = (m_gameState.m_nextVehiclePoolIndex + 1) & 31;
				}
			}
		}
		else if (m_transportObject != null)
		{
			// Recycle transport object
			m_transportObject.m_vehicleData = null;
			m_gameState.m_instancePool.DestroyInstance(m_prefabObject.m_type.m_transportObject, m_transportObject);
			m_transportObject = null;
		}
		
		// The flag is consumed here, so callers raise it again each frame.
		if (m_tempNearCamera)
		{
			m_tempNearCamera = false;
			if (m_gameObject == null)
			{
				// Waiting vehicles get no object yet.
				if (m_errorState == ErrorState.WaitingSpace)
				{
					return true;
				}
				
				bool created;
				if (m_gameState == null)
				{
					// Without game state, a plain Instantiate replaces the pool.
					m_gameObject = ((GameObject) UnityEngine.Object.Instantiate(m_prefabObject.gameObject)).GetComponent<VehicleObject>();
					created = true;
				}
				else
				{
					m_gameObject = m_gameState.m_instancePool.CreateInstance<VehicleObject>(m_prefabObject, out created);
				}
				m_gameObject.m_vehicleData = this;
				if (created)
				{
					if (m_gameState != null)
					{
						m_gameObject.transform.parent = m_gameState.m_poolVehicleObjects[m_gameState.m_nextVehiclePoolIndex];
						m_gameState.m_nextVehiclePoolIndex = (m_gameState.m_nextVehiclePoolIndex + 1) & 31;
					}
					Transform lightT = m_gameObject.transform.FindChild("Light");
					m_gameObject.m_light = (lightT != null) ? lightT.GetComponent<Light>() : null;
					MeshRenderer[] primaryMaterials = m_gameObject.gameObject.GetComponentsInChildren<MeshRenderer>();
					// Materials are cloned per renderer; the last clone becomes m_mainMaterial.
					foreach (MeshRenderer renderer in primaryMaterials)
					{
						m_gameObject.m_mainMaterial = (Material) UnityEngine.Object.Instantiate(renderer.sharedMaterial);
						renderer.material = m_gameObject.m_mainMaterial;
					}
					SkinnedMeshRenderer[] skinnedMaterials = m_gameObject.gameObject.GetComponentsInChildren<SkinnedMeshRenderer>();
					foreach (SkinnedMeshRenderer renderer in skinnedMaterials)
					{
						m_gameObject.m_mainMaterial = (Material) UnityEngine.Object.Instantiate(renderer.sharedMaterial);
						renderer.material = m_gameObject.m_mainMaterial;
					}
					m_gameObject.m_wireBone = m_gameObject.transform.Find("wire-bone");
				}
				if (m_gameObject.m_mainMaterial != null)
				{
					m_gameObject.m_mainMaterial.SetColor("_MaskedColorR0", new Color((m_color1 >> 16 & 255U) * (1.0f / 255.0f),
							(m_color1 >> 8 & 255U) * (1.0f / 255.0f), (m_color1 & 255U) * (1.0f / 255.0f), m_visibility));
					m_gameObject.m_mainMaterial.SetColor("_MaskedColorG0", new Color((m_color2 >> 16 & 255U) * (1.0f / 255.0f),
							(m_color2 >> 8 & 255U) * (1.0f / 255.0f), (m_color2 & 255U) * (1.0f / 255.0f), (m_color2 >> 24 & 255U) * (1.0f / 255.0f)));
				}
				if (m_gameObject.m_movementEffect != null)
				{
					m_gameObject.m_movementEffect.enableEmission = false;
				}
				if (m_gameObject.m_engineSound != null && m_gameObject.m_engineSound.enabled)
				{
					m_gameObject.m_engineSound.Play();
				}
				if (m_gameObject.m_movementSound != null && m_gameObject.m_movementSound.enabled)
				{
					m_gameObject.m_movementSound.Play();
				}
				m_gameObject.m_colorsOn = 0;
				m_gameObject.m_parked = false;
			}
		}
		else
		{
			// Disable lighting, sound and particle effects to prevent pops
			if (m_gameObject != null)
			{
				if (m_gameObject.m_light != null)
				{
					m_gameState.m_lightManager.DisableCarLight(m_gameObject.m_light);
				}
				if (m_gameObject.m_movementEffect != null)
				{
					m_gameObject.m_movementEffect.Clear();
				}
				// Out of view, the object is returned to the pool after lights and particles are
				// cleared.
				m_gameObject.m_vehicleData = null;
				m_gameState.m_instancePool.DestroyInstance(m_prefabObject, m_gameObject);
				m_gameObject = null;
			}
			// With no transport object there is nothing left to move.
			if (m_transportObject == null)
			{
				return true;
			}
		}

		// Fully visible parked cars need no update.
		if (m_errorState == ErrorState.Parked && m_gameObject != null && m_gameObject.m_parked && m_visibility == 1.0f)
		{
			return true;
		}

		Vector3 position = Vector3.zero;
		Vector3 lookDirection = Vector3.zero;
		Vector3 wirePos = Vector3.zero;
		float speed = 0.0f;
		float enginePitch = 0.0f;
		float acceleration = 0.0f;
		float direction = 0.0f;
		if (GetInterpolatedPosition(refFrame, ref position, ref lookDirection, ref wirePos, ref speed, ref enginePitch, ref acceleration, ref direction))
		{
			if (m_transportObject != null && position != m_transportObject.transform.localPosition)
			{
				m_transportObject.transform.localPosition = position;
			}
			if (m_gameObject == null) return true;
			
			m_visibility = Mathf.Min(1.0f, m_visibility + Time.deltaTime * 2.0f);
			if (position != m_gameObject.transform.localPosition)
			{
				m_gameObject.transform.localPosition = position;
			}
			if (lookDirection.sqrMagnitude > 0.01f)
			{
				// Additional y movement for nodding effect
				lookDirection.y += acceleration * m_prefabObject.m_nodding * (1.0f / 1048576.0f);
				// Nodding: acceleration × prefab nodding / 2^20 tilts the look direction.
				Quaternion rot = Quaternion.LookRotation(m_rotated ? -lookDirection : lookDirection);
				if (rot != m_gameObject.transform.localRotation)
				{
					m_gameObject.transform.localRotation = rot;
				}
			}
			if (m_gameObject.m_wireBone != null)
			{
				m_gameObject.m_wireBone.position = wirePos;
			}
			
			// Update animation
			if (m_animState == AnimState.OpeningDoors)
			{
				if (m_gameObject.animation != null && m_gameObject.animation["open"] != null)
				{
					m_gameObject.animation["open"].speed = (float) m_gameState.m_simulationSpeed;
					m_gameObject.animation.Play("open");
				}
			}
			else if (m_animState == AnimState.ClosingDoors)
			{
				if (m_gameObject.animation != null && m_gameObject.animation["close"] != null)
				{
					m_gameObject.animation["close"].speed = (float) m_gameState.m_simulationSpeed;
					m_gameObject.animation.Play("close");
				}
			}
			
			// Update color mask
			int colorsOn = (int) (m_visibility * 256.0f) << 20;
			// Colour mask: bits from 20 store visibility × 256 and each lower nibble one light
			// group. Parked sets both flags per group and turns lights and sounds off.
			if (m_errorState == ErrorState.Parked)
			{
				colorsOn |= 0x33333;
				if (m_gameObject.m_light != null)
				{
					m_gameState.m_lightManager.DisableCarLight(m_gameObject.m_light);
				}
				if (m_gameObject.m_engineSound != null)
				{
					m_gameObject.m_engineSound.enabled = false;
				}
				if (m_gameObject.m_movementSound != null)
				{
					m_gameObject.m_movementSound.enabled = false;
				}
				m_gameObject.m_parked = true;
			}
			else
			{
				colorsOn |= 0x101;
				// Braking means acceleration at or below -10; signals switch at ±0.5.
				colorsOn |= (acceleration <= -10.0f) ? 0x10 : 0x20;
				colorsOn |= (direction >= 0.5f) ? 0x1000 : 0x2000;
				colorsOn |= (direction <= -0.5f) ? 0x10000 : 0x20000;
				if (m_gameObject.m_light != null)
				{
					m_gameObject.m_light.intensity = m_visibility * 5.0f;
					m_gameState.m_lightManager.EnableCarLight(m_gameObject.m_light);
				}
				if (m_gameObject.m_engineSound != null)
				{
					// Pitch is 0.5 + enginePitch / maxSpeed; volume rises from 0.25 with
					// acceleration, clamped to 1.
					m_gameObject.m_engineSound.pitch = 0.5f + enginePitch / m_prefabObject.m_maxSpeed;
					m_gameObject.m_engineSound.volume = Mathf.Clamp(0.25f + acceleration / m_prefabObject.GetAcceleration(m_gameState) * 0.75f, 0.25f, 1.0f);
					if (!m_gameObject.m_engineSound.enabled)
					{
						m_gameObject.m_engineSound.enabled = true;
						m_gameObject.m_engineSound.Play();
					}
				}
				if (m_gameObject.m_movementSound != null)
				{
					m_gameObject.m_movementSound.pitch = 0.25f + speed / m_prefabObject.m_maxSpeed * 0.75f;
					// Volume 1 - 1/(speed/1000 + 1): 0 at rest, 0.5 at 1000.
					m_gameObject.m_movementSound.volume = 1.0f - 1.0f / (speed * (1.0f / 1000.0f) + 1.0f);
					if (!m_gameObject.m_movementSound.enabled)
					{
						m_gameObject.m_movementSound.enabled = true;
						m_gameObject.m_movementSound.Play();
					}
				}
				m_gameObject.m_parked = false;
			}
			if (m_gameObject.m_colorsOn != colorsOn && m_gameObject.m_mainMaterial != null)
			{
				// Only groups whose bits changed are sent to the material.
				if (((colorsOn ^ m_gameObject.m_colorsOn) & 0xFF0000F) != 0)
				{
					m_gameObject.m_mainMaterial.SetColor("_MaskedColorR0", new Color((m_color1 >> 16 & 255U) * (1.0f / 255.0f),
							(m_color1 >> 8 & 255U) * (1.0f / 255.0f), (m_color1 & 255U) * (1.0f / 255.0f), m_visibility));
				}
				if (((colorsOn ^ m_gameObject.m_colorsOn) & 0xF0) != 0)
				{
					m_gameObject.m_mainMaterial.SetColor("_MaskedColorR1", (m_errorState == ErrorState.Parked) ? new Color(0.0f, 0.0f, 0.0f, 0.0f) : ((acceleration <= -10.0f) ? new Color(2.0f, 0.0f, 0.0f, 1.0f) : new Color(0.5f, 0.0f, 0.0f, 1.0f)));
				}
				if (((colorsOn ^ m_gameObject.m_colorsOn) & 0xF00) != 0)
				{
					m_gameObject.m_mainMaterial.SetColor("_MaskedColorG1", (m_errorState == ErrorState.Parked) ? new Color(0.0f, 0.0f, 0.0f, 0.0f) : new Color(3.0f, 3.0f, 2.0f, 1.0f));
				}
				if (((colorsOn ^ m_gameObject.m_colorsOn) & 0xF000) != 0)
				{
					m_gameObject.m_mainMaterial.SetColor("_MaskedColorB1", (direction >= 0.5f && m_errorState != ErrorState.Parked) ? new Color(2.0f, 1.0f, 0.0f, 1.0f) : new Color(0.0f, 0.0f, 0.0f, 0.0f));
				}
				if (((colorsOn ^ m_gameObject.m_colorsOn) & 0xF0000) != 0)
				{
					m_gameObject.m_mainMaterial.SetColor("_MaskedColorB0", (direction <= -0.5f && m_errorState != ErrorState.Parked) ? new Color(2.0f, 1.0f, 0.0f, 1.0f) : new Color(0.0f, 0.0f, 0.0f, 0.0f));
				}
				m_gameObject.m_colorsOn = colorsOn;
			}
			if (m_gameObject.m_movementEffect != null)
			{
				// The first frame enables emission at zero playback; later frames use simulation
				// speed.
				if (m_gameObject.m_movementEffect.enableEmission)
				{
					m_gameObject.m_movementEffect.playbackSpeed = (float) m_gameState.m_simulationSpeed;
				}
				else
				{
					m_gameObject.m_movementEffect.playbackSpeed = 0.0f;
					m_gameObject.m_movementEffect.enableEmission = true;
				}
			}
		}
		
		return true;
	}
	
	// Vehicle state
	public enum ErrorState : int
	{
		/// <summary>
		/// Saved as int by GetObjectData and in 8 bits by Serialize, so these numbers must stay
		/// fixed.
		/// </summary>
		NoError = 0,
		WaitingSpace = 1,
		FatalError = 2,
		PathObsolete = 3,
		Stopped = 4,
		Parked = 5,
		Deleted = 6
	}
	
	// Vehicle animation state
	public enum AnimState : int
	{
		/// <summary>
		/// Saved as numbers too, so they must stay fixed.
		/// </summary>
		Default = 0,
		OpeningDoors = 1,
		ClosingDoors = 2
	}
	
	// Frame synconized position part
	[Serializable]
	public struct FrameData
	{
		// Path
		public int m_segmentIndex;
		/// <summary>
		/// Front position along the current lane; values above the lane length lie on its
		/// connection, negative values behind its start.
		/// </summary>
		public int m_segmentPos;
		/// <summary>
		/// Lanes on the previous and next segment; -1 means none known.
		/// </summary>
		public int m_prevLaneIndex;
		public int m_laneIndex;
		/// <summary>
		/// -1 unless a change is pending; m_laneChange then runs from a negative wait distance up
		/// to the switch threshold.
		/// </summary>
		public int m_targetLane;
		public int m_nextLaneIndex;
		
		// Speed and size
		public int m_speed;
		public int m_acceleration;
		
		// Lane change
		public int m_laneChange;
		
		// Rendering
		public int m_direction;
		
		// Serialization
		public void Serialize(DataSerializer s)
		{
			// Widths and order must match Deserialize.
			s.WriteInt16(m_segmentIndex);
			s.WriteInt32(m_segmentPos);
			s.WriteInt8(m_prevLaneIndex);
			s.WriteInt8(m_laneIndex);
			s.WriteInt8(m_targetLane);
			s.WriteInt16(m_nextLaneIndex);
			s.WriteInt24(m_speed);
			s.WriteInt24(m_acceleration);
			s.WriteInt24(m_laneChange);
			s.WriteInt24(m_direction);
		}
		public void Deserialize(DataSerializer s)
		{
			m_segmentIndex = s.ReadInt16();
			m_segmentPos = s.ReadInt32();
			m_prevLaneIndex = s.ReadInt8();
			m_laneIndex = s.ReadInt8();
			m_targetLane = s.ReadInt8();
			m_nextLaneIndex = s.ReadInt16();
			m_speed = s.ReadInt24();
			m_acceleration = s.ReadInt24();
			m_laneChange = s.ReadInt24();
			m_direction = s.ReadInt24();
		}
	}
}
