/// <summary>
/// Diamond-square: the factor the random offset range is multiplied by from one pass to the next.
/// </summary>
public class FractalPreset : PresetBase
{
	public float m_diamondSquareDelta;

	public FractalPreset(string name, float delta, float blendAmount, PresetBase.BlendType blendType)
		: base(name, blendAmount, blendType)
	{
		m_diamondSquareDelta = delta;
	}

	public override void CopyFrom(PresetBase other)
	{
		base.CopyFrom(other);
		m_diamondSquareDelta = ((FractalPreset)other).m_diamondSquareDelta;
	}

	/// <summary>
	/// The settings form that ValueConverter.ToFractalPreset reads back.
	/// </summary>
	public override string ToString()
	{
		return "FractalPreset(" + m_presetName + ", " + m_blendAmount + ", " + m_blendType + ", " + m_diamondSquareDelta + ")";
	}
}
