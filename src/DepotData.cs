/// <summary>
/// Models a vehicle depot that stores a company's vehicles, counts how many are parked and free,
/// repairs idle ones on each simulation tick, and hands them out and takes them back. Single
/// vehicles (size class below 4) leave one at a time through the public DepartVehicle. Rail cars
/// (size class 4 and up) are chosen by condition and assembled by the private overload into a
/// composite train Vehicle, which sits in m_vehicles until EnterVehicle dissolves it.
/// InsertVehicle, RemoveVehicle, DepartVehicle and EnterVehicle must keep m_freeVehicles and
/// m_totalVehicles in step with each Vehicle's m_entryTime, where -1 means away from the depot. The
/// depot also acts as a road stop and saves itself through both ISerializable and the game's
/// DataSerializer.
/// </summary>
[System.Serializable]
public class DepotData : BuildingData, IStopData
{
	public DepotData()
	{
	}

	/// <summary>
	/// Restores a depot from .NET serialization; it mirrors GetObjectData key by key and reads the
	/// format version from m_gameState once the base constructor has run.
	/// </summary>
	protected DepotData(global::System.Runtime.Serialization.SerializationInfo info, global::System.Runtime.Serialization.StreamingContext context) : base(info, context)
	{
		// A remoting stream carries no nextDepot entry (GetObjectData skips it), so the link is
		// cleared instead of read.
		if (context.State == global::System.Runtime.Serialization.StreamingContextStates.Remoting)
		{
			this.m_nextDepot = null;
		}
		else
		{
			this.m_nextDepot = (DepotData)info.GetValue("nextDepot", typeof(DepotData));
		}
		this.m_name = info.GetString("name");
		this.m_number = info.GetInt32("number");
		this.m_totalVehicles = info.GetInt32("totalVehicles");
		this.m_freeVehicles = info.GetInt32("freeVehicles");
		this.m_nextID = info.GetInt32("nextID");
		this.m_capacity = info.GetInt32("capacity");
		// Data older than this format version has no lineCount key, so m_lineCount keeps its
		// default of 0.
		if (this.m_gameState.m_dataFormatVersion >= 2012050900U)
		{
			this.m_lineCount = info.GetInt32("lineCount");
		}
		this.m_vehicles = (DepotData.Vehicle[])info.GetValue("vehicles", typeof(DepotData.Vehicle[]));
	}

	/// <summary>
	/// Writes the same keys the serialization constructor reads; lineCount is always written, even
	/// though reading it depends on the format version.
	/// </summary>
	public override void GetObjectData(global::System.Runtime.Serialization.SerializationInfo info, global::System.Runtime.Serialization.StreamingContext context)
	{
		base.GetObjectData(info, context);
		if (context.State != global::System.Runtime.Serialization.StreamingContextStates.Remoting)
		{
			info.AddValue("nextDepot", this.m_nextDepot);
		}
		info.AddValue("name", this.m_name);
		info.AddValue("number", this.m_number);
		info.AddValue("totalVehicles", this.m_totalVehicles);
		info.AddValue("freeVehicles", this.m_freeVehicles);
		info.AddValue("nextID", this.m_nextID);
		info.AddValue("capacity", this.m_capacity);
		info.AddValue("vehicles", this.m_vehicles);
		info.AddValue("lineCount", this.m_lineCount);
	}

	/// <summary>
	/// Writes the game's binary format. The field order and integer widths must match Deserialize
	/// exactly: number and nextID use 24 bits, the counters 16 bits.
	/// </summary>
	public override void Serialize(DataSerializer s)
	{
		base.Serialize(s);
		s.WriteUniqueString(this.m_name);
		s.WriteInt24(this.m_number);
		s.WriteInt16(this.m_totalVehicles);
		s.WriteInt16(this.m_freeVehicles);
		s.WriteInt24(this.m_nextID);
		s.WriteInt16(this.m_capacity);
		s.WriteObjectArray<DepotData.Vehicle>(this.m_vehicles);
		s.WriteInt16(this.m_lineCount);
		// A partial write sends the original depot only by object ID. The object itself is
		// embedded only when that ID is 0, so the receiver can rebuild it; the next-depot link is
		// not sent at all.
		if (s.partial)
		{
			s.WriteUInt24((this.m_originalDepot != null) ? this.m_originalDepot.m_objectID : 0U);
			s.WriteObject((this.m_originalDepot != null && this.m_originalDepot.m_objectID == 0U) ? this.m_originalDepot : null);
		}
		else
		{
			s.WriteObject(this.m_originalDepot);
			s.WriteObject(this.m_nextDepot);
		}
	}

	/// <summary>
	/// Reads fields in the order Serialize writes them. The original-depot data exists only from
	/// format version 2012121101 onward, so older streams leave m_originalDepot unset.
	/// </summary>
	public override void Deserialize(DataSerializer s)
	{
		base.Deserialize(s);
		this.m_name = s.ReadUniqueString();
		this.m_number = s.ReadInt24();
		this.m_totalVehicles = s.ReadInt16();
		this.m_freeVehicles = s.ReadInt16();
		this.m_nextID = s.ReadInt24();
		this.m_capacity = s.ReadInt16();
		this.m_vehicles = s.ReadObjectArray<DepotData.Vehicle>();
		this.m_lineCount = s.ReadInt16();
		if (s.partial)
		{
			if (s.dataFormatVersion >= 2012121101U)
			{
				uint originalDepotID = s.ReadUInt24();
				this.m_originalDepot = (DepotData)s.ReadObject();
				// A nonzero ID replaces the embedded object with the receiver's own instance. If
				// no depot with that ID exists, m_objectID is set to uint.MaxValue and the action
				// is logged as conflicting.
				if (originalDepotID != 0U)
				{
					this.m_originalDepot = (this.m_gameState.m_objectManager.GetObject(originalDepotID) as DepotData);
					if (this.m_originalDepot == null)
					{
						this.m_objectID = uint.MaxValue;
						AllaNia.Log(LogLevel.Network, "Conflicting action: originalDepotID not found!");
					}
				}
			}
			// A partial stream carries no next-depot link.
			this.m_nextDepot = null;
		}
		else
		{
			if (s.dataFormatVersion >= 2012121101U)
			{
				this.m_originalDepot = (DepotData)s.ReadObject();
			}
			this.m_nextDepot = (DepotData)s.ReadObject();
		}
	}

