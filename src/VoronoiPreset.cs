/// <summary>
/// Voronoi: the slope shape of each cell's peak, the number of cells, the share of cells that rise
/// (features), how much the peak heights vary (scale), and the height of the tallest peak.
/// </summary>
public class VoronoiPreset : PresetBase
{
	public VoronoiGenerator.SlopeType m_voronoiType;
	public int m_voronoiCells;
	public float m_voronoiFeatures;
	public float m_voronoiScale;
	public float m_voronoiAmplitude;

	public VoronoiPreset(string name, VoronoiGenerator.SlopeType slopeType, int cells, float features, float scale, float amplitude, float blendAmount, PresetBase.BlendType blendType)
		: base(name, blendAmount, blendType)
	{
		m_voronoiType = slopeType;
		m_voronoiCells = cells;
		m_voronoiFeatures = features;
		m_voronoiScale = scale;
		m_voronoiAmplitude = amplitude;
	}

	/// <summary>
	/// The slope type as the index of its toolbar.
	/// </summary>
	public int voronoiType
	{
		get { return (int)m_voronoiType; }
		set { m_voronoiType = (VoronoiGenerator.SlopeType)value; }
	}

	public override void CopyFrom(PresetBase other)
	{
		base.CopyFrom(other);
		VoronoiPreset p = (VoronoiPreset)other;
		m_voronoiType = p.m_voronoiType;
		m_voronoiCells = p.m_voronoiCells;
		m_voronoiFeatures = p.m_voronoiFeatures;
		m_voronoiScale = p.m_voronoiScale;
		m_voronoiAmplitude = p.m_voronoiAmplitude;
	}

	/// <summary>
	/// The settings form that ValueConverter.ToVoronoiPreset reads back.
	/// </summary>
	public override string ToString()
	{
		return "VoronoiPreset(" + m_presetName + ", " + m_blendAmount + ", " + m_blendType + ", " + m_voronoiType + ", " + m_voronoiCells + ", " + m_voronoiFeatures + ", " + m_voronoiScale + ", " + m_voronoiAmplitude + ")";
	}
}
