/*
 * Shared base for the height tools. StartThreadMT snapshots the terrain's square height map, keeps
 * a copy and runs the subclass's ProcessingThread on a new thread. The subclass writes into
 * m_heightMap and calls BlendHeights to mix that result with the snapshot before applying it.
 */
using UnityEngine;
using System;
using Threading;

public abstract class HeightGeneratorTool : GeneratorTool
{
    public enum Type
    {
        Voronoi = 0,
        Perlin = 1,
        Fractal = 2,
        Smooth = 3,
        Normalize = 4,
        Max = 5
    }

    protected int m_width = 0;
    protected int m_height = 0;
    protected float[,] m_heightMap;
    /// <summary>
    /// Copy taken before processing; only BlendHeights reads it.
    /// </summary>
    protected float[,] m_originalHeightMap;

    public HeightGeneratorTool(PresetBase preset, TerrainManager terrainManager) : base (preset, terrainManager)
    {
    }

    protected abstract void ProcessingThread();

    /// <summary>
    /// Lerp moves from the original toward the new value by the blend amount, while Add and
    /// Subtract scale the new value by it. E.g. original 0.4, new 0.2 and amount 0.5 give 0.3, 0.5
    /// and 0.3. Any other blend type writes 0.
    /// </summary>
    protected void BlendHeights() 
    { 
        for (int i = 0; i < m_height; ++i) {
            for (int j = 0; j < m_width; ++j) {
                float initial = m_originalHeightMap[i, j];
                float current = m_heightMap[i, j];
                float blendAmount = 0f;
                if (m_preset.m_blendType == PresetBase.BlendType.Lerp) {
                    blendAmount = Mathf.Lerp(initial, current, m_preset.m_blendAmount);
                } else if (m_preset.m_blendType == PresetBase.BlendType.Add) {
                    blendAmount = initial + current * m_preset.m_blendAmount;
                } else if (m_preset.m_blendType == PresetBase.BlendType.Subtract) {
                    blendAmount = initial - current * m_preset.m_blendAmount;
                }
                m_heightMap[i, j] = blendAmount;
            }
        }
    }

    protected override void StartThreadMT()
    {
        m_width = m_terrainManager.m_resolution;
        m_height = m_terrainManager.m_resolution;
        m_heightMap = m_terrainManager.GetHeights(0, 0, m_width, m_height);
        m_originalHeightMap = (float[,])m_heightMap.Clone();
        ThreadHelper.CreateThread(() => 
        {
            ProcessingThread();
        });
    }
}
