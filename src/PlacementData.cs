/*
 * Holds the placement state of a world object: position, angle, elevation and whether it stays
 * locked to its parent. This state is stored both through .NET SerializationInfo and through the
 * compact DataSerializer format. GenerateChildren rebuilds a prefab's generated child objects
 * while holding a lock on this object, reusing hidden children built from the same prefab object.
 * It places each child either along a road lane's Bezier curve or relative to this object's own
 * position and angle. Children it does not reuse are unlinked and handed to the game state.
 */
using System;
using System.Runtime.Serialization;
using System.Threading;
using UnityEngine;

[Serializable]
public class PlacementData : ObjectData
{
	public FixedVector3D m_position;
	public int m_angle;
	public int m_elevation;
	public bool m_lockedToParent;

	public PlacementData()
	{
	}

	/// <summary>
	/// Elevation is read only when the data-format version reaches the given value; older data
	/// leaves it 0.
	/// </summary>
	protected PlacementData(SerializationInfo info, StreamingContext context)
		: base(info, context)
	{
		m_position = (FixedVector3D)info.GetValue("position", typeof(FixedVector3D));
		m_lockedToParent = info.GetBoolean("lockedToParent");
		m_angle = info.GetInt32("angle");
		if (m_gameState.m_dataFormatVersion >= 2012021500)
			m_elevation = info.GetInt32("elevation");
	}

