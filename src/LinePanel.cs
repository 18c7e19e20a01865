/*
 * Shows and edits one transport line through a working copy held in m_tempLine, which is rebuilt
 * from m_line whenever it is null. Update polls every frame: it compares stop count, completion,
 * editing state and temp stop against the values cached by Refresh and rebuilds the grids when any
 * differ or the transport manager reports updates. After that it recalculates travel times and
 * vehicle demand and rewrites the labels. Edits are not written to m_line directly; name and
 * timetable changes go through the action manager as SetNameAction and SetTimeTableAction.
 * OnDisable and OnClose drop the working copy and move away from the line tool when it is editing
 * this line.
 */
using ColossalFramework;
using System;
using UnityEngine;

public class LinePanel : SelectionPanel
{
	public UILabel m_titleLabel;
	public UILabel m_estimateLabel;
	public UILabel m_timetableLabel;
	public ControlGrid m_stopsGrid;
	public ControlGrid m_timetablesGrid;
	public InputDialog m_inputDialog;

	[NonSerialized]
	public LineData m_line;

	[NonSerialized]
	public int m_selectedTimetable;

	/// <summary>
	/// Peak and week-average number of vehicles in service at once, filled by
	/// CalculateNeededVehicles from the timetable rows and m_estimatedDuration.
	/// </summary>
	private int m_vehiclesNeededTop;
	private float m_vehiclesNeededAvg;
	/// <summary>
	/// One counter per five-minute slot over a week (7 × 288). It is allocated once and zeroed
	/// after each use, so it can be reused every frame.
	/// </summary>
	private int[] m_timeBuffer;
	/// <summary>
	/// Summed leg lengths from the last CalculateDuration pass that reached its end. A change in
	/// this value triggers the line-length stat update.
	/// </summary>
	private int m_lineLength;
	/// <summary>
	/// Round-trip time in ticks. It is rounded up to a five-minute multiple and is at least ten
	/// minutes once CalculateDuration has completed.
	/// </summary>
	private long m_estimatedDuration;
	/// <summary>
	/// Snapshot taken by Refresh. Update compares these four values against live state to decide
	/// whether the grids must be rebuilt.
	/// </summary>
	private int m_lastStopCount;
	private bool m_lastComplete;
	private bool m_lastEditing;
	private int m_lastTempStop;

