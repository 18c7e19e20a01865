/*
 * Keeps the registry of transport lines, depots and stops as three singly linked lists with head
 * and tail pointers, each guarded by its own lock, plus a 64 by 64 spatial grid of line stop
 * entries used for catchment queries around a position. Add and remove methods keep the lists,
 * counts and per-company history counters in step and set an updated flag; removing a depot or
 * stop also strips it from the lines that use it. SimulationTick and PathFindTick advance two
 * separate round-robin cursors over the lines, and SimulationTick one over the stops, spreading
 * the work across frames. SerializableData carries the whole state to and from a DataSerializer;
 * assigning it through serializableData also relinks vehicles to their line entries.
 */
using System;
using System.Threading;
using UnityEngine;

public class TransportManager : MonoBehaviour
{
	/// <summary>
	/// Owning GameState, taken from the same GameObject in Awake; supplies the catchment limit, the
	/// simulation clock, the data manager and the object manager.
	/// </summary>
	[NonSerialized]
	private GameState m_gameState;

	/// <summary>
	/// Head of the line list, chained through m_nextLine; new lines are appended at m_lastLine, so
	/// list order is insertion order.
	/// </summary>
	[NonSerialized]
	public LineData m_firstLine;

	[NonSerialized]
	private LineData m_lastLine;

	/// <summary>
	/// Cursor for SimulationTick's round robin over lines; RemoveLine moves it to the successor, or
	/// wraps it to the head, when its line is removed.
	/// </summary>
	[NonSerialized]
	private LineData m_currentLine;

	/// <summary>
	/// Second, independent cursor over the same line list, driven by PathFindTick together with
	/// m_lineTimer2.
	/// </summary>
	[NonSerialized]
	private LineData m_currentLine2;

	[NonSerialized]
	public DepotData m_firstDepot;

	[NonSerialized]
	private DepotData m_lastDepot;

	[NonSerialized]
	public StopData m_firstStop;

	[NonSerialized]
	private StopData m_lastStop;

	/// <summary>
	/// Cursor for the stop round robin in SimulationTick, kept valid by RemoveStop(StopData) in the
	/// same way as the line cursors.
	/// </summary>
	[NonSerialized]
	public StopData m_currentStop;

	private int m_lineCount;

	private int m_depotCount;

	private int m_stopCount;

	/// <summary>
	/// Accumulates m_lineCount on each SimulationTick; every 64 accumulated advances one line,
	/// leaving a remainder below 64.
	/// </summary>
	private int m_lineTimer;

	private int m_lineTimer2;

	private int m_stopTimer;

	/// <summary>
	/// Separate locks for the line, depot and stop lists; each method here takes at most one of
	/// them at a time.
	/// </summary>
	[NonSerialized]
	private object m_linesLock;

	[NonSerialized]
	private object m_depotLock;

	[NonSerialized]
	private object m_stopLock;

	/// <summary>
	/// Grid of 64 by 64 cells over x and z; each cell holds the head of a chain of line stop
	/// entries linked by m_nextInDivision. The grid methods take no lock.
	/// </summary>
	[NonSerialized]
	private LineData.Stop[,] m_stops;

	/// <summary>
	/// This flag and the two after it are set true by the matching add and remove methods; nothing
	/// in this class clears them.
	/// </summary>
	[NonSerialized]
	public bool m_linesUpdated;

	[NonSerialized]
	public bool m_depotsUpdated;

	[NonSerialized]
	public bool m_stopsUpdated;

	[NonSerialized]
	public bool m_vehiclesUpdated;

	/// <summary>
	/// Snapshot of every persisted field; its reference fields point at the same objects the
	/// manager holds.
	/// </summary>
	[Serializable]
	public struct SerializableData
	{
		public LineData m_firstLine;

		public LineData m_lastLine;

		public LineData m_currentLine;

		public LineData m_currentLine2;

		public DepotData m_firstDepot;

		public DepotData m_lastDepot;

		public StopData m_firstStop;

		public StopData m_lastStop;

		public StopData m_currentStop;

		public int m_lineCount;

		public int m_depotCount;

		public int m_stopCount;

		public int m_lineTimer;

		public int m_lineTimer2;

		public int m_stopTimer;

		public LineData.Stop[,] m_stops;

