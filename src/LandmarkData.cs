/*
 * Outside the editor, records a landmark building in the city's fixed landmark array and sets the
 * next unlock target when the landmark count reaches the unlock count; removal frees its slot.
 * Entering and leaving randomly set or clear byte slots of the building's state mask.
 */
using UnityEngine;

[System.Serializable]
public class LandmarkData : BuildingData
{
	public LandmarkData()
	{
	}

	public override void OnAddToSimulation(uint id)
	{
		base.OnAddToSimulation(id);
		if (!SessionData.m_editorMode)
		{
			CityData cityData = m_gameState.m_cityManager.m_cityData;
			LandmarkData[] landmarks = cityData.m_landmarks;
			int index = 0;
			// Takes the first free slot; if the array is full, the landmark is not recorded.
			while (index < landmarks.Length)
			{
				if (landmarks[index] != null)
				{
					index++;
					continue;
				}
				landmarks[index] = this;
				break;
			}
			int landmarkCount = 0;
			for (int i = 0; i < landmarks.Length; i++)
			{
				if (landmarks[i] != null)
				{
					landmarkCount++;
				}
			}
			if (landmarkCount == cityData.m_landmarkUnlockCount && landmarkCount < landmarks.Length)
			{
				// Target = count² × homes clamped to 10000..200000, rounded to the nearest 10000
				// up to 200000 and otherwise to the nearest 100000. Two landmarks with 5000 homes
				// give 40000; three with 30000 homes give 270000, which rounds to 300000.
				int unlockTarget = landmarkCount * landmarkCount * Mathf.Clamp(cityData.m_totalHomeCount, 10000, 200000);
				unlockTarget = ((unlockTarget <= 200000) ? ((unlockTarget + 5000) / 10000 * 10000) : ((unlockTarget + 50000) / 100000 * 100000));
				cityData.m_landmarkUnlockTarget = unlockTarget;
				cityData.m_landmarkUnlockProgress = 0;
			}
		}
	}

	public override void OnRemoveFromSimulation()
	{
		if (!SessionData.m_editorMode)
		{
			LandmarkData[] landmarks = m_gameState.m_cityManager.m_cityData.m_landmarks;
			for (int i = 0; i < landmarks.Length; i++)
			{
				if (landmarks[i] == this)
				{
					landmarks[i] = null;
					break;
				}
			}
		}
		base.OnRemoveFromSimulation();
	}

	public override void EnterBuilding(ref ulong seed)
	{
		// Only draws below 3 pick a byte slot, at bit 0, 8 or 16, and a slot that is already
		// nonzero is left alone. The object is queued for update only when bit 24 is set.
		int slot = FixedMath.RandomBits(ref seed, 6);
		if (slot < 3 && ((m_stateMask >> (slot << 3)) & 0xFF) == 0)
		{
			m_stateMask |= FixedMath.RandomBits(ref seed, 8) << ((slot << 3) & 0x1F);
			if (((m_stateMask >> 24) & 1) != 0)
			{
				m_gameState.AddUpdatedObject(this);
			}
		}
	}

	public override void ExitBuilding(ref ulong seed)
	{
		int slot = FixedMath.RandomBits(ref seed, 6);
		if (slot < 3 && ((m_stateMask >> (slot << 3)) & 0xFF) != 0)
		{
			m_stateMask &= -256 << ((slot << 3) & 0x1F);
			if (((m_stateMask >> 24) & 1) != 0)
			{
				m_gameState.AddUpdatedObject(this);
			}
		}
	}

	protected override bool CanCombineLODs()
	{
		return false;
	}
}