	public override void AfterDeserialize(DataSerializer s)
	{
		base.AfterDeserialize(s);
	}

	/// <summary>
	/// Builds the localized display name from the prefab's vehicle-type label and m_number, adding
	/// m_name as a third format argument when one is set. The prefab object is cast to DepotObject.
	/// </summary>
	public override string GetName()
	{
		if (this.m_name != null)
		{
			string format = Locale.Get("GUI_DEPOT_PATTERN_TYPE_NAME");
			string arg = Locale.Get("GUI_ITEM_" + ((DepotObject)this.m_prefabObject).m_type.m_id);
			return string.Format(format, arg, this.m_number, this.m_name);
		}
		string format2 = Locale.Get("GUI_DEPOT_PATTERN_TYPE");
		string arg2 = Locale.Get("GUI_ITEM_" + ((DepotObject)this.m_prefabObject).m_type.m_id);
		return string.Format(format2, arg2, this.m_number);
	}

	public override void UpdateMinimap(MinimapRenderer minimap, bool remove)
	{
		// A depot whose map object hides its HUD is drawn as removed, so its minimap quad becomes
		// transparent.
		if (this.m_mapObject != null && !((DepotObject)this.m_mapObject).m_hudVisible)
		{
			remove = true;
		}
		// The quad is a square centred on the depot, 2 × 24576 position units on a side, with
		// corners listed in order around the square.
		FixedVector2D p = new FixedVector2D(this.m_position.x - 24576, this.m_position.z - 24576);
		FixedVector2D p2 = new FixedVector2D(this.m_position.x - 24576, this.m_position.z + 24576);
		FixedVector2D p3 = new FixedVector2D(this.m_position.x + 24576, this.m_position.z + 24576);
		FixedVector2D p4 = new FixedVector2D(this.m_position.x + 24576, this.m_position.z - 24576);
		global::UnityEngine.Color color = new global::UnityEngine.Color(0f, 0f, 0f, 0f);
		if (!remove)
		{
			color = ((DepotObject)this.m_prefabObject).m_type.m_defaultColor;
		}
		// Quad layer 1 is updated in place, so a removal just repaints the same quad with alpha 0.
		minimap.UpdateQuad(1, (global::UnityEngine.Color32)color, p, p2, p3, p4);
	}

	/// <summary>
	/// Finds the road whose m_placementData is this depot, searching large objects within the
	/// depot's bounds. Returns the last match, or null when none is found.
	/// </summary>
	public RoadData GetRoad()
	{
		RoadData result = null;
		FixedBounds3D bounds = this.m_bounds;
		// The bounds are widened by 4194304 units up and down, so roads above or below the
		// footprint height are still found.
		bounds.minY -= 4194304;
		bounds.maxY += 4194304;
		ObjectData nextObject;
		// GetLargeObjects returns a list threaded through each object's m_tempNext. The loop walks
		// the whole list even after a match, because it clears every link as it goes.
		for (ObjectData objectData = this.m_gameState.m_objectManager.GetLargeObjects(bounds); objectData != null; objectData = nextObject)
		{
			nextObject = objectData.m_tempNext;
			objectData.m_tempNext = null;
			RoadData roadData = objectData as RoadData;
			if (roadData != null && (object)roadData.m_placementData == (object)this)
			{
				result = roadData;
			}
		}
		return result;
	}

	/// <summary>
	/// A depot supplies no door or wait positions for characters, so this always reports false with
	/// zeroed outputs.
	/// </summary>
	public bool GetCharacterPosition(out FixedVector3D doorPosition, out FixedVector3D waitPosition, ref ulong seed)
	{
		doorPosition = new FixedVector3D();
		waitPosition = new FixedVector3D();
		return false;
	}

	public void UpdateTeleportPosition(RoadData parent, FixedVector3D position, int angle)
	{
	}

	public int GetQuickPosition()
	{
		return 0;
	}

	/// <summary>
	/// Picks the road position for a vehicle entering or leaving. The comparison parses as (start
	/// junction has more than one road) == enter. When true, the result is the last position of the
	/// road at 2^15 positions per segment (3 segments give 98303); otherwise it is 0.
	/// </summary>
	public int GetSegmentPosition(RoadData road, bool enter)
	{
		if (road == null)
		{
			return 0;
		}
		if (road.m_startJunction.m_roads.Length > 1 == enter)
		{
			return (road.m_segments.Length << 15) - 1;
		}
		return 0;
	}

	/// <summary>
	/// Under the same junction test as GetSegmentPosition, picks the last lane of the A side
	/// (m_laneCountA - 1) or the first lane after it (m_laneCountA). For example, with two A lanes
	/// that is lane 1 or lane 2.
	/// </summary>
	public int GetLaneIndex(RoadData road, bool enter)
	{
		if (road == null)
		{
			return 0;
		}
		if (road.m_startJunction.m_roads.Length > 1 == enter)
		{
			return road.m_type.m_laneCountA - 1;
		}
		return road.m_type.m_laneCountA;
	}

	/// <summary>
	/// Uses the same lane choice as GetLaneIndex. Entering vehicles go to the lane's last position
	/// (length - 1); leaving vehicles start at 0.
	/// </summary>
	public int GetLanePosition(RoadData road, bool enter)
	{
		if (road == null)
		{
			return 0;
		}
		if (road.m_startJunction.m_roads.Length > 1 == enter)
		{
			return enter ? (road.m_lanes[road.m_type.m_laneCountA - 1].m_length - 1) : 0;
		}
		return enter ? (road.m_lanes[road.m_type.m_laneCountA].m_length - 1) : 0;
	}

