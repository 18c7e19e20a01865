/// <summary>
/// The parameters of one generator run, under a name the preset list shows. The generators work on
/// a copy (Clone, then CopyFrom), and choosing a stored preset copies its values into the editable
/// entry 0, so CopyFrom carries every parameter but the name.
/// </summary>
public abstract class PresetBase
{
	/// <summary>
	/// How a generated height meets the existing one: Blend lerps from the old height to the new one
	/// by the blend amount, Add and Subtract add or take away the new height scaled by the amount.
	/// The blend-mode toolbar shows Blend, Add and Subtract in that order; the height tools test
	/// Lerp, the same mode under its arithmetic name.
	/// </summary>
	public enum BlendType
	{
		Blend = 0,
		Add = 1,
		Subtract = 2,
		Lerp = Blend
	}

	public string m_presetName;
	public BlendType m_blendType = BlendType.Blend;
	public float m_blendAmount = 1f;
	public int m_seed;
	public bool m_useSeed;

	protected PresetBase(string name, float blendAmount, BlendType blendType)
	{
		m_presetName = name;
		m_blendAmount = blendAmount;
		m_blendType = blendType;
	}

	/// <summary>
	/// The blend type as the index of the blend-mode toolbar.
	/// </summary>
	public int blendType
	{
		get { return (int)m_blendType; }
		set { m_blendType = (BlendType)value; }
	}

	public virtual PresetBase Clone()
	{
		return (PresetBase)MemberwiseClone();
	}

	public virtual void CopyFrom(PresetBase other)
	{
		m_blendType = other.m_blendType;
		m_blendAmount = other.m_blendAmount;
		m_seed = other.m_seed;
		m_useSeed = other.m_useSeed;
	}
}
