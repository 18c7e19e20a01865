/*
 * Applies a player's request to build an object tree, possibly replacing existing roads,
 * junctions, stops or depots. CheckAction validates the tree first, and PreApplyAction hands stop
 * and depot replacements to the transport manager before ApplyAction runs. ApplyAction calls
 * AddObject, which removes each replaced original and any overlapped buildings or props, registers
 * every object in the tree and returns the root's net cost. ApplyAction then refreshes terrain,
 * attaches the object to its parent, runs one simulation tick over the tree and charges the owning
 * company. Every static helper recurses through the m_children/m_nextChild sibling list.
 */
using System.Runtime.Serialization;

[System.Serializable]
public class AddObjectAction : ActionManager.PlayerAction
{
	/// <summary>
	/// The object tree to build. It is left out of default field serialization because the
	/// serialization constructor, GetObjectData and Serialize/Deserialize store it themselves.
	/// </summary>
	[System.NonSerialized]
	public ObjectData m_object;

	public AddObjectAction()
	{
	}

	public AddObjectAction(ObjectData o, PlayerBase player) : base(player)
	{
		m_object = o;
	}

	/// <summary>
	/// Binary-formatter path that reads back the "object" key written by GetObjectData.
	/// </summary>
	protected AddObjectAction(SerializationInfo info, StreamingContext context) : base(info, context)
	{
		m_object = (ObjectData)info.GetValue("object", typeof(ObjectData));
		// An object whose ID is uint.MaxValue is discarded here, so CheckAction later rejects the
		// action.
		if (m_object != null && m_object.m_objectID == uint.MaxValue)
		{
			m_object = null;
		}
	}