	protected void Refresh()
	{
		// m_line and m_lineTool are bound lazily on the first Refresh from the object this panel
		// was opened for.
		if (this.m_line == null)
		{
			this.m_lineTool = this.m_toolsController.GetComponent<LineTool>();
			this.m_line = (LineData)this.m_object;
		}
		// The working copy is only rebuilt after OnDisable or OnClose nulls it, so edits in
		// m_tempLine survive ordinary refreshes.
		if (this.m_tempLine == null)
		{
			this.m_titleLabel.text = this.m_line.GetName();
			if (this.m_tempLine == null)
			{
				this.m_tempLine = new LineData();
			}
			this.m_tempLine.m_gameState = this.m_line.m_gameState;
			this.m_tempLine.m_type = this.m_line.m_type;
			this.m_tempLine.m_number = this.m_line.m_number;
			this.m_tempLine.m_name = this.m_line.m_name;
			this.m_tempLine.m_depot = this.m_line.m_depot;
			this.m_tempLine.m_departureOffset = this.m_line.m_departureOffset;
			if (this.m_line.m_stops != null)
			{
				this.m_tempLine.m_stops = new LineData.Stop[this.m_line.m_stops.Length];
				for (int i = 0; i < this.m_line.m_stops.Length; i++)
				{
					// Each Stop is a new object owned by the copy, but it keeps the same stop and
					// path references as the original.
					this.m_tempLine.m_stops[i] = new LineData.Stop(this.m_tempLine, this.m_line.m_stops[i].m_stop)
					{
						m_path = this.m_line.m_stops[i].m_path,
						m_pathDirty = this.m_line.m_stops[i].m_pathDirty
					};
				}
			}
			else
			{
				this.m_tempLine.m_stops = null;
			}
			this.m_tempLine.m_complete = this.m_line.m_complete;
			if (this.m_line.m_timeTables != null)
			{
				this.m_tempLine.m_timeTables = new LineData.TimeTable[this.m_line.m_timeTables.Length];
				for (int j = 0; j < this.m_line.m_timeTables.Length; j++)
				{
					this.m_tempLine.m_timeTables[j] = new LineData.TimeTable();
					this.m_tempLine.m_timeTables[j].m_activeDays = this.m_line.m_timeTables[j].m_activeDays;
					this.m_tempLine.m_timeTables[j].m_startTime = this.m_line.m_timeTables[j].m_startTime;
					this.m_tempLine.m_timeTables[j].m_endTime = this.m_line.m_timeTables[j].m_endTime;
					this.m_tempLine.m_timeTables[j].m_interval = this.m_line.m_timeTables[j].m_interval;
					this.m_tempLine.m_timeTables[j].m_preferSize = this.m_line.m_timeTables[j].m_preferSize;
					this.m_tempLine.m_timeTables[j].m_trainConfiguration = this.m_line.m_timeTables[j].m_trainConfiguration;
					if (this.m_line.m_timeTables[j].m_rows != null)
					{
						this.m_tempLine.m_timeTables[j].m_rows = new LineData.TimeTableRow[this.m_line.m_timeTables[j].m_rows.Length];
						// Rows are copied into a fresh array, so resizing a copied timetable's
						// rows does not resize the original's array.
						Array.Copy(this.m_line.m_timeTables[j].m_rows, this.m_tempLine.m_timeTables[j].m_rows, this.m_line.m_timeTables[j].m_rows.Length);
					}
				}
			}
			else
			{
				this.m_tempLine.m_timeTables = null;
			}
		}
		this.m_timetablesGrid.m_number = (this.m_tempLine.m_timeTables != null) ? this.m_tempLine.m_timeTables.Length : 0;
		this.m_timetablesGrid.Refresh();
		for (int k = 0; this.m_tempLine.m_timeTables != null && k < this.m_tempLine.m_timeTables.Length; k++)
		{
			TimetableItem item = this.m_timetablesGrid.m_controls[k].GetComponent<TimetableItem>();
			item.m_timetableIndex = k;
			item.Refresh();
		}
		// These cached values must match what Update computes, otherwise Update would rebuild the
		// grids every frame.
		this.m_lastStopCount = ((this.m_tempLine.m_stops != null) ? this.m_tempLine.m_stops.Length : 0);
		this.m_lastComplete = this.m_tempLine.m_complete;
		this.m_lastEditing = (this.m_toolsController.currentTool == this.m_lineTool && this.m_lineTool.m_currentLine == this.m_line);
		this.m_lastTempStop = (this.m_lastEditing ? this.m_lineTool.GetTempStopIndex() : -1);
		// The stops grid has one row per stop, one trailing add row, and, for a complete line, a
		// return row before it. For example, three stops on a complete line give 5 rows: 0–2 are
		// stops, 3 is the return to stop 0, and 4 is add.
		if (this.m_tempLine.m_stops == null)
		{
			this.m_stopsGrid.m_number = 1;
		}
		else
		{
			this.m_stopsGrid.m_number = this.m_tempLine.m_stops.Length + 1;
		}
		if (this.m_tempLine.m_complete)
		{
			this.m_stopsGrid.m_number++;
		}
		this.m_stopsGrid.Refresh();
		if (this.m_tempLine.m_stops != null)
		{
			for (int l = 0; l < this.m_tempLine.m_stops.Length; l++)
			{
				TimetableStop stop = this.m_stopsGrid.m_controls[l].GetComponent<TimetableStop>();
				stop.m_linePanel = this;
				stop.m_stopIndex = l;
				stop.m_editing = this.m_lastEditing;
				// On a complete line the temp marker for stop 0 is shown on the return row instead
				// of the first row.
				stop.m_temp = (this.m_lastTempStop == l && (l != 0 || !this.m_tempLine.m_complete));
				stop.Refresh();
			}
		}
		if (this.m_tempLine.m_complete)
		{
			// The return row shows stop 0 again; CalculateDuration later writes the round-trip
			// time into it.
			TimetableStop returnStop = this.m_stopsGrid.m_controls[this.m_stopsGrid.m_number - 2].GetComponent<TimetableStop>();
			returnStop.m_linePanel = this;
			returnStop.m_stopIndex = 0;
			returnStop.m_editing = this.m_lastEditing;
			returnStop.m_temp = (this.m_lastTempStop == 0);
			returnStop.Refresh();
		}
		TimetableStop addStop = this.m_stopsGrid.m_controls[this.m_stopsGrid.m_number - 1].GetComponent<TimetableStop>();
		addStop.m_linePanel = this;
		// Index -1 marks the add row.
		addStop.m_stopIndex = -1;
		addStop.m_editing = this.m_lastEditing;
		addStop.m_temp = false;
		addStop.Refresh();
	}

