/*
 * Wraps a Unity Terrain whose grid origin is (m_x, m_z). Callers write fixed-point height blocks
 * and packed RGBA splat weights in global grid coordinates. These are clipped to this terrain,
 * converted, and stored in the terrain data or in two textures. Height writes also rebuild a
 * half-resolution normal texture. The setters call Initialize lazily, while texture uploads and
 * heightmap LOD refresh wait for LateUpdate. Readers convert back to signed heights around a
 * mid-level zero.
 */
using UnityEngine;
using System.Reflection;

public class TerrainController : MonoBehaviour {
	public int m_x;
	public int m_z;
	public int m_width;
	public int m_length;
	[System.NonSerialized]
	private Texture2D m_controlTexture;
	[System.NonSerialized]
	private Texture2D m_normalTexture;
	[System.NonSerialized]
	private Terrain m_terrain;
	private bool m_flushHeights;
	private bool m_flushHeights2;
	private bool m_flushAlphas;
	private bool m_flushNormals;

	public void Initialize() {
		if(m_terrain == null) {
			m_terrain = GetComponent<Terrain>();
		}
		// These fields are not serialized, so both textures are recreated whenever either is
		// missing.
		if(m_controlTexture == null || m_normalTexture == null) {
			// The control texture has one texel per heightmap cell (width-1 by length-1), and the
			// normal texture has one per 2x2 cells. Both are installed as the terrain's two splat
			// prototypes.
			m_controlTexture = new Texture2D(m_width - 1, m_length - 1, TextureFormat.RGBA32, false, true);
			m_controlTexture.wrapMode = TextureWrapMode.Clamp;
			m_normalTexture = new Texture2D((m_width - 1) >> 1, (m_length - 1) >> 1, TextureFormat.RGBA32, false, true);
			m_normalTexture.wrapMode = TextureWrapMode.Clamp;
			SplatPrototype[] splat = new SplatPrototype[2];
			splat[0] = new SplatPrototype();
			splat[0].texture = m_controlTexture;
			splat[0].tileSize = new Vector2(32.0f, 32.0f);
			splat[0].tileOffset = new Vector2(0.0f, 0.0f);
			splat[1] = new SplatPrototype();
			splat[1].texture = m_normalTexture;
			splat[1].tileSize = new Vector2(32.0f, 32.0f);
			splat[1].tileOffset = new Vector2(0.0f, 0.0f);
			m_terrain.terrainData.splatPrototypes = splat;
		}
	}

	public void SetAlphamaps(int x, int z, uint[,] alphas) {
		if(m_terrain == null) {
			Initialize();
		}
		x -= m_x;
		z -= m_z;
		int length = alphas.GetLength(1);
		int width = alphas.GetLength(0);
		// Blocks entirely outside this terrain are ignored. Alphas is indexed [z, x].
		if(x < (m_width - 1) && z < (m_length - 1) && (x + length) > 0 && (z + width) > 0) {
			int minX = Mathf.Max(x, 0);
			int minZ = Mathf.Max(z, 0);
			int maxX = Mathf.Min(x + length - 1, m_width - 2);
			int maxZ = Mathf.Min(z + width - 1, m_length - 2);
			for(int i = minZ; i <= maxZ; i++) {
				for(int j = minX; j <= maxX; j++) {
					uint pixel = alphas[i - z, j - x];
					// Each uint packs RGBA with red in the low byte. For example, 0xFF0000FF gives
					// red 1, green 0, blue 0 and alpha 1.
					m_controlTexture.SetPixel(j, i, new Color((pixel & 0x000000ff) * (1.0f / 255.0f), ((pixel & 0x0000ff00) >> 8) * (1.0f / 255.0f), ((pixel & 0x00ff0000) >> 16) * (1.0f / 255.0f), ((pixel & 0xff000000) >> 24) * (1.0f / 255.0f)));
				}
			}
			// The GPU upload is deferred to LateUpdate.
			m_flushAlphas = true;
		}
	}

