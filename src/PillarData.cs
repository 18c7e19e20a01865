/*
 * Models a prop stretched downward into a column below its anchor point. While the pillar is
 * attached to a parent, UpdatePosition and TerrainUpdated measure m_height from five terrain
 * samples. UpdateBounds then extends the bounds down by that height, and changes are reported to
 * the object manager and the parent. The height is saved after the PropData fields in both
 * serialization paths. Pillars skip PropData's pooled instance handling, division visibility, ray
 * hits and particles.
 */
using System;
using Ionic.Zlib;
using UnityEngine;

[Serializable]
public class PillarData : PropData
{
    /// <summary>
    /// Distance from m_position.y down to the lowest sampled terrain point; it lowers the bounds'
    /// minimum Y.
    /// </summary>
    public int m_height;

    public PillarData()
    {
    }

    protected PillarData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        : base(info, context)
    {
        this.m_height = info.GetInt32("height");
    }

    public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
    {
        base.GetObjectData(info, context);
        info.AddValue("height", this.m_height);
    }

    public override void Serialize(DataSerializer s)
    {
        base.Serialize(s);
        // Written after the base fields; Deserialize reads it back at the same point, so the two
        // orders must stay aligned.
        s.WriteInt24(this.m_height);
    }

    public override void Deserialize(DataSerializer s)
    {
        base.Deserialize(s);
        this.m_height = s.ReadInt24();
    }

    public override void AfterDeserialize(DataSerializer s)
    {
        base.AfterDeserialize(s);
    }

    public override void UpdatePosition()
    {
        // Only attached pillars are measured; the others keep their stored height and get their Y
        // from the PropData terrain snap in base.UpdatePosition.
        if (this.m_lockedToParent)
        {
            if (this.m_gameState != null)
            {
                // Takes the largest drop from the top to the terrain at the centre and at four
                // points one radius away on X and Z, floored at 0. Example: y 1000, terrain 900 at
                // the centre, 700 at +X and 950 elsewhere gives h = 300.
                int h = Mathf.Max(this.m_position.y - this.m_gameState.m_terrainManager.SampleFinalHeight(this.m_position), 0);
                h = Mathf.Max(h, this.m_position.y - this.m_gameState.m_terrainManager.SampleFinalHeight(this.m_position + new FixedVector3D(this.m_radius, 0, 0)));
                h = Mathf.Max(h, this.m_position.y - this.m_gameState.m_terrainManager.SampleFinalHeight(this.m_position + new FixedVector3D(-this.m_radius, 0, 0)));
                h = Mathf.Max(h, this.m_position.y - this.m_gameState.m_terrainManager.SampleFinalHeight(this.m_position + new FixedVector3D(0, 0, this.m_radius)));
                h = Mathf.Max(h, this.m_position.y - this.m_gameState.m_terrainManager.SampleFinalHeight(this.m_position + new FixedVector3D(0, 0, -this.m_radius)));
                this.m_height = h;
            }
            else
            {
                // Without a game state there is no terrain to sample, so the column reaches down
                // to Y zero.
                this.m_height = this.m_position.y;
            }
        }
        base.UpdatePosition();
    }

    public override void UpdateBounds()
    {
        GeneratedPropInfo generatedInfo = this.m_prefabObject.m_generatedInfo;
        this.m_radius = generatedInfo.m_radius;
        this.m_bounds.minX = this.m_position.x - this.m_radius;
        // Extends the box downward by m_height so the column counts for overlaps; the top still
        // uses the prefab's generated height.
        this.m_bounds.minY = this.m_position.y - this.m_height;
        this.m_bounds.minZ = this.m_position.z - this.m_radius;
        this.m_bounds.maxX = this.m_position.x + this.m_radius;
        this.m_bounds.maxY = this.m_position.y + generatedInfo.m_height;
        this.m_bounds.maxZ = this.m_position.z + this.m_radius;
    }

