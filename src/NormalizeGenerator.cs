/*
 * Rescales the height map so its lowest point maps to the preset's minimum and its highest to the
 * preset's maximum, then blends and applies it like the other tools. A first pass finds the
 * extremes and a second remaps every cell, each pass filling half the progress bar.
 */
using UnityEngine;
using Threading;

public class NormalizeGenerator : HeightGeneratorTool
{
    public NormalizeGenerator(PresetBase preset, TerrainManager terrainManager) : base(preset, terrainManager)
    {
    }

    protected override void ProcessingThread()
    {
        NormalizePreset normalizePreset = (NormalizePreset)m_preset;
        // Seeded with 0 and 1, so the found low is never above 1 and the found high never below 0.
        float gHigh = 0f;
        float gLow = 1f;
        ToolsController.DisplayProgressBar("Normalize Filter", "Normalizing height map... Please wait.", 0f);

        float total = m_width * m_height;
        for (int z = 0; z < m_height; ++z) {
            for (int x = 0; x < m_width; ++x) {
                float val = m_heightMap[z, x];
                if (val < gLow) {
                    gLow = val;
                }
                if (val > gHigh) {
                    gHigh = val;
                }

                ToolsController.DisplayProgressBar("Normalize Filter", "Finding low and high points. Please wait.", (z * m_width + x) / total * 0.5f);
            }
        }

        float workRange = gHigh - gLow;
        float workRange2 = normalizePreset.m_normalizeMax - normalizePreset.m_normalizeMin;
        for (int z = 0; z < m_height; ++z) {
            for (int x = 0; x < m_width; ++x) {
                float val = m_heightMap[z, x];
                // Linear remap: with low 0.2, high 0.6 and a target range of 0 to 1, a height of
                // 0.4 becomes 0.5. A zero range sets every cell to m_normalizeMin.
                float val2 = workRange > 0f ? (val - gLow) / workRange * workRange2 : 0f;
                m_heightMap[z, x] = normalizePreset.m_normalizeMin + val2;

                ToolsController.DisplayProgressBar("Normalize Filter", "Normalizing height map. Please wait.", 0.5f + (z * m_width + x) / total * 0.5f);
            }
        }
        BlendHeights();

        ToolsController.DisplayProgressBar("Normalize Filter", "Applying changes... Please wait.", 1f);
        var loadingTask = ThreadHelper.Dispatcher.Dispatch(() =>
        {
            m_terrainManager.SetHeights(0, 0, m_heightMap);
        });
        loadingTask.Wait();
        ToolsController.ClearProgressBar();
    }
}
