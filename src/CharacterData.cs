/*
 * Simulates and draws one walking character that follows a path of road segments and crosses
 * junctions, using fixed-point positions. AddPath, SetTarget and InitPosition set up the route.
 * SimulationTick then runs once per 16-frame block: it advances the target through
 * UpdateTargetPosition, steers velocity toward that target, pushes the character away from other
 * characters, props and nearby vehicles, sets its height, and re-files it in the spatial grid when
 * it changes cell. UpdateGameObject runs on the rendering side and blends m_frameData1 and
 * m_frameData2 into a pooled visual object. Both sides share the simulation fields under a Monitor
 * lock on the instance. Two serializers, ISerializable and DataSerializer, write the same state.
 */
using System;
using UnityEngine;
using System.Threading;
using System.Runtime.Serialization;

/// <summary>
/// Supports two serialization paths that carry the same fields. The first is the ISerializable
/// constructor and GetObjectData pair; the second is Serialize and Deserialize on DataSerializer.
/// In Remoting or partial mode, neither path sends m_owner or m_nextInSlot; the reader fills them
/// in from the receiving player instead.
/// </summary>
[Serializable]
public class CharacterData: ISerializable, IDataContainer
{
	/// <summary>
	/// Not stored in any stream. On load it is taken from the streaming context's PlayerBase or
	/// from s.gameState.
	/// </summary>
	[System.NonSerialized]
	public GameState m_gameState;
		
	[System.NonSerialized]
	public OwnerBase m_owner;
	
	/// <summary>
	/// Restored on load by looking up the stored prefab id through
	/// DataStoreManager.GetCharacterInfo.
	/// </summary>
	[System.NonSerialized]
	public CharacterObject m_prefabObject;
	
	/// <summary>
	/// Pooled visual instance. It is null until UpdateGameObject creates it and is set back to null
	/// when it is destroyed; Raycast returns false while it is null.
	/// </summary>
	[System.NonSerialized]
	public CharacterObject m_gameObject;
	
	// For spatial hash table slots
	[System.NonSerialized]
	public CharacterData m_nextInSlot;
	
	[System.NonSerialized]
	public CharacterData m_nextUpdated;
	
	// For temporary use
	[System.NonSerialized]
	public CharacterData m_tempNext;
	
	/// <summary>
	/// Point the character steers toward each tick. It is either a lane point, a junction-curve
	/// point, or the raw target passed to SetTarget or InitPosition when there is no path.
	/// </summary>
	public FixedVector3D m_target;
	public int m_segmentIndex; // current segment in path array
	public int m_segmentPos; // position on lane in 1/1024 units
	public int m_laneIndex; // current lane in segment
	public int m_junctionState; // 4 * road index + {0=end, 1=end+1, 2=end+2, 3=end+3}
	/// <summary>
	/// Uses the same road*4+corner encoding as m_junctionState. -1 means the character is walking
	/// along a lane rather than stepping around a junction.
	/// </summary>
	public int m_targetJunctionState;
	/// <summary>
	/// Index of the current point on the junction curve. It is pre-incremented for each new curve
	/// target and reset to 0 when the crossing finishes.
	/// </summary>
	public int m_junctionPos;
	/// <summary>
	/// Random lateral jitter kept in [-1024, 1024]. GetLaneOffset adds it away from the road centre
	/// line.
	/// </summary>
	public int m_laneOffset;
	
	/// <summary>
	/// Frame of the last completed tick. SimulationTick compares it in 16-frame blocks, and
	/// UpdateGameObject uses it to compute the interpolation factor.
	/// </summary>
	public uint m_tickFrame;
	
	/// <summary>
	/// Marked NonSerialized, but both serializers write it explicitly as an object array.
	/// </summary>
	[System.NonSerialized]
	public RoadPathSegment[] m_path;
	
	/// <summary>
	/// Snapshot of one tick's motion. Its 24-bit serializer pair must read fields in exactly the
	/// order they are written.
	/// </summary>
	[Serializable]
	public struct FrameData
	{
		public FixedVector3D m_position;
		public FixedVector3D m_velocity;
		/// <summary>
		/// Vertical offset added to y for drawing and for CheckBounds. InitPosition sets -1 or -2
		/// as markers: -2 keeps y from being resampled from terrain when no road is set, and -1
		/// lets y be resampled even on a path.
		/// </summary>
		public int m_yOffset;

		public void Serialize(DataSerializer s)
		{
			m_position.Serialize24(s);
			m_velocity.Serialize24(s);
			s.WriteInt24(m_yOffset);
		}

		public void Deserialize(DataSerializer s)
		{
			m_position.Deserialize24(s);
			m_velocity.Deserialize24(s);
			m_yOffset = s.ReadInt24();
		}
	}
	
	/// <summary>
	/// m_frameData1 holds the previous tick and m_frameData2 the current one. SimulationTick copies
	/// 2 into 1 before moving, so the renderer can blend between them.
	/// </summary>
	public FrameData m_frameData1;
	public FrameData m_frameData2;
	
	/// <summary>
	/// NotInitialized is the default value of a fresh instance; AddPath checks for it to snap the
	/// position onto the first target. FatalError stops movement, and Deleted makes the tick unlink
	/// the character and the renderer fade it out.
	/// </summary>
	public enum ErrorState
	{
		NotInitialized,
		NoError,
		FatalError,
		PathObsolete,
		Deleted,
	}
	
	public ErrorState m_errorState;
	
	/// <summary>
	/// Lane and position on the final path segment where walking ends. UpdateTargetPosition clamps
	/// m_endPos to that lane's length.
	/// </summary>
	public int m_endLane;
	public int m_endPos;
	public bool m_atDestination;
	
	public RoadData m_currentRoad;
	/// <summary>
	/// In the code, 1 and 2 are set when the road end being approached is the road's start or end
	/// junction. 3 and 4 are set after the crossing on that side has been claimed (crossWalkState
	/// += 2); SetCurrentRoad gives the claim back when it leaves 3 or 4.
	/// </summary>
	public int m_roadState; // 0=not close to any road, 1=close to start hardmid, 2=close to end hardmid, 4=entering end hardmid, 5=leaving end hardmid
	/// <summary>
	/// Reference point for the width tests in SimulationTick. It is a centre-line point on the
	/// lane, or the road end point pulled 2048 units into the junction.
	/// </summary>
	public FixedVector3D m_roadCenter;
	/// <summary>
	/// Height used while the character is in the sidewalk band. It is 77 on roads with a shoulder,
	/// 282 otherwise, or the curve height from CalculateJunctionCurve.
	/// </summary>
	public int m_sidewalkHeight;
	
	/// <summary>
	/// Colours are packed as ARGB in a uint: bits 16-23 red, 8-15 green, 0-7 blue, 24-31 alpha. For
	/// example, 0xFF336699 gives (0.2, 0.4, 0.6, 1.0).
	/// </summary>
	public uint m_clothColor1;
	public uint m_clothColor2;
	public uint m_clothColor3;
	public uint m_skinColor;
	public uint m_hairColor;
	
	/// <summary>
	/// Set outside this class. UpdateGameObject clears both flags on each call, so they must be set
	/// again every frame to keep the object alive. m_tempNearCamera2 chooses whether an animation
	/// plays.
	/// </summary>
	public bool m_tempNearCamera;
	public bool m_tempNearCamera2;
	/// <summary>
	/// Fade level from 0 to 1. It changes by 2 per second, so a full fade in or out takes half a
	/// second.
	/// </summary>
	public float m_visibility;
	/// <summary>
	/// Grows by 16 for each tick spent standing still and resets when moving. Once it reaches
	/// 16*200, the character may cross even when the crossing state is negative.
	/// </summary>
	public int m_stopTimer;

	/// <summary>
	/// Starts with no pending junction step. Every other field keeps its default, so m_errorState
	/// starts as NotInitialized.
	/// </summary>
	public CharacterData()
	{
		m_targetJunctionState = -1;
	}

	/// <summary>
	/// context.Context must be a PlayerBase. Keys must match GetObjectData.
	/// </summary>
	protected CharacterData(SerializationInfo info, StreamingContext context)
	{
		m_gameState = ((PlayerBase)context.Context).m_gameState;

		if (context.State == StreamingContextStates.Remoting)
		{
			m_owner = ((PlayerBase)context.Context).m_playerData.m_companyData;
			// A remote copy starts with no spatial-slot link and belongs to the receiving player.
			m_nextInSlot = null;
		}
		else
		{
			m_owner = (OwnerBase)info.GetValue("owner", typeof(OwnerBase));
			m_nextInSlot = (CharacterData)info.GetValue("nextInSlot", typeof(CharacterData));
		}
		
		m_prefabObject = DataStoreManager.GetCharacterInfo(info.GetString("prefabID"));
		
		m_target = (FixedVector3D)info.GetValue("target", typeof(FixedVector3D));
		m_segmentIndex = info.GetInt32("segmentIndex");
		m_segmentPos = info.GetInt32("segmentPos");
		m_laneIndex = info.GetInt32("laneIndex");
		m_junctionState = info.GetInt32("junctionState");
		m_targetJunctionState = info.GetInt32("targetJunctionState");
		m_junctionPos = info.GetInt32("junctionPos");
		m_laneOffset = info.GetInt32("laneOffset");
		
		m_tickFrame = info.GetUInt32("tickFrame");
		
		m_path = (RoadPathSegment[])info.GetValue("path", typeof(RoadPathSegment[]));
		
		m_frameData1 = (FrameData)info.GetValue("frameData1", typeof(FrameData));
		m_frameData2 = (FrameData)info.GetValue("frameData2", typeof(FrameData));
		
		m_errorState = (ErrorState)info.GetInt32("errorState");
		m_endLane = info.GetInt32("endLane");
		m_endPos = info.GetInt32("endPos");
		m_atDestination = info.GetBoolean("atDestination");
		
		m_currentRoad = (RoadData)info.GetValue("currentRoad", typeof(RoadData));
		m_roadState = info.GetInt32("roadState");
		m_roadCenter = (FixedVector3D)info.GetValue("roadCenter", typeof(FixedVector3D));
		m_sidewalkHeight = info.GetInt32("sidewalkHeight");
		
		m_clothColor1 = info.GetUInt32("clothColor1");
		m_clothColor2 = info.GetUInt32("clothColor2");
		m_clothColor3 = info.GetUInt32("clothColor3");
		m_skinColor = info.GetUInt32("skinColor");
		m_hairColor = info.GetUInt32("hairColor");
		
		// Streams below this format version have no stopTimer entry, so the timer stays 0 for
		// them.
		if (m_gameState.m_dataFormatVersion >= 2012080100)
			m_stopTimer = info.GetInt32("stopTimer");
	}
	
