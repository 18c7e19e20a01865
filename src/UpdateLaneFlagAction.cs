/*
 * Player action that copies one lane type flag, such as trams or trolleys, from an edited road
 * copy onto the live road it refers to through m_originalRoad. UpdateLaneFlags syncs each lane's
 * type mask, owner, infrastructure value and destinations, and returns the cost. ApplyAction sums
 * that cost and prunes destinations around both junctions when a flag was removed. For changed
 * lanes it also clears crossing data and rebuilds track or trolley segments, then queues updates
 * and charges the company. A road whose object ID is uint.MaxValue after loading is treated as
 * absent, so CheckAction fails.
 */
using System;
using System.Runtime.Serialization;

[Serializable]
public class UpdateLaneFlagAction : ActionManager.PlayerAction
{
	public UpdateLaneFlagAction()
	{
	}

	public UpdateLaneFlagAction(RoadData road, PlayerBase player, int flag) : base(player)
	{
		this.m_road = road;
		this.m_flag = flag;
	}

	protected UpdateLaneFlagAction(SerializationInfo info, StreamingContext context) : base(info, context)
	{
		this.m_road = (RoadData)info.GetValue("road", typeof(RoadData));
		// An object ID of uint.MaxValue is treated as no road, which later makes CheckAction
		// return false.
		if (this.m_road.m_objectID == uint.MaxValue)
		{
			this.m_road = null;
		}
		this.m_flag = info.GetInt32("flag");
	}

