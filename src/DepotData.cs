[System.Serializable]
public class DepotData : BuildingData, IStopData
{
	public DepotData()
	{
	}

	protected DepotData(global::System.Runtime.Serialization.SerializationInfo info, global::System.Runtime.Serialization.StreamingContext context) : base(info, context)
	{
		// Remoting streams carry no depot chain link; only file saves store it.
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
		// Older saves have no line count, so it stays at its default.
		if (this.m_gameState.m_dataFormatVersion >= 2012050900U)
		{
			this.m_lineCount = info.GetInt32("lineCount");
		}
		this.m_vehicles = (DepotData.Vehicle[])info.GetValue("vehicles", typeof(DepotData.Vehicle[]));
	}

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
		// Partial writes send the original depot by id, and embed the object only when it has no
		// id yet; the next-depot link is never sent.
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
				uint num = s.ReadUInt24();
				this.m_originalDepot = (DepotData)s.ReadObject();
				// An id that does not resolve marks this object with uint.MaxValue as a
				// conflicting action.
				if (num != 0U)
				{
					this.m_originalDepot = (this.m_gameState.m_objectManager.GetObject(num) as DepotData);
					if (this.m_originalDepot == null)
					{
						this.m_objectID = uint.MaxValue;
						AllaNia.Log(LogLevel.Network, "Conflicting action: originalDepotID not found!");
					}
				}
			}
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
		if (this.m_mapObject != null && !((DepotObject)this.m_mapObject).m_hudVisible)
		{
			remove = true;
		}
		// Draws a square of 24576 units in each direction around the depot; removal repaints it
		// fully transparent.
		FixedVector2D p = new FixedVector2D(this.m_position.x - 24576, this.m_position.z - 24576);
		FixedVector2D p2 = new FixedVector2D(this.m_position.x - 24576, this.m_position.z + 24576);
		FixedVector2D p3 = new FixedVector2D(this.m_position.x + 24576, this.m_position.z + 24576);
		FixedVector2D p4 = new FixedVector2D(this.m_position.x + 24576, this.m_position.z - 24576);
		global::UnityEngine.Color black = new global::UnityEngine.Color(0f, 0f, 0f, 0f);
		if (!remove)
		{
			black = ((DepotObject)this.m_prefabObject).m_type.m_defaultColor;
		}
		minimap.UpdateQuad(1, (global::UnityEngine.Color32)black, p, p2, p3, p4);
	}

	public RoadData GetRoad()
	{
		RoadData result = null;
		FixedBounds3D b = this.m_bounds;
		// Widens the bounds vertically so roads above or below the depot are found.
		b.minY -= 4194304;
		b.maxY += 4194304;
		ObjectData nextObject;
		for (ObjectData objectData = this.m_gameState.m_objectManager.GetLargeObjects(b); objectData != null; objectData = nextObject)
		{
			nextObject = objectData.m_tempNext;
			// m_tempNext links the query result list and is cleared while walking it; the whole
			// list must be walked to reset every link.
			objectData.m_tempNext = null;
			RoadData roadData = objectData as RoadData;
			if (roadData != null && (object)roadData.m_placementData == (object)this)
			{
				result = roadData;
			}
		}
		return result;
	}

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

	public int GetSegmentPosition(RoadData road, bool enter)
	{
		if (road == null)
		{
			return 0;
		}
		// Enter and exit use the far or near end of the road depending on whether the start
		// junction joins other roads; positions are in segment units of 2^15.
		if (road.m_startJunction.m_roads.Length > 1 == enter)
		{
			return (road.m_segments.Length << 15) - 1;
		}
		return 0;
	}

	public int GetLaneIndex(RoadData road, bool enter)
	{
		if (road == null)
		{
			return 0;
		}
		if (road.m_startJunction.m_roads.Length > 1 == enter)
		{
			return (int)road.m_type.m_laneCountA - 1;
		}
		return (int)road.m_type.m_laneCountA;
	}

	public int GetLanePosition(RoadData road, bool enter)
	{
		if (road == null)
		{
			return 0;
		}
		if (road.m_startJunction.m_roads.Length > 1 == enter)
		{
			return enter ? ((int)road.m_lanes[(int)road.m_type.m_laneCountA - 1].m_length - 1) : 0;
		}
		return enter ? ((int)road.m_lanes[(int)road.m_type.m_laneCountA].m_length - 1) : 0;
	}

	public int GetQuality()
	{
		if (this.m_vehicles != null && this.m_vehicles.Length != 0)
		{
			int num = 0;
			for (int i = 0; i < this.m_vehicles.Length; i++)
			{
				DepotData.Vehicle vehicle = this.m_vehicles[i];
				num += vehicle.m_prefab.GetQuality();
			}
			return num / this.m_vehicles.Length;
		}
		// An empty depot reports a neutral quality of 50.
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

	public void RemoveFromLine(LineData.Stop lineStop)
	{
		// Lines with object id 0 are not counted.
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

	public override void OnAddToSimulation(uint id)
	{
		base.OnAddToSimulation(id);
		this.m_gameState.m_transportManager.AddDepot(this);
		if (this.m_mapObject != null && this.m_owner is CompanyData)
		{
			((DepotObject)this.m_mapObject).m_hudVisible = (((CompanyData)this.m_owner).m_localPlayer != null);
		}
	}

	public override void OnRemoveFromSimulation()
	{
		this.m_gameState.m_transportManager.RemoveDepot(this);
		base.OnRemoveFromSimulation();
	}

	protected override bool CanCombineLODs()
	{
		return false;
	}

	public override void SimulationTick(uint frame, ref ulong seed)
	{
		base.SimulationTick(frame, ref seed);
		if (this.m_vehicles != null)
		{
			CompanyData companyData = (CompanyData)this.m_owner;
			// Economy shifted by 2 and clamped to ±500 gives a divisor between 600 and 1600 for
			// the wage.
			long num = 1100L + (long)global::UnityEngine.Mathf.Clamp(this.m_gameState.m_cityManager.m_economyData.m_economy >> 2, -500, 500);
			long num2 = companyData.m_maintenanceWage * 100L / num;
			// Saturating curve: near zero for low wages and approaching 1677722 as wage rises;
			// e.g. num2 = 100 gives 1677722 - 16777220000/60000 ≈ 1398103.
			long num3 = 1677722L - 16777220000L / (5L * num2 * num2 + 10000L);
			VehicleTypeObject type = ((DepotObject)this.m_prefabObject).m_type;
			if (type != null && num3 != 0L)
			{
				// Scales by the vehicle type's depot speed percent with rounding, but never lets a
				// nonzero rate round down to zero.
				num3 = (num3 * type.m_depotSpeedRule + 50L) / 100L;
				if (num3 == 0L)
				{
					num3 = 1L;
				}
			}
			for (int i = 0; i < this.m_vehicles.Length; i++)
			{
				DepotData.Vehicle vehicle = this.m_vehicles[i];
				if (vehicle.m_lineVehicle == null)
				{
					int num4 = 500 + (vehicle.m_prefab.GetMaintenanceRequirement() >> 3);
					// Daily repair amount scales with the wage factor num3 and inversely with the
					// vehicle's maintenance requirement (num4 is at least 500), shifted down by
					// 2^15.
					int num5 = (int)(num3 * 102400000L / (long)num4 >> 15);
					// Subtracting condition/1024 makes repair slow down as condition rises; the
					// floor of -condition/131072 bounds how fast it can fall when repair is weak.
					num5 = global::UnityEngine.Mathf.Max(num5 - (vehicle.m_condition >> 10), -(vehicle.m_condition >> 17));
					// Condition is capped at 1073741824 (2^30), the full-condition value a new
					// vehicle starts with.
					vehicle.m_condition = global::UnityEngine.Mathf.Min(vehicle.m_condition + num5, 1073741824);
				}
			}
		}
	}

	public long CalculateSellingPrice(int index)
	{
		DepotData.Vehicle[] vehicles = this.m_vehicles;
		if (vehicles != null && vehicles.Length > index && index >= 0)
		{
			// Price is scaled by condition as a fraction of 2^30, so full condition gives the full
			// price.
			long num = vehicles[index].m_prefab.GetPrice() * (long)vehicles[index].m_condition >> 30;
			// Age in whole days (864000000000 ticks of 100 ns); e.g. 100 days old halves the
			// value.
			long num2 = (this.m_gameState.m_simulationTime.Ticks - vehicles[index].m_purchaseTime) / 864000000000L;
			num = num * 100L / (100L + num2);
			return num;
		}
		return 0L;
	}

	public void InsertVehicle(int index, VehicleObject prefab, DepotData.Vehicle vehicle, int id, int number)
	{
		// Spins until the lock is acquired; each TryEnter waits up to the game's synchronize
		// timeout.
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
				// Index -1 appends at the end.
				if (index == -1)
				{
					index = this.m_vehicles.Length;
				}
				DepotData.Vehicle[] array = new DepotData.Vehicle[this.m_vehicles.Length + 1];
				for (int i = 0; i < index; i++)
				{
					array[i] = this.m_vehicles[i];
				}
				array[index] = vehicle;
				for (int j = index; j < this.m_vehicles.Length; j++)
				{
					array[j + 1] = this.m_vehicles[j];
				}
				this.m_vehicles = array;
			}
			else
			{
				this.m_vehicles = new DepotData.Vehicle[1];
				this.m_vehicles[0] = vehicle;
			}
			// Only size classes up to 4 are counted in the free and total counters; Power and
			// Trailer cars are not.
			if ((int)vehicle.m_prefab.m_sizeClass <= 4)
			{
				this.m_freeVehicles++;
				this.m_totalVehicles++;
			}
			// The next id always follows the inserted id, even if a higher id already exists.
			this.m_nextID = id + 1;
			this.m_outOfVehicles = 0;
		}
		finally
		{
			global::System.Threading.Monitor.Exit(this);
		}
	}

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

	public DepotData.Vehicle RemoveVehicle(int index)
	{
		while (!global::System.Threading.Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}
		DepotData.Vehicle result;
		try
		{
			// Throws if the index is out of range or the list is null; callers must pass a valid
			// index.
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
				// When the removed car belongs to a train on a line, the train wrapper is returned
				// to the depot instead.
				if (depotVehicle != vehicle)
				{
					this.EnterVehicle(depotVehicle);
				}
			}
			// A vehicle still in the depot was counted as free, so it is uncounted here too.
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
			this.m_tooManyVehicles = false;
			result = vehicle;
		}
		finally
		{
			global::System.Threading.Monitor.Exit(this);
		}
		return result;
	}

	private DepotData.Vehicle DepartVehicle(uint trainConfiguration, bool test)
	{
		int num = 0;
		int num2 = 0;
		int num3 = 0;
		// The configuration packs up to 16 cars at 2 bits each, first car in the lowest bits: 1 =
		// Control, 2 = Power, 3 = Trailer, 0 = empty slot. Counting here ignores position, so zero
		// slots between cars still count the cars after them.
		for (int i = 0; i < 16; i++)
		{
			uint num4 = trainConfiguration >> (i << 1) & 3U;
			if (num4 == 1U)
			{
				num++;
			}
			if (num4 == 2U)
			{
				num2++;
			}
			if (num4 == 3U)
			{
				num3++;
			}
		}
		int num5 = 0;
		int num6 = 0;
		int num7 = 0;
		DepotData.Vehicle vehicle = null;
		if (this.m_vehicles != null)
		{
			for (int j = 0; j < this.m_vehicles.Length; j++)
			{
				DepotData.Vehicle vehicle2 = this.m_vehicles[j];
				// Only cars that are in the depot (entry time set), at least one eighth of full
				// condition (134217728 of 1073741824) and of size class 4 or above take part in
				// train assembly.
				if (vehicle2.m_entryTime != -1L && vehicle2.m_condition >= 134217728 && (int)vehicle2.m_prefab.m_sizeClass >= 4)
				{
					if (vehicle2.m_prefab.m_sizeClass == VehicleObject.SizeClass.Control)
					{
						num5++;
						// The best Control car is the one returned in test mode: highest condition
						// first, then the one that entered earliest.
						if (vehicle == null || vehicle2.m_condition > vehicle.m_condition || (vehicle2.m_condition == vehicle.m_condition && vehicle2.m_entryTime < vehicle.m_entryTime))
						{
							vehicle = vehicle2;
						}
					}
					else if (vehicle2.m_prefab.m_sizeClass == VehicleObject.SizeClass.Power)
					{
						num6++;
					}
					else
					{
						num7++;
					}
				}
			}
		}
		if (num5 < num || num6 < num2 || num7 < num3)
		{
			// A short train is only assembled outside test mode and only with at least one Control
			// and one Power car; test mode reports failure for any shortfall.
			if (test || num5 < 1 || num6 < 1)
			{
				return null;
			}
			if (num6 < num2)
			{
				this.m_outOfVehicles = 2;
			}
			else if (num7 < num3)
			{
				this.m_outOfVehicles = 3;
			}
			num2 = global::UnityEngine.Mathf.Min(num2, num6);
			// Trailers are capped at twice the Power count minus the Control count, e.g. 1 Control
			// and 2 Power allow at most 3 Trailers.
			num3 = global::UnityEngine.Mathf.Min(num3, global::UnityEngine.Mathf.Min(num7, num2 * 2 - num));
		}
		else
		{
			if (test)
			{
				return vehicle;
			}
			this.m_outOfVehicles = 0;
		}
		// Each class gets its own slice of the array: Control cars first, then Power, then
		// Trailer.
		DepotData.Vehicle[] array = new DepotData.Vehicle[num + num2 + num3];
		if (this.m_vehicles != null)
		{
			for (int k = 0; k < this.m_vehicles.Length; k++)
			{
				DepotData.Vehicle vehicle3 = this.m_vehicles[k];
				if (vehicle3.m_entryTime != -1L && vehicle3.m_condition >= 134217728 && (int)vehicle3.m_prefab.m_sizeClass >= 4)
				{
					int num8;
					int num9;
					if (vehicle3.m_prefab.m_sizeClass == VehicleObject.SizeClass.Control)
					{
						num8 = 0;
						num9 = num;
					}
					else if (vehicle3.m_prefab.m_sizeClass == VehicleObject.SizeClass.Power)
					{
						num8 = num;
						num9 = num2;
					}
					else
					{
						num8 = num + num2;
						num9 = num3;
					}
					// Insertion pass that keeps each slice sorted best first; a displaced car
					// moves down and keeps competing for later slots, and whatever falls off the
					// end is not used.
					for (int l = 0; l < num9; l++)
					{
						if (vehicle3 == null)
						{
							break;
						}
						if (array[num8 + l] == null || vehicle3.m_condition > array[num8 + l].m_condition || (vehicle3.m_condition == array[num8 + l].m_condition && vehicle3.m_entryTime < array[num8 + l].m_entryTime))
						{
							DepotData.Vehicle vehicle4 = array[num8 + l];
							array[num8 + l] = vehicle3;
							vehicle3 = vehicle4;
						}
					}
				}
			}
		}
		long num10 = 0L;
		for (int m = 0; m < array.Length; m++)
		{
			// A slot can still be empty when the depot's count and the reduced counts disagree; no
			// train leaves then and no state beyond m_outOfVehicles has changed.
			if (array[m] == null)
			{
				return null;
			}
			num10 += (long)array[m].m_condition;
		}
		int num11 = 0;
		// Reorders the cars to follow the configuration sequence; slots whose class count is
		// already used up are skipped without taking a position.
		for (int n = 0; n < 16; n++)
		{
			uint num12 = trainConfiguration >> (n << 1) & 3U;
			if (num12 == 0U)
			{
				break;
			}
			VehicleObject.SizeClass sizeClass = VehicleObject.SizeClass.None;
			if (num12 == 1U)
			{
				sizeClass = VehicleObject.SizeClass.Control;
				// Reuses the class counters as remaining-to-place counters, so they are
				// meaningless after this loop.
				if (--num < 0)
				{
					continue;
				}
			}
			if (num12 == 2U)
			{
				sizeClass = VehicleObject.SizeClass.Power;
				if (--num2 < 0)
				{
					continue;
				}
			}
			if (num12 == 3U)
			{
				sizeClass = VehicleObject.SizeClass.Trailer;
				if (--num3 < 0)
				{
					continue;
				}
			}
			for (int num13 = num11; num13 < array.Length; num13++)
			{
				if (array[num13].m_prefab.m_sizeClass == sizeClass)
				{
					if (num13 != num11)
					{
						DepotData.Vehicle vehicle5 = array[num11];
						array[num11] = array[num13];
						array[num13] = vehicle5;
					}
					break;
				}
			}
			num11++;
		}
		// The train is a new wrapper record with id -1, listed in the depot alongside its cars;
		// the cars stay in m_vehicles but are marked out (entry time -1). EnterVehicle removes the
		// wrapper again.
		DepotData.Vehicle vehicle6 = new DepotData.Vehicle();
		vehicle6.m_prefab = array[0].m_prefab;
		vehicle6.m_name = array[0].m_name;
		vehicle6.m_number = array[0].m_number;
		vehicle6.m_purchaseTime = array[0].m_purchaseTime;
		vehicle6.m_totalTransported = 0;
		vehicle6.m_transportedToday = 0;
		vehicle6.m_cars = array;
		// Train condition is the average of its cars, e.g. cars at 1073741824 and 536870912 give
		// 805306368.
		vehicle6.m_condition = (int)(num10 / (long)array.Length);
		vehicle6.m_depot = this;
		vehicle6.m_entryTime = -1L;
		vehicle6.m_hudVisible = array[0].m_hudVisible;
		vehicle6.m_id = -1;
		vehicle6.m_initVisible = array[0].m_initVisible;
		for (int num14 = 0; num14 < array.Length; num14++)
		{
			array[num14].m_entryTime = -1L;
			if (array[num14].m_prefab.m_sizeClass == VehicleObject.SizeClass.Control)
			{
				// Only Control cars count toward m_freeVehicles, matching EnterVehicle which adds
				// them back one per Control car.
				this.m_freeVehicles--;
			}
		}
		while (!global::System.Threading.Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			DepotData.Vehicle[] vehicles = new DepotData.Vehicle[(this.m_vehicles != null) ? (this.m_vehicles.Length + 1) : 1];
			for (int num15 = 0; num15 < vehicles.Length - 1; num15++)
			{
				vehicles[num15] = this.m_vehicles[num15];
			}
			vehicles[vehicles.Length - 1] = vehicle6;
			this.m_vehicles = vehicles;
		}
		finally
		{
			global::System.Threading.Monitor.Exit(this);
		}
		this.m_tooManyVehicles = false;
		return vehicle6;
	}

	/// <summary>
	/// Compares car counts: a configuration counts its used 2-bit slots up to the highest set one,
	/// and single vehicles map Small, Medium, Large to 3, 6 and 9. Zero wanted cars matches
	/// anything.
	/// </summary>
	public bool SizeClassMatch(DepotData.Vehicle v, VehicleObject.SizeClass preferSize, uint trainConfiguration)
	{
		int num = 0;
		if (trainConfiguration != 0U)
		{
			while (trainConfiguration != 0U)
			{
				trainConfiguration >>= 2;
				num++;
			}
		}
		else if (preferSize == VehicleObject.SizeClass.Small)
		{
			num = 3;
		}
		else if (preferSize == VehicleObject.SizeClass.Medium)
		{
			num = 6;
		}
		else if (preferSize == VehicleObject.SizeClass.Large)
		{
			num = 9;
		}
		int num2 = 0;
		if (v.m_cars == null || v.m_cars.Length == 0)
		{
			if (v.m_prefab.m_sizeClass == VehicleObject.SizeClass.Small)
			{
				num2 = 3;
			}
			else if (v.m_prefab.m_sizeClass == VehicleObject.SizeClass.Medium)
			{
				num2 = 6;
			}
			else if (v.m_prefab.m_sizeClass == VehicleObject.SizeClass.Large)
			{
				num2 = 9;
			}
		}
		else
		{
			num2 = v.m_cars.Length;
		}
		return num2 == num || num == 0;
	}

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
			// After a failed train request, any single vehicle size is accepted.
			preferSize = VehicleObject.SizeClass.None;
		}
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
			DepotData.Vehicle vehicle2 = this.m_vehicles[i];
			// Single vehicles are size class below 4; train cars (4 and above) are never handed
			// out here.
			if (vehicle2.m_entryTime != -1L && vehicle2.m_condition >= 134217728 && (int)vehicle2.m_prefab.m_sizeClass < 4)
			{
				int num = (preferSize == VehicleObject.SizeClass.None) ? 0 : global::UnityEngine.Mathf.Abs((int)vehicle2.m_prefab.m_sizeClass - (int)preferSize);
				// In test mode only an exact size match counts.
				if (!test || num == 0)
				{
					if (vehicle == null)
					{
						vehicle = vehicle2;
					}
					else
					{
						int num2 = num - ((preferSize == VehicleObject.SizeClass.None) ? 0 : global::UnityEngine.Mathf.Abs((int)vehicle.m_prefab.m_sizeClass - (int)preferSize));
						if (num2 < 0)
						{
							vehicle = vehicle2;
						}
						else if (num2 == 0)
						{
							if (vehicle2.m_condition > vehicle.m_condition)
							{
								vehicle = vehicle2;
							}
							else if (vehicle2.m_condition == vehicle.m_condition && vehicle2.m_entryTime < vehicle.m_entryTime)
							{
								vehicle = vehicle2;
							}
						}
					}
				}
			}
		}
		// Metro depots with no fitting single vehicle fall back to fixed train configurations
		// chosen by the preferred size.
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
			this.m_outOfVehicles = ((vehicle != null) ? 0 : 1);
			if (vehicle != null)
			{
				this.m_tooManyVehicles = false;
			}
		}
		return vehicle;
	}

	public void EnterVehicle(DepotData.Vehicle vehicle)
	{
		if (vehicle.m_cars != null && vehicle.m_cars.Length != 0)
		{
			if (this.m_vehicles != null)
			{
				// Drops the train wrapper from the list; the new array is one shorter, so if the
				// wrapper is not found the loop stops early and the list is left unchanged.
				DepotData.Vehicle[] array = new DepotData.Vehicle[this.m_vehicles.Length - 1];
				int num = 0;
				bool flag = false;
				for (int i = 0; i < this.m_vehicles.Length; i++)
				{
					if (this.m_vehicles[i] != vehicle)
					{
						if (num == array.Length)
						{
							break;
						}
						array[num++] = this.m_vehicles[i];
					}
					else
					{
						flag = true;
					}
				}
				if (flag)
				{
					this.m_vehicles = array;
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

	protected override void CreateMapObject(bool enableCollider, bool recursiveCall, bool updateChildren)
	{
		bool flag = this.m_mapObject == null;
		base.CreateMapObject(enableCollider, recursiveCall, updateChildren);
		if (this.m_mapObject != null && flag)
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

	public int m_totalVehicles;

	public int m_freeVehicles;

	public int m_nextID;

	public int m_capacity;

	public int m_lineCount;

	[global::System.NonSerialized]
	public string m_name;

	[global::System.NonSerialized]
	public DepotData.Vehicle[] m_vehicles;

	[global::System.NonSerialized]
	public DepotData m_originalDepot;

	[global::System.NonSerialized]
	public DepotData m_nextDepot;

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
			// Transport counts and train cars exist only in newer save formats; older saves leave
			// them at defaults.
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

		public string GetName()
		{
			string type;
			// Trains and single vehicles use the vehicle type for their text key; loose train cars
			// use their size class name.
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

		public DepotData.Vehicle[] m_cars;
	}
}