		/// <summary>
		/// Writes in a fixed order that Deserialize reads back in the same order, so the two must
		/// change together. Counts go out as 16-bit and timers as 8-bit values; the tick loops keep
		/// each timer below 64.
		/// </summary>
		public void Serialize(DataSerializer s)
		{
			s.WriteObject(m_firstLine);
			s.WriteObject(m_lastLine);
			s.WriteObject(m_currentLine);
			s.WriteObject(m_currentLine2);
			s.WriteObject(m_firstDepot);
			s.WriteObject(m_lastDepot);
			s.WriteObject(m_firstStop);
			s.WriteObject(m_lastStop);
			s.WriteObject(m_currentStop);
			s.WriteInt16(m_lineCount);
			s.WriteInt16(m_depotCount);
			s.WriteInt16(m_stopCount);
			s.WriteInt8(m_lineTimer);
			s.WriteInt8(m_lineTimer2);
			s.WriteInt8(m_stopTimer);

			// All 64 * 64 = 4096 cell heads are written, null ones included; only the heads are
			// written here.
			for (int i = 0; i < 64; i++)
			{
				for (int j = 0; j < 64; j++)
				{
					s.WriteObject(m_stops[i, j]);
				}
			}
		}

		public void Deserialize(DataSerializer s)
		{
			m_firstLine = (LineData)s.ReadObject();
			m_lastLine = (LineData)s.ReadObject();
			m_currentLine = (LineData)s.ReadObject();

			// Data older than this format version lacks the second line cursor and its timer, so
			// those fields keep their current values, null and 0 on a freshly created struct.
			if (s.dataFormatVersion >= 2012121100u)
			{
				m_currentLine2 = (LineData)s.ReadObject();
			}

			m_firstDepot = (DepotData)s.ReadObject();
			m_lastDepot = (DepotData)s.ReadObject();
			m_firstStop = (StopData)s.ReadObject();
			m_lastStop = (StopData)s.ReadObject();
			m_currentStop = (StopData)s.ReadObject();
			m_lineCount = s.ReadInt16();
			m_depotCount = s.ReadInt16();
			m_stopCount = s.ReadInt16();
			m_lineTimer = s.ReadInt8();

			if (s.dataFormatVersion >= 2012121100u)
			{
				m_lineTimer2 = s.ReadInt8();
			}

			m_stopTimer = s.ReadInt8();

			// The grid is allocated on demand so a default-constructed struct can be filled.
			if (m_stops == null)
			{
				m_stops = new LineData.Stop[64, 64];
			}

			for (int i = 0; i < 64; i++)
			{
				for (int j = 0; j < 64; j++)
				{
					m_stops[i, j] = (LineData.Stop)s.ReadObject();
				}
			}
		}
	}

