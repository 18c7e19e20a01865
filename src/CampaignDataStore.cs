/*
 * Groups scenarios, each tied to a map name, into campaigns that DataStoreManager looks up by
 * campaign name.
 */
using UnityEngine;

public class CampaignDataStore : DataStore
{
	public CampaignInfo[] m_campaignInfo;

	[System.Serializable]
	public class ScenarioInfo
	{
		public string m_name;
		public string m_mapName;
		public string m_requirePassed;
	}

	[System.Serializable]
	public class CampaignInfo
	{
        public string m_name;
		public ScenarioInfo[] m_scenarios;
	}
}
