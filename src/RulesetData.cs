/*
 * Holds a set of per-category rule values, each a percentage where 100 is the neutral default, and
 * turns them into settings on public transport vehicle types and on the GameState. A
 * DataSerializer writes and reads it in a fixed field order. CombineRulesets multiplies several
 * loaded rulesets into one. SaveToFile and LoadFromFile move it through a CloudManager stream
 * under the persistent data "Rulesets" folder.
 */
using System;
using System.IO;
using UnityEngine;
using System.Security;
using System.Linq;
using System.Collections.Generic;
using Ionic.Zlib;

[System.Serializable]
public class RulesetData : IDataContainer
{
	/// <summary>
	/// Lookup key for a rule; as a struct with two string fields, two keys match when both strings
	/// are equal.
	/// </summary>
	public struct Key
	{
		public string m_category;

		public string m_id;
	}

	public string m_name;

	public DateTime m_saveTime;

	public Dictionary<Key, int> m_items;

	public RulesetData()
	{
		m_name = string.Empty;
		m_items = new Dictionary<Key, int>();
	}

	/// <summary>
	/// Field order here must match Deserialize exactly. The count goes out as a UInt16 and each
	/// value as an Int16.
	/// </summary>
	public void Serialize(DataSerializer s)
	{
		s.WriteLong64(m_saveTime.Ticks);
		s.WriteUniqueString(m_name);
		s.WriteUInt16((uint)m_items.Count);
		foreach (KeyValuePair<Key, int> i in m_items)
		{
			s.WriteSharedString(i.Key.m_category);
			s.WriteSharedString(i.Key.m_id);
			s.WriteInt16(i.Value);
		}
	}

	public void Deserialize(DataSerializer s)
	{
		// Cleared first so reading into a reused instance leaves no stale rules; a duplicate key
		// in the stream keeps its last value.
		m_items.Clear();
		m_saveTime = new DateTime(s.ReadLong64());
		m_name = s.ReadUniqueString();
		uint num = s.ReadUInt16();
		for (uint num2 = 0u; num2 < num; num2++)
		{
			Key key = default(Key);
			key.m_category = s.ReadSharedString();
			key.m_id = s.ReadSharedString();
			int num3 = s.ReadInt16();
			m_items[key] = num3;
		}
	}

	public void AfterDeserialize(DataSerializer s)
	{
	}

	/// <summary>
	/// Returns the stored value for the key, or 100 when there is none. It logs only values that
	/// differ from 100.
	/// </summary>
	private int ApplyValue(string category, string id)
	{
		int num = 100;
		Key key = default(Key);
		key.m_category = category;
		key.m_id = id;
		int value;
		if (m_items.TryGetValue(key, out value))
		{
			num = value;
		}
		if (num != 100)
		{
			AllaNia.Log(LogLevel.Core, "Applying rule [" + category + "/" + id + "]: " + num);
		}
		return num;
	}

	/// <summary>
	/// Looks up the vehicle type's own rule, defaulting to 100. It then scales that by the matching
	/// "vehicletypes" rule with the same rule name, rounding half up and clamping to 1..1000.
	/// Example: own 150 and vehicletypes 80 gives (12000+50)/100 = 120.
	/// </summary>
	private int ApplyTotalValue(string category, string id)
	{
		int num = 100;
		Key key = default(Key);
		key.m_category = category;
		key.m_id = id;
		int value;
		if (m_items.TryGetValue(key, out value))
		{
			num = value;
		}
		key.m_category = "vehicletypes";
		key.m_id = id;
		if (m_items.TryGetValue(key, out value))
		{
			num = Mathf.Clamp((num * value + 50) / 100, 1, 1000);
		}
		if (num != 100)
		{
			AllaNia.Log(LogLevel.Core, "Applying rule [" + category + "/" + id + "]: " + num);
		}
		return num;
	}

