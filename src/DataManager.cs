/*
 * Keeps named statistic series: a global set held here and one set per company stored on each
 * CompanyData. Callers fetch or create series through GetHistoryData, SimulationTick advances
 * every series once per simulated hour, and serializableData flattens both sets into one array for
 * saving and routes each loaded series back to its owner. Awake must run first, since it finds the
 * GameState on the same object and allocates the global dictionary the other members use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class DataManager : MonoBehaviour
{
	/// <summary>
	/// Save form: all series, global and per company, in one array, plus the time of the last
	/// hourly step; Serialize and Deserialize must keep the same field order.
	/// </summary>
	[Serializable]
	public struct SerializableData
	{
		public HistoryData[] m_historyData;

		public DateTime m_lastTime;

		public void Serialize(DataSerializer s)
		{
			s.WriteObjectArray(m_historyData);
			s.WriteLong64(m_lastTime.Ticks);
		}

		public void Deserialize(DataSerializer s)
		{
			m_historyData = s.ReadObjectArray<HistoryData>();
			// Only the tick count is stored, so the restored DateTime has Kind Unspecified.
			m_lastTime = new DateTime(s.ReadLong64());
		}
	}

	public enum DataviewState
	{
		None,
		Buildings,
		TrafficDensity,
		Coverage
	}

	[NonSerialized]
	private GameState m_gameState;

	[NonSerialized]
	public Dictionary<string, HistoryData> m_historyData;

	[NonSerialized]
	private DateTime m_lastTime;

	[NonSerialized]
	public DataviewState m_dataviewState;

	[NonSerialized]
	public CitizenData.SocialGroup m_dataviewGroup = CitizenData.SocialGroup.AnySocialGroup;

	[NonSerialized]
	public RoadType.Type m_dataviewGroup2 = RoadType.Type.AnyRoadType;

	[NonSerialized]
	public VehicleTypeObject m_dataviewGroup3;

	[NonSerialized]
	public int m_dataviewTime;

	[NonSerialized]
	public CompanyData m_dataviewCompany;

	[NonSerialized]
	public bool m_dataviewCompanyInitialized;

	public SerializableData serializableData
	{
		get
		{
			SerializableData result = default(SerializableData);
			// The array is sized in a first pass over the global dictionary and each company
			// container, then filled in the same order by a second pass.
			int num = m_historyData.Count;
			if (m_gameState.m_companies != null)
			{
				foreach (CompanyData company in m_gameState.m_companies)
				{
					if (company.m_historyData != null)
					{
						num += company.m_historyData.m_historyData.Count;
					}
				}
			}
			result.m_historyData = new HistoryData[num];
			int num2 = 0;
			foreach (HistoryData value in m_historyData.Values)
			{
				result.m_historyData[num2++] = value;
			}
			if (m_gameState.m_companies != null)
			{
				foreach (CompanyData company2 in m_gameState.m_companies)
				{
					if (company2.m_historyData != null)
					{
						foreach (HistoryData value2 in company2.m_historyData.m_historyData.Values)
						{
							result.m_historyData[num2++] = value2;
						}
					}
				}
			}
			result.m_lastTime = m_lastTime;
			return result;
		}
		set
		{
			// Loading replaces existing data, so each player's company series are cleared before
			// saved ones are added.
			foreach (PlayerBase player in m_gameState.m_players)
			{
				if (player.m_playerData.m_companyData.m_historyData != null)
				{
					player.m_playerData.m_companyData.m_historyData.m_historyData.Clear();
				}
			}
			m_historyData.Clear();
			if (value.m_historyData != null)
			{
				HistoryData[] historyData = value.m_historyData;
				// Each series returns to the owner named by its m_company: into that company's
				// container, created if missing, or else into the global dictionary;
				// Dictionary.Add throws on a name already present there.
				foreach (HistoryData historyData2 in historyData)
				{
					if (historyData2.m_company != null)
					{
						if (historyData2.m_company.m_historyData == null)
						{
							historyData2.m_company.m_historyData = new CompanyHistoryData(historyData2.m_company);
						}
						historyData2.m_company.m_historyData.m_historyData.Add(historyData2.m_name, historyData2);
					}
					else
					{
						m_historyData.Add(historyData2.m_name, historyData2);
					}
				}
			}
			m_lastTime = value.m_lastTime;
		}
	}

	private void Awake()
	{
		m_gameState = GetComponent<GameState>();
		m_historyData = new Dictionary<string, HistoryData>();
	}

	private void OnDestroy()
	{
		m_historyData = null;
	}

	/// <summary>
	/// Returns the company's series with this name; with canCreate it creates the container and the
	/// series as needed, otherwise it returns null when either is missing.
	/// </summary>
	public HistoryData GetHistoryData(CompanyData company, string name, bool canCreate)
	{
		if (company.m_historyData == null)
		{
			if (canCreate)
			{
				company.m_historyData = new CompanyHistoryData(company);
			}
			else
			{
				return null;
			}
		}
		HistoryData value;
		if (company.m_historyData.m_historyData.TryGetValue(name, out value))
		{
			return value;
		}
		if (canCreate)
		{
			value = new HistoryData(company, name);
			company.m_historyData.m_historyData.Add(name, value);
			return value;
		}
		return null;
	}

	public HistoryData GetHistoryData(string name, bool canCreate)
	{
		HistoryData value;
		if (m_historyData.TryGetValue(name, out value))
		{
			return value;
		}
		if (canCreate)
		{
			value = new HistoryData(null, name);
			m_historyData.Add(name, value);
			return value;
		}
		return null;
	}

	public void SimulationTick(uint frame)
	{
		// Looks one frame ahead and steps only when that hour differs from the hour of the last
		// step: last step at 13:59:30 and next frame at 14:00:30 steps once, later frames up to
		// 14:59 do not.
		DateTime dateTime = m_gameState.m_simulationTime + new TimeSpan((long)m_gameState.m_frameTimeSpan);
		if (m_lastTime.Hour != dateTime.Hour)
		{
			m_lastTime = dateTime;
			// The lock is released in finally so an exception in TimeStep cannot leave it held.
			StatManager.Lock();
			try
			{
				foreach (HistoryData value in m_historyData.Values)
				{
					value.TimeStep(true);
				}
			}
			finally
			{
				StatManager.Unlock();
			}
			foreach (CompanyData company in m_gameState.m_companies)
			{
				m_gameState.WaitIfNeeded();
				if (company.m_historyData == null)
				{
					continue;
				}
				StatManager.Lock();
				try
				{
					foreach (HistoryData value2 in company.m_historyData.m_historyData.Values)
					{
						// Company series feed the stat manager only when the company has a local
						// player.
						value2.TimeStep(company.m_localPlayer != null);
					}
				}
				finally
				{
					StatManager.Unlock();
				}
			}
		}
	}
}
