/*
 * Edits the heightmap under a brush. Operate maps a normalized position to grid cells and reads
 * the block around that point. It passes each cell through ApplyBrush with the brush falloff times
 * m_strength, then writes the block back with a delayed set. ApplyBrush adds for Height, moves
 * toward m_target for Flatten, and blends toward the Smooth neighbour average.
 */
using UnityEngine;

public class HeightmapTool : EditTool
{
    private delegate float FloatEvaluator (float f);
    private delegate int IntEvaluator (float f);

    /// <summary>
    /// The centre and the four edge neighbours weigh 1 and the four diagonals weigh 0.75, so the
    /// weights sum to 8 and dividing by 8 gives a weighted mean.
    /// </summary>
    private float Smooth (int x, int y) {
        float val = 0;

        val += m_gameState.m_terrainManager.GetHeight(x, y);

        val += m_gameState.m_terrainManager.GetHeight(x + 1, y);
        val += m_gameState.m_terrainManager.GetHeight(x - 1, y);
        val += m_gameState.m_terrainManager.GetHeight(x + 1, y + 1) * 0.75f;
        val += m_gameState.m_terrainManager.GetHeight(x - 1, y + 1) * 0.75f;
        val += m_gameState.m_terrainManager.GetHeight(x + 1, y - 1) * 0.75f;
        val += m_gameState.m_terrainManager.GetHeight(x - 1, y - 1) * 0.75f;
        val += m_gameState.m_terrainManager.GetHeight(x, y + 1);
        val += m_gameState.m_terrainManager.GetHeight(x, y - 1);

        val /= 8;
        return val;
    }

    private float ApplyBrush (float height, float brushStrength, int x, int y) {
        if (m_tool == EditTool.Type.Height) {
            return height + brushStrength;

        } else if (m_tool == EditTool.Type.Flatten) {

            // Moves toward m_target by the strength and stops there, so a strong brush never
            // overshoots; for example height 0.2, target 0.5 and strength 0.4 give 0.5.
            if (m_target > height) {
                height += brushStrength;
                height = Mathf.Min(height, m_target);
            } else {
                height -= brushStrength;
                height = Mathf.Max(height, m_target);
            }
            return height;

        } else if (m_tool == EditTool.Type.Smooth) {
            return Mathf.Lerp(height, Smooth(x, y), brushStrength);
        }

        return height;
    }

    public void Operate (Vector2 xy, int index) {

        //Ceil if an edit size is even, otherwise round. This prevents weird off-by-ones
        IntEvaluator evalCeil = new IntEvaluator(Mathf.CeilToInt);
        IntEvaluator evalRound = new IntEvaluator(Mathf.RoundToInt);
        IntEvaluator calcXY = (m_size % 2 == 0) ? evalCeil : evalRound;

        int x = calcXY(xy.x * m_gameState.m_terrainManager.m_resolution);
        int y = calcXY(xy.y * m_gameState.m_terrainManager.m_resolution);

        // For m_size 5, size 2 and remainder 1 span x-2 up to x+3 exclusive, which is five cells;
        // for m_size 4 the span is x-2 up to x+2, four cells.
        int size = m_size / 2;
        int remainder = m_size % 2;

        // 1. Select block in grid - CENTERED ON THE PAINT PIXEL
        int blockX = Mathf.Clamp(x - size, 0, m_gameState.m_terrainManager.m_resolution - 1);
        int blockY = Mathf.Clamp(y - size, 0, m_gameState.m_terrainManager.m_resolution - 1);
        int blockXEnd = Mathf.Clamp(x + size + remainder, 0, m_gameState.m_terrainManager.m_resolution);
        int blockYEnd = Mathf.Clamp(y + size + remainder, 0, m_gameState.m_terrainManager.m_resolution);

        int blockWidth = blockXEnd - blockX;
        int blockHeight = blockYEnd - blockY;

        // 2. Read block
        float[,] heights = m_gameState.m_terrainManager.GetHeights(blockX, blockY, blockWidth, blockHeight);

        // 3. Update block
        for (int y2 = 0; y2 < blockHeight; y2++) {
            for (int x2 = 0; x2 < blockWidth; x2++) {

                // Brush offsets are measured from the unclamped block start, so clipping at the
                // map edge keeps the brush pattern aligned instead of shifting it.
                int dx = blockX + x2 - (x - size);
                int dy = blockY + y2 - (y - size);
                float str = m_brush.GetStrength(dx, dy);

                float height = heights[y2, x2];
                height = ApplyBrush(height, str * m_strength, x2 + blockX, y2 + blockY);

                heights[y2, x2] = height;
            }
        }

        // 4. Set block back to heightmap
        m_gameState.m_terrainManager.SetHeightsDelayed(blockX, blockY, heights);
    }
}