	private void Update()
	{
		if (this.m_tempLine != null)
		{
			// A line without an object id stays open only while the line bar still lists it as
			// added. Otherwise the panel closes itself.
			if (this.m_line.m_objectID == 0u && !this.m_infoTool.m_lineBar.m_added.Contains(this.m_line))
			{
				this.OnClose();
				return;
			}
			int stopCount = (this.m_tempLine.m_stops != null) ? this.m_tempLine.m_stops.Length : 0;
			bool editing = this.m_toolsController.currentTool == this.m_lineTool && this.m_lineTool.m_currentLine == this.m_line;
			int tempStopIndex = editing ? this.m_lineTool.GetTempStopIndex() : -1;
			if (this.m_lastStopCount != stopCount || this.m_tempLine.m_complete != this.m_lastComplete || editing != this.m_lastEditing || tempStopIndex != this.m_lastTempStop)
			{
				this.Refresh();
			}
			else if (this.m_gameState.m_transportManager.m_stopsUpdated || this.m_gameState.m_transportManager.m_linesUpdated)
			{
				this.Refresh();
			}
			this.CalculateDuration();
			this.CalculateNeededVehicles();
			string timeFormat = Locale.Get("ID_TIME_HOURMIN_FIXED");
			LineData.TimeTable timeTable = this.m_tempLine.m_timeTables[this.m_selectedTimetable];
			if (timeTable.m_interval != 0L)
			{
				DateTime startTime = new DateTime(timeTable.m_startTime);
				DateTime endTime = new DateTime(timeTable.m_endTime);
				TimeSpan interval = new TimeSpan(timeTable.m_interval);
				// Ticks in a day (864,000,000,000) are added before the modulo so that a period
				// running past midnight counts correctly. For example, 22:00 to 02:00 every hour
				// gives 4h / 1h + 1 = 5 departures. Equal start and end times give 1 departure.
				int departures = (int)((timeTable.m_endTime - timeTable.m_startTime + 864000000000L) % 864000000000L / timeTable.m_interval) + 1;
				string startText = string.Format(timeFormat, startTime.Hour, startTime.Minute);
				string endText = string.Format(timeFormat, endTime.Hour, endTime.Minute);
				string intervalText = string.Format(timeFormat, interval.Hours, interval.Minutes);
				this.m_timetableLabel.text = string.Format(Locale.Get("GUI_LINEPANEL_TIMETABLE_PATTERN"), startText, endText) + "\n" + string.Format(Locale.Get("GUI_LINEPANEL_TIMETABLE2_PATTERN"), intervalText, departures);
			}
			else
			{
				this.m_timetableLabel.text = Locale.Get("GUI_ITEM_DISABLED");
			}
			TimeSpan duration = new TimeSpan(this.m_estimatedDuration);
			// The raw length is multiplied by 2^-20 and shown with one decimal.
			string lengthText = string.Format("{0:0.0}", (float)this.m_lineLength * 9.765625E-07f);
			string durationText = string.Format(timeFormat, duration.Hours, duration.Minutes);
			this.m_estimateLabel.text = string.Format(Locale.Get("GUI_LINEPANEL_ESTIMATE_PATTERN"), lengthText, durationText) + "\n" + string.Format(Locale.Get("GUI_LINEPANEL_ESTIMATE2_PATTERN"), this.m_vehiclesNeededTop, string.Format("{0:0.0}", this.m_vehiclesNeededAvg));
			// Once the line tool reports the loop closed and the real line is complete, editing
			// ends by switching to the info tool.
			if (this.m_toolsController != null && this.m_toolsController.currentTool == this.m_lineTool && this.m_lineTool.m_currentLine == this.m_line && this.m_lineTool.m_lineClosed && this.m_line.m_complete)
			{
				this.m_toolsController.currentTool = this.m_toolsController.GetComponent<InfoTool>();
			}
		}
	}

