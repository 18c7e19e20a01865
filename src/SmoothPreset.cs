/// <summary>
/// Smoothing: which neighbours are averaged and how many passes are made.
/// </summary>
public class SmoothPreset : PresetBase
{
	public SmoothGenerator.Neighbourhood m_neighbourhood;
	public int m_smoothIterations;

	public SmoothPreset(string name, SmoothGenerator.Neighbourhood neighbourhood, int iterations, float blendAmount, PresetBase.BlendType blendType)
		: base(name, blendAmount, blendType)
	{
		m_neighbourhood = neighbourhood;
		m_smoothIterations = iterations;
	}

	/// <summary>
	/// The neighbourhood as the index of its toolbar.
	/// </summary>
	public int neighbourhood
	{
		get { return (int)m_neighbourhood; }
		set { m_neighbourhood = (SmoothGenerator.Neighbourhood)value; }
	}

	public override void CopyFrom(PresetBase other)
	{
		base.CopyFrom(other);
		SmoothPreset p = (SmoothPreset)other;
		m_neighbourhood = p.m_neighbourhood;
		m_smoothIterations = p.m_smoothIterations;
	}

	/// <summary>
	/// The settings form that ValueConverter.ToSmoothPreset reads back.
	/// </summary>
	public override string ToString()
	{
		return "SmoothPreset(" + m_presetName + ", " + m_blendAmount + ", " + m_blendType + ", " + m_neighbourhood + ", " + m_smoothIterations + ")";
	}
}
