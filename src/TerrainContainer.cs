using System;
using UnityEngine;

public class TerrainContainer : Singleton<TerrainContainer>
{

    // The tiles in the grid of this terrain
    [NonSerialized]
    public TerrainController[] m_terrains;
    // height map combined from each terrain
    [NonSerialized]
    public Texture2D m_terrainHeightMap;
    // top-down offset in tiles
    [NonSerialized]
    public int m_tileOffset;

    // edge mesh data
    [NonSerialized]
    public Mesh[] m_edgeMeshes;
    [NonSerialized]
    public Vector3[] m_edgeVertices;
    [NonSerialized]
    public Vector3[] m_edgeNormals;
    [NonSerialized]
    public Vector2[] m_edgeUVs;
    [NonSerialized]
    public int[] m_edgeTriangles;

    [NonSerialized]
    public int[,] m_baseHeights;
    [NonSerialized]
    public int[,] m_finalHeights;
    [NonSerialized]
    public uint[,] m_baseAlphas;

}
