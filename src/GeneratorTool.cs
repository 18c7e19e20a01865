/*
 * Base class for generators that work on a terrain. The constructor seeds a random source from the
 * preset seed and keeps its own copy of the preset. Apply picks a core count, forced to one when
 * single-threaded tools are set, and then calls the overridable StartThreadMT.
 */
using UnityEngine;
using Threading;

public abstract class GeneratorTool
{
    protected int m_numCores = 1;
    protected System.Random m_rnd;
    protected PresetBase m_preset;
    protected TerrainManager m_terrainManager;

    private GeneratorTool() { }

    public GeneratorTool(PresetBase preset, TerrainManager terrainManager) {
        m_rnd = new System.Random(preset.m_seed);
        m_preset = preset.Clone();
        m_preset.CopyFrom(preset);
        m_terrainManager = terrainManager;
    }

    public void WaitForAll(Task[] task)
    {
        bool allDone = false;
        while (!allDone)
        {
            allDone = true;
            for (int i = 0; i < task.Length; i++)
            {
                // Each task gets a short wait per pass, and the outer loop repeats until one full
                // pass finds every task done.
                allDone &= task[i].WaitForSeconds(0.01f /* 0.01 second */);
            }
        }
    }

    protected virtual void StartThreadMT(){}

    public void Apply() {
        m_numCores = TaskDistributor.CoresCount();
        if(SettingsManager.singleThreadedTools) {
            m_numCores = 1;
        }
        StartThreadMT();
    }
}