	public override void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		base.GetObjectData(info, context);
		info.AddValue("object", m_object);
	}

	/// <summary>
	/// The object is written after the base fields, and Deserialize must read it back in the same
	/// order.
	/// </summary>
	public override void Serialize(DataSerializer s)
	{
		base.Serialize(s);
		s.WriteObject(m_object);
	}

	public override void Deserialize(DataSerializer s)
	{
		base.Deserialize(s);
		m_object = (ObjectData)s.ReadObject();
	}

	/// <summary>
	/// Applies the same uint.MaxValue rule as the serialization constructor, once the custom
	/// serializer has finished reading.
	/// </summary>
	public override void AfterDeserialize(DataSerializer s)
	{
		base.AfterDeserialize(s);
		if (m_object != null && m_object.m_objectID == uint.MaxValue)
		{
			m_object = null;
		}
	}

	/// <summary>
	/// Fails on a missing object; otherwise the whole tree is checked by CheckActionObject.
	/// </summary>
	public override bool CheckAction(GameState gameState)
	{
		if (m_object == null)
		{
			return false;
		}
		if (!CheckActionObject(gameState, m_object))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Rejects the tree if any road, junction, stop or depot in it points at an original whose ID
	/// is 0. Although it is a check, it also writes: when a road and its original have the same
	/// lane count, each new lane takes the tram and trolley owners of the lane at the same index.
	/// Objects of other types are not checked themselves, but their children still are.
	/// </summary>
	public static bool CheckActionObject(GameState gameState, ObjectData o)
	{
		if (o is RoadData)
		{
			RoadData roadData = (RoadData)o;
			if (roadData.m_originalRoad != null && roadData.m_originalRoad.m_objectID == 0)
			{
				return false;
			}
			if (roadData.m_originalRoad2 != null && roadData.m_originalRoad2.m_objectID == 0)
			{
				return false;
			}
			if (roadData.m_originalRoad != null && roadData.m_lanes != null && roadData.m_originalRoad.m_lanes != null && roadData.m_lanes.Length == roadData.m_originalRoad.m_lanes.Length)
			{
				for (int i = 0; i < roadData.m_lanes.Length; i++)
				{
					roadData.m_lanes[i].m_tramOwner = roadData.m_originalRoad.m_lanes[i].m_tramOwner;
					roadData.m_lanes[i].m_trolleyOwner = roadData.m_originalRoad.m_lanes[i].m_trolleyOwner;
				}
			}
		}
		else if (o is JunctionData)
		{
			JunctionData junctionData = (JunctionData)o;
			if (junctionData.m_originalJunction != null && junctionData.m_originalJunction.m_objectID == 0)
			{
				return false;
			}
		}
		else if (o is StopData)
		{
			StopData stopData = (StopData)o;
			if (stopData.m_originalStop != null && stopData.m_originalStop.m_objectID == 0)
			{
				return false;
			}
		}
		else if (o is DepotData)
		{
			DepotData depotData = (DepotData)o;
			if (depotData.m_originalDepot != null && depotData.m_originalDepot.m_objectID == 0)
			{
				return false;
			}
		}
		// Any failing descendant fails the whole tree; an object with no children passes here.
		for (ObjectData objectData = o.m_children; objectData != null; objectData = objectData.m_nextChild)
		{
			if (!CheckActionObject(gameState, objectData))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Runs before ApplyAction, so the transport manager receives PreReplaceStop for every replaced
	/// stop and depot before AddObject issues PostReplaceStop.
	/// </summary>
	public override void PreApplyAction(GameState gameState)
	{
		CheckStops(m_object, m_player.m_playerData.m_companyData, gameState);
	}

	public override void ApplyAction(GameState gameState)
	{
		AllaNia.Log(LogLevel.Core, "Applying AddObjectAction for player: " + m_player.m_playerData.m_name);
		// AddObject must come first: it removes replaced and overlapped objects and registers the
		// tree before terrain, the parent link and the tick are applied.
		long cost = AddObject(m_object, m_player.m_playerData.m_companyData, gameState);
		UpdateTerrain(m_object, m_player.m_playerData.m_companyData, gameState);
		if (m_object.m_parent != null)
		{
			m_object.m_parent.AddChild(m_object);
		}
		// The tick runs on the tree only after its terrain and parent link have been updated.
		TickObject(m_object, m_player.m_playerData.m_companyData, gameState);
		gameState.AddUpdatedObject(m_object, true);
		// The cost is scaled as a percentage with integer division. A cost of 5000 at multiplier
		// 120 removes 6000. A negative cost, from replacing an original worth more than the new
		// object, adds money instead.
		m_player.m_playerData.m_companyData.m_money -= cost * gameState.m_spendMultiplier / 100;
	}

	/// <summary>
	/// Refreshes terrain for the object and then for each descendant, parents before children.
	/// </summary>
	public static void UpdateTerrain(ObjectData o, OwnerBase owner, GameState gameState)
	{
		o.UpdateTerrain(false);
		for (ObjectData objectData = o.m_children; objectData != null; objectData = objectData.m_nextChild)
		{
			UpdateTerrain(objectData, owner, gameState);
		}
	}

	/// <summary>
	/// Each object's seed is derived only from its own ID, so its random stream does not depend on
	/// the other objects or on the order in which they are visited.
	/// </summary>
	public static void TickObject(ObjectData o, OwnerBase owner, GameState gameState)
	{
		ulong m_SmallSeed = FixedMath.CalculateSeed((int)o.m_objectID);
		o.SimulationTick(gameState.m_simulationFrame, ref m_SmallSeed);
		for (ObjectData objectData = o.m_children; objectData != null; objectData = objectData.m_nextChild)
		{
			TickObject(objectData, owner, gameState);
		}
	}

	/// <summary>
	/// Repoints a lane destination from a replaced road to its replacement. The lane index is
	/// mirrored within the lane count n = laneCountA + laneCountB when the old road's start meets
	/// the new road's end, or its end meets the new road's start. The meeting junction may be the
	/// new road's junction itself or the junction that one replaces.
	/// </summary>
	private static void UpdateRoadReference(RoadLaneDestination dest, RoadData newRoad)
	{
		if (dest.m_road != null)
		{
			if (dest.m_road.m_startJunction == newRoad.m_endJunction || dest.m_road.m_startJunction == newRoad.m_endJunction.m_originalJunction || dest.m_road.m_endJunction == newRoad.m_startJunction || dest.m_road.m_endJunction == newRoad.m_startJunction.m_originalJunction)
			{
				// With n = 4, lane 1 becomes 2 and lane 0 becomes 3; negative indices are left
				// alone.
				if (dest.m_lane >= 0 && dest.m_lane < newRoad.m_type.m_laneCountA + newRoad.m_type.m_laneCountB)
				{
					dest.m_lane = newRoad.m_type.m_laneCountA + newRoad.m_type.m_laneCountB - 1 - dest.m_lane;
				}
				else if (dest.m_lane >= newRoad.m_type.m_laneCountA + newRoad.m_type.m_laneCountB)
				{
					// Indices at or above n are mirrored within the range above n: with n = 4,
					// lane 4 becomes 5 and lane 5 becomes 4.
					dest.m_lane = (newRoad.m_type.m_laneCountA + newRoad.m_type.m_laneCountB) * 2 + 1 - dest.m_lane;
				}
			}
			// A destination with a null road stays null; any other destination is repointed
			// whether or not its index changed.
			dest.m_road = newRoad;
		}
	}

	/// <summary>
	/// Rewires junction j for the replacement road r. Slots holding either replaced road take r
	/// directly. For every other road, only its lanes heading into j are scanned: backward lanes
	/// when the road starts at j (or at the junction j replaces), forward lanes otherwise.
	/// </summary>
	private static void UpdateRoadRefences(JunctionData j, RoadData r)
	{
		for (int i = 0; i < j.m_roads.Length; i++)
		{
			if (j.m_roads[i].m_road == r.m_originalRoad || j.m_roads[i].m_road == r.m_originalRoad2)
			{
				j.m_roads[i].m_road = r;
				continue;
			}
			RoadData road = j.m_roads[i].m_road;
			if (road.m_startJunction == j || (j.m_originalJunction != null && road.m_startJunction == j.m_originalJunction))
			{
				for (int k = 0; k < road.m_lanes.Length; k++)
				{
					if ((road.m_lanes[k].m_typeMask & RoadLane.Backward) == 0)
					{
						continue;
					}
					for (RoadLaneDestination destination = road.m_lanes[k].m_destinations; destination != null; destination = destination.m_next)
					{
						// Every visited destination loses its cached crossings, even when it does
						// not target a replaced road.
						destination.m_crossings = null;
						if (destination.m_road == r.m_originalRoad || destination.m_road == r.m_originalRoad2)
						{
							UpdateRoadReference(destination, r);
						}
					}
				}
				continue;
			}
			for (int l = 0; l < road.m_lanes.Length; l++)
			{
				if ((road.m_lanes[l].m_typeMask & RoadLane.Forward) == 0)
				{
					continue;
				}
				for (RoadLaneDestination destination = road.m_lanes[l].m_destinations; destination != null; destination = destination.m_next)
				{
					destination.m_crossings = null;
					if (destination.m_road == r.m_originalRoad || destination.m_road == r.m_originalRoad2)
					{
						UpdateRoadReference(destination, r);
					}
				}
			}
		}
	}

	/// <summary>
	/// Copies the owner and passenger count from a replaced stop, or the owner from a replaced
	/// depot, and announces the swap with PreReplaceStop. The original references stay set so that
	/// AddObject can finish the swap. Then recurses into all children.
	/// </summary>
	public static void CheckStops(ObjectData o, OwnerBase owner, GameState gameState)
	{
		if (o is StopData)
		{
			StopData stopData = (StopData)o;
			if (stopData.m_originalStop != null)
			{
				stopData.m_owner = stopData.m_originalStop.m_owner;
				stopData.m_passengerCount = stopData.m_originalStop.m_passengerCount;
				if (gameState.m_transportManager != null)
				{
					gameState.m_transportManager.PreReplaceStop(stopData.m_originalStop, stopData);
				}
			}
		}
		else if (o is DepotData)
		{
			DepotData depotData = (DepotData)o;
			if (depotData.m_originalDepot != null)
			{
				depotData.m_owner = depotData.m_originalDepot.m_owner;
				if (gameState.m_transportManager != null)
				{
					gameState.m_transportManager.PreReplaceStop(depotData.m_originalDepot, depotData);
				}
			}
		}
		for (ObjectData objectData = o.m_children; objectData != null; objectData = objectData.m_nextChild)
		{
			CheckStops(objectData, owner, gameState);
		}
	}

	/// <summary>
	/// Registers o and its descendants and returns o's net cost. That cost is its value, minus the
	/// value of any registered original it replaces, plus whatever RemoveObject returns for
	/// overlapped objects. Descendants are added with the owner in force after any replacement, but
	/// their returned costs are discarded.
	/// </summary>
	public static long AddObject(ObjectData o, OwnerBase owner, GameState gameState)
	{
		long value = o.GetValue();
		long cost = value;
		o.m_owner = owner;
		// Lines are shown only to the local player's own company; objects of every other type are
		// set visible.
		if (!(o is LineData) || gameState.m_localPlayer.m_playerData.m_companyData == owner)
		{
			o.m_visible = true;
		}
		else
		{
			o.m_visible = false;
		}
		o.m_buildTime = gameState.m_simulationTime.Ticks;
		o.UpdateBounds();
		PlacementData placementData = null;
		int stopNumber = -1;
		if (o is RoadData)
		{
			RoadData roadData = (RoadData)o;
			roadData.m_type = new RoadType(roadData.m_type);
			if (roadData.m_originalRoad != null)
			{
				// A replacing road keeps the original's owner. That owner is also the one passed
				// on to overlap removal and to the children below.
				owner = roadData.m_originalRoad.m_owner;
				roadData.m_owner = owner;
				// Junction references are rewired before the originals are removed, while the
				// slots and destinations still hold the originals.
				if (roadData.m_startJunction != null)
				{
					UpdateRoadRefences(roadData.m_startJunction, roadData);
				}
				if (roadData.m_endJunction != null)
				{
					UpdateRoadRefences(roadData.m_endJunction, roadData);
				}
				// An original with ID 0 is neither removed nor credited; only registered originals
				// reduce the cost.
				if (roadData.m_originalRoad.m_objectID != 0)
				{
					cost -= roadData.m_originalRoad.GetValue();
					RemoveObjectAction.RemoveObject(roadData.m_originalRoad, owner, gameState);
					RemoveObjectAction.UpdateTerrain(roadData.m_originalRoad, owner, gameState);
					if (roadData.m_originalRoad.m_parent != null)
					{
						roadData.m_originalRoad.m_parent.RemoveChild(roadData.m_originalRoad);
					}
					gameState.AddUpdatedObject(roadData.m_originalRoad, true);
				}
				if (roadData.m_originalRoad2 != null && roadData.m_originalRoad2.m_objectID != 0)
				{
					cost -= roadData.m_originalRoad2.GetValue();
					RemoveObjectAction.RemoveObject(roadData.m_originalRoad2, owner, gameState);
					RemoveObjectAction.UpdateTerrain(roadData.m_originalRoad2, owner, gameState);
					if (roadData.m_originalRoad2.m_parent != null)
					{
						roadData.m_originalRoad2.m_parent.RemoveChild(roadData.m_originalRoad2);
					}
					gameState.AddUpdatedObject(roadData.m_originalRoad2, true);
				}
				roadData.m_originalRoad = null;
				roadData.m_originalRoad2 = null;
			}
			roadData.UpdateLaneData(true, true);
			// A road carrying placement data adds nothing to the returned cost, though its value
			// still goes to the company's infrastructure value below.
			if (roadData.m_placementData != null)
			{
				cost = 0L;
			}
		}
		else if (o is JunctionData)
		{
			JunctionData junctionData = (JunctionData)o;
			if (junctionData.m_originalJunction != null)
			{
				owner = junctionData.m_originalJunction.m_owner;
				junctionData.m_owner = owner;
				if (junctionData.m_originalJunction.m_objectID != 0)
				{
					cost -= junctionData.m_originalJunction.GetValue();
					RemoveObjectAction.RemoveObject(junctionData.m_originalJunction, owner, gameState);
					RemoveObjectAction.UpdateTerrain(junctionData.m_originalJunction, owner, gameState);
					if (junctionData.m_originalJunction.m_parent != null)
					{
						junctionData.m_originalJunction.m_parent.RemoveChild(junctionData.m_originalJunction);
					}
					gameState.AddUpdatedObject(junctionData.m_originalJunction, true);
				}
				// Roads that still reference the original junction at either end are moved to the
				// new one. UpdateLaneData gets (false, true) after a start change and (true,
				// false) after an end change, and each such road is queued for update.
				for (int i = 0; i < junctionData.m_roads.Length; i++)
				{
					if (junctionData.m_roads[i].m_road.m_startJunction == junctionData.m_originalJunction)
					{
						junctionData.m_roads[i].m_road.m_startJunction = junctionData;
						junctionData.m_roads[i].m_road.UpdateLaneData(false, true);
						gameState.AddUpdatedObject(junctionData.m_roads[i].m_road, true);
					}
					if (junctionData.m_roads[i].m_road.m_endJunction == junctionData.m_originalJunction)
					{
						junctionData.m_roads[i].m_road.m_endJunction = junctionData;
						junctionData.m_roads[i].m_road.UpdateLaneData(true, false);
						gameState.AddUpdatedObject(junctionData.m_roads[i].m_road, true);
					}
				}
				junctionData.m_originalJunction = null;
			}
		}
		else if (o is StopData)
		{
			StopData stopData = (StopData)o;
			if (stopData.m_originalStop != null)
			{
				owner = stopData.m_originalStop.m_owner;
				stopData.m_owner = owner;
				stopData.m_passengerCount = stopData.m_originalStop.m_passengerCount;
				stopData.m_transportedToday = stopData.m_originalStop.m_transportedToday;
				stopData.m_totalTransported = stopData.m_originalStop.m_totalTransported;
				stopData.m_buildTime = stopData.m_originalStop.m_buildTime;
				// PostReplaceStop is called while the original is still registered, before it is
				// removed below.
				if (gameState.m_transportManager != null)
				{
					gameState.m_transportManager.PostReplaceStop(stopData.m_originalStop, stopData);
				}
				if (stopData.m_originalStop.m_objectID != 0)
				{
					cost -= stopData.m_originalStop.GetValue();
					RemoveObjectAction.RemoveObject(stopData.m_originalStop, owner, gameState);
					RemoveObjectAction.UpdateTerrain(stopData.m_originalStop, owner, gameState);
					if (stopData.m_originalStop.m_parent != null)
					{
						stopData.m_originalStop.m_parent.RemoveChild(stopData.m_originalStop);
					}
					gameState.AddUpdatedObject(stopData.m_originalStop, true);
				}
				// The original's number and identity are kept for later: the number is restored
				// after registration, and overlapped roads that point at the original are
				// repointed.
				stopNumber = stopData.m_originalStop.m_number;
				placementData = stopData.m_originalStop;
				stopData.m_originalStop = null;
			}
			else
			{
				// A brand-new stop clears parked vehicles from its lane near the stop position.
				RoadData parentRoad = (RoadData)stopData.m_parent;
				if (parentRoad != null && parentRoad.m_lanes != null && parentRoad.m_lanes.Length > stopData.m_laneIndex)
				{
					RoadLane roadLane = parentRoad.m_lanes[stopData.m_laneIndex];
					bool removed;
					// After each removal the scan restarts from the head of the lane, since the
					// lane's list has changed; the loop ends on a pass that removes nothing.
					do
					{
						removed = false;
						VehicleData vehicleData = roadLane.m_vehicles;
						int count = 0;
						while (vehicleData != null)
						{
							// A lane reaching 10000 vehicles is treated as broken: the vehicle
							// reached is flagged FatalError and the scan ends without another
							// pass.
							if (++count == 10000)
							{
								vehicleData.m_errorState = VehicleData.ErrorState.FatalError;
								break;
							}
							// A parked vehicle is removed when its front is past the stop position
							// minus 16384 and its rear is before the stop position plus 16384.
							// With the stop at 100000, a vehicle at 90000 with length 5000
							// qualifies.
							if (vehicleData.m_errorState == VehicleData.ErrorState.Parked && vehicleData.m_frameData2.m_segmentPos > stopData.m_lanePosition - 16384 && vehicleData.m_frameData2.m_segmentPos - vehicleData.m_totalLength < stopData.m_lanePosition + 16384)
							{
								gameState.m_objectManager.RemoveVehicle(vehicleData);
								removed = true;
								break;
							}
							vehicleData = vehicleData.m_nextInLane;
						}
					}
					while (removed);
				}
			}
		}
		else if (o is DepotData)
		{
			DepotData depotData = (DepotData)o;
			if (depotData.m_originalDepot != null)
			{
				owner = depotData.m_originalDepot.m_owner;
				depotData.m_owner = owner;
				depotData.m_totalVehicles = depotData.m_originalDepot.m_totalVehicles;
				depotData.m_freeVehicles = depotData.m_originalDepot.m_freeVehicles;
				depotData.m_nextID = depotData.m_originalDepot.m_nextID;
				// The vehicles move to the new depot: it takes over the array, the original loses
				// it, and each vehicle's m_depot is repointed.
				depotData.m_vehicles = depotData.m_originalDepot.m_vehicles;
				depotData.m_buildTime = depotData.m_originalDepot.m_buildTime;
				depotData.m_originalDepot.m_vehicles = null;
				if (depotData.m_vehicles != null)
				{
					DepotData.Vehicle[] vehicles = depotData.m_vehicles;
					foreach (DepotData.Vehicle vehicle in vehicles)
					{
						vehicle.m_depot = depotData;
					}
				}
				if (gameState.m_transportManager != null)
				{
					gameState.m_transportManager.PostReplaceStop(depotData.m_originalDepot, depotData);
				}
				if (depotData.m_originalDepot.m_objectID != 0)
				{
					cost -= depotData.m_originalDepot.GetValue();
					RemoveObjectAction.RemoveObject(depotData.m_originalDepot, owner, gameState);
					RemoveObjectAction.UpdateTerrain(depotData.m_originalDepot, owner, gameState);
					if (depotData.m_originalDepot.m_parent != null)
					{
						depotData.m_originalDepot.m_parent.RemoveChild(depotData.m_originalDepot);
					}
					gameState.AddUpdatedObject(depotData.m_originalDepot, true);
				}
				stopNumber = depotData.m_originalDepot.m_number;
				placementData = depotData.m_originalDepot;
				depotData.m_originalDepot = null;
			}
		}
		// Non-optional objects clear what they overlap. GetObjects returns candidates chained
		// through m_tempNext, and each link is cleared as it is walked.
		if (!o.m_optional)
		{
			CityData cityData = null;
			if (gameState.m_cityManager != null)
			{
				cityData = gameState.m_cityManager.m_cityData;
			}
			ObjectData objectData = gameState.m_objectManager.GetObjects(o);
			while (objectData != null)
			{
				ObjectData tempNext = objectData.m_tempNext;
				objectData.m_tempNext = null;
				// Roads whose placement data was the replaced stop or depot now point at the new
				// object, or at null if that object is not PlacementData.
				if (placementData != null && objectData is RoadData)
				{
					RoadData overlappedRoad = (RoadData)objectData;
					if (overlappedRoad.m_placementData == placementData)
					{
						overlappedRoad.m_placementData = o as PlacementData;
					}
				}
				// Removable candidates are buildings owned by the city (or any building in the
				// editor), unless o is a prop whose parent is a stop. Props owned by the city or
				// by o's owner are also removable, as is any prop in the editor.
				if ((objectData is BuildingData && !(o is PropData && o.m_parent is StopData) && (objectData.m_owner == cityData || SessionData.m_editorMode)) || (objectData is PropData && (objectData.m_owner == cityData || objectData.m_owner == o.m_owner || SessionData.m_editorMode)))
				{
					// Optional and unregistered (ID 0) candidates are skipped; the rest are
					// removed only if OverlapObject reports contact.
					if (!objectData.m_optional && objectData.m_objectID != 0)
					{
						FixedBounds3D area = new FixedBounds3D(setValid: true);
						if (o.OverlapObject(objectData, ref area))
						{
							// RemoveObject's return value is added to the cost.
							cost += RemoveObjectAction.RemoveObject(objectData, owner, gameState);
							RemoveObjectAction.UpdateTerrain(objectData, owner, gameState);
							if (objectData.m_parent != null)
							{
								objectData.m_parent.RemoveChild(objectData);
							}
							gameState.AddUpdatedObject(objectData, true);
						}
					}
				}
				objectData = tempNext;
			}
		}
		// The company's infrastructure value grows by the full value, not by the net cost.
		if (o.m_owner is CompanyData companyData)
		{
			companyData.m_infraValue += value;
		}
		gameState.m_objectManager.AddObject(o);
		// The replaced stop's or depot's number is written after registration, so the new object
		// carries it from then on.
		if (stopNumber != -1)
		{
			if (o is StopData)
			{
				StopData newStop = (StopData)o;
				newStop.m_number = stopNumber;
			}
			else if (o is DepotData)
			{
				DepotData newDepot = (DepotData)o;
				newDepot.m_number = stopNumber;
			}
		}
		// Children are added recursively after the parent is registered, and their returned costs
		// are ignored.
		for (ObjectData child = o.m_children; child != null; child = child.m_nextChild)
		{
			AddObject(child, owner, gameState);
		}
		return cost;
	}
}
