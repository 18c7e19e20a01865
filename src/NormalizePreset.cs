/// <summary>
/// Normalize: the height the lowest point is moved to and the height the highest point is moved to.
/// </summary>
public class NormalizePreset : PresetBase
{
	public float m_normalizeMin;
	public float m_normalizeMax;

	public NormalizePreset(string name, float min, float max, float blendAmount, PresetBase.BlendType blendType)
		: base(name, blendAmount, blendType)
	{
		m_normalizeMin = min;
		m_normalizeMax = max;
	}

	public override void CopyFrom(PresetBase other)
	{
		base.CopyFrom(other);
		NormalizePreset p = (NormalizePreset)other;
		m_normalizeMin = p.m_normalizeMin;
		m_normalizeMax = p.m_normalizeMax;
	}

	/// <summary>
	/// The settings form that ValueConverter.ToNormalizePreset reads back.
	/// </summary>
	public override string ToString()
	{
		return "NormalizePreset(" + m_presetName + ", " + m_blendAmount + ", " + m_blendType + ", " + m_normalizeMin + ", " + m_normalizeMax + ")";
	}
}