	private void OnEnable()
	{
		if (this.m_line != null)
		{
			// OnEnable closes lines without an object id, without the line-bar check that Update
			// applies.
			if (this.m_line.m_objectID == 0u)
			{
				this.OnClose();
				return;
			}
			this.Refresh();
		}
	}

	private void OnDisable()
	{
		if (this.m_toolsController != null && this.m_toolsController.currentTool == this.m_lineTool && this.m_lineTool.m_currentLine == this.m_line)
		{
			this.m_toolsController.currentTool = this.m_toolsController.GetComponent<InfoTool>();
		}
		// Nulling the copy makes the next Refresh rebuild it from m_line, which discards any
		// unsaved local edits.
		this.m_tempLine = null;
	}

	private void OnClose()
	{
		if (this.m_toolsController.currentTool == this.m_lineTool && this.m_lineTool.m_currentLine == this.m_line)
		{
			this.m_toolsController.currentTool = this.m_toolsController.GetComponent<InfoTool>();
		}
		this.m_tempLine = null;
		this.m_line = null;
		// After this call the panel is gone, so later calls with m_line null would rebind it from
		// m_object.
		UnityEngine.Object.Destroy(base.gameObject);
	}

	private void OnEditName()
	{
		InfoTool infoTool = this.m_toolsController.GetComponent<InfoTool>();
		// The dialog options are a comma-separated key=value list, so commas inside the title,
		// current name and history are replaced by '<' before being embedded.
		this.m_inputDialog.CreateInstance(base.gameObject, string.Concat(new string[]
		{
			"ok=OnNameOK,allow-empty,title-parameter=",
			this.m_tempLine.GetName().Replace(',', '<'),
			",title=editnamepattern,max-length=16,input=",
			(this.m_tempLine.m_name != null) ? this.m_tempLine.m_name.Replace(',', '<') : string.Empty,
			",history=",
			infoTool.GetNameHistory().Replace(',', '<')
		}));
	}

	private void OnNameOK(string name)
	{
		InfoTool infoTool = this.m_toolsController.GetComponent<InfoTool>();
		infoTool.AddToNameHistory(name);
		this.m_tempLine.m_name = name;
		this.m_titleLabel.text = this.m_tempLine.GetName();
		// The real line is renamed through the action manager. Only the working copy and the title
		// are changed immediately.
		this.m_gameState.m_actionManager.AddAction(new SetNameAction(this.m_line, -1, this.m_line.m_number, name, this.m_player));
		if (this.m_infoTool.m_lineBar.gameObject.active)
		{
			this.m_infoTool.m_lineBar.Refresh();
		}
	}

	private void OnEditTimetable()
	{
		if (this.m_line.m_objectID == 0u)
		{
			return;
		}
	}

	private void OnTimetableModified()
	{
		// The action receives the working copy's timetable array itself, not a copy of it.
		this.m_gameState.m_actionManager.AddAction(new SetTimeTableAction(this.m_line, this.m_tempLine.m_timeTables, this.m_player));
	}

