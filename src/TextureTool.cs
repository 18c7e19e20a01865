/*
 * Paints one of four splat layers. Operate reads a block of packed alphamap texels around the
 * brush centre and unpacks each into four weights. It moves the chosen layer toward m_target with
 * ApplyBrush, rescales the others in Normalize, then repacks the texels and writes the block back.
 * Splat indices outside 0 to 3 are ignored.
 */
using UnityEngine;

public class TextureTool : EditTool {
    
    public TexturePreset m_texturesPreset;

    public float ApplyBrush(float height, float brushStrength) {
        if (m_target > height) {
            height += brushStrength;
            height = Mathf.Min(height, m_target);
        } else {
            height -= brushStrength;
            height = Mathf.Max(height, m_target);
        }
        return height;
    }

    /// <summary>
    /// Keeps the chosen layer's value and scales the other layers so all four sum to 1; for
    /// example, chosen 0.6 with others 0.2, 0.4 and 0.2 gives a ratio of 0.4/0.8 = 0.5, so the
    /// others become 0.1, 0.2 and 0.1.
    /// </summary>
    void Normalize(int splatIndex, float[] alphamap) {

        float val = alphamap[splatIndex];
        float total = 0;
        int len = alphamap.Length;
        for (int i = 0; i < len; i++) {
            if (i != splatIndex)
                total += alphamap[i];
        }

        //make sure we don't divide by 0
        if (total > 0.01f) {

            //multiply all the values by this to make them compelte 100% 
            float ratio = (1 - val) / total;

            //apply to all others
            for (int i = 0; i < len; i++) {
                if (i != splatIndex)
                    alphamap[i] *= ratio;
            }

        } else {
            // When the other layers are nearly empty, the chosen layer gets full weight instead,
            // so the cell still sums to 1.
            for (int i = 0; i < len; i++) {
                alphamap[i] = i == splatIndex ? 1 : 0;
            }
        }
    }

    public void Operate(Vector2 uv, int splatIndex) {
        if(splatIndex < 0 || splatIndex >= 4) {
            return;
        }
        int x = Mathf.FloorToInt(uv.x * (m_gameState.m_terrainManager.m_resolution - 1));
        int y = Mathf.FloorToInt(uv.y * (m_gameState.m_terrainManager.m_resolution - 1));
        // Size and remainder split the brush width as in the height tool; for example 5 gives 2
        // and 1.
        int size = Mathf.RoundToInt(m_size) / 2;
        int remainder = Mathf.RoundToInt(m_size) % 2;

        // 1. Select block in grid - CENTERED ON THE PAINT PIXEL
        int blockX = Mathf.Clamp(x - size, 0, m_gameState.m_terrainManager.m_resolution - 2);
        int blockY = Mathf.Clamp(y - size, 0, m_gameState.m_terrainManager.m_resolution - 2);
        int blockXEnd   = Mathf.Clamp(x + size + remainder, 0, m_gameState.m_terrainManager.m_resolution - 1);
        int blockYEnd   = Mathf.Clamp(y + size + remainder, 0, m_gameState.m_terrainManager.m_resolution - 1);

        int blockWidth  = blockXEnd - blockX;
        int blockHeight = blockYEnd - blockY;

        // 2. Read block
        uint[,] alphamaps = m_gameState.m_terrainManager.GetAlphamaps(blockX, blockY, blockWidth, blockHeight);

        float[] localMap = new float[4];


        // 3. Update block
        for (int y2 = 0; y2 < blockHeight; y2++) {
            for (int x2 = 0; x2 < blockWidth; x2++) {

                int dx = blockX + x2 - (x - size + remainder);
                int dy = blockY + y2 - (y - size + remainder);
                float str = m_brush.GetStrength(dx, dy);

                // Normalize the float[] value in to the correct range ([0,1]) and then upsample to 8bits
                localMap[0] = (float) ((alphamaps[y2, x2]      ) & 0x000000FF) * 0.003921569f;  // 1f / 255
                localMap[1] = (float) ((alphamaps[y2, x2] >>  8) & 0x000000FF) * 0.003921569f;
                localMap[2] = (float) ((alphamaps[y2, x2] >> 16) & 0x000000FF) * 0.003921569f;
                localMap[3] = (float) ((alphamaps[y2, x2] >> 24) & 0x000000FF) * 0.003921569f;

                // Only the chosen layer is moved by the brush; the other three change only through
                // Normalize.
                float value = ApplyBrush(localMap[splatIndex], str * m_strength);
                localMap[splatIndex] = value;

                Normalize(splatIndex, localMap);
                // downsample to 8 bits, convert back to 32 bit integer, then store ("upstore"?)
                alphamaps[y2, x2] = (uint)(localMap[0] * 255) |
                                    (uint)(localMap[1] * 255) <<  8 |
                                    (uint)(localMap[2] * 255) << 16 |
                                    (uint)(localMap[3] * 255) << 24;
            }
        }
        // 4. Set block back to splatmap
        m_gameState.m_terrainManager.SetAlphamaps(blockX, blockY, alphamaps);

    }
}
