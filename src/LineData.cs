using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;
using UnityEngine;

/// <summary>
/// A transport line of one vehicle type. m_stops starts at the line's depot and lists the stops in
/// driving order; a complete line drives from the last stop back to the depot, which stands only
/// once, at index 0. Each stop holds the road path to the next one. By the timetables, vehicles
/// leave the depot, stop at every stop in turn and return to the depot. Times are DateTime ticks.
/// The line's own monitor guards m_stops.
/// </summary>
[Serializable]
public class LineData : ObjectData
{
	/// <summary>
	/// One stop of the line: where it is, the path to the next stop, the vehicle standing at it,
	/// and its leg in the transport graph that citizens plan their trips on.
	/// </summary>
	[Serializable]
	public class Stop : IDataContainer
	{
		public LineData m_line;
		public IStopData m_stop;
		public int m_passengerCount; // citizens waiting here for this line
		public RoadPathSegment[] m_path; // to the next stop; null while unknown or not needed
		public bool m_pathDirty; // the path must be searched again
		public long m_timeOffset; // scheduled departure from here, after departing the first stop
		public TransportPathSegment m_segment; // the ride from here to the next stop
		public LineData.Vehicle m_stoppedVehicle;
		public int m_division; // the transport manager's stop grid cell
		public LineData.Stop m_nextInDivision;
		[NonSerialized]
		public LineData.Stop m_tempNext;
		[NonSerialized]
		internal PathManager.PathFindAction m_pathFindAction;

		public Stop()
		{
		}

		public Stop(LineData line, IStopData stop)
		{
			m_line = line;
			m_stop = stop;
			m_pathDirty = true;
		}

		/// <summary>
		/// A partial stream carries the stop object by its ID alone, while it has one.
		/// </summary>
		public void Serialize(DataSerializer s)
		{
			ObjectData stop = (ObjectData)m_stop;
			s.WriteObject(m_line);
			if (s.partial)
			{
				s.WriteUInt24(stop != null ? stop.m_objectID : 0);
				s.WriteObject((stop != null && stop.m_objectID == 0) ? stop : null);
			}
			else
			{
				s.WriteObject(stop);
			}
			s.WriteInt24(m_passengerCount);
			s.WriteBool(m_pathDirty);
			s.WriteLong64(m_timeOffset);
			s.WriteInt16(m_division);
			if (!s.partial)
			{
				s.WriteObjectArray<RoadPathSegment>(m_path);
				s.WriteObject(m_segment);
				s.WriteObject(m_stoppedVehicle);
				s.WriteObject(m_nextInDivision);
			}
		}

		public void Deserialize(DataSerializer s)
		{
			m_line = (LineData)s.ReadObject();
			if (s.partial)
			{
				uint id = s.ReadUInt24();
				m_stop = s.ReadObject() as IStopData;
				if (id != 0)
				{
					m_stop = s.gameState.m_objectManager.GetObject(id) as IStopData;
					if (m_stop == null)
					{
						AllaNia.Log(LogLevel.Network, "Conflicting action: stopID not found!");
					}
				}
			}
			else
			{
				m_stop = s.ReadObject() as IStopData;
			}
			m_passengerCount = s.ReadInt24();
			m_pathDirty = s.ReadBool();
			m_timeOffset = s.ReadLong64();
			m_division = s.ReadInt16();
			if (!s.partial)
			{
				m_path = s.ReadObjectArray<RoadPathSegment>();
				m_segment = (TransportPathSegment)s.ReadObject();
				m_stoppedVehicle = (LineData.Vehicle)s.ReadObject();
				m_nextInDivision = (LineData.Stop)s.ReadObject();
			}
		}

		public void AfterDeserialize(DataSerializer s)
		{
		}
	}

	/// <summary>
	/// A vehicle on a run of the line. m_nextStopIndex is the stop it drives to or stands at (0
	/// when it heads back into the depot); m_nextDeparture is when it leaves the stop it stands
	/// at, 0 while it drives; m_waitingForPath is the stop whose onward path it waits for, -1 when
	/// none.
	/// </summary>
	[Serializable]
	public class Vehicle : IDataContainer
	{
		public LineData m_line;
		public VehicleData m_vehicle;
		public DepotData.Vehicle m_depotVehicle;
		public int m_nextStopIndex = -1;
		public long m_departure; // the timetable departure of this run from the first stop
		public long m_nextDeparture;
		public int m_waitingForPath = -1;
		public int m_annoyedCounter;
		public int m_angryCounter;

		public Vehicle()
		{
		}

		public Vehicle(LineData line, VehicleData vehicle, DepotData.Vehicle depotVehicle)
		{
			m_line = line;
			m_vehicle = vehicle;
			m_depotVehicle = depotVehicle;
		}

		public void Serialize(DataSerializer s)
		{
			s.WriteObject(m_line);
			s.WriteObject(m_vehicle);
			s.WriteObject(m_depotVehicle);
			s.WriteInt16(m_nextStopIndex);
			s.WriteLong64(m_departure);
			s.WriteLong64(m_nextDeparture);
			s.WriteInt16(m_waitingForPath);
			s.WriteInt8(m_annoyedCounter);
			s.WriteInt8(m_angryCounter);
		}

		public void Deserialize(DataSerializer s)
		{
			m_line = (LineData)s.ReadObject();
			m_vehicle = (VehicleData)s.ReadObject();
			m_depotVehicle = (DepotData.Vehicle)s.ReadObject();
			m_nextStopIndex = s.ReadInt16();
			m_departure = s.ReadLong64();
			m_nextDeparture = s.ReadLong64();
			m_waitingForPath = s.ReadInt16();
			m_annoyedCounter = s.ReadInt8();
			m_angryCounter = s.ReadInt8();
		}

		public void AfterDeserialize(DataSerializer s)
		{
		}
	}

	/// <summary>
	/// A timetable for the weekdays whose bits are set in m_activeDays (bit 0 is Sunday): a
	/// departure every m_interval from m_startTime to m_endTime, one row each.
	/// </summary>
	[Serializable]
	public class TimeTable : IDataContainer
	{
		public int m_activeDays;
		public long m_startTime;
		public long m_endTime;
		public long m_interval;
		public int m_preferSize; // a VehicleObject.SizeClass
		public uint m_trainConfiguration; // 2 bits a car, 0 for a single vehicle
		public LineData.TimeTableRow[] m_rows;

		public void Serialize(DataSerializer s)
		{
			s.WriteInt8(m_activeDays);
			s.WriteLong64(m_startTime);
			s.WriteLong64(m_endTime);
			s.WriteLong64(m_interval);
			s.WriteInt8(m_preferSize);
			s.WriteUInt32(m_trainConfiguration);
			// The rows are written as a count plus one, so 0 stands for none at all.
			s.WriteInt16(m_rows != null ? m_rows.Length + 1 : 0);
			if (m_rows != null)
			{
				for (int i = 0; i < m_rows.Length; i++)
				{
					s.WriteLong64(m_rows[i].m_departure);
				}
			}
		}

