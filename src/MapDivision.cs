/*
 * Holds one map division's contents: a growable array of large objects, a singly linked vehicle
 * list, and 64-slot linked lists of characters and props. It can be saved through ISerializable
 * (the private constructor and GetObjectData, with fields gated on the stored format version) or
 * through DataSerializer (Serialize and Deserialize in matching order). Adding or removing a large
 * object or prop updates overlap counts that hide or show optional objects, the per-type byte
 * counters packed in m_areaType, and the cached Y range read by OverlapY. Query methods append
 * matches to a caller-owned chain through m_tempNext, so one chain can span several divisions.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Runtime.Serialization;

[Serializable]
public class MapDivision : ISerializable, IDataContainer
{
	/// <summary>
	/// Number of used entries in m_largeObjects; the array can be longer, and entries past this
	/// count are null or unused.
	/// </summary>
	public int m_largeObjectNum;
	[NonSerialized]
	public ObjectData[] m_largeObjects;
	[NonSerialized]
	public VehicleData m_firstVehicle;
	[NonSerialized]
	public VehicleData m_lastVehicle;
	[NonSerialized]
	public CharacterData[] m_characterSlots;
	[NonSerialized]
	public PropData[] m_propSlots;
	/// <summary>
	/// Packed byte fields. A large object's area type t counts in bits 8*t to 8*t+7, saturating at
	/// 255. SimulationTick2 overwrites bits 16 to 23 with a value derived from terrain height.
	/// </summary>
	public int m_areaType;
	public bool m_propsVisibleOld;
	public bool m_propsVisibleNew;
	/// <summary>
	/// True when m_minY/m_maxY may be stale. Removals set it because Min/Max can widen the range
	/// but never shrink it; OverlapY rebuilds the range and clears the flag.
	/// </summary>
	public bool m_yBoundsUpdated;
	/// <summary>
	/// Sentinels chosen so the first Min/Max replaces them; while the division is empty they make
	/// OverlapY false for any range inside them.
	/// </summary>
	public int m_minY = 102400000;
	public int m_maxY = -102400000;

	public MapDivision()
	{
	}

	/// <summary>
	/// context.Context must be a PlayerBase whose game state carries the stored format version.
	/// Fields newer than that version are not read and keep their defaults (null or 0).
	/// </summary>
	private MapDivision(SerializationInfo info, StreamingContext context)
	{
		GameState gameState = ((PlayerBase)context.Context).m_gameState;
		m_largeObjects = (ObjectData[])info.GetValue("largeObjects", typeof(ObjectData[]));
		// The stored array is already trimmed, so it starts exactly full; the next AddLargeObject
		// grows it.
		m_largeObjectNum = (m_largeObjects != null) ? m_largeObjects.Length : 0;
		m_firstVehicle = (VehicleData)info.GetValue("firstVehicle", typeof(VehicleData));
		// The tail is not stored. SimulationTick sets it again after walking the list.
		m_lastVehicle = null;
		if (gameState.m_dataFormatVersion >= 2012013000u)
		{
			m_characterSlots = (CharacterData[])info.GetValue("characterSlots", typeof(CharacterData[]));
		}
		if (gameState.m_dataFormatVersion >= 2012032300u)
		{
			m_propSlots = (PropData[])info.GetValue("propSlots", typeof(PropData[]));
		}
		if (gameState.m_dataFormatVersion >= 2012061500u)
		{
			m_areaType = info.GetInt32("areaType");
		}
		// m_minY/m_maxY are not stored, so OverlapY must rebuild them.
		m_yBoundsUpdated = true;
	}

	/// <summary>
	/// Before writing, the live array is replaced by a copy trimmed to the count, so no trailing
	/// nulls are stored. For example, capacity 8 holding 5 objects becomes length 5. A count of 0
	/// with a non-null array gives a length-0 array.
	/// </summary>
	public void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		if (m_largeObjects != null)
		{
			ObjectData[] largeObjects = new ObjectData[m_largeObjectNum];
			for (int i = 0; i < m_largeObjectNum; i++)
			{
				largeObjects[i] = m_largeObjects[i];
			}
			m_largeObjects = largeObjects;
		}
		info.AddValue("largeObjects", (object)m_largeObjects);
		info.AddValue("firstVehicle", (object)m_firstVehicle);
		info.AddValue("characterSlots", (object)m_characterSlots);
		info.AddValue("propSlots", (object)m_propSlots);
		info.AddValue("areaType", m_areaType);
	}

	/// <summary>
	/// Write order must match Deserialize exactly. The large-object count is written as 16 bits.
	/// </summary>
	public void Serialize(DataSerializer s)
	{
		s.WriteInt16(m_largeObjectNum);
		for (int i = 0; i < m_largeObjectNum; i++)
		{
			s.WriteObject(m_largeObjects[i]);
		}
		s.WriteObject(m_firstVehicle);
		s.WriteObjectArray(m_characterSlots);
		s.WriteObjectArray(m_propSlots);
		s.WriteInt32(m_areaType);
	}

	public void Deserialize(DataSerializer s)
	{
		m_largeObjectNum = (int)s.ReadInt16();
		if (m_largeObjectNum == 0)
		{
			m_largeObjects = null;
		}
		else
		{
			// Capacity is at least 4, so for example 2 objects get a length-4 array and small
			// divisions skip an early reallocation.
			m_largeObjects = new ObjectData[Mathf.Max(4, m_largeObjectNum)];
			for (int i = 0; i < m_largeObjectNum; i++)
			{
				m_largeObjects[i] = (ObjectData)s.ReadObject();
			}
		}
		m_firstVehicle = (VehicleData)s.ReadObject();
		m_characterSlots = s.ReadObjectArray<CharacterData>();
		m_propSlots = s.ReadObjectArray<PropData>();
		m_areaType = s.ReadInt32();
		m_yBoundsUpdated = true;
	}

	public void AfterDeserialize(DataSerializer s)
	{
	}

	/// <summary>
	/// Runs before o is stored, so o is never tested against itself. Each large object or prop that
	/// overlaps o, with at least one of the pair optional, raises both overlap counts. If neither
	/// is already disabled, the optional side is hidden: o when o is optional, otherwise the other
	/// item. Pairs where neither is optional are never counted. The prop scan assumes m_propSlots
	/// has 64 entries.
	/// </summary>
	private void DisableColliding(GameState gameState, ObjectData o)
	{
		for (int i = 0; i < m_largeObjectNum; i++)
		{
			ObjectData o2 = m_largeObjects[i];
			if (!o2.m_optional && !o.m_optional)
			{
				continue;
			}
			FixedBounds3D overlap = new FixedBounds3D();
			if (!o.OverlapObject(o2, ref overlap))
			{
				continue;
			}
			o.m_overlapCount++;
			o2.m_overlapCount++;
			if (o.m_disabled || o2.m_disabled)
			{
				continue;
			}
			if (o.m_optional)
			{
				o.m_disabled = true;
				o.m_visible = false;
				gameState.AddUpdatedObject(o, reset: true);
			}
			else
			{
				o2.m_disabled = true;
				o2.m_visible = false;
				gameState.AddUpdatedObject(o2, reset: true);
			}
		}
		if (m_propSlots == null)
		{
			return;
		}
		for (int j = 0; j < 64; j++)
		{
			for (PropData prop = m_propSlots[j]; prop != null; prop = prop.m_nextInSlot)
			{
				if (!prop.m_optional && !o.m_optional)
				{
					continue;
				}
				FixedBounds3D overlap2 = new FixedBounds3D();
				if (!o.OverlapObject(prop, ref overlap2))
				{
					continue;
				}
				o.m_overlapCount++;
				prop.m_overlapCount++;
				if (o.m_disabled || prop.m_disabled)
				{
					continue;
				}
				if (o.m_optional)
				{
					o.m_disabled = true;
					o.m_visible = false;
					gameState.AddUpdatedObject(o, reset: true);
				}
				else
				{
					prop.m_disabled = true;
					prop.m_visible = false;
					gameState.AddUpdatedObject(prop, reset: true);
				}
			}
		}
	}

	/// <summary>
	/// Runs after o is unlinked and undoes DisableColliding for the same pairs, so the overlap
	/// geometry must be unchanged since o was added. The other item is shown again only once it is
	/// disabled, optional and its count reaches 0. o itself is never re-enabled here.
	/// </summary>
	private void EnableColliding(GameState gameState, ObjectData o)
	{
		for (int i = 0; i < m_largeObjectNum; i++)
		{
			ObjectData o2 = m_largeObjects[i];
			if (!o2.m_optional && !o.m_optional)
			{
				continue;
			}
			FixedBounds3D overlap = new FixedBounds3D();
			if (!o.OverlapObject(o2, ref overlap))
			{
				continue;
			}
			o.m_overlapCount--;
			o2.m_overlapCount--;
			if (o2.m_disabled && o2.m_optional && o2.m_overlapCount == 0)
			{
				o2.m_disabled = false;
				o2.m_visible = true;
				gameState.AddUpdatedObject(o2, reset: true);
			}
		}
		if (m_propSlots == null)
		{
			return;
		}
		for (int j = 0; j < 64; j++)
		{
			for (PropData prop = m_propSlots[j]; prop != null; prop = prop.m_nextInSlot)
			{
				if (!prop.m_optional && !o.m_optional)
				{
					continue;
				}
				FixedBounds3D overlap2 = new FixedBounds3D();
				if (!o.OverlapObject(prop, ref overlap2))
				{
					continue;
				}
				o.m_overlapCount--;
				prop.m_overlapCount--;
				if (prop.m_disabled && prop.m_optional && prop.m_overlapCount == 0)
				{
					prop.m_disabled = false;
					prop.m_visible = true;
					gameState.AddUpdatedObject(prop, reset: true);
				}
			}
		}
	}

	public void AddLargeObject(GameState gameState, ObjectData o)
	{
		DisableColliding(gameState, o);
		if (m_largeObjects == null || m_largeObjectNum == m_largeObjects.Length)
		{
			// Growth: a null array starts at 4 entries and a full array doubles (4, 8, 16). Max(4,
			// …) covers length-0 arrays left by trimming or loading.
			ObjectData[] array = new ObjectData[(m_largeObjects != null) ? Mathf.Max(4, m_largeObjects.Length << 1) : 4];
			if (m_largeObjects != null)
			{
				m_largeObjects.CopyTo(array, 0);
			}
			m_largeObjects = array;
		}
		m_largeObjects[m_largeObjectNum++] = o;
		// -1 means the object has no counter. Shifting by 3 turns the type into a bit offset; for
		// example, type 1 uses bits 8 to 15. The mask clears that byte before the incremented
		// value, capped at 255, is OR-ed back in.
		int areaType = (int)o.GetAreaType();
		if (areaType != -1)
		{
			areaType <<= 3;
			int num = Mathf.Min(((m_areaType >> areaType) & 0xFF) + 1, 255);
			m_areaType = ((m_areaType & ~(255 << areaType)) | (num << areaType));
		}
		// Adding can only widen the cached range, so it is updated in place without marking it
		// stale.
		m_minY = Mathf.Min(m_minY, o.m_bounds.minY);
		m_maxY = Mathf.Max(m_maxY, o.m_bounds.maxY);
	}

	public void RemoveLargeObject(GameState gameState, ObjectData o)
	{
		if (m_largeObjects == null)
		{
			return;
		}
		// Compacts in place, keeping order and dropping every entry equal to o. For example,
		// [A,B,C] with B removed becomes [A,C,C] with count 2, and the stale slot 2 is then
		// nulled.
		int largeObjectNum = m_largeObjectNum;
		int num = 0;
		for (int i = 0; i < largeObjectNum; i++)
		{
			if (m_largeObjects[i] != o)
			{
				m_largeObjects[num++] = m_largeObjects[i];
			}
			else
			{
				m_largeObjectNum--;
			}
		}
		// o was not present, so counters and overlaps stay untouched.
		if (m_largeObjectNum == largeObjectNum)
		{
			return;
		}
		m_largeObjects[m_largeObjectNum] = null;
		int areaType = (int)o.GetAreaType();
		if (areaType != -1)
		{
			areaType <<= 3;
			// The decrement floors at 0. A counter that saturated at 255 stays approximate
			// afterwards.
			int num2 = Mathf.Max(((m_areaType >> areaType) & 0xFF) - 1, 0);
			m_areaType = ((m_areaType & ~(255 << areaType)) | (num2 << areaType));
		}
		EnableColliding(gameState, o);
		m_yBoundsUpdated = true;
	}

	/// <summary>
	/// Appends objects whose bounds pass CheckBounds to the chain given by first/last, linking
	/// through m_tempNext. An object already chained has a non-null m_tempNext or is the current
	/// tail, so it is skipped. This relies on m_tempNext being null for objects not yet chained.
	/// </summary>
	public void GetLargeObjects(ref ObjectData first, ref ObjectData last, FixedBounds3D bounds)
	{
		if (m_largeObjects != null)
		{
			for (int i = 0; i < m_largeObjectNum; i++)
			{
				ObjectData objectData = m_largeObjects[i];
				if (objectData.m_tempNext == null && last != objectData && objectData.CheckBounds(bounds))
				{
					if (last != null)
					{
						last.m_tempNext = objectData;
					}
					else
					{
						first = objectData;
					}
					last = objectData;
				}
			}
		}
	}

	/// <summary>
	/// For example, finalHeight -20480 gives (-10240 + 20480) &gt;&gt; 10 = 10 in bits 16 to 23.
	/// Any height above -10240 clamps to 0. Large objects are ticked only when at least 256 frames
	/// have passed since their last tick; for example, frame 300 with m_tickFrame 40 gives 260, so
	/// the object ticks.
	/// </summary>
	public void SimulationTick2(GameState gameState, uint frame, int divX, int divZ, ref ulong seed)
	{
		int num = 16;
		int finalHeight = gameState.m_terrainManager.GetFinalHeight(new FixedVector3D((divX << 16) - 4161536, 0, (divZ << 16) - 4161536));
		m_areaType = ((m_areaType & ~(255 << num)) | (Mathf.Clamp((-10240 - finalHeight) >> 10, 0, 255) << num));
		if (m_largeObjects == null)
		{
			return;
		}
		for (int i = 0; i < m_largeObjectNum; i++)
		{
			ObjectData objectData = m_largeObjects[i];
			if (frame - objectData.m_tickFrame >= 256)
			{
				objectData.SimulationTick(frame, ref seed);
				objectData.m_tickFrame = frame;
			}
		}
	}

	/// <summary>
	/// A true return from a vehicle's or character's tick unlinks it: the previous kept node skips
	/// it, or the head moves. The successor is read before the tick, so the walk does not depend on
	/// the node's link after it is handled. WaitIfNeeded runs before each item.
	/// </summary>
	public void SimulationTick(GameState gameState, uint frame, int divX, int divZ, ref ulong seed)
	{
		if (m_firstVehicle != null)
		{
			VehicleData vehicleData = null;
			VehicleData vehicleData2 = m_firstVehicle;
			while (vehicleData2 != null)
			{
				VehicleData nextInDivision = vehicleData2.m_nextInDivision;
				gameState.WaitIfNeeded();
				if (vehicleData2.SimulationTick(frame, divX, divZ))
				{
					if (vehicleData != null)
					{
						vehicleData.m_nextInDivision = nextInDivision;
					}
					else
					{
						m_firstVehicle = nextInDivision;
					}
				}
				else
				{
					vehicleData = vehicleData2;
				}
				vehicleData2 = nextInDivision;
			}
			// The tail becomes the last kept vehicle, or null if none remain, so AddVehicle can
			// append again.
			m_lastVehicle = vehicleData;
		}
		if (m_characterSlots == null)
		{
			return;
		}
		for (int i = 0; i < 64; i++)
		{
			CharacterData characterData = null;
			CharacterData characterData2 = m_characterSlots[i];
			while (characterData2 != null)
			{
				CharacterData nextInSlot = characterData2.m_nextInSlot;
				gameState.WaitIfNeeded();
				if (characterData2.SimulationTick(frame, divX, divZ, i, ref seed))
				{
					if (characterData != null)
					{
						characterData.m_nextInSlot = nextInSlot;
					}
					else
					{
						m_characterSlots[i] = nextInSlot;
					}
				}
				else
				{
					characterData = characterData2;
				}
				characterData2 = nextInSlot;
			}
		}
	}

	/// <summary>
	/// Appends at the tail in constant time, relying on m_lastVehicle being the true tail. The
	/// vehicle's own m_nextInDivision is not reset, so it should already be null.
	/// </summary>
	public void AddVehicle(VehicleData vehicle)
	{
		if (m_lastVehicle != null)
		{
			m_lastVehicle.m_nextInDivision = vehicle;
		}
		else
		{
			m_firstVehicle = vehicle;
		}
		m_lastVehicle = vehicle;
	}

	/// <summary>
	/// Appends every vehicle passing CheckBounds to the caller's chain. Unlike the large-object and
	/// prop queries, no m_tempNext check is made.
	/// </summary>
	public void GetVehicles(ref VehicleData first, ref VehicleData last, FixedBounds3D bounds)
	{
		for (VehicleData vehicleData = m_firstVehicle; vehicleData != null; vehicleData = vehicleData.m_nextInDivision)
		{
			if (vehicleData.CheckBounds(bounds))
			{
				if (last != null)
				{
					last.m_tempNext = vehicleData;
				}
				else
				{
					first = vehicleData;
				}
				last = vehicleData;
			}
		}
	}

	public void AddCharacter(CharacterData character)
	{
		// Slot = z bits 13 to 15 as bits 3 to 5, plus x bits 13 to 15 as bits 0 to 2. For example,
		// x = 24576 gives 3 and z = 8192 gives 8, so slot 11 (row 1, column 3). The 64-entry array
		// is created on first use, and the character is pushed at the head of its slot.
		int num = ((character.m_frameData2.m_position.z >> 10) & 0x38) | ((character.m_frameData2.m_position.x >> 13) & 7);
		if (m_characterSlots == null)
		{
			m_characterSlots = new CharacterData[64];
		}
		character.m_nextInSlot = m_characterSlots[num];
		m_characterSlots[num] = character;
	}

	/// <summary>
	/// Appends every character in the inclusive slot rectangle without a bounds test. Slot
	/// coordinates must be 0 to 7 because the index is (z &lt;&lt; 3) | x.
	/// </summary>
	public void GetCharacters(ref CharacterData first, ref CharacterData last, int minSlotX, int maxSlotX, int minSlotZ, int maxSlotZ)
	{
		if (m_characterSlots != null)
		{
			for (int i = minSlotZ; i <= maxSlotZ; i++)
			{
				for (int j = minSlotX; j <= maxSlotX; j++)
				{
					for (CharacterData characterData = m_characterSlots[(i << 3) | j]; characterData != null; characterData = characterData.m_nextInSlot)
					{
						if (last != null)
						{
							last.m_tempNext = characterData;
						}
						else
						{
							first = characterData;
						}
						last = characterData;
					}
				}
			}
		}
	}

	public void GetCharacters(ref CharacterData first, ref CharacterData last, int minSlotX, int maxSlotX, int minSlotZ, int maxSlotZ, FixedBounds3D bounds)
	{
		if (m_characterSlots != null)
		{
			for (int i = minSlotZ; i <= maxSlotZ; i++)
			{
				for (int j = minSlotX; j <= maxSlotX; j++)
				{
					for (CharacterData characterData = m_characterSlots[(i << 3) | j]; characterData != null; characterData = characterData.m_nextInSlot)
					{
						if (characterData.CheckBounds(bounds))
						{
							if (last != null)
							{
								last.m_tempNext = characterData;
							}
							else
							{
								first = characterData;
							}
							last = characterData;
						}
					}
				}
			}
		}
	}

	public void AddProp(GameState gameState, PropData prop)
	{
		DisableColliding(gameState, prop);
		// Uses the same slot formula as AddCharacter. The slot is computed after DisableColliding,
		// so the new prop is not yet linked and is not tested against itself.
		int num = ((prop.m_position.z >> 10) & 0x38) | ((prop.m_position.x >> 13) & 7);
		if (m_propSlots == null)
		{
			m_propSlots = new PropData[64];
		}
		prop.m_nextInSlot = m_propSlots[num];
		m_propSlots[num] = prop;
		// 1 or -1 according to m_propsVisibleOld; RemoveProp resets it to 0.
		prop.m_divisionVisible = ((!m_propsVisibleOld) ? (-1) : 1);
		m_minY = Mathf.Min(m_minY, prop.m_bounds.minY);
		m_maxY = Mathf.Max(m_maxY, prop.m_bounds.maxY);
	}

	public void RemoveProp(GameState gameState, PropData prop)
	{
		prop.m_divisionVisible = 0;
		// The slot is recomputed from the current position, so the position must match the one
		// used in AddProp for the prop to be found and unlinked. EnableColliding still runs after
		// the scan.
		int num = ((prop.m_position.z >> 10) & 0x38) | ((prop.m_position.x >> 13) & 7);
		if (m_propSlots == null)
		{
			return;
		}
		PropData propData = null;
		for (PropData propData2 = m_propSlots[num]; propData2 != null; propData2 = propData2.m_nextInSlot)
		{
			if (propData2 == prop)
			{
				if (propData != null)
				{
					propData.m_nextInSlot = propData2.m_nextInSlot;
				}
				else
				{
					m_propSlots[num] = propData2.m_nextInSlot;
				}
				propData2.m_nextInSlot = null;
				break;
			}
			propData = propData2;
		}
		EnableColliding(gameState, prop);
		m_yBoundsUpdated = true;
	}

	/// <summary>
	/// Adds the prop-chain skip rule of GetLargeObjects to the slot rectangle of GetCharacters,
	/// with no bounds test.
	/// </summary>
	public void GetProps(ref ObjectData first, ref ObjectData last, int minSlotX, int maxSlotX, int minSlotZ, int maxSlotZ)
	{
		if (m_propSlots == null)
		{
			return;
		}
		for (int i = minSlotZ; i <= maxSlotZ; i++)
		{
			for (int j = minSlotX; j <= maxSlotX; j++)
			{
				for (PropData propData = m_propSlots[(i << 3) | j]; propData != null; propData = propData.m_nextInSlot)
				{
					if (propData.m_tempNext == null && last != propData)
					{
						if (last != null)
						{
							last.m_tempNext = propData;
						}
						else
						{
							first = propData;
						}
						last = propData;
					}
				}
			}
		}
	}

	/// <summary>
	/// Same as the unbounded GetProps, but also requires CheckBounds to pass.
	/// </summary>
	public void GetProps(ref ObjectData first, ref ObjectData last, int minSlotX, int maxSlotX, int minSlotZ, int maxSlotZ, FixedBounds3D bounds)
	{
		if (m_propSlots == null)
		{
			return;
		}
		for (int i = minSlotZ; i <= maxSlotZ; i++)
		{
			for (int j = minSlotX; j <= maxSlotX; j++)
			{
				for (PropData propData = m_propSlots[(i << 3) | j]; propData != null; propData = propData.m_nextInSlot)
				{
					if (propData.m_tempNext == null && last != propData && propData.CheckBounds(bounds))
					{
						if (last != null)
						{
							last.m_tempNext = propData;
						}
						else
						{
							first = propData;
						}
						last = propData;
					}
				}
			}
		}
	}

	/// <summary>
	/// Rebuilds the cached range from all large objects and props only when it is stale, then tests
	/// inclusive overlap. For example, cached [0,500] overlaps a query of [500,900] but not
	/// [501,900].
	/// </summary>
	public bool OverlapY(int min, int max)
	{
		if (m_yBoundsUpdated)
		{
			m_minY = 102400000;
			m_maxY = -102400000;
			if (m_largeObjects != null)
			{
				for (int i = 0; i < m_largeObjectNum; i++)
				{
					ObjectData objectData = m_largeObjects[i];
					m_minY = Mathf.Min(m_minY, objectData.m_bounds.minY);
					m_maxY = Mathf.Max(m_maxY, objectData.m_bounds.maxY);
				}
			}
			if (m_propSlots != null)
			{
				for (int j = 0; j < 64; j++)
				{
					for (PropData propData = m_propSlots[j]; propData != null; propData = propData.m_nextInSlot)
					{
						m_minY = Mathf.Min(m_minY, propData.m_bounds.minY);
						m_maxY = Mathf.Max(m_maxY, propData.m_bounds.maxY);
					}
				}
			}
			m_yBoundsUpdated = false;
		}
		return max >= m_minY && min <= m_maxY;
	}
}