	/// <summary>
	/// Always writes stopTimer. Owner and slot link are left out for Remoting, matching what the
	/// constructor expects.
	/// </summary>
	public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		if (context.State != StreamingContextStates.Remoting)
		{
			info.AddValue("owner", m_owner);
			info.AddValue("nextInSlot", m_nextInSlot);
		}
		
		info.AddValue("prefabID", m_prefabObject.m_id);
		
		info.AddValue("target", m_target);
		info.AddValue("segmentIndex", m_segmentIndex);
		info.AddValue("segmentPos", m_segmentPos);
		info.AddValue("laneIndex", m_laneIndex);
		info.AddValue("junctionState", m_junctionState);
		info.AddValue("targetJunctionState", m_targetJunctionState);
		info.AddValue("junctionPos", m_junctionPos);
		info.AddValue("laneOffset", m_laneOffset);
		
		info.AddValue("tickFrame", m_tickFrame);
		
		info.AddValue("path", m_path);
		
		info.AddValue("frameData1", m_frameData1);
		info.AddValue("frameData2", m_frameData2);
		
		info.AddValue("errorState", (int)m_errorState);
		info.AddValue("endLane", m_endLane);
		info.AddValue("endPos", m_endPos);
		info.AddValue("atDestination", m_atDestination);

		info.AddValue("currentRoad", m_currentRoad);
		info.AddValue("roadState", m_roadState);
		info.AddValue("roadCenter", m_roadCenter);
		info.AddValue("sidewalkHeight", m_sidewalkHeight);
		
