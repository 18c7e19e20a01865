/*
 * Records a named statistic as a ring buffer of 768 slots, one written per TimeStep, for a base
 * group and any number of named subgroups. Between steps callers either accumulate deltas with
 * AddData, which makes the series incremental, or overwrite the current value with SetData.
 * GetData reads a window of past slots as a rounded average, a sum, or a ratio once a nonzero
 * divider has been seen.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using UnityEngine;

[Serializable]
public class HistoryData : ISerializable, IDeserializationCallback, IDataContainer
{
	/// <summary>
	/// One series: m_value and m_divider collect the current step, and the arrays keep one value
	/// and divider per slot.
	/// </summary>
	[Serializable]
	public class Group : IDataContainer
	{
		public string m_name;

		public int[] m_historyValues;

		public int[] m_historyDividers;

		public int m_value;

		public int m_divider;

		/// <summary>
		/// Leaves the arrays null until Deserialize fills them.
		/// </summary>
		public Group()
		{
		}

		public Group(string name)
		{
			m_name = name;
			m_historyValues = new int[768];
			m_historyDividers = new int[768];
		}

		public void Serialize(DataSerializer s)
		{
			s.WriteSharedString(m_name);
			s.WriteInt32Array(m_historyValues);
			s.WriteInt32Array(m_historyDividers);
			s.WriteInt32(m_value);
			s.WriteInt32(m_divider);
		}

		public void Deserialize(DataSerializer s)
		{
			m_name = s.ReadSharedString();
			m_historyValues = s.ReadInt32Array();
			m_historyDividers = s.ReadInt32Array();
			m_value = s.ReadInt32();
			m_divider = s.ReadInt32();
		}

		public void AfterDeserialize(DataSerializer s)
		{
		}
	}

	public CompanyData m_company;

	public string m_name;

	public Group m_baseGroup;

	public Dictionary<string, Group> m_groups;

	public int m_position;

	public bool m_percent;

	public bool m_incremental;

	private Group[] m_tempGroups;

	public HistoryData()
	{
	}

	public HistoryData(CompanyData company, string name)
	{
		m_baseGroup = new Group(string.Empty);
		m_groups = new Dictionary<string, Group>();
		m_company = company;
		m_name = name;
	}

	protected HistoryData(SerializationInfo info, StreamingContext context)
	{
		m_groups = new Dictionary<string, Group>();
		m_company = (CompanyData)info.GetValue("company", typeof(CompanyData));
		m_name = info.GetString("name");
		m_baseGroup = (Group)info.GetValue("baseGroup", typeof(Group));
		m_position = info.GetInt32("position");
		m_percent = info.GetBoolean("percent");
		m_incremental = info.GetBoolean("incremental");
		// Groups wait in an array until OnDeserialization, since a group's name, its dictionary
		// key, may not be filled in before the whole object graph is read.
		m_tempGroups = (Group[])info.GetValue("groups", typeof(Group[]));
	}

	void IDeserializationCallback.OnDeserialization(object sender)
	{
		AfterDeserialize(null);
	}

	public void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		info.AddValue("company", m_company);
		info.AddValue("name", m_name);
		info.AddValue("baseGroup", m_baseGroup);
		info.AddValue("position", m_position);
		info.AddValue("percent", m_percent);
		info.AddValue("incremental", m_incremental);
		Group[] groups = new Group[m_groups.Count];
		int index = 0;
		foreach (Group value in m_groups.Values)
		{
			groups[index++] = value;
		}
		info.AddValue("groups", groups);
	}

	public void Serialize(DataSerializer s)
	{
		s.WriteObject(m_company);
		s.WriteUniqueString(m_name);
		s.WriteObject(m_baseGroup);
		// Positions lie between 0 and 767, so 16 bits hold them.
		s.WriteInt16(m_position);
		s.WriteBool(m_percent);
		s.WriteBool(m_incremental);
		Group[] groups = new Group[m_groups.Count];
		int index = 0;
		foreach (Group value in m_groups.Values)
		{
			groups[index++] = value;
		}
		s.WriteObjectArray(groups);
	}

	public void Deserialize(DataSerializer s)
	{
		m_groups = new Dictionary<string, Group>();
		m_company = s.ReadObject<CompanyData>();
		m_name = s.ReadUniqueString();
		m_baseGroup = s.ReadObject<Group>();
		m_position = s.ReadInt16();
		m_percent = s.ReadBool();
		m_incremental = s.ReadBool();
		m_tempGroups = s.ReadObjectArray<Group>();
	}

	public void AfterDeserialize(DataSerializer s)
	{
		// Each group is keyed by its own m_name; a repeated name makes Add throw.
		if (m_tempGroups != null)
		{
			foreach (Group group in m_tempGroups)
			{
				m_groups.Add(group.m_name, group);
			}
			m_tempGroups = null;
		}
	}

	/// <summary>
	/// Reads count slots forward, starting offset slots before m_position, the next slot to be
	/// written: with m_position 5, offset 3 and count 2 it reads slots 2 and 3; offset 1 is the
	/// latest recorded slot.
	/// </summary>
	public int GetData(Group group, int offset, int count, int shift)
	{
		int valueSum = 0;
		int dividerSum = 0;
		if (m_percent)
		{
			int requestedOffset = offset;
			offset = Mathf.Min(offset + 2, 767);
			count = Mathf.Min(count + offset - requestedOffset, offset);
			for (int i = 0; i < count; i++)
			{
				int slot = (m_position + 768 - offset + i) % 768;
				valueSum += group.m_historyValues[slot];
				dividerSum += group.m_historyDividers[slot];
			}
			// With no divider in the window, it adds the first slot with a nonzero divider after
			// the window, then the first one before it, searching back through the rest of the
			// buffer.
			if (dividerSum == 0)
			{
				for (int j = count; j < offset; j++)
				{
					int slot = (m_position + 768 - offset + j) % 768;
					if (group.m_historyDividers[slot] != 0)
					{
						valueSum += group.m_historyValues[slot];
						dividerSum += group.m_historyDividers[slot];
						break;
					}
				}
				for (int k = -1; k > offset - 768; k--)
				{
					int slot = (m_position + 768 - offset + k) % 768;
					if (group.m_historyDividers[slot] != 0)
					{
						valueSum += group.m_historyValues[slot];
						dividerSum += group.m_historyDividers[slot];
						break;
					}
				}
			}
		}
		else
		{
			for (int l = 0; l < count; l++)
			{
				int slot = (m_position + 768 - offset + l) % 768;
				valueSum += group.m_historyValues[slot];
				dividerSum += group.m_historyDividers[slot];
			}
		}
		if (m_percent && dividerSum != 0)
		{
			// Fixed point scaled by 2^shift: value 50 over divider 200 with shift 8 gives 64.
			return (int)(((long)valueSum << shift) / dividerSum);
		}
		if (m_incremental)
		{
			return valueSum;
		}
		// Rounded average: sum 10 over count 4 gives (10 + 2) / 4 = 3.
		return (valueSum + (count >> 1)) / count;
	}

	public int GetData(string group, int offset, int count, int shift)
	{
		Group value;
		if (m_groups.TryGetValue(group, out value))
		{
			return GetData(value, offset, count, shift);
		}
		return 0;
	}

	public int GetData(int offset, int count, int shift)
	{
		return GetData(m_baseGroup, offset, count, shift);
	}

	public void AddData(string group, int valueDelta, int dividerDelta)
	{
		Group value;
		if (!m_groups.TryGetValue(group, out value))
		{
			value = new Group(group);
			m_groups.Add(group, value);
		}
		value.m_value += valueDelta;
		value.m_divider += dividerDelta;
		// Makes TimeStep reset values after recording them, so each slot holds one step's sum.
		m_incremental = true;
	}

	public void AddData(int valueDelta, int dividerDelta)
	{
		m_baseGroup.m_value += valueDelta;
		m_baseGroup.m_divider += dividerDelta;
		m_incremental = true;
	}

	public void SetData(string group, int value, int divider)
	{
		Group entry;
		if (!m_groups.TryGetValue(group, out entry))
		{
			entry = new Group(group);
			m_groups.Add(group, entry);
		}
		entry.m_value = value;
		entry.m_divider = divider;
	}

	public void SetData(int value, int divider)
	{
		m_baseGroup.m_value = value;
		m_baseGroup.m_divider = divider;
	}

	public void TimeStep(bool setStats)
	{
		// Stats go to the array named after the series, keyed by group name, with the empty string
		// for the base group.
		StatManager.Array stats = setStats ? StatManager.Get<StatManager.Array>(m_name) : null;
		// With subgroups, the base group is recomputed as their sum each step, overwriting values
		// set on it directly.
		if (m_groups.Count != 0)
		{
			m_baseGroup.m_value = 0;
			m_baseGroup.m_divider = 0;
			foreach (KeyValuePair<string, Group> entry in m_groups)
			{
				Group group = entry.Value;
				group.m_historyValues[m_position] = group.m_value;
				group.m_historyDividers[m_position] = group.m_divider;
				if (group.m_divider != 0)
				{
					// TimeStep only ever sets m_percent to true, so a series stays a ratio once
					// any divider is nonzero.
					m_percent = true;
				}
				m_baseGroup.m_value += group.m_value;
				m_baseGroup.m_divider += group.m_divider;
				if (setStats)
				{
					if (m_percent && group.m_divider != 0)
					{
						// Twenty fractional bits: 3 over 4 gives 786432.
						stats.Get<StatManager.Long>(entry.Key).Modify(true, ((long)group.m_value << 20) / group.m_divider);
					}
					else
					{
						stats.Get<StatManager.Long>(entry.Key).Modify(true, group.m_value);
					}
				}
				if (m_incremental)
				{
					// Resetting only after adding into the base group keeps this step's deltas in
					// the base sum.
					group.m_value = 0;
					group.m_divider = 0;
				}
			}
		}
		m_baseGroup.m_historyValues[m_position] = m_baseGroup.m_value;
		m_baseGroup.m_historyDividers[m_position] = m_baseGroup.m_divider;
		if (m_baseGroup.m_divider != 0)
		{
			m_percent = true;
		}
		if (setStats)
		{
			if (m_percent && m_baseGroup.m_divider != 0)
			{
				stats.Get<StatManager.Long>(string.Empty).Modify(true, ((long)m_baseGroup.m_value << 20) / m_baseGroup.m_divider);
			}
			else
			{
				stats.Get<StatManager.Long>(string.Empty).Modify(true, m_baseGroup.m_value);
			}
		}
		if (m_incremental)
		{
			m_baseGroup.m_value = 0;
			m_baseGroup.m_divider = 0;
		}
		// Wraps from 767 to 0, so each slot is overwritten every 768 steps.
		if (++m_position == 768)
		{
			m_position = 0;
		}
	}
}
