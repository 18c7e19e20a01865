/*
 * Builds a new height map with the diamond-square method and then blends it into the terrain's
 * existing heights. ProcessingThread zeroes the four corners and then repeatedly halves a square
 * stride. At each stride, CalculateHeight first fills every square's centre from its four corners,
 * then fills every square's top and left edge midpoints from the four points around them. After
 * each stride the random offset range is multiplied by the preset's delta, which scales how much
 * detail the finer levels add. The result goes through BlendHeights and is handed to the
 * dispatcher for SetHeights, and the thread waits for that before clearing the progress bar.
 */
using UnityEngine;
using Threading;

public class FractalGenerator : HeightGeneratorTool
{
    public FractalGenerator(PresetBase preset, TerrainManager terrainManager) : base(preset, terrainManager)
    {
    }

    protected override void ProcessingThread()
    {
        ToolsController.DisplayProgressBar("Fractal Generator", "Generating height map... Please wait.", 0f);
        FractalPreset fractalPreset = (FractalPreset)m_preset;

        // Starting random spread: at the coarsest level each height gets an offset in [-256, 256).
        float perturbation = 512f;
        // The stride starts at the full span between corners; e.g. a 513 map gives 512, then 256,
        // 128 and so on down to 2, the last stride whose half-step is 1.
        int width = m_width - 1;
        m_heightMap[0, 0] = m_heightMap[0, m_width - 1] = 0;
        m_heightMap[m_height - 1, 0] = m_heightMap[m_height - 1, m_width - 1] = 0;
        int highestBit = Utilities.HighestBit((uint)width);
        ToolsController.SetProgressBarIncrementStep((1f / highestBit) * 0.97f);

        while (width > 1) {
            // Diamond step: the centre (mx, my) of each stride-sized square is the average of its
            // four corners plus noise.
            for (int sx = 0; sx < m_width - 1; sx += width) {
                for (int sy = 0; sy < m_height - 1; sy += width) {
                    int mx = sx + (width >> 1);
                    int my = sy + (width >> 1);
                    Vector2[] neighboursD = new Vector2[4];
                    neighboursD[0] = new Vector2(sx, sy);
                    neighboursD[1] = new Vector2(sx + width, sy);
                    neighboursD[2] = new Vector2(sx, sy + width);
                    neighboursD[3] = new Vector2(sx + width, sy + width);
                    CalculateHeight(m_heightMap, m_width, m_height, mx, my, neighboursD, perturbation);
                }
            }

            // Square step: the top midpoint (sX, sY) and left midpoint (sX2, sY2) of each square
            // come from their left, up, right and down neighbours. The other squares' midpoints
            // and CalculateHeight's edge copy supply the right and bottom edges.
            for (int sx = 0; sx < m_width - 1; sx += width) {
                for (int sy = 0; sy < m_height - 1; sy += width) {
                    int r = width >> 1;
                    int sX = sx + r;
                    int sY = sy;
                    int sX2 = sx;
                    int sY2 = sy + r;
                    Vector2[] neighboursX = new Vector2[4];
                    neighboursX[0] = new Vector2(sX - r, sY);
                    neighboursX[1] = new Vector2(sX, sY - r);
                    neighboursX[2] = new Vector2(sX + r, sY);
                    neighboursX[3] = new Vector2(sX, sY + r);
                    Vector2[] neighboursY = new Vector2[4];
                    neighboursY[0] = new Vector2(sX2 - r, sY2);
                    neighboursY[1] = new Vector2(sX2, sY2 - r);
                    neighboursY[2] = new Vector2(sX2 + r, sY2);
                    neighboursY[3] = new Vector2(sX2, sY2 + r);
                    CalculateHeight(m_heightMap, m_width, m_height, sX, sY, neighboursX, perturbation);
                    CalculateHeight(m_heightMap, m_width, m_height, sX2, sY2, neighboursY, perturbation);
                }
            }

            perturbation *= fractalPreset.m_diamondSquareDelta;
            width >>= 1; 
            ToolsController.IncrementProgressBar();
        }

        BlendHeights();

        ToolsController.DisplayProgressBar("Fractal Generator", "Applying changes... Please wait.", 0.97f);
        var loadingTask = ThreadHelper.Dispatcher.Dispatch(() =>
        {
            m_terrainManager.SetHeights(0, 0, m_heightMap);
        });
        loadingTask.Wait();
        ToolsController.ClearProgressBar();
    }

    /// <summary>
    /// Sets heightMap[y, x] to the mean of the four given points plus a uniform offset in
    /// [-heightRange/2, heightRange/2).
    /// </summary>
    private void CalculateHeight(float[,] heightMap, int w, int h, int x, int y, Vector2[] points, float heightRange)
    {
        float avg = 0f;
        for (int i = 0; i < 4; ++i) {
            // Points outside the map shift by w - 1 or h - 1 rather than w or h, because the first
            // and last rows and columns hold equal values. E.g. with h = 5 and r = 2, the
            // neighbour (2, -2) of (2, 0) becomes (2, 2).
            if (points[i].x < 0f) {
                points[i].x += w - 1;
            } else if (points[i].x > w) {
                points[i].x -= w - 1;
            } else if (points[i].y < 0f) {
                points[i].y += h - 1;
            } else if (points[i].y > h) {
                points[i].y -= h - 1;
            }
            avg += heightMap[(int)points[i].y, (int)points[i].x] / 4f;
        }

        avg += ((float)m_rnd.NextDouble() * heightRange) - heightRange / 2f;
        heightMap[y, x] = avg;

        // Copying an edge point to the matching point on the opposite edge keeps the first and
        // last rows and columns equal, which the wrapped lookups above rely on.
        if (x == 0) {
            heightMap[y, w - 1] = avg;
        } else if (x == w - 1) {
            heightMap[y, 0] = avg;
        } else if (y == 0) {
            heightMap[h - 1, x] = avg;
        } else if (y == h - 1) {
            heightMap[0, x] = avg;
        }
    }
}