		info.AddValue("clothColor1", m_clothColor1);
		info.AddValue("clothColor2", m_clothColor2);
		info.AddValue("clothColor3", m_clothColor3);
		info.AddValue("skinColor", m_skinColor);
		info.AddValue("hairColor", m_hairColor);
		info.AddValue("stopTimer", m_stopTimer);
	}
	
	/// <summary>
	/// The compact binary layout fixes each field's width (for example 16 bits for segmentIndex and
	/// 8 bits for laneIndex and errorState). Deserialize must read the same widths in the same
	/// order.
	/// </summary>
	public void Serialize(DataSerializer s)
	{
		if (!s.partial)
		{
			s.WriteObject(m_owner);
			s.WriteObject(m_nextInSlot);
		}
		
		s.WriteSharedString(m_prefabObject.m_id);
		
		m_target.Serialize24(s);
		s.WriteInt16(m_segmentIndex);
		s.WriteInt32(m_segmentPos);
		s.WriteInt8(m_laneIndex);
		s.WriteInt16(m_junctionState);
		s.WriteInt16(m_targetJunctionState);
		s.WriteInt16(m_junctionPos);
		s.WriteInt16(m_laneOffset);
		
		s.WriteUInt32(m_tickFrame);
		
		s.WriteObjectArray(m_path);
		
		m_frameData1.Serialize(s);
		m_frameData2.Serialize(s);
		
		s.WriteInt8((int)m_errorState);
		s.WriteInt8(m_endLane);
		s.WriteInt24(m_endPos);
		s.WriteBool(m_atDestination);
		
		s.WriteObject(m_currentRoad);
		s.WriteInt8(m_roadState);
		m_roadCenter.Serialize24(s);
		s.WriteInt16(m_sidewalkHeight);
		
		s.WriteUInt32(m_clothColor1);
		s.WriteUInt32(m_clothColor2);
		s.WriteUInt32(m_clothColor3);
		s.WriteUInt32(m_skinColor);
		s.WriteUInt32(m_hairColor);
		s.WriteInt32(m_stopTimer);
	}
	
	/// <summary>
	/// Mirrors Serialize field by field. In partial mode the owner comes from s.player and the slot
	/// link is cleared.
	/// </summary>
	public void Deserialize(DataSerializer s)
	{
		m_gameState = s.gameState;
		
		if (s.partial)
		{
			m_owner = s.player.m_playerData.m_companyData;
			m_nextInSlot = null;
		}
		else
		{
			m_owner = (OwnerBase)s.ReadObject();
			m_nextInSlot = (CharacterData)s.ReadObject();
		}
		
		m_prefabObject = DataStoreManager.GetCharacterInfo(s.ReadSharedString());
		
		m_target.Deserialize24(s);
		m_segmentIndex = s.ReadInt16();
		m_segmentPos = s.ReadInt32();
		m_laneIndex = s.ReadInt8();
		m_junctionState = s.ReadInt16();
		m_targetJunctionState = s.ReadInt16();
		m_junctionPos = s.ReadInt16();
		m_laneOffset = s.ReadInt16();
		
		m_tickFrame = s.ReadUInt32();

		m_path = s.ReadObjectArray<RoadPathSegment>();

		m_frameData1.Deserialize(s);
		m_frameData2.Deserialize(s);
		
		m_errorState = (ErrorState)s.ReadInt8();
		m_endLane = s.ReadInt8();
		m_endPos = s.ReadInt24();
		m_atDestination = s.ReadBool();
		
		m_currentRoad = (RoadData)s.ReadObject();
		m_roadState = s.ReadInt8();
		m_roadCenter.Deserialize24(s);
		m_sidewalkHeight = s.ReadInt16();
		
		m_clothColor1 = s.ReadUInt32();
		m_clothColor2 = s.ReadUInt32();
		m_clothColor3 = s.ReadUInt32();
		m_skinColor = s.ReadUInt32();
		m_hairColor = s.ReadUInt32();
		m_stopTimer = s.ReadInt32();
	}

	public void AfterDeserialize(DataSerializer s)
	{
	}

	/// <summary>
	/// Same as the three-argument overload with terrain height following enabled.
	/// </summary>
	public void InitPosition(FixedVector3D pos, FixedVector3D target)
	{
		InitPosition(pos, target, false);
	}

	/// <summary>
	/// Puts the character at pos with no path or road. It sets both frame snapshots equal with zero
	/// velocity so the renderer does not blend from an old place.
	/// </summary>
	public void InitPosition(FixedVector3D pos, FixedVector3D target, bool fixedY)
	{
		// Spins on TryEnter until the lock is held, so the body never runs without it. The same
		// pattern guards every method that touches shared state.
		while (!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT))
			;
		try
		{
			m_path = null;
			m_errorState = ErrorState.NoError;
			m_segmentIndex = 0;
			m_junctionState = 0;
			m_targetJunctionState = -1;
			// Called instead of just clearing m_currentRoad so that any crossing claim held in
			// road state 3 or 4 is given back.
			SetCurrentRoad(null, 0);
			m_laneOffset = 0;
			m_atDestination = false;
			m_stopTimer = 0;
			
			m_target = target;
			m_frameData2.m_position = pos;
			m_frameData2.m_velocity = new FixedVector3D();
			m_frameData2.m_yOffset = fixedY ? -2 : -1; // -2 means fixed Y position too
			m_frameData1 = m_frameData2;
		}
		finally
		{
			Monitor.Exit(this);
		}
	}
	
	/// <summary>
	/// Drops the path and walks straight at target from the current position. SimulationTick marks
	/// arrival once the character is within 1024 units, and the current road is kept until the
	/// character leaves its width.
	/// </summary>
	public void SetTarget(FixedVector3D target)
	{
		while (!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT))
			;
		try
		{
			m_path = null;
			m_errorState = ErrorState.NoError;
			m_segmentIndex = 0;
			m_junctionState = 0;
			m_targetJunctionState = -1;
			m_laneOffset = 0;
			m_atDestination = false;
			m_stopTimer = 0;
			
			m_target = target;
		}
		finally
		{
			Monitor.Exit(this);
		}
	}
	
	/// <summary>
	/// Sets or extends the route. It returns false and sets FatalError, leaving m_path as it was,
	/// if any segment has no road. startLane and startPos are used only when no path exists yet.
	/// </summary>
	public bool AddPath(RoadPathSegment[] path, int startLane, int startPos, int endLane, int endPos)
	{
		while (!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT))
			;
		try
		{
			for (int i = 0; i < path.Length; i++)
			{
				if (path[i].m_road == null)
				{
					m_errorState = ErrorState.FatalError;
					return false;
				}
			}
			
			if (m_path == null)
			{
				// A one-segment path between different lanes of one road is replaced by the road's
				// two walk segments. The order is chosen by comparing distances: with lane lengths
				// 10000, startPos 8000 and endPos 7000, the remaining lengths total 5000, which is
				// less than 15000, so A comes before B.
				if (path.Length == 1 && startLane != endLane)
				{
					m_path = new RoadPathSegment[2];
					
					RoadData road = path[0].m_road;
					RoadLane start = road.m_lanes[startLane];
					RoadLane end = road.m_lanes[endLane];
					
					if (start.m_length - startPos + end.m_length - endPos < startPos + endPos)
					{
						m_path[0] = road.m_walkSegmentA;
						m_path[1] = road.m_walkSegmentB;
					}
					else
					{
						m_path[0] = road.m_walkSegmentB;
						m_path[1] = road.m_walkSegmentA;
					}
				}
				else
				{
					m_path = path;
				}
			
				m_endLane = endLane;
				m_endPos = endPos;
				m_segmentIndex = 0;
				m_segmentPos = startPos;
				m_laneIndex = startLane;
				m_junctionState = 0;
				m_targetJunctionState = -1;
				SetCurrentRoad(null, 0);
				m_laneOffset = 0;
				m_atDestination = false;
				m_stopTimer = 0;
				
				// Computes m_target from the new lane position before the first tick.
				UpdateTargetPosition();
				
				// A never-initialized character is placed directly on its first target instead of
				// walking there.
				if (m_errorState == ErrorState.NotInitialized)
				{
					m_frameData2.m_position = m_target;
					m_frameData2.m_velocity = new FixedVector3D();
					m_frameData2.m_yOffset = 0;
					m_frameData1 = m_frameData2;
				}
				
				m_errorState = ErrorState.NoError;
			}
			else
			{
				// Appending keeps one segment behind the current one and drops earlier ones. With
				// 5 old segments, m_segmentIndex 3 and a 4-segment new path whose first entry
				// equals the old last one, begin is 2 and skipIndex is 1. The result holds
				// 5+4-2-1=6 segments, and m_segmentIndex becomes 1, still pointing at the same
				// segment.
				int begin = Mathf.Max(0, m_segmentIndex - 1);
				int skipIndex = 0;
				if (path[0] == m_path[m_path.Length - 1])
					skipIndex++;
				
				RoadPathSegment[] newPath = new RoadPathSegment[m_path.Length + path.Length - begin - skipIndex];
				
				int i = 0;
				for (int j = begin; j < m_path.Length; j++)
					newPath[i++] = m_path[j];
				
				for (int j = skipIndex; j < path.Length; j++)
					newPath[i++] = path[j];
				
				m_path = newPath;
				m_endLane = endLane;
				m_endPos = endPos;
				m_segmentIndex -= begin;
				m_atDestination = false;
				m_stopTimer = 0;
			}
			
			return true;
		}
		finally
		{
			Monitor.Exit(this);
		}
	}
	
	/// <summary>
	/// Adds m_yOffset to y, then tests whether a cube of half-size 4096 around that point overlaps
	/// bounds on all three axes.
	/// </summary>
	public bool CheckBounds(FixedBounds3D bounds)
	{
		FixedVector3D p = m_frameData2.m_position;
		p.y += m_frameData2.m_yOffset;
		
		return p.x - 4096 <= bounds.maxX && p.y - 4096 <= bounds.maxY && p.z - 4096 <= bounds.maxZ &&
			p.x + 4096 >= bounds.minX && p.y + 4096 >= bounds.minY && p.z + 4096 >= bounds.minZ;
	}
	
	/// <summary>
	/// Tests a ray against five rectangles around the object's current position. Each call passes
	/// two edge vectors (width y = 1, height h = 2) and the ray origin shifted by ±x corner
	/// offsets, covering four upright faces and one flat face. closest is both input and output: it
	/// only shrinks when a nearer non-negative hit is found, and the method returns true if any
	/// face improved it.
	/// </summary>
	public bool Raycast(Vector3 origin, Vector3 direction, ref float closest)
	{
		if (m_gameObject == null)
			return false;
		
		Vector3 center = m_gameObject.transform.position;
	
		Vector3 p = origin - center;
		float x = 0.5f, y = 1.0f, h = 2.0f;
		
		bool result = false;
		float t;
		
		t = COMath.LineRectIntersect3D(new Vector3(y, 0, 0), new Vector3(0, h, 0), p + new Vector3(x, 0, x), direction);
		if (t >= 0 && t < closest)
		{
			closest = t;
			result = true;
		}
		
		t = COMath.LineRectIntersect3D(new Vector3(y, 0, 0), new Vector3(0, h, 0), p + new Vector3(x, 0, -x), direction);
		if (t >= 0 && t < closest)
		{
			closest = t;
			result = true;
		}
		
		t = COMath.LineRectIntersect3D(new Vector3(0, 0, y), new Vector3(0, h, 0), p + new Vector3(x, 0, x), direction);
		if (t >= 0 && t < closest)
		{
			closest = t;
			result = true;
		}
		
		t = COMath.LineRectIntersect3D(new Vector3(0, 0, y), new Vector3(0, h, 0), p + new Vector3(-x, 0, x), direction);
		if (t >= 0 && t < closest)
		{
			closest = t;
			result = true;
		}
		
		t = COMath.LineRectIntersect3D(new Vector3(y, 0, 0), new Vector3(0, 0, y), p + new Vector3(x, 0, x), direction);
		if (t >= 0 && t < closest)
		{
			closest = t;
			result = true;
		}
		
		return result;
	}
	
	/// <summary>
	/// Runs one simulation step. divX, divZ and slot are the grid cell the caller currently files
	/// this character under. It returns true when the character was deleted, or was re-added to
	/// another cell through AddCharacter; otherwise it returns false.
	/// </summary>
	public virtual bool SimulationTick(uint frame, int divX, int divZ, int slot, ref ulong seed)
	{
		// A deleted character is unlinked and reported with true, without being re-added anywhere.
		if (m_errorState == ErrorState.Deleted)
		{
			m_nextInSlot = null;
			return true;
		}
		
		// Skips if the character already ran in this 16-frame block. For example, with m_tickFrame
		// 35 the call is skipped for frame 40 (both in block 32) but runs for frame 48. Each
		// velocity step therefore covers 16 frames.
		if ((m_tickFrame & ~15u) == (frame & ~15u))
			return false;
		
		// A fatally failed character is not moved but still goes through the grid-cell check
		// below.
		if (m_errorState != CharacterData.ErrorState.FatalError)
		{
			try
			{
				while (!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT))
					;
				try
				{
					m_frameData1 = m_frameData2;
					
					if (m_path != null)
					{
						// If the current segment's road is gone, the error is fatal. If only the
						// next segment's road is gone, the path shrinks to the current segment and
						// is marked PathObsolete.
						if (m_path[m_segmentIndex].m_road == null)
						{
							m_errorState = ErrorState.FatalError;
						}
						else if (m_segmentIndex < m_path.Length - 1 && m_path[m_segmentIndex + 1].m_road == null)
						{
							m_errorState = ErrorState.PathObsolete;
						
							// Just stay where we are
							m_path = new RoadPathSegment[] { m_path[m_segmentIndex] };
							m_segmentIndex = 0;
						}
					}
					
					if (m_errorState != ErrorState.FatalError)
					{
						// The target advances only once the character is within 2048 units of it.
						if (MoveTargetPosition())
							UpdateTargetPosition(ref seed);
						
						FixedVector3D f = m_target - m_frameData2.m_position;
						int dist;
						
						if (m_atDestination)
							dist = 0;
						else
							dist = FixedMath.VectorLength2D(new FixedVector2D(f.x, f.z));
						
						if (m_path == null && dist < 1024)
							m_atDestination = true;
						
						// Within 512 units the character stops. Beyond that, the pull is at least
						// 1024, so a distance of 700 still steers at full strength.
						if (dist > 512)
							dist = Mathf.Max(1024, dist);
						else
							dist = 0;
						
						// Projects a point 1024 units ahead toward the target. If that point is
						// within paveDistance+1024 of m_roadCenter, the character is about to step
						// off the sidewalk band onto the road.
						if (m_roadState != 0 && dist != 0)
						{
							int halfWidth = (m_currentRoad.m_type.GetWidth() >> 1);
							int paveDistance = halfWidth - m_currentRoad.m_type.m_sidewalkWidthR;
							
							FixedVector2D v = new FixedVector2D(m_frameData2.m_position.x + (f.x << 10) / dist - m_roadCenter.x, m_frameData2.m_position.z + (f.z << 10) / dist - m_roadCenter.z);
							long d = FixedMath.VectorLengthSq2D(v);
							if (d < (long)(paveDistance + 1024) * (paveDistance + 1024))
							{
								if (m_roadState == 1)
								{
									// Waits while bit 0 of the crossing state is set, or while the
									// state is negative and the stop timer is below 3200.
									// Otherwise it claims the crossing by adding 2 and enters road
									// state 3; state 4 does the same for the other side.
									if ((m_currentRoad.m_crossWalkState1 < 0 && m_stopTimer < 16 * 200) || (m_currentRoad.m_crossWalkState1 & 1) != 0)
										dist = 0;
									else
									{
										m_currentRoad.m_crossWalkState1 += 2;
										m_roadState = 3;
									}
								}
								else if (m_roadState == 2)
								{
									if ((m_currentRoad.m_crossWalkState2 < 0 && m_stopTimer < 16 * 200) || (m_currentRoad.m_crossWalkState2 & 1) != 0)
										dist = 0;
									else
									{
										m_currentRoad.m_crossWalkState2 += 2;
										m_roadState = 4;
									}
								}
							}
						}
						
						// Walk speed scaled by a percentage. For example, 200 at m_citizenSpeed
						// 100 stays 200.
						int speed = m_prefabObject.m_walkSpeed * m_gameState.m_citizenSpeed / 100;
						
						if (dist != 0)
						{
							// Velocity is kept at drag/64, about 512/(512+speed) of its previous
							// value, and then pushed by up to speed toward the target. With speed
							// 200, drag is 46, so about 72% is kept and velocity settles near 710
							// per tick. Capping speed at dist softens the last approach.
							int drag = 32768 / (512 + speed);
							speed = Mathf.Min(dist, speed);
							
							m_frameData2.m_velocity.x = (m_frameData2.m_velocity.x * drag >> 6) + speed * f.x / dist;
							m_frameData2.m_velocity.y = (m_frameData2.m_velocity.y * drag >> 6) + speed * f.y / dist;
							m_frameData2.m_velocity.z = (m_frameData2.m_velocity.z * drag >> 6) + speed * f.z / dist;
							
							m_stopTimer = 0;
						}
						else
						{
							int drag = 32768 / (512 + speed);
							
							m_frameData2.m_velocity.x = m_frameData2.m_velocity.x * drag >> 6;
							m_frameData2.m_velocity.y = m_frameData2.m_velocity.y * drag >> 6;
							m_frameData2.m_velocity.z = m_frameData2.m_velocity.z * drag >> 6;
							
							// Counts standing time in frames, since each tick spans 16 frames.
							m_stopTimer += 16;
						}
						
						long sqrVel = FixedMath.VectorLengthSq3D(m_frameData2.m_velocity);
						// Collisions and position integration only happen above 16 units per tick;
						// slower velocities leave the position unchanged.
						if (sqrVel > 256)
						{
							// Repulsion vs. other ped
							FixedBounds3D bounds;
							// Box swept by this tick's velocity, with a 1024 margin around it and
							// 2048 units of height.
							bounds.minX = m_frameData2.m_position.x + Mathf.Min(0, m_frameData2.m_velocity.x) - 1024;
							bounds.minY = m_frameData2.m_position.y;
							bounds.minZ = m_frameData2.m_position.z + Mathf.Min(0, m_frameData2.m_velocity.z) - 1024;
							bounds.maxX = m_frameData2.m_position.x + Mathf.Max(0, m_frameData2.m_velocity.x) + 1024;
							bounds.maxY = m_frameData2.m_position.y + 2048;
							bounds.maxZ = m_frameData2.m_position.z + Mathf.Max(0, m_frameData2.m_velocity.z) + 1024;
							
							// The query returns a chain linked through m_tempNext. Each entry is
							// unlinked as it is visited, so the chain is emptied for the next
							// query.
							for (CharacterData oldCharacter = m_gameState.m_objectManager.GetCharacters(bounds), nextCharacter; oldCharacter != null; oldCharacter = nextCharacter)
							{
								nextCharacter = oldCharacter.m_tempNext;
								oldCharacter.m_tempNext = null;
								
								if (oldCharacter == this || Mathf.Abs(m_frameData2.m_position.y - oldCharacter.m_frameData2.m_position.y) >= 2048)
									continue;
								
								FixedVector2D ourSpeed = new FixedVector2D(m_frameData2.m_velocity.x, m_frameData2.m_velocity.z);
								FixedVector2D delta = new FixedVector2D(m_frameData2.m_position.x - oldCharacter.m_frameData2.m_position.x, m_frameData2.m_position.z - oldCharacter.m_frameData2.m_position.z);
								
								// Skips characters farther than 1024 from our movement segment.
								// The push along mov is (mov<<15)/|mov|², with |mov|² floored at
								// 16384: an offset of 512 moves 64 units, and an offset of 128 or
								// less moves 256.
								sqrVel = FixedMath.DistanceFromSegmentSq2D(ourSpeed, delta);
								if (sqrVel >= 1048576)
									continue;
								
								FixedVector2D mov = FixedMath.OffsetToLine2D(ourSpeed, delta);
								
								sqrVel = FixedMath.VectorLengthSq2D(mov);
								if (sqrVel < 16384)
									sqrVel = 16384;
								
								m_frameData2.m_position.x += (int)(((long)mov.x << 15) / sqrVel);
								m_frameData2.m_position.z += (int)(((long)mov.z << 15) / sqrVel);
								
								// delta points from the other character to us, so a negative dot
								// product means we are moving toward it; velocity is then reduced
								// to 15/16.
								if (m_frameData2.m_velocity.x * delta.x + m_frameData2.m_velocity.z * delta.z < 0)
								{
									m_frameData2.m_velocity.x = m_frameData2.m_velocity.x * 15 >> 4;
									m_frameData2.m_velocity.y = m_frameData2.m_velocity.y * 15 >> 4;
									m_frameData2.m_velocity.z = m_frameData2.m_velocity.z * 15 >> 4;
								}
							}
							
							// Repulsion vs. props
							for (PropData oldProp = (PropData)m_gameState.m_objectManager.GetProps(bounds), nextProp; oldProp != null; oldProp = nextProp)
							{
								nextProp = (PropData)oldProp.m_tempNext;
								oldProp.m_tempNext = null;
								
								// Only enabled props that overlap the character's 2048-unit height
								// are considered.
								if (!(m_frameData2.m_position.y + 2048 > oldProp.m_bounds.minY && m_frameData2.m_position.y < oldProp.m_bounds.maxY && !oldProp.m_disabled))
									continue;
								
								FixedVector2D ourSpeed = new FixedVector2D(m_frameData2.m_velocity.x, m_frameData2.m_velocity.z);
								FixedVector2D delta = new FixedVector2D(m_frameData2.m_position.x - oldProp.m_position.x, m_frameData2.m_position.z - oldProp.m_position.z);
								
								sqrVel = FixedMath.DistanceFromSegmentSq2D(ourSpeed, delta);
								// Holds the squared reach, (512 + prop radius)². Every comparison
								// below uses it as a square.
								long radius = (512 + oldProp.m_radius) * (512 + oldProp.m_radius);
								if (sqrVel >= radius)
									continue;
								
								FixedVector2D mov = FixedMath.OffsetToLine2D(ourSpeed, delta);
								
								// Scales the offset by the prop's reach so larger props push
								// harder at the same offset. At radius 512, where the reach² is
								// 2^20, this is simply |mov|²/2.
								sqrVel = FixedMath.VectorLengthSq2D(mov) * 1048576 / radius >> 1;
								if (sqrVel < 16384)
									sqrVel = 16384;
								
								FixedVector2D diff = new FixedVector2D(m_target.x - oldProp.m_position.x, m_target.z - oldProp.m_position.z);
								long diffSq = FixedMath.VectorLengthSq2D(diff);
								// If the target lies inside a large prop (radius at least 1024,
								// target within radius-1024 of its centre), the prop does not
								// push, so the character can reach that target.
								if (oldProp.m_radius >= 1024 && diffSq <= (oldProp.m_radius - 1024) * (oldProp.m_radius - 1024))
									continue;
								
								m_frameData2.m_position.x += (int)(((long)mov.x << 15) / sqrVel);
								m_frameData2.m_position.z += (int)(((long)mov.z << 15) / sqrVel);
								
								if (m_frameData2.m_velocity.x * delta.x + m_frameData2.m_velocity.z * delta.z < 0)
								{
									m_frameData2.m_velocity.x = m_frameData2.m_velocity.x * 15 >> 4;
									m_frameData2.m_velocity.y = m_frameData2.m_velocity.y * 15 >> 4;
									m_frameData2.m_velocity.z = m_frameData2.m_velocity.z * 15 >> 4;
								}
							}
							
							// Vehicle avoidance only runs while a crossing is claimed. The box
							// grows by 8192, and division indices come from 65536-unit cells on a
							// 128×128 grid centred on 0; for example, x = 0 maps to
							// (0+4194304)>>16 = 64.
							if (m_roadState >= 3)
							{
								const int halfSize = 8192;
								const int halfMax = 4194304;
								bounds.minX -= halfSize;
								bounds.minZ -= halfSize;
								bounds.maxX += halfSize;
								bounds.maxZ += halfSize;
								int minX = Mathf.Max((bounds.minX + halfMax) >> 16, 0);
								int minZ = Mathf.Max((bounds.minZ + halfMax) >> 16, 0);
								int maxX = Mathf.Min((bounds.maxX + halfMax) >> 16, 127);
								int maxZ = Mathf.Min((bounds.maxZ + halfMax) >> 16, 127);
								for (int tileX = minX; tileX <= maxX; tileX++)
								{
									for (int tileZ = minZ; tileZ <= maxZ; tileZ++)
									{
										MapDivision division = m_gameState.m_objectManager.m_divisions[tileX, tileZ];
										for (VehicleData vcl = division.m_firstVehicle; vcl != null; vcl = vcl.m_nextInDivision)
										{
											if (vcl.m_prefabObject.m_type != null && vcl.m_prefabObject.m_type.m_waterVehicle)
												continue;
											
											if (vcl.m_errorState != VehicleData.ErrorState.NoError && vcl.m_errorState != VehicleData.ErrorState.Stopped)
												continue;
											
											// Cheap reject: skips vehicles whose centre, padded by
											// 4096, lies outside the box.
											if (vcl.m_position.x + 4096 <= bounds.minX || vcl.m_position.x - 4096 >= bounds.maxX || vcl.m_position.z + 4096 <= bounds.minZ || vcl.m_position.z - 4096 >= bounds.maxZ)
												continue;
											
											// Measures from a point half the vehicle length plus
											// 512 behind its centre, along its tangent.
											int avgLength = (vcl.m_prefabObject.m_generatedInfo.m_length >> 1) + 512;
											FixedVector3D tangent = vcl.m_tangent;
											FixedMath.Normalize3D(ref tangent, avgLength);
											
											FixedVector3D rearPos = vcl.m_position - tangent;
											if (!(rearPos.x > bounds.minX && rearPos.x < bounds.maxX && rearPos.z > bounds.minZ && rearPos.z < bounds.maxZ))
												continue;
											
											if (!(m_frameData2.m_position.y + 2048 > rearPos.y && m_frameData2.m_position.y < rearPos.y + vcl.m_prefabObject.m_generatedInfo.m_height))
												continue;
											
											// Doubles velocity so the check looks two ticks ahead.
											FixedVector2D vel = new FixedVector2D(m_frameData2.m_velocity.x << 1, m_frameData2.m_velocity.z << 1);
											FixedVector2D delta = new FixedVector2D(m_frameData2.m_position.x - rearPos.x, m_frameData2.m_position.z - rearPos.z);
											
											long sqrDist = FixedMath.DistanceFromSegmentSq2D(vel, delta);
											long minDist = (512 + avgLength) * (512 + avgLength);
											if (sqrDist >= minDist)
												continue;
											
											FixedVector2D mov = FixedMath.OffsetToLine2D(vel, delta);
											
											sqrDist = FixedMath.VectorLengthSq2D(mov) * 1048576 / minDist >> 1;
											if (sqrDist < 16384)
												sqrDist = 16384;
											
											mov.x = (int)(((long)mov.x << 15) / sqrDist);
											mov.z = (int)(((long)mov.z << 15) / sqrDist);
											
											m_frameData2.m_position.x += mov.x;
											m_frameData2.m_position.z += mov.z;
											
											// Unlike the other pushes, a vehicle push also adds an
											// eighth of itself to velocity.
											m_frameData2.m_velocity.x += mov.x >> 3;
											m_frameData2.m_velocity.z += mov.z >> 3;
											
											if (m_frameData2.m_velocity.x * delta.x + m_frameData2.m_velocity.z * delta.z < 0)
											{
												m_frameData2.m_velocity.x = m_frameData2.m_velocity.x * 15 >> 4;
												m_frameData2.m_velocity.y = m_frameData2.m_velocity.y * 15 >> 4;
												m_frameData2.m_velocity.z = m_frameData2.m_velocity.z * 15 >> 4;
											}
											
											// If the character is more than a quarter of the
											// tangent length ahead of the rear point, along the
											// tangent, and within 2048 of the vehicle centre, the
											// vehicle's forced maximum speed is set to 0.
											if (tangent.x * delta.x + tangent.z * delta.z <= (tangent.x * tangent.x + tangent.z * tangent.z) >> 2)
												continue;
											
											delta = new FixedVector2D(m_frameData2.m_position.x - vcl.m_position.x, m_frameData2.m_position.z - vcl.m_position.z);
											if (FixedMath.VectorLengthSq2D(delta) < 4194304)
												vcl.m_forcedMaxSpeed = 0;
										}
									}
								}
							}
							
							m_frameData2.m_position.x += m_frameData2.m_velocity.x;
							m_frameData2.m_position.y += m_frameData2.m_velocity.y;
							m_frameData2.m_position.z += m_frameData2.m_velocity.z;
						}
						
						// Chooses height by distance from m_roadCenter. Within the pavement radius
						// the offset is 102; between that and half width + 128 it is
						// m_sidewalkHeight; beyond that the road is left (without a path) or
						// terrain is sampled (when yOffset is -1).
						if (m_currentRoad != null)
						{
							int halfWidth = (m_currentRoad.m_type.GetWidth() >> 1) + 128;
							int paveDistance = halfWidth - m_currentRoad.m_type.m_sidewalkWidthR;
							long sqrCenter = FixedMath.VectorLengthSq2D(new FixedVector2D(m_frameData2.m_position.x - m_roadCenter.x, m_frameData2.m_position.z - m_roadCenter.z));
							
							if (sqrCenter > (long)halfWidth * (long)halfWidth)
							{
								if (m_path == null)
								{
									SetCurrentRoad(null, 0);
									int sampledHeight = m_gameState.m_terrainManager.SampleFinalHeight(m_frameData2.m_position);
									// Samples at or below -10240 leave y unchanged.
									if (sampledHeight > -10240)
										m_frameData2.m_position.y = sampledHeight;
									
									m_frameData2.m_yOffset = 0;
								}
								else if (m_frameData2.m_yOffset == -1)
								{
									int sampledHeight = m_gameState.m_terrainManager.SampleFinalHeight(m_frameData2.m_position);
									if (sampledHeight > -10240)
										m_frameData2.m_position.y = sampledHeight;
								}
							}
							else if (sqrCenter > (long)paveDistance * (long)paveDistance)
							{
								m_frameData2.m_yOffset = m_sidewalkHeight;
							}
							else
							{
								m_frameData2.m_yOffset = 102; // Slightly above the road
							}
						}
						else if (m_frameData2.m_yOffset != -2)
						{
							int sampledHeight = m_gameState.m_terrainManager.SampleFinalHeight(m_frameData2.m_position);
							if (sampledHeight > -10240)
								m_frameData2.m_position.y = sampledHeight;
							
							m_frameData2.m_yOffset = 0;
						}
					}
					
					// Written only when the step finishes without an exception, so a failed step
					// is not marked as done.
					m_tickFrame = frame;
				}
				finally
				{
					Monitor.Exit(this);
				}
			}
			catch(Exception ex)
			{
				AllaNia.Error(LogLevel.Core, ex.Message + "\n" + ex.StackTrace);
				m_errorState = ErrorState.FatalError;
			}
		}
		
		// The division comes from 65536-unit cells. The 6-bit slot packs bits 13-15 of z into bits
		// 3-5 and bits 13-15 of x into bits 0-2, giving 8×8 sub-cells of 8192. For example, x =
		// 20000 and z = 50000 give slot 48|2 = 50.
		int newDivX = Mathf.Clamp((m_frameData2.m_position.x + 4194304) >> 16, 0, 127);
		int newDivZ = Mathf.Clamp((m_frameData2.m_position.z + 4194304) >> 16, 0, 127);
		int newSlot = m_frameData2.m_position.z >> 10 & 56 |
			m_frameData2.m_position.x >> 13 & 7;
		
		if (newDivX != divX || newDivZ != divZ || newSlot != slot)
		{
			// The old list is already regenerated, so we just clear it here
			m_nextInSlot = null;
			
			m_gameState.m_objectManager.AddCharacter(this, newDivX, newDivZ);
			return true;
		}
		
		return false;
	}
	
	/// <summary>
	/// Marks the character as deleted and gives back any crossing claim. The next tick unlinks it,
	/// and UpdateGameObject fades it out.
	/// </summary>
	public void RemoveCharacter()
	{
		m_errorState = ErrorState.Deleted;
		SetCurrentRoad(null, 0);
	}
	
	/// <summary>
	/// Picks the lane on a newly entered segment. The last segment uses m_endLane and the first
	/// uses the second-to-last lane; otherwise it keeps the same side: second-to-last if the
	/// previous lane was that road's second-to-last, else last. The road is read from
	/// m_segmentIndex, which equals the argument at both callers here.
	/// </summary>
	protected int SelectLane(int segmentIndex)
	{
		RoadData road = m_path[m_segmentIndex].m_road;
		
		if (segmentIndex == m_path.Length - 1)
		{
			return m_endLane;
		}
		else if (segmentIndex == 0)
		{
			return road.m_lanes.Length - 2;
		}
		
		RoadData prev = m_path[segmentIndex - 1].m_road;
		
		if (m_laneIndex == prev.m_lanes.Length - 2)
			return road.m_lanes.Length - 2;
		else
			return road.m_lanes.Length - 1;
	}
	
	/// <summary>
	/// Encodes where a lane meets a junction as roadIndex*4 + corner, with the corner mirrored
	/// between start and end. For example, the last lane of the road at index 2, at its end
	/// junction, gives 11. Returns -1 if the road is not listed at the junction.
	/// </summary>
	protected int GetJunctionPos(RoadData road, int lane, bool end)
	{
		JunctionData junction = end ? road.m_endJunction : road.m_startJunction;
		for (int i = 0; i < junction.m_roads.Length; i++)
		{
			if (junction.m_roads[i].m_road == road)
			{
				if (lane == road.m_lanes.Length - 1)
					return end ? i * 4 + 3 : i * 4;
				else if (lane == road.m_lanes.Length - 2)
					return end ? i * 4 : i * 4 + 3;
				else
					return end ? i * 4 + 2 : i * 4 + 1;
			}
		}
		return -1;
	}
	
	/// <summary>
	/// Returns true within 2048 units in 3D (65536&lt;&lt;6 = 2048²).
	/// </summary>
	protected bool MoveTargetPosition()
	{
		FixedVector3D dist = m_target - m_frameData2.m_position;
		
		if (FixedMath.VectorLengthSq3D(dist) >= 65536 << 6)
			return false;
		
		return true;
	}
	
	/// <summary>
	/// Leaving road state 3 or 4 takes back the 2 added when the crossing was claimed. The check
	/// for ≥2 keeps the count from going below zero. Every road change must go through here to keep
	/// the claims balanced.
	/// </summary>
	protected void SetCurrentRoad(RoadData r, int state)
	{
		if (m_roadState == 3)
		{
			if (m_currentRoad.m_crossWalkState1 >= 2)
				m_currentRoad.m_crossWalkState1 -= 2;
			
			m_roadState = 0;
		}
		else if (m_roadState == 4)
		{
			if (m_currentRoad.m_crossWalkState2 >= 2)
				m_currentRoad.m_crossWalkState2 -= 2;
			
			m_roadState = 0;
		}
		
		m_currentRoad = r;
		m_roadState = state;
	}
	
	/// <summary>
	/// Pushes a lane's offset further from the centre line by extra. Platform lanes get half of
	/// extra plus 2048. For example, offset -3000 with extra 400 gives -3400, or -5248 on a
	/// platform lane.
	/// </summary>
	protected static int GetLaneOffset(RoadLane lane, int extra)
	{
		int offset = lane.m_offset;
		
		if ((lane.m_typeMask & RoadLane.Platform) != 0)
			return offset < 0 ? offset - (extra >> 1) - 2048 : offset + (extra >> 1) + 2048;
		
		return offset < 0 ? offset - extra : offset + extra;
	}
	
	/// <summary>
	/// Maps a junction corner to a lane. Corner 0 is the last lane. Corners 1 and 2 map to lanes
	/// laneCountA+laneCountB+1 and laneCountA+laneCountB only when the platform width is at least
	/// 5120; every other corner uses the second-to-last lane.
	/// </summary>
	protected int GetLaneFromJunctionState(RoadData road, int state)
	{
		if ((state & 3) == 0)
			return road.m_lanes.Length - 1;
		
		if (road.m_type.m_platformWidth >= 5120)
		{
			if ((state & 3) == 1)
				return road.m_type.m_laneCountA + road.m_type.m_laneCountB + 1;
			else if ((state & 3) == 2)
				return road.m_type.m_laneCountA + road.m_type.m_laneCountB;
		}
		
		return road.m_lanes.Length - 2;
	}
	
	/// <summary>
	/// Returns one point on a cubic Bezier between the lane points of road r1 (state1) and road r2
	/// (state2) at junction j, both pushed 2048 units past the road ends into the junction. x and z
	/// follow the curve; y is the junction height, and the curve's height above it is returned
	/// through sidewalkHeight. currentRoad is always r1.
	/// </summary>
	protected FixedVector3D CalculateJunctionCurve(JunctionData j, int state1, int state2, int pos, out int numPoints, out RoadData currentRoad, out int sidewalkHeight)
	{
		RoadData r1 = j.m_roads[state1 >> 2].m_road;
		RoadData r2 = j.m_roads[state2 >> 2].m_road;
		
		bool start1 = r1.m_startJunction == j;
		
		RoadSegmentData segment = r1.m_segments[start1 ? 0 : r1.m_segments.Length - 1];
		FixedVector3D p1 = start1 ? segment.m_v1 : segment.m_v4;
		FixedVector3D tan = start1 ? segment.m_v2 - segment.m_v1 : segment.m_v3 - segment.m_v4;
		
		FixedVector2D tan1 = new FixedVector2D(tan.x, tan.z);
		FixedMath.Normalize2D(ref tan1, 65536);
		FixedVector2D tan1Ortho = new FixedVector2D(tan1.z, -tan1.x);
		
		int l1 = GetLaneFromJunctionState(r1, state1);
		int offset = GetLaneOffset(r1.m_lanes[l1], m_laneOffset);
		
		p1.x += (tan1Ortho.x * offset >> 16) - (tan1.x >> 5);
		p1.y += r1.m_type.m_shoulder ? 77 : 282;
		p1.z += (tan1Ortho.z * offset >> 16) - (tan1.z >> 5);
		
		bool start2 = r2.m_startJunction == j;
		
		segment = r2.m_segments[start2 ? 0 : r2.m_segments.Length - 1];
		FixedVector3D p2 = start2 ? segment.m_v1 : segment.m_v4;
		tan = start2 ? segment.m_v2 - segment.m_v1 : segment.m_v3 - segment.m_v4;
		
		FixedVector2D tan2 = new FixedVector2D(tan.x, tan.z);
		FixedMath.Normalize2D(ref tan2, 65536);
		tan1Ortho = new FixedVector2D(tan2.z, -tan2.x);
		
		int l2 = GetLaneFromJunctionState(r2, state2);
		offset = GetLaneOffset(r2.m_lanes[l2], m_laneOffset);
		
		p2.x += (tan1Ortho.x * offset >> 16) - (tan2.x >> 5);
		p2.y += r1.m_type.m_shoulder ? 77 : 282;
		p2.z += (tan1Ortho.z * offset >> 16) - (tan2.z >> 5);
		
		FixedVector3D dist = p1 - p2;
		long p1f;
		long p2f;
		
		// Cross product of the two unit tangents in 16.16 form, which is sin(angle)·65536. A value
		// above 16384 means the angle is wider than about 14.5°.
		long det = ((long)tan2.z * tan1.x - (long)tan2.x * tan1.z) >> 16;
		// When the roads are close to parallel or form a narrow angle we opt for a predefined weight instead of attempt at cross product
		if (j.m_roads.Length == 1)
		{
			p1f = 3584 * 2;
			p2f = 3584 * 2;
		}
		else if (det > 16384 || det < -16384)
		{
			int limit = FixedMath.VectorLength2D(new FixedVector2D(dist.x, dist.z)) * 7 / 10;
			// Control distances come from where the tangent lines intersect, taken at 90% minus
			// 1024 and clamped between 512 and 70% of the end-to-end distance.
			p1f = Mathf.Clamp((int)(((long)dist.x * tan1.z - (long)dist.z * tan1.x) / det * 9 / 10 - 1024), 512, limit);
			p2f = Mathf.Clamp((int)(((long)dist.x * tan2.z - (long)dist.z * tan2.x) / det * 9 / 10 - 1024), 512, limit);
		}
		else
		{
			p1f = 512;
			p2f = 512;
		}
		
		int c1x = p1.x - (int)(p2f * tan1.x >> 16);
		int c1z = p1.z - (int)(p2f * tan1.z >> 16);
		int c2x = p2.x - (int)(p1f * tan2.x >> 16);
		int c2z = p2.z - (int)(p1f * tan2.z >> 16);
		
		// Point count grows with the gap and is clamped from 2 to 8. For example, a gap of 10000
		// gives 13000>>11 = 6.
		numPoints = Mathf.Clamp((FixedMath.VectorLength3D(dist) + 3000) >> 11, 2, 8);
		
		// pos becomes t on a 32768 scale; with 6 points, pos 3 gives 16384 (halfway). The
		// Bernstein weights sum to 2^30, hence the >>30. At halfway they are 1/8, 3/8, 3/8 and
		// 1/8.
		pos = (pos << 15) / numPoints;
		long t1 = pos;
		long t0 = 32768 - t1;
		
		long b3 = t1 * t1 * t1 >> 15;
		long b2 = 3 * t0 * t1 * t1 >> 15;
		long b1 = 3 * t1 * t0 * t0 >> 15;
		long b0 = t0 * t0 * t0 >> 15;
	
		int x = (int)((p1.x * b0 + c1x * b1 + c2x * b2 + p2.x * b3) >> 30);
		// Height follows only the two end points: p1.y for the first half of the weights and p2.y
		// for the second.
		int y = (int)((p1.y * b0 + p1.y * b1 + p2.y * b2 + p2.y * b3) >> 30);
		int z = (int)((p1.z * b0 + c1z * b1 + c2z * b2 + p2.z * b3) >> 30);
		
		currentRoad = r1;
		sidewalkHeight = y - j.m_position.y;
		
		return new FixedVector3D(x, j.m_position.y, z);
	}
	
	/// <summary>
	/// Lane mode (m_targetJunctionState -1) moves m_segmentPos by 1024 in the segment's direction.
	/// When the lane end is passed it enters the next segment and arms a junction target; on the
	/// last segment it stops at m_endPos. Junction mode steps one corner at a time around the
	/// junction until the target corner is reached.
	/// </summary>
	protected void UpdateTargetPosition(ref ulong seed)
	{
		if (m_path == null)
			return;
		
		if (m_targetJunctionState == -1)
		{
			RoadData road = m_path[m_segmentIndex].m_road;
			
			if ((m_path[m_segmentIndex].TypeMask & RoadPathSegment.Forward) != 0)
				m_segmentPos += 1024;
			else
				m_segmentPos -= 1024;
			
			if ((m_path[m_segmentIndex].TypeMask & RoadPathSegment.Forward) != 0)
			{
				if (m_segmentIndex < m_path.Length - 1)
				{
					int l = road.m_lanes[m_laneIndex].m_length;
					
					if (m_segmentPos > l)
					{
						m_junctionState = GetJunctionPos(road, m_laneIndex, true);
				
						m_segmentIndex++;
				
						m_laneIndex = SelectLane(m_segmentIndex);
						road = m_path[m_segmentIndex].m_road;
						
						bool forward = (m_path[m_segmentIndex].TypeMask & RoadPathSegment.Forward) != 0;
						m_targetJunctionState = GetJunctionPos(road, m_laneIndex, !forward);
						m_junctionPos = 0;
						
						m_segmentPos = forward ? 0 : road.m_lanes[m_laneIndex].m_length;
						
						// Random walk that decays by 127/128 and adds a uniform step in [-128,
						// 128], bounded to ±1024.
						m_laneOffset = Mathf.Clamp((m_laneOffset * 127 >> 7) + FixedMath.Random(ref seed, -128, 128), -1024, 1024);
					}
				}
				else
				{
					// Check if we are going too far
					m_endPos = Mathf.Clamp(m_endPos, 0, road.m_lanes[m_laneIndex].m_length);
					
					if (m_segmentPos > m_endPos)
					{
						m_segmentPos = m_endPos;
				
						m_atDestination = true;
					}
				}
			}
			else
			{
				if (m_segmentIndex < m_path.Length - 1)
				{
					if (m_segmentPos < 0)
					{
						m_junctionState = GetJunctionPos(road, m_laneIndex, false);
				
						m_segmentIndex++;
				
						m_laneIndex = SelectLane(m_segmentIndex);
						road = m_path[m_segmentIndex].m_road;
						
						bool forward = (m_path[m_segmentIndex].TypeMask & RoadPathSegment.Forward) != 0;
						m_targetJunctionState = GetJunctionPos(road, m_laneIndex, !forward);
						m_junctionPos = 0;
						
						m_segmentPos = forward ? 0 : road.m_lanes[m_laneIndex].m_length;
						
						m_laneOffset = Mathf.Clamp((m_laneOffset * 127 >> 7) + FixedMath.Random(ref seed, -128, 128), -1024, 1024);
					}
				}
				else
				{
					// Check if we are going too far
					m_endPos = Mathf.Clamp(m_endPos, 0, road.m_lanes[m_laneIndex].m_length);
					
					if (m_segmentPos < m_endPos)
					{
						m_segmentPos = m_endPos;
				
						m_atDestination = true;
					}
				}
			}
			
			m_segmentPos = Mathf.Clamp(m_segmentPos, 0, road.m_lanes[m_laneIndex].m_length);
		}
		
		if (m_targetJunctionState != -1)
		{
			m_laneOffset = Mathf.Clamp((m_laneOffset * 127 >> 7) + FixedMath.Random(ref seed, -128, 128), -1024, 1024);
			
			RoadData road = m_path[m_segmentIndex].m_road;
			bool forward = (m_path[m_segmentIndex].TypeMask & RoadPathSegment.Forward) != 0;
			// A forward segment starts at position 0, so the junction being crossed is at its
			// start.
			JunctionData junction = forward ? road.m_startJunction : road.m_endJunction;
			
			// Brings the state into this junction's range in steps of 4, keeping the corner.
			while (m_junctionState >= junction.m_roads.Length << 2)
				m_junctionState -= 4;
			
			int newState = m_junctionState;
			
			if (m_junctionState != m_targetJunctionState)
			{
				// Counts corners going forward around the junction. With 3 roads (12 corners),
				// going from 1 to 9 gives 8, which is more than 6, so the walk goes backward
				// instead.
				int diff = (m_targetJunctionState - m_junctionState + (junction.m_roads.Length << 2)) % (junction.m_roads.Length << 2);
				
				// 50% randomness in an exact turn around
				if (diff == junction.m_roads.Length << 1 && FixedMath.RandomBits(ref seed, 1) == 0)
					diff++;
				
				if (diff > junction.m_roads.Length << 1)
				{
					do
					{
						newState = (newState - 1 + (junction.m_roads.Length << 2)) % (junction.m_roads.Length << 2);
						// Corners 0 and 3 are always accepted. Corners 1 and 2 are only stopped at
						// on roads whose platform is at least 5120 wide.
						if ((newState & 3) != 1 && (newState & 3) != 2)
							break;
					}
					while (junction.m_roads[newState >> 2].m_road.m_type.m_platformWidth < 5120);
				}
				else
				{
					do
					{
						newState = (newState + 1) % (junction.m_roads.Length << 2);
						if ((newState & 3) != 1 && (newState & 3) != 2)
							break;
					}
					while (junction.m_roads[newState >> 2].m_road.m_type.m_platformWidth < 5120);
				}
			}
			else
			{
				// Target corner reached. This call still places the target at that corner, and the
				// next call returns to lane mode.
				m_targetJunctionState = -1;
			}
			
			RoadData currentRoad;
			int roadState = 0;
			
			// If the next corner belongs to a different road, the character follows the crossing
			// curve one point per call and commits newState at the last point. Otherwise the
			// target is set straight to the lane point near this road's end.
			if (newState >> 2 != m_junctionState >> 2)
			{
				int numPoints;
				m_target = CalculateJunctionCurve(junction, m_junctionState, newState, ++m_junctionPos, out numPoints, out currentRoad, out m_sidewalkHeight);
				if (m_junctionPos >= numPoints - 1)
				{
					m_junctionState = newState;
					m_junctionPos = 0;
				}
				
				bool currentStart = currentRoad.m_startJunction == junction;
				RoadSegmentData segment = currentRoad.m_segments[currentStart ? 0 : currentRoad.m_segments.Length - 1];
				m_roadCenter = currentStart ? segment.m_v1 : segment.m_v4;
				
				FixedVector3D tan = currentStart ? segment.m_v2 - segment.m_v1 : segment.m_v3 - segment.m_v4;
				FixedVector2D ourTan = new FixedVector2D(tan.x, tan.z);
				FixedMath.Normalize2D(ref ourTan, 65536);
				
				m_roadCenter.x -= ourTan.x >> 5;
				m_roadCenter.z -= ourTan.z >> 5;
				
				roadState = currentStart ? 1 : 2;
			}
			else
			{
				currentRoad = junction.m_roads[m_junctionState >> 2].m_road;
				
				bool currentStart = currentRoad.m_startJunction == junction;
				
				RoadSegmentData segment = currentRoad.m_segments[currentStart ? 0 : currentRoad.m_segments.Length - 1];
				m_roadCenter = currentStart ? segment.m_v1 : segment.m_v4;
				
				FixedVector3D tan = currentStart ? segment.m_v2 - segment.m_v1 : segment.m_v3 - segment.m_v4;
				FixedVector2D ourTan = new FixedVector2D(tan.x, tan.z);
				FixedMath.Normalize2D(ref ourTan, 65536);
				FixedVector2D ourTanOrtho = new FixedVector2D(ourTan.z, -ourTan.x);
				
				int l1 = GetLaneFromJunctionState(currentRoad, m_junctionState);
				int offset = GetLaneOffset(currentRoad.m_lanes[l1], m_laneOffset);
				
				m_roadCenter.x -= ourTan.x >> 5;
				m_roadCenter.z -= ourTan.z >> 5;
				
				m_target = m_roadCenter;
				m_target.x += ourTanOrtho.x * offset >> 16;
				m_target.z += ourTanOrtho.z * offset >> 16;
				
				m_junctionState = newState;
				m_junctionPos = 0;
				m_sidewalkHeight = currentRoad.m_type.m_shoulder ? 77 : 282;
				roadState = currentStart ? 1 : 2;
			}
			
			SetCurrentRoad(currentRoad, roadState);
		}
		else
		{
			UpdateTargetPosition();
		}
	}
	
	/// <summary>
	/// Turns m_segmentPos on m_laneIndex into m_target plus jitter, and places the character on
	/// that road with road state 0, which gives back any crossing claim.
	/// </summary>
	private void UpdateTargetPosition()
	{
		RoadData road = m_path[m_segmentIndex].m_road;
		
		int pos = Mathf.Clamp(m_segmentPos, 0, road.m_lanes[m_laneIndex].m_length);
		
		// Points back in backward lanes
		if ((road.m_lanes[m_laneIndex].m_typeMask & RoadLane.Backward) != 0)
			pos = road.m_lanes[m_laneIndex].m_length - pos;
		
		// m_bezierPos is sampled every 4096 units, and <<8>>8 sign-extends the low 24 bits. For
		// example, pos 10000 blends entries 2 and 3 with weight 1808/4096.
		int prevBezierPos = road.m_lanes[m_laneIndex].m_bezierPos[pos >> 12] << 8 >> 8;
		int nextBezierPos = road.m_lanes[m_laneIndex].m_bezierPos[(pos + 4095) >> 12] << 8 >> 8;
		
		// Interpolation is used to create smooth transition on tiny segments
		int bezierPos = Mathf.Clamp((int)(prevBezierPos + ((long)(nextBezierPos - prevBezierPos) * (pos & 4095) >> 12)), 0, (road.m_segments.Length << 15) - 1);
		
		RoadSegmentData segment = road.m_segments[bezierPos >> 15];
		
		// The position on the middle of the road
		m_roadCenter = FixedMath.BezierPosition3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, bezierPos & 32767);
		
		FixedVector3D tan = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, bezierPos & 32767);
		FixedVector2D tanOrtho = new FixedVector2D(tan.z, -tan.x);
		
		FixedMath.Normalize2D(ref tanOrtho, 65536);
		
		int offset = GetLaneOffset(road.m_lanes[m_laneIndex], m_laneOffset);
		
		// Not strictly accurate, but accurate enough for segments with this arc amount
		m_target = m_roadCenter;
		m_target.x += tanOrtho.x * offset >> 16;
		m_target.z += tanOrtho.z * offset >> 16;
		
		m_sidewalkHeight = road.m_type.m_shoulder ? 77 : 282;
		SetCurrentRoad(road, 0);
	}

	/// <summary>
	/// Same lane-to-world mapping as UpdateTargetPosition, but with no jitter and no state changes.
	/// </summary>
	public static FixedVector3D CalculatePos(RoadData road, int lane, int spos)
	{
		spos = Mathf.Clamp(spos, 0, road.m_lanes[lane].m_length);
		
		// Points back in backward lanes
		if ((road.m_lanes[lane].m_typeMask & RoadLane.Backward) != 0)
			spos = road.m_lanes[lane].m_length - spos;
		
		int prevBezierPos = road.m_lanes[lane].m_bezierPos[spos >> 12] << 8 >> 8;
		int nextBezierPos = road.m_lanes[lane].m_bezierPos[(spos + 4095) >> 12] << 8 >> 8;
		
		// Interpolation is used to create smooth transition on tiny segments
		int bezierPos = Mathf.Clamp((int)(prevBezierPos + ((long)(nextBezierPos - prevBezierPos) * (spos & 4095) >> 12)), 0, (road.m_segments.Length << 15) - 1);
		
		RoadSegmentData segment = road.m_segments[bezierPos >> 15];
		
		// The position on the middle of the road
		FixedVector3D roadCenter = FixedMath.BezierPosition3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, bezierPos & 32767);
		
		FixedVector3D tan = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, bezierPos & 32767);
		FixedVector2D tanOrtho = new FixedVector2D(tan.z, -tan.x);
		
		FixedMath.Normalize2D(ref tanOrtho, 65536);
		
		int offset = GetLaneOffset(road.m_lanes[lane], 0);
		
		// Not strictly accurate, but accurate enough for segments with this arc amount
		roadCenter.x += tanOrtho.x * offset >> 16;
		roadCenter.z += tanOrtho.z * offset >> 16;
		
		return roadCenter;
	}

	/// <summary>
	/// Also returns, through angle, the Atan2 of the lane normal at that point.
	/// </summary>
	public static FixedVector3D CalculatePos(RoadData road, int lane, int spos, out int angle)
	{
		spos = Mathf.Clamp(spos, 0, road.m_lanes[lane].m_length);
		
		// Points back in backward lanes
		if ((road.m_lanes[lane].m_typeMask & RoadLane.Backward) != 0)
			spos = road.m_lanes[lane].m_length - spos;
		
		int prevBezierPos = road.m_lanes[lane].m_bezierPos[spos >> 12] << 8 >> 8;
		int nextBezierPos = road.m_lanes[lane].m_bezierPos[(spos + 4095) >> 12] << 8 >> 8;
		
		// Interpolation is used to create smooth transition on tiny segments
		int bezierPos = Mathf.Clamp((int)(prevBezierPos + ((long)(nextBezierPos - prevBezierPos) * (spos & 4095) >> 12)), 0, (road.m_segments.Length << 15) - 1);
		
		RoadSegmentData segment = road.m_segments[bezierPos >> 15];
		
		// The position on the middle of the road
		FixedVector3D roadCenter = FixedMath.BezierPosition3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, bezierPos & 32767);
		
		FixedVector3D tan = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, bezierPos & 32767);
		FixedVector2D tanOrtho = new FixedVector2D(tan.z, -tan.x);
		
		FixedMath.Normalize2D(ref tanOrtho, 65536);
		
		int offset = GetLaneOffset(road.m_lanes[lane], 0);
		
		// Not strictly accurate, but accurate enough for segments with this arc amount
		roadCenter.x += tanOrtho.x * offset >> 16;
		roadCenter.z += tanOrtho.z * offset >> 16;
		
		angle = FixedMath.Atan2(tanOrtho);
		return roadCenter;
	}
	
	/// <summary>
	/// Updates the visual object for one rendered frame. It returns false only when a deleted
	/// character has no object left. It fades deleted characters out, frees the object when the
	/// character is not near the camera, and otherwise creates, places, turns and animates it.
	/// </summary>
	public bool UpdateGameObject(uint refFrame)
	{
		if (m_errorState == ErrorState.Deleted)
		{
			// Fade it away
			if (m_gameObject != null)
			{
				m_visibility -= Time.deltaTime * 2.0f;
				
				if (m_visibility <= 0.0f)
				{
					m_gameObject.m_characterData = null;
					m_gameObject.m_animState = -1;
					m_gameState.m_instancePool.DestroyInstance(m_prefabObject, m_gameObject);
					m_gameObject = null;
				}
				else
				{
					if (m_gameObject.m_mainMaterial != null)
						m_gameObject.m_mainMaterial.SetColor("_MaskedColorR0", new UnityEngine.Color(1.0f, 1.0f, 1.0f, m_visibility));
					
					return true;
				}
			}
			
			return false;
		}
		else if (!m_tempNearCamera)
		{
			// Delete it
			if (m_gameObject != null)
			{
				m_gameObject.m_characterData = null;
				m_gameObject.m_animState = -1;
				m_gameState.m_instancePool.DestroyInstance(m_prefabObject, m_gameObject);
				m_gameObject = null;
			}
			
			return true;
		}
		
		bool oldVisible = m_tempNearCamera2;
		m_tempNearCamera = false;
		m_tempNearCamera2 = false;
		
		// Allocate game object if needed
		if (m_gameObject == null)
		{
			bool newObject;
			m_gameObject = m_gameState.m_instancePool.CreateInstance<CharacterObject>(m_prefabObject, out newObject);
			m_gameObject.m_characterData = this;
			
			if (newObject)
			{
				// Spreads new objects over 16 parent containers in turn.
				m_gameObject.transform.parent = m_gameState.m_poolCharacterObjects[m_gameState.m_nextCharacterPoolIndex];
				m_gameState.m_nextCharacterPoolIndex = (m_gameState.m_nextCharacterPoolIndex + 1) & 15;

				// initialize skins
				var renderers = m_gameObject.gameObject.GetComponentsInChildren<SkinnedMeshRenderer>();
				// Gives each renderer its own material copy. m_mainMaterial ends up holding the
				// last one.
				foreach (var rend in renderers)
				{
					m_gameObject.m_mainMaterial = (Material)UnityEngine.Object.Instantiate(rend.sharedMaterial);
					rend.material = m_gameObject.m_mainMaterial;
				}
			}

			if (m_gameObject.m_mainMaterial != null)
			{
				m_gameObject.m_mainMaterial.SetColor ("_MaskedColorR0", new UnityEngine.Color(1.0f, 1.0f, 1.0f, 0.0f));
				m_gameObject.m_mainMaterial.SetColor ("_MaskedColorR1", new UnityEngine.Color((m_clothColor1 >> 16 & 0xFF) / 255.0f, (m_clothColor1 >> 8 & 0xFF) / 255.0f, (m_clothColor1 & 0xFF) / 255.0f, (m_clothColor1 >> 24 & 0xFF) / 255.0f));
				m_gameObject.m_mainMaterial.SetColor ("_MaskedColorG1", new UnityEngine.Color((m_clothColor2 >> 16 & 0xFF) / 255.0f, (m_clothColor2 >> 8 & 0xFF) / 255.0f, (m_clothColor2 & 0xFF) / 255.0f, (m_clothColor2 >> 24 & 0xFF) / 255.0f));
				m_gameObject.m_mainMaterial.SetColor ("_MaskedColorB1", new UnityEngine.Color((m_clothColor3 >> 16 & 0xFF) / 255.0f, (m_clothColor3 >> 8 & 0xFF) / 255.0f, (m_clothColor3 & 0xFF) / 255.0f, (m_clothColor3 >> 24 & 0xFF) / 255.0f));
				m_gameObject.m_mainMaterial.SetColor ("_MaskedColorB0", new UnityEngine.Color((m_skinColor >> 16 & 0xFF) / 255.0f, (m_skinColor >> 8 & 0xFF) / 255.0f, (m_skinColor & 0xFF) / 255.0f, (m_skinColor >> 24 & 0xFF) / 255.0f));
				m_gameObject.m_mainMaterial.SetColor ("_MaskedColorG0", new UnityEngine.Color((m_hairColor >> 16 & 0xFF) / 255.0f, (m_hairColor >> 8 & 0xFF) / 255.0f, (m_hairColor & 0xFF) / 255.0f, (m_hairColor >> 24 & 0xFF) / 255.0f));
			}
			
			// Makes the check at the end re-apply the current visibility.
			m_gameObject.m_colorsOn = 0;
		}
		
		Vector3 localPos = Vector3.zero;
		Vector3 localSpeed = Vector3.zero;
		float speedMag = 0.0f;

		while (!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT))
			;
		try
		{
			// Fraction of the 16-frame tick since the last step. For example, refFrame 40 with
			// m_tickFrame 32 gives 0.5. Values above 1 run past m_frameData2.
			float t = (int)(refFrame - m_tickFrame) * 0.0625f;

			// Copy to fixed y scale
			FixedVector3D pos1 = m_frameData1.m_position;
			FixedVector3D pos2 = m_frameData2.m_position;
			pos1.y += m_frameData1.m_yOffset;
			pos2.y += m_frameData2.m_yOffset;

			Vector3 v1 = pos1;
			Vector3 v2 = pos2;

			Vector3 s1 = m_frameData1.m_velocity;
			Vector3 s2 = m_frameData2.m_velocity;

			// Hack: extrapolating position
			localPos = v1 + (v2 - v1) * t;
			localSpeed = s1 + (s2 - s1) * t;

			speedMag = localSpeed.magnitude;

			// Flattened after the magnitude is taken, so facing stays upright while animation
			// speed still counts vertical motion.
			localSpeed.y = 0;
		}
		finally
		{
			Monitor.Exit(this);
		}

		m_visibility = Mathf.Min(1.0f, m_visibility + Time.deltaTime * 2.0f);

		// Update game object
		if (localPos != m_gameObject.transform.localPosition)
			m_gameObject.transform.localPosition = localPos;
		
		if (localSpeed.sqrMagnitude > 0.01f)
		{
			Quaternion lookRotation = Quaternion.LookRotation(localSpeed);
			if (lookRotation != m_gameObject.transform.localRotation)
				m_gameObject.transform.localRotation = lookRotation;
		}
		
		int animState = 0;
		// If the character was not flagged visible last frame, animState stays 0 and the animation
		// is stopped.
		if (oldVisible)
		{
			// Update animation
			if (speedMag > 0.1f)
			{
				animState = 2;
				if (m_gameObject.m_walkAnim != null)
					m_gameObject.m_walkAnim.speed = speedMag * m_prefabObject.m_walkAnimSpeed * m_gameState.m_simulationSpeed;
			}
			else
			{
				animState = 1;
				if (m_gameObject.m_idleAnim != null)
					m_gameObject.m_idleAnim.speed = 1 * m_gameState.m_simulationSpeed;
			}
		}
		
		// This also stops out-of-date loops with ping-pong warp modes since we don't reassign their time
		if (animState != m_gameObject.m_animState)
		{
			if (animState == 1)
			{
				if (m_gameObject.m_idleAnim != null)
					m_gameObject.m_idleAnim.time = UnityEngine.Random.Range(0.0f, m_gameObject.m_idleAnim.length);
				
				// Crossfades faster at higher simulation speeds.
				m_gameObject.animation.CrossFade("idle", 0.25f / Mathf.Max(1, m_gameState.m_simulationSpeed));
			}
			else if (animState == 2)
			{
				if (m_gameObject.m_walkAnim != null)
					m_gameObject.m_walkAnim.time = UnityEngine.Random.Range(0.0f, m_gameObject.m_walkAnim.length);
				
				m_gameObject.animation.CrossFade("walk", 0.25f / Mathf.Max(1, m_gameState.m_simulationSpeed));
			}
			else
			{
				m_gameObject.animation.Stop();
			}
			
			m_gameObject.m_animState = animState;
		}
		
		// The material is only touched when the 0-255 step of visibility changes.
		int currentVisibility = (int)(m_visibility * 255.0f);
		
		if (currentVisibility != m_gameObject.m_colorsOn && m_gameObject.m_mainMaterial != null)
		{
			m_gameObject.m_mainMaterial.SetColor("_MaskedColorR0", new UnityEngine.Color(1.0f, 1.0f, 1.0f, m_visibility));
			
			m_gameObject.m_colorsOn = currentVisibility;
		}
		
		return true;
	}
}
