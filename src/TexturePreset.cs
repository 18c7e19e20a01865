/// <summary>
/// The rules the texture generator paints the terrain's layers by: one TextureSet per layer, each a
/// height band and a slope band, and softness values that widen the bands' edges into a fade.
/// </summary>
public class TexturePreset : PresetBase
{
	/// <summary>
	/// The rule for one texture layer. With m_blendMultiply the height and slope weights multiply
	/// (the layer needs both); without it they are added, each scaled by its contribution.
	/// </summary>
	public struct TextureSet
	{
		public float m_minAngle;
		public float m_maxAngle;
		public float m_minHeight;
		public float m_maxHeight;
		public float m_heightContribution;
		public float m_slopeContribution;
		public bool m_blendMultiply;
		public bool m_disabled;
	}

	public TextureSet[] m_textureSettings;
	public float m_slopeSoftness;
	public float m_heightSoftness;
	public bool m_slopeActive;
	public bool m_heightActive;

	public TexturePreset(string name, TextureSet[] textureSettings, float slopeSoftness, float heightSoftness, bool slopeActive, bool heightActive, float blendAmount, PresetBase.BlendType blendType)
		: base(name, blendAmount, blendType)
	{
		m_textureSettings = (TextureSet[])textureSettings.Clone();
		m_slopeSoftness = slopeSoftness;
		m_heightSoftness = heightSoftness;
		m_slopeActive = slopeActive;
		m_heightActive = heightActive;
	}

	public override void CopyFrom(PresetBase other)
	{
		base.CopyFrom(other);
		TexturePreset p = (TexturePreset)other;
		m_textureSettings = (TextureSet[])p.m_textureSettings.Clone();
		m_slopeSoftness = p.m_slopeSoftness;
		m_heightSoftness = p.m_heightSoftness;
		m_slopeActive = p.m_slopeActive;
		m_heightActive = p.m_heightActive;
	}
}