	/// <summary>
	/// Returns the integer mean of the vehicle prefabs' quality, or 50 for an empty depot. For
	/// example, prefabs rated 60 and 75 give 67.
	/// </summary>
	public int GetQuality()
	{
		if (this.m_vehicles != null && this.m_vehicles.Length != 0)
		{
			int qualitySum = 0;
			for (int i = 0; i < this.m_vehicles.Length; i++)
			{
				DepotData.Vehicle vehicle = this.m_vehicles[i];
				qualitySum += vehicle.m_prefab.GetQuality();
			}
			return qualitySum / this.m_vehicles.Length;
		}
		return 50;
	}

	public int GetLineCount()
	{
		return this.m_lineCount;
	}

	public bool CanStopHere()
	{
		return true;
	}

	/// <summary>
	/// The out values are assigned before the checks, so callers get a lane index and position even
	/// when no segment is returned. Indexes at or past the road's lane count yield null.
	/// </summary>
	public RoadPathSegment GetTramStopSegment(RoadData road, bool enter, out int laneIndex, out int lanePos)
	{
		laneIndex = this.GetLaneIndex(road, enter);
		lanePos = this.GetLanePosition(road, enter);
		if (road == null || road.m_lanes == null || road.m_lanes.Length <= laneIndex)
		{
			return null;
		}
		return road.m_lanes[laneIndex].m_tramSegment;
	}

	public RoadPathSegment GetTrolleyStopSegment(RoadData road, bool enter, out int laneIndex, out int lanePos)
	{
		laneIndex = this.GetLaneIndex(road, enter);
		lanePos = this.GetLanePosition(road, enter);
		if (road == null || road.m_lanes == null || road.m_lanes.Length <= laneIndex)
		{
			return null;
		}
		return road.m_lanes[laneIndex].m_trolleySegment;
	}

	/// <summary>
	/// Only lines with a nonzero object ID change m_lineCount. AddToLine applies the same rule, so
	/// the two stay balanced.
	/// </summary>
	public void RemoveFromLine(LineData.Stop lineStop)
	{
		if (lineStop.m_line.m_objectID != 0U)
		{
			this.m_lineCount--;
		}
	}

	public void AddToLine(LineData.Stop lineStop)
	{
		if (lineStop.m_line.m_objectID != 0U)
		{
			this.m_lineCount++;
		}
	}

	/// <summary>
	/// Registers the depot with the transport manager. For a company owner, the HUD is shown only
	/// when that company has a local player.
	/// </summary>
	public override void OnAddToSimulation(uint id)
	{
		base.OnAddToSimulation(id);
		this.m_gameState.m_transportManager.AddDepot(this);
		if (this.m_mapObject != null && this.m_owner is CompanyData)
		{
			((DepotObject)this.m_mapObject).m_hudVisible = (((CompanyData)this.m_owner).m_localPlayer != null);
		}
	}

	/// <summary>
	/// Unregisters from the transport manager before the base class tears down the rest.
	/// </summary>
	public override void OnRemoveFromSimulation()
	{
		this.m_gameState.m_transportManager.RemoveDepot(this);
		base.OnRemoveFromSimulation();
	}

	protected override bool CanCombineLODs()
	{
		return false;
	}

	/// <summary>
	/// Each tick repairs every vehicle that has no line vehicle. The repair rate grows with the
	/// owning company's maintenance wage and shrinks as the city economy rises. Each vehicle then
	/// loses a share of its current condition.
	/// </summary>
	public override void SimulationTick(uint frame, ref ulong seed)
	{
		base.SimulationTick(frame, ref seed);
		if (this.m_vehicles != null)
		{
			CompanyData companyData = (CompanyData)this.m_owner;
			// The divisor ranges over 600..1600: 1100 plus the economy value divided by four,
			// clamped to ±500. A higher economy makes the same wage worth less.
			long wageDivisor = 1100L + (long)global::UnityEngine.Mathf.Clamp(this.m_gameState.m_cityManager.m_economyData.m_economy >> 2, -500, 500);
			// For example, a wage of 1100 at economy 0 gives a wageLevel of 100. A wage of 0 gives
			// wageLevel 0, and the curve below then yields exactly 0.
			long wageLevel = companyData.m_maintenanceWage * 100L / wageDivisor;
			// Saturating curve: near zero for low wages and approaching 1677722 as wage rises;
			// e.g. wageLevel = 100 gives 1677722 - 16777220000/60000 ≈ 1398103.
			long repairRate = 1677722L - 16777220000L / (5L * wageLevel * wageLevel + 10000L);
			VehicleTypeObject type = ((DepotObject)this.m_prefabObject).m_type;
			// The type's depot speed rule scales the rate as a rounded percentage. A nonzero rate
			// never rounds down to 0, but a zero rate (no wage) stays 0.
			if (type != null && repairRate != 0L)
			{
				repairRate = (repairRate * type.m_depotSpeedRule + 50L) / 100L;
				if (repairRate == 0L)
				{
					repairRate = 1L;
				}
			}
			for (int i = 0; i < this.m_vehicles.Length; i++)
			{
				DepotData.Vehicle vehicle = this.m_vehicles[i];
				if (vehicle.m_lineVehicle == null)
				{
					// The maintenance requirement is divided by 8 and added to a base of 500, so
					// heavier-maintenance vehicles repair more slowly.
					int maintenanceLoad = 500 + (vehicle.m_prefab.GetMaintenanceRequirement() >> 3);
					// Daily repair amount scales with the wage factor repairRate and inversely with the
					// vehicle's maintenance requirement (maintenanceLoad is at least 500), shifted down by
					// 2^15.
					int repair = (int)(repairRate * 102400000L / (long)maintenanceLoad >> 15);
					// Wear is condition / 1024 per tick, but the net change never drops below
					// -(condition / 131072). Example at full condition 2^30: a repair of 8738143
					// nets +7689567, while zero repair loses only 8192.
					repair = global::UnityEngine.Mathf.Max(repair - (vehicle.m_condition >> 10), -(vehicle.m_condition >> 17));
					// 1073741824 (2^30) is full condition, and repairs never exceed it.
					vehicle.m_condition = global::UnityEngine.Mathf.Min(vehicle.m_condition + repair, 1073741824);
				}
			}
		}
	}

