/*
 * Builds one combined mesh from up to 2048 road entries and keeps each road's colors in a two-row
 * texture that the material reads as _MaskedColors. GenerateMesh makes two passes. The first
 * totals sizes through CalculateLODsize. The second fills the buffers through GenerateLODdata and
 * writes road i's overlay-or-dataview color to row 0 and its light color to row 1 of column i.
 * UpdateRoad rewrites a single road's column, and UpdateColors uploads the pending pixel changes.
 * OnDestroy destroys the mesh, material copy and texture this component created.
 */
using UnityEngine;

public class RoadLOD : MonoBehaviour
{
    /// <summary>
    /// Road entries drawn by this mesh; entry i owns column i of the color texture.
    /// </summary>
    [System.NonSerialized] public RoadBaseData[] m_roads;
    [System.NonSerialized] public bool m_meshModified;
    [System.NonSerialized] public bool m_colorsModified;
    [System.NonSerialized] public bool m_castShadows;
    [System.NonSerialized] private Vector3[] m_vertices;
    [System.NonSerialized] private Vector3[] m_normals;
    [System.NonSerialized] private Vector2[] m_uvs;
    [System.NonSerialized] private Vector2[] m_uvs1;
    [System.NonSerialized] private int[] m_triangles;
    [System.NonSerialized] private Mesh m_mesh;
    [System.NonSerialized] private Material m_material;
    [System.NonSerialized] private Texture2D m_colorTexture;

    private void OnDestroy()
    {
        m_roads = null;
        m_vertices = null;
        m_normals = null;
        m_uvs = null;
        m_uvs1 = null;
        m_triangles = null;
        if (m_mesh != null)
        {
            Destroy(m_mesh);
            m_mesh = null;
        }
        if (m_material != null)
        {
            Destroy(m_material);
            m_material = null;
        }
        if (m_colorTexture != null)
        {
            Destroy(m_colorTexture);
            m_colorTexture = null;
        }
    }

