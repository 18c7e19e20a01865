/*
 * Models a transit stop placed on a road lane, or on nothing, and keeps it in step with the
 * transport manager, the minimap, its scene object and an optional entrance building. Stop data
 * goes out and comes back through two paths that must stay symmetric: SerializationInfo
 * (GetObjectData and the protected constructor) and DataSerializer (Serialize and Deserialize).
 * Each path has a reduced form, Persistence context or partial stream, that drops neighbour links
 * and can refer to the original stop by object ID. Lane index and lane position drive the
 * lane-based geometry: UpdatePosition, GetSegmentPosition, GetRandomPos, the tram and trolley
 * lookups and character placement.
 */
using System;
using System.Runtime.Serialization;
using UnityEngine;

[Serializable]
public class StopData : PlacementData, IStopData
{
	public StopObject m_prefabObject;
	/// <summary>
	/// Kept as the sum of the passenger counts of the lines this stop is on, via AddToLine and
	/// RemoveFromLine.
	/// </summary>
	public int m_passengerCount;
	/// <summary>
	/// Raised and lowered only by AddToLine and RemoveFromLine, so those calls must stay paired.
	/// </summary>
	public int m_lineCount;
	[NonSerialized]
	public int m_number;
	[NonSerialized]
	public string m_name;
	[NonSerialized]
	public StopData m_originalStop;
	[NonSerialized]
	public StopData m_nextStop;
	/// <summary>
	/// Both mood counters fall by one per SimulationTick and stop at zero.
	/// </summary>
	public int m_annoyedCounter;
	public int m_angryCounter;
	public BuildingData m_entrance;
	public bool m_platformCreated;
	public int m_transportedToday;
	public int m_totalTransported;
	/// <summary>
	/// -1 means the stop is not attached to a lane; every lane-based method checks this before
	/// indexing road lanes.
	/// </summary>
	public int m_laneIndex = -1;
	public int m_lanePosition = -1;

	public StopData()
		: base()
	{
	}

	protected StopData(SerializationInfo info, StreamingContext context)
		: base(info, context)
	{
		// Persistence context carries no neighbour or entrance links, matching GetObjectData, so
		// they start empty.
		if (context.State == StreamingContextStates.Persistence)
		{
			this.m_nextStop = null;
			this.m_entrance = null;
		}
		else
		{
			this.m_nextStop = (StopData)info.GetValue("nextStop", typeof(StopData));
			// Entrance is read only from data at or past this format version; older data leaves it
			// null.
			if (this.m_gameState.m_dataFormatVersion >= 2012090600u)
			{
				this.m_entrance = (BuildingData)info.GetValue("entrance", typeof(BuildingData));
			}
		}
		this.m_prefabObject = (StopObject)DataStoreManager.GetPlaceablePrefab(info.GetString("prefabID"));
		this.m_laneIndex = info.GetInt32("laneIndex");
		this.m_lanePosition = info.GetInt32("lanePosition");
		this.m_name = info.GetString("name");
		this.m_number = info.GetInt32("number");
		// Version checks here must stay in line with the keys GetObjectData writes; older data
		// leaves these counts at zero.
		if (this.m_gameState.m_dataFormatVersion >= 2012030800u)
		{
			this.m_passengerCount = info.GetInt32("passengerCount");
		}
		if (this.m_gameState.m_dataFormatVersion >= 2012050900u)
		{
			this.m_lineCount = info.GetInt32("lineCount");
		}
		if (context.State == StreamingContextStates.Persistence)
		{
			// GetObjectData writes either "originalStop" or "originalStopID", never both, so a
			// missing object key raises SerializationException and the ID path is tried.
			try
			{
				this.m_originalStop = (StopData)info.GetValue("originalStop", typeof(StopData));
			}
			catch (SerializationException)
			{
				uint originalStopID = info.GetUInt32("originalStopID");
				this.m_originalStop = (StopData)this.m_gameState.m_objectManager.GetObject(originalStopID);
				// A nonzero ID that no longer resolves marks this object with uint.MaxValue as its
				// ID and logs a conflicting-action message.
				if (originalStopID != 0u && this.m_originalStop == null)
				{
					this.m_objectID = 4294967295u;
					AllaNia.Log(LogLevel.Network, "Conflicting action: originalStopID not found!");
				}
			}
		}
		else
		{
			this.m_originalStop = (StopData)info.GetValue("originalStop", typeof(StopData));
		}
	}

