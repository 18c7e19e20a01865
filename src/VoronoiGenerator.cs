using UnityEngine;
using Threading;

/// <summary>
/// Voronoi terrain. m_voronoiCells points are scattered over the map, one cell around each. A
/// cell that is a feature rises to a peak at its point and falls to 0 at the cell's border; the
/// share of cells that are features is m_voronoiFeatures. Peaks reach m_voronoiAmplitude, lowered
/// at random by up to m_voronoiScale of it. The slope type shapes the fall from peak to border.
/// </summary>
public class VoronoiGenerator : HeightGeneratorTool
{
	/// <summary>
	/// Linear falls at a constant rate, Sine eases out at both the peak and the border (rounded
	/// hills), Tangent falls steeply near the peak and flattens towards the border (sharp peaks).
	/// The order is that of the slope-type toolbar.
	/// </summary>
	public enum SlopeType
	{
		Linear = 0,
		Sine = 1,
		Tangent = 2
	}

	public VoronoiGenerator(PresetBase preset, TerrainManager terrainManager) : base(preset, terrainManager)
	{
	}

	protected override void ProcessingThread()
	{
		VoronoiPreset voronoiPreset = (VoronoiPreset)m_preset;
		ToolsController.DisplayProgressBar("Voronoi Generator", "Placing cells... Please wait.", 0f);

		// Two points at least, so that every map point has a nearest and a second-nearest point.
		int cells = Mathf.Max(voronoiPreset.m_voronoiCells, 2);
		float[] pointX = new float[cells];
		float[] pointZ = new float[cells];
		float[] peak = new float[cells];
		for (int c = 0; c < cells; ++c) {
			pointX[c] = (float)(m_rnd.NextDouble() * (m_width - 1));
			pointZ[c] = (float)(m_rnd.NextDouble() * (m_height - 1));
			bool feature = m_rnd.NextDouble() < voronoiPreset.m_voronoiFeatures;
			float variation = (float)m_rnd.NextDouble();
			// With a scale of 0.5 the peaks reach between half and all of the amplitude.
			peak[c] = feature ? Mathf.Lerp(1f, variation, voronoiPreset.m_voronoiScale) * voronoiPreset.m_voronoiAmplitude : 0f;
		}

		ToolsController.DisplayProgressBar("Voronoi Generator", "Shaping cells... Please wait.", 0.05f);
		ToolsController.SetProgressBarIncrementStep((1f / m_height) * 0.9f);
		for (int z = 0; z < m_height; ++z) {
			for (int x = 0; x < m_width; ++x) {
				float d1 = float.MaxValue;
				float d2 = float.MaxValue;
				int nearest = 0;
				for (int c = 0; c < cells; ++c) {
					float dx = pointX[c] - x;
					float dz = pointZ[c] - z;
					float d = dx * dx + dz * dz;
					if (d < d1) {
						d2 = d1;
						d1 = d;
						nearest = c;
					} else if (d < d2) {
						d2 = d;
					}
				}
				d1 = Mathf.Sqrt(d1);
				d2 = Mathf.Sqrt(d2);
				// 1 at the cell's point, 0 where the nearest and second-nearest points are equally
				// far, which is the border between two cells, so neighbouring cells meet at 0.
				float rise = d2 > 0f ? 1f - d1 / d2 : 0f;
				m_heightMap[z, x] = peak[nearest] * Slope(voronoiPreset.m_voronoiType, rise);
			}
			ToolsController.IncrementProgressBar();
		}
		BlendHeights();

		ToolsController.DisplayProgressBar("Voronoi Generator", "Applying changes... Please wait.", 1f);
		Task loadingTask = ThreadHelper.Dispatcher.Dispatch(() =>
		{
			m_terrainManager.SetHeights(0, 0, m_heightMap);
		});
		loadingTask.Wait();
		ToolsController.ClearProgressBar();
	}

	/// <summary>
	/// Maps the rise 0..1 (border to peak) onto 0..1 by the slope type.
	/// </summary>
	private static float Slope(SlopeType type, float rise)
	{
		if (type == SlopeType.Sine) {
			return 0.5f - 0.5f * Mathf.Cos(rise * Mathf.PI);
		} else if (type == SlopeType.Tangent) {
			return Mathf.Tan(rise * Mathf.PI * 0.25f);
		}
		return rise;
	}
}
