/*
 * Keeps the active ruleset for a GameState on the same object and applies it when saved data is
 * assigned. Setting serializableData picks the ruleset from several sources. It starts with the
 * saved one, which session values override outside the tutorial. In multiplayer the networking
 * ruleset bytes replace it; otherwise named ruleset files are loaded and combined. Awake must run
 * first so m_gameState is set before the setter applies rules.
 */
using UnityEngine;
using System.IO;
using Ionic.Zlib;

public class RulesetManager : MonoBehaviour
{
	[System.Serializable]
	public struct SerializableData
	{
		public RulesetData m_ruleset;

		public void Serialize(DataSerializer s)
		{
			s.WriteObject(m_ruleset);
		}

		public void Deserialize(DataSerializer s)
		{
			m_ruleset = (RulesetData)s.ReadObject();
		}
	}

	[System.NonSerialized]
	private GameState m_gameState;

	[System.NonSerialized]
	public string[] m_rulesetNames;

	[System.NonSerialized]
	public RulesetData m_ruleset;

	public SerializableData serializableData
	{
		get
		{
			return new SerializableData
			{
				m_ruleset = m_ruleset
			};
		}
		set
		{
			m_ruleset = value.m_ruleset;
			// Session choices override the saved ruleset only when the tutorial step is -1.
			if (SessionData.m_tutorialStep == -1)
			{
				if (SessionData.m_ruleset != null)
				{
					m_ruleset = SessionData.m_ruleset;
					m_rulesetNames = new string[]
					{
						SessionData.m_ruleset.m_name
					};
				}
				else if (SessionData.m_rulesetNames != null)
				{
					m_rulesetNames = SessionData.m_rulesetNames;
				}
			}
			// In multiplayer the compressed ruleset bytes from networking take precedence over the
			// ruleset names. A decode failure leaves no ruleset.
			if (SessionData.m_multiPlayer)
			{
				byte[] rulesetData = Singleton<Networking>.instance.m_rulesetData;
				if (rulesetData != null && rulesetData.Length != 0)
				{
					try
					{
						byte[] data = DeflateStream.UncompressBuffer(rulesetData);
						MemoryStream memoryStream = new MemoryStream(data);
						try
						{
							m_ruleset = (RulesetData)DataSerializer.Deserialize(memoryStream, true, 128, null);
						}
						finally
						{
							((Stream)memoryStream).Close();
						}
					}
					catch (System.Exception ex)
					{
						AllaNia.Error(LogLevel.Core, "Deserializing ruleset failed: " + ex.Message + "\n" + ex.StackTrace);
						m_ruleset = null;
					}
				}
			}
			else if (m_rulesetNames != null)
			{
				// If any named file fails to load, combining is abandoned and m_ruleset keeps its
				// earlier value.
				RulesetData[] array = new RulesetData[m_rulesetNames.Length];
				for (int i = 0; i < array.Length; i++)
				{
					array[i] = RulesetData.LoadFromFile(m_rulesetNames[i]);
					if (array[i] == null)
					{
						array = null;
						break;
					}
				}
				if (array != null)
				{
					m_ruleset = RulesetData.CombineRulesets(array);
				}
			}
			if (m_ruleset != null)
			{
				m_ruleset.Apply(m_gameState);
				return;
			}
			// With no ruleset, an empty one is applied, so every rule takes its default of 100.
			RulesetData ruleset = new RulesetData();
			ruleset.Apply(m_gameState);
		}
	}

	private void Awake()
	{
		m_gameState = GetComponent<GameState>();
	}

	private void OnDestroy()
	{
		m_ruleset = null;
	}
}
