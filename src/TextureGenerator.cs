using UnityEngine;
using Threading;

/// <summary>
/// Paints the terrain's texture layers from a TexturePreset. Each alphamap cell lies between four
/// height points; its height is their mean and its slope the steepest angle between them. A layer's
/// weight is 1 where both fall inside its set's bands, fading to 0 outside them over the preset's
/// softness times the band's width. The weights are normalised to share the cell; a cell that no
/// layer claims gets the first layer.
/// </summary>
public class TextureGenerator : GeneratorTool
{
	// One byte per layer in a packed alphamap cell.
	private const int c_maxLayers = 4;

	private int m_resolution;
	private int m_layers;
	private float m_cellSize;
	private float[,] m_heightMap;
	private uint[,] m_alphamap;

	public TextureGenerator(PresetBase preset, TerrainManager terrainManager) : base(preset, terrainManager)
	{
	}

	protected override void StartThreadMT()
	{
		TexturePreset texturePreset = (TexturePreset)m_preset;
		m_resolution = m_terrainManager.m_resolution;
		m_layers = Mathf.Min(Mathf.Min(m_terrainManager.splatPrototypes.Length, texturePreset.m_textureSettings.Length), c_maxLayers);
		// The distance between two height points in world units.
		m_cellSize = FixedMath.FixedToFloat(m_terrainManager.m_scale);
		m_heightMap = m_terrainManager.GetHeights(0, 0, m_resolution, m_resolution);
		ThreadHelper.CreateThread(() =>
		{
			ProcessingThread();
		});
	}

	private void ProcessingThread()
	{
		TexturePreset texturePreset = (TexturePreset)m_preset;
		int cells = m_resolution - 1;
		m_alphamap = new uint[cells, cells];
		float[] weights = new float[c_maxLayers];

		ToolsController.DisplayProgressBar("Texture Generator", "Painting textures... Please wait.", 0f);
		ToolsController.SetProgressBarIncrementStep((1f / Mathf.Max(cells, 1)) * 0.95f);
		for (int z = 0; z < cells; ++z) {
			for (int x = 0; x < cells; ++x) {
				float h00 = m_heightMap[z, x];
				float h01 = m_heightMap[z, x + 1];
				float h10 = m_heightMap[z + 1, x];
				float h11 = m_heightMap[z + 1, x + 1];
				float height = (h00 + h01 + h10 + h11) * 0.25f;
				float gradX = ((h01 + h11) - (h00 + h10)) * 0.5f / m_cellSize;
				float gradZ = ((h10 + h11) - (h00 + h01)) * 0.5f / m_cellSize;
				float angle = Mathf.Atan2(Mathf.Sqrt(gradX * gradX + gradZ * gradZ), 1f) * Mathf.Rad2Deg;

				float total = 0f;
				for (int i = 0; i < c_maxLayers; ++i) {
					weights[i] = i < m_layers ? LayerWeight(texturePreset, texturePreset.m_textureSettings[i], height, angle) : 0f;
					total += weights[i];
				}
				m_alphamap[z, x] = Pack(weights, total);
			}
			ToolsController.IncrementProgressBar();
		}

		ToolsController.DisplayProgressBar("Texture Generator", "Applying changes... Please wait.", 0.95f);
		Task loadingTask = ThreadHelper.Dispatcher.Dispatch(() =>
		{
			m_terrainManager.SetAlphamaps(0, 0, m_alphamap);
		});
		loadingTask.Wait();
		ToolsController.ClearProgressBar();
	}

	private static float LayerWeight(TexturePreset preset, TexturePreset.TextureSet set, float height, float angle)
	{
		if (set.m_disabled) {
			return 0f;
		}
		float heightWeight = preset.m_heightActive ? Band(height, set.m_minHeight, set.m_maxHeight, preset.m_heightSoftness) : 1f;
		float slopeWeight = preset.m_slopeActive ? Band(angle, set.m_minAngle, set.m_maxAngle, preset.m_slopeSoftness) : 1f;
		if (set.m_blendMultiply) {
			return heightWeight * slopeWeight;
		}
		return Mathf.Clamp01(heightWeight * set.m_heightContribution + slopeWeight * set.m_slopeContribution);
	}

	/// <summary>
	/// 1 inside min..max; outside, falls to 0 over softness times the band's width. For example, the
	/// band 60..90 with softness 0.5 gives 0.5 at 52.5 degrees and 0 at 45.
	/// </summary>
	private static float Band(float value, float min, float max, float softness)
	{
		if (value >= min && value <= max) {
			return 1f;
		}
		float fade = softness * (max - min);
		if (fade <= 0f) {
			return 0f;
		}
		float outside = value < min ? min - value : value - max;
		return Mathf.Clamp01(1f - outside / fade);
	}

	/// <summary>
	/// One byte per layer, as GetAlphamaps hands them out: layers 1 to 3 in the upper bytes, layer 0
	/// in the low byte with what they leave of 255.
	/// </summary>
	private static uint Pack(float[] weights, float total)
	{
		if (total <= 0f) {
			return 255u;
		}
		uint packed = 0;
		int rest = 255;
		for (int i = 1; i < c_maxLayers; ++i) {
			int value = Mathf.FloorToInt(weights[i] / total * 255f);
			rest -= value;
			packed |= (uint)value << (8 * i);
		}
		return packed | (uint)Mathf.Max(rest, 0);
	}
}
