/*
 * Keeps a value and divider as last set plus moving averages over an hour, a day, a week and
 * thirty days. SetData updates all four from the new pair and the simulated length of one frame,
 * and GetData returns one pair by period index.
 */
using System;

[Serializable]
public struct HistoryValue
{
	public int m_currentValue;

	public int m_currentDivider;

	public int m_hourlyValue;

	public int m_hourlyDivider;

	public int m_dailyValue;

	public int m_dailyDivider;

	public int m_weeklyValue;

	public int m_weeklyDivider;

	public int m_monthlyValue;

	public int m_monthlyDivider;

	public void Serialize(DataSerializer s)
	{
		s.WriteInt32(m_currentValue);
		s.WriteInt32(m_currentDivider);
		s.WriteInt32(m_hourlyValue);
		s.WriteInt32(m_hourlyDivider);
		s.WriteInt32(m_dailyValue);
		s.WriteInt32(m_dailyDivider);
		s.WriteInt32(m_weeklyValue);
		s.WriteInt32(m_weeklyDivider);
		s.WriteInt32(m_monthlyValue);
		s.WriteInt32(m_monthlyDivider);
	}

	public void Deserialize(DataSerializer s)
	{
		m_currentValue = s.ReadInt32();
		m_currentDivider = s.ReadInt32();
		m_hourlyValue = s.ReadInt32();
		m_hourlyDivider = s.ReadInt32();
		m_dailyValue = s.ReadInt32();
		m_dailyDivider = s.ReadInt32();
		m_weeklyValue = s.ReadInt32();
		m_weeklyDivider = s.ReadInt32();
		m_monthlyValue = s.ReadInt32();
		m_monthlyDivider = s.ReadInt32();
	}

	public void SetData(int value, int divider, long frameTimeSpan)
	{
		m_currentValue = value;
		m_currentDivider = divider;
		// Multiplier is how many frames fit into the period, so frameTimeSpan must be a non-zero
		// tick count of at most one period.
		long multiplier = TimeSpan.TicksPerHour / frameTimeSpan;
		// A one-minute frame of 600,000,000 ticks gives an hourly multiplier of 60, so each call
		// moves the hourly average a sixtieth of the way toward the new value.
		UpdateValue(ref m_hourlyValue, value, multiplier);
		UpdateValue(ref m_hourlyDivider, divider, multiplier);
		multiplier = TimeSpan.TicksPerDay / frameTimeSpan;
		UpdateValue(ref m_dailyValue, value, multiplier);
		UpdateValue(ref m_dailyDivider, divider, multiplier);
		multiplier = TimeSpan.TicksPerDay * 7 / frameTimeSpan;
		UpdateValue(ref m_weeklyValue, value, multiplier);
		UpdateValue(ref m_weeklyDivider, divider, multiplier);
		multiplier = TimeSpan.TicksPerDay * 30 / frameTimeSpan;
		UpdateValue(ref m_monthlyValue, value, multiplier);
		UpdateValue(ref m_monthlyDivider, divider, multiplier);
	}

	public void GetData(out int value, out int divider, int timeSpan)
	{
		// Indices 0 to 3 pick hour, day, week and month; any other index returns the last value
		// set.
		switch (timeSpan)
		{
		case 0:
			value = m_hourlyValue;
			divider = m_hourlyDivider;
			break;
		case 1:
			value = m_dailyValue;
			divider = m_dailyDivider;
			break;
		case 2:
			value = m_weeklyValue;
			divider = m_weeklyDivider;
			break;
		case 3:
			value = m_monthlyValue;
			divider = m_monthlyDivider;
			break;
		default:
			value = m_currentValue;
			divider = m_currentDivider;
			break;
		}
	}

	private void UpdateValue(ref int data, int value, long multiplier)
	{
		// Weighted average with weight 1/multiplier, rounded to nearest and computed in long.
		int num = (int)((data * (multiplier - 1) + value + (multiplier >> 1)) / multiplier);
		// If rounding would leave data unchanged, it moves one step toward value so it still
		// converges: data 10, value 11, multiplier 60 gives 631 / 60 = 10, then 11.
		if (data != num)
		{
			data = num;
		}
		else if (value < num)
		{
			data = num - 1;
		}
		else if (value > num)
		{
			data = num + 1;
		}
	}
}