		public void Deserialize(DataSerializer s)
		{
			m_activeDays = s.ReadInt8();
			m_startTime = s.ReadLong64();
			m_endTime = s.ReadLong64();
			m_interval = s.ReadLong64();
			m_preferSize = s.ReadInt8();
			m_trainConfiguration = s.ReadUInt32();
			int count = s.ReadInt16() - 1;
			m_rows = (count >= 0) ? new LineData.TimeTableRow[count] : null;
			for (int i = 0; i < count; i++)
			{
				m_rows[i].m_departure = s.ReadLong64();
			}
		}

		public void AfterDeserialize(DataSerializer s)
		{
		}
	}

	[Serializable]
	public struct TimeTableRow
	{
		public long m_departure; // from the start of the active day; may run past midnight
	}

	public VehicleTypeObject m_type;
	public int m_number;
	public string m_name;
	public DepotData m_depot;
	public LineData.Stop[] m_stops;
	public LineData.Vehicle[] m_vehicles;
	public LineData.TimeTable[] m_timeTables;
	public bool m_complete;
	public bool m_active = true;
	public long m_departureOffset; // from leaving the depot to leaving the first stop
	public long m_lineEditTime; // when the stops last changed; trips planned before are void
	public long m_estimatedDuration; // a round trip, whole 5 minutes
	public int m_lineLength;
	public int m_vehiclesNeededTop;
	public int m_vehiclesNeededAvg; // 1024 is one vehicle
	public long m_income; // a week's income, 1024 is one
	public long m_expenses; // a week's costs, 1024 is one
	public long m_currentIncome; // fares since the last tick
	public int m_cheaters; // fare dodgers in the last tick
	public int m_currentCheaters;
	public int m_transportedToday;
	public int m_totalTransported;
	public int m_maintenanceRequirement; // a week's needs, as stops count them
	public int m_electricityConsumption;
	public int m_fuelConsumption;
	public int m_driverRequirement; // minutes a week
	public long m_lastTickTime;
	[NonSerialized]
	public LineData m_nextLine;
	[NonSerialized]
	private bool m_segmentsDirty = true;

	public LineData()
	{
	}

	protected LineData(SerializationInfo info, StreamingContext context)
		: base(info, context)
	{
		m_type = DataStoreManager.GetVehicleTypeInfo(info.GetString("type"));
		m_number = info.GetInt32("number");
		m_name = info.GetString("name");
		m_depot = (DepotData)info.GetValue("depot", typeof(DepotData));
		m_stops = (LineData.Stop[])info.GetValue("stops", typeof(LineData.Stop[]));
		m_vehicles = (LineData.Vehicle[])info.GetValue("vehicles", typeof(LineData.Vehicle[]));
		m_timeTables = (LineData.TimeTable[])info.GetValue("timeTables", typeof(LineData.TimeTable[]));
		m_complete = info.GetBoolean("complete");
		m_active = info.GetBoolean("active");
		m_departureOffset = info.GetInt64("departureOffset");
		m_lineEditTime = info.GetInt64("lineEditTime");
		m_estimatedDuration = info.GetInt64("estimatedDuration");
		m_lineLength = info.GetInt32("lineLength");
		m_income = info.GetInt64("income");
		m_totalTransported = info.GetInt32("totalTransported");
		if (context.State != StreamingContextStates.Remoting)
		{
			m_nextLine = (LineData)info.GetValue("nextLine", typeof(LineData));
		}
	}