    public override ObjectData GetUpdatedObject(ref bool requireGenerate)
    {
        // An attached, registered pillar defers to its parent: the parent is returned and
        // requireGenerate is set so the caller regenerates it instead.
        if (this.m_parent != null && this.m_objectID != 0U)
        {
            requireGenerate = true;
            return this.m_parent;
        }
        return this;
    }

    protected override void CreateMapObject(bool enableCollider, bool recursiveCall, bool updateChildren)
    {
        // Goes straight to PlacementData's version, skipping PropData's pooled instance, tinting
        // and light handling.
        this.BaseCreateMapObject(enableCollider, recursiveCall, updateChildren);
    }

    protected override void DestroyMapObject(bool recursiveCall, bool updateChildren)
    {
        base.DestroyMapObject(recursiveCall, updateChildren);
    }

    /// <summary>
    /// Left empty so division visibility changes do not create or destroy the pillar's map object
    /// through PropData's handler.
    /// </summary>
    public override void UpdateDivisionVisible()
    {
    }

    public override void TerrainUpdated()
    {
        if (this.m_lockedToParent)
        {
            int h = Mathf.Max(this.m_position.y - this.m_gameState.m_terrainManager.SampleFinalHeight(this.m_position), 0);
            h = Mathf.Max(h, this.m_position.y - this.m_gameState.m_terrainManager.SampleFinalHeight(this.m_position + new FixedVector3D(this.m_radius, 0, 0)));
            h = Mathf.Max(h, this.m_position.y - this.m_gameState.m_terrainManager.SampleFinalHeight(this.m_position + new FixedVector3D(-this.m_radius, 0, 0)));
            h = Mathf.Max(h, this.m_position.y - this.m_gameState.m_terrainManager.SampleFinalHeight(this.m_position + new FixedVector3D(0, 0, this.m_radius)));
            h = Mathf.Max(h, this.m_position.y - this.m_gameState.m_terrainManager.SampleFinalHeight(this.m_position + new FixedVector3D(0, 0, -this.m_radius)));
            if (this.m_height != h)
            {
                // BeforeMoveObject and AfterMoveObject bracket the height and bounds change for
                // registered objects, so the manager sees both the old and new extent.
                if (this.m_objectID != 0U)
                {
                    this.m_gameState.m_objectManager.BeforeMoveObject(this);
                }
                this.m_height = h;
                this.UpdateBounds();
                if (this.m_objectID != 0U)
                {
                    this.m_gameState.m_objectManager.AfterMoveObject(this);
                }
                if (this.m_parent != null && this.m_objectID != 0U)
                {
                    // Queues the parent for update, where PropData would queue the prop itself.
                    this.m_gameState.AddUpdatedObject(this.m_parent, true);
                }
            }
        }
    }

    public override void UpdateTerrain(bool removing)
    {
        // Uses the full radius, so the square is twice the radius wide, unlike PropData's
        // half-radius square; attached pillars are not skipped here.
        int extents = this.m_radius;
        TerrainManager terrainManager = this.m_gameState.m_terrainManager;
        FixedVector3D pos1 = new FixedVector3D(this.m_position.x - extents, this.m_position.y, this.m_position.z + extents);
        FixedVector3D pos2 = new FixedVector3D(this.m_position.x + extents, this.m_position.y, this.m_position.z + extents);
        FixedVector3D pos3 = new FixedVector3D(this.m_position.x + extents, this.m_position.y, this.m_position.z - extents);
        FixedVector3D pos4 = new FixedVector3D(this.m_position.x - extents, this.m_position.y, this.m_position.z - extents);
        terrainManager.ModifyTerrainWithQuad(pos1, pos2, pos3, pos4, 15, removing, false, false, false, 959);
    }

    public override bool Raycast(Vector3 origin, Vector3 direction, ref float closest)
    {
        // Pillars are never hit by a ray.
        return false;
    }

    /// <summary>
    /// Emits nothing and does not call the base, so pillars produce no particles.
    /// </summary>
    public override void EmitParticles(Vector3[] positions, ref int count, int density)
    {
    }
}