	public void SetHeights(int x, int z, int[,] heights, bool delayed) {
		if(m_terrain == null) {
			Initialize();
		}
		x -= m_x;
		z -= m_z;
		int width = heights.GetLength(0);
		int length = heights.GetLength(1);
		if(x < m_width && z < m_length && (x + length) > 0 && (z + width) > 0) {
			int minX = Mathf.Max(x, 0);
			int minZ = Mathf.Max(z, 0);
			int maxX = Mathf.Min(x + length - 1, m_width - 1);
			int maxZ = Mathf.Min(z + width - 1, m_length - 1);
			float[,] heightMap = new float[maxZ - minZ + 1, maxX - minX + 1];
			// Input heights carry 10 fractional bits. Dividing by heightmapScale.y turns world
			// height into the terrain's 0..1 fraction.
			float scaleY = (1.0f / (1 << 10)) / m_terrain.terrainData.heightmapScale.y;
			for(int i = minZ; i <= maxZ; i++) {
				for(int j = minX; j <= maxX; j++) {
					// Take the absolute value and remove a 1<<22 offset, then add 0.5 so zero
					// lands mid-range. For example, 4194304+1024 becomes 1024, which is 1.0 world
					// unit, stored as 1/heightmapScale.y + 0.5.
					int height = Mathf.Abs(heights[i - z, j - x]) - (1 << 22);
					heightMap[i - minZ, j - minX] = height * scaleY + 0.5f;
				}
			}
			// Uses the non-public TerrainData.SetHeightsDelayLOD via reflection.
			// ApplyDelayedHeightmapModification later completes the LOD update.
			MethodInfo setHeightsDelayLOD = m_terrain.terrainData.GetType().GetMethod("SetHeightsDelayLOD", BindingFlags.NonPublic | BindingFlags.Instance);
			setHeightsDelayLOD.Invoke(m_terrain.terrainData, new object[] {
				minX,
				minZ,
				heightMap
			});
			// With delayed set, nothing is scheduled here, and the caller must call
			// ApplyDelayedHeightmapModification itself.
			if(!delayed) {
				m_flushHeights = true;
			}
			// Each normal texel reads a 2x2 block at (2i-z, 2j-x) through +1, and these bounds
			// keep that block inside the input. For example, x=0 and length 5 give j from 0 to
			// (3>>1)=1, reading columns 0..3.
			minX = Mathf.Max((x + 1) >> 1, 0);
			minZ = Mathf.Max((z + 1) >> 1, 0);
			maxX = Mathf.Min((x + length - 2) >> 1, (m_width - 1) >> 1);
			maxZ = Mathf.Min((z + width - 2) >> 1, (m_length - 1) >> 1);
			for(int i = minZ; i <= maxZ; i++) {
				for(int j = minX; j <= maxX; j++) {
					int height00 = Mathf.Abs(heights[(i << 1) - z + 0, (j << 1) - x + 0]);
					int height10 = Mathf.Abs(heights[(i << 1) - z + 0, (j << 1) - x + 1]);
					int height01 = Mathf.Abs(heights[(i << 1) - z + 1, (j << 1) - x + 0]);
					int height11 = Mathf.Abs(heights[(i << 1) - z + 1, (j << 1) - x + 1]);
					// Slopes are the first column minus the second and the first row minus the
					// second, scaled by 1/8192 with y fixed at 1. The 1<<22 offset cancels in
					// these differences. The result is normalized and mapped from -1..1 to 0..1
					// colour.
					Vector3 normal = new Vector3((height00 + height01 - height10 - height11) * (1.0f / (1 << 13)), 1.0f, (height00 + height10 - height01 - height11) * (1.0f / (1 << 13)));
					normal.Normalize();
					m_normalTexture.SetPixel(j, i, new Color(normal.x * 0.5f + 0.5f, normal.y * 0.5f + 0.5f, normal.z * 0.5f + 0.5f));
				}
			}
			m_flushNormals = true;
		}
	}

