/*
 * Handles a tree, a prop whose registered instances are drawn as billboards in one of 64 grid
 * cells instead of as a pooled scene object. The billboard ID lives only in memory: it starts at
 * -1 and is reset after every load. CreateMapObject therefore adds a billboard the first time and
 * updates it afterwards, and DestroyMapObject removes it. Bounds and terrain flattening use the
 * TreeObject prefab's own radius and height.
 */
using System;
using Ionic.Zlib;
using UnityEngine;

[Serializable]
public class TreeData : PropData
{
    public bool m_tempInvalid;
    /// <summary>
    /// -1 means no billboard is held.
    /// </summary>
    public int m_billboardID = -1;

    public TreeData()
    {
        this.m_billboardID = -1;
    }

    protected TreeData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        : base(info, context)
    {
        this.m_billboardID = -1;
    }

    public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
    {
        base.GetObjectData(info, context);
    }

    public override void Serialize(DataSerializer s)
    {
        base.Serialize(s);
    }

    public override void Deserialize(DataSerializer s)
    {
        base.Deserialize(s);
        // A loaded tree holds no billboard yet, so the ID is cleared.
        this.m_billboardID = -1;
    }

    public override void AfterDeserialize(DataSerializer s)
    {
        base.AfterDeserialize(s);
    }

    public override void UpdateBounds()
    {
        // Reads radius and height from the prefab as a TreeObject instead of PropData's generated
        // info.
        this.m_radius = ((TreeObject) this.m_prefabObject).m_radius;
        int num = (int) ((TreeObject) this.m_prefabObject).m_height;
        this.m_bounds.minX = this.m_position.x - this.m_radius;
        this.m_bounds.minY = this.m_position.y;
        this.m_bounds.minZ = this.m_position.z - this.m_radius;
        this.m_bounds.maxX = this.m_position.x + this.m_radius;
        this.m_bounds.maxY = this.m_position.y + num;
        this.m_bounds.maxZ = this.m_position.z + this.m_radius;
    }

    public override void UpdateTerrain(bool removing)
    {
        // Half-radius square as in PropData, but attached trees are flattened too.
        int num = this.m_radius >> 1;
        if (num <= 0)
            return;
        TerrainManager terrainManager = this.m_gameState.m_terrainManager;
        FixedVector3D pos1 = new FixedVector3D(this.m_position.x - num, this.m_position.y, this.m_position.z + num);
        FixedVector3D pos2 = new FixedVector3D(this.m_position.x + num, this.m_position.y, this.m_position.z + num);
        FixedVector3D pos3 = new FixedVector3D(this.m_position.x + num, this.m_position.y, this.m_position.z - num);
        FixedVector3D pos4 = new FixedVector3D(this.m_position.x - num, this.m_position.y, this.m_position.z - num);
        terrainManager.ModifyTerrainWithQuad(pos1, pos2, pos3, pos4, 15, removing, false, false, false, 959);
    }

    public override void UpdateMinimap(MinimapRenderer minimap, bool remove)
    {
        // Dark green, mostly opaque point; removal writes a fully transparent point.
        Color32 green = new Color32((byte) 0, (byte) 40, (byte) 0, (byte) 220);
        if (remove)
            green = new Color32((byte) 0, (byte) 0, (byte) 0, (byte) 0);
        FixedVector2D position = new FixedVector2D(this.m_position.x, this.m_position.z);
        minimap.UpdatePoint(0, green, position);
    }

    protected override void CreateMapObject(bool enableCollider, bool recursiveCall, bool updateChildren)
    {
        if (this.m_objectID != 0U)
        {
            // Only positions strictly inside ±4194304 on X and Z get a billboard.
            if (this.m_position.x > -4194304 && this.m_position.x < 4194304 && (this.m_position.z > -4194304 && this.m_position.z < 4194304))
            {
                // For the cell index, each axis is shifted into 0..8388607, divided by 2^20 and
                // clamped to 0..7, then packed as x | z << 3, giving 0..63. Example: x 1048576 and
                // z 0 give 5 | 4 << 3 = 37.
                int num = Mathf.Clamp(this.m_position.x + 4194304 >> 20, 0, 7) | Mathf.Clamp(this.m_position.z + 4194304 >> 20, 0, 7) << 3;
                if (this.m_billboardID == -1)
                    this.m_billboardID = this.m_gameState.m_billboardManager.AddBillboard(num, ((Component) this.m_prefabObject).gameObject, (Vector3) this.m_position);
                else
                    this.m_gameState.m_billboardManager.UpdateBillboard(num, this.m_billboardID, (Vector3) this.m_position);
            }
            // Calls PropData's DestroyMapObject rather than this class's, so any pooled instance
            // is returned while the billboard stays.
            base.DestroyMapObject(recursiveCall, updateChildren);
        }
        else
            base.CreateMapObject(enableCollider, recursiveCall, updateChildren);
    }

    protected override void DestroyMapObject(bool recursiveCall, bool updateChildren)
    {
        // Casting to UnityEngine.Object uses Unity's equality, so a destroyed game state also
        // counts as null.
        if ((UnityEngine.Object) this.m_gameState != (UnityEngine.Object) null && this.m_billboardID != -1)
        {
            // The cell is recomputed from the current position, so it has to match the cell the
            // billboard was added or updated in.
            int num = Mathf.Clamp(this.m_position.x + 4194304 >> 20, 0, 7) | Mathf.Clamp(this.m_position.z + 4194304 >> 20, 0, 7) << 3;
            this.m_gameState.m_billboardManager.RemoveBillboard(num, this.m_billboardID);
            this.m_billboardID = -1;
        }
        base.DestroyMapObject(recursiveCall, updateChildren);
    }

    /// <summary>
    /// Left empty so division visibility does not create or destroy tree instances.
    /// </summary>
    public override void UpdateDivisionVisible()
    {
    }
}
