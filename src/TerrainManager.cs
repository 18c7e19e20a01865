/*
 * Holds a square height grid and a per-cell texture-weight grid and mirrors them onto a tiled
 * Unity terrain, a 512x512 height mask texture and four skirt meshes. Edits come in through
 * SetHeights, SetAlphamaps and ModifyTerrainWithQuad; each ends in TerrainModifiedImplementation,
 * which asks the objects in the changed area to stamp their quads into shared temporary buffers
 * and then publishes the result. In double-buffered mode m_baseHeights and m_finalHeights hold the
 * heights and tile updates are queued under a lock for Update on the main thread. Otherwise the
 * tiles hold the heights and are written at once. Grid coordinates and fixed-point world
 * coordinates convert through m_scaleShift and half the resolution.
 */
using System;
using System.Threading;

using UnityEngine;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Math;

public class TerrainManager : MonoBehaviour
{
	/// <summary>
	/// Carries texture names and the grid arrays for saving; the serializableData setter turns it
	/// back into live state.
	/// </summary>
	[Serializable]
	public struct SerializableData
	{
    public string[] m_splatTextures;
    public string m_ruinTexture;
    public string m_cliffTexture;
    public string m_pavementTexture;
    public int[,] m_baseHeights;
    public uint[,] m_baseAlphas;
    public int m_resolution;
    /// <summary>
    /// Writes the three single texture names and the resolution after the splat name array;
    /// Deserialize must read the same fields in the same order.
    /// </summary>
    public void Serialize(DataSerializer s) {
      s.WriteUniqueStringArray(m_splatTextures);
      s.WriteUniqueString(m_ruinTexture);
      s.WriteUniqueString(m_cliffTexture);
      s.WriteUniqueString(m_pavementTexture);
      s.WriteInt32(m_resolution);
    }
    /// <summary>
    /// Reads fields in exactly the order Serialize wrote them; m_baseHeights and m_baseAlphas are
    /// not touched here.
    /// </summary>
    public void Deserialize(DataSerializer s) {
      m_splatTextures = s.ReadUniqueStringArray();
      m_ruinTexture = s.ReadUniqueString();
      m_cliffTexture = s.ReadUniqueString();
      m_pavementTexture = s.ReadUniqueString();
      m_resolution = s.ReadInt32();
    }
  }
	
	/// <summary>
	/// One queued tile update, linked through m_next into a FIFO list that
	/// TerrainModifiedImplementation appends to and Update drains; a null m_heights or m_alphas
	/// means that part is not updated.
	/// </summary>
	private class TerrainModification
	{
    public int[,] m_heights;
    public uint[,] m_alphas;
    public int m_x;
    public int m_z;
    public TerrainModification m_next;
  }

