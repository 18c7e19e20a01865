// Stand-in for the engine's Terrain: a heightmap tile in the world (its TerrainData placed at
// its transform's position); heights are sampled for real, nothing is drawn.
namespace UnityEngine
{
	public class Terrain : MonoBehaviour
	{
		private TerrainData m_terrainData;
		private float m_heightmapPixelError = 5f;
		private float m_basemapDistance = 1000f;
		private float m_treeBillboardDistance = 50f;
		private float m_treeCrossFadeLength = 5f;
		private int m_treeMaximumFullLODCount = 50;
		private Terrain m_left, m_top, m_right, m_bottom;

		public TerrainData terrainData
		{
			get { return m_terrainData; }
			set { m_terrainData = value; }
		}

		public float heightmapPixelError { get { return m_heightmapPixelError; } set { m_heightmapPixelError = value; } }
		public float basemapDistance { get { return m_basemapDistance; } set { m_basemapDistance = value; } }
		public float treeBillboardDistance { get { return m_treeBillboardDistance; } set { m_treeBillboardDistance = value; } }
		public float treeCrossFadeLength { get { return m_treeCrossFadeLength; } set { m_treeCrossFadeLength = value; } }
		public int treeMaximumFullLODCount { get { return m_treeMaximumFullLODCount; } set { m_treeMaximumFullLODCount = value; } }

		/// <summary>A new GameObject "Terrain" with a Terrain and a TerrainCollider on the data.</summary>
		public static GameObject CreateTerrainGameObject(TerrainData assignTerrain)
		{
			GameObject go = new GameObject("Terrain");
			Terrain terrain = (Terrain)go.AddComponent(typeof(Terrain));
			terrain.m_terrainData = assignTerrain;
			TerrainCollider collider = (TerrainCollider)go.AddComponent(typeof(TerrainCollider));
			collider.terrainData = assignTerrain;
			return go;
		}

		/// <summary>The terrain's height under a world point, relative to the terrain's position.</summary>
		public float SampleHeight(Vector3 worldPosition)
		{
			if (m_terrainData == null)
				return 0f;
			Vector3 local = worldPosition - transform.position;
			Vector3 scale = m_terrainData.heightmapScale;
			return m_terrainData.InterpolatedHeight(local.x / scale.x, local.z / scale.z);
		}

		public void SetNeighbors(Terrain left, Terrain top, Terrain right, Terrain bottom)
		{
			m_left = left;
			m_top = top;
			m_right = right;
			m_bottom = bottom;
		}

		/// <summary>Pushes changes to the renderer: nothing to do here.</summary>
		public void Flush()
		{
		}

		/// <summary>The engine's non-public end of delayed height changes (the game calls it by
		/// reflection): heights are already in place.</summary>
		internal void ApplyDelayedHeightmapModification()
		{
		}
	}
}