	/// <summary>
	/// Returns 0 for an index outside the array.
	/// </summary>
	public long CalculateSellingPrice(int index)
	{
		DepotData.Vehicle[] vehicles = this.m_vehicles;
		if (vehicles != null && vehicles.Length > index && index >= 0)
		{
			// Condition is a fraction of 2^30, so a price of 10000 at condition 2^29 gives 5000.
			// At 100 days old that then halves to 2500.
			long price = vehicles[index].m_prefab.GetPrice() * (long)vehicles[index].m_condition >> 30;
			// Age in whole days; e.g. 100 days old halves the value.
			long ageDays = (this.m_gameState.m_simulationTime.Ticks - vehicles[index].m_purchaseTime) / System.TimeSpan.TicksPerDay;
			price = price * 100L / (100L + ageDays);
			return price;
		}
		return 0L;
	}

	/// <summary>
	/// Inserts a vehicle at index, or appends when index is -1. It builds a new one at full
	/// condition, parked now, when vehicle is null; otherwise it attaches the given one to this
	/// depot. The depot's monitor is held throughout.
	/// </summary>
	public void InsertVehicle(int index, VehicleObject prefab, DepotData.Vehicle vehicle, int id, int number)
	{
		// TryEnter is retried with the game's timeout until the lock is obtained, so this can
		// block indefinitely.
		while (!global::System.Threading.Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			if (vehicle == null)
			{
				vehicle = new DepotData.Vehicle(this, prefab, id, number, null);
			}
			else
			{
				vehicle.m_depot = this;
			}
			if (this.m_vehicles != null)
			{
				if (index == -1)
				{
					index = this.m_vehicles.Length;
				}
				// The array is rebuilt one slot larger, with the new vehicle at index and later
				// entries shifted up by one.
				DepotData.Vehicle[] vehicles = new DepotData.Vehicle[this.m_vehicles.Length + 1];
				for (int i = 0; i < index; i++)
				{
					vehicles[i] = this.m_vehicles[i];
				}
				vehicles[index] = vehicle;
				for (int j = index; j < this.m_vehicles.Length; j++)
				{
					vehicles[j + 1] = this.m_vehicles[j];
				}
				this.m_vehicles = vehicles;
			}
			else
			{
				this.m_vehicles = new DepotData.Vehicle[1];
				this.m_vehicles[0] = vehicle;
			}
			// Only size classes numbered 4 or lower count toward the totals. The new vehicle is
			// counted as free because it arrives parked.
			if ((int)vehicle.m_prefab.m_sizeClass <= 4)
			{
				this.m_freeVehicles++;
				this.m_totalVehicles++;
			}
			// m_nextID follows the ID just inserted, even if a larger ID already exists.
			this.m_nextID = id + 1;
			this.m_outOfVehicles = 0;
		}
		finally
		{
			global::System.Threading.Monitor.Exit(this);
		}
	}

	/// <summary>
	/// Linear search by m_id under the depot lock; returns -1 when absent. The early return still
	/// releases the lock through finally.
	/// </summary>
	public int GetVehicleIndex(int id)
	{
		while (!global::System.Threading.Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}
		int result;
		try
		{
			for (int i = 0; i < this.m_vehicles.Length; i++)
			{
				if (this.m_vehicles[i].m_id == id)
				{
					return i;
				}
			}
			result = -1;
		}
		finally
		{
			global::System.Threading.Monitor.Exit(this);
		}
		return result;
	}

	/// <summary>
	/// Removes and returns the vehicle at index, detaching it from any line and correcting the
	/// depot counters. An invalid index throws, and the lock is released by finally.
	/// </summary>
	public DepotData.Vehicle RemoveVehicle(int index)
	{
		while (!global::System.Threading.Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}
		DepotData.Vehicle result;
		try
		{
			DepotData.Vehicle vehicle = this.m_vehicles[index];
			DepotData.Vehicle[] vehicles = new DepotData.Vehicle[this.m_vehicles.Length - 1];
			for (int i = 0; i < index; i++)
			{
				vehicles[i] = this.m_vehicles[i];
			}
			for (int j = index + 1; j < this.m_vehicles.Length; j++)
			{
				vehicles[j - 1] = this.m_vehicles[j];
			}
			this.m_vehicles = vehicles;
			// If the vehicle is on a line, its line vehicle is removed from the line's list. When
			// that line vehicle was built on a different depot vehicle, such as an assembled train
			// containing this car, EnterVehicle returns the train so its other cars become free
			// again.
			if (vehicle.m_lineVehicle != null)
			{
				DepotData.Vehicle depotVehicle = vehicle.m_lineVehicle.m_depotVehicle;
				LineData line = vehicle.m_lineVehicle.m_line;
				if (line.m_vehicles != null)
				{
					for (int k = 0; k < line.m_vehicles.Length; k++)
					{
						if (line.m_vehicles[k] == vehicle.m_lineVehicle)
						{
							line.RemoveVehicle(k);
							break;
						}
					}
				}
				vehicle.m_lineVehicle = null;
				if (depotVehicle != vehicle)
				{
					this.EnterVehicle(depotVehicle);
				}
			}
			// This runs after EnterVehicle on purpose. If the removed car belonged to the returned
			// train, EnterVehicle has just stamped it as parked and counted it as free, and this
			// step takes it back out.
			if (vehicle.m_entryTime != -1L)
			{
				vehicle.m_entryTime = -1L;
				if ((int)vehicle.m_prefab.m_sizeClass <= 4)
				{
					this.m_freeVehicles--;
				}
			}
			if ((int)vehicle.m_prefab.m_sizeClass <= 4)
			{
				this.m_totalVehicles--;
			}
			// Any vehicle removal clears the too-many-vehicles flag.
			this.m_tooManyVehicles = false;
			result = vehicle;
		}
		finally
		{
			global::System.Threading.Monitor.Exit(this);
		}
		return result;
	}