	public override void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		base.GetObjectData(info, context);
		info.AddValue("type", m_type.m_id);
		info.AddValue("number", m_number);
		info.AddValue("name", m_name);
		info.AddValue("depot", m_depot);
		info.AddValue("stops", m_stops);
		info.AddValue("vehicles", m_vehicles);
		info.AddValue("timeTables", m_timeTables);
		info.AddValue("complete", m_complete);
		info.AddValue("active", m_active);
		info.AddValue("departureOffset", m_departureOffset);
		info.AddValue("lineEditTime", m_lineEditTime);
		info.AddValue("estimatedDuration", m_estimatedDuration);
		info.AddValue("lineLength", m_lineLength);
		info.AddValue("income", m_income);
		info.AddValue("totalTransported", m_totalTransported);
		if (context.State != StreamingContextStates.Remoting)
		{
			info.AddValue("nextLine", m_nextLine);
		}
	}

	/// <summary>
	/// A partial stream (a new line in an action) carries the depot by ID and no stops or
	/// vehicles; actions change those by IDs of their own.
	/// </summary>
	public override void Serialize(DataSerializer s)
	{
		base.Serialize(s);
		s.WriteSharedString(m_type.m_id);
		s.WriteInt16(m_number);
		s.WriteUniqueString(m_name);
		s.WriteObjectArray<LineData.TimeTable>(m_timeTables);
		s.WriteBool(m_complete);
		s.WriteBool(m_active);
		s.WriteLong64(m_departureOffset);
		s.WriteLong64(m_lineEditTime);
		s.WriteLong64(m_estimatedDuration);
		s.WriteInt32(m_lineLength);
		s.WriteInt16(m_vehiclesNeededTop);
		s.WriteInt32(m_vehiclesNeededAvg);
		s.WriteLong64(m_income);
		s.WriteLong64(m_expenses);
		s.WriteLong64(m_currentIncome);
		s.WriteInt32(m_cheaters);
		s.WriteInt32(m_currentCheaters);
		s.WriteInt32(m_transportedToday);
		s.WriteInt32(m_totalTransported);
		s.WriteInt32(m_maintenanceRequirement);
		s.WriteInt32(m_electricityConsumption);
		s.WriteInt32(m_fuelConsumption);
		s.WriteInt32(m_driverRequirement);
		s.WriteLong64(m_lastTickTime);
		if (s.partial)
		{
			s.WriteUInt24(m_depot != null ? m_depot.m_objectID : 0);
			s.WriteObject((m_depot != null && m_depot.m_objectID == 0) ? m_depot : null);
		}
		else
		{
			s.WriteObject(m_depot);
			s.WriteObjectArray<LineData.Stop>(m_stops);
			s.WriteObjectArray<LineData.Vehicle>(m_vehicles);
			s.WriteObject(m_nextLine);
		}
	}

	public override void Deserialize(DataSerializer s)
	{
		base.Deserialize(s);
		m_type = DataStoreManager.GetVehicleTypeInfo(s.ReadSharedString());
		m_number = s.ReadInt16();
		m_name = s.ReadUniqueString();
		m_timeTables = s.ReadObjectArray<LineData.TimeTable>();
		m_complete = s.ReadBool();
		m_active = s.ReadBool();
		m_departureOffset = s.ReadLong64();
		m_lineEditTime = s.ReadLong64();
		m_estimatedDuration = s.ReadLong64();
		m_lineLength = s.ReadInt32();
		m_vehiclesNeededTop = s.ReadInt16();
		m_vehiclesNeededAvg = s.ReadInt32();
		m_income = s.ReadLong64();
		m_expenses = s.ReadLong64();
		m_currentIncome = s.ReadLong64();
		m_cheaters = s.ReadInt32();
		m_currentCheaters = s.ReadInt32();
		m_transportedToday = s.ReadInt32();
		m_totalTransported = s.ReadInt32();
		m_maintenanceRequirement = s.ReadInt32();
		m_electricityConsumption = s.ReadInt32();
		m_fuelConsumption = s.ReadInt32();
		m_driverRequirement = s.ReadInt32();
		m_lastTickTime = s.ReadLong64();
		if (s.partial)
		{
			uint id = s.ReadUInt24();
			m_depot = (DepotData)s.ReadObject();
			if (id != 0)
			{
				m_depot = m_gameState.m_objectManager.GetObject(id) as DepotData;
				if (m_depot == null)
				{
					m_objectID = uint.MaxValue;
					AllaNia.Log(LogLevel.Network, "Conflicting action: depotID not found!");
				}
			}
		}
		else
		{
			m_depot = (DepotData)s.ReadObject();
			m_stops = s.ReadObjectArray<LineData.Stop>();
			m_vehicles = s.ReadObjectArray<LineData.Vehicle>();
			m_nextLine = (LineData)s.ReadObject();
		}
		m_segmentsDirty = true;
	}

	public override void AfterDeserialize(DataSerializer s)
	{
		base.AfterDeserialize(s);
	}

	// ########## STOPS ##########

	private void Lock()
	{
		while (!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}
	}

	private int StopCount()
	{
		return (m_stops != null) ? m_stops.Length : 0;
	}

	/// <summary>
	/// Whether the stop at this index needs a path to the next one: all but the last of an open
	/// line do.
	/// </summary>
	private bool NeedsPath(int index)
	{
		int count = StopCount();
		return count >= 2 && (index < count - 1 || m_complete);
	}

	private void SetPathDirty(int index)
	{
		LineData.Stop stop = m_stops[index];
		stop.m_path = null;
		stop.m_pathDirty = NeedsPath(index);
		stop.m_pathFindAction = null;
	}

	/// <summary>
	/// The last place the stop stands in the line, or -1. A stop inserted again stands later than
	/// its first visit, so the search runs from the end.
	/// </summary>
	public int GetStopIndex(IStopData stop)
	{
		if (m_stops != null)
		{
			for (int i = m_stops.Length - 1; i >= 0; i--)
			{
				if (m_stops[i].m_stop == stop)
				{
					return i;
				}
			}
		}
		return -1;
	}

	/// <summary>
	/// Puts a stop in at the index. The first depot becomes the line's depot; the line's depot
	/// again closes the loop instead of standing twice. The stop before the new one gets a new
	/// path to search.
	/// </summary>
	public void InsertStop(int index, IStopData stop)
	{
		Lock();
		try
		{
			DepotData depot = stop as DepotData;
			if (depot != null && depot == m_depot && StopCount() != 0)
			{
				m_complete = true;
				SetPathDirty(m_stops.Length - 1);
				return;
			}
			if (depot != null && m_depot == null)
			{
				m_depot = depot;
			}
			int count = StopCount();
			index = Mathf.Clamp(index, 0, count);
			LineData.Stop[] stops = new LineData.Stop[count + 1];
			for (int i = 0; i < index; i++)
			{
				stops[i] = m_stops[i];
			}
			LineData.Stop newStop = new LineData.Stop(this, stop);
			stops[index] = newStop;
			for (int i = index; i < count; i++)
			{
				stops[i + 1] = m_stops[i];
			}
			m_stops = stops;
			SetPathDirty(index);
			if (index > 0)
			{
				SetPathDirty(index - 1);
			}
			else if (m_complete)
			{
				SetPathDirty(m_stops.Length - 1);
			}
			if (m_vehicles != null)
			{
				for (int i = 0; i < m_vehicles.Length; i++)
				{
					if (m_vehicles[i].m_nextStopIndex >= index)
					{
						m_vehicles[i].m_nextStopIndex++;
					}
					if (m_vehicles[i].m_waitingForPath >= index)
					{
						m_vehicles[i].m_waitingForPath++;
					}
				}
			}
			if (m_objectID != 0)
			{
				stop.AddToLine(newStop);
			}
		}
		finally
		{
			Monitor.Exit(this);
		}
	}

	/// <summary>
	/// Takes out the stop at the index. On a complete line index 0 first opens the loop, so the
	/// depot goes only with a second call. Losing the depot sends the running vehicles home.
	/// </summary>
	public void RemoveStop(int index)
	{
		Lock();
		try
		{
			int count = StopCount();
			if (index < 0 || index >= count)
			{
				return;
			}
			if (m_complete && index == 0)
			{
				m_complete = false;
				SetPathDirty(count - 1);
				return;
			}
			LineData.Stop removed = m_stops[index];
			LineData.Stop[] stops = new LineData.Stop[count - 1];
			for (int i = 0, j = 0; i < count; i++)
			{
				if (i != index)
				{
					stops[j++] = m_stops[i];
				}
			}
			m_stops = stops;
			if (stops.Length < 2)
			{
				m_complete = false;
			}
			if (removed.m_stoppedVehicle != null)
			{
				removed.m_stoppedVehicle.m_vehicle.m_errorState = VehicleData.ErrorState.NoError;
				removed.m_stoppedVehicle.m_nextDeparture = 0;
				removed.m_stoppedVehicle = null;
			}
			if (removed.m_pathFindAction != null)
			{
				removed.m_pathFindAction = null;
			}
			if (m_objectID != 0)
			{
				removed.m_stop.RemoveFromLine(removed);
			}
			if (removed.m_stop == m_depot && GetStopIndex(m_depot) == -1)
			{
				while (m_vehicles != null && m_vehicles.Length != 0)
				{
					ReturnToDepot(0);
				}
				m_depot = null;
			}
			if (index > 0)
			{
				SetPathDirty(index - 1);
			}
			else if (m_complete)
			{
				SetPathDirty(stops.Length - 1);
			}
			if (m_vehicles != null)
			{
				for (int i = 0; i < m_vehicles.Length; i++)
				{
					LineData.Vehicle vehicle = m_vehicles[i];
					if (vehicle.m_nextStopIndex > index)
					{
						vehicle.m_nextStopIndex--;
					}
					if (vehicle.m_nextStopIndex >= stops.Length)
					{
						vehicle.m_nextStopIndex = 0;
					}
					if (vehicle.m_waitingForPath >= index && vehicle.m_waitingForPath > 0)
					{
						vehicle.m_waitingForPath--;
					}
				}
			}
		}
		finally
		{
			Monitor.Exit(this);
		}
	}

	/// <summary>
	/// Runs after stops are inserted or removed: citizens' trips planned before this are void, the
	/// bounds follow the stops, and new paths are looked for.
	/// </summary>
	public void StopsUpdated()
	{
		if (m_gameState != null)
		{
			m_lineEditTime = m_gameState.m_simulationTime.Ticks;
		}
		if (m_objectID != 0)
		{
			m_gameState.m_objectManager.BeforeMoveObject(this);
			UpdateBounds();
			m_gameState.m_objectManager.AfterMoveObject(this);
			m_gameState.m_transportManager.m_linesUpdated = true;
		}
		else
		{
			UpdateBounds();
		}
		m_segmentsDirty = true;
		TickPaths(false);
	}

	/// <summary>
	/// Called before the old stop or depot is replaced by the new one (an upgrade): the line's
	/// stops move over to the new one.
	/// </summary>
	public void PreReplaceStop(IStopData oldStop, IStopData newStop)
	{
		Lock();
		try
		{
			if (m_depot != null && (object)m_depot == oldStop)
			{
				m_depot = newStop as DepotData;
			}
			if (m_stops != null)
			{
				for (int i = 0; i < m_stops.Length; i++)
				{
					if (m_stops[i].m_stop == oldStop)
					{
						if (m_objectID != 0)
						{
							oldStop.RemoveFromLine(m_stops[i]);
						}
						m_stops[i].m_stop = newStop;
					}
				}
			}
		}
		finally
		{
			Monitor.Exit(this);
		}
	}

	/// <summary>
	/// Called once the new stop is in place: it is counted, and paths to and from it are searched
	/// again.
	/// </summary>
	public void PostReplaceStop(IStopData oldStop, IStopData newStop)
	{
		Lock();
		try
		{
			bool found = false;
			if (m_stops != null)
			{
				for (int i = 0; i < m_stops.Length; i++)
				{
					if (m_stops[i].m_stop == newStop)
					{
						found = true;
						if (m_objectID != 0)
						{
							newStop.AddToLine(m_stops[i]);
						}
						SetPathDirty(i);
						if (i > 0)
						{
							SetPathDirty(i - 1);
						}
						else if (m_complete)
						{
							SetPathDirty(m_stops.Length - 1);
						}
					}
				}
			}
			if (found && m_gameState != null)
			{
				m_lineEditTime = m_gameState.m_simulationTime.Ticks;
				m_segmentsDirty = true;
			}
		}
		finally
		{
			Monitor.Exit(this);
		}
	}

	// ########## INFORMATION ##########

	public override string GetName()
	{
		string type = Locale.Get("GUI_ITEM_" + m_type.m_id);
		if (m_name != null)
		{
			return string.Format(Locale.Get("GUI_LINE_PATTERN_TYPE_NAME"), type, m_number, m_name);
		}
		return string.Format(Locale.Get("GUI_LINE_PATTERN_TYPE"), type, m_number);
	}

	/// <summary>
	/// The ticket zone of the stop at the index (wrapping round), in the owner's zone map.
	/// </summary>
	public int GetZone(int stopIndex)
	{
		CompanyData company = m_owner as CompanyData;
		if (company == null || m_stops == null || m_stops.Length == 0)
		{
			return 0;
		}
		return company.GetZone(m_stops[stopIndex % m_stops.Length].m_stop.m_position);
	}

	/// <summary>
	/// The quality of a ride from the stop, 0..100: the stop's own quality and that of the depot's
	/// vehicles, half each.
	/// </summary>
	public int GetQuality(int stopIndex)
	{
		if (m_stops == null || m_stops.Length == 0)
		{
			return 0;
		}
		int quality = m_stops[stopIndex % m_stops.Length].m_stop.GetQuality();
		if (m_depot != null)
		{
			quality = (quality + m_depot.GetQuality()) >> 1;
		}
		return Mathf.Clamp(quality, 0, 100);
	}

	public void SetActive(bool active)
	{
		m_active = active;
		m_segmentsDirty = true;
		if (m_gameState != null)
		{
			m_gameState.m_transportManager.m_linesUpdated = true;
		}
	}

	public void SetTimeTables(LineData.TimeTable[] timeTables)
	{
		m_timeTables = timeTables;
		UpdateVehiclesNeeded();
		if (m_gameState != null)
		{
			m_gameState.m_transportManager.m_linesUpdated = true;
		}
	}

	/// <summary>
	/// The box around the stops and the roads of the paths between them.
	/// </summary>
	public override void UpdateBounds()
	{
		m_bounds = new FixedBounds3D(true);
		if (m_stops == null)
		{
			return;
		}
		for (int i = 0; i < m_stops.Length; i++)
		{
			FixedVector3D position = m_stops[i].m_stop.m_position;
			m_bounds.AddPoint(position.x, position.y, position.z);
			RoadPathSegment[] path = m_stops[i].m_path;
			if (path != null)
			{
				for (int j = 0; j < path.Length; j++)
				{
					if (path[j].m_road != null)
					{
						m_bounds.AddBounds(path[j].m_road.m_bounds);
					}
				}
			}
		}
	}

	// ########## SIMULATION ##########

	public override void OnAddToSimulation(uint id)
	{
		base.OnAddToSimulation(id);
		m_gameState.m_transportManager.AddLine(this);
		if (m_stops != null)
		{
			for (int i = 0; i < m_stops.Length; i++)
			{
				m_stops[i].m_stop.AddToLine(m_stops[i]);
			}
		}
		m_segmentsDirty = true;
	}

	/// <summary>
	/// The line's vehicles go back to the depot, its stops forget it, and its legs leave the
	/// transport graph.
	/// </summary>
	public override void OnRemoveFromSimulation()
	{
		while (m_vehicles != null && m_vehicles.Length != 0)
		{
			ReturnToDepot(0);
		}
		if (m_stops != null)
		{
			for (int i = 0; i < m_stops.Length; i++)
			{
				m_stops[i].m_stoppedVehicle = null;
				m_stops[i].m_stop.RemoveFromLine(m_stops[i]);
			}
		}
		RemoveSegments();
		m_gameState.m_transportManager.RemoveLine(this);
		base.OnRemoveFromSimulation();
	}

	public void RemoveVehicle(int index)
	{
		LineData.Vehicle vehicle = m_vehicles[index];
		LineData.Vehicle[] vehicles = new LineData.Vehicle[m_vehicles.Length - 1];
		for (int i = 0, j = 0; i < m_vehicles.Length; i++)
		{
			if (i != index)
			{
				vehicles[j++] = m_vehicles[i];
			}
		}
		m_vehicles = vehicles;
		if (m_stops != null)
		{
			for (int i = 0; i < m_stops.Length; i++)
			{
				if (m_stops[i].m_stoppedVehicle == vehicle)
				{
					m_stops[i].m_stoppedVehicle = null;
				}
			}
		}
		if (vehicle.m_vehicle != null)
		{
			vehicle.m_vehicle.m_lineVehicle = null;
			if (IsPlaced(vehicle.m_vehicle))
			{
				m_gameState.m_objectManager.RemoveVehicle(vehicle.m_vehicle);
			}
		}
		m_gameState.m_transportManager.m_vehiclesUpdated = true;
	}

	private void ReturnToDepot(int index)
	{
		DepotData.Vehicle depotVehicle = m_vehicles[index].m_depotVehicle;
		RemoveVehicle(index);
		if (m_depot != null && depotVehicle != null)
		{
			m_depot.EnterVehicle(depotVehicle);
		}
	}

	/// <summary>
	/// Runs about once every 64 frames: vehicles leave the depot by the timetables, stop, move on
	/// and come back, and the line's weekly figures are updated.
	/// </summary>
	public void SimulationTick(uint frame)
	{
		long now = m_gameState.m_simulationTime.Ticks;
		long span = (m_lastTickTime != 0 && now > m_lastTickTime) ? now - m_lastTickTime : (long)m_gameState.m_frameTimeSpan << 6;
		Lock();
		try
		{
			if (m_lastTickTime != 0 && m_active && m_complete && m_depot != null && StopCount() >= 2 && m_timeTables != null)
			{
				DepartByTimeTables(m_lastTickTime, now);
			}
			if (m_vehicles != null)
			{
				for (int i = m_vehicles.Length - 1; i >= 0; i--)
				{
					TickVehicle(i, now);
				}
			}
		}
		finally
		{
			Monitor.Exit(this);
		}
		m_lastTickTime = now;
		UpdateFigures(span);
	}

	/// <summary>
	/// Sends out a vehicle for every departure from the first stop that falls after the last tick,
	/// less the time from the depot to there. Rows may run past midnight into the next day.
	/// </summary>
	private void DepartByTimeTables(long from, long to)
	{
		long day = TimeSpan.TicksPerDay;
		for (long dayStart = (from / day - 2) * day; dayStart <= to; dayStart += day)
		{
			int weekday = (int)new DateTime(dayStart).DayOfWeek;
			for (int i = 0; i < m_timeTables.Length; i++)
			{
				LineData.TimeTable timeTable = m_timeTables[i];
				if (timeTable == null || timeTable.m_rows == null || (timeTable.m_activeDays & (1 << weekday)) == 0)
				{
					continue;
				}
				for (int j = 0; j < timeTable.m_rows.Length; j++)
				{
					long departure = dayStart + timeTable.m_rows[j].m_departure;
					long leave = departure - m_departureOffset;
					if (leave > from && leave <= to)
					{
						Depart(timeTable, departure);
					}
				}
			}
		}
	}

	private void Depart(LineData.TimeTable timeTable, long departure)
	{
		DepotData.Vehicle depotVehicle = m_depot.DepartVehicle((VehicleObject.SizeClass)timeTable.m_preferSize, timeTable.m_trainConfiguration, false);
		if (depotVehicle == null)
		{
			return;
		}
		VehicleData vehicle;
		if (depotVehicle.m_cars != null && depotVehicle.m_cars.Length != 0)
		{
			vehicle = CreateVehicle(depotVehicle.m_cars[0].m_prefab);
			for (int i = 1; i < depotVehicle.m_cars.Length; i++)
			{
				vehicle.AddTrailer(depotVehicle.m_cars[i].m_prefab);
			}
		}
		else
		{
			vehicle = CreateVehicle(depotVehicle.m_prefab);
			if (depotVehicle.m_prefab.m_trailers != null)
			{
				for (int i = 0; i < depotVehicle.m_prefab.m_trailers.Length; i++)
				{
					vehicle.AddTrailer(depotVehicle.m_prefab.m_trailers[i]);
				}
			}
		}
		LineData.Vehicle lineVehicle = new LineData.Vehicle(this, vehicle, depotVehicle);
		lineVehicle.m_departure = departure;
		lineVehicle.m_nextStopIndex = 0;
		vehicle.m_lineVehicle = lineVehicle;
		depotVehicle.m_lineVehicle = lineVehicle;
		if (depotVehicle.m_cars != null)
		{
			for (int i = 0; i < depotVehicle.m_cars.Length; i++)
			{
				depotVehicle.m_cars[i].m_lineVehicle = lineVehicle;
			}
		}
		LineData.Vehicle[] vehicles = new LineData.Vehicle[(m_vehicles != null) ? m_vehicles.Length + 1 : 1];
		for (int i = 0; i < vehicles.Length - 1; i++)
		{
			vehicles[i] = m_vehicles[i];
		}
		vehicles[vehicles.Length - 1] = lineVehicle;
		m_vehicles = vehicles;
		m_gameState.m_transportManager.m_vehiclesUpdated = true;
		StartLeg(lineVehicle, 0);
	}

	private VehicleData CreateVehicle(VehicleObject prefab)
	{
		VehicleData vehicle = m_type.m_waterVehicle ? new WaterVehicleData() : new VehicleData();
		vehicle.m_gameState = m_gameState;
		vehicle.m_prefabObject = prefab;
		vehicle.m_owner = m_owner;
		CompanyData company = m_owner as CompanyData;
		vehicle.m_color1 = (company != null) ? company.m_color1 : uint.MaxValue;
		vehicle.m_color2 = (company != null) ? company.m_color2 : uint.MaxValue;
		return vehicle;
	}

	private void GetStopLane(IStopData stop, RoadData road, bool enter, out int laneIndex, out int lanePos)
	{
		if (m_type.m_trackVehicle)
		{
			stop.GetTramStopSegment(road, enter, out laneIndex, out lanePos);
		}
		else if (m_type.m_trolleyVehicle)
		{
			stop.GetTrolleyStopSegment(road, enter, out laneIndex, out lanePos);
		}
		else
		{
			laneIndex = stop.GetLaneIndex(road, enter);
			lanePos = stop.GetLanePosition(road, enter);
		}
	}

	/// <summary>
	/// Sends the vehicle from the stop at the index towards the next one. Without a path it waits
	/// where it is; a vehicle leaving the depot comes into the world only with its first path.
	/// </summary>
	private void StartLeg(LineData.Vehicle lineVehicle, int index)
	{
		int next = (index + 1) % m_stops.Length;
		LineData.Stop from = m_stops[index];
		LineData.Stop to = m_stops[next];
		VehicleData vehicle = lineVehicle.m_vehicle;
		if (m_type.m_waterVehicle)
		{
			bool placed = IsPlaced(vehicle);
			vehicle.SetTarget(from.m_stop.m_position, to.m_stop.m_position);
			if (!placed)
			{
				AddToWorld(vehicle);
			}
		}
		else
		{
			if (from.m_pathDirty || from.m_path == null || from.m_path.Length == 0 || PathBroken(from.m_path))
			{
				from.m_pathDirty = true;
				lineVehicle.m_waitingForPath = index;
				return;
			}
			RoadData toRoad = to.m_stop.GetRoad();
			int endLane;
			int endPos;
			GetStopLane(to.m_stop, toRoad, true, out endLane, out endPos);
			if (vehicle.m_path == null)
			{
				int startLane;
				int startPos;
				GetStopLane(from.m_stop, from.m_stop.GetRoad(), false, out startLane, out startPos);
				if (!vehicle.AddPath(from.m_path, startLane, startPos, endLane, endPos))
				{
					lineVehicle.m_waitingForPath = index;
					return;
				}
				AddToWorld(vehicle);
			}
			else
			{
				vehicle.AddPath(from.m_path, -1, 0, endLane, endPos);
			}
		}
		vehicle.m_errorState = (vehicle.m_errorState == VehicleData.ErrorState.Stopped) ? VehicleData.ErrorState.NoError : vehicle.m_errorState;
		if (from.m_stoppedVehicle == lineVehicle)
		{
			from.m_stoppedVehicle = null;
		}
		lineVehicle.m_waitingForPath = -1;
		lineVehicle.m_nextDeparture = 0;
		lineVehicle.m_nextStopIndex = next;
	}

	private static bool IsPlaced(VehicleData vehicle)
	{
		return (vehicle is WaterVehicleData) ? vehicle.m_position.x != -2000000000 : vehicle.m_path != null;
	}

	private void AddToWorld(VehicleData vehicle)
	{
		for (VehicleData car = vehicle; car != null; car = car.m_trailer)
		{
			m_gameState.m_objectManager.AddVehicle(car);
		}
	}

	private static bool PathBroken(RoadPathSegment[] path)
	{
		for (int i = 0; i < path.Length; i++)
		{
			if (path[i] == null || path[i].m_road == null)
			{
				return true;
			}
		}
		return false;
	}

	private bool Arrived(VehicleData vehicle, LineData.Stop stop)
	{
		if (m_type.m_waterVehicle)
		{
			return FixedMath.VectorLengthSq3D(new FixedVector3D(stop.m_stop.m_position.x, vehicle.m_position.y, stop.m_stop.m_position.z) - vehicle.m_position) < (1L << 20) && vehicle.m_frameData2.m_speed < 16;
		}
		return vehicle.m_path != null && vehicle.m_frameData2.m_segmentIndex == vehicle.m_path.Length - 1 && vehicle.m_frameData2.m_segmentPos >= vehicle.m_endPos - 24576 && vehicle.m_frameData2.m_speed < 8;
	}

	/// <summary>
	/// One vehicle's step: waiting for a path, standing at a stop until it may leave, or driving
	/// until it reaches the next stop. A vehicle back at the depot, or one that cannot go on,
	/// returns to the depot.
	/// </summary>
	private void TickVehicle(int index, long now)
	{
		LineData.Vehicle lineVehicle = m_vehicles[index];
		VehicleData vehicle = lineVehicle.m_vehicle;
		lineVehicle.m_annoyedCounter = Mathf.Max(0, lineVehicle.m_annoyedCounter - 1);
		lineVehicle.m_angryCounter = Mathf.Max(0, lineVehicle.m_angryCounter - 1);
		int count = StopCount();
		if (vehicle == null || count < 2 || m_depot == null)
		{
			ReturnToDepot(index);
			return;
		}
		if (vehicle.m_errorState == VehicleData.ErrorState.FatalError || vehicle.m_errorState == VehicleData.ErrorState.Deleted || vehicle.m_errorState == VehicleData.ErrorState.PathObsolete)
		{
			if (lineVehicle.m_nextStopIndex > 0 && lineVehicle.m_nextStopIndex <= count)
			{
				m_stops[lineVehicle.m_nextStopIndex - 1].m_pathDirty = true;
			}
			ReturnToDepot(index);
			return;
		}
		if (lineVehicle.m_waitingForPath != -1)
		{
			int waiting = Mathf.Min(lineVehicle.m_waitingForPath, count - 1);
			if (m_stops[waiting].m_pathDirty)
			{
				return;
			}
			if (m_stops[waiting].m_path == null)
			{
				// No way on: the run ends here.
				ReturnToDepot(index);
			}
			else if (now >= lineVehicle.m_nextDeparture)
			{
				StartLeg(lineVehicle, waiting);
			}
			return;
		}
		int stopIndex = Mathf.Clamp(lineVehicle.m_nextStopIndex, 0, count - 1);
		if (lineVehicle.m_nextDeparture != 0)
		{
			// Standing at a stop: it leaves once the passengers are in and the timetable allows.
			if (now >= lineVehicle.m_nextDeparture && vehicle.m_stopTimer > 200 && vehicle.m_stopTimer >= m_type.m_stopTime * 60)
			{
				StartLeg(lineVehicle, stopIndex);
			}
			return;
		}
		if (!Arrived(vehicle, m_stops[stopIndex]))
		{
			return;
		}
		if (stopIndex == 0)
		{
			ReturnToDepot(index);
			return;
		}
		LineData.Stop stop = m_stops[stopIndex];
		if (stop.m_stop.CanStopHere() && stop.m_stoppedVehicle == null)
		{
			vehicle.m_errorState = VehicleData.ErrorState.Stopped;
			vehicle.m_stopTimer = 0;
			stop.m_stoppedVehicle = lineVehicle;
			lineVehicle.m_nextDeparture = Math.Max(now + 1, lineVehicle.m_departure + stop.m_timeOffset);
		}
		else if (!stop.m_stop.CanStopHere())
		{
			StartLeg(lineVehicle, stopIndex);
		}
	}

	/// <summary>
	/// Weekly figures the company's accounts read: income as a moving average over about a quarter
	/// of a week, the needs of the stops, depot and running vehicles, and what those cost.
	/// </summary>
	private void UpdateFigures(long span)
	{
		long ticksPerWeek = Math.Max(1L, TimeSpan.TicksPerDay * 7 / Math.Max(1L, span));
		long count = Math.Max(1L, ticksPerWeek >> 2);
		long weekly = (m_currentIncome * ticksPerWeek) << 10;
		m_income = (m_income * (count - 1) + weekly + (count >> 1)) / count;
		m_currentIncome = 0;
		m_cheaters = m_currentCheaters;
		m_currentCheaters = 0;
		int maintenance = 0;
		int electricity = 0;
		int fuel = 0;
		int drivers = 0;
		if (m_stops != null)
		{
			for (int i = 0; i < m_stops.Length; i++)
			{
				// A stop shared by several lines is split between them; the depot likewise.
				PlacementData place = (PlacementData)m_stops[i].m_stop;
				int lines = Mathf.Max(1, (place is StopData) ? ((StopData)place).GetLineCount() : ((DepotData)place).GetLineCount());
				maintenance += place.GetDailyMaintenanceRequirement() * 7 / lines;
				electricity += place.GetDailyElectricityConsumption() * 7 / lines;
			}
		}
		if (m_vehicles != null)
		{
			for (int i = 0; i < m_vehicles.Length; i++)
			{
				for (VehicleData car = m_vehicles[i].m_vehicle; car != null; car = car.m_trailer)
				{
					maintenance += car.m_prefabObject.GetMaintenanceRequirement() * 7;
					electricity += car.m_prefabObject.GetElectricityConsumption() * 7;
					fuel += car.m_prefabObject.GetFuelConsumption() * 7;
				}
				drivers += 7 * 1440;
			}
		}
		m_maintenanceRequirement = maintenance;
		m_electricityConsumption = electricity;
		m_fuelConsumption = fuel;
		m_driverRequirement = drivers;
		CompanyData company = m_owner as CompanyData;
		if (company != null)
		{
			EconomyData economy = m_gameState.m_cityManager.m_economyData;
			long cost = (long)maintenance * 3 * company.m_maintenanceWage / 1440 + electricity * economy.m_electricityPrice + fuel * economy.m_fuelPrice + (long)drivers * company.m_driverWage / 1440;
			m_expenses = cost << 10;
		}
	}

	// ########## PATHS ##########

	/// <summary>
	/// Looks for the paths that are missing: starts a search for each stop that needs one, and
	/// takes the results of the searches that are done (all of them when wait is set). With new
	/// paths the schedule is worked out again.
	/// </summary>
	public void TickPaths(bool wait)
	{
		bool changed = false;
		Lock();
		try
		{
			int count = StopCount();
			for (int i = 0; i < count; i++)
			{
				LineData.Stop stop = m_stops[i];
				if (!NeedsPath(i) || m_type.m_waterVehicle)
				{
					if (stop.m_path != null || stop.m_pathDirty)
					{
						stop.m_path = null;
						stop.m_pathDirty = false;
						changed = true;
					}
					stop.m_pathFindAction = null;
					continue;
				}
				if (!stop.m_pathDirty && stop.m_path != null && PathBroken(stop.m_path))
				{
					stop.m_pathDirty = true;
				}
				if (!stop.m_pathDirty)
				{
					continue;
				}
				if (stop.m_pathFindAction == null)
				{
					stop.m_pathFindAction = FindPath(stop.m_stop, m_stops[(i + 1) % count].m_stop);
					if (stop.m_pathFindAction == null)
					{
						stop.m_path = null;
						stop.m_pathDirty = false;
						changed = true;
						continue;
					}
				}
				if (wait)
				{
					stop.m_pathFindAction.WaitUntilReady();
				}
				if (stop.m_pathFindAction.IsReady())
				{
					PathManager.Segment[] result = stop.m_pathFindAction.m_result;
					RoadPathSegment[] path = null;
					if (result != null && result.Length != 0)
					{
						path = new RoadPathSegment[result.Length];
						for (int j = 0; j < result.Length; j++)
						{
							path[j] = (RoadPathSegment)result[j];
						}
					}
					stop.m_path = path;
					stop.m_pathDirty = false;
					stop.m_pathFindAction = null;
					changed = true;
				}
			}
		}
		finally
		{
			Monitor.Exit(this);
		}
		if (changed)
		{
			UpdateSchedule();
			m_segmentsDirty = true;
			if (m_objectID != 0)
			{
				m_gameState.m_objectManager.BeforeMoveObject(this);
				UpdateBounds();
				m_gameState.m_objectManager.AfterMoveObject(this);
				m_gameState.AddUpdatedObject(this, true);
			}
		}
	}

	/// <summary>
	/// Starts the search from one stop to the next, on the lanes and network layer of the line's
	/// vehicles, as the line tool does. Null when a stop has no road.
	/// </summary>
	private PathManager.PathFindAction FindPath(IStopData from, IStopData to)
	{
		RoadData fromRoad = from.GetRoad();
		RoadData toRoad = to.GetRoad();
		if (fromRoad == null || toRoad == null || m_gameState == null)
		{
			return null;
		}
		int fromLane;
		int fromPos;
		int toLane;
		int toPos;
		RoadPathSegment start;
		RoadPathSegment end;
		int layer;
		if (m_type.m_trackVehicle)
		{
			start = from.GetTramStopSegment(fromRoad, false, out fromLane, out fromPos);
			end = to.GetTramStopSegment(toRoad, true, out toLane, out toPos);
			layer = PathManager.PathType.TrainPath;
		}
		else if (m_type.m_trolleyVehicle)
		{
			start = from.GetTrolleyStopSegment(fromRoad, false, out fromLane, out fromPos);
			end = to.GetTrolleyStopSegment(toRoad, true, out toLane, out toPos);
			layer = PathManager.PathType.TrolleyPath;
		}
		else
		{
			fromLane = from.GetLaneIndex(fromRoad, false);
			fromPos = from.GetLanePosition(fromRoad, false);
			toLane = to.GetLaneIndex(toRoad, true);
			toPos = to.GetLanePosition(toRoad, true);
			if (fromLane < 0 || fromLane >= fromRoad.m_lanes.Length || toLane < 0 || toLane >= toRoad.m_lanes.Length)
			{
				return null;
			}
			start = ((fromRoad.m_lanes[fromLane].m_typeMask & RoadLane.Forward) != 0) ? fromRoad.m_roadSegmentA : fromRoad.m_roadSegmentB;
			end = ((toRoad.m_lanes[toLane].m_typeMask & RoadLane.Forward) != 0) ? toRoad.m_roadSegmentA : toRoad.m_roadSegmentB;
			layer = PathManager.PathType.VehiclePath;
		}
		if (start == null || end == null)
		{
			return null;
		}
		PathManager.PathFindAction action = new PathManager.PathFindAction(m_type.m_stopTrackSide ? RoadPathSegment.Trains : 0u, 102400u, 10u, 10u, start, fromPos, end, toPos, null, 0, null, 0, 0uL);
		m_gameState.m_pathManager.AddAction(layer, action);
		return action;
	}

	/// <summary>
	/// The distance from the stop at the index to the next one: along the path's roads, corrected
	/// by where the two stops stand on their roads, or straight across without a path.
	/// </summary>
	private int LegLength(int index)
	{
		LineData.Stop stop = m_stops[index];
		LineData.Stop next = m_stops[(index + 1) % m_stops.Length];
		if (stop.m_path == null)
		{
			return FixedMath.VectorLength3D(next.m_stop.m_position - stop.m_stop.m_position);
		}
		int length = 0;
		for (int i = 0; i < stop.m_path.Length - 1; i++)
		{
			if (stop.m_path[i].m_road != null)
			{
				length += stop.m_path[i].m_road.m_length;
			}
		}
		length += next.m_stop.GetQuickPosition() - stop.m_stop.GetQuickPosition();
		return Mathf.Max(0, length);
	}

	/// <summary>
	/// Works out when a run leaves each stop, after leaving the first stop that can be stopped at
	/// (the timetable's departure), the time from the depot to there, the round trip and the
	/// line's length. Waits until every needed path is known.
	/// </summary>
	private void UpdateSchedule()
	{
		int count = StopCount();
		if (count < 2 || m_gameState == null)
		{
			return;
		}
		for (int i = 0; i < count; i++)
		{
			if (m_stops[i].m_pathDirty)
			{
				return;
			}
		}
		long frameTimeSpan = m_gameState.m_frameTimeSpan;
		long dwell = m_type.CalculateDuration(0, 1, frameTimeSpan);
		long[] leave = new long[count];
		long time = 0;
		long first = -1;
		int length = 0;
		for (int i = 0; i < count; i++)
		{
			if (i != 0 && m_stops[i].m_stop.CanStopHere())
			{
				time += dwell;
				if (first < 0)
				{
					first = time;
				}
			}
			leave[i] = time;
			if (NeedsPath(i))
			{
				int leg = LegLength(i);
				length += leg;
				time += m_type.CalculateDuration(leg, 0, frameTimeSpan);
			}
		}
		if (first < 0)
		{
			first = leave[1];
		}
		m_departureOffset = first;
		for (int i = 0; i < count; i++)
		{
			m_stops[i].m_timeOffset = leave[i] - first;
		}
		// The round trip is shown in whole 5 minutes, and as at least 10.
		m_estimatedDuration = Math.Max(6000000000L, (time + 3000000000L - 1L) / 3000000000L * 3000000000L);
		m_lineLength = length;
		UpdateVehiclesNeeded();
	}

	/// <summary>
	/// Counts the vehicles on the road in each 5-minute slot of the week: the busiest slot, and the
	/// mean over all 2016 slots (1024 is one vehicle).
	/// </summary>
	private void UpdateVehiclesNeeded()
	{
		if (m_timeTables == null || m_estimatedDuration == 0)
		{
			return;
		}
		int[] slots = new int[2016];
		for (int day = 0; day < 7; day++)
		{
			for (int i = 0; i < m_timeTables.Length; i++)
			{
				LineData.TimeTable timeTable = m_timeTables[i];
				if (timeTable == null || timeTable.m_rows == null || (timeTable.m_activeDays & (1 << day)) == 0)
				{
					continue;
				}
				for (int j = 0; j < timeTable.m_rows.Length; j++)
				{
					int start = day * 288 + (int)(timeTable.m_rows[j].m_departure / 3000000000L);
					int end = day * 288 + (int)((timeTable.m_rows[j].m_departure + m_estimatedDuration) / 3000000000L);
					for (int slot = start; slot < end; slot++)
					{
						slots[slot % 2016]++;
					}
				}
			}
		}
		int top = 0;
		int sum = 0;
		for (int i = 0; i < 2016; i++)
		{
			top = Mathf.Max(top, slots[i]);
			sum += slots[i];
		}
		m_vehiclesNeededTop = top;
		m_vehiclesNeededAvg = (sum << 10) / 2016;
	}

	/// <summary>
	/// Runs once every 64 frames or so, in turn with the other lines: path searches move on, and
	/// once the paths are known the line's legs are put into the transport graph.
	/// </summary>
	public void PathFindTick(uint frame)
	{
		TickPaths(false);
		if (m_segmentsDirty)
		{
			UpdateSegments();
		}
	}

	private void RemoveSegments()
	{
		if (m_stops == null)
		{
			return;
		}
		int count = 0;
		for (int i = 0; i < m_stops.Length; i++)
		{
			if (m_stops[i].m_segment != null)
			{
				count++;
			}
		}
		if (count == 0)
		{
			return;
		}
		PathManager.Segment[] segments = new PathManager.Segment[count];
		count = 0;
		for (int i = 0; i < m_stops.Length; i++)
		{
			if (m_stops[i].m_segment != null)
			{
				segments[count++] = m_stops[i].m_segment;
				m_stops[i].m_segment = null;
			}
		}
		m_gameState.m_pathManager.AddAction(3, new PathManager.RemoveSegmentAction(segments));
	}

	/// <summary>
	/// Puts the rides between the line's stops into the transport graph (path layer 3), that
	/// citizens search. Riding on links each ride to the next; the rides to and from the depot are
	/// left out. At each stop a ride also links to the other lines' rides from the stops within
	/// walking reach, at twice the walking distance.
	/// </summary>
	private void UpdateSegments()
	{
		int count = StopCount();
		for (int i = 0; i < count; i++)
		{
			if (m_stops[i].m_pathDirty)
			{
				return;
			}
		}
		m_segmentsDirty = false;
		Lock();
		try
		{
			RemoveSegments();
			if (m_objectID == 0 || !m_active || !m_complete || count < 3)
			{
				return;
			}
			TransportPathSegment[] legs = new TransportPathSegment[count];
			for (int i = count - 2; i >= 1; i--)
			{
				List<PathManager.Segment> to = new List<PathManager.Segment>();
				List<uint> toLength = new List<uint>();
				List<PathManager.Segment> from = new List<PathManager.Segment>();
				List<uint> fromLength = new List<uint>();
				if (legs[i + 1] != null)
				{
					to.Add(legs[i + 1]);
					toLength.Add(0u);
				}
				FindTransfers(m_stops[i + 1].m_stop.m_position, to, toLength, false);
				FindTransfers(m_stops[i].m_stop.m_position, from, fromLength, true);
				uint quality = (uint)(100 - GetQuality(i));
				legs[i] = new TransportPathSegment(0u, (uint)LegLength(i), quality, 0u, from.Count != 0 ? from.ToArray() : null, to.Count != 0 ? to.ToArray() : null, this, from.Count != 0 ? fromLength.ToArray() : null, to.Count != 0 ? toLength.ToArray() : null, i);
			}
			// The later rides are linked in first, so each link is made once.
			List<PathManager.Segment> added = new List<PathManager.Segment>();
			for (int i = count - 2; i >= 1; i--)
			{
				m_stops[i].m_segment = legs[i];
				added.Add(legs[i]);
			}
			m_gameState.m_pathManager.AddAction(3, new PathManager.AddSegmentAction(added.ToArray()));
		}
		finally
		{
			Monitor.Exit(this);
		}
	}

	/// <summary>
	/// The other lines' rides at the stops whose catchment covers the position: those leaving them
	/// (arriving false) or those arriving at them.
	/// </summary>
	private void FindTransfers(FixedVector3D position, List<PathManager.Segment> segments, List<uint> lengths, bool arriving)
	{
		int num;
		LineData.Stop next;
		for (LineData.Stop other = m_gameState.m_transportManager.GetStops(position, 0, out num); other != null; other = next)
		{
			next = other.m_tempNext;
			other.m_tempNext = null;
			if (other.m_line == this || other.m_line.m_stops == null)
			{
				continue;
			}
			PathManager.Segment segment = null;
			if (arriving)
			{
				int index = Array.IndexOf(other.m_line.m_stops, other);
				if (index > 0)
				{
					segment = other.m_line.m_stops[index - 1].m_segment;
				}
			}
			else
			{
				segment = other.m_segment;
			}
			if (segment != null && !segments.Contains(segment))
			{
				segments.Add(segment);
				lengths.Add((uint)(FixedMath.VectorLength3D(other.m_stop.m_position - position) * 2));
			}
		}
	}

	// ########## MAP OBJECT ##########

	protected override void CreateMapObject(bool enableCollider, bool recursiveCall, bool updateChildren)
	{
		if (m_mapObject == null && m_type != null && m_type.m_linePrefab != null)
		{
			m_mapObject = ((GameObject)UnityEngine.Object.Instantiate(m_type.m_linePrefab.gameObject)).GetComponent<MapObject>();
			m_mapObject.m_objectData = this;
			m_mapObject.GetComponent<HudObject>().m_gameObject = m_mapObject.gameObject;
		}
		if (m_mapObject != null)
		{
			// The ribbon is built around the object's position, the middle of the line.
			m_mapObject.transform.position = (m_bounds.minX <= m_bounds.maxX) ? (Vector3)m_bounds.GetCenter() : Vector3.zero;
		}
		base.CreateMapObject(enableCollider, recursiveCall, updateChildren);
	}
}