	public override void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		base.GetObjectData(info, context);
		if (context.State != StreamingContextStates.Persistence)
		{
			info.AddValue("nextStop", this.m_nextStop);
			info.AddValue("entrance", this.m_entrance);
		}
		info.AddValue("prefabID", this.m_prefabObject.m_id);
		info.AddValue("laneIndex", this.m_laneIndex);
		info.AddValue("lanePosition", this.m_lanePosition);
		info.AddValue("name", this.m_name);
		info.AddValue("number", this.m_number);
		info.AddValue("passengerCount", this.m_passengerCount);
		info.AddValue("lineCount", this.m_lineCount);
		// The ID form is used only when the original stop already has a nonzero ID; otherwise the
		// object itself goes in, so an unregistered original stop is still carried.
		if (context.State == StreamingContextStates.Persistence && this.m_originalStop != null && this.m_originalStop.m_objectID != 0u)
		{
			info.AddValue("originalStopID", this.m_originalStop.m_objectID);
		}
		else
		{
			info.AddValue("originalStop", this.m_originalStop);
		}
	}

	public override void Serialize(DataSerializer s)
	{
		base.Serialize(s);
		s.WriteSharedString(this.m_prefabObject.m_id);
		// Field order and widths here must match Deserialize exactly. Lane index is written as 8
		// bits, so -1 fits, and several values use 24-bit fields.
		s.WriteInt8(this.m_laneIndex);
		s.WriteInt24(this.m_lanePosition);
		s.WriteUniqueString(this.m_name);
		s.WriteInt24(this.m_number);
		s.WriteInt24(this.m_passengerCount);
		s.WriteInt32(this.m_transportedToday);
		s.WriteInt32(this.m_totalTransported);
		s.WriteInt16(this.m_lineCount);
		if (s.partial)
		{
			// Partial streams write the original stop's ID (0 when null) and then the object only
			// when that ID is 0, so a registered stop is sent by reference and an unregistered one
			// by value.
			s.WriteUInt24((this.m_originalStop == null) ? 0u : this.m_originalStop.m_objectID);
			s.WriteObject((this.m_originalStop == null || this.m_originalStop.m_objectID != 0u) ? null : this.m_originalStop);
		}
		else
		{
			s.WriteObject(this.m_originalStop);
			s.WriteObject(this.m_nextStop);
			// An entrance with ID 0 is cleared from the field itself before writing, so
			// serializing changes this object's state.
			if (this.m_entrance != null && this.m_entrance.m_objectID == 0u)
			{
				this.m_entrance = null;
			}
			s.WriteObject(this.m_entrance);
		}
	}

	public override void Deserialize(DataSerializer s)
	{
		base.Deserialize(s);
		this.m_prefabObject = (StopObject)DataStoreManager.GetPlaceablePrefab(s.ReadSharedString());
		this.m_laneIndex = s.ReadInt8();
		this.m_lanePosition = s.ReadInt24();
		this.m_name = s.ReadUniqueString();
		this.m_number = s.ReadInt24();
		this.m_passengerCount = s.ReadInt24();
		// Serialize always writes both transport totals; only older data lacks them, and they then
		// keep their current values.
		if (s.dataFormatVersion >= 2013040800u)
		{
			this.m_transportedToday = s.ReadInt32();
			this.m_totalTransported = s.ReadInt32();
		}
		this.m_lineCount = s.ReadInt16();
		if (s.partial)
		{
			// Reads the ID and object in the same order Serialize wrote them; a nonzero ID
			// replaces the object read with the registered instance.
			uint originalStopID = s.ReadUInt24();
			this.m_originalStop = (StopData)s.ReadObject();
			if (originalStopID != 0u)
			{
				this.m_originalStop = (this.m_gameState.m_objectManager.GetObject(originalStopID) as StopData);
				if (this.m_originalStop == null)
				{
					this.m_objectID = 4294967295u;
					AllaNia.Log(LogLevel.Network, "Conflicting action: originalStopID not found!");
				}
			}
			// Partial streams carry no neighbour or entrance, so both are cleared.
			this.m_nextStop = null;
			this.m_entrance = null;
		}
		else
		{
			this.m_originalStop = (StopData)s.ReadObject();
			this.m_nextStop = (StopData)s.ReadObject();
			this.m_entrance = (BuildingData)s.ReadObject();
		}
	}

	public override void AfterDeserialize(DataSerializer s)
	{
		base.AfterDeserialize(s);
	}

	public override void UpdateMinimap(MinimapRenderer minimap, bool remove)
	{
		// A stop whose scene object hides its HUD is drawn as removed, which writes a fully
		// transparent quad.
		if (this.m_mapObject != null && !((StopObject)this.m_mapObject).m_hudVisible)
		{
			remove = true;
		}
		// Square quad 24576 units either side of the stop's x and z.
		FixedVector2D corner1 = new FixedVector2D(this.m_position.x - 24576, this.m_position.z - 24576);
		FixedVector2D corner2 = new FixedVector2D(this.m_position.x - 24576, this.m_position.z + 24576);
		FixedVector2D corner3 = new FixedVector2D(this.m_position.x + 24576, this.m_position.z + 24576);
		FixedVector2D corner4 = new FixedVector2D(this.m_position.x + 24576, this.m_position.z - 24576);
		Color color = new Color(0f, 0f, 0f, 0f);
		if (!remove)
		{
			// Averages the default colours of all supported vehicle types; for example a red and a
			// blue type each add half, giving (0.5, 0, 0.5) plus half of each alpha.
			for (int i = 0; i < this.m_prefabObject.m_types.Length; i++)
			{
				color += this.m_prefabObject.m_types[i].m_defaultColor / (float)this.m_prefabObject.m_types.Length;
			}
		}
		minimap.UpdateQuad(1, color, corner1, corner2, corner3, corner4);
	}

	public RoadData GetRoad()
	{
		return (RoadData)this.m_parent;
	}

	/// <summary>
	/// Returns a door point and a random waiting point for a character. Off-road stops use fixed
	/// offsets rotated by the stop angle; ground roads map positions onto the waiting lane; air
	/// roads give no positions and return false.
	/// </summary>
	public bool GetCharacterPosition(out FixedVector3D doorPosition, out FixedVector3D waitPosition, ref ulong seed)
	{
		RoadData road = this.GetRoad();
		if (road == null)
		{
			doorPosition.x = this.m_position.x + FixedMath.Cos(this.m_angle, -7680) + FixedMath.Sin(this.m_angle, 20480);
			doorPosition.y = this.m_position.y + 1024;
			doorPosition.z = this.m_position.z - FixedMath.Sin(this.m_angle, -7680) + FixedMath.Cos(this.m_angle, 20480);
			// Side offset is -7680 plus a random value between -1536 and 1536, and forward offset
			// is random between -4096 and 8192, both in the stop's own frame.
			int sideOffset = FixedMath.Random(ref seed, -1536, 1536) - 7680;
			int forwardOffset = FixedMath.Random(ref seed, -4096, 8192);
			waitPosition.x = this.m_position.x + FixedMath.Cos(this.m_angle, sideOffset) + FixedMath.Sin(this.m_angle, forwardOffset);
			waitPosition.y = this.m_position.y + 1024;
			waitPosition.z = this.m_position.z - FixedMath.Sin(this.m_angle, sideOffset) + FixedMath.Cos(this.m_angle, forwardOffset);
			return true;
		}
		if (road.m_type.m_type != RoadType.Type.Air)
		{
			int randomPos = this.GetRandomPos(ref seed);
			int waitingLaneIndex = this.GetWaitingLaneIndex();
			// Positions measured along the stop's lane are converted to the waiting lane, since
			// the two lanes can have different lengths.
			int doorLanePos = VehicleData.TransferSegmentPos(this.GetLanePosition(road, false), road.m_lanes[this.GetLaneIndex(road, false)], road.m_lanes[waitingLaneIndex]);
			int waitLanePos = VehicleData.TransferSegmentPos(randomPos, road.m_lanes[this.GetLaneIndex(road, false)], road.m_lanes[waitingLaneIndex]);
			// Lane positions on backward lanes count from the other end, so both are mirrored as
			// length minus position.
			if ((road.m_lanes[waitingLaneIndex].m_typeMask & RoadLane.Backward) != 0)
			{
				doorLanePos = road.m_lanes[waitingLaneIndex].m_length - doorLanePos;
				waitLanePos = road.m_lanes[waitingLaneIndex].m_length - waitLanePos;
			}
			doorPosition = CharacterData.CalculatePos(road, waitingLaneIndex, doorLanePos);
			waitPosition = CharacterData.CalculatePos(road, waitingLaneIndex, waitLanePos);
			doorPosition.y += this.m_prefabObject.m_platformHeight;
			waitPosition.y += this.m_prefabObject.m_platformHeight;
			return true;
		}
		doorPosition = default(FixedVector3D);
		waitPosition = default(FixedVector3D);
		return false;
	}

	/// <summary>
	/// Keeps the entrance building matching the given road, position and angle: nothing happens
	/// without an entrance prefab, an unchanged entrance is kept, and a moved one is torn down and
	/// rebuilt.
	/// </summary>
	public void UpdateTeleportPosition(RoadData parent, FixedVector3D position, int angle)
	{
		if (this.m_prefabObject.m_entrancePrefab == null)
		{
			return;
		}
		if (this.m_entrance != null)
		{
			// An entrance with ID 0 was never registered, so it is dropped without the world
			// removal steps.
			if (this.m_entrance.m_objectID == 0u)
			{
				this.m_entrance = null;
			}
			else if (this.m_entrance.m_parent != parent || this.m_entrance.m_position.x != position.x || this.m_entrance.m_position.y != position.y || this.m_entrance.m_position.z != position.z || this.m_entrance.m_angle != angle)
			{
				// Removal order: remove from the world, update terrain, detach from parent, then
				// report the change.
				RemoveObjectAction.RemoveObject(this.m_entrance, this.m_owner, this.m_gameState);
				RemoveObjectAction.UpdateTerrain(this.m_entrance, this.m_owner, this.m_gameState);
				if (this.m_entrance.m_parent != null)
				{
					this.m_entrance.m_parent.RemoveChild(this.m_entrance);
				}
				this.m_gameState.AddUpdatedObject(this.m_entrance, true);
				this.m_entrance = null;
			}
		}
		if (this.m_entrance == null)
		{
			this.m_entrance = (BuildingData)this.m_prefabObject.m_entrancePrefab.CreatePlacementData();
			this.m_entrance.m_gameState = this.m_gameState;
			this.m_entrance.m_parent = parent;
			this.m_entrance.m_position = position;
			this.m_entrance.m_angle = angle;
			this.m_entrance.m_visible = true;
			this.m_entrance.m_lockedToParent = true;
			// Entrance colours come from the owning company, or from the local player's company
			// when the owner is not a company.
			if (this.m_owner is CompanyData)
			{
				CompanyData companyData = (CompanyData)this.m_owner;
				this.m_entrance.m_color1 = companyData.m_color1;
				this.m_entrance.m_color2 = companyData.m_color2;
			}
			else
			{
				CompanyData companyData = this.m_gameState.m_localPlayer.m_playerData.m_companyData;
				this.m_entrance.m_color1 = companyData.m_color1;
				this.m_entrance.m_color2 = companyData.m_color2;
			}
			// Geometry, bounds and children are built before AddObject registers the entrance.
			this.m_entrance.UpdatePosition();
			this.m_entrance.UpdateBounds();
			this.m_entrance.GenerateChildren();
			AddObjectAction.AddObject(this.m_entrance, this.m_owner, this.m_gameState);
			AddObjectAction.UpdateTerrain(this.m_entrance, this.m_owner, this.m_gameState);
			if (this.m_entrance.m_parent != null)
			{
				this.m_entrance.m_parent.AddChild(this.m_entrance);
			}
			this.m_gameState.AddUpdatedObject(this.m_entrance, true);
		}
	}

	public int GetQuickPosition()
	{
		return this.m_lanePosition;
	}

	/// <summary>
	/// Maps the lane position to a road-wide segment position by reading the lane's bezier position
	/// table, which holds one entry per 4096 lane units, and interpolating linearly between
	/// neighbouring entries. Returns 0 when there is no lane, no road, or the index is past the
	/// road's lanes.
	/// </summary>
	public int GetSegmentPosition(RoadData road, bool enter)
	{
		if (this.m_laneIndex != -1 && road != null && road.m_lanes.Length > this.m_laneIndex)
		{
			RoadLane roadLane = road.m_lanes[this.m_laneIndex];
			int lanePos = Mathf.Clamp(this.m_lanePosition, 0, roadLane.m_length - 1);
			// Shifting left then right by 8 sign-extends the low 24 bits of the table entry.
			int startPos = roadLane.m_bezierPos[lanePos >> 12] << 8 >> 8;
			int endPos = roadLane.m_bezierPos[(lanePos + 4095) >> 12] << 8 >> 8;
			// Example: lanePos 10000 reads entries 2 and 3 and blends them by 10000 & 4095 = 1808
			// parts in 4096.
			int segmentPos = (int)((long)startPos + ((long)(endPos - startPos) * (long)(lanePos & 4095) >> 12));
			// Each road segment spans 32768 units, so the result is clamped to the last position
			// of the last segment.
			return Mathf.Clamp(segmentPos, 0, (road.m_segments.Length << 15) - 1);
		}
		return 0;
	}

	public int GetLaneIndex(RoadData road, bool enter)
	{
		return this.m_laneIndex;
	}

	public int GetLanePosition(RoadData road, bool enter)
	{
		return this.m_lanePosition;
	}

	public int GetQuality()
	{
		return this.m_prefabObject.GetQuality();
	}

	public int GetLineCount()
	{
		return this.m_lineCount;
	}

	public bool CanStopHere()
	{
		return !this.m_prefabObject.m_waypoint;
	}

	/// <summary>
	/// Only lines with a nonzero object ID affect counts. Waypoints are never registered with the
	/// transport manager, which must match AddToLine.
	/// </summary>
	public void RemoveFromLine(LineData.Stop lineStop)
	{
		if (lineStop.m_line.m_objectID != 0u)
		{
			this.m_lineCount--;
			this.m_passengerCount -= lineStop.m_passengerCount;
			if (!this.m_prefabObject.m_waypoint)
			{
				this.m_gameState.m_transportManager.RemoveStop(lineStop);
			}
		}
	}

	public void AddToLine(LineData.Stop lineStop)
	{
		if (lineStop.m_line.m_objectID != 0u)
		{
			this.m_lineCount++;
			this.m_passengerCount += lineStop.m_passengerCount;
			if (!this.m_prefabObject.m_waypoint)
			{
				this.m_gameState.m_transportManager.AddStop(lineStop);
			}
		}
	}

	/// <summary>
	/// Joins the localized names of all vehicle types with the multi pattern, nesting left to
	/// right: types A, B, C give pattern(pattern(A, B), C). The result then goes into a stop or
	/// waypoint pattern, with the custom name only when one is set.
	/// </summary>
	public override string GetName()
	{
		string text = null;
		for (int i = 0; i < this.m_prefabObject.m_types.Length; i++)
		{
			if (text == null)
			{
				text = Locale.Get("GUI_ITEM_" + this.m_prefabObject.m_types[i].m_id);
			}
			else
			{
				text = string.Format(Locale.Get("GUI_STOP_MULTI_PATTERN"), text, Locale.Get("GUI_ITEM_" + this.m_prefabObject.m_types[i].m_id));
			}
		}
		if (this.m_name != null)
		{
			string format = Locale.Get((!this.m_prefabObject.m_waypoint) ? "GUI_STOP_PATTERN_TYPE_NAME" : "GUI_WAYPOINT_PATTERN_TYPE_NAME");
			return string.Format(format, text, this.m_number, this.m_name);
		}
		string format2 = Locale.Get((!this.m_prefabObject.m_waypoint) ? "GUI_STOP_PATTERN_TYPE" : "GUI_WAYPOINT_PATTERN_TYPE");
		return string.Format(format2, text, this.m_number);
	}

	public override long GetValue()
	{
		return (long)this.m_prefabObject.GetPrice();
	}

	/// <summary>
	/// Registers the stop with the transport manager, then sets HUD visibility from whether the
	/// owning company has a local player.
	/// </summary>
	public override void OnAddToSimulation(uint id)
	{
		base.OnAddToSimulation(id);
		this.m_gameState.m_transportManager.AddStop(this);
		if (this.m_mapObject != null && this.m_owner is CompanyData)
		{
			((StopObject)this.m_mapObject).m_hudVisible = (((CompanyData)this.m_owner).m_localPlayer != null);
		}
		if (this.m_prefabObject.m_entrancePrefab != null)
		{
			PathManager.Segment segment;
			PathManager.Segment otherSegment;
			int lanePos;
			int otherLanePos;
			int laneIndex;
			int otherLaneIndex;
			// A fixed seed of 0 makes the road position search give the same entrance placement
			// every time it runs.
			ulong seed = 0uL;
			if (CitizenData.FindRoadPosition(this.m_gameState, 0, ref seed, this, out segment, out otherSegment, out lanePos, out otherLanePos, out laneIndex, out otherLaneIndex, true) && segment != null)
			{
				RoadPathSegment roadPathSegment = (RoadPathSegment)segment;
				int angle;
				FixedVector3D position = CharacterData.CalculatePos(roadPathSegment.m_road, laneIndex, lanePos, out angle);
				this.UpdateTeleportPosition(roadPathSegment.m_road, position, angle);
			}
		}
	}

	/// <summary>
	/// Unregisters from the transport manager before the base removal. The entrance is removed from
	/// the world only if it was registered, but the field is always cleared.
	/// </summary>
	public override void OnRemoveFromSimulation()
	{
		this.m_gameState.m_transportManager.RemoveStop(this);
		base.OnRemoveFromSimulation();
		if (this.m_entrance != null)
		{
			if (this.m_entrance.m_objectID != 0u)
			{
				RemoveObjectAction.RemoveObject(this.m_entrance, this.m_owner, this.m_gameState);
				RemoveObjectAction.UpdateTerrain(this.m_entrance, this.m_owner, this.m_gameState);
				if (this.m_entrance.m_parent != null)
				{
					this.m_entrance.m_parent.RemoveChild(this.m_entrance);
				}
				this.m_gameState.AddUpdatedObject(this.m_entrance, true);
			}
			this.m_entrance = null;
		}
	}

	/// <summary>
	/// Recomputes position and angle from the lane, using the same table interpolation as
	/// GetSegmentPosition. The upper 17 bits of the segment position choose the segment, and the
	/// low 15 bits are the curve parameter within it.
	/// </summary>
	public override void UpdatePosition()
	{
		if (this.m_laneIndex != -1)
		{
			RoadData roadData = (RoadData)this.m_parent;
			RoadLane roadLane = roadData.m_lanes[this.m_laneIndex];
			int lanePos = Mathf.Clamp(this.m_lanePosition, 0, roadLane.m_length);
			int startPos = roadLane.m_bezierPos[lanePos >> 12] << 8 >> 8;
			int endPos = roadLane.m_bezierPos[(lanePos + 4095) >> 12] << 8 >> 8;
			int rawSegmentPos = (int)((long)startPos + ((long)(endPos - startPos) * (long)(lanePos & 4095) >> 12));
			int segmentPos = Mathf.Clamp(rawSegmentPos, 0, (roadData.m_segments.Length << 15) - 1);
			RoadSegmentData roadSegmentData = roadData.m_segments[segmentPos >> 15];
			this.m_position = FixedMath.BezierPosition3D(roadSegmentData.m_v1, roadSegmentData.m_v2, roadSegmentData.m_v3, roadSegmentData.m_v4, segmentPos & 32767);
			FixedVector3D fixedVector3D = FixedMath.BezierTangent3D(roadSegmentData.m_v1, roadSegmentData.m_v2, roadSegmentData.m_v3, roadSegmentData.m_v4, segmentPos & 32767);
			// (z, -x) is perpendicular to the tangent in the xz plane. After scaling to length
			// 65536 it shifts the point sideways by the lane offset, and its direction gives the
			// angle.
			FixedVector2D fixedVector2D = new FixedVector2D(fixedVector3D.z, -fixedVector3D.x);
			FixedMath.Normalize2D(ref fixedVector2D, 65536);
			this.m_position.x += fixedVector2D.x * roadLane.m_offset >> 16;
			this.m_position.z += fixedVector2D.z * roadLane.m_offset >> 16;
			this.m_angle = FixedMath.Atan2(fixedVector2D);
			if ((roadLane.m_typeMask & RoadLane.Backward) != 0)
			{
				// Backward lanes face the other way: a half turn of 32768 is added and wrapped to
				// 16 bits, so 40000 becomes 7232.
				this.m_angle = (this.m_angle + 32768 & 65535);
			}
		}
		base.UpdatePosition();
	}

	public override int GetDailyMaintenanceRequirement()
	{
		return this.m_prefabObject.GetMaintenanceRequirement();
	}

	public override int GetDailyElectricityConsumption()
	{
		return this.m_prefabObject.GetElectricityConsumption();
	}

	/// <summary>
	/// Colour source priority is owning company, then original stop's owning company, then local
	/// player's company, then all-ones colours when there is no game state.
	/// </summary>
	public override void GenerateChildren()
	{
		RoadData road = null;
		StopData originalStop = this.m_originalStop;
		if (this.m_laneIndex != -1)
		{
			road = (RoadData)this.m_parent;
		}
		if (this.m_owner is CompanyData)
		{
			CompanyData companyData = (CompanyData)this.m_owner;
			base.GenerateChildren(this.m_prefabObject, companyData.m_color1, companyData.m_color2, road, this.m_laneIndex, this.m_lanePosition);
		}
		else if (originalStop != null && originalStop.m_owner is CompanyData)
		{
			CompanyData companyData2 = (CompanyData)originalStop.m_owner;
			base.GenerateChildren(this.m_prefabObject, companyData2.m_color1, companyData2.m_color2, road, this.m_laneIndex, this.m_lanePosition);
		}
		else if (this.m_gameState != null)
		{
			CompanyData companyData3 = this.m_gameState.m_localPlayer.m_playerData.m_companyData;
			base.GenerateChildren(this.m_prefabObject, companyData3.m_color1, companyData3.m_color2, road, this.m_laneIndex, this.m_lanePosition);
		}
		else
		{
			base.GenerateChildren(this.m_prefabObject, 4294967295u, 4294967295u, road, this.m_laneIndex, this.m_lanePosition);
		}
		base.GenerateChildren();
	}

	/// <summary>
	/// Bounds collapse to the single position point.
	/// </summary>
	public override void UpdateBounds()
	{
		this.m_bounds.minX = this.m_position.x;
		this.m_bounds.minY = this.m_position.y;
		this.m_bounds.minZ = this.m_position.z;
		this.m_bounds.maxX = this.m_position.x;
		this.m_bounds.maxY = this.m_position.y;
		this.m_bounds.maxZ = this.m_position.z;
	}

	public override int GetLayer()
	{
		return this.m_prefabObject.gameObject.layer;
	}

	protected override void CreateMapObject(bool enableCollider, bool recursiveCall, bool updateChildren)
	{
		if (this.m_mapObject == null)
		{
			// The scene object is created only once; later calls only move and rotate it.
			GameObject gameObject = (GameObject)UnityEngine.Object.Instantiate(this.m_prefabObject.gameObject);
			if (this.m_gameState != null)
			{
				gameObject.transform.parent = this.m_gameState.m_stopStaticObjects;
			}
			else if (this.m_parent != null && this.m_parent.m_mapObject != null)
			{
				gameObject.transform.parent = this.m_parent.m_mapObject.transform;
			}
			this.m_mapObject = gameObject.GetComponent<PlaceableObject>();
			this.m_mapObject.m_objectData = this;
			((StopObject)this.m_mapObject).LateUpdate();
			// HUD visibility follows the original stop's scene object if there is one, else
			// whether the owning company has a local player, else stays visible.
			if (this.m_originalStop != null && this.m_originalStop.m_mapObject != null)
			{
				((StopObject)this.m_mapObject).m_hudVisible = ((StopObject)this.m_originalStop.m_mapObject).m_hudVisible;
			}
			else if (this.m_owner is CompanyData)
			{
				((StopObject)this.m_mapObject).m_hudVisible = (((CompanyData)this.m_owner).m_localPlayer != null);
			}
			else
			{
				((StopObject)this.m_mapObject).m_hudVisible = true;
			}
		}
		// Fixed-point coordinates are in 1/1024 units, and a full turn is 65536 angle units.
		this.m_mapObject.transform.position = new Vector3((float)this.m_position.x * 0.0009765625f, (float)this.m_position.y * 0.0009765625f, (float)this.m_position.z * 0.0009765625f);
		this.m_mapObject.transform.rotation = Quaternion.AngleAxis((float)this.m_angle * 360f / 65536f, Vector3.up);
		// Marks that the parent was asked to rebuild for this stop; DestroyMapObject uses the flag
		// to ask once more and reset it.
		if (this.m_parent != null && this.m_objectID != 0u && !recursiveCall)
		{
			this.m_platformCreated = true;
			this.m_gameState.AddUpdatedObject(this.m_parent, true);
		}
		base.CreateMapObject(enableCollider, recursiveCall, updateChildren);
	}

	protected override void DestroyMapObject(bool recursiveCall, bool updateChildren)
	{
		if (this.m_parent != null && this.m_objectID == 0u && this.m_platformCreated && !recursiveCall)
		{
			this.m_gameState.AddUpdatedObject(this.m_parent, true);
			this.m_platformCreated = false;
		}
		base.DestroyMapObject(recursiveCall, updateChildren);
	}

	/// <summary>
	/// Returns 0 when there is no usable lane or every type either does not need track or has
	/// track. Track-vehicle types set bit 2 when the lane has neither a tram segment nor a tram
	/// flag, and other types set bit 1. Result is flags minus 1, floored at 0: 2 gives 1 and 3
	/// gives 2.
	/// </summary>
	public int NotAttachedToTrack()
	{
		RoadData roadData = this.m_parent as RoadData;
		int laneIndex = this.m_laneIndex;
		if (roadData == null || this.m_laneIndex == -1)
		{
			return 0;
		}
		RoadLane[] lanes = roadData.m_lanes;
		if (lanes == null || this.m_laneIndex >= lanes.Length)
		{
			return 0;
		}
		int flags = 0;
		VehicleTypeObject[] types = this.m_prefabObject.m_types;
		foreach (VehicleTypeObject vehicleTypeObject in types)
		{
			if (vehicleTypeObject.m_trackVehicle)
			{
				// A parking lane at the outer edge of a side with at least two lanes is swapped
				// for its inner neighbour. The swap persists for later types in the loop.
				if ((lanes[laneIndex].m_typeMask & RoadLane.Parking) != 0 && laneIndex == 0 && roadData.m_type.m_laneCountA >= 2)
				{
					laneIndex++;
				}
				else if ((lanes[laneIndex].m_typeMask & RoadLane.Parking) != 0 && laneIndex == roadData.m_type.m_laneCountA + roadData.m_type.m_laneCountB - 1 && roadData.m_type.m_laneCountB >= 2)
				{
					laneIndex--;
				}
				if (lanes[laneIndex].m_tramSegment == null && (lanes[laneIndex].m_typeMask & RoadLane.Trams) == 0)
				{
					flags |= 2;
				}
			}
			else
			{
				flags |= 1;
			}
		}
		return Mathf.Max(0, flags - 1);
	}

	/// <summary>
	/// Parking lanes at the outer edge of a side with at least two lanes use the inner neighbour
	/// lane, with the position converted to that lane's length. Other lanes use their own tram
	/// segment, and an unattached stop gets null.
	/// </summary>
	public RoadPathSegment GetTramStopSegment(RoadData road, bool enter, out int laneIndex, out int lanePos)
	{
		if (this.m_laneIndex != -1)
		{
			if ((road.m_lanes[this.m_laneIndex].m_typeMask & RoadLane.Parking) != 0 && this.m_laneIndex == 0 && road.m_type.m_laneCountA >= 2)
			{
				laneIndex = this.m_laneIndex + 1;
				lanePos = VehicleData.TransferSegmentPos(this.m_lanePosition, road.m_lanes[this.m_laneIndex], road.m_lanes[laneIndex]);
				return road.m_lanes[laneIndex].m_tramSegment;
			}
			if ((road.m_lanes[this.m_laneIndex].m_typeMask & RoadLane.Parking) != 0 && this.m_laneIndex == road.m_type.m_laneCountA + road.m_type.m_laneCountB - 1 && road.m_type.m_laneCountB >= 2)
			{
				laneIndex = this.m_laneIndex - 1;
				lanePos = VehicleData.TransferSegmentPos(this.m_lanePosition, road.m_lanes[this.m_laneIndex], road.m_lanes[laneIndex]);
				return road.m_lanes[laneIndex].m_tramSegment;
			}
			laneIndex = this.m_laneIndex;
			lanePos = this.m_lanePosition;
			return road.m_lanes[laneIndex].m_tramSegment;
		}
		laneIndex = this.m_laneIndex;
		lanePos = this.m_lanePosition;
		return null;
	}

	/// <summary>
	/// Same edge-parking rule as GetTramStopSegment, but the returned index and position stay on
	/// the stop's own lane; only the segment comes from the neighbour.
	/// </summary>
	public RoadPathSegment GetTrolleyStopSegment(RoadData road, bool enter, out int laneIndex, out int lanePos)
	{
		if (this.m_laneIndex != -1)
		{
			if ((road.m_lanes[this.m_laneIndex].m_typeMask & RoadLane.Parking) != 0 && this.m_laneIndex == 0 && road.m_type.m_laneCountA >= 2)
			{
				laneIndex = this.m_laneIndex;
				lanePos = this.m_lanePosition;
				return road.m_lanes[this.m_laneIndex + 1].m_trolleySegment;
			}
			if ((road.m_lanes[this.m_laneIndex].m_typeMask & RoadLane.Parking) != 0 && this.m_laneIndex == road.m_type.m_laneCountA + road.m_type.m_laneCountB - 1 && road.m_type.m_laneCountB >= 2)
			{
				laneIndex = this.m_laneIndex;
				lanePos = this.m_lanePosition;
				return road.m_lanes[this.m_laneIndex - 1].m_trolleySegment;
			}
			laneIndex = this.m_laneIndex;
			lanePos = this.m_lanePosition;
			return road.m_lanes[laneIndex].m_trolleySegment;
		}
		laneIndex = this.m_laneIndex;
		lanePos = this.m_lanePosition;
		return null;
	}

	/// <summary>
	/// Side A lanes wait on the second-to-last lane and side B lanes on the last. For example, with
	/// 2+2 lanes and 6 lanes in total, index 1 maps to 4 and index 3 to 5. Other indices, including
	/// -1, are returned unchanged.
	/// </summary>
	public int GetWaitingLaneIndex()
	{
		if (this.m_laneIndex != -1)
		{
			RoadData roadData = (RoadData)this.m_parent;
			if (this.m_laneIndex < roadData.m_type.m_laneCountA)
			{
				return roadData.m_lanes.Length - 2;
			}
			if (this.m_laneIndex < roadData.m_type.m_laneCountA + roadData.m_type.m_laneCountB)
			{
				return roadData.m_lanes.Length - 1;
			}
		}
		return this.m_laneIndex;
	}

	/// <summary>
	/// A flag stays in the result only when every vehicle type requires it. Any type that does not
	/// sets it in the excluded mask, and an empty type list gives 0.
	/// </summary>
	public int GetLaneFlags()
	{
		int required = 0;
		int excluded = 0;
		for (int i = 0; i < this.m_prefabObject.m_types.Length; i++)
		{
			if (this.m_prefabObject.m_types[i].m_stopRoadSide)
			{
				required |= RoadLane.Cars;
			}
			else
			{
				excluded |= RoadLane.Cars;
			}
			if (this.m_prefabObject.m_types[i].m_stopRoadPlatform)
			{
				required |= RoadLane.Platform | RoadLane.Pedestrian;
			}
			else
			{
				excluded |= RoadLane.Platform | RoadLane.Pedestrian;
			}
			if (this.m_prefabObject.m_types[i].m_stopTrackSide)
			{
				required |= RoadLane.Trains;
			}
			else
			{
				excluded |= RoadLane.Trains;
			}
		}
		return required & ~excluded;
	}

	public bool SupportsType(VehicleTypeObject type)
	{
		for (int i = 0; i < this.m_prefabObject.m_types.Length; i++)
		{
			if (this.m_prefabObject.m_types[i] == type)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// True when the two stops share at least one vehicle type.
	/// </summary>
	public bool SupportsType(StopData stop)
	{
		for (int i = 0; i < stop.m_prefabObject.m_types.Length; i++)
		{
			VehicleTypeObject vehicleTypeObject = stop.m_prefabObject.m_types[i];
			for (int j = 0; j < this.m_prefabObject.m_types.Length; j++)
			{
				if (this.m_prefabObject.m_types[j] == vehicleTypeObject)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// True only when every type has left-side doors, including the case of no types.
	/// </summary>
	public bool CanStopLeft()
	{
		for (int i = 0; i < this.m_prefabObject.m_types.Length; i++)
		{
			if (!this.m_prefabObject.m_types[i].m_leftSideDoors)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Picks a random lane position near the stop, within 21504 on track roads or 8192 on others,
	/// clipped to stay clear of the lane ends, and then pushed outward by a 4096 margin.
	/// </summary>
	public int GetRandomPos(ref ulong seed)
	{
		if (this.m_laneIndex != -1)
		{
			RoadData roadData = (RoadData)this.m_parent;
			RoadLane roadLane = roadData.m_lanes[this.m_laneIndex];
			int minPos;
			int maxPos;
			int margin;
			if (roadData.m_type.m_type == RoadType.Type.Track)
			{
				minPos = Mathf.Max(this.m_lanePosition - 21504, 12288);
				maxPos = Mathf.Min(this.m_lanePosition + 21504, roadLane.m_length - 8192 - 4096);
				margin = 4096;
			}
			else
			{
				minPos = Mathf.Max(this.m_lanePosition - 8192, 4096);
				maxPos = Mathf.Min(this.m_lanePosition + 8192, roadLane.m_length - 4096);
				margin = 4096;
			}
			// A window that has collapsed is narrowed to its midpoint. For example, length 6000
			// and position 3000 give min 4096 and max 1904, which become 3000 and 3001.
			if (minPos >= maxPos)
			{
				minPos = (minPos + maxPos >> 1);
				maxPos = minPos + 1;
			}
			int pos = FixedMath.Random(ref seed, minPos, maxPos);
			if (pos < 0)
			{
				pos -= margin;
			}
			else
			{
				pos += margin;
			}
			return pos;
		}
		return 0;
	}

	public void SimulationTick(uint frame)
	{
		// Counters decay by one per tick, floored at zero.
		this.m_annoyedCounter = Mathf.Max(0, this.m_annoyedCounter - 1);
		this.m_angryCounter = Mathf.Max(0, this.m_angryCounter - 1);
	}
}