	/// <summary>
	/// Assembles a train from parked rail cars. trainConfiguration packs up to 16 two-bit slots,
	/// lowest bits first: 1 is a control car, 2 a power car, 3 a trailer and 0 an empty slot. In
	/// test mode it only reports the best control car when the full set is available and changes
	/// nothing.
	/// </summary>
	private DepotData.Vehicle DepartVehicle(uint trainConfiguration, bool test)
	{
		int controlCount = 0;
		int powerCount = 0;
		int trailerCount = 0;
		// All 16 slots are counted here, including any that follow an empty slot.
		for (int i = 0; i < 16; i++)
		{
			uint slot = trainConfiguration >> (i << 1) & 3U;
			if (slot == 1U)
			{
				controlCount++;
			}
			if (slot == 2U)
			{
				powerCount++;
			}
			if (slot == 3U)
			{
				trailerCount++;
			}
		}
		int availableControl = 0;
		int availablePower = 0;
		int availableTrailer = 0;
		DepotData.Vehicle bestControl = null;
		if (this.m_vehicles != null)
		{
			for (int j = 0; j < this.m_vehicles.Length; j++)
			{
				DepotData.Vehicle car = this.m_vehicles[j];
				// Only parked cars (entry time not -1) with at least one eighth of full condition
				// (2^27 of 2^30) and a rail size class are usable.
				if (car.m_entryTime != -1L && car.m_condition >= 134217728 && (int)car.m_prefab.m_sizeClass >= 4)
				{
					if (car.m_prefab.m_sizeClass == VehicleObject.SizeClass.Control)
					{
						availableControl++;
						// The best control car has the highest condition; ties go to the one
						// parked longest, meaning the earliest entry time.
						if (bestControl == null || car.m_condition > bestControl.m_condition || (car.m_condition == bestControl.m_condition && car.m_entryTime < bestControl.m_entryTime))
						{
							bestControl = car;
						}
					}
					else if (car.m_prefab.m_sizeClass == VehicleObject.SizeClass.Power)
					{
						availablePower++;
					}
					else
					{
						availableTrailer++;
					}
				}
			}
		}
		if (availableControl < controlCount || availablePower < powerCount || availableTrailer < trailerCount)
		{
			// A short configuration fails outright in test mode or without at least one control
			// and one power car. Otherwise the train is shortened and m_outOfVehicles records 2
			// for missing power or 3 for missing trailers.
			if (test || availableControl < 1 || availablePower < 1)
			{
				return null;
			}
			if (availablePower < powerCount)
			{
				this.m_outOfVehicles = 2;
			}
			else if (availableTrailer < trailerCount)
			{
				this.m_outOfVehicles = 3;
			}
			powerCount = global::UnityEngine.Mathf.Min(powerCount, availablePower);
			// Trailers are limited to twice the power cars minus the control cars. For example, 2
			// control and 1 power car allow 0 trailers even when 5 are parked.
			trailerCount = global::UnityEngine.Mathf.Min(trailerCount, global::UnityEngine.Mathf.Min(availableTrailer, powerCount * 2 - controlCount));
		}
		else
		{
			if (test)
			{
				return bestControl;
			}
			this.m_outOfVehicles = 0;
		}
		// The array is split into slices of control, power and trailer cars. Control count is not
		// reduced, so a shortage of control cars leaves null slots and fails below.
		DepotData.Vehicle[] cars = new DepotData.Vehicle[controlCount + powerCount + trailerCount];
		if (this.m_vehicles != null)
		{
			for (int k = 0; k < this.m_vehicles.Length; k++)
			{
				DepotData.Vehicle car = this.m_vehicles[k];
				if (car.m_entryTime != -1L && car.m_condition >= 134217728 && (int)car.m_prefab.m_sizeClass >= 4)
				{
					int sliceStart;
					int sliceLength;
					if (car.m_prefab.m_sizeClass == VehicleObject.SizeClass.Control)
					{
						sliceStart = 0;
						sliceLength = controlCount;
					}
					else if (car.m_prefab.m_sizeClass == VehicleObject.SizeClass.Power)
					{
						sliceStart = controlCount;
						sliceLength = powerCount;
					}
					else
					{
						sliceStart = controlCount + powerCount;
						sliceLength = trailerCount;
					}
					// Insertion into the slice keeps it sorted best first. A better car takes a
					// slot and the displaced car moves on to compete for the next one, so each
					// slice ends with its top N cars.
					for (int l = 0; l < sliceLength; l++)
					{
						if (car == null)
						{
							break;
						}
						if (cars[sliceStart + l] == null || car.m_condition > cars[sliceStart + l].m_condition || (car.m_condition == cars[sliceStart + l].m_condition && car.m_entryTime < cars[sliceStart + l].m_entryTime))
						{
							DepotData.Vehicle displaced = cars[sliceStart + l];
							cars[sliceStart + l] = car;
							car = displaced;
						}
					}
				}
			}
		}
		long totalCondition = 0L;
		for (int m = 0; m < cars.Length; m++)
		{
			// Any unfilled slot means the train cannot be built, even in cases where
			// m_outOfVehicles was already set above.
			if (cars[m] == null)
			{
				return null;
			}
			totalCondition += (long)cars[m].m_condition;
		}
		int position = 0;
		// Reorders cars to follow the configuration up to its first empty slot. For each slot, the
		// next car of that class is swapped into place. Slots beyond the trimmed counts are
		// skipped without advancing the position.
		for (int n = 0; n < 16; n++)
		{
			uint slot = trainConfiguration >> (n << 1) & 3U;
			if (slot == 0U)
			{
				break;
			}
			VehicleObject.SizeClass sizeClass = VehicleObject.SizeClass.None;
			if (slot == 1U)
			{
				sizeClass = VehicleObject.SizeClass.Control;
				if (--controlCount < 0)
				{
					continue;
				}
			}
			if (slot == 2U)
			{
				sizeClass = VehicleObject.SizeClass.Power;
				if (--powerCount < 0)
				{
					continue;
				}
			}
			if (slot == 3U)
			{
				sizeClass = VehicleObject.SizeClass.Trailer;
				if (--trailerCount < 0)
				{
					continue;
				}
			}
			for (int j = position; j < cars.Length; j++)
			{
				if (cars[j].m_prefab.m_sizeClass == sizeClass)
				{
					if (j != position)
					{
						DepotData.Vehicle swap = cars[position];
						cars[position] = cars[j];
						cars[j] = swap;
					}
					break;
				}
			}
			position++;
		}
		// The composite train borrows identity and visibility from the first car in configured
		// order. Its condition is the cars' mean, its id is -1 and it is marked as away.
		DepotData.Vehicle train = new DepotData.Vehicle();
		train.m_prefab = cars[0].m_prefab;
		train.m_name = cars[0].m_name;
		train.m_number = cars[0].m_number;
		train.m_purchaseTime = cars[0].m_purchaseTime;
		train.m_totalTransported = 0;
		train.m_transportedToday = 0;
		train.m_cars = cars;
		train.m_condition = (int)(totalCondition / (long)cars.Length);
		train.m_depot = this;
		train.m_entryTime = -1L;
		train.m_hudVisible = cars[0].m_hudVisible;
		train.m_id = -1;
		train.m_initVisible = cars[0].m_initVisible;
		// Every chosen car leaves the depot. Only control cars were counted in m_freeVehicles, so
		// only they decrement it.
		for (int i = 0; i < cars.Length; i++)
		{
			cars[i].m_entryTime = -1L;
			if (cars[i].m_prefab.m_sizeClass == VehicleObject.SizeClass.Control)
			{
				this.m_freeVehicles--;
			}
		}
		while (!global::System.Threading.Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			// The composite train is appended to m_vehicles under the lock. It stays listed there
			// until EnterVehicle removes it.
			DepotData.Vehicle[] vehicles = new DepotData.Vehicle[(this.m_vehicles != null) ? (this.m_vehicles.Length + 1) : 1];
			for (int i = 0; i < vehicles.Length - 1; i++)
			{
				vehicles[i] = this.m_vehicles[i];
			}
			vehicles[vehicles.Length - 1] = train;
			this.m_vehicles = vehicles;
		}
		finally
		{
			global::System.Threading.Monitor.Exit(this);
		}
		this.m_tooManyVehicles = false;
		return train;
	}

