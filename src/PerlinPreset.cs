/// <summary>
/// Perlin noise: the base frequency (noise cells across the map), the amplitude the normalised
/// noise is scaled to, and the octave count, each octave at twice the frequency and half the weight.
/// </summary>
public class PerlinPreset : PresetBase
{
	public int m_perlinFrequency;
	public float m_perlinAmplitude;
	public int m_perlinOctaves;

	public PerlinPreset(string name, int frequency, float amplitude, int octaves, float blendAmount, PresetBase.BlendType blendType)
		: base(name, blendAmount, blendType)
	{
		m_perlinFrequency = frequency;
		m_perlinAmplitude = amplitude;
		m_perlinOctaves = octaves;
	}

	public override void CopyFrom(PresetBase other)
	{
		base.CopyFrom(other);
		PerlinPreset p = (PerlinPreset)other;
		m_perlinFrequency = p.m_perlinFrequency;
		m_perlinAmplitude = p.m_perlinAmplitude;
		m_perlinOctaves = p.m_perlinOctaves;
	}

	/// <summary>
	/// The settings form that ValueConverter.ToPerlinPreset reads back.
	/// </summary>
	public override string ToString()
	{
		return "PerlinPreset(" + m_presetName + ", " + m_blendAmount + ", " + m_blendType + ", " + m_perlinFrequency + ", " + m_perlinAmplitude + ", " + m_perlinOctaves + ")";
	}
}