	public override void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		base.GetObjectData(info, context);
		info.AddValue("road", this.m_road);
		info.AddValue("flag", this.m_flag);
	}

	public override void Serialize(DataSerializer s)
	{
		base.Serialize(s);
		s.WriteObject(this.m_road);
		s.WriteInt32(this.m_flag);
	}

	public override void Deserialize(DataSerializer s)
	{
		base.Deserialize(s);
		this.m_road = (RoadData)s.ReadObject();
		this.m_flag = s.ReadInt32();
	}

	public override void AfterDeserialize(DataSerializer s)
	{
		base.AfterDeserialize(s);
		if (this.m_road != null && this.m_road.m_objectID == uint.MaxValue)
		{
			this.m_road = null;
		}
	}

	public override bool CheckAction(GameState gameState)
	{
		// Both the edited copy and its live original must exist, since ApplyAction reads lanes and
		// junctions of each.
		return this.m_road != null && this.m_road.m_originalRoad != null;
	}

	public override void ApplyAction(GameState gameState)
	{
		AllaNia.Log(LogLevel.Core, "Applying UpdateLaneFlagAction for player: " + this.m_player.m_playerData.m_name);
		long num = 0L;
		int num2 = 0;
		bool flag = false;
		// Lanes are matched by index, so the original must have at least as many lanes as the
		// copy.
		for (int i = 0; i < this.m_road.m_lanes.Length; i++)
		{
			bool flag2;
			bool flag3;
			num += UpdateLaneFlagAction.UpdateLaneFlags(this.m_road, this.m_road.m_originalRoad, i, this.m_flag, this.m_player.m_playerData.m_companyData, gameState, out flag2, out flag3);
			if (flag2)
			{
				// Bit i marks lane i as modified; i & 31 keeps the shift inside an int, so lane 32
				// would share bit 0 with lane 0.
				num2 |= 1 << (i & 31);
			}
			if (flag3)
			{
				flag = true;
			}
		}
		// Pruning runs only when some lane lost the flag, and it visits every road attached to
		// either junction of the original.
		if (flag)
		{
			for (int j = 0; j < this.m_road.m_originalRoad.m_startJunction.m_roads.Length; j++)
			{
				UpdateLaneFlagAction.RemoveInvalidDestinations(this.m_road.m_originalRoad.m_startJunction.m_roads[j].m_road, this.m_player.m_playerData.m_companyData, gameState);
			}
			for (int k = 0; k < this.m_road.m_originalRoad.m_endJunction.m_roads.Length; k++)
			{
				UpdateLaneFlagAction.RemoveInvalidDestinations(this.m_road.m_originalRoad.m_endJunction.m_roads[k].m_road, this.m_player.m_playerData.m_companyData, gameState);
			}
		}
		if (num2 != 0)
		{
			// Any modified lane clears crossing data on both junctions before segments are
			// rebuilt.
			UpdateLaneFlagAction.RemoveCrossingData(this.m_road.m_originalRoad.m_startJunction);
			UpdateLaneFlagAction.RemoveCrossingData(this.m_road.m_originalRoad.m_endJunction);
			if (this.m_flag == RoadLane.Trams)
			{
				// Segments for the masked lanes are removed and re-added to match the new flags;
				// the trolley case also regenerates child objects.
				this.m_road.m_originalRoad.RemoveTrackSegments(num2, false);
				this.m_road.m_originalRoad.AddTrackSegments(num2);
			}
			if (this.m_flag == RoadLane.Trolleys)
			{
				this.m_road.m_originalRoad.RemoveTrolleySegments(num2, false);
				this.m_road.m_originalRoad.AddTrolleySegments(num2);
				this.m_road.m_originalRoad.GenerateChildren();
			}
		}
		// Road and junctions are forced visible, and both the original and the edited copy, with
		// their junctions, are queued as updated.
		this.m_road.m_originalRoad.m_visible = true;
		this.m_road.m_originalRoad.m_startJunction.m_visible = true;
		this.m_road.m_originalRoad.m_endJunction.m_visible = true;
		gameState.AddUpdatedObject(this.m_road.m_originalRoad, true);
		gameState.AddUpdatedObject(this.m_road.m_originalRoad.m_startJunction, true);
		gameState.AddUpdatedObject(this.m_road.m_originalRoad.m_endJunction, true);
		gameState.AddUpdatedObject(this.m_road, true);
		gameState.AddUpdatedObject(this.m_road.m_startJunction, true);
		gameState.AddUpdatedObject(this.m_road.m_endJunction, true);
		// Cost is scaled as a percentage of the spend multiplier, e.g. 102400 at multiplier 100
		// deducts 102400; removing the company's own lanes was already cut to a tenth.
		this.m_player.m_playerData.m_companyData.m_money -= num * gameState.m_spendMultiplier / 100L;
	}

	public static void RemoveCrossingData(JunctionData j)
	{
		for (int i = 0; i < j.m_roads.Length; i++)
		{
			RoadData road = j.m_roads[i].m_road;
			for (int j2 = 0; j2 < road.m_lanes.Length; j2++)
			{
				// Only lanes where the Forward bit being set matches whether the road starts at j
				// have their destinations' crossings cleared.
				if ((road.m_lanes[j2].m_typeMask & RoadLane.Forward) != 0 == (road.m_startJunction == j))
				{
					for (RoadLaneDestination roadLaneDestination = road.m_lanes[j2].m_destinations; roadLaneDestination != null; roadLaneDestination = roadLaneDestination.m_next)
					{
						roadLaneDestination.m_crossings = null;
					}
				}
			}
		}
	}

	public static long UpdateLaneFlags(RoadData src, RoadData dst, int i, int f, OwnerBase owner, GameState gameState, out bool modified, out bool removed)
	{
		long num = 0L;
		modified = false;
		removed = false;
		// Flag present in the copy but not the original: it is added, the lane owner is set and
		// the price is charged.
		if ((src.m_lanes[i].m_typeMask & f) != 0 && (dst.m_lanes[i].m_typeMask & f) == 0)
		{
			dst.m_lanes[i].m_typeMask |= f;
			if (f == RoadLane.Trams)
			{
				// Cost is price × length × 100 >> 10; e.g. price 512 and length 2048 give 512 ×
				// 2048 × 100 / 1024 = 102400. The same amount is added to the owning company's
				// infrastructure value.
				num += (long)dst.m_typeInfo.m_trackPrice * (long)((ulong)dst.m_length) * 100L >> 10;
				dst.m_lanes[i].m_tramOwner = owner;
				CompanyData companyData = owner as CompanyData;
				if (companyData != null)
				{
					companyData.m_infraValue += num;
				}
			}
			if (f == RoadLane.Trolleys)
			{
				num += (long)dst.m_typeInfo.m_trolleyPrice * (long)((ulong)dst.m_length) * 100L >> 10;
				dst.m_lanes[i].m_trolleyOwner = owner;
				CompanyData companyData2 = owner as CompanyData;
				if (companyData2 != null)
				{
					companyData2.m_infraValue += num;
				}
			}
			modified = true;
		}
		else if ((src.m_lanes[i].m_typeMask & f) == 0 && (dst.m_lanes[i].m_typeMask & f) != 0)
		{
			// Flag present in the original but not the copy: it is removed and the lane's owner is
			// released.
			dst.m_lanes[i].m_typeMask &= ~f;
			if (f == RoadLane.Trams)
			{
				num += (long)dst.m_typeInfo.m_trackPrice * (long)((ulong)dst.m_length) * 100L >> 10;
				// The previous owner's infrastructure value drops by the full cost before any
				// discount, even when that owner is another company.
				CompanyData companyData3 = dst.m_lanes[i].m_tramOwner as CompanyData;
				if (companyData3 != null)
				{
					companyData3.m_infraValue -= num;
				}
				if (dst.m_lanes[i].m_tramOwner == owner)
				{
					// Removing one's own lane costs a tenth, e.g. 102400 becomes 10240; removing
					// another owner's lane costs the full price.
					num /= 10L;
				}
				dst.m_lanes[i].m_tramOwner = null;
			}
			if (f == RoadLane.Trolleys)
			{
				num += (long)dst.m_typeInfo.m_trolleyPrice * (long)((ulong)dst.m_length) * 100L >> 10;
				CompanyData companyData4 = dst.m_lanes[i].m_trolleyOwner as CompanyData;
				if (companyData4 != null)
				{
					companyData4.m_infraValue -= num;
				}
				if (dst.m_lanes[i].m_trolleyOwner == owner)
				{
					num /= 10L;
				}
				dst.m_lanes[i].m_trolleyOwner = null;
			}
			modified = true;
			removed = true;
		}
		// Destinations are then synced per lane, matched by target road and lane; this loop adds
		// entries and toggles bits but never unlinks any.
		for (RoadLaneDestination roadLaneDestination = src.m_lanes[i].m_destinations; roadLaneDestination != null; roadLaneDestination = roadLaneDestination.m_next)
		{
			RoadLaneDestination roadLaneDestination2 = dst.m_lanes[i].m_destinations;
			while (roadLaneDestination2 != null && !(roadLaneDestination2.m_road == roadLaneDestination.m_road && roadLaneDestination2.m_lane == roadLaneDestination.m_lane))
			{
				roadLaneDestination2 = roadLaneDestination2.m_next;
			}
			if (roadLaneDestination2 != null)
			{
				// A bit is set on an existing destination only if the original lane now carries
				// the flag; clearing follows the copy without that condition.
				if ((roadLaneDestination.m_types & f) != 0 && (roadLaneDestination2.m_types & f) == 0 && (dst.m_lanes[i].m_typeMask & f) != 0)
				{
					roadLaneDestination2.m_types |= f;
					modified = true;
				}
				else if ((roadLaneDestination.m_types & f) == 0 && (roadLaneDestination2.m_types & f) != 0)
				{
					roadLaneDestination2.m_types &= ~f;
					modified = true;
				}
			}
			else if (roadLaneDestination.m_road.m_objectID != 0u && (dst.m_lanes[i].m_typeMask & roadLaneDestination.m_types) != 0)
			{
				// A destination missing from the original is cloned onto the front of its list
				// when the target road's ID is non-zero and the lane shares a type with it;
				// CalculateData fills its derived data for lane i of dst.
				roadLaneDestination2 = new RoadLaneDestination();
				roadLaneDestination2.m_road = roadLaneDestination.m_road;
				roadLaneDestination2.m_lane = roadLaneDestination.m_lane;
				roadLaneDestination2.m_types = roadLaneDestination.m_types;
				roadLaneDestination2.CalculateData(dst, i);
				roadLaneDestination2.m_next = dst.m_lanes[i].m_destinations;
				dst.m_lanes[i].m_destinations = roadLaneDestination2;
				modified = true;
			}
		}
		return num;
	}

	/// <summary>
	/// For every lane, unlinks destinations whose target road has ID 0 or that share no type bit
	/// across this lane, the target lane and the destination, and narrows the rest to the two
	/// lanes' common mask.
	/// </summary>
	public static void RemoveInvalidDestinations(RoadData r, OwnerBase owner, GameState gameState)
	{
		for (int i = 0; i < r.m_lanes.Length; i++)
		{
			RoadLaneDestination roadLaneDestination = null;
			RoadLaneDestination roadLaneDestination2 = r.m_lanes[i].m_destinations;
			while (roadLaneDestination2 != null)
			{
				if (roadLaneDestination2.m_road.m_objectID == 0u || (r.m_lanes[i].m_typeMask & roadLaneDestination2.m_road.m_lanes[roadLaneDestination2.m_lane].m_typeMask & roadLaneDestination2.m_types) == 0)
				{
					RoadLaneDestination next = roadLaneDestination2.m_next;
					if (roadLaneDestination != null)
					{
						roadLaneDestination.m_next = next;
					}
					else
					{
						r.m_lanes[i].m_destinations = next;
					}
					// The detached node's m_next is cleared, and the predecessor is not advanced,
					// so the following node is checked against the same predecessor.
					roadLaneDestination2.m_next = null;
					roadLaneDestination2 = next;
				}
				else
				{
					roadLaneDestination2.m_types &= (r.m_lanes[i].m_typeMask & roadLaneDestination2.m_road.m_lanes[roadLaneDestination2.m_lane].m_typeMask);
					roadLaneDestination = roadLaneDestination2;
					roadLaneDestination2 = roadLaneDestination2.m_next;
				}
			}
		}
	}

	[NonSerialized]
	public RoadData m_road;

	public int m_flag;
}
