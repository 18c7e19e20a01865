/*
 * Holds state shared by road-like simulation objects: traffic density history, a division
 * visibility flag, an index into the LOD manager's road list, and colors for data views and
 * overlays. Deserialization resets the LOD index to -1, so a loaded road does not count as
 * registered with the LOD manager until it is added again. The visibility flag is reset to -1 only
 * on full loads, meaning non-remoting or non-partial ones.
 */
using UnityEngine;
using System.Runtime.Serialization;

[System.Serializable]
public class RoadBaseData : ObjectData
{
    public HistoryValue m_trafficDensity;
    public int m_divisionVisible;
    public bool m_canShowHUD = true;
    public int m_lod2RoadIndex = -1;
    public Color32 m_dataviewColor = new Color32(0,0,0,0);
    public Color m_overlayColor = new Color(0f,0f,0f,0f);
    
    public RoadBaseData()
    {
        m_lod2RoadIndex = -1;
    }
    
    protected RoadBaseData(SerializationInfo info, StreamingContext context) : base(info, context)
    {
        m_lod2RoadIndex = -1;
        if (context.State != StreamingContextStates.Remoting)
        {
            m_divisionVisible = -1;
        }
    }
    
    public override void Serialize(DataSerializer s)
    {
        base.Serialize(s);
        m_trafficDensity.Serialize(s);
    }

    public override void Deserialize(DataSerializer s)
    {
        base.Deserialize(s);
        m_trafficDensity.Deserialize(s);
        m_lod2RoadIndex = -1;
        if (!s.partial)
        {
            m_divisionVisible = -1;
        }
    }
    
    public override void AfterDeserialize(DataSerializer s)
    {
        base.AfterDeserialize(s);
    }
    
    public override void OnAddToSimulation(uint id)
    {
        // The bounds midpoint is shifted by 4194304, divided by 2^18 and clamped to a 32x32 grid
        // cell. For example, minX = maxX = 0 gives (0 + 4194304) >> 18 = 16.
        int divX = Mathf.Clamp((m_bounds.minX + m_bounds.maxX >> 1) + 4194304 >> 18, 0, 31);
        int divZ = Mathf.Clamp((m_bounds.minZ + m_bounds.maxZ >> 1) + 4194304 >> 18, 0, 31);
        // If bit 1 of that cell's building group visibility is set, the flag becomes 1, otherwise
        // -1; removal later sets it to 0.
        if ((m_gameState.m_lodManager.m_buildingGroupVisibility[divZ, divX] & 1) != 0)
        {
            m_divisionVisible = 1;
        }
        else
        {
            m_divisionVisible = -1;
        }
        base.OnAddToSimulation(id);
    }

    public override void OnRemoveFromSimulation()
    {
        m_divisionVisible = 0;
        base.OnRemoveFromSimulation();
    }
    
    public virtual void CalculateLODsize(ref int vertexCount, ref int triangleCount, out bool bridge, out bool tunnel)
    {
        bridge = false;
        tunnel = false;
    }
    
    public virtual void GenerateLODdata(Vector3[] vertices, Vector3[] normals, Vector2[] uvs, Vector2[] uvs1, int[] triangles, Matrix4x4 matrix, float u, ref int vertexOffset, ref int triangleOffset)
    {
    }
    
    public virtual Color GetLightColor()
    {
        return new Color(0f, 0f, 0f, 0f);
    }
    
    public virtual void UpdateDivisionVisible()
    {
    }
    
    protected override void SetVisibleRecursively(bool visible)
    {
        base.SetVisibleRecursively(visible);
        visible = (visible && m_visible);
        // Only a road that is effectively hidden (requested hidden, or its own m_visible is false)
        // and still holds an LOD index is removed from the LOD manager.
        if (!visible && m_gameState != null && m_lod2RoadIndex != -1)
        {
            m_gameState.m_lodManager.RemoveRoad(this);
        }
    }
    
    public virtual string GetModelName()
    {
        return null;
    }
}