	/// <summary>
	/// Writes rule values onto every public transport vehicle type, using its id as the category.
	/// It then derives the global GameState values from the "general" rules. num tracks the largest
	/// stop catchment rule and starts at 1.
	/// </summary>
	public void Apply(GameState gameState)
	{
		int num = 1;
		VehicleTypeDataStore[] array = DataStoreManager.vehicleTypeDataStores;
		foreach (VehicleTypeDataStore vehicleTypeDataStore in array)
		{
			foreach (VehicleTypeDataStore.VehicleTypeInfo item in vehicleTypeDataStore.m_vehicleTypeInfo)
			{
				if (item.m_typeObject.m_publicTransport)
				{
					string id = item.m_typeObject.m_id;
					item.m_typeObject.m_vehicleCapacityRule = ApplyTotalValue(id, "vehicle-capacity");
					item.m_typeObject.m_vehicleMaintenanceRule = ApplyTotalValue(id, "vehicle-maintenance");
					item.m_typeObject.m_vehicleQualityRule = ApplyTotalValue(id, "vehicle-quality");
					item.m_typeObject.m_vehicleEnergyRule = ApplyTotalValue(id, "vehicle-energy");
					item.m_typeObject.m_vehicleAccelerationRule = ApplyTotalValue(id, "vehicle-acceleration");
					item.m_typeObject.m_vehicleCostRule = ApplyTotalValue(id, "vehicle-cost");
					item.m_typeObject.m_depotSpeedRule = ApplyTotalValue(id, "depot-speed");
					item.m_typeObject.m_depotCapacityRule = ApplyTotalValue(id, "depot-capacity");
					item.m_typeObject.m_depotMaintenanceRule = ApplyTotalValue(id, "depot-maintenance");
					item.m_typeObject.m_depotEnergyRule = ApplyTotalValue(id, "depot-energy");
					item.m_typeObject.m_depotCostRule = ApplyTotalValue(id, "depot-cost");
					// The catchment rule is stored as the root of value*100. With the default 100
					// the argument is 10000.
					item.m_typeObject.m_stopCatchmentRule = FixedMath.Sqrt(ApplyTotalValue(id, "stop-catchment") * 100);
					item.m_typeObject.m_stopMaintenanceRule = ApplyTotalValue(id, "stop-maintenance");
					item.m_typeObject.m_stopQualityRule = ApplyTotalValue(id, "stop-quality");
					item.m_typeObject.m_stopEnergyRule = ApplyTotalValue(id, "stop-energy");
					item.m_typeObject.m_stopCostRule = ApplyTotalValue(id, "stop-cost");
					num = Mathf.Max(num, item.m_typeObject.m_stopCatchmentRule);
				}
			}
		}
		int value = ApplyValue("general", "time-speed");
		// Multiplication binds before the shift, so this is (2*num) << 10; num 100 gives 204800.
		gameState.m_maxCatchmentArea = 2 * num << 10;
		// With value 100 this is 10000000*100/200 = 5000000. The long literal keeps the product
		// from overflowing int.
		gameState.m_frameTimeSpan = (int)(10000000L * value / 200);
		gameState.m_nonlinearTime = 1048576 / Mathf.Max(1, FixedMath.Sqrt(((long)value << 20) / 100));
		gameState.m_playerGrowthEffect = ApplyValue("general", "growth-player") * 100;
		gameState.m_privateMotoring = ApplyValue("general", "car-amount");
		gameState.m_privateCarAcceleration = ApplyValue("general", "car-acceleration");
		// Scales citizen-amount so that the default 100 gives 512. Workplaces reuse the same
		// multiplier.
		gameState.m_homeMultiplier = ApplyValue("general", "citizen-amount") * 512 / 100;
		gameState.m_workplaceMultiplier = gameState.m_homeMultiplier;
		gameState.m_citizenSpeed = ApplyValue("general", "citizen-speed");
	}

	/// <summary>
	/// Returns null for a null or empty array, or when no non-null input has any rule. A key
	/// present in several rulesets gets their values multiplied pairwise with half-up rounding,
	/// clamped to 1..1000. For example, 200 then 50 gives 100.
	/// </summary>
	public static RulesetData CombineRulesets(RulesetData[] rulesets)
	{
		if (rulesets == null || rulesets.Length == 0)
		{
			return null;
		}
		RulesetData rulesetData = new RulesetData();
		for (int i = 0; i < rulesets.Length; i++)
		{
			RulesetData rulesetData2 = rulesets[i];
			if (rulesetData2 == null)
			{
				continue;
			}
			foreach (KeyValuePair<Key, int> item in rulesetData2.m_items)
			{
				int value;
				if (rulesetData.m_items.TryGetValue(item.Key, out value))
				{
					value = Mathf.Clamp((value * item.Value + 50) / 100, 1, 1000);
				}
				else
				{
					value = item.Value;
				}
				rulesetData.m_items[item.Key] = value;
			}
		}
		if (rulesetData.m_items.Count == 0)
		{
			return null;
		}
		return rulesetData;
	}

	/// <summary>
	/// Stamps the name and current time onto the ruleset before serializing it. On an exception the
	/// stream is cancelled, and it is closed in every case.
	/// </summary>
	public static void SaveToFile(RulesetData ruleset, string name, bool cloud)
	{
		string text = UnityEngine.Application.persistentDataPath + "/Rulesets/" + name + ".ruleset";
		AllaNia.Log(LogLevel.Core, "Saving ruleset to: " + text);
		CloudStream cloudStream = Singleton<CloudManager>.instance.WriteFile(text, cloud);
		try
		{
			ruleset.m_name = name;
			ruleset.m_saveTime = DateTime.Now;
			DataSerializer.Serialize(cloudStream, false, 1024, GameState.FILE_VERSION, null, ruleset);
		}
		catch (Exception ex)
		{
			AllaNia.Error(LogLevel.Core, "Saving ruleset failed: " + ex.Message + "\n" + ex.StackTrace);
			cloudStream.Cancel();
		}
		finally
		{
			cloudStream.Close();
		}
	}

	public static RulesetData LoadFromFile(string name)
	{
		// A name starting with ":" is used as the path unchanged. Any other name is built into the
		// Rulesets folder with a .ruleset extension.
		string text = ((!name.StartsWith(":")) ? (UnityEngine.Application.persistentDataPath + "/Rulesets/" + name + ".ruleset") : name);
		AllaNia.Log(LogLevel.Core, "Loading ruleset from: " + text);
		CloudStream cloudStream = Singleton<CloudManager>.instance.ReadFile(text, 0);
		if (cloudStream == null)
		{
			AllaNia.Error(LogLevel.Core, "File not found: " + text);
			return null;
		}
		try
		{
			RulesetData rulesetData = (RulesetData)DataSerializer.Deserialize(cloudStream, false, 1024, null);
			// The name the caller passed replaces whatever name the file stored.
			rulesetData.m_name = name;
			return rulesetData;
		}
		catch (Exception ex)
		{
			AllaNia.Error(LogLevel.Core, "Loading ruleset failed: " + ex.Message + "\n" + ex.StackTrace);
			cloudStream.Cancel();
			return null;
		}
		finally
		{
			cloudStream.Close();
		}
	}
}
