using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Time-of-day field; m_time holds the time as ticks into a day. m_label shows hours and minutes;
/// a time typed into the UIInput child ("7:30", "07.30", "730", "7") is taken when the input is
/// left, set on the m_interval steps (seconds) within the day, and m_event is sent to this object
/// and its parents. SetTime sets the time as given, without sending.
/// </summary>
public class TimeEdit : MonoBehaviour
{
	public UILabel m_label;
	public UIInput m_input;
	[NonSerialized]
	public DateTime m_time;
	public int m_interval = 60;
	public string m_event = "OnTimeChange";

	public void SetTime(DateTime time)
	{
		m_time = time;
		Show();
	}

	void Update()
	{
		string typed = IntegerEdit.TakeTyped(this, ref m_input);
		if (typed != null) {
			long ticks;
			if (Parse(typed, out ticks)) {
				ticks = Clamp(ticks);
				if (ticks != m_time.Ticks) {
					m_time = new DateTime(ticks);
					for (Transform t = transform; t != null; t = t.parent)
						t.SendMessage(m_event, SendMessageOptions.DontRequireReceiver);
				}
			}
		}
		Show();
	}

	private void Show()
	{
		if (m_label != null)
			m_label.text = Locale.FormatTimeHourMin((int)(m_time.Ticks / TimeSpan.TicksPerMinute));
	}

	private long Clamp(long ticks)
	{
		long step = Math.Max(1, m_interval) * TimeSpan.TicksPerSecond;
		ticks = (ticks + step / 2) / step * step;
		return Math.Max(0L, Math.Min(TimeSpan.TicksPerDay - step, ticks));
	}

	/// <summary>Hours and minutes from the text: two numbers, or one of up to two digits (hours)
	/// or of three or four digits (hours and minutes).</summary>
	private static bool Parse(string text, out long ticks)
	{
		ticks = 0;
		List<string> groups = new List<string>();
		string digits = string.Empty;
		foreach (char c in text + " ") {
			if (char.IsDigit(c)) {
				digits += c;
			} else if (digits.Length != 0) {
				groups.Add(digits);
				digits = string.Empty;
			}
		}
		if (groups.Count == 0 || groups[0].Length > 4 || (groups.Count > 1 && groups[1].Length > 2))
			return false;
		int first = int.Parse(groups[0]);
		int hours = first;
		int minutes = 0;
		if (groups.Count > 1) {
			minutes = int.Parse(groups[1]);
		} else if (groups[0].Length > 2) {
			hours = first / 100;
			minutes = first % 100;
		}
		if (hours > 23 || minutes > 59)
			return false;
		ticks = (hours * 60L + minutes) * TimeSpan.TicksPerMinute;
		return true;
	}
}