	/// <summary>
	/// Each leg runs from stop i to stop i+1, and the last leg wraps to stop 0 by modulo. A leg's
	/// length is the road lengths of all path segments but the final one, plus the difference of
	/// the two stops' quick positions, floored at zero. Without a path, the straight 3D distance is
	/// used. The first pass measures time from stop 0 up to and including the dwell at the first
	/// later stop that CanStopHere. Per-stop times are then shown relative to departing that stop.
	/// </summary>
	private void CalculateDuration()
	{
		this.m_tempLine.TickPaths(false);
		long firstStopDuration = 0L;
		if (this.m_tempLine.m_stops != null && this.m_tempLine.m_stops.Length >= 2)
		{
			for (int i = 0; i < this.m_tempLine.m_stops.Length; i++)
			{
				if (i != 0 && this.m_tempLine.m_stops[i].m_stop.CanStopHere())
				{
					firstStopDuration += this.m_tempLine.m_type.CalculateDuration(0, 1, this.m_gameState.m_frameTimeSpan);
					break;
				}
				if (this.m_tempLine.m_stops[i].m_pathDirty)
				{
					// A dirty path on any leg except the open final leg of an incomplete line
					// aborts the whole calculation. Labels and stats then keep their previous
					// values.
					if (i < this.m_tempLine.m_stops.Length - 1 || this.m_tempLine.m_complete)
					{
						return;
					}
				}
				RoadPathSegment[] path = this.m_tempLine.m_stops[i].m_path;
				if (path != null)
				{
					int pathLength = 0;
					for (int j = 0; j < path.Length - 1; j++)
					{
						if (path[j].m_road != null)
						{
							pathLength += path[j].m_road.m_length;
						}
					}
					pathLength += this.m_tempLine.m_stops[(i + 1) % this.m_tempLine.m_stops.Length].m_stop.GetQuickPosition() - this.m_tempLine.m_stops[i].m_stop.GetQuickPosition();
					pathLength = Mathf.Max(0, pathLength);
					firstStopDuration += this.m_tempLine.m_type.CalculateDuration(pathLength, 0, this.m_gameState.m_frameTimeSpan);
				}
				else
				{
					FixedVector3D stopPosition = this.m_tempLine.m_stops[i].m_stop.m_position;
					FixedVector3D nextStopPosition = this.m_tempLine.m_stops[(i + 1) % this.m_tempLine.m_stops.Length].m_stop.m_position;
					int length = FixedMath.VectorLength3D(nextStopPosition - stopPosition);
					firstStopDuration += this.m_tempLine.m_type.CalculateDuration(length, 0, this.m_gameState.m_frameTimeSpan);
				}
			}
		}
		long totalDuration = 0L;
		int lineLength = 0;
		if (this.m_tempLine.m_stops != null && this.m_tempLine.m_stops.Length >= 2)
		{
			for (int k = 0; k < this.m_tempLine.m_stops.Length; k++)
			{
				// Dwell time is added on arrival at stop k, before that stop's displayed time is
				// taken, so a stop's time includes its own stop.
				if (k != 0 && this.m_tempLine.m_stops[k].m_stop.CanStopHere())
				{
					totalDuration += this.m_tempLine.m_type.CalculateDuration(0, 1, this.m_gameState.m_frameTimeSpan);
				}
				TimetableStop stop = this.m_stopsGrid.m_controls[k].GetComponent<TimetableStop>();
				// Integer division rounds the offset up to a five-minute step (3,000,000,000
				// ticks). For example, 7 minutes (4.2e9) gives (4.2e9 + 2,999,999,999) / 3e9 = 2,
				// which is 10 minutes.
				long duration = (totalDuration - firstStopDuration + 3000000000L - 1L) / 3000000000L * 3000000000L;
				if (k != 0 && duration < 0L && this.m_tempLine.m_stops[k].m_stop.CanStopHere())
				{
					duration = 0L;
				}
				stop.SetDuration(duration);
				if (this.m_tempLine.m_stops[k].m_pathDirty)
				{
					if (k < this.m_tempLine.m_stops.Length - 1 || this.m_tempLine.m_complete)
					{
						return;
					}
				}
				RoadPathSegment[] path = this.m_tempLine.m_stops[k].m_path;
				if (path != null)
				{
					int pathLength = 0;
					for (int l = 0; l < path.Length - 1; l++)
					{
						if (path[l].m_road != null)
						{
							pathLength += path[l].m_road.m_length;
						}
					}
					pathLength += this.m_tempLine.m_stops[(k + 1) % this.m_tempLine.m_stops.Length].m_stop.GetQuickPosition() - this.m_tempLine.m_stops[k].m_stop.GetQuickPosition();
					pathLength = Mathf.Max(0, pathLength);
					lineLength += pathLength;
					totalDuration += this.m_tempLine.m_type.CalculateDuration(pathLength, 0, this.m_gameState.m_frameTimeSpan);
				}
				else
				{
					FixedVector3D stopPosition = this.m_tempLine.m_stops[k].m_stop.m_position;
					FixedVector3D nextStopPosition = this.m_tempLine.m_stops[(k + 1) % this.m_tempLine.m_stops.Length].m_stop.m_position;
					int length = FixedMath.VectorLength3D(nextStopPosition - stopPosition);
					lineLength += length;
					totalDuration += this.m_tempLine.m_type.CalculateDuration(length, 0, this.m_gameState.m_frameTimeSpan);
				}
			}
		}
		// The round trip is rounded up in the same way and raised to at least ten minutes.
		totalDuration = (totalDuration + 3000000000L - 1L) / 3000000000L * 3000000000L;
		if (totalDuration < 6000000000L)
		{
			totalDuration = 6000000000L;
		}
		if (this.m_tempLine.m_complete)
		{
			// The return row shows the round trip minus the line's departure offset, rounded up to
			// five minutes. Its grid index equals the stop count, which matches the return row
			// built by Refresh.
			long returnDuration = (totalDuration - this.m_tempLine.m_departureOffset + 3000000000L - 1L) / 3000000000L * 3000000000L;
			TimetableStop lastStop = this.m_stopsGrid.m_controls[this.m_tempLine.m_stops.Length].GetComponent<TimetableStop>();
			lastStop.SetDuration(returnDuration);
		}
		this.m_estimatedDuration = totalDuration;
		if (this.m_lineLength != lineLength)
		{
			this.m_lineLength = lineLength;
			// Length stats are recorded only for complete lines, under the stat lock, into two
			// entries: one keyed by the line type's id.
			if (this.m_tempLine.m_complete)
			{
				StatManager.Lock();
				try
				{
					StatManager.Array lengthStats = StatManager.Get<StatManager.Array>("last-line-length");
					lengthStats.Get<StatManager.Long>(string.Empty).Modify(true, lineLength);
					lengthStats.Get<StatManager.Long>(this.m_tempLine.m_type.m_id).Modify(true, lineLength);
				}
				finally
				{
					StatManager.Unlock();
				}
			}
		}
	}

