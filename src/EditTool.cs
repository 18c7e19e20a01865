/*
 * Holds the settings shared by the edit tools: brush, size, strength, target value, tool kind and
 * game state.
 */
using UnityEngine;

public abstract class EditTool {

    public enum Type {
        Height,
        RaiseLower = Height,
        Flatten,
        Smooth,
        Texture,
        Tree,
        
        Max
    };

    public GameState m_gameState;
    public int m_size;
    public float m_strength;
    public float m_target;
    public TerrainBrush m_brush;
    public EditTool.Type m_tool;

}