	public override void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		base.GetObjectData(info, context);
		info.AddValue("position", m_position);
		info.AddValue("lockedToParent", m_lockedToParent);
		info.AddValue("angle", m_angle);
		info.AddValue("elevation", m_elevation);
	}

	/// <summary>
	/// Write order must match Deserialize: 24-bit position, angle and elevation, then the lock
	/// flag.
	/// </summary>
	public override void Serialize(DataSerializer s)
	{
		base.Serialize(s);
		m_position.Serialize24(s);
		s.WriteInt24(m_angle);
		s.WriteInt24(m_elevation);
		s.WriteBool(m_lockedToParent);
	}

	public override void Deserialize(DataSerializer s)
	{
		base.Deserialize(s);
		m_position.Deserialize24(s);
		m_angle = s.ReadInt24();
		m_elevation = s.ReadInt24();
		m_lockedToParent = s.ReadBool();
	}

	public override void AfterDeserialize(DataSerializer s)
	{
		base.AfterDeserialize(s);
	}

	/// <summary>
	/// Children with m_generated of -1 are left alone by every pass. The seed comes from position
	/// bits, so the random choices follow the position.
	/// </summary>
	protected void GenerateChildren(PlaceableObject prefab, uint color1, uint color2, RoadData roadAlign, int laneIndex, int lanePos)
	{
		while (!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT))
			;
		try
		{
			UInt64 seed = FixedMath.CalculateSeed((m_position.x ^ m_position.z) >> 12);
			// Hides every generated child and unregisters those with an object ID; the ones reused
			// below are made visible again.
			for (ObjectData od = m_children, nextod; od != null; od = nextod)
			{
				nextod = od.m_nextChild;
				if (od.m_generated != -1)
				{
					od.m_visible = false;
					if (od.m_objectID != 0)
						m_gameState.m_objectManager.RemoveObject(od);
				}
			}
			for (int i = 0; i < prefab.m_children.Length; i++)
			{
				PlaceableChild ch = prefab.m_children[i];
				if (FixedMath.Random(ref seed, 100) < ch.m_probability)
				{
					PlaceableObject prefabObject = ch.m_object.GetVariation(ref seed);
					if (roadAlign != null && ch.m_optional)
					{
						RoadLane ln = roadAlign.m_lanes[laneIndex];
						int lx = Mathf.Clamp(lanePos + ch.m_x, 0, ln.m_length);
						// Optional children are dropped when their clamped lane position lies
						// within 6144 of either end of the lane.
						if (lx < 6144 || lx > ln.m_length - 6144)
							continue;
					}
					PlacementData od = null;
					// Reuses the first hidden, enabled, generated child built from the same prefab
					// object.
					for (ObjectData bd = m_children, nextbd; bd != null; bd = nextbd)
					{
						nextbd = bd.m_nextChild;
						if (bd.m_generated != -1 && !bd.m_visible && !bd.m_disabled)
						{
							if (bd is PropData && ((PropData)bd).m_prefabObject == prefabObject)
							{
								od = (PropData)bd;
								break;
							}
							else if (bd is BuildingData && ((BuildingData)bd).m_prefabObject == prefabObject)
							{
								od = (BuildingData)bd;
								break;
							}
						}
					}
					if (od == null)
					{
						od = prefabObject.CreatePlacementData();
						od.m_gameState = m_gameState;
						od.m_owner = m_owner;
						od.m_parent = this;
						od.m_generated = 1;
						od.m_nextChild = m_children;
						m_children = od;
					}

					if (od is BuildingData)
					{
						BuildingData bd = (BuildingData)od;
						bd.m_color1 = color1;
						bd.m_color2 = color2;
					}

					od.m_optional = ch.m_optional;
					od.m_disabled = false;
					od.m_visible = true;
					od.m_lockedToParent = ch.m_lockedToParent;
					if (roadAlign != null)
					{
						RoadLane ln = roadAlign.m_lanes[laneIndex];
						// On lanes with a negative offset, the child's offsets are mirrored and
						// its angle is turned by half of the 65536-unit circle.
						int cx = ln.m_offset < 0 ? -ch.m_x : ch.m_x;
						int cz = ln.m_offset < 0 ? -ch.m_z : ch.m_z;
						if (laneIndex >= roadAlign.m_type.m_laneCountA + roadAlign.m_type.m_laneCountB &&
							roadAlign.m_type.m_platformWidth > 0 && od is PropData && ((PropData)od).m_prefabObject.m_generatedInfo.m_radius > 1 << 9)
						{
							// Large props on lanes past the A and B counts, on a road with a
							// platform, are shifted 1536 sideways.
							cz += ln.m_offset < 0 ? 1536 : -1536;
						}
						int ca = ln.m_offset < 0 ? (ch.m_angle + 32768) : ch.m_angle;
						int lx = Mathf.Clamp(lanePos + cx, 0, ln.m_length);
						// The lane table has one entry per 4096 units, and << 8 >> 8 sign-extends
						// its low 24 bits. The result ix holds a segment index above bit 15 and a
						// 15-bit Bezier parameter below it. For example, lx = 6144 reads entries 1
						// and 2 and takes their midpoint.
						int ix0 = ln.m_bezierPos[lx >> 12] << 8 >> 8;
						int ix1 = ln.m_bezierPos[(lx + 4095) >> 12] << 8 >> 8;
						int ix = Mathf.Clamp((int)(ix0 + ((long)(ix1 - ix0) * (lx & 4095) >> 12)), 0, (roadAlign.m_segments.Length << 15) - 1);
						RoadSegmentData sg = roadAlign.m_segments[ix >> 15];
						od.m_position = FixedMath.BezierPosition3D(sg.m_v1, sg.m_v2, sg.m_v3, sg.m_v4, ix & 32767);
						FixedVector3D ta = FixedMath.BezierTangent3D(sg.m_v1, sg.m_v2, sg.m_v3, sg.m_v4, ix & 32767);
						// Perpendicular to the tangent, normalised to 1 << 16, so the >> 16 below
						// offsets the position by the lane offset plus cz in world units.
						FixedVector2D tan = new FixedVector2D(ta.z, -ta.x);
						FixedMath.Normalize2D(ref tan, 1 << 16);
						od.m_position.x += (tan.x * (ln.m_offset + cz)) >> 16;
						od.m_position.y += ch.m_y;
						od.m_position.z += (tan.z * (ln.m_offset + cz)) >> 16;
						od.m_angle = FixedMath.Atan2(tan) + ca & 65535;
						// Stores the coarse curve position ix >> 10 in place of 1.
						od.m_generated = ix >> 10;
					}
					else
					{
						// Rotates the child's local offset by this object's angle.
						od.m_position.x = m_position.x + FixedMath.Cos(m_angle, ch.m_x) + FixedMath.Sin(m_angle, ch.m_z);
						od.m_position.y = m_position.y + ch.m_y;
						od.m_position.z = m_position.z - FixedMath.Sin(m_angle, ch.m_x) + FixedMath.Cos(m_angle, ch.m_z);
						od.m_angle = m_angle + ch.m_angle & 65535;
						od.m_generated = 1;
					}

					if (od is PropData)
						((PropData)od).m_activeState = PropState.OK;
					od.UpdatePosition();
					od.UpdateBounds();
					if (m_objectID != 0)
						m_gameState.m_objectManager.AddObject(od);
				}
			}
			// Unlinks every generated child left hidden and enabled, and passes it to
			// AddUpdatedObject.
			ObjectData prev = null;
			for (ObjectData nextod, od = m_children; od != null; od = nextod)
			{
				nextod = od.m_nextChild;
				if (od.m_generated != -1 && !od.m_visible && !od.m_disabled)
				{
					m_gameState.AddUpdatedObject(od, false);
					od.m_nextChild = null;
					od.m_parent = null;
					if (prev != null)
						prev.m_nextChild = nextod;
					else
						m_children = nextod;
				}
				else
					prev = od;
			}
		}
		finally
		{
			Monitor.Exit(this);
		}
	}
	
	/// <summary>
	/// Base placements do nothing on a position change, report zero maintenance and electricity,
	/// and use their own position as the door, ignoring the seed.
	/// </summary>
	public virtual void UpdatePosition()
	{
	}

	public virtual int GetDailyMaintenanceRequirement()
	{
		return 0;
	}

	public virtual int GetDailyElectricityConsumption()
	{
		return 0;
	}

	public virtual FixedVector3D GetDoorPosition(ref UInt64 seed)
	{
		return m_position;
	}
}