    public void GenerateMesh()
    {
        MeshFilter meshFilter = GetComponent<MeshFilter>();
        Transform transform = GetComponent<Transform>();

        // With no roads, the shared mesh is emptied in place rather than destroyed, and the
        // texture and material are left as they are.
        if (m_roads == null || m_roads.Length == 0)
        {
            if (meshFilter.sharedMesh != null)
            {
                meshFilter.sharedMesh.Clear();
            }
            return;
        }

        Mesh mesh = meshFilter.sharedMesh;
        // A mesh is created only when the filter has none. It is kept in m_mesh so OnDestroy can
        // release it, and any earlier one it held is destroyed first.
        if (mesh == null)
        {
            mesh = new Mesh();
            if (m_mesh != null)
                Destroy(m_mesh);
            m_mesh = mesh;
            meshFilter.sharedMesh = mesh;
        }

        // At most 2048 roads are drawn, which matches the widest texture chosen below.
        int newCount = Mathf.Min(2048, m_roads.Length);

        // Width is the smallest power of two from 32 to 2048 that holds newCount columns. For
        // example, 100 roads gives 128 and 30 roads gives 32.
        int newTextureSize = 32;
        if (newCount > 1024)
        {
            newTextureSize = 2048;
        }
        else if (newCount > 512)
        {
            newTextureSize = 1024;
        }
        else if (newCount > 256)
        {
            newTextureSize = 512;
        }
        else if (newCount > 128)
        {
            newTextureSize = 256;
        }
        else if (newCount > 64)
        {
            newTextureSize = 128;
        }
        else if (newCount > 32)
        {
            newTextureSize = 64;
        }

        if (m_colorTexture == null)
        {
            m_colorTexture = new Texture2D(newTextureSize, 2, TextureFormat.ARGB32, false, false);
        }
        else if (m_colorTexture.width != newTextureSize)
        {
            m_colorTexture.Resize(newTextureSize, 2);
        }

        // The renderer's material is copied once, so setting _MaskedColors changes only this
        // renderer's copy.
        if (m_material == null)
        {
            m_material = Instantiate(GetComponent<Renderer>().sharedMaterial) as Material;
            GetComponent<Renderer>().sharedMaterial = m_material;
            m_material.SetTexture("_MaskedColors", m_colorTexture);
        }

        m_castShadows = false;
        int newVCount = 0;
        int newTCount = 0;
        // This pass only totals vertex and triangle counts to size the buffers. If the running
        // vertex total passes 65000, that road's counts are undone and it and every later road are
        // left out. Shadows are cast only when an included road reported a traffic light or sign.
        for (int i = 0; i < newCount; i++)
        {
            int prevVCount = newVCount;
            int prevTCount = newTCount;
            bool wasTrafficLight, wasTrafficSign;
            m_roads[i].CalculateLODsize(ref newVCount, ref newTCount, out wasTrafficLight, out wasTrafficSign);
            if (newVCount > 65000)
            {
                newVCount = prevVCount;
                newTCount = prevTCount;
                break;
            }
            else
            {
                if (wasTrafficLight || wasTrafficSign)
                {
                    m_castShadows = true;
                }
            }
        }

        if (m_vertices == null || m_vertices.Length != newVCount)
        {
            m_vertices = new Vector3[newVCount];
            m_normals = new Vector3[newVCount];
            m_uvs = new Vector2[newVCount];
            m_uvs1 = new Vector2[newVCount];
        }

        if (m_triangles == null || m_triangles.Length != newTCount)
        {
            m_triangles = new int[newTCount];
        }

        // The counting is rerun in the same order, so it stops at the same road as the first pass
        // and writes stay within the arrays sized above.
        newVCount = 0;
        newTCount = 0;
        int index = 0;
        int index2 = 0;
        for (int i = 0; i < newCount; i++)
        {
            bool wasTrafficLight, wasTrafficSign;
            m_roads[i].CalculateLODsize(ref newVCount, ref newTCount, out wasTrafficLight, out wasTrafficSign);
            if (newVCount > 65000)
            {
                break;
            }
            // This is the centre of texel column i in the 0..1 range. For example, road 3 with
            // width 64 gives 3.5/64 ≈ 0.0547.
            float textureOffset = (i + 0.5f) / newTextureSize;
            m_roads[i].GenerateLODdata(m_vertices, m_normals, m_uvs, m_uvs1, m_triangles, transform.worldToLocalMatrix, textureOffset, ref index, ref index2);

            // The overlay color is used when its alpha is above 0.01; otherwise the dataview color
            // is used.
            Color color1 = m_roads[i].m_overlayColor.a > 0.01f ? m_roads[i].m_overlayColor : (Color)m_roads[i].m_dataviewColor;
            Color color2 = m_roads[i].GetLightColor();

            // Pixels written here reach the GPU only when UpdateColors calls Apply.
            m_colorTexture.SetPixel(i, 0, color1);
            m_colorTexture.SetPixel(i, 1, color2);
        }

        mesh.Clear();
        mesh.vertices = m_vertices;
        mesh.normals = m_normals;
        mesh.uv = m_uvs;
        mesh.uv1 = m_uvs1;
        mesh.triangles = m_triangles;

        // Buffers are dropped once copied into the mesh, so the next call allocates fresh ones.
        m_vertices = null;
        m_normals = null;
        m_uvs = null;
        m_uvs1 = null;
        m_triangles = null;

        GetComponent<Renderer>().castShadows = m_castShadows;
    }

    public void UpdateRoad(RoadBaseData road)
    {
        // Roads are skipped before any texture exists or when their index is beyond the texture
        // width. Changes show only after UpdateColors.
        if (m_colorTexture == null || road.m_lod2RoadIndex >= m_colorTexture.width)
            return;

        Color color1 = road.m_overlayColor.a > 0.01f ? road.m_overlayColor : (Color)road.m_dataviewColor;
        Color color2 = road.GetLightColor();

        int index = road.m_lod2RoadIndex;
        m_colorTexture.SetPixel(index, 0, color1);
        m_colorTexture.SetPixel(index, 1, color2);
    }

    public void UpdateColors()
    {
        if (m_colorTexture == null)
            return;
        // Uploads every SetPixel change from GenerateMesh and UpdateRoad at once, so many road
        // updates can share one upload.
        m_colorTexture.Apply();
    }
}
