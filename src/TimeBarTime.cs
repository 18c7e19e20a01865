/*
 * Shows the simulation clock with its weekday, redrawing only when the minute changes, and adds
 * the week number in the tooltip.
 */
using System;
using UnityEngine;

public class TimeBarTime : MonoBehaviour
{
	private void Awake()
	{
		this.OnLoadLocale();
	}

	private void OnLoadLocale()
	{
		// Builds a second-stage format string that Update fills with hour, minute and weekday as
		// arguments 0, 1 and 2.
		this.m_pattern = string.Format(Locale.Get("GUI_TIMEBAR_TIME_PATTERN"), "{2}", Locale.Get("ID_TIME_HOURMIN_FIXED"));
		this.m_weekDays = new string[7];
		for (int i = 0; i < 7; i++)
		{
			// Weekday names are indexed by DayOfWeek, where Sunday is 0.
			this.m_weekDays[i] = Locale.Get("GUI_WEEKDAY_" + i);
		}
	}

	private void Update()
	{
		if (this.m_gameState == null)
		{
			return;
		}
		DateTime simulationTime = this.m_gameState.m_simulationTime;
		int minute = simulationTime.Minute;
		if (this.m_label != null && minute != this.m_lastMinute)
		{
			this.m_lastMinute = minute;
			this.m_label.text = string.Format(this.m_pattern, simulationTime.Hour, minute, this.m_weekDays[(int)simulationTime.DayOfWeek]);
		}
	}

	private void OnShowTooltip()
	{
		Tooltip component = base.GetComponent<Tooltip>();
		DateTime simulationTime = this.m_gameState.m_simulationTime;
		DateTime simulationStart = this.m_gameState.m_simulationStart;
		simulationStart -= simulationStart.TimeOfDay;
		// 6048000000000 ticks of 100 ns make one week, counted from midnight of the start day; 10
		// days in gives 1 + 1 = week 2.
		int num = (int)((simulationTime.Ticks - simulationStart.Ticks) / 6048000000000L + 1L);
		component.m_tooltipText = string.Format(this.m_pattern, simulationTime.Hour, simulationTime.Minute, this.m_weekDays[(int)simulationTime.DayOfWeek]) + "\n" + string.Format(Locale.Get("GUI_HINT_TIMEBAR_WEEK"), num);
	}

	public GameState m_gameState;

	public UILabel m_label;

	private string m_pattern;

	private string[] m_weekDays;

	/// <summary>
	/// Starts at -1, so the first Update always draws the label.
	/// </summary>
	private int m_lastMinute = -1;
}