	public void ApplyDelayedHeightmapModification() {
		// Calls Terrain's non-public ApplyDelayedHeightmapModification via reflection, then Flush.
		MethodInfo applyDelayedHeightmapModification = m_terrain.GetType().GetMethod("ApplyDelayedHeightmapModification", BindingFlags.NonPublic | BindingFlags.Instance);
		applyDelayedHeightmapModification.Invoke(m_terrain, new object[] {});
		m_terrain.Flush();
	}

	public float SampleHeight(Vector3 worldPosition) {
		// Adds the terrain's y position to give a world-space height.
		return m_terrain.SampleHeight(worldPosition) + m_terrain.transform.position.y;
	}

	public void GetHeights(int x, int z, float[,] heights) {
		if(m_terrain == null) {
			Initialize();
		}
		x -= m_x;
		z -= m_z;
		int width = heights.GetLength(0);
		int length = heights.GetLength(1);
		if(x < m_width && z < m_length && (x + length) > 0 && (z + width) > 0) {
			int minX = Mathf.Max(x, 0);
			int minZ = Mathf.Max(z, 0);
			int maxX = Mathf.Min(x + length - 1, m_width - 1);
			int maxZ = Mathf.Min(z + width - 1, m_length - 1);
			float[,] heightMap = m_terrain.terrainData.GetHeights(minX, minZ, maxX - minX + 1, maxZ - minZ + 1);
			float scaleY = m_terrain.terrainData.heightmapScale.y;
			for(int i = minZ; i <= maxZ; i++) {
				for(int j = minX; j <= maxX; j++) {
					// Reverses SetHeights: subtracts the 0.5 midpoint and multiplies by
					// heightmapScale.y. Entries outside this terrain are left untouched.
					heights[i - z, j - x] = (heightMap[i - minZ, j - minX] - 0.5f) * scaleY;
				}
			}
		}
	}

	public void GetHeights(int x, int z, int[,] heights) {
		if(m_terrain == null) {
			Initialize();
		}
		x -= m_x;
		z -= m_z;
		int width = heights.GetLength(0);
		int length = heights.GetLength(1);
		if(x < m_width && z < m_length && (x + length) > 0 && (z + width) > 0) {
			int minX = Mathf.Max(x, 0);
			int minZ = Mathf.Max(z, 0);
			int maxX = Mathf.Min(x + length - 1, m_width - 1);
			int maxZ = Mathf.Min(z + width - 1, m_length - 1);
			float[,] heightMap = m_terrain.terrainData.GetHeights(minX, minZ, maxX - minX + 1, maxZ - minZ + 1);
			float scaleY = m_terrain.terrainData.heightmapScale.y;
			for(int i = minZ; i <= maxZ; i++) {
				for(int j = minX; j <= maxX; j++) {
					// Same mapping as the float overload, then converted with
					// FixedMath.FloatToFixed.
					heights[i - z, j - x] = FixedMath.FloatToFixed((heightMap[i - minZ, j - minX] - 0.5f) * scaleY);
				}
			}
		}
	}

	public float GetHeight(int x, int z) {
		x -= m_x;
		z -= m_z;
		// Coordinates are taken relative to this terrain and are not clipped. The mid-level offset
		// is removed as in GetHeights.
		return m_terrain.terrainData.GetHeight(x, z) - 0.5f * m_terrain.terrainData.heightmapScale.y;
	}

	private void Update() {
		if(m_controlTexture == null) return;
		// Applied each frame once Initialize has created the textures.
		m_terrain.basemapDistance = 20000.0f;
	}

	void OnBecameVisible() {
	}

	void OnBecameInvisible() {
	}

	private void LateUpdate() {
		if(m_flushAlphas) {
			m_controlTexture.Apply();
			m_flushAlphas = false;
		}
		if(m_flushNormals) {
			m_normalTexture.Apply();
			m_flushNormals = false;
		}
		// Heights flagged this frame are copied to the second flag below and applied one
		// LateUpdate later. This check comes first so the refresh always lags by one frame.
		if(m_flushHeights2) {
			ApplyDelayedHeightmapModification();
			m_flushHeights2 = false;
		}
		if(m_flushHeights) {
			m_flushHeights2 = true;
			m_flushHeights = false;
		}
	}
}