	/// <summary>
	/// Compares a vehicle's car count with the wanted count. A configuration wants one car per
	/// two-bit slot up to its highest nonzero slot, so binary 011011 wants 3. Without a
	/// configuration, Small, Medium and Large mean 3, 6 and 9. A wanted count of 0 matches
	/// anything.
	/// </summary>
	public bool SizeClassMatch(DepotData.Vehicle v, VehicleObject.SizeClass preferSize, uint trainConfiguration)
	{
		int wantedCars = 0;
		if (trainConfiguration != 0U)
		{
			while (trainConfiguration != 0U)
			{
				trainConfiguration >>= 2;
				wantedCars++;
			}
		}
		else if (preferSize == VehicleObject.SizeClass.Small)
		{
			wantedCars = 3;
		}
		else if (preferSize == VehicleObject.SizeClass.Medium)
		{
			wantedCars = 6;
		}
		else if (preferSize == VehicleObject.SizeClass.Large)
		{
			wantedCars = 9;
		}
		int carCount = 0;
		// Assembled trains use their actual car count; single vehicles use the same 3/6/9 mapping
		// for their size class, and other classes count as 0.
		if (v.m_cars == null || v.m_cars.Length == 0)
		{
			if (v.m_prefab.m_sizeClass == VehicleObject.SizeClass.Small)
			{
				carCount = 3;
			}
			else if (v.m_prefab.m_sizeClass == VehicleObject.SizeClass.Medium)
			{
				carCount = 6;
			}
			else if (v.m_prefab.m_sizeClass == VehicleObject.SizeClass.Large)
			{
				carCount = 9;
			}
		}
		else
		{
			carCount = v.m_cars.Length;
		}
		return carCount == wantedCars || wantedCars == 0;
	}

	/// <summary>
	/// Hands out a vehicle, or only checks for one when test is true. It first tries to assemble a
	/// train for a nonzero configuration, then falls back to parked single vehicles, with the metro
	/// fallback last. Outside test mode the chosen vehicle is marked as away and the shortage flag
	/// is updated.
	/// </summary>
	public DepotData.Vehicle DepartVehicle(VehicleObject.SizeClass preferSize, uint trainConfiguration, bool test)
	{
		DepotData.Vehicle vehicle = null;
		if (trainConfiguration != 0U)
		{
			vehicle = this.DepartVehicle(trainConfiguration, test);
			if (vehicle != null)
			{
				return vehicle;
			}
			// After a failed train assembly, any single vehicle qualifies regardless of size.
			preferSize = VehicleObject.SizeClass.None;
		}
		// With no free vehicles it returns early, before the metro fallback is tried.
		if (this.m_vehicles == null || this.m_freeVehicles == 0)
		{
			if (!test)
			{
				this.m_outOfVehicles = 1;
			}
			return null;
		}
		for (int i = 0; i < this.m_vehicles.Length; i++)
		{
			DepotData.Vehicle candidate = this.m_vehicles[i];
			// Candidates are parked single vehicles (size class below 4) with at least one eighth
			// of full condition.
			if (candidate.m_entryTime != -1L && candidate.m_condition >= 134217728 && (int)candidate.m_prefab.m_sizeClass < 4)
			{
				int sizeDifference = (preferSize == VehicleObject.SizeClass.None) ? 0 : global::UnityEngine.Mathf.Abs((int)candidate.m_prefab.m_sizeClass - (int)preferSize);
				// In test mode only exact-size matches count. Otherwise the closest size wins,
				// then higher condition, then the longest-parked vehicle.
				if (!test || sizeDifference == 0)
				{
					if (vehicle == null)
					{
						vehicle = candidate;
					}
					else
					{
						int relativeDifference = sizeDifference - ((preferSize == VehicleObject.SizeClass.None) ? 0 : global::UnityEngine.Mathf.Abs((int)vehicle.m_prefab.m_sizeClass - (int)preferSize));
						if (relativeDifference < 0)
						{
							vehicle = candidate;
						}
						else if (relativeDifference == 0)
						{
							if (candidate.m_condition > vehicle.m_condition)
							{
								vehicle = candidate;
							}
							else if (candidate.m_condition == vehicle.m_condition && candidate.m_entryTime < vehicle.m_entryTime)
							{
								vehicle = candidate;
							}
						}
					}
				}
			}
		}
		// Metro depots with no suitable single vehicle try one of three fixed train
		// configurations, picked by the preferred size.
		if (trainConfiguration == 0U && vehicle == null && ((DepotObject)this.m_prefabObject).m_type.m_id == "metro")
		{
			if (preferSize == VehicleObject.SizeClass.Large)
			{
				vehicle = this.DepartVehicle(245497U, test);
			}
			else if (preferSize == VehicleObject.SizeClass.Small)
			{
				vehicle = this.DepartVehicle(57U, test);
			}
			else
			{
				vehicle = this.DepartVehicle(3833U, test);
			}
			if (vehicle != null)
			{
				return vehicle;
			}
		}
		if (!test)
		{
			if (vehicle != null)
			{
				this.m_freeVehicles--;
				vehicle.m_entryTime = -1L;
			}
			// m_outOfVehicles becomes 0 when a vehicle left and 1 when none could.
			this.m_outOfVehicles = ((vehicle != null) ? 0 : 1);
			if (vehicle != null)
			{
				this.m_tooManyVehicles = false;
			}
		}
		return vehicle;
	}

