/*
 * Places or removes tree objects around a point. Operate either deletes every tree within m_size
 * of the point, places one tree exactly there, or scatters random trees in a disc. Each new tree
 * is kept only if CheckCollisions accepts it. An accepted tree is added to the object manager,
 * applied to the terrain and given a map object.
 */
using UnityEngine;

public class TreeTool : EditTool {

    public bool m_singleTree;
    public bool m_clearSelectedOnly;
    public float m_spacing;
    public bool m_clear;

    /// <summary>
    /// Rejects a tree whose footprint passes fixed world limits on x or z, whose height is below a
    /// lower limit, or whose ground is too steep. It also rejects the tree if any object returned
    /// for it overlaps.
    /// </summary>
    bool CheckCollisions(TreeData tree) {

        if (tree.m_position.x - tree.m_radius < -4194304) {
            return false;
        }
        if (tree.m_position.z - tree.m_radius < -4194304) {
            return false;
        }
        if (tree.m_position.x + tree.m_radius > 4194304) {
            return false;
        }
        if (tree.m_position.z + tree.m_radius > 4194304) {
            return false;
        }

        if (tree.m_position.y < -9216)
        {
            return false;
        }

        Vector3 normal = m_gameState.m_terrainManager.CalculateNormal(tree.m_position);
        if (normal.y < 0.8f) {//about 37 degrees max cliff slope
            return false;
        }

        bool isValid = true;
        ObjectData objects = m_gameState.m_objectManager.GetObjects(tree);
        // The returned objects form a list linked through m_tempNext. Each link is cleared as it
        // is walked, and the walk continues after a hit so that every link gets cleared.
        while (objects != null) {
            ObjectData nextPiece = objects.m_tempNext;
            objects.m_tempNext = null;
            FixedBounds3D bounds = new FixedBounds3D();

            if (objects.OverlapObject(tree, ref bounds)) {
                isValid = false;
            }
            objects = nextPiece;
        }
        return isValid;
    }

    public void Operate(Vector3 pos, PlaceableObject prefab) {

        int count = 0;

        // One seed drawn per call is shared by reference across every GetVariation call made
        // during this call.
        ulong seed = FixedMath.CalculateSeed(Random.Range(0, 32768));
        if (this.m_clear) {

            FixedBounds3D bounds;
            bounds.minX = FixedMath.FloatToFixed(pos.x - m_size);
            bounds.minY = -10485760;
            bounds.minZ = FixedMath.FloatToFixed(pos.z - m_size);
            bounds.maxX = FixedMath.FloatToFixed(pos.x + m_size);
            bounds.maxY = 10485760;
            bounds.maxZ = FixedMath.FloatToFixed(pos.z + m_size);
            ObjectData objects = m_gameState.m_objectManager.GetProps(bounds);
            while (objects != null) {
                ObjectData nextPiece = objects.m_tempNext;
                objects.m_tempNext = null;
                if (objects is TreeData) {
                    // Props inside the square bounds are narrowed to a circle of radius m_size by
                    // comparing squared distances.
                    if (Vector3.SqrMagnitude((Vector3)((TreeData)objects).m_position - pos) < (float)(m_size * m_size)) {
                        m_gameState.m_objectManager.RemoveObject(objects);
                        objects.UpdateTerrain(true);
                        objects.DestroyMapObject();
                    }
                }
                objects = nextPiece;
            }
        }
        else if (this.m_singleTree) {

            TreeData treeData = (TreeData)prefab.GetVariation(ref seed).CreatePlacementData();
            treeData.m_gameState = this.m_gameState;
            treeData.m_position = (FixedVector3D)pos;
            treeData.m_visible = true;
            treeData.m_optional = true;
            treeData.UpdatePosition();
            treeData.UpdateBounds();
            if (this.CheckCollisions(treeData)) {
                this.m_gameState.m_objectManager.AddObject(treeData);
                treeData.UpdateTerrain(false);
                treeData.CreateMapObject(true);
                count++;
            }
        }
        else {

            Vector3 size = Vector3.one;
            size.y = 0;
            // The xz magnitude of size is about 1.414, so m_size 8 with m_spacing 2 gives magn of
            // about 5.66 and objmax of about 16; the clamp caps any brush at 100.
            float magn = m_size / (size.magnitude * m_spacing * 0.5f);
            int objmax = (int)(magn * magn * 0.5f);
            objmax = Mathf.Clamp(objmax, 0, 100);

            for (int i = 1; i < objmax && count < objmax; i++) {
                // Candidates are drawn from a disc of radius m_size around pos with y set to 0.
                // Rejected candidates still use up loop steps but do not add to count.
                Vector2 circle = Random.insideUnitCircle * (float)m_size;
                Vector3 vector3 = new Vector3(pos.x + circle.x, 0f, pos.z + circle.y);
                TreeData treeData2 = (TreeData)prefab.GetVariation(ref seed).CreatePlacementData();
                treeData2.m_gameState = this.m_gameState;
                treeData2.m_position = (FixedVector3D)vector3;
                treeData2.m_visible = true;
                treeData2.m_optional = true;
                treeData2.UpdatePosition();
                treeData2.UpdateBounds();
                if (this.CheckCollisions(treeData2)) {
                    this.m_gameState.m_objectManager.AddObject(treeData2);
                    treeData2.UpdateTerrain(false);
                    treeData2.CreateMapObject(true);
                    count++;
                }
            }
        }
    }
}
