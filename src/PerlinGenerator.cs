/*
 * Fills the height map with noise summed over several octaves, recentres and scales it, then
 * blends and applies it. PerlinNoise2D holds a square grid of random values for one octave and
 * returns a smooth blend of four grid points. ProcessingThread caps the octave count at 8, clears
 * the map, and builds one grid per octave with doubling frequency and halving amplitude. It adds
 * every octave's sampled value into each cell, then shifts the total so the midpoint of its
 * extremes sits at zero before scaling by the preset amplitude.
 */
using System;
using UnityEngine;
using Threading;

public class PerlinGenerator : HeightGeneratorTool
{
    public class PerlinNoise2D
    {
        private double[,] m_noiseValues;
        private float m_amplitude = 1f;
        private int m_frequency = 1;
        public float amplitude { get { return m_amplitude; } }
        public int frequency { get { return m_frequency; } }

        /// <summary>
        /// Fills a freq by freq grid with values in [0, 1); freq must be positive because later
        /// lookups take indices modulo it.
        /// </summary>
        public PerlinNoise2D(System.Random rand, int freq, float amp) 
        {
            m_noiseValues = new double[freq, freq];
            m_amplitude = amp;
            m_frequency = freq;
            for (int i = 0; i < freq; ++i) {
                for (int j = 0; j < freq; ++j) { 
                    m_noiseValues[i, j] = rand.NextDouble();
                }
            }
        }

        public double GetInterpolatedPoint(int xa, int xb, int ya, int yb, double x, double y)
        {
            // Indices are taken modulo the frequency, so grid index freq wraps to 0 and the noise
            // tiles across the map edges.
            double ix1 = Interpolate(m_noiseValues[xa % m_frequency, ya % m_frequency], m_noiseValues[xb % m_frequency, ya % m_frequency], x);
            double ix2 = Interpolate(m_noiseValues[xa % m_frequency, yb % m_frequency], m_noiseValues[xb % m_frequency, yb % m_frequency], x);
            double result = Interpolate(ix1, ix2, y);
            return result;
        }

        /// <summary>
        /// Cosine blend: f = (1 - cos(πx)) / 2 runs from 0 at x = 0 to 1 at x = 1, so x = 0.5 gives
        /// the plain average of a and b.
        /// </summary>
        private double Interpolate(double a, double b, double x)
        {
            double i = x * Mathf.PI;
            double f = (1f - Mathf.Cos((float)i)) * 0.5;
            return a * (1 - f) + b * f;
        }
    }

    public PerlinGenerator(PresetBase preset, TerrainManager terrainManager) : base(preset, terrainManager)
    {
    }

    protected override void ProcessingThread()
    {
        PerlinPreset perlinPreset = (PerlinPreset)m_preset;
        // The cap is written into the preset itself, so its stored octave count changes too.
        perlinPreset.m_perlinOctaves = Mathf.Min(perlinPreset.m_perlinOctaves, 8);

        ToolsController.DisplayProgressBar("Perlin Generator", "Zero-ing... Please wait.", 0f);
        for (int z = 0; z < m_height; ++z) {
            for (int x = 0; x < m_width; ++x) {
                m_heightMap[z, x] = 0;
            }
        }

        ToolsController.DisplayProgressBar("Perlin Generator", "Calculating noise functions... Please wait.", 0.1f);
        ToolsController.SetProgressBarIncrementStep((1f / perlinPreset.m_perlinOctaves) * 0.1f);
        var noiseFuncs = new PerlinNoise2D[perlinPreset.m_perlinOctaves];
        int frequency = perlinPreset.m_perlinFrequency;
        float amplitude = 1f;
        // Octave n has frequency m_perlinFrequency × 2^n and amplitude 2^-n, e.g. amplitudes 1,
        // 0.5 and 0.25 for three octaves.
        for (int i = 0; i < perlinPreset.m_perlinOctaves; ++i) {
            noiseFuncs[i] = new PerlinNoise2D(m_rnd, frequency, amplitude);
            frequency *= 2;
            amplitude /= 2f;
            ToolsController.IncrementProgressBar();
        }

        ToolsController.DisplayProgressBar("Perlin Generator", "Processing octaves... Please wait.", 0.2f);
        ToolsController.SetProgressBarIncrementStep((1f / (perlinPreset.m_perlinOctaves * m_height)) * 0.75f);
        for (int n = 0; n < perlinPreset.m_perlinOctaves; ++n) {
            // An interval is the number of cells per grid step. E.g. width 513 and frequency 4
            // give 128.25, so x = 200 lies in grid cell 1 at fraction about 0.56 and blends grid
            // columns 1 and 2.
            double intervalX = (float)m_width / noiseFuncs[n].frequency;
            double intervalZ = (float)m_height / noiseFuncs[n].frequency;
            for (int x = 0; x < m_width; ++x) {
                for (int z = 0; z < m_height; ++z) {
                    int ax = (int)(x / intervalX);
                    int bx = ax + 1;
                    int az = (int)(z / intervalZ);
                    int bz = az + 1;
                    double y = noiseFuncs[n].GetInterpolatedPoint(ax, bx, az, bz, x / intervalX - ax, z / intervalZ - az);
                    m_heightMap[z, x] += (float)(y * noiseFuncs[n].amplitude);
                }
                ToolsController.IncrementProgressBar();
            }
        }

        ToolsController.DisplayProgressBar("Perlin Generator", "Pre-normalizing... Please wait.", 0.95f);
        ToolsController.SetProgressBarIncrementStep((1f / (m_height * m_height)) * 0.05f);
        float gHigh = 0f;
        // Seeded with 0 and 1, so the found extremes always span at least that range of values.
        float gLow = 1f;
        for (int x = 0; x < m_width; ++x) {
            for (int z = 0; z < m_height; ++z) {
                float val = m_heightMap[z, x];
                if (val < gLow) {
                    gLow = val;
                }
                if (val > gHigh) {
                    gHigh = val;
                }
            }
            ToolsController.IncrementProgressBar();
        }
        float workRange = gHigh - gLow;
        for (int x = 0; x < m_width; ++x) {
            for (int z = 0; z < m_height; ++z) {
                float val = m_heightMap[z, x];
                // Subtracting the midpoint of the extremes and dividing by their spread puts every
                // value in [-0.5, 0.5] before scaling. E.g. extremes 0 and 1.5 send 1.5 to 0.5 and
                // 0 to -0.5.
                float value = (val - gLow * 0.5f - gHigh * 0.5f) / workRange;
                m_heightMap[z, x] = value * perlinPreset.m_perlinAmplitude;
            }
            ToolsController.IncrementProgressBar();
        }
        BlendHeights();

        ToolsController.DisplayProgressBar("Perlin Generator", "Applying changes... Please wait.", 1f);
        var loadingTask = ThreadHelper.Dispatcher.Dispatch(() =>
        {
            m_terrainManager.SetHeights(0, 0, m_heightMap);
        });
        loadingTask.Wait();
        ToolsController.ClearProgressBar();
    }
}