  public bool m_doubleBuffered;
  public int m_resolution = 2049;
  public int m_scale = 4096;
  public int m_tileResolution = 513;
  public int m_tileCount = 4;
  public int m_terrainHeight = 2097152;
  public GameObject m_edgePrefab;
  /// <summary>
  /// One controller per tile, row-major by z then x, tileCount * tileCount entries; null until
  /// CreateEmptyTerrain runs, and most methods check it to tell whether terrain exists.
  /// </summary>
  [NonSerialized]
  private TerrainController[] m_terrains;
  [NonSerialized]
  private Texture2D m_terrainHeightMap;
  /// <summary>
  /// Vertex heights, indexed [z, x], resolution by resolution; in double-buffered mode this is the
  /// height store, otherwise GetBaseHeights() refills it from the tiles.
  /// </summary>
  [NonSerialized]
  private int[,] m_baseHeights;
  /// <summary>
  /// Heights after object quads are stamped in, written only on the double-buffered path of
  /// TerrainModifiedImplementation and read by the sampling methods.
  /// </summary>
  [NonSerialized]
  private int[,] m_finalHeights;
  /// <summary>
  /// Per-cell weights, (resolution - 1) squared cells: bytes 0 to 2 are three layer weights and
  /// byte 3 is a separate weight that centres on 128.
  /// </summary>
  [NonSerialized]
  private uint[,] m_baseAlphas;
  /// <summary>
  /// Log2 of m_scale, set by Initialize; shifting a grid index left by it gives a fixed-point world
  /// offset, e.g. 12 when m_scale is 4096.
  /// </summary>
  private int m_scaleShift;
  private GameState m_gameState;
  private ObjectManager m_objectManager;
  /// <summary>
  /// Clip rectangle in grid vertices; it is the whole grid except while
  /// TerrainModifiedImplementation runs, when nested quad edits are clamped to the region being
  /// rebuilt.
  /// </summary>
  private int m_clipX;
  private int m_clipZ;
  private int m_clipW;
  private int m_clipL;
  /// <summary>
  /// True while TerrainModifiedImplementation runs; nested ModifyTerrainWithQuad calls then write
  /// into the already loaded temp buffers at an offset instead of loading and publishing their own.
  /// </summary>
  private bool m_modifiedProcessing;
  /// <summary>
  /// Working heights plus 4194304, clamped to at least 0 so real heights at or below -4194304
  /// become 0; a quad write stores a value negated, and consumers take Abs before removing the
  /// offset.
  /// </summary>
  [NonSerialized]
  private int[,] m_tempHeights;
  [NonSerialized]
  private uint[,] m_tempAlphas;
  /// <summary>
  /// Guards the modification list between threads, and a null value also means Initialize has not
  /// run yet.
  /// </summary>
  [NonSerialized]
  private object m_heightModifiedLock;
  /// <summary>
  /// Head and tail of the pending modification list; both are null when the list is empty.
  /// </summary>
  [NonSerialized]
  private TerrainManager.TerrainModification m_firstModification;
  [NonSerialized]
  private TerrainManager.TerrainModification m_lastModification;
  [NonSerialized]
  private TextureDataStore.TextureInfo[] m_textures;
  [NonSerialized]
  private TextureDataStore.TextureInfo m_ruinTexture;
  [NonSerialized]
  private TextureDataStore.TextureInfo m_cliffTexture;
  [NonSerialized]
  private TextureDataStore.TextureInfo m_pavementTexture;
  [NonSerialized]
  private Mesh[] m_edgeMeshes;
  [NonSerialized]
  private Vector3[] m_edgeVertices;
  [NonSerialized]
  private Vector3[] m_edgeNormals;
  [NonSerialized]
  private Vector2[] m_edgeUVs;
  [NonSerialized]
  private int[] m_edgeTriangles;
  /// <summary>
  /// Grid index of the first tile's first vertex; 0 with the defaults because 2049 - 1 equals 4
  /// tiles of 512 spans.
  /// </summary>
  private int m_tileOffset;
  /// <summary>
  /// Set when height mask pixels change so Update calls Apply once per frame rather than once per
  /// edit.
  /// </summary>
  private bool m_flushHeightMap;
  public TextureDataStore.TextureInfo[] splatPrototypes {
    get {
      return m_textures;
    }
  }
  /// <summary>
  /// Compares by reference through object casts, so any overloaded == is bypassed; returns -1 when
  /// the texture is not one of the splat layers.
  /// </summary>
  public int FindTexture(TextureDataStore.TextureInfo texture) {
    for (int index = 0; index < m_textures.Length; index++) {
      if ((object)m_textures[index] == (object)texture) {
        return index;
      }
    }
    return -1;
  }
  private string[] SaveTerrainTextures() {
    string[] names = new string[m_textures.Length];
    for (int index = 0; index < m_textures.Length; index++) {
      names[index] = m_textures[index].m_name;
    }
    return names;
  }
  /// <summary>
  /// Reading first refreshes m_baseHeights from the tiles when not double-buffered; the returned
  /// arrays are the live buffers, not copies.
  /// </summary>
  public TerrainManager.SerializableData serializableData {
    get {
      TerrainManager.SerializableData result = default(TerrainManager.SerializableData);
      result.m_splatTextures = SaveTerrainTextures();
      result.m_ruinTexture = m_ruinTexture.m_name;
      result.m_cliffTexture = m_cliffTexture.m_name;
      result.m_pavementTexture = m_pavementTexture.m_name;
      GetBaseHeights();
      result.m_baseHeights = m_baseHeights;
      result.m_baseAlphas = m_baseAlphas;
      result.m_resolution = m_resolution;
      return result;
    }
    // Data with no heights triggers fresh generation; otherwise textures are looked up by name and
    // the arrays are taken over by reference before a full-grid forced rebuild.
    set {
      if (value.m_baseHeights == null) {
        GenerateTerrainData();
      }
      else {
        m_textures = new TextureDataStore.TextureInfo[value.m_splatTextures.Length];
        for (int index = 0; index < value.m_splatTextures.Length; index++) {
          m_textures[index] = DataStoreManager.GetTextureInfo(value.m_splatTextures[index]);
        }
        m_ruinTexture = DataStoreManager.GetTextureInfo(value.m_ruinTexture);
        m_cliffTexture = DataStoreManager.GetTextureInfo(value.m_cliffTexture);
        m_pavementTexture = DataStoreManager.GetTextureInfo(value.m_pavementTexture);
        // Clearing both temp buffers makes the forced rebuild load from the newly assigned arrays
        // instead of reusing a stale edit.
        m_tempHeights = null;
        m_tempAlphas = null;
        m_baseHeights = value.m_baseHeights;
        m_baseAlphas = value.m_baseAlphas;
        m_resolution = value.m_resolution;
        EnsureBuffers();
        if (m_doubleBuffered) {
          TerrainModifiedImplementation(0, 0, m_resolution, m_resolution, true, false);
        }
        else {
          m_tempHeights = new int[m_resolution, m_resolution];
          for (int y = 0; y < m_resolution; y++) {
            for (int x = 0; x < m_resolution; x++) {
              m_tempHeights[y, x] = Mathf.Max(0, m_baseHeights[y, x] + 4194304);
            }
          }
          TerrainModifiedImplementation(0, 0, m_resolution, m_resolution, true, false);
        }
      }
    }
  }
  /// <summary>
  /// m_baseAlphas doubles as the loaded flag: it is only non-null after loading, generation or
  /// EnsureBuffers.
  /// </summary>
  public void GenerateIfNotLoaded() {
    if (m_baseAlphas == null) {
      GenerateTerrainData();
    }
  }
  /// <summary>
  /// Builds the tile grid, the four skirt objects and their buffers once, and parks them on
  /// TerrainContainer; a later manager, for example after a scene load, adopts the stored objects
  /// and returns early.
  /// </summary>
  public void CreateEmptyTerrain() {
    Singleton<TerrainContainer>.Ensure();
    if (Singleton<TerrainContainer>.instance.m_terrains != null) {
      m_terrains = Singleton<TerrainContainer>.instance.m_terrains;
      m_terrainHeightMap = Singleton<TerrainContainer>.instance.m_terrainHeightMap;
      m_tileOffset = Singleton<TerrainContainer>.instance.m_tileOffset;
      m_edgeMeshes = Singleton<TerrainContainer>.instance.m_edgeMeshes;
      m_edgeVertices = Singleton<TerrainContainer>.instance.m_edgeVertices;
      m_edgeNormals = Singleton<TerrainContainer>.instance.m_edgeNormals;
      m_edgeUVs = Singleton<TerrainContainer>.instance.m_edgeUVs;
      m_edgeTriangles = Singleton<TerrainContainer>.instance.m_edgeTriangles;
      return;
    }
    Singleton<TerrainContainer>.instance.gameObject.layer = LayerMask.NameToLayer("Terrain");
    Terrain[] terrains = new Terrain[m_tileCount * m_tileCount];
    m_terrains = new TerrainController[m_tileCount * m_tileCount];
    GameObject terrainsGO = Singleton<TerrainContainer>.instance.gameObject;
    m_terrainHeightMap = new Texture2D(512, 512, TextureFormat.ARGB32, false, true);
    // Centres the tiles inside the grid: (2049 - 1 - 512 * 4) >> 1 = 0; subtraction binds before
    // >>, so the whole difference is halved.
    m_tileOffset = m_resolution - 1 - (m_tileResolution - 1) * m_tileCount >> 1;
    for (int z = 0; z < m_tileCount; z++) {
      for (int x = 0; x < m_tileCount; x++) {
        TerrainData terrainData = new TerrainData();
        terrainData.heightmapResolution = m_tileResolution;
        terrainData.baseMapResolution = 1;
        terrainData.alphamapResolution = 1;
        terrainData.SetDetailResolution(1, 1);
        terrainData.size = new Vector3(FixedMath.FixedToFloat((m_tileResolution - 1) * m_scale),
                                       FixedMath.FixedToFloat(m_terrainHeight),
                                       FixedMath.FixedToFloat((m_tileResolution - 1) * m_scale));
        Terrain terrain = Terrain.CreateTerrainGameObject(terrainData).GetComponent<Terrain>();
        DontDestroyOnLoad(terrain.gameObject);
        TerrainController terrainController = terrain.gameObject.AddComponent<TerrainController>();
        terrain.transform.parent = terrainsGO.transform;
        // Places tile x at grid index tileOffset + 512x, moved by half the resolution so grid
        // centre index 1024 sits at world 0, then shifted into fixed-point units; the y offset
        // centres the height range on 0.
        terrain.transform.position = new Vector3(FixedMath.FixedToFloat((
                                                    m_tileOffset + (m_tileResolution - 1) * x - (m_resolution >> 1))
                                                    << m_scaleShift), FixedMath.FixedToFloat(-m_terrainHeight >> 1),

                                                FixedMath.FixedToFloat((m_tileOffset + (m_tileResolution - 1) *
                                                z - (m_resolution >> 1)) << m_scaleShift));
        terrain.gameObject.layer = LayerMask.NameToLayer("Terrain");
        terrain.heightmapPixelError = 4;
        terrain.treeBillboardDistance = 200;
        terrain.treeMaximumFullLODCount = 200;
        terrain.treeCrossFadeLength = 0;
        // Each controller knows its vertex window; neighbouring tiles share their border vertex
        // column and row, since tiles step by tileResolution - 1.
        terrainController.m_x = m_tileOffset + x * (m_tileResolution - 1);
        terrainController.m_z = m_tileOffset + z * (m_tileResolution - 1);
        terrainController.m_width = m_tileResolution;
        terrainController.m_length = m_tileResolution;
        terrainController.Initialize();
        terrains[z * m_tileCount + x] = terrain;
        m_terrains[z * m_tileCount + x] = terrainController;
      }
    }
    for (int z = 0; z < m_tileCount; z++) {
      for (int x = 0; x < m_tileCount; x++) {
        // Unity's SetNeighbors takes left, top, right, bottom; top is the next row in z, so
        // stitching matches the row-major layout.
        terrains[z * m_tileCount + x].SetNeighbors(x > 0 ? terrains[z * m_tileCount + x - 1] : null,
                                                z < m_tileCount - 1 ? terrains[(z + 1) * m_tileCount + x] : null,
                                                x < m_tileCount - 1 ? terrains[z * m_tileCount + x + 1] : null,
                                                z > 0 ? terrains[(z - 1) * m_tileCount + x] : null);
      }
    }
    // Edge order is fixed: 0 at -x, 1 at -z, 2 at +x, 3 at +z, each half the grid extent from
    // centre; UpdateEdge and the touchedEdges bits use the same numbering.
    m_edgeMeshes = new Mesh[4];
    for (int i = 0; i < 4; i++) {
      GameObject edgeObject = UnityEngine.Object.Instantiate((UnityEngine.Object)m_edgePrefab) as GameObject;
      DontDestroyOnLoad(edgeObject);
      edgeObject.transform.parent = terrainsGO.transform;
      if (i == 0) {
        edgeObject.transform.localPosition = new Vector3(-FixedMath.FixedToFloat((m_resolution - 1) * m_scale >> 1), 0f, 0f);
      }
      else if (i == 1) {
        edgeObject.transform.localPosition = new Vector3(0f, 0f, -FixedMath.FixedToFloat((m_resolution - 1) * m_scale >> 1));
      }
      else if (i == 2) {
        edgeObject.transform.localPosition = new Vector3(FixedMath.FixedToFloat((m_resolution - 1) * m_scale >> 1), 0f, 0f);
      }
      else if (i == 3) {
        edgeObject.transform.localPosition = new Vector3(0f, 0f, FixedMath.FixedToFloat((m_resolution - 1) * m_scale >> 1));
      }
      MeshFilter meshFilter = edgeObject.GetComponent<MeshFilter>();
      m_edgeMeshes[i] = new Mesh();
      meshFilter.mesh = m_edgeMeshes[i];
    }
    // One set of strip buffers, two vertices per grid vertex along an edge, is shared by all four
    // edges because UpdateEdge copies them into a mesh each time.
    m_edgeVertices = new Vector3[m_resolution * 2];
    m_edgeNormals = new Vector3[m_resolution * 2];
    m_edgeUVs = new Vector2[m_resolution * 2];
    m_edgeTriangles = new int[(m_resolution - 1) * 6];
    Singleton<TerrainContainer>.instance.m_terrains = m_terrains;
    Singleton<TerrainContainer>.instance.m_terrainHeightMap = m_terrainHeightMap;
    Singleton<TerrainContainer>.instance.m_tileOffset = m_tileOffset;
    Singleton<TerrainContainer>.instance.m_edgeMeshes = m_edgeMeshes;
    Singleton<TerrainContainer>.instance.m_edgeVertices = m_edgeVertices;
    Singleton<TerrainContainer>.instance.m_edgeNormals = m_edgeNormals;
    Singleton<TerrainContainer>.instance.m_edgeUVs = m_edgeUVs;
    Singleton<TerrainContainer>.instance.m_edgeTriangles = m_edgeTriangles;
  }
  /// <summary>
  /// Adopts arrays already stored on TerrainContainer, otherwise allocates them, then stores them
  /// back so every manager shares the same buffers; alphas are one smaller per side because they
  /// are per cell.
  /// </summary>
  public void EnsureBuffers() {
    Singleton<TerrainContainer>.Ensure();
    if (m_baseAlphas == null) {
      if (Singleton<TerrainContainer>.instance.m_baseAlphas != null) {
        m_baseAlphas = Singleton<TerrainContainer>.instance.m_baseAlphas;
      }
      else {
        m_baseAlphas = new uint[m_resolution - 1, m_resolution - 1];
      }
    }
    if (m_baseHeights == null) {
      if (Singleton<TerrainContainer>.instance.m_baseHeights != null) {
        m_baseHeights = Singleton<TerrainContainer>.instance.m_baseHeights;
      }
      else {
        m_baseHeights = new int[m_resolution, m_resolution];
      }
    }
    if (m_finalHeights == null) {
      if (Singleton<TerrainContainer>.instance.m_finalHeights != null) {
        m_finalHeights = Singleton<TerrainContainer>.instance.m_finalHeights;
      }
      else {
        m_finalHeights = new int[m_resolution, m_resolution];
      }
    }
    Singleton<TerrainContainer>.instance.m_baseAlphas = m_baseAlphas;
    Singleton<TerrainContainer>.instance.m_baseHeights = m_baseHeights;
    Singleton<TerrainContainer>.instance.m_finalHeights = m_finalHeights;
  }
  /// <summary>
  /// Does nothing before the tiles exist; otherwise sets the default textures and fills every alpha
  /// cell from three noise fields, then forces a full rebuild.
  /// </summary>
  public void GenerateTerrainData() {
    if (m_terrains == null) {
      return;
    }
    m_textures = new TextureDataStore.TextureInfo[4];
    m_textures[0] = DataStoreManager.GetTextureInfo("Grass");
    m_textures[1] = DataStoreManager.GetTextureInfo("Rough Grass");
    m_textures[2] = DataStoreManager.GetTextureInfo("Mud");
    m_textures[3] = DataStoreManager.GetTextureInfo("Dirt");
    m_ruinTexture = DataStoreManager.GetTextureInfo("Ruined");
    m_cliffTexture = DataStoreManager.GetTextureInfo("Cliff");
    m_pavementTexture = DataStoreManager.GetTextureInfo("Pavement");
    EnsureBuffers();
    System.Random random = new System.Random();
    PerlinGenerator.PerlinNoise2D perlin16 = new PerlinGenerator.PerlinNoise2D(random, 21, 1f);
    PerlinGenerator.PerlinNoise2D perlin32 = new PerlinGenerator.PerlinNoise2D(random, 16, 1f);
    PerlinGenerator.PerlinNoise2D perlin256 = new PerlinGenerator.PerlinNoise2D(random, 5, 1f);
    for (int y = 0; y < m_resolution - 1; y++) {
      for (int x = 0; x < m_resolution - 1; x++) {
        // Each field uses a lattice step of 16, 32 or 256 vertices; x >> 4 picks the lattice cell
        // and (x & 15) / 16 the position inside it, e.g. x = 37 gives cell 2 at 0.3125.
        float noise16 = (float)perlin16.GetInterpolatedPoint(x >> 4, (x >> 4) + 1, y >> 4, (y >> 4) + 1, (x & 15) * 0.0625f, (y & 15) * 0.0625f);
        // Adds a per-cell random value in [0, 1) on top of the smooth noise.
        noise16 += (float)random.NextDouble();
        float noise32 = (float)perlin32.GetInterpolatedPoint(x >> 5, (x >> 5) + 1, y >> 5, (y >> 5) + 1, (x & 31) * 0.03125f, (y & 31) * 0.03125f);
        float noise256 = (float)perlin256.GetInterpolatedPoint(x >> 8, (x >> 8) + 1, y >> 8, (y >> 8) + 1, (x & 255) * 0.00390625f, (y & 255) * 0.00390625f);
        // Packing per cell: the low byte is layer 1, the next byte is layer 2, then layer 3 (which
        // only begins where noise256*150 exceeds 100), and the top byte is roughly 128 plus noise.
        // Because of precedence, the 128 is added before the <<24.
        m_baseAlphas[y, x] = 128u + (uint)(noise16 * 15f) << 24 | (uint)(noise32 * 120f) | (uint)(noise256 * 100f) << 8 | (uint)Mathf.Max(0f, noise256 * 150f - 100f) << 16;
      }
    }
    if (m_doubleBuffered) {
      TerrainModifiedImplementation(0, 0, m_resolution, m_resolution, true, false);
      return;
    }
    // Starts from an all-zero buffer, so after the offset every vertex gets real height 0 and the
    // generated terrain is flat.
    m_tempHeights = new int[m_resolution, m_resolution];
    for (int y = 0; y < m_resolution; y++) {
      for (int x = 0; x < m_resolution; x++) {
        m_tempHeights[y, x] = Mathf.Max(0, m_tempHeights[y, x] + 4194304);
      }
    }
    TerrainModifiedImplementation(0, 0, m_resolution, m_resolution, true, false);
  }
  /// <summary>
  /// Finds m_scaleShift by counting up until 1 &lt;&lt; shift equals m_scale, logging and stopping
  /// after 30 when it is not a power of two; anything under 512 is also logged.
  /// </summary>
  private void Initialize() {
    m_scaleShift = 0;
    while (1 << m_scaleShift != m_scale) {
      m_scaleShift++;
      if (m_scaleShift <= 30) {
        continue;
      }
      AllaNia.Error(LogLevel.Core, "Invalid terrain scale (Must be power of 2)");
      break;
    }
    // The samplers shift by m_scaleShift - 8 to get 8 fractional bits, so the shift must stay at
    // least 8.
    if (m_scaleShift < 9) {
      AllaNia.Error(LogLevel.Core, "Invalid terrain scale (Must be at least 512)");
    }
    m_gameState = GetComponent<GameState>();
    m_objectManager = GetComponent<ObjectManager>();
    if (m_gameState.m_useSimulationThread && !m_doubleBuffered) {
      AllaNia.Error(LogLevel.Core, "Terrain must be doublebuffered if simulation thread is enabled");
    }
    m_clipX = 0;
    m_clipZ = 0;
    m_clipW = m_resolution;
    m_clipL = m_resolution;
    // Creating the lock marks the manager as initialized for Awake and Update.
    m_heightModifiedLock = new object();
    CreateEmptyTerrain();
  }
  private void Awake() {
    // Initialization waits until loading state 6; until then Update retries every frame.
    if (SessionData.m_loadingState >= 6 && m_heightModifiedLock == null) {
      Initialize();
    }
  }
  private void OnDestroy() {
    m_terrains = null;
    m_baseHeights = null;
    m_finalHeights = null;
    m_baseAlphas = null;
    m_objectManager = null;
    m_tempHeights = null;
    m_tempAlphas = null;
    m_heightModifiedLock = null;
    m_firstModification = null;
    m_lastModification = null;
    m_textures = null;
    m_ruinTexture = null;
    m_cliffTexture = null;
    m_pavementTexture = null;
    m_edgeMeshes = null;
    m_edgeVertices = null;
    m_edgeNormals = null;
    m_edgeUVs = null;
    m_edgeTriangles = null;
  }
  private void Update() {
    if (m_heightModifiedLock == null) {
      if (SessionData.m_loadingState < 6) {
        return;
      }
      Initialize();
    }
    if (m_terrains == null) {
      return;
    }
    TerrainManager.TerrainModification terrainModification = null;
    // Spins until the lock is taken, then detaches the whole list so the lock is held only for the
    // swap.
    while (!Monitor.TryEnter(m_heightModifiedLock, GameState.SYNCHRONIZE_TIMEOUT)) {
    }
    try {
      terrainModification = m_firstModification;
      m_firstModification = null;
      m_lastModification = null;
    }
    finally {
      Monitor.Exit(m_heightModifiedLock);
    }
    int touchedEdges = 0;
    // Each queued change is handed to every tile controller in order, so a later change to the
    // same area wins.
    while (terrainModification != null) {
      for (int i = 0; i < m_terrains.Length; i++) {
        TerrainController terrainController = m_terrains[i];
        if (terrainModification.m_heights != null) {
          terrainController.SetHeights(terrainModification.m_x, terrainModification.m_z, terrainModification.m_heights, false);
        }
        if (terrainModification.m_alphas != null) {
          terrainController.SetAlphamaps(terrainModification.m_x, terrainModification.m_z, terrainModification.m_alphas);
        }
      }
      // Only height changes affect the mask texture and skirts; a change reaching the grid border
      // sets a bit per edge so each skirt is rebuilt at most once per frame.
      if (terrainModification.m_heights != null) {
        UpdateHeightMap(terrainModification.m_x, terrainModification.m_z, terrainModification.m_heights);
        if (terrainModification.m_x == 0) {
          touchedEdges |= 1;
        }
        if (terrainModification.m_z == 0) {
          touchedEdges |= 2;
        }
        // GetLength(1) is the width in x and GetLength(0) the length in z, so this detects a
        // region ending at the last column.
        if (terrainModification.m_x + terrainModification.m_heights.GetLength(1) == m_resolution) {
          touchedEdges |= 4;
        }
        if (terrainModification.m_z + terrainModification.m_heights.GetLength(0) == m_resolution) {
          touchedEdges |= 8;
        }
      }
      terrainModification = terrainModification.m_next;
    }
    if (touchedEdges != 0) {
      if ((touchedEdges & 1) != 0) {
        UpdateEdge(0);
      }
      if ((touchedEdges & 2) != 0) {
        UpdateEdge(1);
      }
      if ((touchedEdges & 4) != 0) {
        UpdateEdge(2);
      }
      if ((touchedEdges & 8) != 0) {
        UpdateEdge(3);
      }
    }
    if (m_flushHeightMap) {
      m_terrainHeightMap.Apply();
      m_flushHeightMap = false;
    }
    // Shader globals are reset every frame once textures exist, so a ReplaceTexture swap shows up
    // on the next frame.
    if (m_textures != null) {
      Shader.SetGlobalTexture("_TerrainSplat0", m_textures[0].m_texture);
      Shader.SetGlobalTexture("_TerrainSplat1", m_textures[1].m_texture);
      Shader.SetGlobalTexture("_TerrainSplat2", m_textures[2].m_texture);
      Shader.SetGlobalTexture("_TerrainSplat3", m_textures[3].m_texture);
      Shader.SetGlobalTexture("_TerrainRuinDiffuse", m_ruinTexture.m_texture);
      Shader.SetGlobalTexture("_TerrainCliffDiffuse", m_cliffTexture.m_texture);
      Shader.SetGlobalTexture("_TerrainCliffNormalmap", m_cliffTexture.m_normalMap);
      Shader.SetGlobalTexture("_TerrainPavementDiffuse", m_pavementTexture.m_texture);
      Shader.SetGlobalTexture("_TerrainHeightMap", m_terrainHeightMap);
    }
  }
  /// <summary>
  /// Writes one mask pixel per 4 grid vertices, sampling vertex 4p + 2; the bounds keep that sample
  /// inside the region, e.g. x = 3 starts at pixel 1 (vertex 6) and a full 2049 region ends at
  /// pixel 511.
  /// </summary>
  private void UpdateHeightMap(int x, int z, int[,] heights) {
    int minPixelX = x + 1 >> 2;
    int minPixelZ = z + 1 >> 2;
    int maxPixelX = x + heights.GetLength(1) - 3 >> 2;
    int maxPixelZ = z + heights.GetLength(0) - 3 >> 2;
    for (int i = minPixelZ; i <= maxPixelZ; i++) {
      for (int j = minPixelX; j <= maxPixelX; j++) {
        // Abs drops the quad-written mark and the offset is removed; red is 1 where real height is
        // above -9216, otherwise 0.
        int height = Mathf.Abs(heights[(i << 2) + 2 - z, (j << 2) + 2 - x]) - 4194304;
        m_terrainHeightMap.SetPixel(j, i, new Color((height > -9216) ? 1f : 0f, 0f, 0f));
      }
    }
    m_flushHeightMap = true;
  }
  /// <summary>
  /// Clamping makes out-of-range indices use the nearest edge tile, and a shared border vertex goes
  /// to the later tile, e.g. x = 512 gives (512 - 0) / 512 = tile 1.
  /// </summary>
  private TerrainController GetTile(int x, int z) {
    int tileX = Mathf.Clamp((x - m_tileOffset) / (m_tileResolution - 1), 0, m_tileCount - 1);
    int tileZ = Mathf.Clamp((z - m_tileOffset) / (m_tileResolution - 1), 0, m_tileCount - 1);
    int tileIndex = tileZ * m_tileCount + tileX;
    return m_terrains[tileIndex];
  }
  private TerrainController GetTile(FixedVector3D worldPosition) {
    // Adds half the extent, (resolution - 1) << (shift - 1), before shifting to a grid index; with
    // defaults world x 0 gives 4194304 >> 12 = 1024, the centre vertex.
    int tileX = Mathf.Clamp(((worldPosition.x + (m_resolution - 1 << m_scaleShift - 1) >> m_scaleShift) - m_tileOffset) / (m_tileResolution - 1), 0, m_tileCount - 1);
    int tileZ = Mathf.Clamp(((worldPosition.z + (m_resolution - 1 << m_scaleShift - 1) >> m_scaleShift) - m_tileOffset) / (m_tileResolution - 1), 0, m_tileCount - 1);
    int tileIndex = tileZ * m_tileCount + tileX;
    return m_terrains[tileIndex];
  }
  /// <summary>
  /// Double-buffered reads use the stamped final heights; otherwise the tile is asked, and 0 is
  /// returned before tiles exist.
  /// </summary>
  private float GetFinalHeight(int x, int z) {
    if (m_doubleBuffered) {
      return FixedMath.FixedToFloat(m_finalHeights[z, x]);
    }
    if (m_terrains != null) {
      return GetTile(x, z).GetHeight(x, z);
    }
    return 0f;
  }
  /// <summary>
  /// Builds a vertical strip for one border: even vertices follow the final height along the edge,
  /// odd ones sit at -4096, and vertices run in the direction that keeps each edge's triangles
  /// facing outward.
  /// </summary>
  private void UpdateEdge(int edge) {
    Vector3 normal = Vector3.zero;
    if (edge == 0) {
      for (int i = 0; i < m_resolution; i++) {
        float finalHeight = GetFinalHeight(0, i);
        float z = FixedMath.FixedToFloat((i - (m_resolution >> 1)) * m_scale);
        m_edgeVertices[i << 1] = new Vector3(0f, finalHeight, z);
        m_edgeVertices[(i << 1) + 1] = new Vector3(0f, -4096f, z);
      }
      normal = Vector3.left;
    }
    else if (edge == 1) {
      for (int i = 0; i < m_resolution; i++) {
        float finalHeight = GetFinalHeight(m_resolution - i - 1, 0);
        float x = FixedMath.FixedToFloat(((m_resolution >> 1) - i) * m_scale);
        m_edgeVertices[i << 1] = new Vector3(x, finalHeight, 0f);
        m_edgeVertices[(i << 1) + 1] = new Vector3(x, -4096f, 0f);
      }
      normal = Vector3.back;
    }
    else if (edge == 2) {
      for (int i = 0; i < m_resolution; i++) {
        float finalHeight = GetFinalHeight(m_resolution - 1, m_resolution - i - 1);
        float z = FixedMath.FixedToFloat(((m_resolution >> 1) - i) * m_scale);
        m_edgeVertices[i << 1] = new Vector3(0f, finalHeight, z);
        m_edgeVertices[(i << 1) + 1] = new Vector3(0f, -4096f, z);
      }
      normal = Vector3.right;
    }
    else if (edge == 3) {
      for (int i = 0; i < m_resolution; i++) {
        float finalHeight = GetFinalHeight(i, m_resolution - 1);
        float x = FixedMath.FixedToFloat((i - (m_resolution >> 1)) * m_scale);
        m_edgeVertices[i << 1] = new Vector3(x, finalHeight, 0f);
        m_edgeVertices[(i << 1) + 1] = new Vector3(x, -4096f, 0f);
      }
      normal = Vector3.forward;
    }
    for (int i = 0; i < m_resolution; i++) {
      m_edgeNormals[i << 1] = normal;
      m_edgeNormals[(i << 1) + 1] = normal;
    }
    for (int i = 0; i < m_resolution; i++) {
      // U advances 0.125 per vertex, so the texture repeats every 8 grid spans; V is 1 at the top
      // and 0 at the bottom.
      m_edgeUVs[i << 1] = new Vector2((float)i * 0.125f, 1f);
      m_edgeUVs[(i << 1) + 1] = new Vector2((float)i * 0.125f, 0f);
    }
    // Two triangles per span i - 1 to i from the four vertices 2i - 2 to 2i + 1, filling all
    // (resolution - 1) * 6 indices.
    for (int i = 1; i < m_resolution; i++) {
      m_edgeTriangles[i * 6 - 6] = (i << 1) - 2;
      m_edgeTriangles[i * 6 - 5] = (i << 1) - 1;
      m_edgeTriangles[i * 6 - 4] = i << 1;
      m_edgeTriangles[i * 6 - 3] = i << 1;
      m_edgeTriangles[i * 6 - 2] = (i << 1) - 1;
      m_edgeTriangles[i * 6 - 1] = (i << 1) + 1;
    }
    Mesh mesh = m_edgeMeshes[edge];
    mesh.Clear();
    mesh.vertices = m_edgeVertices;
    mesh.normals = m_edgeNormals;
    mesh.uv = m_edgeUVs;
    mesh.triangles = m_edgeTriangles;
  }
  public void ReplaceTexture(int index, TextureDataStore.TextureInfo tx) {
    m_textures[index] = tx;
  }
  /// <summary>
  /// Rebuilds the region x, z, w by l: loads base data when forced, lets every object overlapping
  /// it stamp its quads, then publishes heights and alphas and restores the full clip.
  /// </summary>
  private void TerrainModifiedImplementation(int x, int z, int w, int l, bool forceUpdate, bool delayed) {
    m_modifiedProcessing = true;
    m_clipX = x;
    m_clipZ = z;
    m_clipW = w;
    m_clipL = l;
    // Forced updates fill temp buffers only if a caller has not already prepared them; the alpha
    // window is one smaller because it counts cells.
    if (forceUpdate) {
      if (m_tempHeights == null) {
        m_tempHeights = GetBaseHeights(m_clipX, m_clipZ, m_clipW, m_clipL);
        for (int i = 0; i < m_clipL; i++) {
          for (int j = 0; j < m_clipW; j++) {
            m_tempHeights[i, j] = Mathf.Max(0, m_tempHeights[i, j] + 4194304);
          }
        }
      }
      if (m_tempAlphas == null) {
        m_tempAlphas = GetBaseAlphas(m_clipX, m_clipZ, m_clipW - 1, m_clipL - 1);
      }
    }
    FixedBounds3D clipBounds = default(FixedBounds3D);
    // The object query box is widened by 2 vertices below and 1 above the region and turned into
    // fixed world units, with an effectively unlimited height range.
    clipBounds.minX = x - 2 - (m_resolution >> 1) << m_scaleShift;
    clipBounds.minY = -1000000000;
    clipBounds.minZ = z - 2 - (m_resolution >> 1) << m_scaleShift;
    clipBounds.maxX = x + w + 1 - (m_resolution >> 1) << m_scaleShift;
    clipBounds.maxY = 1000000000;
    clipBounds.maxZ = z + l + 1 - (m_resolution >> 1) << m_scaleShift;
    ObjectData objects = m_objectManager.GetObjects(clipBounds);
    // Objects come back linked through m_tempNext; UpdateTerrain may call ModifyTerrainWithQuad,
    // which sees m_modifiedProcessing and writes into these buffers.
    for (ObjectData objectData = objects; objectData != null; objectData = objectData.m_tempNext) {
      objectData.UpdateTerrain(false);
    }
    if (m_doubleBuffered) {
      int[,] heights = null;
      uint[,] alphas = null;
      if (m_tempHeights != null) {
        heights = m_tempHeights;
        for (int k = 0; k < l; k++) {
          for (int j = 0; j < w; j++) {
            // Abs strips the mark that quad writes leave and the offset returns the real height,
            // so m_finalHeights holds plain signed heights.
            int height = Mathf.Abs(m_tempHeights[k, j]) - 4194304;
            m_finalHeights[m_clipZ + k, m_clipX + j] = height;
          }
        }
        m_tempHeights = null;
      }
      if (m_tempAlphas != null) {
        alphas = m_tempAlphas;
        m_tempAlphas = null;
      }
      // The same buffers go into the queue, and the temp fields are cleared, so the next edit
      // cannot write into data Update still has to read.
      if (heights != null || alphas != null) {
        TerrainManager.TerrainModification terrainModification = new TerrainManager.TerrainModification();
        terrainModification.m_heights = heights;
        terrainModification.m_alphas = alphas;
        terrainModification.m_x = x;
        terrainModification.m_z = z;
        while (!Monitor.TryEnter(m_heightModifiedLock, GameState.SYNCHRONIZE_TIMEOUT)) {
        }
        try {
          if (m_lastModification != null) {
            m_lastModification.m_next = terrainModification;
          }
          else {
            m_firstModification = terrainModification;
          }
          m_lastModification = terrainModification;
        }
        finally {
          Monitor.Exit(m_heightModifiedLock);
        }
      }
    }
    else {
      if (m_tempHeights != null) {
        int[,] heights = m_tempHeights;
        foreach (TerrainController terrainController in m_terrains) {
          terrainController.SetHeights(m_clipX, m_clipZ, heights, delayed);
        }
        UpdateHeightMap(m_clipX, m_clipZ, heights);
        m_tempHeights = null;
        if (m_clipX == 0) {
          UpdateEdge(0);
        }
        if (m_clipZ == 0) {
          UpdateEdge(1);
        }
        if (m_clipX + w == m_resolution) {
          UpdateEdge(2);
        }
        if (m_clipZ + l == m_resolution) {
          UpdateEdge(3);
        }
      }
      if (m_tempAlphas != null) {
        TerrainManager.TerrainModification terrainModification = new TerrainManager.TerrainModification();
        terrainModification.m_alphas = m_tempAlphas;
        terrainModification.m_x = m_clipX;
        terrainModification.m_z = m_clipZ;
        while (!Monitor.TryEnter(m_heightModifiedLock, GameState.SYNCHRONIZE_TIMEOUT)) {
        }
        try {
          if (m_lastModification != null) {
            m_lastModification.m_next = terrainModification;
          }
          else {
            m_firstModification = terrainModification;
          }
          m_lastModification = terrainModification;
        }
        finally {
          Monitor.Exit(m_heightModifiedLock);
        }
        m_tempAlphas = null;
      }
    }
    ObjectData nextSortedData;
    // The next pointer is read before each link is cleared, so the list can be taken apart while
    // objects are notified.
    for (ObjectData objectData = objects; objectData != null; objectData = nextSortedData) {
      nextSortedData = objectData.m_tempNext;
      objectData.m_tempNext = null;
      objectData.TerrainUpdated();
    }
    m_clipX = 0;
    m_clipZ = 0;
    m_clipW = m_resolution;
    m_clipL = m_resolution;
    m_modifiedProcessing = false;
  }
  /// <summary>
  /// Finds the grid cell and 8-bit fractions, then interpolates inside one of the cell's two
  /// triangles split on the diagonal; e.g. fracX 192, fracZ 64 with corners 0, 256 and 512 gives 0
  /// + 192 + 64 = 256.
  /// </summary>
  public float SampleFinalHeight(Vector3 worldPosition) {
    if (m_doubleBuffered) {
      if (m_finalHeights != null) {
        int fixedX = FixedMath.FloatToFixed(worldPosition.x);
        int fixedZ = FixedMath.FloatToFixed(worldPosition.z);
        int x = Mathf.Clamp((fixedX >> m_scaleShift) + (m_resolution >> 1), 0, m_resolution - 1);
        int z = Mathf.Clamp((fixedZ >> m_scaleShift) + (m_resolution >> 1), 0, m_resolution - 1);
        int fracX = (fixedX >> m_scaleShift - 8 & 0xFF);
        int fracZ = (fixedZ >> m_scaleShift - 8 & 0xFF);
        if (fracX > fracZ) {
          int upperHeight00 = m_finalHeights[z, x];
          int upperHeight10 = m_finalHeights[z, Mathf.Min(x + 1, m_resolution - 1)];
          int upperHeight11 = m_finalHeights[Mathf.Min(z + 1, m_resolution - 1), Mathf.Min(x + 1, m_resolution - 1)];
          return FixedMath.FixedToFloat(upperHeight00 + ((upperHeight10 - upperHeight00) * fracX >> 8) + ((upperHeight11 - upperHeight10) * fracZ >> 8));
        }
        int lowerHeight00 = m_finalHeights[z, x];
        int lowerHeight01 = m_finalHeights[Mathf.Min(z + 1, m_resolution - 1), x];
        int lowerHeight11 = m_finalHeights[Mathf.Min(z + 1, m_resolution - 1), Mathf.Min(x + 1, m_resolution - 1)];
        return FixedMath.FixedToFloat(lowerHeight00 + ((lowerHeight11 - lowerHeight01) * fracX >> 8) + ((lowerHeight01 - lowerHeight00) * fracZ >> 8));
      }
      return 0f;
    }
    // Without double buffering the tile under the point does the sampling.
    if (m_terrains != null) {
      return GetTile((FixedVector3D)worldPosition).SampleHeight(worldPosition);
    }
    return 0f;
  }
  /// <summary>
  /// Uses central-style differences over the four base heights of the cell, without quad stamps; a
  /// flat cell gives (0, 1, 0), and slopes tilt away from higher corners before normalizing.
  /// </summary>
  public Vector3 CalculateNormal(FixedVector3D worldPosition) {
    int x = Mathf.Clamp((worldPosition.x >> m_scaleShift) + (m_resolution >> 1), 0, m_resolution - 1);
    int z = Mathf.Clamp((worldPosition.z >> m_scaleShift) + (m_resolution >> 1), 0, m_resolution - 1);
    float height00 = GetHeight(x, z);
    float height10 = GetHeight(Mathf.Min(x + 1, m_resolution - 1), z);
    float height01 = GetHeight(x, Mathf.Min(z + 1, m_resolution - 1));
    float height11 = GetHeight(Mathf.Min(x + 1, m_resolution - 1), Mathf.Min(z + 1, m_resolution - 1));
    Vector3 normal = new Vector3((height00 + height01 - height10 - height11) * 0.125f, 1f, (height00 + height10 - height01 - height11) * 0.125f);
    normal.Normalize();
    return normal;
  }
  /// <summary>
  /// Same triangle interpolation as the float overload but stays in fixed point; the
  /// double-buffered path has no null check on m_finalHeights.
  /// </summary>
  public int SampleFinalHeight(FixedVector3D worldPosition) {
    if (m_doubleBuffered) {
      int x = Mathf.Clamp((worldPosition.x >> m_scaleShift) + (m_resolution >> 1), 0, m_resolution - 1);
      int z = Mathf.Clamp((worldPosition.z >> m_scaleShift) + (m_resolution >> 1), 0, m_resolution - 1);
      int fracX = worldPosition.x >> m_scaleShift - 8 & 0xFF;
      int fracZ = worldPosition.z >> m_scaleShift - 8 & 0xFF;
      if (fracX > fracZ) {
        int upperHeight00 = m_finalHeights[z, x];
        int upperHeight10 = m_finalHeights[z, Mathf.Min(x + 1, m_resolution - 1)];
        int upperHeight11 = m_finalHeights[Mathf.Min(z + 1, m_resolution - 1), Mathf.Min(x + 1, m_resolution - 1)];
        return upperHeight00 + ((upperHeight10 - upperHeight00) * fracX >> 8) + ((upperHeight11 - upperHeight10) * fracZ >> 8);
      }
      int lowerHeight00 = m_finalHeights[z, x];
      int lowerHeight01 = m_finalHeights[Mathf.Min(z + 1, m_resolution - 1), x];
      int lowerHeight11 = m_finalHeights[Mathf.Min(z + 1, m_resolution - 1), Mathf.Min(x + 1, m_resolution - 1)];
      return lowerHeight00 + ((lowerHeight11 - lowerHeight01) * fracX >> 8) + ((lowerHeight01 - lowerHeight00) * fracZ >> 8);
    }
    return FixedMath.FloatToFixed(GetTile(worldPosition).SampleHeight((Vector3)worldPosition));
  }
  /// <summary>
  /// Nearest-vertex lookup with no interpolation; indices clamp to the grid edge.
  /// </summary>
  public int GetFinalHeight(FixedVector3D worldPosition) {
    if (m_doubleBuffered) {
      if (m_finalHeights != null) {
        int x = Mathf.Clamp((worldPosition.x >> m_scaleShift) + (m_resolution >> 1), 0, m_resolution - 1);
        int z = Mathf.Clamp((worldPosition.z >> m_scaleShift) + (m_resolution >> 1), 0, m_resolution - 1);
        return m_finalHeights[z, x];
      }
      return 0;
    }
    int x2 = Mathf.Clamp((worldPosition.x >> m_scaleShift) + (m_resolution >> 1), 0, m_resolution - 1);
    int z2 = Mathf.Clamp((worldPosition.z >> m_scaleShift) + (m_resolution >> 1), 0, m_resolution - 1);
    return FixedMath.FloatToFixed(GetTile(worldPosition).GetHeight(x2, z2));
  }
  /// <summary>
  /// Double-buffered results come from base heights, not final ones; otherwise every tile writes
  /// the part it owns into the shared array.
  /// </summary>
  public float[,] GetHeights(int x, int z, int w, int l) {
    if (m_doubleBuffered) {
      float[,] array = new float[l, w];
      for (int i = 0; i < l; i++) {
        for (int j = 0; j < w; j++) {
          array[i, j] = FixedMath.FixedToFloat(m_baseHeights[z + i, x + j]);
        }
      }
      return array;
    }
    float[,] array2 = new float[l, w];
    foreach (TerrainController terrainController in m_terrains) {
      terrainController.GetHeights(x, z, array2);
    }
    return array2;
  }
  public float GetHeight(int x, int z) {
    if (m_doubleBuffered) {
      return FixedMath.FixedToFloat(m_baseHeights[z, x]);
    }
    return GetTile(x, z).GetHeight(x, z);
  }
  /// <summary>
  /// Maps normalized coordinates so 0.5 lands on world 0, scaling by (m_scale * (resolution - 1))
  /// &gt;&gt; 10 before the final-height sample.
  /// </summary>
  public float GetInterpolatedHeight(float x, float z) {
    Vector3 worldPosition = new Vector3((x - 0.5f) * (float)(m_scale * (m_resolution - 1) >> 10), 0f, (z - 0.5f) * (float)(m_scale * (m_resolution - 1) >> 10));
    return SampleFinalHeight(worldPosition);
  }
  /// <summary>
  /// Holds the simulation data lock while it converts floats to offset fixed heights, updates
  /// m_baseHeights in double-buffered mode and rebuilds the region with the prepared buffer.
  /// </summary>
  public void SetHeights(int x, int z, float[,] h) {
    m_gameState.EnterSimulationData();
    try {
      int length = h.GetLength(0);
      int width = h.GetLength(1);
      m_tempHeights = new int[length, width];
      for (int i = 0; i < length; i++) {
        for (int j = 0; j < width; j++) {
          m_tempHeights[i, j] = Mathf.Max(0, FixedMath.FloatToFixed(h[i, j]) + 4194304);
        }
      }
      if (m_doubleBuffered) {
        for (int k = 0; k < length; k++) {
          for (int l = 0; l < width; l++) {
            m_baseHeights[z + k, x + l] = m_tempHeights[k, l] - 4194304;
          }
        }
      }
      // forceUpdate is false because m_tempHeights is already filled; width is h's second
      // dimension and length its first.
      TerrainModifiedImplementation(x, z, width, length, false, false);
    }
    finally {
      m_gameState.ExitSimulationData();
    }
  }
  /// <summary>
  /// Same as SetHeights but marks tile writes as delayed; the flag only matters without double
  /// buffering, and ApplyDelayedModifications must be called later to push them.
  /// </summary>
  public void SetHeightsDelayed(int x, int z, float[,] h) {
    m_gameState.EnterSimulationData();
    try {
      int length = h.GetLength(0);
      int width = h.GetLength(1);
      m_tempHeights = new int[length, width];
      for (int i = 0; i < length; i++) {
        for (int j = 0; j < width; j++) {
          m_tempHeights[i, j] = Mathf.Max(0, FixedMath.FloatToFixed(h[i, j]) + 4194304);
        }
      }
      if (m_doubleBuffered) {
        for (int k = 0; k < length; k++) {
          for (int l = 0; l < width; l++) {
            m_baseHeights[z + k, x + l] = m_tempHeights[k, l] - 4194304;
          }
        }
      }
      TerrainModifiedImplementation(x, z, width, length, false, true);
    }
    finally {
      m_gameState.ExitSimulationData();
    }
  }
  public void ApplyDelayedModifications() {
    for (int i = 0; i < m_terrains.Length; i++) {
      TerrainController terrainController = m_terrains[i];
      terrainController.ApplyDelayedHeightmapModification();
    }
  }
  /// <summary>
  /// Turns base cells into four-layer weights: the three stored layers move up one byte, dropping
  /// byte 3, and byte 0 becomes 255 minus their sum, masked to 8 bits; e.g. 30, 40, 0 give 185.
  /// </summary>
  public uint[,] GetAlphamaps(int x, int z, int w, int l) {
    uint[,] alphas = new uint[l, w];
    for (int i = 0; i < l; i++) {
      for (int j = 0; j < w; j++) {
        uint alpha = m_baseAlphas[z + i, x + j] << 8;
        alpha |= (255 - (alpha >> 8 & 0xFF) - (alpha >> 16 & 0xFF) - (alpha >> 24 & 0xFF) & 0xFF);
        alphas[i, j] = alpha;
      }
    }
    return alphas;
  }
  /// <summary>
  /// Reverses GetAlphamaps: shifting right 8 drops the derived byte and byte 3 is kept from the
  /// base. The caller's map is overwritten with base-layout values, which are then stored and sent
  /// to every tile.
  /// </summary>
  public void SetAlphamaps(int x, int z, uint[,] map) {
    int width = map.GetLength(1);
    int length = map.GetLength(0);
    for (int i = 0; i < length; i++) {
      for (int j = 0; j < width; j++) {
        map[i, j] = (m_baseAlphas[z + i, x + j] & 0xFF000000u | map[i, j] >> 8);
        m_baseAlphas[z + i, x + j] = map[i, j];
      }
    }
    foreach (TerrainController terrainController in m_terrains) {
      terrainController.SetAlphamaps(x, z, map);
    }
  }
  /// <summary>
  /// Double-buffered heights already live in m_baseHeights; otherwise the whole grid is copied back
  /// from the tiles.
  /// </summary>
  public void GetBaseHeights() {
    if (!m_doubleBuffered) {
      foreach (TerrainController terrainController in m_terrains) {
        terrainController.GetHeights(0, 0, m_baseHeights);
      }
    }
  }
  public int[,] GetBaseHeights(int x, int z, int w, int l) {
    if (m_doubleBuffered) {
      int[,] array = new int[l, w];
      for (int i = 0; i < l; i++) {
        for (int j = 0; j < w; j++) {
          array[i, j] = m_baseHeights[z + i, x + j];
        }
      }
      return array;
    }
    int[,] array2 = new int[l, w];
    foreach (TerrainController terrainController in m_terrains) {
      terrainController.GetHeights(x, z, array2);
    }
    return array2;
  }
  public uint[,] GetBaseAlphas(int x, int z, int w, int l) {
    uint[,] alphas = new uint[l, w];
    for (int i = 0; i < l; i++) {
      for (int j = 0; j < w; j++) {
        alphas[i, j] = m_baseAlphas[z + i, x + j];
      }
    }
    return alphas;
  }
  /// <summary>
  /// True only when every vertex in the square of half-size w around a is below -10240; always
  /// false without double buffering.
  /// </summary>
  public bool CheckWaterArea(FixedVector3D a, int w) {
    if (!m_doubleBuffered) {
      return false;
    }
    int minX = Mathf.Max((a.x - w >> m_scaleShift) + (m_resolution >> 1), 0);
    int maxX = Mathf.Min((a.x + w >> m_scaleShift) + (m_resolution >> 1), m_resolution - 1);
    int minZ = Mathf.Max((a.z - w >> m_scaleShift) + (m_resolution >> 1), 0);
    int maxZ = Mathf.Min((a.z + w >> m_scaleShift) + (m_resolution >> 1), m_resolution - 1);
    for (int i = minZ; i <= maxZ; i++) {
      for (int j = minX; j <= maxX; j++) {
        if (m_baseHeights[i, j] >= -10240) {
          return false;
        }
      }
    }
    return true;
  }
  /// <summary>
  /// Walks two rails, offset w to each side of the line a to b along its perpendicular, in steps of
  /// about one grid spacing; any vertex on either rail at or above -10240 returns false.
  /// </summary>
  public bool CheckWaterPath(FixedVector3D a, FixedVector3D b, int w) {
    if (!m_doubleBuffered) {
      return false;
    }
    FixedVector3D delta = b - a;
    int length = FixedMath.VectorLength3D(delta);
    // steps = length >> shift + 1 and the loop samples steps + 1 points; the step is truncated by
    // integer division, so the last sample can fall short of b by a few units.
    int steps = (length >> m_scaleShift) + 1;
    int stepX = (b.x - a.x) / steps;
    int stepZ = (b.z - a.z) / steps;
    int rail1X = a.x + (int)((long)delta.z * (long)w / (long)Mathf.Max(1, length));
    int rail1Z = a.z - (int)((long)delta.x * (long)w / (long)Mathf.Max(1, length));
    int rail2X = a.x - (int)((long)delta.z * (long)w / (long)Mathf.Max(1, length));
    int rail2Z = a.z + (int)((long)delta.x * (long)w / (long)Mathf.Max(1, length));
    for (int i = 0; i <= steps; i++) {
      int x = Mathf.Clamp((rail1X >> m_scaleShift) + (m_resolution >> 1), 0, m_resolution - 1);
      int z = Mathf.Clamp((rail1Z >> m_scaleShift) + (m_resolution >> 1), 0, m_resolution - 1);
      if (m_baseHeights[z, x] >= -10240) {
        return false;
      }
      x = Mathf.Clamp((rail2X >> m_scaleShift) + (m_resolution >> 1), 0, m_resolution - 1);
      z = Mathf.Clamp((rail2Z >> m_scaleShift) + (m_resolution >> 1), 0, m_resolution - 1);
      if (m_baseHeights[z, x] >= -10240) {
        return false;
      }
      rail1X += stepX;
      rail1Z += stepZ;
      rail2X += stepX;
      rail2Z += stepZ;
    }
    return true;
  }
  /// <summary>
  /// Stamps the quad a, b, c, d, taken in edge order a-b, b-c, c-d, d-a, into the temp buffers:
  /// heights interpolated from corner y values and, optionally, one alpha layer blended by distance
  /// to the edges.
  /// </summary>
  public void ModifyTerrainWithQuad(FixedVector3D a, FixedVector3D b, FixedVector3D c, FixedVector3D d, int edges, bool fake, bool setMax, bool setMin, bool setHeights, int setAlpha) {
    // setAlpha packs the target weight in its low byte and the layer byte index above it, e.g.
    // layer 2 at weight 200 is 712; -1 stays -1 after the arithmetic shift and means no alpha.
    int targetWeight = setAlpha & 0xFF;
    setAlpha >>= 8;
    int margin = (setAlpha != -1) ? 1 : 0;
    // The vertex box is widened by one when painting alpha and clamped to the clip rectangle, so
    // nested calls stay inside the region being rebuilt.
    int minX = Mathf.Max((Mathf.Min(a.x, b.x, c.x, d.x) >> m_scaleShift) + (m_resolution >> 1) - margin, m_clipX);
    int minZ = Mathf.Max((Mathf.Min(a.z, b.z, c.z, d.z) >> m_scaleShift) + (m_resolution >> 1) - margin, m_clipZ);
    int maxX = Mathf.Min((Mathf.Max(a.x, b.x, c.x, d.x) + m_scale - 1 >> m_scaleShift) + (m_resolution >> 1) + margin, m_clipX + m_clipW - 1);
    int maxZ = Mathf.Min((Mathf.Max(a.z, b.z, c.z, d.z) + m_scale - 1 >> m_scaleShift) + (m_resolution >> 1) + margin, m_clipZ + m_clipL - 1);
    int width = maxX - minX + 1;
    int length = maxZ - minZ + 1;
    // Empty boxes, or boxes with no full alpha cell, return before touching any buffer.
    if (width <= margin || length <= margin) {
      return;
    }
    if (!m_modifiedProcessing) {
      if (setHeights) {
        m_tempHeights = GetBaseHeights(minX, minZ, width, length);
        for (int i = 0; i < length; i++) {
          for (int j = 0; j < width; j++) {
            m_tempHeights[i, j] = Mathf.Max(0, m_tempHeights[i, j] + 4194304);
          }
        }
      }
      if (setAlpha != -1) {
        m_tempAlphas = GetBaseAlphas(minX, minZ, width - 1, length - 1);
      }
    }
    // A fake call changes nothing; when not nested it only rebuilds the box so overlapping objects
    // stamp again.
    if (fake) {
      if (!m_modifiedProcessing) {
        TerrainModifiedImplementation(minX, minZ, width, length, false, false);
      }
      return;
    }
    // Heights are interpolated along AB and along DC, then blended between those two lines along
    // the axis joining their midpoints; zero lengths become 1 to avoid dividing by zero.
    FixedVector2D midAB = new FixedVector2D(a.x + b.x >> 1, a.z + b.z >> 1);
    FixedVector2D midDC = new FixedVector2D(c.x + d.x >> 1, c.z + d.z >> 1);
    FixedVector2D midline = midDC - midAB;
    int midlineLength = FixedMath.Normalize2D(ref midline, 1024);
    if (midlineLength == 0) {
      midlineLength = 1;
    }
    FixedVector2D dirAB = new FixedVector2D(b.x - a.x, b.z - a.z);
    int lengthAB = FixedMath.Normalize2D(ref dirAB, 1024);
    if (lengthAB == 0) {
      lengthAB = 1;
    }
    FixedVector2D dirDC = new FixedVector2D(c.x - d.x, c.z - d.z);
    int lengthDC = FixedMath.Normalize2D(ref dirDC, 1024);
    if (lengthDC == 0) {
      lengthDC = 1;
    }
    int offsetX = 0;
    int offsetZ = 0;
    if (m_modifiedProcessing) {
      offsetX = minX - m_clipX;
      offsetZ = minZ - m_clipZ;
    }
    if (m_tempHeights != null && setHeights) {
      for (int i = 0; i < length; i++) {
        for (int j = 0; j < width; j++) {
          FixedVector2D point = new FixedVector2D(+minX + j - (m_resolution >> 1) << m_scaleShift, minZ + i - (m_resolution >> 1) << m_scaleShift);
          int outsideSides = 0;
          // A negative cross product puts the point on the right of the directed edge, counted
          // here as outside; each outside edge sets its own bit.
          if ((long)(point.x - a.x) * (long)(b.z - a.z) - (long)(point.z - a.z) * (long)(b.x - a.x) < 0L) {
            outsideSides |= 1;
          }
          if ((long)(point.x - b.x) * (long)(c.z - b.z) - (long)(point.z - b.z) * (long)(c.x - b.x) < 0L) {
            outsideSides |= 2;
          }
          if ((long)(point.x - c.x) * (long)(d.z - c.z) - (long)(point.z - c.z) * (long)(d.x - c.x) < 0L) {
            outsideSides |= 4;
          }
          if ((long)(point.x - d.x) * (long)(a.z - d.z) - (long)(point.z - d.z) * (long)(a.x - d.x) < 0L) {
            outsideSides |= 8;
          }
          if (outsideSides != 0) {
            // Outside points are skipped unless every edge they are outside of is allowed in
            // edges, and even then only within m_scale of that edge on both axes.
            if ((~edges & outsideSides) != 0) {
              continue;
            }
            if ((outsideSides & 1) != 0) {
              FixedVector2D offset = FixedMath.OffsetToLine2D(new FixedVector2D(b.x - a.x, b.z - a.z), new FixedVector2D(a.x - point.x, a.z - point.z));
              if (offset.x < -m_scale || offset.x > m_scale || offset.z < -m_scale || offset.z > m_scale) {
                continue;
              }
            }
            if ((outsideSides & 2) != 0) {
              FixedVector2D offset = FixedMath.OffsetToLine2D(new FixedVector2D(c.x - b.x, c.z - b.z), new FixedVector2D(b.x - point.x, b.z - point.z));
              if (offset.x < -m_scale || offset.x > m_scale || offset.z < -m_scale || offset.z > m_scale) {
                continue;
              }
            }
            if ((outsideSides & 4) != 0) {
              FixedVector2D offset = FixedMath.OffsetToLine2D(new FixedVector2D(d.x - c.x, d.z - c.z), new FixedVector2D(c.x - point.x, c.z - point.z));
              if (offset.x < -m_scale || offset.x > m_scale || offset.z < -m_scale || offset.z > m_scale) {
                continue;
              }
            }
            if ((outsideSides & 8) != 0) {
              FixedVector2D offset = FixedMath.OffsetToLine2D(new FixedVector2D(a.x - d.x, a.z - d.z), new FixedVector2D(d.x - point.x, d.z - point.z));
              if (offset.x < -m_scale || offset.x > m_scale || offset.z < -m_scale || offset.z > m_scale) {
                continue;
              }
            }
          }
          FixedVector2D fromMid = point - midAB;
          // Each projection is divided by the segment length, and the >> 10 below then treats 1024
          // as the whole segment, so these act as 10-bit fractions.
          long alongMid = ((long)fromMid.x * (long)midline.x + (long)fromMid.z * (long)midline.z) / midlineLength;
          FixedVector2D fromA = new FixedVector2D(point.x - a.x, point.z - a.z);
          long alongAB = ((long)fromA.x * (long)dirAB.x + (long)fromA.z * (long)dirAB.z) / lengthAB;
          FixedVector2D fromD = new FixedVector2D(point.x - d.x, point.z - d.z);
          long alongDC = ((long)fromD.x * (long)dirDC.x + (long)fromD.z * (long)dirDC.z) / lengthDC;
          long heightAB = a.y + ((long)(b.y - a.y) * alongAB >> 10);
          long heightDC = d.y + ((long)(c.y - d.y) * alongDC >> 10);
          int height = Mathf.Max(0, (int)(heightAB + ((heightDC - heightAB) * alongMid >> 10)) + 4194304);
          int currentHeight = m_tempHeights[offsetZ + i, offsetX + j];
          // setMin only raises vertices no quad has marked yet and keeps them positive, so a later
          // plain quad can still claim them.
          if (setMin) {
            if (currentHeight >= 0) {
              height = Mathf.Max(currentHeight, height);
              m_tempHeights[offsetZ + i, offsetX + j] = height;
            }
          }
          else {
            // Otherwise the new height is stored negated as a mark; if an earlier quad already
            // marked the vertex, or setMax is set, the lower of the two wins.
            if (currentHeight < 0 || setMax) {
              height = Mathf.Min(Mathf.Abs(currentHeight), height);
            }
            m_tempHeights[offsetZ + i, offsetX + j] = -height;
          }
        }
      }
    }
    if (m_tempAlphas != null && setAlpha != -1) {
      for (int i = 0; i < length - 1; i++) {
        for (int j = 0; j < width - 1; j++) {
          // Alpha cells are tested at their centres, half a grid spacing past the cell's lower
          // vertex.
          FixedVector2D cellCenter = new FixedVector2D((minX + j - (m_resolution >> 1) << m_scaleShift) + (1 << m_scaleShift >> 1), (minZ + i - (m_resolution >> 1) << m_scaleShift) + (1 << m_scaleShift >> 1));
          int outsideSides = 0;
          if ((long)(cellCenter.x - a.x) * (long)(b.z - a.z) - (long)(cellCenter.z - a.z) * (long)(b.x - a.x) < 0L) {
            outsideSides |= 1;
          }
          if ((long)(cellCenter.x - b.x) * (long)(c.z - b.z) - (long)(cellCenter.z - b.z) * (long)(c.x - b.x) < 0L) {
            outsideSides |= 2;
          }
          if ((long)(cellCenter.x - c.x) * (long)(d.z - c.z) - (long)(cellCenter.z - c.z) * (long)(d.x - c.x) < 0L) {
            outsideSides |= 4;
          }
          if ((long)(cellCenter.x - d.x) * (long)(a.z - d.z) - (long)(cellCenter.z - d.z) * (long)(a.x - d.x) < 0L) {
            outsideSides |= 8;
          }
          if ((~edges & outsideSides) != 0) {
            continue;
          }
          // Tracks the smallest squared distance to an edge that applies, negated for edges the
          // centre is outside of, starting from 1 << 30 when none applies.
          long minDistanceSq = 1073741824L;
          FixedVector2D offset = FixedMath.OffsetToLine2D(new FixedVector2D(b.x - a.x, b.z - a.z), new FixedVector2D(a.x - cellCenter.x, a.z - cellCenter.z));
          long distanceSq = FixedMath.VectorLengthSq2D(offset);
          if ((outsideSides & 1) != 0) {
            if (offset.x < -m_scale || offset.x > m_scale || offset.z < -m_scale || offset.z > m_scale) {
              continue;
            }
            distanceSq = -distanceSq;
          }
          // An edge counts if it is allowed in edges or the centre lies outside it, so disallowed
          // inner edges do not fade the paint.
          if (distanceSq < minDistanceSq && ((edges | outsideSides) & 1) != 0) {
            minDistanceSq = distanceSq;
          }
          offset = FixedMath.OffsetToLine2D(new FixedVector2D(c.x - b.x, c.z - b.z), new FixedVector2D(b.x - cellCenter.x, b.z - cellCenter.z));
          distanceSq = FixedMath.VectorLengthSq2D(offset);
          if ((outsideSides & 2) != 0) {
            if (offset.x < -m_scale || offset.x > m_scale || offset.z < -m_scale || offset.z > m_scale) {
              continue;
            }
            distanceSq = -distanceSq;
          }
          if (distanceSq < minDistanceSq && ((edges | outsideSides) & 2) != 0) {
            minDistanceSq = distanceSq;
          }
          offset = FixedMath.OffsetToLine2D(new FixedVector2D(d.x - c.x, d.z - c.z), new FixedVector2D(c.x - cellCenter.x, c.z - cellCenter.z));
          distanceSq = FixedMath.VectorLengthSq2D(offset);
          if ((outsideSides & 4) != 0) {
            if (offset.x < -m_scale || offset.x > m_scale || offset.z < -m_scale || offset.z > m_scale) {
              continue;
            }
            distanceSq = -distanceSq;
          }
          if (distanceSq < minDistanceSq && ((edges | outsideSides) & 4) != 0) {
            minDistanceSq = distanceSq;
          }
          offset = FixedMath.OffsetToLine2D(new FixedVector2D(a.x - d.x, a.z - d.z), new FixedVector2D(d.x - cellCenter.x, d.z - cellCenter.z));
          distanceSq = FixedMath.VectorLengthSq2D(offset);
          if ((outsideSides & 8) != 0) {
            if (offset.x < -m_scale || offset.x > m_scale || offset.z < -m_scale || offset.z > m_scale) {
              continue;
            }
            distanceSq = -distanceSq;
          }
          if (distanceSq < minDistanceSq && ((edges | outsideSides) & 8) != 0) {
            minDistanceSq = distanceSq;
          }
          uint cellAlphas = m_tempAlphas[offsetZ + i, offsetX + j];
          // Byte 3 is centred on 128: a target below 128 can only push it further down and a
          // target at or above 128 only further up; a weight under 128 with a high target is
          // written back unchanged.
          if (setAlpha == 3) {
            uint weight = cellAlphas >> (setAlpha << 3) & 0xFFu;
            if (targetWeight < 128) {
              weight = (uint)(128 - Mathf.Clamp((int)(minDistanceSq + (2 << (m_scaleShift << 1)) >> 18) * (128 - targetWeight) >> 8, Mathf.Max(0, 128 - (int)weight), Mathf.Max(128 - targetWeight, 128 - (int)weight)));
            }
            else if (weight >= 128) {
              weight = (uint)(128 + Mathf.Clamp((int)(minDistanceSq + (2 << (m_scaleShift << 1)) >> 18) * (targetWeight - 128) >> 8, (int)(weight - 128), (int)Mathf.Max(targetWeight, weight) - 128));
            }
            m_tempAlphas[offsetZ + i, offsetX + j] = (cellAlphas & ~(255u << (setAlpha << 3)));
            m_tempAlphas[offsetZ + i, offsetX + j] |= weight << (setAlpha << 3);
          }
          else {
            uint weight = cellAlphas >> (setAlpha << 3) & 0xFFu;
            // Factor (minDistanceSq + 2 << 2shift) >> 18 is 128 on an edge when shift is 12,
            // giving half the target, and reaches 256 about 5793 units inside; the clamp never
            // lowers the current weight or goes past max(target, current).
            weight = (uint)Mathf.Clamp((int)(minDistanceSq + (2 << (m_scaleShift << 1)) >> 18) * targetWeight >> 8, (int)weight, Mathf.Max(targetWeight, weight));
            m_tempAlphas[offsetZ + i, offsetX + j] = (cellAlphas & ~(255u << (setAlpha << 3)));
            m_tempAlphas[offsetZ + i, offsetX + j] |= weight << (setAlpha << 3);
          }
        }
      }
    }
    // Only a top-level call publishes; nested calls leave that to the
    // TerrainModifiedImplementation already running.
    if (!m_modifiedProcessing) {
      TerrainModifiedImplementation(minX, minZ, width, length, false, false);
    }
  }
}
