/*
 * Edits a line's timetables in a dialog that shows one timetable index at a time. Each index has
 * four day rows, start, end and interval times, a preferred-size dropdown, and 24 hour cells per
 * row. Every edit calls RefreshTimetable, which rebuilds the edited timetable from the controls,
 * packs all of the line's departures into a week of 5-minute slots, and prints them per hour with
 * the edited timetable highlighted. Edits reach m_line only through TimetableChanged, which runs
 * on switching index or on OK. m_refreshing keeps the change handlers idle while controls are set
 * from code.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public class TimetableDialog : DialogWindow
{
	private const int CustomMetroAppIdPlaceholder = 0;

	[NonSerialized] public SelectionPanel m_linePanel;

	[NonSerialized] public LineData m_line;

	[NonSerialized] public int m_timetableIndex;

	/// <summary>
	/// A week of 5-minute slots, 7 × 288 = 2016. Each slot stacks 5-bit entries with the newest in
	/// the low bits: bit 4 marks an entry, bit 3 marks the edited timetable, and bits 0–2 hold the
	/// preferred size. A 32-bit slot holds six entries; further pushes shift the oldest out.
	/// </summary>
	[NonSerialized] private uint[] m_timeBuffer;

	/// <summary>
	/// True while Refresh, OnLoadDefault or OnCopyTimetable set controls, so OnSizeChange,
	/// OnTimeChange and SetTimetableIndex do nothing during that time.
	/// </summary>
	private bool m_refreshing;

	public ControlGrid m_timetablesGrid;

	public UILabel m_titleLabel;

	public ControlGrid m_dayGrid;

	public TimeEdit m_startEdit;

	public TimeEdit m_endEdit;

	public TimeEdit m_intervalEdit;

	public DropdownBox m_preferDropdown;

	public DropdownBox m_copyDropdown;

	public Button m_customSizeButton;

	public AudioClip m_modifySound;

	public InfoPanel m_helpPanel;

	public CustomizeDialog m_customizeDialog;

	private LineData[] m_lines;

	/// <summary>
	/// Set only for metro lines when the OwnItem check succeeds; it adds a fifth "Custom" size and
	/// keeps the custom size button shown.
	/// </summary>
	private bool m_enableCustomMetro;

	/// <summary>
	/// Custom train setup for the shown timetable; 0 means none, and a nonzero value selects the
	/// Custom size entry.
	/// </summary>
	private uint m_trainConfiguration;

	/// <summary>
	/// Static, so the copy source chosen in one dialog is preselected in the next.
	/// </summary>
	private static string m_lastLineType;

	private static int m_lastLineNumber;

	/// <summary>
	/// linePanel is dereferenced to list lines, so it must be non-null. Refresh runs before m_lines
	/// is filled, and the copy dropdown falls back to index 0 when the remembered line is not
	/// found.
	/// </summary>
	public TimetableDialog CreateInstance(SelectionPanel linePanel, LineData line)
	{
		TimetableDialog timetableDialog = (TimetableDialog)CreateInstance();
		timetableDialog.m_linePanel = linePanel;
		timetableDialog.m_line = line;
		timetableDialog.m_timetableIndex = 0;
		if (line.m_type.m_id == "metro")
		{
			timetableDialog.m_enableCustomMetro = Singleton<PigsManager>.instance.OwnItem("cim2.custom_metro", CustomMetroAppIdPlaceholder);
		}
		else
		{
			timetableDialog.m_enableCustomMetro = false;
		}
		if (!timetableDialog.m_enableCustomMetro)
		{
			timetableDialog.m_customSizeButton.gameObject.SetActiveRecursively(false);
		}
		timetableDialog.Refresh();
		int copyIndex = 0;
		linePanel.m_gameState.m_transportManager.ListLines(ref timetableDialog.m_lines, linePanel.m_player.m_playerData.m_companyData);
		if (timetableDialog.m_lines != null)
		{
			string[] lineNames = new string[timetableDialog.m_lines.Length];
			for (int i = 0; i < timetableDialog.m_lines.Length; i++)
			{
				lineNames[i] = timetableDialog.m_lines[i].GetName();
				if (timetableDialog.m_lines[i].m_type.m_id == m_lastLineType && timetableDialog.m_lines[i].m_number == m_lastLineNumber)
				{
					copyIndex = i;
				}
			}
			timetableDialog.m_copyDropdown.m_options = lineNames;
		}
		timetableDialog.m_copyDropdown.SetValue(copyIndex);
		return timetableDialog;
	}

	public void Refresh()
	{
		m_refreshing = true;
		m_titleLabel.text = string.Format(Locale.Get("GUI_TIMETABLE_TITLE_PATTERN"), m_line.GetName());
		LineData.TimeTable timeTable = m_line.m_timeTables[m_timetableIndex];
		m_timetablesGrid.m_number = m_line.m_timeTables.Length;
		m_timetablesGrid.Refresh();
		for (int i = 0; i < m_line.m_timeTables.Length; i++)
		{
			TimetableItem item = m_timetablesGrid.m_controls[i].GetComponent<TimetableItem>();
			item.m_timetableDialog = this;
			item.m_timetableIndex = i;
			item.Refresh();
		}
		m_dayGrid.m_number = 4;
		m_dayGrid.Refresh();
		for (int j = 0; j < 4; j++)
		{
			TimetableDay day = m_dayGrid.m_controls[j].GetComponent<TimetableDay>();
			// Rows map to weekdays 4, 5, 6 and 0. Row 0 is labelled as the range 1–4, but its
			// checkbox and hour cells reflect bit 4 only.
			int weekday = (j + 4) % 7;
			if (j == 0)
			{
				day.m_label.text = string.Format(Locale.Get("GUI_WEEKDAY_RANGE"), Locale.Get("GUI_WEEKDAY_1"), Locale.Get("GUI_WEEKDAY_4"));
			}
			else
			{
				day.m_label.text = Locale.Get("GUI_WEEKDAY_" + weekday);
			}
			day.m_checkbox.ForceChecked((timeTable.m_activeDays & (1 << weekday)) != 0);
			day.m_checkbox.eventReceiver = base.gameObject;
			day.m_hourGrid.m_number = 24;
			day.m_hourGrid.Refresh();
			for (int k = 0; k < 24; k++)
			{
				TimetableHour hour = day.m_hourGrid.m_controls[k].GetComponent<TimetableHour>();
				hour.m_label1.text = $"{k:00}:";
				hour.m_label2.text = string.Empty;
				hour.m_label1.color = new Color(0.75f, 0.75f, 0.75f, 0.5f);
			}
		}
		m_startEdit.SetTime(new DateTime(timeTable.m_startTime));
		m_startEdit.m_interval = 300;
		m_endEdit.SetTime(new DateTime(timeTable.m_endTime));
		m_endEdit.m_interval = 300;
		m_intervalEdit.SetTime(new DateTime(timeTable.m_interval));
		m_intervalEdit.m_interval = 300;
		// Custom, at index 4, exists only with the custom metro option; a nonzero train
		// configuration selects it over the stored size.
		m_preferDropdown.m_options = new string[m_enableCustomMetro ? 5 : 4];
		m_preferDropdown.m_options[0] = Locale.Get("GUI_ITEM_ANY");
		m_preferDropdown.m_options[1] = Locale.Get("GUI_ITEM_Small");
		m_preferDropdown.m_options[2] = Locale.Get("GUI_ITEM_Medium");
		m_preferDropdown.m_options[3] = Locale.Get("GUI_ITEM_Large");
		if (m_enableCustomMetro)
		{
			m_preferDropdown.m_options[4] = Locale.Get("GUI_ITEM_Custom");
			if (timeTable.m_trainConfiguration != 0)
			{
				m_preferDropdown.SetValue(4);
			}
			else
			{
				m_preferDropdown.SetValue(timeTable.m_preferSize);
			}
		}
		else
		{
			m_preferDropdown.SetValue(timeTable.m_preferSize);
		}
		m_trainConfiguration = timeTable.m_trainConfiguration;
		m_refreshing = false;
		// Runs after m_refreshing is cleared and reads the controls just set.
		RefreshTimetable();
	}

	private void RefreshTimetable()
	{
		CalculateTimetableBuffer();
		for (int i = 0; i < 4; i++)
		{
			TimetableDay day = m_dayGrid.m_controls[i].GetComponent<TimetableDay>();
			for (int j = 0; j < 24; j++)
			{
				TimetableHour hour = day.m_hourGrid.m_controls[j].GetComponent<TimetableHour>();
				bool hasEntry = false;
				int weekday = (i + 4) % 7;
				// First slot of hour j. For example, row 1 (weekday 5) at hour 7 gives 5 × 288 + 7
				// × 12 = 1524.
				int firstSlot = weekday * 288 + j * 12;
				string hourText = string.Empty;
				for (int k = 0; k < 12; k++)
				{
					uint slot = m_timeBuffer[firstSlot + k];
					uint entry = slot & 0x1F;
					// Pops entries from the low bits until none remain; bit 4 keeps every stored
					// entry nonzero, even one with size 0 from a timetable that is not being
					// edited.
					for (; entry != 0; entry = slot & 0x1F)
					{
						bool edited = (entry & 8) != 0;
						uint size = entry & 7;
						string sizeText = string.Empty;
						string format;
						if (size != 0)
						{
							sizeText = size switch
							{
								1 => Locale.Get("GUI_ITEM_S"), 
								2 => Locale.Get("GUI_ITEM_M"), 
								3 => Locale.Get("GUI_ITEM_L"), 
								_ => string.Empty, 
							};
							// Minutes are k × 5, comma-joined after earlier entries. Entries of
							// the edited timetable are wrapped in yellow colour tags, and a size
							// letter follows only for sizes 1–3.
							format = (edited ? (hasEntry ? "{0},[FFFF00]{1:00}{2}[-]" : "[FFFF00]{1:00}{2}[-]") : (hasEntry ? "{0},{1:00}{2}" : "{1:00}{2}"));
						}
						else
						{
							format = ((!edited) ? (hasEntry ? "{0},{1:00}" : "{1:00}") : (hasEntry ? "{0},[FFFF00]{1:00}[-]" : "[FFFF00]{1:00}[-]"));
						}
						hourText = string.Format(format, hourText, k * 5, sizeText);
						hasEntry = true;
						slot >>= 5;
					}
					// Cleared after reading so that CalculateTimetableBuffer starts this slot from
					// zero next time.
					m_timeBuffer[firstSlot + k] = 0u;
				}
				hour.m_label2.text = hourText;
				bool active = false;
				// An end before the start means an overnight period. An hour is then active if the
				// previous row is ticked and the hour starts by the end time, or if this row is
				// ticked and the hour ends at or after the start; row 0 uses itself as its
				// previous row. Otherwise the row must be ticked and the hour must overlap start
				// to end. For example, a start of 06:30 activates hour 6, because 07:00 minus one
				// tick is past it.
				if (m_endEdit.m_time.Ticks < m_startEdit.m_time.Ticks)
				{
					TimetableDay previousDay = m_dayGrid.m_controls[Mathf.Max(0, i - 1)].GetComponent<TimetableDay>();
					if (previousDay.m_checkbox.isChecked && (long)j * TimeSpan.TicksPerHour <= m_endEdit.m_time.Ticks)
					{
						active = true;
					}
					if (day.m_checkbox.isChecked && ((long)(j + 1) * TimeSpan.TicksPerHour) - 1L >= m_startEdit.m_time.Ticks)
					{
						active = true;
					}
				}
				else if (day.m_checkbox.isChecked && ((long)(j + 1) * TimeSpan.TicksPerHour) - 1L >= m_startEdit.m_time.Ticks && (long)j * TimeSpan.TicksPerHour <= m_endEdit.m_time.Ticks)
				{
					active = true;
				}
				hour.m_background.color = (active ? new Color(0.6f, 0.5f, 0.1f, 0.5f) : new Color(0.3f, 0.3f, 0.3f, 0.5f));
			}
		}
	}

	private void CalculateTimetableBuffer()
	{
		// Allocated once and reused for every refresh.
		if (m_timeBuffer == null)
		{
			m_timeBuffer = new uint[2016];
		}
		int activeDays = 0;
		for (int i = 0; i < 4; i++)
		{
			TimetableDay day = m_dayGrid.m_controls[i].GetComponent<TimetableDay>();
			if (day.m_checkbox.isChecked)
			{
				if (i == 0)
				{
					// Row 0 stands for weekdays 1 to 4, so it sets bits 1–4 together; the other
					// rows set their single weekday bit.
					activeDays |= 0x1E;
				}
				else
				{
					int weekday = (i + 4) % 7;
					activeDays |= 1 << weekday;
				}
			}
		}
		// The timetable under edit is rebuilt from the controls without touching m_line; the
		// others are read from m_line as stored.
		LineData.TimeTable editedTimeTable = GenerateTimetable(activeDays, m_startEdit.m_time.Ticks, m_endEdit.m_time.Ticks, m_intervalEdit.m_time.Ticks, m_preferDropdown.m_selected, m_trainConfiguration);
		for (int j = 0; j < 7; j++)
		{
			for (int k = 0; k < m_line.m_timeTables.Length; k++)
			{
				LineData.TimeTable timeTable = ((k != m_timetableIndex) ? m_line.m_timeTables[k] : editedTimeTable);
				if ((timeTable.m_activeDays & (1 << j)) == 0)
				{
					continue;
				}
				LineData.TimeTableRow[] rows = timeTable.m_rows;
				if (rows == null)
				{
					continue;
				}
				foreach (LineData.TimeTableRow timeTableRow in rows)
				{
					// Departure ticks divided by 3,000,000,000 (five minutes) give the slot within
					// the day, and the modulo wraps departures past the last day's midnight to the
					// start of the week. For example, day 1 at 06:00 gives 288 + 72 = 360.
					int slotIndex = (j * 288 + (int)(timeTableRow.m_departure / 3000000000L)) % 2016;
					int entry = timeTable.m_preferSize | 0x10;
					if (k == m_timetableIndex)
					{
						entry |= 8;
					}
					m_timeBuffer[slotIndex] = (m_timeBuffer[slotIndex] << 5) | (uint)entry;
				}
			}
		}
	}

	private void OnCustomSizeClick()
	{
		if (m_trainConfiguration == 0)
		{
			// With no configuration yet, the customize dialog opens from a fixed starting value.
			m_customizeDialog.CreateInstance(this, 3833u);
		}
		else
		{
			m_customizeDialog.CreateInstance(this, m_trainConfiguration);
		}
	}

	private void OnCustomizeOK(uint config)
	{
		// A nonzero result selects Custom; 0 leaves the current size choice.
		m_trainConfiguration = config;
		if (m_trainConfiguration != 0)
		{
			m_preferDropdown.SetValue(4);
		}
		RefreshTimetable();
	}

	private void OnCustomizeCancel()
	{
		// Cancelling with no configuration would leave Custom selected with nothing behind it, so
		// the size returns to index 0.
		if (m_trainConfiguration == 0 && m_preferDropdown.m_selected == 4)
		{
			m_preferDropdown.SetValue(0);
		}
		RefreshTimetable();
	}

	private void OnSizeChange()
	{
		if (!m_refreshing)
		{
			// Choosing Custom without a configuration opens the customize dialog; choosing any
			// other size drops the custom configuration.
			if (m_preferDropdown.m_selected == 4)
			{
				if (m_trainConfiguration == 0)
				{
					OnCustomSizeClick();
				}
			}
			else
			{
				m_trainConfiguration = 0u;
				if (m_linePanel != null)
				{
					m_linePanel.m_gameState.m_localPlayer.PlayFeedbackSound(m_modifySound);
				}
			}
			RefreshTimetable();
		}
	}

	private void OnTimeChange()
	{
		if (!m_refreshing)
		{
			RefreshTimetable();
			if (m_linePanel != null)
			{
				m_linePanel.m_gameState.m_localPlayer.PlayFeedbackSound(m_modifySound);
			}
		}
	}

	private void Update()
	{
		// Closes itself once the panel's object is gone.
		if (m_linePanel != null && m_linePanel.m_object == null)
		{
			OnClose();
		}
	}

	public void SetTimetableIndex(int index)
	{
		if (!m_refreshing)
		{
			// Current edits are saved into m_line before the index changes, so switching tabs
			// keeps them.
			TimetableChanged();
			m_timetableIndex = index;
			Refresh();
		}
	}

	private void TimetableChanged()
	{
		int activeDays = 0;
		for (int i = 0; i < 4; i++)
		{
			TimetableDay day = m_dayGrid.m_controls[i].GetComponent<TimetableDay>();
			if (day.m_checkbox.isChecked)
			{
				if (i == 0)
				{
					activeDays |= 0x1E;
				}
				else
				{
					int weekday = (i + 4) % 7;
					activeDays |= 1 << weekday;
				}
			}
		}
		// The only place where the controls are written back into m_line.
		m_line.m_timeTables[m_timetableIndex] = GenerateTimetable(activeDays, m_startEdit.m_time.Ticks, m_endEdit.m_time.Ticks, m_intervalEdit.m_time.Ticks, m_preferDropdown.m_selected, m_trainConfiguration);
	}

	private void OnOK()
	{
		TimetableChanged();
		// m_linePanel must be non-null here; the panel is not required to handle the message.
		m_linePanel.SendMessage("OnTimetableModified", SendMessageOptions.DontRequireReceiver);
		m_lines = null;
		Object.Destroy(base.gameObject);
	}

	private void OnLoadDefault()
	{
		m_refreshing = true;
		LineData.TimeTable timeTable = GenerateDefaultTimetable(m_timetableIndex);
		for (int i = 0; i < 4; i++)
		{
			TimetableDay day = m_dayGrid.m_controls[i].GetComponent<TimetableDay>();
			int weekday = (i + 4) % 7;
			day.m_checkbox.ForceChecked((timeTable.m_activeDays & (1 << weekday)) != 0);
		}
		m_startEdit.SetTime(new DateTime(timeTable.m_startTime));
		m_endEdit.SetTime(new DateTime(timeTable.m_endTime));
		m_intervalEdit.SetTime(new DateTime(timeTable.m_interval));
		m_trainConfiguration = timeTable.m_trainConfiguration;
		if (timeTable.m_trainConfiguration != 0)
		{
			m_preferDropdown.SetValue(4);
		}
		else
		{
			m_preferDropdown.SetValue(timeTable.m_preferSize);
		}
		m_refreshing = false;
		RefreshTimetable();
		if (m_linePanel != null)
		{
			m_linePanel.m_gameState.m_localPlayer.PlayFeedbackSound(m_modifySound);
		}
	}

	private void OnCopySelected()
	{
		// Remembers the chosen source for later dialogs; out-of-range selections are ignored.
		if (m_lines != null && m_copyDropdown.m_selected >= 0 && m_copyDropdown.m_selected < m_lines.Length)
		{
			m_lastLineType = m_lines[m_copyDropdown.m_selected].m_type.m_id;
			m_lastLineNumber = m_lines[m_copyDropdown.m_selected].m_number;
		}
	}

	private void OnCopyTimetable()
	{
		if (m_lines == null || m_copyDropdown.m_selected < 0 || m_copyDropdown.m_selected >= m_lines.Length)
		{
			return;
		}
		m_refreshing = true;
		// Loads the source line's timetable at the same index into the controls only; m_line
		// changes only on switching index or on OK.
		LineData.TimeTable timeTable = m_lines[m_copyDropdown.m_selected].m_timeTables[m_timetableIndex];
		for (int i = 0; i < 4; i++)
		{
			TimetableDay day = m_dayGrid.m_controls[i].GetComponent<TimetableDay>();
			int weekday = (i + 4) % 7;
			day.m_checkbox.ForceChecked((timeTable.m_activeDays & (1 << weekday)) != 0);
		}
		m_startEdit.SetTime(new DateTime(timeTable.m_startTime));
		m_endEdit.SetTime(new DateTime(timeTable.m_endTime));
		m_intervalEdit.SetTime(new DateTime(timeTable.m_interval));
		m_trainConfiguration = timeTable.m_trainConfiguration;
		if (timeTable.m_trainConfiguration != 0)
		{
			m_preferDropdown.SetValue(4);
		}
		else
		{
			m_preferDropdown.SetValue(timeTable.m_preferSize);
		}
		m_refreshing = false;
		RefreshTimetable();
		if (m_linePanel != null)
		{
			m_linePanel.m_gameState.m_localPlayer.PlayFeedbackSound(m_modifySound);
		}
	}

	private void OnClose()
	{
		m_linePanel = null;
		m_lines = null;
		Object.Destroy(base.gameObject);
	}

	private void OnCancel()
	{
		if (m_linePanel != null)
		{
			// Cancel calls CopyLineTimetables on the panel before letting it go; OnClose, used
			// when the panel's object disappears, skips that call.
			m_linePanel.CopyLineTimetables();
			m_linePanel = null;
		}
		m_lines = null;
		Object.Destroy(base.gameObject);
	}

	private void OnHelp(string area)
	{
		m_helpPanel.CreateInstance("info=" + area);
	}

	/// <summary>
	/// Any index outside 0–4 gets an interval of 0 and therefore no departures.
	/// </summary>
	public static LineData.TimeTable GenerateDefaultTimetable(int index)
	{
		return index switch
		{
			0 => GenerateTimetable(62, 216000000000L, 792000000000L, 72000000000L, 0, 0u), 
			1 => GenerateTimetable(62, 252000000000L, 270000000000L, 72000000000L, 3, 0u), 
			2 => GenerateTimetable(62, 612000000000L, 630000000000L, 72000000000L, 3, 0u), 
			3 => GenerateTimetable(65, 216000000000L, 756000000000L, 108000000000L, 0, 0u), 
			4 => GenerateTimetable(127, 0L, 108000000000L, 108000000000L, 1, 0u), 
			_ => GenerateTimetable(127, 0L, 0L, 0L, 0, 0u), 
		};
	}

	public static LineData.TimeTable GenerateTimetable(int days, long start, long end, long interval, int size, uint config)
	{
		LineData.TimeTable timeTable = new LineData.TimeTable();
		timeTable.m_startTime = start;
		timeTable.m_endTime = end;
		timeTable.m_interval = interval;
		timeTable.m_activeDays = days;
		timeTable.m_preferSize = size;
		timeTable.m_trainConfiguration = config;
		if (interval != 0)
		{
			// The span from start to end is wrapped into one day, divided by the interval, plus
			// one for the start itself. For example, 06:00 to 22:00 every 2 h gives 16 / 2 + 1 = 9
			// rows; 22:00 to 02:00 wraps to 4 h and gives 3 rows; an end equal to the start gives
			// 1 row.
			int rowCount = (int)((end - start + TimeSpan.TicksPerDay) % TimeSpan.TicksPerDay / interval) + 1;
			timeTable.m_rows = new LineData.TimeTableRow[rowCount];
			for (int i = 0; i < rowCount; i++)
			{
				// Departures are not wrapped, so overnight rows go past one day;
				// CalculateTimetableBuffer wraps them into the week.
				timeTable.m_rows[i].m_departure = start + interval * i;
			}
		}
		else
		{
			timeTable.m_rows = new LineData.TimeTableRow[0];
		}
		return timeTable;
	}
}