	/// <summary>
	/// Returns a vehicle to the depot. A composite train is removed from m_vehicles, and each of
	/// its cars is marked parked now and detached from its line; control cars become free again. A
	/// single vehicle is stamped and counted as free.
	/// </summary>
	public void EnterVehicle(DepotData.Vehicle vehicle)
	{
		if (vehicle.m_cars != null && vehicle.m_cars.Length != 0)
		{
			if (this.m_vehicles != null)
			{
				// The copy is one slot shorter. If the train is not in the list, the copy stops
				// once full and is discarded, leaving m_vehicles unchanged.
				DepotData.Vehicle[] remaining = new DepotData.Vehicle[this.m_vehicles.Length - 1];
				int count = 0;
				bool found = false;
				for (int i = 0; i < this.m_vehicles.Length; i++)
				{
					if (this.m_vehicles[i] != vehicle)
					{
						if (count == remaining.Length)
						{
							break;
						}
						remaining[count++] = this.m_vehicles[i];
					}
					else
					{
						found = true;
					}
				}
				if (found)
				{
					this.m_vehicles = remaining;
				}
			}
			this.m_outOfVehicles = 0;
			this.m_tooManyVehicles = false;
			for (int j = 0; j < vehicle.m_cars.Length; j++)
			{
				vehicle.m_cars[j].m_lineVehicle = null;
				vehicle.m_cars[j].m_entryTime = this.m_gameState.m_simulationTime.Ticks;
				if (vehicle.m_cars[j].m_prefab.m_sizeClass == VehicleObject.SizeClass.Control)
				{
					this.m_freeVehicles++;
				}
			}
			vehicle.m_entryTime = this.m_gameState.m_simulationTime.Ticks;
			vehicle.m_lineVehicle = null;
			return;
		}
		this.m_outOfVehicles = 0;
		this.m_tooManyVehicles = false;
		vehicle.m_entryTime = this.m_gameState.m_simulationTime.Ticks;
		vehicle.m_lineVehicle = null;
		this.m_freeVehicles++;
	}

	/// <summary>
	/// HUD visibility is set only when a map object is first created; a recreation keeps the
	/// current value. Company-owned depots show it only for a company with a local player, and
	/// others always show it.
	/// </summary>
	protected override void CreateMapObject(bool enableCollider, bool recursiveCall, bool updateChildren)
	{
		bool isNewMapObject = this.m_mapObject == null;
		base.CreateMapObject(enableCollider, recursiveCall, updateChildren);
		if (this.m_mapObject != null && isNewMapObject)
		{
			if (this.m_owner is CompanyData)
			{
				((DepotObject)this.m_mapObject).m_hudVisible = (((CompanyData)this.m_owner).m_localPlayer != null);
				return;
			}
			((DepotObject)this.m_mapObject).m_hudVisible = true;
		}
	}

	public int m_number;

	/// <summary>
	/// Count of vehicles with size class 4 or lower, maintained by InsertVehicle and RemoveVehicle.
	/// </summary>
	public int m_totalVehicles;

	/// <summary>
	/// Parked vehicles of those classes. Train departure and return adjust it only for control
	/// cars.
	/// </summary>
	public int m_freeVehicles;

	public int m_nextID;

	public int m_capacity;

	public int m_lineCount;

	/// <summary>
	/// Marked NonSerialized but saved explicitly by both GetObjectData and Serialize, as are the
	/// other NonSerialized fields here.
	/// </summary>
	[global::System.NonSerialized]
	public string m_name;

	[global::System.NonSerialized]
	public DepotData.Vehicle[] m_vehicles;

	[global::System.NonSerialized]
	public DepotData m_originalDepot;

	[global::System.NonSerialized]
	public DepotData m_nextDepot;

	/// <summary>
	/// Shortage state: 0 when vehicles were available, 1 when no vehicle could leave, 2 when power
	/// cars were short, and 3 when trailers were short.
	/// </summary>
	public int m_outOfVehicles;

	public bool m_tooManyVehicles;

	[global::System.Serializable]
	public class Vehicle : global::System.Runtime.Serialization.ISerializable, IDataContainer
	{
		public Vehicle()
		{
		}

		public Vehicle(DepotData depot, VehicleObject prefab, int id, int number, string name)
		{
			this.m_depot = depot;
			this.m_prefab = prefab;
			this.m_purchaseTime = depot.m_gameState.m_simulationTime.Ticks;
			this.m_entryTime = depot.m_gameState.m_simulationTime.Ticks;
			this.m_condition = 1073741824;
			this.m_id = id;
			this.m_number = number;
			this.m_name = name;
			this.m_hudVisible = false;
			this.m_initVisible = true;
		}

