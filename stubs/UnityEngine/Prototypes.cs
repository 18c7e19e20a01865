// Stand-in for the engine's terrain prototypes: DetailPrototype (grass and detail meshes),
// TreePrototype and SplatPrototype (ground textures), kept as set.
namespace UnityEngine
{
	public sealed class DetailPrototype
	{
		private GameObject m_prototype;
		private Texture2D m_prototypeTexture;
		private float m_minWidth = 1f, m_maxWidth = 2f, m_minHeight = 1f, m_maxHeight = 2f;
		private float m_noiseSpread = 0.1f;
		private Color m_healthyColor = new Color(0.2627451f, 0.9764706f, 0.164705887f, 1f);
		private Color m_dryColor = new Color(0.8039216f, 0.7372549f, 0.101960786f, 1f);
		private DetailRenderMode m_renderMode = DetailRenderMode.Grass;
		private bool m_usePrototypeMesh;

		public GameObject prototype { get { return m_prototype; } set { m_prototype = value; } }
		public Texture2D prototypeTexture { get { return m_prototypeTexture; } set { m_prototypeTexture = value; } }
		public float minWidth { get { return m_minWidth; } set { m_minWidth = value; } }
		public float maxWidth { get { return m_maxWidth; } set { m_maxWidth = value; } }
		public float minHeight { get { return m_minHeight; } set { m_minHeight = value; } }
		public float maxHeight { get { return m_maxHeight; } set { m_maxHeight = value; } }
		public float noiseSpread { get { return m_noiseSpread; } set { m_noiseSpread = value; } }
		public Color healthyColor { get { return m_healthyColor; } set { m_healthyColor = value; } }
		public Color dryColor { get { return m_dryColor; } set { m_dryColor = value; } }
		public DetailRenderMode renderMode { get { return m_renderMode; } set { m_renderMode = value; } }
		public bool usePrototypeMesh { get { return m_usePrototypeMesh; } set { m_usePrototypeMesh = value; } }
	}

	public sealed class TreePrototype
	{
		private GameObject m_prefab;
		private float m_bendFactor;

		public GameObject prefab { get { return m_prefab; } set { m_prefab = value; } }
		public float bendFactor { get { return m_bendFactor; } set { m_bendFactor = value; } }
	}

	public sealed class SplatPrototype
	{
		private Texture2D m_texture;
		private Vector2 m_tileSize = new Vector2(15f, 15f);
		private Vector2 m_tileOffset = Vector2.zero;

		public Texture2D texture { get { return m_texture; } set { m_texture = value; } }
		public Vector2 tileSize { get { return m_tileSize; } set { m_tileSize = value; } }
		public Vector2 tileOffset { get { return m_tileOffset; } set { m_tileOffset = value; } }
	}
}
