// Stand-in for the engine's TerrainData: a heightmap (normalised heights, rows along z), its size
// in the world, and the detail, tree and splat prototypes and detail layers, kept.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class TerrainData : Object
	{
		private int m_heightmapResolution = 33;
		private float[,] m_heights = new float[33, 33];
		private Vector3 m_size = new Vector3(1000f, 600f, 1000f);
		private int m_baseMapResolution = 1024;
		private int m_alphamapResolution = 512;
		private int m_detailResolution = 1024;
		private int m_detailResolutionPerPatch = 8;
		private readonly Dictionary<int, int[,]> m_detailLayers = new Dictionary<int, int[,]>();
		private DetailPrototype[] m_detailPrototypes = new DetailPrototype[0];
		private TreePrototype[] m_treePrototypes = new TreePrototype[0];
		private SplatPrototype[] m_splatPrototypes = new SplatPrototype[0];

		public TerrainData()
		{
		}

		/// <summary>Rounded up to 2^n + 1, as the engine's; the heights are cleared.</summary>
		public int heightmapResolution
		{
			get { return m_heightmapResolution; }
			set
			{
				int n = 1;
				while (n + 1 < value && n < 4096)
					n <<= 1;
				m_heightmapResolution = n + 1;
				m_heights = new float[m_heightmapResolution, m_heightmapResolution];
			}
		}

		public Vector3 size
		{
			get { return m_size; }
			set { m_size = value; }
		}

		/// <summary>The world size of one heightmap cell, and the height of 1.0.</summary>
		public Vector3 heightmapScale
		{
			get
			{
				int cells = m_heightmapResolution - 1;
				return new Vector3(m_size.x / cells, m_size.y, m_size.z / cells);
			}
		}

		public int baseMapResolution { get { return m_baseMapResolution; } set { m_baseMapResolution = value; } }
		public int alphamapResolution { get { return m_alphamapResolution; } set { m_alphamapResolution = value; } }

		public int detailResolution
		{
			get { return m_detailResolution; }
		}

		public void SetDetailResolution(int detailResolution, int resolutionPerPatch)
		{
			m_detailResolution = Math.Max(detailResolution, 0);
			m_detailResolutionPerPatch = Math.Max(resolutionPerPatch, 1);
			m_detailLayers.Clear();
		}

		/// <summary>Density per detail cell of one detail prototype, map[y, x].</summary>
		public void SetDetailLayer(int xBase, int yBase, int layer, int[,] details)
		{
			int[,] map;
			if (!m_detailLayers.TryGetValue(layer, out map))
			{
				map = new int[m_detailResolution, m_detailResolution];
				m_detailLayers[layer] = map;
			}
			for (int y = 0; y < details.GetLength(0); y++)
				for (int x = 0; x < details.GetLength(1); x++)
					if (yBase + y < m_detailResolution && xBase + x < m_detailResolution && yBase + y >= 0 && xBase + x >= 0)
						map[yBase + y, xBase + x] = details[y, x];
		}

		public DetailPrototype[] detailPrototypes
		{
			get { return (DetailPrototype[])m_detailPrototypes.Clone(); }
			set { m_detailPrototypes = value == null ? new DetailPrototype[0] : (DetailPrototype[])value.Clone(); }
		}

		public TreePrototype[] treePrototypes
		{
			get { return (TreePrototype[])m_treePrototypes.Clone(); }
			set { m_treePrototypes = value == null ? new TreePrototype[0] : (TreePrototype[])value.Clone(); }
		}

		public SplatPrototype[] splatPrototypes
		{
			get { return (SplatPrototype[])m_splatPrototypes.Clone(); }
			set { m_splatPrototypes = value == null ? new SplatPrototype[0] : (SplatPrototype[])value.Clone(); }
		}

		/// <summary>Drops the detail layers of prototypes that are gone.</summary>
		public void RefreshPrototypes()
		{
			foreach (int layer in new List<int>(m_detailLayers.Keys))
			{
				if (layer >= m_detailPrototypes.Length)
					m_detailLayers.Remove(layer);
			}
		}

		/// <summary>Normalised heights, heights[y, x] for x from xBase, y (along z) from yBase.</summary>
		public float[,] GetHeights(int xBase, int yBase, int width, int height)
		{
			if (xBase < 0 || yBase < 0 || width < 0 || height < 0 || xBase + width > m_heightmapResolution || yBase + height > m_heightmapResolution)
				throw new ArgumentException("Trying to access out-of-bounds terrain height information.");
			float[,] result = new float[height, width];
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
					result[y, x] = m_heights[yBase + y, xBase + x];
			return result;
		}

		/// <summary>The engine's non-public setter that skips the LOD rebuild (the game calls it
		/// by reflection); here heights are stored the same way, clamped to 0..1.</summary>
		internal void SetHeightsDelayLOD(int xBase, int yBase, float[,] heights)
		{
			int h = heights.GetLength(0), w = heights.GetLength(1);
			if (xBase < 0 || yBase < 0 || xBase + w > m_heightmapResolution || yBase + h > m_heightmapResolution)
				throw new ArgumentException("X or Y base out of bounds. Setting up to " + (xBase + w) + "x" + (yBase + h) + " while map size is " + m_heightmapResolution + "x" + m_heightmapResolution);
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
					m_heights[yBase + y, xBase + x] = Mathf.Clamp01(heights[y, x]);
		}

		/// <summary>The height at a heightmap sample, in world units above the terrain.</summary>
		public float GetHeight(int x, int y)
		{
			x = Mathf.Clamp(x, 0, m_heightmapResolution - 1);
			y = Mathf.Clamp(y, 0, m_heightmapResolution - 1);
			return m_heights[y, x] * m_size.y;
		}

		/// <summary>The height at a point given in heightmap cells (fractions allowed), on the two
		/// triangles of its cell.</summary>
		internal float InterpolatedHeight(float fx, float fz)
		{
			int last = m_heightmapResolution - 1;
			fx = Mathf.Clamp(fx, 0f, last);
			fz = Mathf.Clamp(fz, 0f, last);
			int x0 = Math.Min((int)fx, last - 1), z0 = Math.Min((int)fz, last - 1);
			float tx = fx - x0, tz = fz - z0;
			float h00 = m_heights[z0, x0], h10 = m_heights[z0, x0 + 1], h01 = m_heights[z0 + 1, x0], h11 = m_heights[z0 + 1, x0 + 1];
			float h = tx > tz
				? h00 + (h10 - h00) * tx + (h11 - h10) * tz
				: h00 + (h11 - h01) * tx + (h01 - h00) * tz;
			return h * m_size.y;
		}

		internal override Object CloneAsset()
		{
			TerrainData copy = (TerrainData)base.CloneAsset();
			copy.m_heights = (float[,])m_heights.Clone();
			return copy;
		}
	}
}