	/// <summary>
	/// The getter shares references, including the m_stops array itself, so changes made through
	/// the snapshot reach the manager. The setter replaces all state and needs Awake to have run,
	/// because it uses m_gameState.
	/// </summary>
	public TransportManager.SerializableData serializableData
	{
		get
		{
			return new TransportManager.SerializableData
			{
				m_firstLine = m_firstLine,
				m_lastLine = m_lastLine,
				m_currentLine = m_currentLine,
				m_currentLine2 = m_currentLine2,
				m_firstDepot = m_firstDepot,
				m_lastDepot = m_lastDepot,
				m_firstStop = m_firstStop,
				m_lastStop = m_lastStop,
				m_currentStop = m_currentStop,
				m_lineCount = m_lineCount,
				m_depotCount = m_depotCount,
				m_stopCount = m_stopCount,
				m_lineTimer = m_lineTimer,
				m_lineTimer2 = m_lineTimer2,
				m_stopTimer = m_stopTimer,
				m_stops = m_stops
			};
		}
		set
		{
			m_firstLine = value.m_firstLine;
			m_lastLine = value.m_lastLine;
			m_currentLine = value.m_currentLine;
			m_currentLine2 = value.m_currentLine2;
			m_firstDepot = value.m_firstDepot;
			m_lastDepot = value.m_lastDepot;
			m_firstStop = value.m_firstStop;
			m_lastStop = value.m_lastStop;
			m_currentStop = value.m_currentStop;
			m_lineCount = value.m_lineCount;
			m_depotCount = value.m_depotCount;
			m_stopCount = value.m_stopCount;
			m_lineTimer = value.m_lineTimer;
			m_lineTimer2 = value.m_lineTimer2;
			m_stopTimer = value.m_stopTimer;
			m_stops = value.m_stops;

			// A snapshot without a grid gets an empty one so the spatial queries can index it.
			if (m_stops == null)
			{
				m_stops = new LineData.Stop[64, 64];
			}

			// Restores each vehicle's back-reference to its line entry and forces the object
			// manager to update the vehicle and every trailer in its m_trailer chain.
			for (LineData line = m_firstLine; line != null; line = line.m_nextLine)
			{
				if (line.m_vehicles != null)
				{
					foreach (LineData.Vehicle lineVehicle in line.m_vehicles)
					{
						if (lineVehicle.m_vehicle != null)
						{
							lineVehicle.m_vehicle.m_lineVehicle = lineVehicle;

							for (VehicleData vehicle = lineVehicle.m_vehicle; vehicle != null; vehicle = vehicle.m_trailer)
							{
								m_gameState.m_objectManager.ForceUpdate(vehicle);
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Sets up the locks and the empty grid that every other method indexes or locks on.
	/// </summary>
	private void Awake()
	{
		m_gameState = GetComponent<GameState>();
		m_linesLock = new object();
		m_depotLock = new object();
		m_stopLock = new object();
		m_stops = new LineData.Stop[64, 64];
	}

	/// <summary>
	/// Releases every list head, tail, cursor, lock and the grid held by the manager.
	/// </summary>
	private void OnDestroy()
	{
		m_firstLine = null;
		m_lastLine = null;
		m_currentLine = null;
		m_currentLine2 = null;
		m_firstDepot = null;
		m_lastDepot = null;
		m_firstStop = null;
		m_lastStop = null;
		m_currentStop = null;
		m_linesLock = null;
		m_depotLock = null;
		m_stopLock = null;
		m_stops = null;
	}

	/// <summary>
	/// Inserts a line stop at the head of its grid cell. Adding 4194304 (2 to the 22nd) makes
	/// coordinates non-negative and each cell spans 2 to the 17th units, so x from -4194304 to
	/// 4194303 maps to cells 0 to 63, with anything outside clamped to an edge cell; x = 0 gives
	/// 4194304 &gt;&gt; 17 = 32.
	/// </summary>
	public void AddStop(LineData.Stop stop)
	{
		FixedVector3D position = ((PlacementData)stop.m_stop).m_position;
		int x = Mathf.Clamp(position.x + 4194304 >> 17, 0, 63);
		int z = Mathf.Clamp(position.z + 4194304 >> 17, 0, 63);
		// The cell is stored packed as z * 64 + x, so RemoveStop finds the cell from this value
		// rather than from the current position.
		stop.m_division = ((z << 6) | x);
		stop.m_nextInDivision = m_stops[x, z];
		m_stops[x, z] = stop;
	}

	public void RemoveStop(LineData.Stop stop)
	{
		// Unpacks the cell: the low 6 bits are x, the next 6 bits z; m_division 2080 = 32 * 64 +
		// 32 gives x 32, z 32. A stop not found in that cell's chain is left as it is.
		int x = stop.m_division & 0x3F;
		int z = stop.m_division >> 6 & 0x3F;
		LineData.Stop previous = null;

		for (LineData.Stop current = m_stops[x, z]; current != null; current = current.m_nextInDivision)
		{
			if (current == stop)
			{
				if (previous != null)
				{
					previous.m_nextInDivision = stop.m_nextInDivision;
				}
				else
				{
					m_stops[x, z] = stop.m_nextInDivision;
				}

				stop.m_nextInDivision = null;
				break;
			}

			previous = current;
		}
	}

	/// <summary>
	/// Returns the head of a chain, linked through m_tempNext, of every grid stop whose catchment
	/// covers pos, with num set to its length. A stop must be closer than both maxCatchmentArea and
	/// its own catchment, raised to at least minDistance. The chain is built by pushing at the
	/// head, so it runs opposite to discovery order, and each call overwrites m_tempNext on the
	/// stops it returns.
	/// </summary>
	public LineData.Stop GetStops(FixedVector3D pos, int minDistance, out int num)
	{
		int maxCatchmentArea = m_gameState.m_maxCatchmentArea;
		num = 0;
		// Squares are taken in long so they cannot overflow int.
		long maxDistanceSq = (long)maxCatchmentArea * (long)maxCatchmentArea;
		LineData.Stop result = null;
		// Cells overlapping the square of half-width maxCatchmentArea around pos; shift binds
		// looser than + and -, so the whole sum is shifted before clamping to 0..63.
		int minX = Mathf.Max(0, pos.x + 4194304 - maxCatchmentArea >> 17);
		int maxX = Mathf.Min(63, pos.x + 4194304 + maxCatchmentArea >> 17);
		int minZ = Mathf.Max(0, pos.z + 4194304 - maxCatchmentArea >> 17);
		int maxZ = Mathf.Min(63, pos.z + 4194304 + maxCatchmentArea >> 17);

		for (int i = minX; i <= maxX; i++)
		{
			for (int j = minZ; j <= maxZ; j++)
			{
				for (LineData.Stop current = m_stops[i, j]; current != null; current = current.m_nextInDivision)
				{
					long distanceSq = FixedMath.VectorLengthSq3D(((PlacementData)current.m_stop).m_position - pos);

					if (distanceSq < maxDistanceSq)
					{
						int catchmentArea = Mathf.Max(minDistance, ((StopData)current.m_stop).m_prefabObject.GetCatchmentArea());

						if (distanceSq < (long)catchmentArea * (long)catchmentArea)
						{
							num++;
							current.m_tempNext = result;
							result = current;
						}
					}
				}
			}
		}

		return result;
	}

	/// <summary>
	/// Returns the first of a chain, linked through each line's m_tempNext, of distinct lines with
	/// a stop whose catchment covers pos, filtered by vehicle type and owner when those are
	/// non-null. Lines are appended at the tail, in discovery order.
	/// </summary>
	public ObjectData LineCoverage(FixedVector3D pos, VehicleTypeObject type, CompanyData company)
	{
		int maxCatchmentArea = m_gameState.m_maxCatchmentArea;
		object typeObject = type;
		long maxDistanceSq = (long)maxCatchmentArea * (long)maxCatchmentArea;
		int minX = Mathf.Max(0, pos.x + 4194304 - maxCatchmentArea >> 17);
		int maxX = Mathf.Min(63, pos.x + 4194304 + maxCatchmentArea >> 17);
		int minZ = Mathf.Max(0, pos.z + 4194304 - maxCatchmentArea >> 17);
		int maxZ = Mathf.Min(63, pos.z + 4194304 + maxCatchmentArea >> 17);
		ObjectData firstLine = null;
		ObjectData lastLine = null;

		for (int i = minX; i <= maxX; i++)
		{
			for (int j = minZ; j <= maxZ; j++)
			{
				for (LineData.Stop stop = m_stops[i, j]; stop != null; stop = stop.m_nextInDivision)
				{
					// Lines already in the chain are skipped: inner members have a non-null
					// m_tempNext, and the tail is caught by the comparison with lastLine. This
					// holds only if every line's m_tempNext is null on entry; the tail's is not
					// reset here. The type check compares references.
					if (stop.m_line.m_tempNext == null && (object)stop.m_line != (object)lastLine && (typeObject == null || (object)stop.m_line.m_type == typeObject) && (company == null || stop.m_line.m_owner == company))
					{
						long distanceSq = FixedMath.VectorLengthSq3D(((PlacementData)stop.m_stop).m_position - pos);

						if (distanceSq < maxDistanceSq)
						{
							// Unlike GetStops, the stop's own catchment is used with no minimum.
							int catchmentArea = ((StopData)stop.m_stop).m_prefabObject.GetCatchmentArea();

							if (distanceSq < (long)catchmentArea * (long)catchmentArea)
							{
								if (lastLine != null)
								{
									lastLine.m_tempNext = stop.m_line;
								}
								else
								{
									firstLine = stop.m_line;
								}

								lastLine = stop.m_line;
							}
						}
					}
				}
			}
		}

		return firstLine;
	}

	/// <summary>
	/// Appends a line at the tail under the lines lock, then recounts that owner's lines of the
	/// same type for the history data.
	/// </summary>
	public void AddLine(LineData line)
	{
		// Retries TryEnter with the timeout until it succeeds, so this waits without limit; every
		// locked method here uses the same pattern.
		while (!Monitor.TryEnter(m_linesLock, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}

		try
		{
			if (m_lastLine != null)
			{
				m_lastLine.m_nextLine = line;
			}
			else
			{
				m_firstLine = line;
			}

			m_lastLine = line;
			m_lineCount++;
			m_linesUpdated = true;

			UpdateLineCount((CompanyData)line.m_owner, line.m_type);
		}
		finally
		{
			Monitor.Exit(m_linesLock);
		}
	}

	/// <summary>
	/// Walks the whole line list for this owner and type and stores the total under "linecount" in
	/// the company's history, keyed by the type's id. Nothing is recorded when there is no data
	/// manager.
	/// </summary>
	private void UpdateLineCount(CompanyData company, VehicleTypeObject type)
	{
		if (m_gameState.m_dataManager != null)
		{
			int count = 0;

			for (LineData line = m_firstLine; line != null; line = line.m_nextLine)
			{
				if (line.m_owner == company && line.m_type == type)
				{
					count++;
				}
			}

			m_gameState.m_dataManager.GetHistoryData(company, "linecount", true).SetData(type.m_id, count, 0);
		}
	}

	/// <summary>
	/// Unlinks a line, fixing the tail and both round-robin cursors. A line not in the list leaves
	/// the list and the count unchanged, but the flag and the recount still happen.
	/// </summary>
	public void RemoveLine(LineData line)
	{
		while (!Monitor.TryEnter(m_linesLock, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}

		try
		{
			LineData previous = null;

			for (LineData current = m_firstLine; current != null; current = current.m_nextLine)
			{
				if (current == line)
				{
					if (previous != null)
					{
						previous.m_nextLine = line.m_nextLine;
					}
					else
					{
						m_firstLine = line.m_nextLine;
					}

					// When the tail is removed its predecessor becomes the tail, or null once the
					// list is empty.
					if (m_lastLine == line)
					{
						m_lastLine = previous;
					}

					// A cursor on the removed line moves to its successor, or wraps to the head
					// when the line was last, so ticking resumes with the next line.
					if (m_currentLine == line)
					{
						m_currentLine = line.m_nextLine;

						if (m_currentLine == null)
						{
							m_currentLine = m_firstLine;
						}
					}

					if (m_currentLine2 == line)
					{
						m_currentLine2 = line.m_nextLine;

						if (m_currentLine2 == null)
						{
							m_currentLine2 = m_firstLine;
						}
					}

					m_lineCount--;
					break;
				}

				previous = current;
			}

			m_linesUpdated = true;

			UpdateLineCount((CompanyData)line.m_owner, line.m_type);
		}
		finally
		{
			Monitor.Exit(m_linesLock);
		}
	}

	/// <summary>
	/// Appends a depot and gives it the lowest number from 1 upward not used by another depot with
	/// the same owner and vehicle type.
	/// </summary>
	public void AddDepot(DepotData depot)
	{
		while (!Monitor.TryEnter(m_depotLock, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}

		try
		{
			CompanyData company = (CompanyData)depot.m_owner;
			VehicleTypeObject type = ((DepotObject)depot.m_prefabObject).m_type;
			// Number used when every slot is taken: one past the total depot count.
			depot.m_number = m_depotCount + 1;

			// With 3 depots whose same-owner, same-type numbers are 1 and 3, slot 1 stays free and
			// the depot gets 2. The flags array is sized by the total of all depots, so numbers
			// above that total are ignored.
			if (m_depotCount != 0)
			{
				bool[] usedNumbers = new bool[m_depotCount];

				for (DepotData other = m_firstDepot; other != null; other = other.m_nextDepot)
				{
					if (other.m_owner == depot.m_owner && ((DepotObject)other.m_prefabObject).m_type == type)
					{
						int index = other.m_number - 1;

						if (index >= 0 && index < m_depotCount)
						{
							usedNumbers[index] = true;
						}
					}
				}

				for (int i = 0; i < m_depotCount; i++)
				{
					if (!usedNumbers[i])
					{
						depot.m_number = i + 1;
						break;
					}
				}
			}

			if (m_lastDepot != null)
			{
				m_lastDepot.m_nextDepot = depot;
			}
			else
			{
				m_firstDepot = depot;
			}

			m_lastDepot = depot;
			m_depotCount++;
			m_depotsUpdated = true;

			UpdateDepotCount(company, type);
		}
		finally
		{
			Monitor.Exit(m_depotLock);
		}
	}

	/// <summary>
	/// Same full recount as UpdateLineCount, for depots matched by owner and by their prefab's
	/// vehicle type, stored under "depotcount".
	/// </summary>
	private void UpdateDepotCount(CompanyData company, VehicleTypeObject type)
	{
		if (m_gameState.m_dataManager != null)
		{
			int count = 0;

			for (DepotData depot = m_firstDepot; depot != null; depot = depot.m_nextDepot)
			{
				if (depot.m_owner == company && ((DepotObject)depot.m_prefabObject).m_type == type)
				{
					count++;
				}
			}

			m_gameState.m_dataManager.GetHistoryData(company, "depotcount", true).SetData(type.m_id, count, 0);
		}
	}

	/// <summary>
	/// Unlinks a depot under the depot lock, recounts, then trims the lines that use it.
	/// </summary>
	public void RemoveDepot(DepotData depot)
	{
		while (!Monitor.TryEnter(m_depotLock, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}

		try
		{
			CompanyData company = (CompanyData)depot.m_owner;
			VehicleTypeObject type = ((DepotObject)depot.m_prefabObject).m_type;
			DepotData previous = null;

			for (DepotData current = m_firstDepot; current != null; current = current.m_nextDepot)
			{
				if (current == depot)
				{
					if (previous != null)
					{
						previous.m_nextDepot = depot.m_nextDepot;
					}
					else
					{
						m_firstDepot = depot.m_nextDepot;
					}

					if (m_lastDepot == depot)
					{
						m_lastDepot = previous;
					}

					m_depotCount--;
					break;
				}

				previous = current;
			}

			m_depotsUpdated = true;

			UpdateDepotCount(company, type);

			// Lines using this depot lose their first stop entry, with RemoveStop(0) called twice
			// on complete lines. Only the depot lock is held while the line list is walked.
			for (LineData lineData = m_firstLine; lineData != null; lineData = lineData.m_nextLine)
			{
				if (lineData.m_depot == depot)
				{
					if (lineData.m_complete)
					{
						lineData.RemoveStop(0);
					}

					lineData.RemoveStop(0);
					lineData.StopsUpdated();
				}
			}
		}
		finally
		{
			Monitor.Exit(m_depotLock);
		}
	}

	/// <summary>
	/// Appends a stop with the lowest-free-number scheme of AddDepot, where another stop matches
	/// when it has the same owner and SupportsType(stop) is true, then recounts for each vehicle
	/// type the prefab lists.
	/// </summary>
	public void AddStop(StopData stop)
	{
		while (!Monitor.TryEnter(m_stopLock, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}

		try
		{
			CompanyData company = (CompanyData)stop.m_owner;
			stop.m_number = m_stopCount + 1;

			if (m_stopCount != 0)
			{
				bool[] usedNumbers = new bool[m_stopCount];

				for (StopData other = m_firstStop; other != null; other = other.m_nextStop)
				{
					if (other.m_owner == stop.m_owner && other.SupportsType(stop))
					{
						int index = other.m_number - 1;

						if (index >= 0 && index < m_stopCount)
						{
							usedNumbers[index] = true;
						}
					}
				}

				for (int i = 0; i < m_stopCount; i++)
				{
					if (!usedNumbers[i])
					{
						stop.m_number = i + 1;
						break;
					}
				}
			}

			if (m_lastStop != null)
			{
				m_lastStop.m_nextStop = stop;
			}
			else
			{
				m_firstStop = stop;
			}

			m_lastStop = stop;
			m_stopCount++;
			m_stopsUpdated = true;

			for (int j = 0; j < stop.m_prefabObject.m_types.Length; j++)
			{
				UpdateStopCount(company, stop.m_prefabObject.m_types[j]);
			}
		}
		finally
		{
			Monitor.Exit(m_stopLock);
		}
	}

	/// <summary>
	/// Counts this owner's stops for which SupportsType(type) is true, so a stop with several types
	/// counts under each; stored under "stopcount".
	/// </summary>
	private void UpdateStopCount(CompanyData company, VehicleTypeObject type)
	{
		if (m_gameState.m_dataManager != null)
		{
			int count = 0;

			for (StopData stop = m_firstStop; stop != null; stop = stop.m_nextStop)
			{
				if (stop.m_owner == company && stop.SupportsType(type))
				{
					count++;
				}
			}

			m_gameState.m_dataManager.GetHistoryData(company, "stopcount", true).SetData(type.m_id, count, 0);
		}
	}

	/// <summary>
	/// Unlinks a stop, fixes the tail and the stop cursor, refreshes counts for each of its types
	/// and removes it from every line whose stops reference it.
	/// </summary>
	public void RemoveStop(StopData stop)
	{
		while (!Monitor.TryEnter(m_stopLock, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}

		try
		{
			CompanyData company = (CompanyData)stop.m_owner;
			StopData previous = null;

			for (StopData current = m_firstStop; current != null; current = current.m_nextStop)
			{
				if (current == stop)
				{
					if (previous != null)
					{
						previous.m_nextStop = stop.m_nextStop;
					}
					else
					{
						m_firstStop = stop.m_nextStop;
					}

					if (m_lastStop == stop)
					{
						m_lastStop = previous;
					}

					if (m_currentStop == stop)
					{
						m_currentStop = stop.m_nextStop;

						if (m_currentStop == null)
						{
							m_currentStop = m_firstStop;
						}
					}

					m_stopCount--;
					break;
				}

				previous = current;
			}

			m_stopsUpdated = true;

			for (int i = 0; i < stop.m_prefabObject.m_types.Length; i++)
			{
				UpdateStopCount(company, stop.m_prefabObject.m_types[i]);
			}

			for (LineData lineData = m_firstLine; lineData != null; lineData = lineData.m_nextLine)
			{
				if (lineData.m_stops != null)
				{
					// Indices are scanned from last to first; each matching entry is removed and
					// StopsUpdated is called once per removal.
					for (int index = lineData.m_stops.Length - 1; index >= 0; index--)
					{
						if (lineData.m_stops[index].m_stop == stop)
						{
							lineData.RemoveStop(index);
							lineData.StopsUpdated();
						}
					}
				}
			}
		}
		finally
		{
			Monitor.Exit(m_stopLock);
		}
	}

	/// <summary>
	/// Fills result with the owner's lines in list order, one pass counting and a second copying.
	/// The caller's array is reused only when its length already matches, so an owner with no lines
	/// gets an empty array.
	/// </summary>
	public void ListLines(ref LineData[] result, CompanyData owner)
	{
		while (!Monitor.TryEnter(m_linesLock, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}

		try
		{
			int count = 0;

			for (LineData lineData = m_firstLine; lineData != null; lineData = lineData.m_nextLine)
			{
				if (lineData.m_owner == owner)
				{
					count++;
				}
			}

			if (result == null || result.Length != count)
			{
				result = new LineData[count];
			}

			count = 0;

			for (LineData lineData = m_firstLine; lineData != null; lineData = lineData.m_nextLine)
			{
				if (lineData.m_owner == owner)
				{
					result[count++] = lineData;
				}
			}
		}
		finally
		{
			Monitor.Exit(m_linesLock);
		}
	}

	/// <summary>
	/// Writes into lines each distinct line of the company, or of any company when null, with a
	/// grid stop covering pos, and returns how many were written. It returns early once the array
	/// is full, checks duplicates by linear search and reads the grid without a lock.
	/// </summary>
	public int ListLines(LineData[] lines, FixedVector3D pos, CompanyData company)
	{
		int maxCatchmentArea = m_gameState.m_maxCatchmentArea;
		int count = 0;
		int capacity = lines.Length;
		long maxDistanceSq = (long)maxCatchmentArea * (long)maxCatchmentArea;
		int minX = Mathf.Max(0, pos.x + 4194304 - maxCatchmentArea >> 17);
		int maxX = Mathf.Min(63, pos.x + 4194304 + maxCatchmentArea >> 17);
		int minZ = Mathf.Max(0, pos.z + 4194304 - maxCatchmentArea >> 17);
		int maxZ = Mathf.Min(63, pos.z + 4194304 + maxCatchmentArea >> 17);

		for (int i = minX; i <= maxX; i++)
		{
			for (int j = minZ; j <= maxZ; j++)
			{
				LineData.Stop stop = m_stops[i, j];
				// Each cell's chain is walked for at most 1024 entries; later entries in that cell
				// are not examined.
				int visited = 0;

				while (stop != null)
				{
					LineData line = stop.m_line;
					IStopData stopData = stop.m_stop;

					if (line != null && stopData != null && (company == null || line.m_owner == company))
					{
						long distanceSq = FixedMath.VectorLengthSq3D(((PlacementData)stopData).m_position - pos);

						if (distanceSq < maxDistanceSq)
						{
							int catchmentArea = ((StopData)stopData).m_prefabObject.GetCatchmentArea();

							if (distanceSq < (long)catchmentArea * (long)catchmentArea)
							{
								bool found = false;

								for (int k = 0; k < count; k++)
								{
									if (lines[k] == line)
									{
										found = true;
										break;
									}
								}

								if (!found)
								{
									lines[count++] = line;

									if (count == capacity)
									{
										return count;
									}
								}
							}
						}
					}

					stop = stop.m_nextInDivision;

					if (++visited == 1024)
					{
						break;
					}
				}
			}
		}

		return count;
	}

	/// <summary>
	/// Same two-pass fill as ListLines(ref ...), over depots.
	/// </summary>
	public void ListDepots(ref DepotData[] result, CompanyData owner)
	{
		while (!Monitor.TryEnter(m_depotLock, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}

		try
		{
			int count = 0;

			for (DepotData depotData = m_firstDepot; depotData != null; depotData = depotData.m_nextDepot)
			{
				if (depotData.m_owner == owner)
				{
					count++;
				}
			}

			if (result == null || result.Length != count)
			{
				result = new DepotData[count];
			}

			count = 0;

			for (DepotData depotData = m_firstDepot; depotData != null; depotData = depotData.m_nextDepot)
			{
				if (depotData.m_owner == owner)
				{
					result[count++] = depotData;
				}
			}
		}
		finally
		{
			Monitor.Exit(m_depotLock);
		}
	}

	/// <summary>
	/// Same two-pass fill as ListLines(ref ...), over stops.
	/// </summary>
	public void ListStops(ref StopData[] result, CompanyData owner)
	{
		while (!Monitor.TryEnter(m_stopLock, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}

		try
		{
			int count = 0;

			for (StopData stopData = m_firstStop; stopData != null; stopData = stopData.m_nextStop)
			{
				if (stopData.m_owner == owner)
				{
					count++;
				}
			}

			if (result == null || result.Length != count)
			{
				result = new StopData[count];
			}

			count = 0;

			for (StopData stopData = m_firstStop; stopData != null; stopData = stopData.m_nextStop)
			{
				if (stopData.m_owner == owner)
				{
					result[count++] = stopData;
				}
			}
		}
		finally
		{
			Monitor.Exit(m_stopLock);
		}
	}

	/// <summary>
	/// Each call adds m_lineCount to m_lineTimer2 and gives one line PathFindTick per 64
	/// accumulated. With 10 lines that is one line every 6 or 7 calls, so every line about once per
	/// 64 calls; the remainder carries over, and with no lines the timer never grows.
	/// </summary>
	public void PathFindTick(uint frame)
	{
		while (!Monitor.TryEnter(m_linesLock, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}

		try
		{
			if (m_currentLine2 == null)
			{
				m_currentLine2 = m_firstLine;
			}

			m_lineTimer2 += m_lineCount;

			while (m_lineTimer2 >= 64)
			{
				m_currentLine2.PathFindTick(frame);
				m_currentLine2 = m_currentLine2.m_nextLine;

				if (m_currentLine2 == null)
				{
					m_currentLine2 = m_firstLine;
				}

				m_lineTimer2 -= 64;
			}
		}
		finally
		{
			Monitor.Exit(m_linesLock);
		}
	}

	/// <summary>
	/// Resets daily counters when the clock crosses into a new day, then runs the line and stop
	/// round robins. Each list is handled under its own lock, taken and released one after another.
	/// </summary>
	public void SimulationTick(uint frame)
	{
		// The time one frame earlier, found by subtracting m_frameTimeSpan ticks; a differing day
		// between it and now marks the first tick of a new day.
		DateTime previousTime = new DateTime(m_gameState.m_simulationTime.Ticks - m_gameState.m_frameTimeSpan);
		bool newDay = previousTime.Day != m_gameState.m_simulationTime.Day;

		if (newDay)
		{
			while (!Monitor.TryEnter(m_linesLock, GameState.SYNCHRONIZE_TIMEOUT))
			{
			}

			try
			{
				for (LineData lineData = m_firstLine; lineData != null; lineData = lineData.m_nextLine)
				{
					lineData.m_transportedToday = 0;
				}
			}
			finally
			{
				Monitor.Exit(m_linesLock);
			}

			while (!Monitor.TryEnter(m_stopLock, GameState.SYNCHRONIZE_TIMEOUT))
			{
			}

			try
			{
				for (StopData stopData = m_firstStop; stopData != null; stopData = stopData.m_nextStop)
				{
					stopData.m_transportedToday = 0;
				}
			}
			finally
			{
				Monitor.Exit(m_stopLock);
			}

			while (!Monitor.TryEnter(m_depotLock, GameState.SYNCHRONIZE_TIMEOUT))
			{
			}

			try
			{
				for (DepotData depotData = m_firstDepot; depotData != null; depotData = depotData.m_nextDepot)
				{
					// Depot vehicles are reset in place through the array element.
					DepotData.Vehicle[] vehicles = depotData.m_vehicles;

					if (vehicles != null)
					{
						for (int i = 0; i < vehicles.Length; i++)
						{
							vehicles[i].m_transportedToday = 0;
						}
					}
				}
			}
			finally
			{
				Monitor.Exit(m_depotLock);
			}
		}

		while (!Monitor.TryEnter(m_linesLock, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}

		try
		{
			if (m_currentLine == null)
			{
				m_currentLine = m_firstLine;
			}

			// Same budget as PathFindTick, driving m_currentLine with m_lineTimer.
			m_lineTimer += m_lineCount;

			while (m_lineTimer >= 64)
			{
				m_currentLine.SimulationTick(frame);
				m_currentLine = m_currentLine.m_nextLine;

				if (m_currentLine == null)
				{
					m_currentLine = m_firstLine;
				}

				m_lineTimer -= 64;
			}
		}
		finally
		{
			Monitor.Exit(m_linesLock);
		}

		while (!Monitor.TryEnter(m_stopLock, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}

		try
		{
			if (m_currentStop == null)
			{
				m_currentStop = m_firstStop;
			}

			// Stops follow the same scheme with m_stopCount and m_stopTimer.
			m_stopTimer += m_stopCount;

			while (m_stopTimer >= 64)
			{
				m_currentStop.SimulationTick(frame);
				m_currentStop = m_currentStop.m_nextStop;

				if (m_currentStop == null)
				{
					m_currentStop = m_firstStop;
				}

				m_stopTimer -= 64;
			}
		}
		finally
		{
			Monitor.Exit(m_stopLock);
		}
	}

	/// <summary>
	/// Passes the old and new stop to every line's PreReplaceStop under the lines lock;
	/// PostReplaceStop below does the same with the matching line method.
	/// </summary>
	public void PreReplaceStop(IStopData oldStop, IStopData newStop)
	{
		while (!Monitor.TryEnter(m_linesLock, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}

		try
		{
			for (LineData lineData = m_firstLine; lineData != null; lineData = lineData.m_nextLine)
			{
				lineData.PreReplaceStop(oldStop, newStop);
			}
		}
		finally
		{
			Monitor.Exit(m_linesLock);
		}
	}

	public void PostReplaceStop(IStopData oldStop, IStopData newStop)
	{
		while (!Monitor.TryEnter(m_linesLock, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}

		try
		{
			for (LineData lineData = m_firstLine; lineData != null; lineData = lineData.m_nextLine)
			{
				lineData.PostReplaceStop(oldStop, newStop);
			}
		}
		finally
		{
			Monitor.Exit(m_linesLock);
		}
	}
}