		/// <summary>
		/// Expects the streaming context to carry a PlayerBase, whose game state supplies the
		/// format version. The prefab is looked up by its stored ID.
		/// </summary>
		protected Vehicle(global::System.Runtime.Serialization.SerializationInfo info, global::System.Runtime.Serialization.StreamingContext context)
		{
			GameState gameState = ((PlayerBase)context.Context).m_gameState;
			this.m_prefab = DataStoreManager.GetVehicleInfo(info.GetString("prefabID"));
			this.m_depot = (DepotData)info.GetValue("depot", typeof(DepotData));
			this.m_lineVehicle = (LineData.Vehicle)info.GetValue("lineVehicle", typeof(LineData.Vehicle));
			this.m_purchaseTime = info.GetInt64("purchaseTime");
			this.m_entryTime = info.GetInt64("entryTime");
			this.m_condition = info.GetInt32("condition");
			this.m_id = info.GetInt32("id");
			// Fields missing from older data keep their defaults; the visibility flags fall back
			// to hidden HUD and initially visible.
			if (gameState.m_dataFormatVersion >= 2012082000U)
			{
				this.m_number = info.GetInt32("number");
				this.m_name = info.GetString("name");
			}
			if (gameState.m_dataFormatVersion >= 2012110200U)
			{
				this.m_hudVisible = info.GetBoolean("hudVisible");
				this.m_initVisible = info.GetBoolean("initVisible");
				return;
			}
			this.m_hudVisible = false;
			this.m_initVisible = true;
		}

		public void GetObjectData(global::System.Runtime.Serialization.SerializationInfo info, global::System.Runtime.Serialization.StreamingContext context)
		{
			info.AddValue("prefabID", this.m_prefab.m_id);
			info.AddValue("depot", this.m_depot);
			info.AddValue("lineVehicle", this.m_lineVehicle);
			info.AddValue("purchaseTime", this.m_purchaseTime);
			info.AddValue("entryTime", this.m_entryTime);
			info.AddValue("condition", this.m_condition);
			info.AddValue("id", this.m_id);
			info.AddValue("number", this.m_number);
			info.AddValue("name", this.m_name);
			info.AddValue("hudVisible", this.m_hudVisible);
			info.AddValue("initVisible", this.m_initVisible);
		}

		/// <summary>
		/// The field order must match Deserialize. m_cars is non-null only on assembled trains.
		/// </summary>
		public void Serialize(DataSerializer s)
		{
			s.WriteSharedString(this.m_prefab.m_id);
			s.WriteObject(this.m_depot);
			s.WriteObject(this.m_lineVehicle);
			s.WriteLong64(this.m_purchaseTime);
			s.WriteLong64(this.m_entryTime);
			s.WriteInt32(this.m_condition);
			s.WriteInt24(this.m_id);
			s.WriteInt24(this.m_number);
			s.WriteUniqueString(this.m_name);
			s.WriteBool(this.m_hudVisible);
			s.WriteBool(this.m_initVisible);
			s.WriteInt32(this.m_transportedToday);
			s.WriteInt32(this.m_totalTransported);
			s.WriteObjectArray<DepotData.Vehicle>(this.m_cars);
		}

		public void Deserialize(DataSerializer s)
		{
			this.m_prefab = DataStoreManager.GetVehicleInfo(s.ReadSharedString());
			this.m_depot = (DepotData)s.ReadObject();
			this.m_lineVehicle = (LineData.Vehicle)s.ReadObject();
			this.m_purchaseTime = s.ReadLong64();
			this.m_entryTime = s.ReadLong64();
			this.m_condition = s.ReadInt32();
			this.m_id = s.ReadInt24();
			this.m_number = s.ReadInt24();
			this.m_name = s.ReadUniqueString();
			this.m_hudVisible = s.ReadBool();
			this.m_initVisible = s.ReadBool();
			// Older streams lack the transport counts and the car list, leaving them 0 and null.
			if (s.dataFormatVersion >= 2013040800U)
			{
				this.m_transportedToday = s.ReadInt32();
				this.m_totalTransported = s.ReadInt32();
			}
			if (s.dataFormatVersion >= 2013050600U)
			{
				this.m_cars = s.ReadObjectArray<DepotData.Vehicle>();
			}
		}

		public void AfterDeserialize(DataSerializer s)
		{
		}

		/// <summary>
		/// Trains and single vehicles use their vehicle-type id in the locale key, and lone rail
		/// cars use their size-class name. The NAME pattern also takes m_name.
		/// </summary>
		public string GetName()
		{
			string type;
			if ((this.m_cars != null && this.m_cars.Length != 0) || (int)this.m_prefab.m_sizeClass < 4)
			{
				type = this.m_prefab.m_type.m_id;
			}
			else
			{
				type = this.m_prefab.m_sizeClass.ToString();
			}
			if (this.m_name != null)
			{
				string format = Locale.Get("GUI_VEHICLE_PATTERN_NAME_" + type);
				return string.Format(format, this.m_number, this.m_name);
			}
			string format2 = Locale.Get("GUI_VEHICLE_PATTERN_" + type);
			return string.Format(format2, this.m_number);
		}

		[global::System.NonSerialized]
		public DepotData m_depot;

		[global::System.NonSerialized]
		public VehicleObject m_prefab;

		[global::System.NonSerialized]
		public LineData.Vehicle m_lineVehicle;

		public long m_purchaseTime;

		public long m_entryTime;

		public int m_condition;

		public int m_id;

		public int m_number;

		[global::System.NonSerialized]
		public string m_name;

		public bool m_hudVisible;

		public bool m_initVisible;

		public int m_transportedToday;

		public int m_totalTransported;

		/// <summary>
		/// The cars making up an assembled train, in configured order; null for ordinary vehicles.
		/// </summary>
		public DepotData.Vehicle[] m_cars;
	}
}