	private void CalculateNeededVehicles()
	{
		// The calculation is skipped until CalculateDuration has stored a duration, which can stay
		// zero if the passes keep aborting.
		if (this.m_tempLine.m_timeTables == null || this.m_estimatedDuration == 0L)
		{
			return;
		}
		this.m_vehiclesNeededTop = 0;
		this.m_vehiclesNeededAvg = 0f;
		if (this.m_timeBuffer == null)
		{
			this.m_timeBuffer = new int[7 * 288];
		}
		for (int i = 0; i < 7; i++)
		{
			for (int j = 0; j < this.m_tempLine.m_timeTables.Length; j++)
			{
				// Bit i of m_activeDays selects day i of the seven-day buffer.
				if ((this.m_tempLine.m_timeTables[j].m_activeDays & 1 << i) != 0)
				{
					LineData.TimeTableRow[] rows = this.m_tempLine.m_timeTables[j].m_rows;
					if (rows != null)
					{
						int rowCount = rows.Length;
						for (int k = 0; k < rowCount; k++)
						{
							// Each departure occupies the slots from its departure slot up to, but
							// not including, the slot of departure plus round trip. For example,
							// 08:00 with a 30-minute trip covers slots 96–101 of that day.
							int startSlot = (i * 288 + (int)(rows[k].m_departure / 3000000000L)) % 2016;
							int endSlot = (i * 288 + (int)((rows[k].m_departure + this.m_estimatedDuration) / 3000000000L)) % 2016;
							for (int slot = startSlot; slot < endSlot; slot++)
							{
								this.m_timeBuffer[slot]++;
							}
						}
					}
				}
			}
		}
		// One pass takes the peak and the sum and also clears the buffer for the next call. The
		// sum is divided by the 2016 weekly slots.
		for (int l = 0; l < 7 * 288; l++)
		{
			int count = this.m_timeBuffer[l];
			this.m_vehiclesNeededTop = Mathf.Max(this.m_vehiclesNeededTop, count);
			this.m_vehiclesNeededAvg += (float)count;
			this.m_timeBuffer[l] = 0;
		}
		this.m_vehiclesNeededAvg /= 2016f;
	}
}
