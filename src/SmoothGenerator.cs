/*
 * Smooths the height map with a local average repeated m_smoothIterations times, then blends and
 * applies it. Each cell becomes the mean of itself and its neighbours in a 3 by 3 window, which
 * shrinks to 2 rows or columns at the map edges. The Moore setting uses the whole window, while
 * VonNeumann uses only the cross through the centre. Results are written into the same map during
 * a pass, so cells above and to the left are already smoothed when read.
 */
using UnityEngine;
using Threading;

public class SmoothGenerator : HeightGeneratorTool
{
    public enum Neighbourhood
    {
        Moore = 0,
        VonNeumann = 1
    }

    public SmoothGenerator(PresetBase preset, TerrainManager terrainManager) : base(preset, terrainManager)
    {
    }

    protected override void ProcessingThread()
    {
        SmoothPreset smoothPreset = (SmoothPreset)m_preset;
        int neighbourRows, neighbourColums, neighbourRowBegin, neighbourColumnBegin, neighbourRowOffset, neighbourColumnOffset;
        float totalIter = m_width * m_height;
        for (int iteration = 0; iteration < smoothPreset.m_smoothIterations; ++iteration) {
            for (int i = 0; i < m_height; ++i) {
                // The first row's window is rows i and i+1 with the centre at window row 0. The
                // last row's window is rows i-1 and i with the centre at window row 1. Elsewhere
                // the window spans i-1 to i+1.
                if (i == 0) {
                    neighbourRows = 2;
                    neighbourRowBegin = 0;
                    neighbourRowOffset = 0;
                } else if (i == m_height - 1) {
                    neighbourRows = 2;
                    neighbourRowBegin = -1;
                    neighbourRowOffset = 1;
                } else {
                    neighbourRows = 3;
                    neighbourRowBegin = -1;
                    neighbourRowOffset = 1;
                }

                for (int j = 0; j < m_width; ++j) {
                    if (j == 0) {
                        neighbourColums = 2;
                        neighbourColumnBegin = 0;
                        neighbourColumnOffset = 0;
                    } else if (j == m_width - 1) {
                        neighbourColums = 2;
                        neighbourColumnBegin = -1;
                        neighbourColumnOffset = 1;
                    } else {
                        neighbourColums = 3;
                        neighbourColumnBegin = -1;
                        neighbourColumnOffset = 1;
                    }

                    float avg = 0f;
                    int num = 0;
                    for (int r = 0; r < neighbourRows; ++r) {
                        for (int c = 0; c < neighbourColums; ++c) {
                            // VonNeumann keeps only cells in the window's centre row or centre
                            // column. An interior cell averages 5 values (9 for Moore), and the
                            // corner (0, 0) averages 3 (4 for Moore).
                            if (smoothPreset.m_neighbourhood == Neighbourhood.Moore || (smoothPreset.m_neighbourhood == Neighbourhood.VonNeumann && (c == neighbourColumnOffset || r == neighbourRowOffset))) {
                                float val = m_heightMap[i + r + neighbourRowBegin, j + c + neighbourColumnBegin];
                                avg += val;
                                num++;
                            }
                        }
                    }
                    float result = avg / num;
                    // Offset plus begin is always 0, so this writes back to cell (i, j).
                    m_heightMap[i + neighbourRowOffset + neighbourRowBegin, j + neighbourColumnOffset + neighbourColumnBegin] = result;

                    // Progress counts cells across all iterations; e.g. iteration 1 of 2, halfway
                    // through the map, reads 0.75.
                    float progress = ((iteration * totalIter) + (i * m_width + j)) / (totalIter * smoothPreset.m_smoothIterations);
                    ToolsController.DisplayProgressBar("Smoothing Filter", "Smoothing height map. Please wait.", progress);
                }
            }
        }

        BlendHeights();

        ToolsController.DisplayProgressBar("Smooth Filter", "Applying changes... Please wait.", 1f);
        var loadingTask = ThreadHelper.Dispatcher.Dispatch(() =>
        {
            m_terrainManager.SetHeights(0, 0, m_heightMap);
        });
        loadingTask.Wait();
        ToolsController.ClearProgressBar();
    }
}
