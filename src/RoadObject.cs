/*
 * Builds and shows the geometry of one road from its RoadData. GenerateMesh walks the Bezier
 * segments twice: the first walk counts sub-segments and bridge, tunnel and platform runs to size
 * the arrays in a MeshData kept on the RoadData, the second calls createVertexRow,
 * createBridgeVertexRow and createTunnelVertexRow, which append vertex pairs row by row while
 * addTriangle joins each pair to its match one row back. Tram, trolley-wire and pillar meshes are
 * built alongside. UpdateObjects then puts the shared meshes on this component and on pooled child
 * objects by LOD, and FinalizeMesh frees the arrays and may add a LOD mesh.
 */
using System;
using System.Threading;
using UnityEngine;

/// <summary>
/// The meshes this component shows live in RoadData.m_generatedMeshes, are built by the static
/// methods below and are only borrowed here; what the instance itself manages is its child objects,
/// its HUD object and the materials it references.
/// </summary>
public class RoadObject : RoadBaseObject
{
    /// <summary>
    /// Child that draws m_bMesh, which holds both the bridge rows and the tunnel rows.
    /// UpdateObjects creates it when that mesh exists and releases it, to the pool or by Destroy,
    /// when the mesh is gone.
    /// </summary>
    [NonSerialized]
    public BridgeObject m_bridgeObject;
    /// <summary>
    /// Child that draws the pillar mesh m_pMesh, created from the type's m_bridgePillar prefab.
    /// </summary>
    [NonSerialized]
    public PillarObject m_pillarObject;
    /// <summary>
    /// Child that draws the tram-rail mesh m_tMesh; it gets its own material copy when first
    /// created so per-object shader values can be set on it.
    /// </summary>
    [NonSerialized]
    public TrackObject m_trackObject;
    /// <summary>
    /// Child that draws the trolley-wire mesh m_oMesh, with its own material copy like the track
    /// child.
    /// </summary>
    [NonSerialized]
    public TrolleyObject m_trolleyObject;
    /// <summary>
    /// Separate instance of the type's HUD prefab that draws the main mesh a second time. It exists
    /// only while the road has a main mesh, m_objectID is 0 and m_canShowHUD is set.
    /// </summary>
    [NonSerialized]
    public GameObject m_hudObject;
    /// <summary>
    /// Set on the renderer whenever the full main mesh is shown; destroyed in OnDestroy.
    /// </summary>
    [NonSerialized]
    public Material m_mainMaterial;
    /// <summary>
    /// Copy of the HUD prefab's material, made the first time a HUD object is created and handed to
    /// later HUD objects, so recreating the HUD does not copy the material again.
    /// </summary>
    [NonSerialized]
    public Material m_hudMaterial;
    /// <summary>
    /// Set on the renderer together with m_lMesh when LOD 3 is shown.
    /// </summary>
    public Material m_lodMaterial;
    /// <summary>
    /// The renderer and filter are looked up lazily, by whichever of SetCurrentLod or UpdateObjects
    /// runs first, and then kept.
    /// </summary>
    [NonSerialized]
    private MeshRenderer m_meshRenderer;
    [NonSerialized]
    private MeshFilter m_meshFilter;

    /// <summary>
    /// Per-road geometry shared by the generator and the display. The arrays are CPU-side buffers
    /// sized exactly to the counts GenerateMesh computes and filled in place; the Mesh fields are
    /// the uploaded results that renderers point at. Arrays without a prefix are written by
    /// createVertexRow, the b arrays by createBridgeVertexRow and createTunnelVertexRow, the t
    /// arrays per tram lane, the o arrays for trolley wires and poles, the p arrays for pillars.
    /// </summary>
    public class MeshData
    {
        /// <summary>
        /// Rows of the road surface. Each ordinary row holds polyCount vertex pairs laid across the
        /// road, so pair k of one row sits polyCount * 2 vertices after pair k of the row before;
        /// addTriangle relies on that spacing.
        /// </summary>
        [NonSerialized]
        public Vector3[] m_vertices;
        [NonSerialized]
        public Vector3[] m_normals;
        [NonSerialized]
        public Vector2[] m_uvs;
        [NonSerialized]
        public Vector2[] m_uvs1;
        /// <summary>
        /// Six indices per quad. The array is sized before the second pass, so each addTriangle
        /// call that emits must have been counted in triangleCount.
        /// </summary>
        [NonSerialized]
        public int[] m_triangles;
        /// <summary>
        /// One block for two kinds of rows: bridge rows, ten pairs each, fill the start of the
        /// array and tunnel rows, also ten pairs, follow from the offset where the bridge part
        /// ends.
        /// </summary>
        [NonSerialized]
        public Vector3[] m_bVertices;
        [NonSerialized]
        public Vector3[] m_bNormals;
        [NonSerialized]
        public Vector2[] m_bUvs;
        /// <summary>
        /// Every entry is zero except the tunnel ceiling and roof vertices, whose red channel is
        /// set to 1.
        /// </summary>
        [NonSerialized]
        public Color[] m_bColors;
        [NonSerialized]
        public int[] m_bTriangles;
        [NonSerialized]
        public Vector3[] m_pVertices;
        [NonSerialized]
        public Vector3[] m_pNormals;
        [NonSerialized]
        public Vector2[] m_pUvs;
        [NonSerialized]
        public int[] m_pTriangles;
        [NonSerialized]
        public Vector3[] m_tVertices;
        [NonSerialized]
        public Vector3[] m_tNormals;
        [NonSerialized]
        public Vector2[] m_tUvs;
        [NonSerialized]
        public int[] m_tTriangles;
        [NonSerialized]
        public Vector3[] m_oVertices;
        [NonSerialized]
        public Vector3[] m_oNormals;
        [NonSerialized]
        public Vector2[] m_oUvs;
        [NonSerialized]
        public int[] m_oTriangles;
        /// <summary>
        /// Main surface mesh. It is reused across regenerations and is also what the HUD object
        /// draws.
        /// </summary>
        [NonSerialized]
        public Mesh m_mesh;
        /// <summary>
        /// The one LOD mesh, built by FinalizeMesh for long roads and destroyed by UnFinalizeMesh;
        /// UpdateObjects shows it only at LOD 3.
        /// </summary>
        [NonSerialized]
        public Mesh m_lMesh;
        [NonSerialized]
        public Mesh m_bMesh;
        [NonSerialized]
        public Mesh m_tMesh;
        [NonSerialized]
        public Mesh m_oMesh;
        [NonSerialized]
        public Mesh m_pMesh;

        /// <summary>
        /// Drops every buffer and destroys each mesh that exists, setting its field to null so the
        /// MeshData keeps no reference to a destroyed object. GenerateMesh calls this when the road
        /// has no segments or lanes and then discards the MeshData itself.
        /// </summary>
        public void DestroyData()
        {
            this.m_vertices = null;
            this.m_normals = null;
            this.m_uvs = null;
            this.m_uvs1 = null;
            this.m_triangles = null;
            this.m_bVertices = null;
            this.m_bNormals = null;
            this.m_bUvs = null;
            this.m_bColors = null;
            this.m_bTriangles = null;
            this.m_pVertices = null;
            this.m_pNormals = null;
            this.m_pUvs = null;
            this.m_pTriangles = null;
            this.m_tVertices = null;
            this.m_tNormals = null;
            this.m_tUvs = null;
            this.m_tTriangles = null;
            this.m_oVertices = null;
            this.m_oNormals = null;
            this.m_oUvs = null;
            this.m_oTriangles = null;
            // The same check-destroy-clear step is applied to each of the six meshes; an absent
            // mesh is skipped.
            if ((UnityEngine.Object)this.m_mesh != (UnityEngine.Object)null)
            {
                UnityEngine.Object.Destroy((UnityEngine.Object)this.m_mesh);
                this.m_mesh = (Mesh)null;
            }
            if ((UnityEngine.Object)this.m_lMesh != (UnityEngine.Object)null)
            {
                UnityEngine.Object.Destroy((UnityEngine.Object)this.m_lMesh);
                this.m_lMesh = (Mesh)null;
            }
            if ((UnityEngine.Object)this.m_bMesh != (UnityEngine.Object)null)
            {
                UnityEngine.Object.Destroy((UnityEngine.Object)this.m_bMesh);
                this.m_bMesh = (Mesh)null;
            }
            if ((UnityEngine.Object)this.m_tMesh != (UnityEngine.Object)null)
            {
                UnityEngine.Object.Destroy((UnityEngine.Object)this.m_tMesh);
                this.m_tMesh = (Mesh)null;
            }
            if ((UnityEngine.Object)this.m_oMesh != (UnityEngine.Object)null)
            {
                UnityEngine.Object.Destroy((UnityEngine.Object)this.m_oMesh);
                this.m_oMesh = (Mesh)null;
            }
            if (!((UnityEngine.Object)this.m_pMesh != (UnityEngine.Object)null))
                return;
            UnityEngine.Object.Destroy((UnityEngine.Object)this.m_pMesh);
            this.m_pMesh = (Mesh)null;
        }
    }

    /// <summary>
    /// Unity calls this when the component is destroyed. Each material reference that is set is
    /// destroyed and the field cleared; m_hudMaterial is the copy made in UpdateObjects.
    /// </summary>
    private void OnDestroy()
    {
        if ((UnityEngine.Object)this.m_mainMaterial != (UnityEngine.Object)null)
        {
            UnityEngine.Object.Destroy((UnityEngine.Object)this.m_mainMaterial);
            this.m_mainMaterial = (Material)null;
        }
        if ((UnityEngine.Object)this.m_hudMaterial != (UnityEngine.Object)null)
        {
            UnityEngine.Object.Destroy((UnityEngine.Object)this.m_hudMaterial);
            this.m_hudMaterial = (Material)null;
        }
        if (!((UnityEngine.Object)this.m_lodMaterial != (UnityEngine.Object)null))
            return;
        UnityEngine.Object.Destroy((UnityEngine.Object)this.m_lodMaterial);
        this.m_lodMaterial = (Material)null;
    }

    /// <summary>
    /// Stores the LOD and reapplies meshes through UpdateObjects. The component lookup is repeated
    /// here because this can run before UpdateObjects ever has. m_objectData must already hold a
    /// RoadData, since UpdateObjects casts and reads it.
    /// </summary>
    public override void SetCurrentLod(int lod)
    {
        if ((UnityEngine.Object)this.m_meshFilter == (UnityEngine.Object)null)
        {
            this.m_meshFilter = this.GetComponent<MeshFilter>();
            this.m_meshRenderer = this.GetComponent<MeshRenderer>();
        }
        this.m_currentLod = lod;
        this.UpdateObjects();
    }

    /// <summary>
    /// Returns this road and each child it holds to gameState's instance pool, each keyed by the
    /// prefab it came from in typeInfo. Children are released first and this object last, since
    /// this object is itself the pooled instance.
    /// </summary>
    public void DestroyInstance(GameState gameState, RoadTypeDataStore.RoadTypeInfo typeInfo)
    {
        if ((UnityEngine.Object)this.m_bridgeObject != (UnityEngine.Object)null)
        {
            // The shared mesh is detached before release so a pooled object that is handed out
            // again does not keep drawing this road's mesh; the same step precedes each release
            // below.
            this.m_bridgeObject.m_bMeshFilter.sharedMesh = (Mesh)null;
            gameState.m_instancePool.DestroyInstance(typeInfo.m_bridgePrefab, this.m_bridgeObject);
            this.m_bridgeObject = (BridgeObject)null;
        }
        if ((UnityEngine.Object)this.m_pillarObject != (UnityEngine.Object)null)
        {
            this.m_pillarObject.m_pMeshFilter.sharedMesh = (Mesh)null;
            gameState.m_instancePool.DestroyInstance(typeInfo.m_bridgePillar, this.m_pillarObject);
            this.m_pillarObject = (PillarObject)null;
        }
        if ((UnityEngine.Object)this.m_trackObject != (UnityEngine.Object)null)
        {
            this.m_trackObject.m_tMeshFilter.sharedMesh = (Mesh)null;
            gameState.m_instancePool.DestroyInstance(typeInfo.m_trackPrefab, this.m_trackObject);
            this.m_trackObject = (TrackObject)null;
        }
        if ((UnityEngine.Object)this.m_trolleyObject != (UnityEngine.Object)null)
        {
            this.m_trolleyObject.m_oMeshFilter.sharedMesh = (Mesh)null;
            gameState.m_instancePool.DestroyInstance(typeInfo.m_trolleyPrefab, this.m_trolleyObject);
            this.m_trolleyObject = (TrolleyObject)null;
        }
        // Unbinds the road data so a reused instance starts with no road attached.
        this.m_objectData = (ObjectData)null;
        if ((UnityEngine.Object)this.m_meshFilter != (UnityEngine.Object)null)
            this.m_meshFilter.sharedMesh = (Mesh)null;
        // This object's own filter was cleared just above, so it returns to the pool with no mesh
        // on it.
        gameState.m_instancePool.DestroyInstance(typeInfo.m_roadPrefab, this);
    }

    /// <summary>
    /// Brings this component and its children in line with RoadData.m_generatedMeshes. It picks the
    /// main or LOD mesh, then for bridge, track, trolley and pillar creates or reuses a child when
    /// the matching mesh exists and releases it when it does not, and finally adds or removes the
    /// HUD. Children come from the instance pool when objectData.m_gameState is set; without it
    /// they are instantiated directly under this transform and destroyed with Destroy. Called by
    /// SetCurrentLod and at the end of GenerateMesh.
    /// </summary>
    private void UpdateObjects()
    {
        RoadData objectData = (RoadData)this.m_objectData;
        // Local LOD that may be lowered to 1 below. Bridge and pillar read this local value, while
        // track and trolley read m_currentLod.
        int currentLod = this.m_currentLod;
        // Components may not be cached yet if neither SetCurrentLod nor an earlier call has run.
        if ((UnityEngine.Object)this.m_meshFilter == (UnityEngine.Object)null)
        {
            this.m_meshFilter = this.GetComponent<MeshFilter>();
            this.m_meshRenderer = this.GetComponent<MeshRenderer>();
        }
        if (objectData.m_generatedMeshes != null)
        {
            // LOD 3 uses the LOD mesh only when FinalizeMesh has built one, that is for roads long
            // enough.
            if (currentLod == 3 && (UnityEngine.Object)objectData.m_generatedMeshes.m_lMesh != (UnityEngine.Object)null)
            {
                this.m_meshFilter.sharedMesh = objectData.m_generatedMeshes.m_lMesh;
                this.m_meshRenderer.sharedMaterial = this.m_lodMaterial;
                // Shadow casting follows whether the road has a bridge mesh.
                this.m_meshRenderer.castShadows = (UnityEngine.Object)objectData.m_generatedMeshes.m_bMesh != (UnityEngine.Object)null;
            }
            else
            {
                // Any other case shows the full mesh and is treated as LOD 1 for the children that
                // read the local value. Example: lod 3 with m_lMesh null sets currentLod to 1, so
                // the bridge filter below still gets m_bMesh.
                currentLod = 1;
                this.m_meshFilter.sharedMesh = objectData.m_generatedMeshes.m_mesh;
                this.m_meshRenderer.sharedMaterial = this.m_mainMaterial;
                this.m_meshRenderer.castShadows = false;
            }
        }
        else
            this.m_meshFilter.sharedMesh = (Mesh)null;
        // Bridge child. The same create-or-release pattern is repeated for track, trolley and
        // pillar.
        if (objectData.m_generatedMeshes != null && (UnityEngine.Object)objectData.m_generatedMeshes.m_bMesh != (UnityEngine.Object)null)
        {
            if ((UnityEngine.Object)this.m_bridgeObject == (UnityEngine.Object)null)
            {
                if ((UnityEngine.Object)objectData.m_gameState != (UnityEngine.Object)null)
                {
                    bool isNew;
                    // isNew reports whether the pool had to create the object; only a new one
                    // needs a parent and its MeshFilter cached, a reused one keeps both from its
                    // earlier life.
                    this.m_bridgeObject = objectData.m_gameState.m_instancePool.CreateInstance<BridgeObject>(objectData.m_typeInfo.m_bridgePrefab, out isNew);
                    if (isNew)
                    {
                        // New pooled children are spread over the 32 parent transforms in
                        // m_poolRoadObjects, one after another.
                        this.m_bridgeObject.transform.parent = objectData.m_gameState.m_poolRoadObjects[objectData.m_gameState.m_nextRoadPoolIndex];
                        // Addition binds before &, so this is (index + 1) & 31 and wraps 31 back
                        // to 0.
                        objectData.m_gameState.m_nextRoadPoolIndex = objectData.m_gameState.m_nextRoadPoolIndex + 1 & 31;
                        this.m_bridgeObject.m_bMeshFilter = this.m_bridgeObject.GetComponent<MeshFilter>();
                    }
                }
                else
                {
                    // Without a game state the child is a plain instance parented here at local
                    // zero, so it moves with this transform.
                    this.m_bridgeObject = ((GameObject)UnityEngine.Object.Instantiate((UnityEngine.Object)objectData.m_typeInfo.m_bridgePrefab.gameObject)).GetComponent<BridgeObject>();
                    this.m_bridgeObject.transform.parent = this.transform;
                    this.m_bridgeObject.transform.localPosition = Vector3.zero;
                    this.m_bridgeObject.m_bMeshFilter = this.m_bridgeObject.GetComponent<MeshFilter>();
                }
            }
            // Visibility copies the road's flag; SetVisible keeps it in step afterwards.
            this.m_bridgeObject.renderer.enabled = objectData.m_visible;
            // At LOD 3 the child stays attached but draws nothing.
            this.m_bridgeObject.m_bMeshFilter.sharedMesh = currentLod < 3 ? objectData.m_generatedMeshes.m_bMesh : (Mesh)null;
            // Pooled children are not under this transform, so each update puts this object's
            // world position into their local position under the pool parent.
            if ((UnityEngine.Object)objectData.m_gameState != (UnityEngine.Object)null)
                this.m_bridgeObject.transform.localPosition = this.transform.position;
        }
        else if ((UnityEngine.Object)this.m_bridgeObject != (UnityEngine.Object)null)
        {
            // No bridge mesh any more: the mesh is detached, then the child goes back to the pool
            // or is destroyed, matching how it was created.
            this.m_bridgeObject.m_bMeshFilter.sharedMesh = (Mesh)null;
            if ((UnityEngine.Object)objectData.m_gameState != (UnityEngine.Object)null)
                objectData.m_gameState.m_instancePool.DestroyInstance(objectData.m_typeInfo.m_bridgePrefab, this.m_bridgeObject);
            else
                UnityEngine.Object.Destroy((UnityEngine.Object)this.m_bridgeObject);
            // Cleared so the next update with a bridge mesh creates or fetches a fresh child.
            this.m_bridgeObject = (BridgeObject)null;
        }
        if (objectData.m_generatedMeshes != null && (UnityEngine.Object)objectData.m_generatedMeshes.m_tMesh != (UnityEngine.Object)null)
        {
            if ((UnityEngine.Object)this.m_trackObject == (UnityEngine.Object)null)
            {
                // The pooled path overwrites isNew; the direct path sets it to true because the
                // instance is always new there.
                bool isNew = false;
                if ((UnityEngine.Object)objectData.m_gameState != (UnityEngine.Object)null)
                {
                    this.m_trackObject = objectData.m_gameState.m_instancePool.CreateInstance<TrackObject>(objectData.m_typeInfo.m_trackPrefab, out isNew);
                    if (isNew)
                    {
                        this.m_trackObject.transform.parent = objectData.m_gameState.m_poolRoadObjects[objectData.m_gameState.m_nextRoadPoolIndex];
                        objectData.m_gameState.m_nextRoadPoolIndex = objectData.m_gameState.m_nextRoadPoolIndex + 1 & 31;
                    }
                }
                else
                {
                    isNew = true;
                    this.m_trackObject = ((GameObject)UnityEngine.Object.Instantiate((UnityEngine.Object)objectData.m_typeInfo.m_trackPrefab.gameObject)).GetComponent<TrackObject>();
                    this.m_trackObject.transform.parent = this.transform;
                    this.m_trackObject.transform.localPosition = Vector3.zero;
                }
                // Only a newly made track needs its own material and cached filter; a reused
                // pooled one already has both.
                if (isNew)
                {
                    // The copy keeps the property changes below off the prefab's shared material.
                    this.m_trackObject.m_trackMaterial = (Material)UnityEngine.Object.Instantiate((UnityEngine.Object)objectData.m_typeInfo.m_trackPrefab.renderer.sharedMaterial);
                    this.m_trackObject.renderer.sharedMaterial = this.m_trackObject.m_trackMaterial;
                    this.m_trackObject.m_tMeshFilter = this.m_trackObject.GetComponent<MeshFilter>();
                }
                // Reset every time a track child is attached here, including a reused pooled one
                // that may still carry values from another road: emissive colour black and lane
                // index -1.
                this.m_trackObject.m_trackMaterial.SetColor("_EmissiveColor", new Color(0.0f, 0.0f, 0.0f, 0.0f));
                this.m_trackObject.m_trackMaterial.SetFloat("_LaneIndex", -1f);
            }
            this.m_trackObject.renderer.enabled = objectData.m_visible;
            // The track reads the field m_currentLod, not the local value that may have been
            // lowered to 1.
            this.m_trackObject.m_tMeshFilter.sharedMesh = this.m_currentLod < 3 ? objectData.m_generatedMeshes.m_tMesh : (Mesh)null;
            if ((UnityEngine.Object)objectData.m_gameState != (UnityEngine.Object)null)
                this.m_trackObject.transform.localPosition = this.transform.position;
        }
        else if ((UnityEngine.Object)this.m_trackObject != (UnityEngine.Object)null)
        {
            this.m_trackObject.m_tMeshFilter.sharedMesh = (Mesh)null;
            if ((UnityEngine.Object)objectData.m_gameState != (UnityEngine.Object)null)
                objectData.m_gameState.m_instancePool.DestroyInstance(objectData.m_typeInfo.m_trackPrefab, this.m_trackObject);
            else
                UnityEngine.Object.Destroy((UnityEngine.Object)this.m_trackObject);
            this.m_trackObject = (TrackObject)null;
        }
        // Trolley child, handled exactly like the track child with its own material copy.
        if (objectData.m_generatedMeshes != null && (UnityEngine.Object)objectData.m_generatedMeshes.m_oMesh != (UnityEngine.Object)null)
        {
            if ((UnityEngine.Object)this.m_trolleyObject == (UnityEngine.Object)null)
            {
                bool isNew = false;
                if ((UnityEngine.Object)objectData.m_gameState != (UnityEngine.Object)null)
                {
                    this.m_trolleyObject = objectData.m_gameState.m_instancePool.CreateInstance<TrolleyObject>(objectData.m_typeInfo.m_trolleyPrefab, out isNew);
                    if (isNew)
                    {
                        this.m_trolleyObject.transform.parent = objectData.m_gameState.m_poolRoadObjects[objectData.m_gameState.m_nextRoadPoolIndex];
                        objectData.m_gameState.m_nextRoadPoolIndex = objectData.m_gameState.m_nextRoadPoolIndex + 1 & 31;
                    }
                }
                else
                {
                    isNew = true;
                    this.m_trolleyObject = ((GameObject)UnityEngine.Object.Instantiate((UnityEngine.Object)objectData.m_typeInfo.m_trolleyPrefab.gameObject)).GetComponent<TrolleyObject>();
                    this.m_trolleyObject.transform.parent = this.transform;
                    this.m_trolleyObject.transform.localPosition = Vector3.zero;
                }
                if (isNew)
                {
                    // Fresh trolley objects get their own material copy so the shader values set
                    // below stay per object.
                    this.m_trolleyObject.m_trolleyMaterial = (Material)UnityEngine.Object.Instantiate((UnityEngine.Object)objectData.m_typeInfo.m_trolleyPrefab.renderer.sharedMaterial);
                    this.m_trolleyObject.renderer.sharedMaterial = this.m_trolleyObject.m_trolleyMaterial;
                    this.m_trolleyObject.m_oMeshFilter = this.m_trolleyObject.GetComponent<MeshFilter>();
                }
                // Same reset as for the track, applied on each attachment.
                this.m_trolleyObject.m_trolleyMaterial.SetColor("_EmissiveColor", new Color(0.0f, 0.0f, 0.0f, 0.0f));
                this.m_trolleyObject.m_trolleyMaterial.SetFloat("_LaneIndex", -1f);
            }
            this.m_trolleyObject.renderer.enabled = objectData.m_visible;
            // Like the track, this reads the field m_currentLod.
            this.m_trolleyObject.m_oMeshFilter.sharedMesh = this.m_currentLod < 3 ? objectData.m_generatedMeshes.m_oMesh : (Mesh)null;
            if ((UnityEngine.Object)objectData.m_gameState != (UnityEngine.Object)null)
                this.m_trolleyObject.transform.localPosition = this.transform.position;
        }
        else if ((UnityEngine.Object)this.m_trolleyObject != (UnityEngine.Object)null)
        {
            this.m_trolleyObject.m_oMeshFilter.sharedMesh = (Mesh)null;
            if ((UnityEngine.Object)objectData.m_gameState != (UnityEngine.Object)null)
                objectData.m_gameState.m_instancePool.DestroyInstance(objectData.m_typeInfo.m_trolleyPrefab, this.m_trolleyObject);
            else
                UnityEngine.Object.Destroy((UnityEngine.Object)this.m_trolleyObject);
            this.m_trolleyObject = (TrolleyObject)null;
        }
        // Pillar child, built from the m_bridgePillar prefab like the bridge child, with no
        // material copy.
        if (objectData.m_generatedMeshes != null && (UnityEngine.Object)objectData.m_generatedMeshes.m_pMesh != (UnityEngine.Object)null)
        {
            if ((UnityEngine.Object)this.m_pillarObject == (UnityEngine.Object)null)
            {
                if ((UnityEngine.Object)objectData.m_gameState != (UnityEngine.Object)null)
                {
                    bool isNew;
                    // The pillar uses the m_bridgePillar prefab both as the pool key here and when
                    // released.
                    this.m_pillarObject = objectData.m_gameState.m_instancePool.CreateInstance<PillarObject>(objectData.m_typeInfo.m_bridgePillar, out isNew);
                    if (isNew)
                    {
                        this.m_pillarObject.transform.parent = objectData.m_gameState.m_poolRoadObjects[objectData.m_gameState.m_nextRoadPoolIndex];
                        objectData.m_gameState.m_nextRoadPoolIndex = objectData.m_gameState.m_nextRoadPoolIndex + 1 & 31;
                        this.m_pillarObject.m_pMeshFilter = this.m_pillarObject.GetComponent<MeshFilter>();
                    }
                }
                else
                {
                    this.m_pillarObject = ((GameObject)UnityEngine.Object.Instantiate((UnityEngine.Object)objectData.m_typeInfo.m_bridgePillar.gameObject)).GetComponent<PillarObject>();
                    this.m_pillarObject.transform.parent = this.transform;
                    this.m_pillarObject.transform.localPosition = Vector3.zero;
                    this.m_pillarObject.m_pMeshFilter = this.m_pillarObject.GetComponent<MeshFilter>();
                }
            }
            ((Component)this.m_pillarObject).renderer.enabled = objectData.m_visible;
            // Pillars read the local LOD, so they stay visible when LOD 3 fell back to the main
            // mesh.
            this.m_pillarObject.m_pMeshFilter.sharedMesh = currentLod < 3 ? objectData.m_generatedMeshes.m_pMesh : (Mesh)null;
            if ((UnityEngine.Object)objectData.m_gameState != (UnityEngine.Object)null)
                this.m_pillarObject.transform.localPosition = this.transform.position;
        }
        else if ((UnityEngine.Object)this.m_pillarObject != (UnityEngine.Object)null)
        {
            this.m_pillarObject.m_pMeshFilter.sharedMesh = (Mesh)null;
            if ((UnityEngine.Object)objectData.m_gameState != (UnityEngine.Object)null)
                objectData.m_gameState.m_instancePool.DestroyInstance(objectData.m_typeInfo.m_bridgePillar, this.m_pillarObject);
            else
                UnityEngine.Object.Destroy((UnityEngine.Object)this.m_pillarObject);
            this.m_pillarObject = (PillarObject)null;
        }
        // The HUD needs a main mesh, a road whose m_objectID is 0 and m_canShowHUD set; otherwise
        // the else branch removes it.
        if (objectData.m_generatedMeshes != null && (UnityEngine.Object)objectData.m_generatedMeshes.m_mesh != (UnityEngine.Object)null && ((int)objectData.m_objectID == 0 && objectData.m_canShowHUD))
        {
            if ((UnityEngine.Object)this.m_hudObject == (UnityEngine.Object)null)
            {
                // The HUD is not pooled; it is a plain instance parented to this object.
                this.m_hudObject = (GameObject)UnityEngine.Object.Instantiate((UnityEngine.Object)objectData.m_typeInfo.m_hudPrefab);
                this.m_hudObject.transform.parent = this.transform;
                this.m_hudObject.renderer.enabled = true;
                MeshFilter hudFilter = this.m_hudObject.GetComponent<MeshFilter>();
                MeshRenderer hudRenderer = this.m_hudObject.GetComponent<MeshRenderer>();
                // The HUD draws the same Mesh object as the road, so it follows regeneration,
                // since GenerateMesh rewrites that mesh in place.
                hudFilter.sharedMesh = objectData.m_generatedMeshes.m_mesh;
                // The first HUD copies the prefab's material and keeps it in m_hudMaterial; later
                // HUD objects reuse that copy.
                if ((UnityEngine.Object)this.m_hudMaterial == (UnityEngine.Object)null)
                {
                    hudRenderer.sharedMaterial = (Material)UnityEngine.Object.Instantiate((UnityEngine.Object)hudRenderer.sharedMaterial);
                    this.m_hudMaterial = hudRenderer.sharedMaterial;
                }
                else
                    hudRenderer.sharedMaterial = this.m_hudMaterial;
            }
            // Reset on every update so the HUD stays on top of the road.
            this.m_hudObject.transform.localPosition = Vector3.zero;
        }
        else
        {
            // Without a HUD object there is nothing to remove; the material is destroyed only
            // together with an existing HUD.
            if (!((UnityEngine.Object)this.m_hudObject != (UnityEngine.Object)null))
                return;
            UnityEngine.Object.Destroy((UnityEngine.Object)this.m_hudObject);
            this.m_hudObject = (GameObject)null;
            if (!((UnityEngine.Object)this.m_hudMaterial != (UnityEngine.Object)null))
                return;
            UnityEngine.Object.Destroy((UnityEngine.Object)this.m_hudMaterial);
            this.m_hudMaterial = (Material)null;
        }
    }

    /// <summary>
    /// Applies visibility to each child that currently exists after the base class has run.
    /// Children created later take the flag from objectData.m_visible in UpdateObjects.
    /// </summary>
    public override void SetVisible(GameState gameState, bool visible)
    {
        base.SetVisible(gameState, visible);
        if ((UnityEngine.Object)this.m_bridgeObject != (UnityEngine.Object)null)
            this.m_bridgeObject.renderer.enabled = visible;
        if ((UnityEngine.Object)this.m_pillarObject != (UnityEngine.Object)null)
            this.m_pillarObject.renderer.enabled = visible;
        if ((UnityEngine.Object)this.m_trackObject != (UnityEngine.Object)null)
            this.m_trackObject.renderer.enabled = visible;
        if ((UnityEngine.Object)this.m_trolleyObject != (UnityEngine.Object)null)
            this.m_trolleyObject.renderer.enabled = visible;
        if (!((UnityEngine.Object)this.m_hudObject != (UnityEngine.Object)null))
            return;
        this.m_hudObject.renderer.enabled = visible;
    }

    /// <summary>
    /// Frees the generator's CPU-side arrays for a road whose meshes are already uploaded, resets
    /// the displayed object to LOD 1 and removes its HUD, then for long roads builds the LOD mesh
    /// once. After this the next GenerateMesh finds null arrays and allocates them again.
    /// </summary>
    public static void FinalizeMesh(RoadData road)
    {
        if ((UnityEngine.Object)road.m_mapObject != (UnityEngine.Object)null)
        {
            RoadObject mapObject = (RoadObject)road.m_mapObject;
            // Only the field is set; nothing is reapplied until the next UpdateObjects call.
            mapObject.m_currentLod = 1;
            if ((UnityEngine.Object)mapObject.m_hudObject != (UnityEngine.Object)null)
            {
                UnityEngine.Object.Destroy((UnityEngine.Object)mapObject.m_hudObject);
                mapObject.m_hudObject = (GameObject)null;
            }
        }
        // No MeshData means nothing to free and no LOD to build.
        if (road.m_generatedMeshes == null)
            return;
        // Only the buffers are dropped; the Mesh objects already built from them stay as they are.
        road.m_generatedMeshes.m_vertices = (Vector3[])null;
        road.m_generatedMeshes.m_normals = (Vector3[])null;
        road.m_generatedMeshes.m_uvs = (Vector2[])null;
        road.m_generatedMeshes.m_uvs1 = (Vector2[])null;
        road.m_generatedMeshes.m_triangles = (int[])null;
        road.m_generatedMeshes.m_bVertices = (Vector3[])null;
        road.m_generatedMeshes.m_bNormals = (Vector3[])null;
        road.m_generatedMeshes.m_bUvs = (Vector2[])null;
        road.m_generatedMeshes.m_bColors = (Color[])null;
        road.m_generatedMeshes.m_bTriangles = (int[])null;
        road.m_generatedMeshes.m_pVertices = (Vector3[])null;
        road.m_generatedMeshes.m_pNormals = (Vector3[])null;
        road.m_generatedMeshes.m_pUvs = (Vector2[])null;
        road.m_generatedMeshes.m_pTriangles = (int[])null;
        road.m_generatedMeshes.m_tVertices = (Vector3[])null;
        road.m_generatedMeshes.m_tNormals = (Vector3[])null;
        road.m_generatedMeshes.m_tUvs = (Vector2[])null;
        road.m_generatedMeshes.m_tTriangles = (int[])null;
        road.m_generatedMeshes.m_oVertices = (Vector3[])null;
        road.m_generatedMeshes.m_oNormals = (Vector3[])null;
        road.m_generatedMeshes.m_oUvs = (Vector2[])null;
        road.m_generatedMeshes.m_oTriangles = (int[])null;
        // Returns if a LOD mesh already exists or the road is shorter than 262144 in m_length
        // units, so short roads never get one and UpdateObjects shows their full mesh at every
        // LOD.
        if ((UnityEngine.Object)road.m_generatedMeshes.m_lMesh != (UnityEngine.Object)null || road.m_length < 262144)
            return;
        int vertexCount = 0;
        int triangleCount = 0;
        bool hasBridge;
        bool hasPillar;
        // RoadData works out the buffer sizes; hasBridge and hasPillar are not used further here.
        road.CalculateLODsize(ref vertexCount, ref triangleCount, out hasBridge, out hasPillar);
        Vector3[] vertices = new Vector3[vertexCount];
        Vector3[] normals = new Vector3[vertexCount];
        Vector2[] uv = new Vector2[vertexCount];
        Vector2[] uv1 = new Vector2[vertexCount];
        int[] triangles = new int[triangleCount];
        // Bounds centre per axis as (min + max) >> 1, the same centre GenerateMesh subtracts, so
        // the LOD mesh lines up with the main mesh. Example: minX 1000 and maxX 5000 give 3000.
        FixedVector3D fixedVector3D = new FixedVector3D(road.m_bounds.minX + road.m_bounds.maxX >> 1, road.m_bounds.minY + road.m_bounds.maxY >> 1, road.m_bounds.minZ + road.m_bounds.maxZ >> 1);
        Vector3 center = (Vector3)fixedVector3D;
        Matrix4x4 trs = new Matrix4x4();
        // Pure translation by -center, used by GenerateLODdata to place the LOD vertices.
        trs.SetTRS(-center, Quaternion.identity, Vector3.one);
        int vertexOffset = 0;
        int triangleOffset = 0;
        // Both offsets start at 0 and are advanced by GenerateLODdata as it fills the arrays.
        road.GenerateLODdata(vertices, normals, uv, uv1, triangles, trs, 0.0f, ref vertexOffset, ref triangleOffset);
        // The buffers are locals and are not kept once the mesh is built.
        road.m_generatedMeshes.m_lMesh = new Mesh()
        {
            vertices = vertices,
            normals = normals,
            uv = uv,
            uv1 = uv1,
            triangles = triangles
        };
    }

    /// <summary>
    /// Destroys the LOD mesh so FinalizeMesh can build it again; nothing happens without a MeshData
    /// or without an LOD mesh.
    /// </summary>
    public static void UnFinalizeMesh(RoadData road)
    {
        if (road.m_generatedMeshes == null || !((UnityEngine.Object)road.m_generatedMeshes.m_lMesh != (UnityEngine.Object)null))
            return;
        UnityEngine.Object.Destroy((UnityEngine.Object)road.m_generatedMeshes.m_lMesh);
        road.m_generatedMeshes.m_lMesh = (Mesh)null;
    }

    /// <summary>
    /// Refreshes each segment's sub-segment count from RoadData, clears its two platform masks and
    /// returns the total. It must run before CalculatePlatformMasks, which only ORs bits into those
    /// masks. Example: segments with 4, 6 and 2 give 12, so the road mesh gets 13 rows.
    /// </summary>
    public static int CalculateSubSegmentCounts(RoadData roadData)
    {
        int count = 0;
        for (int index = 0; index < roadData.m_segments.Length; ++index)
        {
            RoadSegmentData segment = roadData.m_segments[index];
            // Stored on the segment because both passes in GenerateMesh read it to split t.
            segment.m_generatorSubCount = RoadData.CalculateSubSegmentCounts(segment);
            // Cleared here so platform bits from an earlier generation do not carry over.
            segment.m_generatorTempMask1 = 0U;
            segment.m_generatorTempMask2 = 0U;
            count += (int)segment.m_generatorSubCount;
        }
        return count;
    }

    /// <summary>
    /// Regenerates every mesh of a road from its segments, lanes, type and child objects, reusing
    /// the MeshData, its Mesh objects and any buffer whose size has not changed. Pass one counts
    /// rows and runs; buffers are sized; pass two fills them through the row helpers; then trolley
    /// wires and pillars are added and the meshes uploaded. Ends by refreshing the map object
    /// through UpdateObjects.
    /// </summary>
    public static void GenerateMesh(RoadData roadData)
    {
        // With no segments or lanes there is nothing to build: the mesh data is dropped and the
        // mesh shown by the map object is emptied.
        if (roadData.m_segments == null || roadData.m_segments.Length == 0 || roadData.m_lanes == null)
        {
            if (roadData.m_generatedMeshes != null)
            {
                roadData.m_generatedMeshes.DestroyData();
                roadData.m_generatedMeshes = (RoadObject.MeshData)null;
            }
            // The mesh on the filter is emptied in place rather than the filter being cleared.
            if ((UnityEngine.Object)roadData.m_mapObject != (UnityEngine.Object)null)
            {
                MeshFilter component = ((RoadObject)roadData.m_mapObject).GetComponent<MeshFilter>();
                if ((UnityEngine.Object)component.sharedMesh != (UnityEngine.Object)null)
                    component.sharedMesh.Clear();
            }
        }
        else
        {
            // Bounds centre, computed as in FinalizeMesh and subtracted from every vertex so mesh
            // coordinates are relative to the middle of the road.
            FixedVector3D fixedVector3D = new FixedVector3D(roadData.m_bounds.minX + roadData.m_bounds.maxX >> 1, roadData.m_bounds.minY + roadData.m_bounds.maxY >> 1, roadData.m_bounds.minZ + roadData.m_bounds.maxZ >> 1);
            Vector3 center = (Vector3)fixedVector3D;
            // The MeshData and the main Mesh are created once and then reused, so renderers
            // already holding the mesh see the new geometry.
            if (roadData.m_generatedMeshes == null)
                roadData.m_generatedMeshes = new RoadObject.MeshData();
            if ((UnityEngine.Object)roadData.m_generatedMeshes.m_mesh == (UnityEngine.Object)null)
                roadData.m_generatedMeshes.m_mesh = new Mesh();
            Mesh mainMesh = roadData.m_generatedMeshes.m_mesh;
            // Vertex pairs in an ordinary row: each sidewalk gives 3 (outer face, top, curb face)
            // or 2 on shoulder roads with no curb face, each lane gives 1 and a central platform
            // gives 2. Example: sidewalks on both sides without shoulder, 2 + 2 lanes and no
            // platform give 3 + 2 + 2 + 3 = 10.
            int polyCount = 0 + ((int)roadData.m_type.m_sidewalkWidthR != 0 ? (!roadData.m_type.m_shoulder ? 3 : 2) : 0) + (int)roadData.m_type.m_laneCountA + ((int)roadData.m_type.m_platformWidth != 0 ? 2 : 0) + (int)roadData.m_type.m_laneCountB + ((int)roadData.m_type.m_sidewalkWidthL != 0 ? (!roadData.m_type.m_shoulder ? 3 : 2) : 0);
            // Road width in fixed units; the row helpers use width * 1/2048 as the half-width, in
            // the same scale as positions multiplied by 1/1024.
            int totalRoadWidth = (int)roadData.m_type.GetWidth();
            // Also clears the platform masks, which is why it comes before CalculatePlatformMasks.
            int subSegmentCount = RoadObject.CalculateSubSegmentCounts(roadData);
            // Fills m_generatorTempMask1 and 2 with the stop platform bits both passes read.
            RoadObject.CalculatePlatformMasks(roadData);
            RoadSegmentData segment = roadData.m_segments[0];
            // Fixed coordinates are scaled by 1/1024. The start direction is taken from v1 to v2
            // and flattened to y = 0.
            Vector3 lastPos = new Vector3(segment.m_v1.x * 0.0009765625f, segment.m_v1.y * 0.0009765625f, segment.m_v1.z * 0.0009765625f);
            Vector3 nextPos = new Vector3(segment.m_v2.x * 0.0009765625f, segment.m_v2.y * 0.0009765625f, segment.m_v2.z * 0.0009765625f);
            Vector3 direction = Vector3.Normalize(new Vector3(nextPos.x - lastPos.x, 0.0f, nextPos.z - lastPos.z));
            Vector3 pos = lastPos - center;
            // adj is the direction turned a quarter turn about Y; for direction (0, 0, 1) it is
            // (1, 0, 0). The +adj side is where m_sidewalkWidthR is laid out.
            Vector3 adj = new Vector3(direction.z, 0.0f, -direction.x);
            int vertexOffset = 0;
            int triangleOffset = 0;
            int platform1Count = 0;
            int platform2Count = 0;
            int platform1Starts = 0;
            int platform2Starts = 0;
            int bridgeVertexOffset = 0;
            int bridgeTriangleOffset = 0;
            int tunnelVertexOffset = 0;
            int tunnelTriangleOffset = 0;
            int bridgeCount = 0;
            int tunnelCount = 0;
            int bridgeOrTunnelCount = 0;
            int bridgeAndTunnelCount = 0;
            int bridgeStarts = 0;
            int tunnelStarts = 0;
            int tramLaneCount = 0;
            int tramVertexOffset = 0;
            int tramTriangleOffset = 0;
            int trolleyLaneCount = 0;
            int trolleyVertexOffset = 0;
            int trolleyTriangleOffset = 0;
            float uvLength1 = 0.0f;
            float uvLength2 = 0.0f;
            bool wasBridge = false;
            bool wasTunnel = false;
            bool wasPlatform1 = false;
            bool wasPlatform2 = false;
            // Pass one only counts. The was flags carry across segment boundaries, so a run that
            // spans two segments counts one start.
            for (int segmentIndex = 0; segmentIndex < roadData.m_segments.Length; ++segmentIndex)
            {
                segment = roadData.m_segments[segmentIndex];
                // One 32-bit mask per segment; each bit covers 1024 of the segment's t range of
                // 32768.
                uint bridgeMask = roadData.GetBridgeMask(segmentIndex);
                uint tunnelMask = roadData.GetTunnelMask(segmentIndex);
                uint platformMask1 = segment.m_generatorTempMask1;
                uint platformMask2 = segment.m_generatorTempMask2;
                int lastT = 0;
                for (int subIndex = 1; subIndex <= (int)segment.m_generatorSubCount; ++subIndex)
                {
                    // Sub-segment i ends at i * 32768 / count. Example: count 4 gives 8192, 16384,
                    // 24576 and 32768.
                    int t = subIndex * 32768 / (int)segment.m_generatorSubCount;
                    // Picks the mask bits from lastT >> 10 up to (t - 1) >> 10: -1 << start keeps
                    // bits from the start up, ~(-2 << end) keeps bits up to the end. Example:
                    // lastT 0 and t 8192 test bits 0..7; lastT 8192 and t 16384 test bits 8..15.
                    // The span counts if any of those bits is set.
                    bool isBridge = ((int)bridgeMask & -1 << (lastT >> 10) & ~(-2 << (t - 1 >> 10))) != 0;
                    if (isBridge)
                    {
                        ++bridgeCount;
                        // Each run start needs one extra row placed with no triangles, so starts
                        // are counted apart from spans.
                        if (!wasBridge)
                            ++bridgeStarts;
                    }
                    // Stored per sub-segment, so the start test compares with the span just
                    // before, even across segments.
                    wasBridge = isBridge;
                    bool isTunnel = ((int)tunnelMask & -1 << (lastT >> 10) & ~(-2 << (t - 1 >> 10))) != 0;
                    if (isTunnel)
                    {
                        ++tunnelCount;
                        if (!wasTunnel)
                            ++tunnelStarts;
                    }
                    wasTunnel = isTunnel;
                    if (isBridge || isTunnel)
                        ++bridgeOrTunnelCount;
                    // Spans that are both bridge and tunnel lose four bridge quads, since
                    // createBridgeVertexRow skips its base quads inside a tunnel.
                    if (isBridge && isTunnel)
                        ++bridgeAndTunnelCount;
                    bool isPlatform1 = ((int)platformMask1 & -1 << (lastT >> 10) & ~(-2 << (t - 1 >> 10))) != 0;
                    bool isPlatform2 = ((int)platformMask2 & -1 << (lastT >> 10) & ~(-2 << (t - 1 >> 10))) != 0;
                    // Platform spans add vertices only on Track roads; on other roads the masks
                    // just change sidewalk UVs in createVertexRow.
                    if (isPlatform1 && roadData.m_type.m_type == RoadType.Type.Track)
                    {
                        ++platform1Count;
                        if (!wasPlatform1)
                            ++platform1Starts;
                    }
                    wasPlatform1 = isPlatform1;
                    if (isPlatform2 && roadData.m_type.m_type == RoadType.Type.Track)
                    {
                        ++platform2Count;
                        if (!wasPlatform2)
                            ++platform2Starts;
                    }
                    wasPlatform2 = isPlatform2;
                    // Point at the end of the span; the tangent is flattened so adj stays
                    // horizontal.
                    FixedVector3D bezier = FixedMath.BezierPosition3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, t);
                    nextPos = new Vector3(bezier.x * 0.0009765625f, bezier.y * 0.0009765625f, bezier.z * 0.0009765625f);
                    bezier = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, t);
                    // The y component is dropped before normalizing, so the direction and adj
                    // ignore grade.
                    direction = Vector3.Normalize(new Vector3((float)bezier.x, 0.0f, (float)bezier.z));
                    Vector3 nextAdj = new Vector3(direction.z, 0.0f, -direction.x);
                    // U length is measured along two lines a quarter of the road width either side
                    // of the centre (width/4096 after the 1/1024 scale is half the half-width) and
                    // counted in repeats of 12 units. Example: 24 units of curve add 2.0.
                    uvLength1 += Vector3.Distance(lastPos + adj * ((float)totalRoadWidth * 0.00024414062f), nextPos + nextAdj * ((float)totalRoadWidth * 0.00024414062f)) * 0.083333336f;
                    uvLength2 += Vector3.Distance(lastPos - adj * ((float)totalRoadWidth * 0.00024414062f), nextPos - nextAdj * ((float)totalRoadWidth * 0.00024414062f)) * 0.083333336f;
                    lastPos = nextPos;
                    pos = nextPos - center;
                    adj = nextAdj;
                    lastT = t;
                }
            }
            if (roadData.m_lanes != null)
            {
                for (int laneIndex = 0; laneIndex < roadData.m_lanes.Length; ++laneIndex)
                {
                    // Each lane with the Trams flag adds one pair per row to the tram buffers;
                    // Trolleys lanes decide the wire layout below.
                    if ((roadData.m_lanes[laneIndex].m_typeMask & RoadLane.Trams) != 0)
                        ++tramLaneCount;
                    if ((roadData.m_lanes[laneIndex].m_typeMask & RoadLane.Trolleys) != 0)
                        ++trolleyLaneCount;
                }
            }
            int trolleyPoleCount = 0;
            if (trolleyLaneCount != 0)
                trolleyPoleCount = 2 + roadData.m_length / (int)roadData.m_typeInfo.m_lightDistance;
            // One row per sub-segment plus the opening row, polyCount pairs each; every row that
            // carries a platform side adds 3 pairs, which is one row per platform span plus one
            // row before each run. Example: 12 subs, polyCount 10, no platforms give 13 * 10 * 2 =
            // 260.
            int vertexCount = (subSegmentCount + 1) * polyCount * 2 + (platform1Count + platform2Count + platform1Starts + platform2Starts) * 3 * 2;
            // Six indices per quad between rows; each bridge or tunnel span drops the two outer
            // side quads that createVertexRow skips there, and each platform span adds three
            // quads. Example: 12 subs, polyCount 10 and 3 bridge spans give 720 - 36 = 684.
            int triangleCount = subSegmentCount * polyCount * 6 - bridgeOrTunnelCount * 2 * 6 + (platform1Count + platform2Count) * 3 * 6;
            // Buffers are reallocated only when the size changes; when it matches, every slot is
            // overwritten by pass two, so reuse needs no clearing.
            if (roadData.m_generatedMeshes.m_vertices == null || roadData.m_generatedMeshes.m_vertices.Length != vertexCount)
            {
                roadData.m_generatedMeshes.m_vertices = new Vector3[vertexCount];
                roadData.m_generatedMeshes.m_normals = new Vector3[vertexCount];
                roadData.m_generatedMeshes.m_uvs = new Vector2[vertexCount];
                roadData.m_generatedMeshes.m_uvs1 = new Vector2[vertexCount];
            }
            if (roadData.m_generatedMeshes.m_triangles == null || roadData.m_generatedMeshes.m_triangles.Length != triangleCount)
                roadData.m_generatedMeshes.m_triangles = new int[triangleCount];
            Mesh bridgeMesh = (Mesh)null;
            // The bridge and tunnel rows share one buffer, so either kind of span makes the whole
            // block.
            if (bridgeCount != 0 || tunnelCount != 0)
            {
                // Bridge rows are 10 pairs each, one per bridge span plus one per run start; quads
                // are 10 per span minus 4 where the span is also tunnel. Example: 5 bridge spans
                // in one run, no tunnel, give 120 vertices and 300 indices.
                int bridgeVertexCount = (bridgeCount + bridgeStarts) * 10 * 2;
                int bridgeTriangleCount = (bridgeCount * 10 - bridgeAndTunnelCount * 4) * 6;
                // Tunnel rows start right after the bridge part, so tunnel writes begin at these
                // offsets instead of 0.
                tunnelVertexOffset = bridgeVertexCount;
                tunnelTriangleOffset = bridgeTriangleCount;
                // Tunnel rows add 10 pairs per span plus one per start, and all ten quads always.
                bridgeVertexCount += (tunnelCount + tunnelStarts) * 10 * 2;
                bridgeTriangleCount += tunnelCount * 10 * 6;
                if (roadData.m_generatedMeshes.m_bVertices == null || roadData.m_generatedMeshes.m_bVertices.Length != bridgeVertexCount)
                {
                    roadData.m_generatedMeshes.m_bVertices = new Vector3[bridgeVertexCount];
                    roadData.m_generatedMeshes.m_bNormals = new Vector3[bridgeVertexCount];
                    roadData.m_generatedMeshes.m_bUvs = new Vector2[bridgeVertexCount];
                    roadData.m_generatedMeshes.m_bColors = new Color[bridgeVertexCount];
                }
                if (roadData.m_generatedMeshes.m_bTriangles == null || roadData.m_generatedMeshes.m_bTriangles.Length != bridgeTriangleCount)
                    roadData.m_generatedMeshes.m_bTriangles = new int[bridgeTriangleCount];
                if ((UnityEngine.Object)roadData.m_generatedMeshes.m_bMesh == (UnityEngine.Object)null)
                {
                    roadData.m_generatedMeshes.m_bMesh = new Mesh();
                }
                bridgeMesh = roadData.m_generatedMeshes.m_bMesh;
            }
            else if ((UnityEngine.Object)roadData.m_generatedMeshes.m_bMesh != (UnityEngine.Object)null)
            {
                // With no bridge or tunnel the old mesh is destroyed; UpdateObjects then releases
                // the bridge child.
                UnityEngine.Object.Destroy((UnityEngine.Object)roadData.m_generatedMeshes.m_bMesh);
                roadData.m_generatedMeshes.m_bMesh = (Mesh)null;
            }
            Mesh tramMesh = (Mesh)null;
            if (tramLaneCount != 0)
            {
                // One pair per tram lane in every row, so the tram buffers have the same row count
                // as the road mesh.
                int tramVertexCount = (subSegmentCount + 1) * tramLaneCount * 2;
                int tramTriangleCount = subSegmentCount * tramLaneCount * 6;
                if (roadData.m_generatedMeshes.m_tVertices == null || roadData.m_generatedMeshes.m_tVertices.Length != tramVertexCount)
                {
                    roadData.m_generatedMeshes.m_tVertices = new Vector3[tramVertexCount];
                    roadData.m_generatedMeshes.m_tNormals = new Vector3[tramVertexCount];
                    roadData.m_generatedMeshes.m_tUvs = new Vector2[tramVertexCount];
                }
                if (roadData.m_generatedMeshes.m_tTriangles == null || roadData.m_generatedMeshes.m_tTriangles.Length != tramTriangleCount)
                    roadData.m_generatedMeshes.m_tTriangles = new int[tramTriangleCount];
                if ((UnityEngine.Object)roadData.m_generatedMeshes.m_tMesh == (UnityEngine.Object)null)
                {
                    roadData.m_generatedMeshes.m_tMesh = new Mesh();
                }
                tramMesh = roadData.m_generatedMeshes.m_tMesh;
            }
            else if ((UnityEngine.Object)roadData.m_generatedMeshes.m_tMesh != (UnityEngine.Object)null)
            {
                UnityEngine.Object.Destroy((UnityEngine.Object)roadData.m_generatedMeshes.m_tMesh);
                roadData.m_generatedMeshes.m_tMesh = (Mesh)null;
            }
            Mesh trolleyMesh = (Mesh)null;
            if (trolleyLaneCount != 0)
            {
                // Wire rows sit at the start, at each of trolleyPoleCount - 1 poles and at the
                // end, trolleyPoleCount + 1 rows in all, one pair per trolley lane, plus two
                // crossbar pairs per pole. Example: 7 poles and 2 lanes give 8 * 2 * 2 + 6 * 4 =
                // 56 vertices; the index count reserves six per pole for crossbars on top of the
                // wire quads.
                int trolleyVertexCount = (trolleyPoleCount + 1) * trolleyLaneCount * 2 + (trolleyPoleCount - 1) * 4;
                int trolleyTriangleCount = trolleyPoleCount * trolleyLaneCount * 6 + trolleyPoleCount * 6;
                if (roadData.m_generatedMeshes.m_oVertices == null || roadData.m_generatedMeshes.m_oVertices.Length != trolleyVertexCount)
                {
                    roadData.m_generatedMeshes.m_oVertices = new Vector3[trolleyVertexCount];
                    roadData.m_generatedMeshes.m_oNormals = new Vector3[trolleyVertexCount];
                    roadData.m_generatedMeshes.m_oUvs = new Vector2[trolleyVertexCount];
                }
                if (roadData.m_generatedMeshes.m_oTriangles == null || roadData.m_generatedMeshes.m_oTriangles.Length != trolleyTriangleCount)
                    roadData.m_generatedMeshes.m_oTriangles = new int[trolleyTriangleCount];
                if ((UnityEngine.Object)roadData.m_generatedMeshes.m_oMesh == (UnityEngine.Object)null)
                {
                    roadData.m_generatedMeshes.m_oMesh = new Mesh();
                }
                trolleyMesh = roadData.m_generatedMeshes.m_oMesh;
            }
            else if ((UnityEngine.Object)roadData.m_generatedMeshes.m_oMesh != (UnityEngine.Object)null)
            {
                UnityEngine.Object.Destroy((UnityEngine.Object)roadData.m_generatedMeshes.m_oMesh);
                roadData.m_generatedMeshes.m_oMesh = (Mesh)null;
            }
            float uvScale1;
            float uvScale2;
            // Wide roads, those with a platform or enough A lanes, scale each side on its own so
            // its final U length is (round(2L) + 0.5) / 2, at least 0.25. Example: L 3.3 gives 2L
            // 6.6, rounded 7, plus 0.5 is 7.5, so the side ends at U 3.75.
            if ((int)roadData.m_type.m_platformWidth != 0 || (int)roadData.m_type.m_laneCountA >= (roadData.m_type.m_busLane || roadData.m_type.m_parkingLane ? 3 : 2))
            {
                uvScale1 = Mathf.Max(0.5f, Mathf.Round(uvLength1 * 2f) + 0.5f) / (uvLength1 * 2f);
                uvScale2 = Mathf.Max(0.5f, Mathf.Round(uvLength2 * 2f) + 0.5f) / (uvLength2 * 2f);
            }
            else
            {
                // Narrower roads give both sides the same final length, (round(L1 + L2) + 0.5) /
                // 2. Example: L1 3.0 and L2 3.4 sum to 6.4, rounded 6, giving 6.5 and both sides
                // end at U 3.25.
                float uvLength = Mathf.Max(0.5f, Mathf.Round(uvLength1 + uvLength2) + 0.5f);
                uvScale1 = uvLength / (uvLength1 * 2f);
                uvScale2 = uvLength / (uvLength2 * 2f);
            }
            // These are the U values the last row will reach; createVertexRow compares the running
            // U with them to place markings near the road's end.
            uvLength1 *= uvScale1;
            uvLength2 *= uvScale2;
            float uvOffset1 = 0.0f;
            float uvOffset2 = 0.0f;
            // Pass two restarts from the same point as pass one, so its U sums match the scaled
            // lengths.
            segment = roadData.m_segments[0];
            lastPos = new Vector3(segment.m_v1.x * 0.0009765625f, segment.m_v1.y * 0.0009765625f, segment.m_v1.z * 0.0009765625f);
            nextPos = new Vector3(segment.m_v2.x * 0.0009765625f, segment.m_v2.y * 0.0009765625f, segment.m_v2.z * 0.0009765625f);
            direction = Vector3.Normalize(new Vector3(nextPos.x - lastPos.x, 0.0f, nextPos.z - lastPos.z));
            pos = lastPos - center;
            adj = new Vector3(direction.z, 0.0f, -direction.x);
            // Normal for the opening row, from the flattened start direction.
            Vector3 up = Vector3.Cross(direction, adj);
            // Whether the previous tunnel row had walls at full height; passed as wasFenceUp so
            // createTunnelVertexRow can shape run ends.
            bool tunnelFenceUp = false;
            // Reset because pass one left it holding the last span's state.
            wasPlatform2 = false;
            for (int segmentIndex = 0; segmentIndex < roadData.m_segments.Length; ++segmentIndex)
            {
                segment = roadData.m_segments[segmentIndex];
                uint bridgeMask = roadData.GetBridgeMask(segmentIndex);
                uint tunnelMask = roadData.GetTunnelMask(segmentIndex);
                uint platformMask1 = segment.m_generatorTempMask1;
                uint platformMask2 = segment.m_generatorTempMask2;
                int lastT = 0;
                for (int subIndex = 1; subIndex <= (int)segment.m_generatorSubCount; ++subIndex)
                {
                    // Same split of t as pass one, so the rows written match the counts the
                    // buffers were sized for.
                    int t = subIndex * 32768 / (int)segment.m_generatorSubCount;
                    bool isBridge = ((int)bridgeMask & -1 << (lastT >> 10) & ~(-2 << (t - 1 >> 10))) != 0;
                    bool nextBridge = isBridge;
                    bool isTunnel = ((int)tunnelMask & -1 << (lastT >> 10) & ~(-2 << (t - 1 >> 10))) != 0;
                    bool nextTunnel = isTunnel;
                    bool isPlatform1 = ((int)platformMask1 & -1 << (lastT >> 10) & ~(-2 << (t - 1 >> 10))) != 0;
                    bool isPlatform2 = ((int)platformMask2 & -1 << (lastT >> 10) & ~(-2 << (t - 1 >> 10))) != 0;
                    bool nextPlatform1 = isPlatform1;
                    bool nextPlatform2 = isPlatform2;
                    // The next flags describe the following span so each helper can tell where a
                    // run starts or ends. Inside a segment they come from the next sub-range of
                    // the same masks.
                    if (subIndex < (int)segment.m_generatorSubCount)
                    {
                        int nextT = (subIndex + 1) * 32768 / (int)segment.m_generatorSubCount;
                        nextBridge = ((int)bridgeMask & -1 << (t >> 10) & ~(-2 << (nextT - 1 >> 10))) != 0;
                        nextTunnel = ((int)tunnelMask & -1 << (t >> 10) & ~(-2 << (nextT - 1 >> 10))) != 0;
                        nextPlatform1 = ((int)platformMask1 & -1 << (t >> 10) & ~(-2 << (nextT - 1 >> 10))) != 0;
                        nextPlatform2 = ((int)platformMask2 & -1 << (t >> 10) & ~(-2 << (nextT - 1 >> 10))) != 0;
                    }
                    else if (segmentIndex < roadData.m_segments.Length - 1)
                    {
                        // At a segment boundary the next span is the first span of the following
                        // segment, bits 0 through (firstT - 1) >> 10, so no lower bound is needed.
                        uint nextBridgeMask = roadData.GetBridgeMask(segmentIndex + 1);
                        uint nextTunnelMask = roadData.GetTunnelMask(segmentIndex + 1);
                        uint nextPlatformMask1 = roadData.m_segments[segmentIndex + 1].m_generatorTempMask1;
                        uint nextPlatformMask2 = roadData.m_segments[segmentIndex + 1].m_generatorTempMask2;
                        // Uses the next segment's own sub-segment count, since counts can differ
                        // between segments.
                        int firstT = 32768 / (int)roadData.m_segments[segmentIndex + 1].m_generatorSubCount;
                        nextBridge = ((int)nextBridgeMask & ~(-2 << (firstT - 1 >> 10))) != 0;
                        nextTunnel = ((int)nextTunnelMask & ~(-2 << (firstT - 1 >> 10))) != 0;
                        nextPlatform1 = ((int)nextPlatformMask1 & ~(-2 << (firstT - 1 >> 10))) != 0;
                        nextPlatform2 = ((int)nextPlatformMask2 & ~(-2 << (firstT - 1 >> 10))) != 0;
                    }
                    else
                    {
                        // At the road's end, bit 31 of the last segment or a bridge or tunnel at
                        // the end junction means the run continues, so the fence or wall stays up
                        // on the last row.
                        nextBridge = (segment.m_bridgeMask & 2147483648U) != 0U || roadData.HasBridge(roadData.m_endJunction);
                        nextTunnel = (segment.m_tunnelMask & 2147483648U) != 0U || roadData.HasTunnel(roadData.m_endJunction);
                        nextPlatform1 = false;
                        nextPlatform2 = false;
                    }
                    // The first span also writes an opening row at the road's start with
                    // createTriangles 0, so only vertices are placed and the first real row has
                    // pairs to join to.
                    if (segmentIndex == 0 && subIndex == 1)
                    {
                        // Seeds the platform-2 state the first real row uses for its stride.
                        wasPlatform2 = isPlatform2;
                        if (isTunnel)
                            tunnelFenceUp = (segment.m_tunnelMask & 1U) != 0U || roadData.HasTunnel(roadData.m_startJunction);
                        // The platform flags go in the platform1_2 and platform2_2 slots, so the
                        // opening row carries platform pairs when the first span has them;
                        // sidePolygons false does not matter as no triangles are made.
                        RoadObject.createVertexRow(roadData, ref vertexOffset, ref uvOffset1, ref uvOffset2, ref triangleOffset, ref tramVertexOffset, ref tramTriangleOffset, ref trolleyVertexOffset, ref trolleyTriangleOffset, ref pos, ref up, ref adj, polyCount, tramLaneCount, trolleyLaneCount, totalRoadWidth, uvLength1, uvLength2, 0, false, false, false, isPlatform1, isPlatform2, false, isTunnel && tunnelFenceUp);
                        if (isBridge)
                            RoadObject.createBridgeVertexRow(roadData, ref uvOffset1, ref uvOffset2, ref bridgeVertexOffset, ref bridgeTriangleOffset, ref pos, ref up, ref adj, totalRoadWidth, 0, (segment.m_bridgeMask & 1U) != 0U || roadData.HasBridge(roadData.m_startJunction), true, false, false, isPlatform1, isPlatform2);
                        if (isTunnel)
                            RoadObject.createTunnelVertexRow(roadData, ref uvOffset1, ref uvOffset2, ref tunnelVertexOffset, ref tunnelTriangleOffset, ref pos, ref up, ref adj, totalRoadWidth, 0, tunnelFenceUp, tunnelFenceUp, false, false, isPlatform1, isPlatform2);
                    }
                    // Moves to the end of the span; the row written below sits there.
                    FixedVector3D bezier = FixedMath.BezierPosition3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, t);
                    nextPos = new Vector3(bezier.x * 0.0009765625f, bezier.y * 0.0009765625f, bezier.z * 0.0009765625f);
                    bezier = FixedMath.BezierTangent3D(segment.m_v1, segment.m_v2, segment.m_v3, segment.m_v4, t);
                    direction = Vector3.Normalize(new Vector3((float)bezier.x, 0.0f, (float)bezier.z));
                    Vector3 nextAdj = new Vector3(direction.z, 0.0f, -direction.x);
                    // U is advanced before the row is written and scaled, so at the road's last
                    // row it equals the scaled uvLength1.
                    uvOffset1 += Vector3.Distance(lastPos + adj * ((float)totalRoadWidth * 0.00024414062f), nextPos + nextAdj * ((float)totalRoadWidth * 0.00024414062f)) * 0.083333336f * uvScale1;
                    uvOffset2 += Vector3.Distance(lastPos - adj * ((float)totalRoadWidth * 0.00024414062f), nextPos - nextAdj * ((float)totalRoadWidth * 0.00024414062f)) * 0.083333336f * uvScale2;
                    // Compares the sign of the 2D cross product of the old and new adj with
                    // whether the road climbs over this span. The result chooses the quad diagonal
                    // in addTriangle: 1 or -1 for the road, the opposite sign for bridge and
                    // tunnel rows.
                    bool turnsLeft = adj.x * nextAdj.z - adj.z * nextAdj.x < 0.0f == nextPos.y > lastPos.y;
                    lastPos = nextPos;
                    pos = nextPos - center;
                    adj = nextAdj;
                    // Normal from the 3D tangent crossed with the flat adj, so it tilts with grade
                    // while rows stay level across.
                    up = Vector3.Normalize(Vector3.Cross((Vector3)bezier, adj));
                    // Outer side quads are off on bridge and tunnel spans, and the sidewalk edges
                    // are pulled in when the tunnel goes on into the next span.
                    RoadObject.createVertexRow(roadData, ref vertexOffset, ref uvOffset1, ref uvOffset2, ref triangleOffset, ref tramVertexOffset, ref tramTriangleOffset, ref trolleyVertexOffset, ref trolleyTriangleOffset, ref pos, ref up, ref adj, polyCount, tramLaneCount, trolleyLaneCount, totalRoadWidth, uvLength1, uvLength2, turnsLeft ? 1 : -1, !isBridge && !isTunnel, isPlatform1, isPlatform2, nextPlatform1, nextPlatform2, wasPlatform2, isTunnel && nextTunnel);
                    // A row is also written where a bridge begins on the next span, with
                    // createTriangles 0. The fence is up only where the run goes on, so it drops
                    // at both ends, and base quads are skipped inside a tunnel.
                    if (isBridge || nextBridge)
                        RoadObject.createBridgeVertexRow(roadData, ref uvOffset1, ref uvOffset2, ref bridgeVertexOffset, ref bridgeTriangleOffset, ref pos, ref up, ref adj, totalRoadWidth, isBridge ? (turnsLeft ? -1 : 1) : 0, isBridge == nextBridge, !isTunnel, isPlatform1, isPlatform2, nextPlatform1, nextPlatform2);
                    if (isTunnel || nextTunnel)
                    {
                        // The walls are full height where the tunnel continues; the last value is
                        // passed so the helper can shape the row where height changes.
                        RoadObject.createTunnelVertexRow(roadData, ref uvOffset1, ref uvOffset2, ref tunnelVertexOffset, ref tunnelTriangleOffset, ref pos, ref up, ref adj, totalRoadWidth, isTunnel ? (turnsLeft ? -1 : 1) : 0, isTunnel == nextTunnel, tunnelFenceUp, isPlatform1, isPlatform2, nextPlatform1, nextPlatform2);
                        // Remembered for the next tunnel row's wasFenceUp.
                        tunnelFenceUp = isTunnel == nextTunnel;
                    }
                    // Whether this row carried side-2 platform pairs, which changes the stride the
                    // next row needs for its side-1 pairs.
                    wasPlatform2 = isPlatform2 || nextPlatform2;
                    lastT = t;
                }
            }
            // Clear first so the old triangle indices are not checked against a new vertex array
            // of another size.
            mainMesh.Clear();
            mainMesh.vertices = roadData.m_generatedMeshes.m_vertices;
            mainMesh.normals = roadData.m_generatedMeshes.m_normals;
            // Tangents are computed from the buffers, not from the mesh, so they can be set before
            // uv.
            mainMesh.tangents = Utilities.CalculateTangents(roadData.m_generatedMeshes.m_triangles, roadData.m_generatedMeshes.m_vertices, roadData.m_generatedMeshes.m_uvs, roadData.m_generatedMeshes.m_normals);
            mainMesh.uv = roadData.m_generatedMeshes.m_uvs;
            mainMesh.uv1 = roadData.m_generatedMeshes.m_uvs1;
            mainMesh.triangles = roadData.m_generatedMeshes.m_triangles;
            // bridgeMesh is set only when bridge or tunnel spans exist, so an empty block is never
            // uploaded.
            if ((UnityEngine.Object)bridgeMesh != (UnityEngine.Object)null)
            {
                bridgeMesh.Clear();
                bridgeMesh.vertices = roadData.m_generatedMeshes.m_bVertices;
                bridgeMesh.normals = roadData.m_generatedMeshes.m_bNormals;
                bridgeMesh.tangents = Utilities.CalculateTangents(roadData.m_generatedMeshes.m_bTriangles, roadData.m_generatedMeshes.m_bVertices, roadData.m_generatedMeshes.m_bUvs, roadData.m_generatedMeshes.m_bNormals);
                bridgeMesh.uv = roadData.m_generatedMeshes.m_bUvs;
                bridgeMesh.colors = roadData.m_generatedMeshes.m_bColors;
                bridgeMesh.triangles = roadData.m_generatedMeshes.m_bTriangles;
            }
            if ((UnityEngine.Object)tramMesh != (UnityEngine.Object)null)
            {
                tramMesh.Clear();
                tramMesh.vertices = roadData.m_generatedMeshes.m_tVertices;
                tramMesh.normals = roadData.m_generatedMeshes.m_tNormals;
                tramMesh.tangents = Utilities.CalculateTangents(roadData.m_generatedMeshes.m_tTriangles, roadData.m_generatedMeshes.m_tVertices, roadData.m_generatedMeshes.m_tUvs, roadData.m_generatedMeshes.m_tNormals);
                tramMesh.uv = roadData.m_generatedMeshes.m_tUvs;
                tramMesh.triangles = roadData.m_generatedMeshes.m_tTriangles;
            }
            // Trolley wires and poles are written straight here; each pole row is two crossbar
            // pairs and then one wire pair per trolley lane.
            if (trolleyPoleCount != 0)
            {
                // Pole spacing spreads trolleyPoleCount - 1 poles over length - 3072. Example:
                // length 40960 and 7 poles give (40960 - 3072) / 5 = 7577.
                int poleDistance = (roadData.m_length - 3072) / Mathf.Max(1, trolleyPoleCount - 2);
                // The first pole is set so leftover length splits evenly at both ends. Example:
                // (40960 - 5 * 7577) >> 1 = 1537, and the sixth pole lands at 39422, 1538 from the
                // end.
                int polePosition = roadData.m_length - (trolleyPoleCount - 2) * poleDistance >> 1;
                int poleSegment = 0;
                // Half-length of the crossbar in each setting: ordinary road, bridge and tunnel,
                // each from the road half-width adjusted by the shoulder or right sidewalk.
                float wireOffset = FixedMath.FixedToFloat(roadData.m_type.m_shoulder ? (totalRoadWidth >> 1) + 1024 : (totalRoadWidth >> 1) - (int)roadData.m_type.m_sidewalkWidthR + 1024);
                float bridgeWireOffset = FixedMath.FixedToFloat(roadData.m_type.m_shoulder ? (totalRoadWidth >> 1) - 204 : (totalRoadWidth >> 1) - (int)roadData.m_type.m_sidewalkWidthR + 1024);
                float tunnelWireOffset = FixedMath.FixedToFloat((totalRoadWidth >> 1) - 256);
                // Every wire and crossbar vertex is raised by this height above the road points.
                Vector3 wireHeight = new Vector3(0.0f, 5.5f, 0.0f);
                // Only the lanes on the two traffic sides are walked; lanes past A + B are not.
                int laneCount = (int)roadData.m_type.m_laneCountA + (int)roadData.m_type.m_laneCountB;
                // Start row at the first control point, side vector from the v1 to v2 direction.
                pos = (Vector3)roadData.m_segments[0].m_v1 - center;
                direction = (Vector3)(roadData.m_segments[0].m_v2 - roadData.m_segments[0].m_v1);
                adj = new Vector3(direction.z, 0.0f, -direction.x);
                adj.Normalize();
                // +adj edge of the first lane: half the width minus the right sidewalk. Each lane
                // is 3 wide, and after the last A lane the platform width is skipped.
                float laneOffset = (float)totalRoadWidth * 0.00048828125f - (float)roadData.m_type.m_sidewalkWidthR * 0.0009765625f;
                float wireUv = 0.0f;
                // Start row: one pair per trolley lane and no triangles, as there is no row before
                // it.
                for (int laneIndex = 0; laneIndex < laneCount; ++laneIndex)
                {
                    // Lanes without trolleys write nothing but still advance laneOffset, so wires
                    // stay over their own lanes.
                    if ((roadData.m_lanes[laneIndex].m_typeMask & RoadLane.Trolleys) != 0)
                    {
                        roadData.m_generatedMeshes.m_oVertices[trolleyVertexOffset] = pos + adj * laneOffset + wireHeight;
                        roadData.m_generatedMeshes.m_oNormals[trolleyVertexOffset] = Vector3.up;
                        roadData.m_generatedMeshes.m_oUvs[trolleyVertexOffset] = new Vector2(wireUv, 0.0f + (float)laneIndex);
                        roadData.m_generatedMeshes.m_oVertices[trolleyVertexOffset + 1] = pos + adj * (laneOffset - 3f) + wireHeight;
                        roadData.m_generatedMeshes.m_oNormals[trolleyVertexOffset + 1] = Vector3.up;
                        roadData.m_generatedMeshes.m_oUvs[trolleyVertexOffset + 1] = new Vector2(wireUv, 1f + (float)laneIndex);
                        trolleyVertexOffset += 2;
                    }
                    // One lane width per lane, matching the 3-unit lanes in createVertexRow.
                    laneOffset -= 3f;
                    if (laneIndex == (int)roadData.m_type.m_laneCountA - 1)
                        laneOffset -= FixedMath.FixedToFloat((int)roadData.m_type.m_platformWidth);
                }
                // U of the first pole row: its distance times 1/12, the same repeat as the road U.
                wireUv = FixedMath.FixedToFloat(polePosition) * 0.083333336f;
                // Places trolleyPoleCount - 1 poles; the start and end rows make up the rest.
                for (int poleIndex = 1; poleIndex < trolleyPoleCount; ++poleIndex)
                {
                    RoadSegmentData poleSegmentData = roadData.m_segments[poleSegment];
                    // A zero-length segment stops pole placement, since it cannot be mapped to t.
                    if (poleSegmentData.m_length == 0)
                        break;
                    // Walks forward: the position is reduced by each segment's length until it
                    // falls inside one; on the last segment it is clamped to that segment's
                    // length.
                    while (polePosition > (int)poleSegmentData.m_length)
                    {
                        if (poleSegment < roadData.m_segments.Length - 1)
                        {
                            polePosition -= (int)poleSegmentData.m_length;
                            poleSegmentData = roadData.m_segments[poleSegment = poleSegment + 1];
                            if (poleSegmentData.m_length == 0)
                                break;
                        }
                        else
                            polePosition = (int)poleSegmentData.m_length;
                    }
                    // Still past the end after the walk only happens after a zero-length segment;
                    // placement stops.
                    if (polePosition > (int)poleSegmentData.m_length)
                        break;
                    // Distance is mapped to t linearly. Example: 4096 along a 16384 segment gives
                    // t 8192.
                    long poleT = ((long)polePosition << 15) / (long)poleSegmentData.m_length;
                    // The bit at t >> 10 says whether the pole stands on a bridge or in a tunnel;
                    // the tunnel check comes last, so it wins when both are set.
                    bool poleOnBridge = ((int)roadData.GetBridgeMask(poleSegment) & 1 << (int)(poleT >> 10)) != 0;
                    bool poleInTunnel = ((int)roadData.GetTunnelMask2(poleSegment) & 1 << (int)(poleT >> 10)) != 0;
                    pos = (Vector3)FixedMath.BezierPosition3D(poleSegmentData.m_v1, poleSegmentData.m_v2, poleSegmentData.m_v3, poleSegmentData.m_v4, poleT) - center;
                    direction = (Vector3)FixedMath.BezierTangent3D(poleSegmentData.m_v1, poleSegmentData.m_v2, poleSegmentData.m_v3, poleSegmentData.m_v4, poleT);
                    direction.Normalize();
                    adj = new Vector3(direction.z, 0.0f, -direction.x);
                    adj.Normalize();
                    up = Vector3.Normalize(Vector3.Cross(direction, adj));
                    // The crossbar half-length starts from the ordinary value and is replaced for
                    // a bridge or a tunnel.
                    float poleOffset = wireOffset;
                    if (poleOnBridge)
                        poleOffset = bridgeWireOffset;
                    if (poleInTunnel)
                        poleOffset = tunnelWireOffset;
                    // Crossbar: one pair at +poleOffset and one at -poleOffset, each 0.5625 either
                    // side of the pole along the road, raised to wire height.
                    roadData.m_generatedMeshes.m_oVertices[trolleyVertexOffset] = pos + adj * poleOffset + direction * 0.5625f + wireHeight;
                    roadData.m_generatedMeshes.m_oNormals[trolleyVertexOffset] = up;
                    roadData.m_generatedMeshes.m_oUvs[trolleyVertexOffset] = new Vector2(0.0f, -1.125f);
                    roadData.m_generatedMeshes.m_oVertices[trolleyVertexOffset + 1] = pos + adj * poleOffset - direction * 0.5625f + wireHeight;
                    roadData.m_generatedMeshes.m_oNormals[trolleyVertexOffset + 1] = up;
                    roadData.m_generatedMeshes.m_oUvs[trolleyVertexOffset + 1] = new Vector2(0.0f, -1.5f);
                    trolleyVertexOffset += 2;
                    roadData.m_generatedMeshes.m_oVertices[trolleyVertexOffset] = pos - adj * poleOffset + direction * 0.5625f + wireHeight;
                    roadData.m_generatedMeshes.m_oNormals[trolleyVertexOffset] = up;
                    roadData.m_generatedMeshes.m_oUvs[trolleyVertexOffset] = new Vector2(poleOffset * 0.16666667f, -1.125f);
                    roadData.m_generatedMeshes.m_oVertices[trolleyVertexOffset + 1] = pos - adj * poleOffset - direction * 0.5625f + wireHeight;
                    roadData.m_generatedMeshes.m_oNormals[trolleyVertexOffset + 1] = up;
                    roadData.m_generatedMeshes.m_oUvs[trolleyVertexOffset + 1] = new Vector2(poleOffset * 0.16666667f, -1.5f);
                    // Stride 1 joins the pair just written to the pair before it, making one quad
                    // across the road.
                    RoadObject.addTriangle(1, roadData.m_generatedMeshes.m_oTriangles, ref trolleyTriangleOffset, ref trolleyVertexOffset, 1);
                    trolleyVertexOffset += 2;
                    // Restarts at the first lane's edge for this pole's wire pairs.
                    laneOffset = (float)totalRoadWidth * 0.00048828125f - (float)roadData.m_type.m_sidewalkWidthR * 0.0009765625f;
                    for (int laneIndex = 0; laneIndex < laneCount; ++laneIndex)
                    {
                        if ((roadData.m_lanes[laneIndex].m_typeMask & RoadLane.Trolleys) != 0)
                        {
                            roadData.m_generatedMeshes.m_oVertices[trolleyVertexOffset] = pos + adj * laneOffset + wireHeight;
                            roadData.m_generatedMeshes.m_oNormals[trolleyVertexOffset] = up;
                            roadData.m_generatedMeshes.m_oUvs[trolleyVertexOffset] = new Vector2(wireUv, 0.0f + (float)laneIndex);
                            roadData.m_generatedMeshes.m_oVertices[trolleyVertexOffset + 1] = pos + adj * (laneOffset - 3f) + wireHeight;
                            roadData.m_generatedMeshes.m_oNormals[trolleyVertexOffset + 1] = up;
                            roadData.m_generatedMeshes.m_oUvs[trolleyVertexOffset + 1] = new Vector2(wireUv, 1f + (float)laneIndex);
                            // Stride trolleyLaneCount + 2 reaches the same wire pair in the
                            // previous row, because this pole's two crossbar pairs sit in between.
                            RoadObject.addTriangle(1, roadData.m_generatedMeshes.m_oTriangles, ref trolleyTriangleOffset, ref trolleyVertexOffset, trolleyLaneCount + 2);
                            trolleyVertexOffset += 2;
                        }
                        laneOffset -= 3f;
                        if (laneIndex == (int)roadData.m_type.m_laneCountA - 1)
                            laneOffset -= FixedMath.FixedToFloat((int)roadData.m_type.m_platformWidth);
                    }
                    // Next pole and its U; the wire U grows by the same spacing.
                    polePosition += poleDistance;
                    wireUv += FixedMath.FixedToFloat(poleDistance) * 0.083333336f;
                }
                // End row at the last control point, side vector from v3 to v4.
                pos = (Vector3)roadData.m_segments[roadData.m_segments.Length - 1].m_v4 - center;
                direction = (Vector3)(roadData.m_segments[roadData.m_segments.Length - 1].m_v4 - roadData.m_segments[roadData.m_segments.Length - 1].m_v3);
                adj = new Vector3(direction.z, 0.0f, -direction.x);
                adj.Normalize();
                laneOffset = (float)totalRoadWidth * 0.00048828125f - (float)roadData.m_type.m_sidewalkWidthR * 0.0009765625f;
                wireUv = FixedMath.FixedToFloat((int)roadData.m_length) * 0.083333336f;
                for (int laneIndex = 0; laneIndex < laneCount; ++laneIndex)
                {
                    if ((roadData.m_lanes[laneIndex].m_typeMask & RoadLane.Trolleys) != 0)
                    {
                        roadData.m_generatedMeshes.m_oVertices[trolleyVertexOffset] = pos + adj * laneOffset + wireHeight;
                        roadData.m_generatedMeshes.m_oNormals[trolleyVertexOffset] = Vector3.up;
                        roadData.m_generatedMeshes.m_oUvs[trolleyVertexOffset] = new Vector2(wireUv, 0.0f + (float)laneIndex);
                        roadData.m_generatedMeshes.m_oVertices[trolleyVertexOffset + 1] = pos + adj * (laneOffset - 3f) + wireHeight;
                        roadData.m_generatedMeshes.m_oNormals[trolleyVertexOffset + 1] = Vector3.up;
                        roadData.m_generatedMeshes.m_oUvs[trolleyVertexOffset + 1] = new Vector2(wireUv, 1f + (float)laneIndex);
                        // Stride trolleyLaneCount: no crossbar pairs come before the end row.
                        RoadObject.addTriangle(1, roadData.m_generatedMeshes.m_oTriangles, ref trolleyTriangleOffset, ref trolleyVertexOffset, trolleyLaneCount);
                        trolleyVertexOffset += 2;
                    }
                    laneOffset -= 3f;
                    if (laneIndex == (int)roadData.m_type.m_laneCountA - 1)
                        laneOffset -= FixedMath.FixedToFloat((int)roadData.m_type.m_platformWidth);
                }
            }
            // trolleyMesh exists only when some lane has trolleys.
            if ((UnityEngine.Object)trolleyMesh != (UnityEngine.Object)null)
            {
                trolleyMesh.Clear();
                trolleyMesh.vertices = roadData.m_generatedMeshes.m_oVertices;
                trolleyMesh.normals = roadData.m_generatedMeshes.m_oNormals;
                trolleyMesh.tangents = Utilities.CalculateTangents(roadData.m_generatedMeshes.m_oTriangles, roadData.m_generatedMeshes.m_oVertices, roadData.m_generatedMeshes.m_oUvs, roadData.m_generatedMeshes.m_oNormals);
                trolleyMesh.uv = roadData.m_generatedMeshes.m_oUvs;
                trolleyMesh.triangles = roadData.m_generatedMeshes.m_oTriangles;
            }
            // Retries until the lock on roadData is taken, however many timeouts pass.
            while (!Monitor.TryEnter((object)roadData, GameState.SYNCHRONIZE_TIMEOUT))
            {
            }
            // Pillars are built from the road's child list, walked twice while the lock is held:
            // once to count, once to fill arrays sized from that count.
            try
            {
                int pillarCount = 0;
                // Only visible, enabled pillar children count; the fill loop uses the same test,
                // so both walks agree.
                for (ObjectData child = roadData.m_children; child != null; child = child.m_nextChild)
                {
                    if (child is PillarData && child.m_visible && !child.m_disabled)
                        ++pillarCount;
                }
                Mesh pillarMesh = (Mesh)null;
                // With no pillars the old mesh is destroyed in the else branch and UpdateObjects
                // releases the pillar child.
                if (pillarCount != 0)
                {
                    // Each pillar is an open cylinder of sideCount sides: two vertices and six
                    // indices per side.
                    int sideCount = roadData.m_typeInfo.m_bridgePillar.m_sideCount;
                    int radius = roadData.m_typeInfo.m_bridgePillar.m_generatedInfo.m_radius;
                    int pillarVertexCount = pillarCount * sideCount * 2;
                    int pillarTriangleCount = pillarCount * sideCount * 6;
                    // Reallocated only when the size changes, as with the other buffers.
                    if (roadData.m_generatedMeshes.m_pVertices == null || roadData.m_generatedMeshes.m_pVertices.Length != pillarVertexCount)
                    {
                        roadData.m_generatedMeshes.m_pVertices = new Vector3[pillarVertexCount];
                        roadData.m_generatedMeshes.m_pNormals = new Vector3[pillarVertexCount];
                        roadData.m_generatedMeshes.m_pUvs = new Vector2[pillarVertexCount];
                    }
                    if (roadData.m_generatedMeshes.m_pTriangles == null || roadData.m_generatedMeshes.m_pTriangles.Length != pillarTriangleCount)
                        roadData.m_generatedMeshes.m_pTriangles = new int[pillarTriangleCount];
                    if ((UnityEngine.Object)roadData.m_generatedMeshes.m_pMesh == (UnityEngine.Object)null)
                    {
                        roadData.m_generatedMeshes.m_pMesh = new Mesh();
                    }
                    pillarMesh = roadData.m_generatedMeshes.m_pMesh;
                    int pillarVertex = 0;
                    int pillarTriangle = 0;
                    // Second walk with the same filter, writing each pillar's ring in order.
                    for (ObjectData child = roadData.m_children; child != null; child = child.m_nextChild)
                    {
                        if (child is PillarData && child.m_visible && !child.m_disabled)
                        {
                            PillarData pillarData = (PillarData)child;
                            int firstVertex = pillarVertex;
                            for (int side = 0; side < sideCount; ++side)
                            {
                                // A full turn is 65536 in this angle unit, split evenly. Example:
                                // 8 sides give 0, 8192, ..., 57344.
                                int angle = (side << 16) / sideCount;
                                // Horizontal outward normal from the same angle.
                                Vector3 normal = new Vector3(FixedMath.FixedToFloat(FixedMath.Cos(angle, 1024)), 0.0f, FixedMath.FixedToFloat(FixedMath.Sin(angle, 1024)));
                                // Top vertex on a circle of the generated radius around the pillar
                                // position, made relative to the road centre.
                                Vector3 pillarPos = new Vector3(FixedMath.FixedToFloat(pillarData.m_position.x + FixedMath.Cos(angle, radius)), FixedMath.FixedToFloat(pillarData.m_position.y), FixedMath.FixedToFloat(pillarData.m_position.z + FixedMath.Sin(angle, radius))) - center;
                                roadData.m_generatedMeshes.m_pVertices[pillarVertex] = pillarPos;
                                roadData.m_generatedMeshes.m_pNormals[pillarVertex] = normal;
                                roadData.m_generatedMeshes.m_pUvs[pillarVertex++] = new Vector2(7.80223E-09f * (float)angle * (float)radius, 0.0f);
                                // The bottom vertex sits m_height below the top one.
                                pillarPos.y -= FixedMath.FixedToFloat(pillarData.m_height);
                                roadData.m_generatedMeshes.m_pVertices[pillarVertex] = pillarPos;
                                roadData.m_generatedMeshes.m_pNormals[pillarVertex] = normal;
                                roadData.m_generatedMeshes.m_pUvs[pillarVertex++] = new Vector2(7.80223E-09f * (float)angle * (float)radius, 8.138021E-05f * (float)pillarData.m_height);
                                // Two triangles join this side to the next; the modulo wraps the
                                // last side back to the first. Example: 8 sides, first pillar:
                                // after vertices 14 and 15, pillarVertex is 16 and 16 % 16 + 0 =
                                // 0, the first top vertex.
                                roadData.m_generatedMeshes.m_pTriangles[pillarTriangle++] = pillarVertex - 1;
                                roadData.m_generatedMeshes.m_pTriangles[pillarTriangle++] = pillarVertex - 2;
                                roadData.m_generatedMeshes.m_pTriangles[pillarTriangle++] = pillarVertex % (sideCount * 2) + firstVertex;
                                roadData.m_generatedMeshes.m_pTriangles[pillarTriangle++] = pillarVertex % (sideCount * 2) + firstVertex;
                                roadData.m_generatedMeshes.m_pTriangles[pillarTriangle++] = (pillarVertex + 1) % (sideCount * 2) + firstVertex;
                                roadData.m_generatedMeshes.m_pTriangles[pillarTriangle++] = pillarVertex - 1;
                            }
                        }
                    }
                    // Uploaded under the lock like the rest of the pillar work.
                    pillarMesh.Clear();
                    pillarMesh.vertices = roadData.m_generatedMeshes.m_pVertices;
                    pillarMesh.normals = roadData.m_generatedMeshes.m_pNormals;
                    pillarMesh.tangents = Utilities.CalculateTangents(roadData.m_generatedMeshes.m_pTriangles, roadData.m_generatedMeshes.m_pVertices, roadData.m_generatedMeshes.m_pUvs, roadData.m_generatedMeshes.m_pNormals);
                    pillarMesh.uv = roadData.m_generatedMeshes.m_pUvs;
                    pillarMesh.triangles = roadData.m_generatedMeshes.m_pTriangles;
                }
                else if ((UnityEngine.Object)roadData.m_generatedMeshes.m_pMesh != (UnityEngine.Object)null)
                {
                    // No pillar children left: the mesh is destroyed and the field cleared.
                    UnityEngine.Object.Destroy((UnityEngine.Object)roadData.m_generatedMeshes.m_pMesh);
                    roadData.m_generatedMeshes.m_pMesh = (Mesh)null;
                }
            }
            finally
            {
                // The lock is always released, even if building fails.
                Monitor.Exit((object)roadData);
            }
            // Without a map object the meshes stay in MeshData only; otherwise its children and
            // mesh choice are refreshed.
            if (!((UnityEngine.Object)roadData.m_mapObject != (UnityEngine.Object)null))
                return;
            ((RoadObject)roadData.m_mapObject).UpdateObjects();
        }
    }

    /// <summary>
    /// Writes one cross-section row at vertexOffset: track platform pairs, the +adj sidewalk, A
    /// lanes from the +adj side inward, the central platform, B lanes, then the -adj sidewalk, with
    /// tram pairs added to the tram buffers. createTriangles 0 writes only vertices; 1 or -1 also
    /// joins each pair to the previous row. Each row must write exactly the pairs counted in
    /// GenerateMesh.
    /// </summary>
    private static void createVertexRow(RoadData roadData, ref int vertexOffset, ref float uvOffset1, ref float uvOffset2, ref int triangleOffset, ref int tVertexOffset, ref int tTriangleOffset, ref int oVertexOffset, ref int oTriangleOffset, ref Vector3 pos, ref Vector3 up, ref Vector3 adj, int polyCount, int tLaneCount, int oLaneCount, int totalRoadWidth, float maxuvOffset1, float maxuvOffset2, int createTriangles, bool sidePolygons, bool platform1, bool platform2, bool platform1_2, bool platform2_2, bool wasPlatform2, bool inTunnel)
    {
        // Distance along +adj of the vertex being placed; it only decreases across the row.
        float lateral = 0.0f;
        float uvOffset = uvOffset1;
        float maxUvOffset = maxuvOffset1;
        // Heights: lanes 0.1 above the curve, sidewalk outer edge 0.05 higher than the curb lift,
        // curb 0.2 unless the road has a shoulder.
        Vector3 roadLift = new Vector3(0.0f, 0.1f, 0.0f);
        Vector3 sidewalkLift = new Vector3(0.0f, 0.05f, 0.0f);
        Vector3 curbLift = new Vector3(0.0f, roadData.m_type.m_shoulder ? 0.0f : 0.2f, 0.0f);
        // Base V of the sidewalk texture, chosen by shoulder and pedestrian street.
        float sidewalkUv = !roadData.m_type.m_shoulder ? 0.90625f : (!roadData.m_type.m_pedestrianStreet ? 0.53125f : 0.9375f);
        // Inside a continuing tunnel both outer edges are pulled 0.9 inward.
        float tunnelInset = !inTunnel ? 0.0f : -0.9f;
        float inset1 = tunnelInset;
        float inset2 = tunnelInset;
        Vector3[] vertices = roadData.m_generatedMeshes.m_vertices;
        Vector3[] normals = roadData.m_generatedMeshes.m_normals;
        Vector2[] uvs = roadData.m_generatedMeshes.m_uvs;
        Vector2[] uvs1 = roadData.m_generatedMeshes.m_uvs1;
        int[] triangles = roadData.m_generatedMeshes.m_triangles;
        Vector3[] tVertices = roadData.m_generatedMeshes.m_tVertices;
        Vector3[] tNormals = roadData.m_generatedMeshes.m_tNormals;
        Vector2[] tUvs = roadData.m_generatedMeshes.m_tUvs;
        int[] tTriangles = roadData.m_generatedMeshes.m_tTriangles;
        // Track roads put three extra pairs per platform side at the start of the row.
        if (roadData.m_type.m_type == RoadType.Type.Track)
        {
            if (platform1 || platform1_2)
            {
                // The local stride grows so addTriangle still finds the matching pair one row
                // back.
                polyCount += 3;
                int platformPolyCount = polyCount;
                // Side-1 pairs sit at the very start of the row, so their stride is the whole
                // previous row: base plus 3, plus 3 more when that row also carried side-2 pairs.
                if (wasPlatform2)
                    platformPolyCount += 3;
                // A full platform span (this span and the next) sets the edge 2 past the road and
                // lifts it 1; at the ends of a run it stays at sidewalk height, so the platform
                // slopes down.
                inset1 = tunnelInset + (!platform1 || !platform1_2 ? 0.0f : 2f);
                lateral = (float)totalRoadWidth * 0.00048828125f + inset1 - 0.1f;
                // Lift only where both spans have the platform; elsewhere the low sidewalk lift.
                Vector3 platformLift = !platform1 || !platform1_2 ? sidewalkLift : new Vector3(0.0f, 1f, 0.0f);
                vertices[vertexOffset] = pos + adj * lateral;
                normals[vertexOffset] = adj;
                uvs[vertexOffset] = new Vector2(uvOffset, 0.90625f);
                uvs1[vertexOffset] = new Vector2(uvOffset, 0.875f);
                vertices[vertexOffset + 1] = pos + adj * lateral + platformLift;
                normals[vertexOffset + 1] = adj;
                uvs[vertexOffset + 1] = new Vector2(uvOffset, 0.91015625f);
                uvs1[vertexOffset + 1] = new Vector2(uvOffset, 0.875f);
                // Quads are made only when this span has the platform; the row before a run places
                // vertices only.
                if (platform1)
                    RoadObject.addTriangle(createTriangles, triangles, ref triangleOffset, ref vertexOffset, platformPolyCount);
                // Three pairs follow: outer face, top and inner face, each from 2 vertices.
                vertexOffset += 2;
                vertices[vertexOffset] = pos + adj * lateral + platformLift;
                normals[vertexOffset] = up;
                // V grows with the platform's width so the texture is not stretched.
                uvs[vertexOffset] = new Vector2(uvOffset, 0.90625f + ((float)roadData.m_type.m_sidewalkWidthR * 0.0009765625f + inset1 - 0.1f) * 0.010416667f);
                uvs1[vertexOffset] = new Vector2(uvOffset, 0.875f);
                lateral -= (float)roadData.m_type.m_sidewalkWidthR * 0.0009765625f + inset1 - 0.1f;
                vertices[vertexOffset + 1] = pos + adj * lateral + platformLift;
                normals[vertexOffset + 1] = up;
                uvs[vertexOffset + 1] = new Vector2(uvOffset, 0.90625f);
                uvs1[vertexOffset + 1] = new Vector2(uvOffset, 0.875f);
                if (platform1)
                    RoadObject.addTriangle(createTriangles, triangles, ref triangleOffset, ref vertexOffset, platformPolyCount);
                vertexOffset += 2;
                vertices[vertexOffset] = pos + adj * lateral + platformLift;
                normals[vertexOffset] = -adj;
                uvs[vertexOffset] = new Vector2(uvOffset, 0.91015625f);
                uvs1[vertexOffset] = new Vector2(uvOffset, 0.875f);
                vertices[vertexOffset + 1] = pos + adj * lateral;
                normals[vertexOffset + 1] = -adj;
                uvs[vertexOffset + 1] = new Vector2(uvOffset, 0.90625f);
                uvs1[vertexOffset + 1] = new Vector2(uvOffset, 0.875f);
                if (platform1)
                    RoadObject.addTriangle(createTriangles, triangles, ref triangleOffset, ref vertexOffset, platformPolyCount);
                vertexOffset += 2;
            }
            // Side 2 mirrors side 1 on the -adj side; the vertex order inside each pair is swapped
            // so the faces turn the same way.
            if (platform2 || platform2_2)
            {
                polyCount += 3;
                inset2 = tunnelInset + (!platform2 || !platform2_2 ? 0.0f : 2f);
                lateral = (float)totalRoadWidth * 0.00048828125f + inset2 - 0.1f;
                Vector3 platformLift = !platform2 || !platform2_2 ? sidewalkLift : new Vector3(0.0f, 1f, 0.0f);
                // Outer face first, going from the lifted edge down.
                vertices[vertexOffset] = pos - adj * lateral + platformLift;
                normals[vertexOffset] = -adj;
                uvs[vertexOffset] = new Vector2(uvOffset, 0.91015625f);
                uvs1[vertexOffset] = new Vector2(uvOffset, 0.875f);
                vertices[vertexOffset + 1] = pos - adj * lateral;
                normals[vertexOffset + 1] = -adj;
                uvs[vertexOffset + 1] = new Vector2(uvOffset, 0.90625f);
                uvs1[vertexOffset + 1] = new Vector2(uvOffset, 0.875f);
                if (platform2)
                    RoadObject.addTriangle(createTriangles, triangles, ref triangleOffset, ref vertexOffset, polyCount);
                vertexOffset += 2;
                // The top pair is written second-vertex-first, keeping the winding of the mirrored
                // side.
                vertices[vertexOffset + 1] = pos - adj * lateral + platformLift;
                normals[vertexOffset + 1] = up;
                uvs[vertexOffset + 1] = new Vector2(uvOffset, 0.90625f + ((float)roadData.m_type.m_sidewalkWidthL * 0.0009765625f + inset2 - 0.1f) * 0.010416667f);
                uvs1[vertexOffset + 1] = new Vector2(uvOffset, 0.875f);
                lateral -= (float)roadData.m_type.m_sidewalkWidthR * 0.0009765625f + inset2 - 0.1f;
                vertices[vertexOffset] = pos - adj * lateral + platformLift;
                normals[vertexOffset] = up;
                uvs[vertexOffset] = new Vector2(uvOffset, 0.90625f);
                uvs1[vertexOffset] = new Vector2(uvOffset, 0.875f);
                if (platform2)
                    RoadObject.addTriangle(createTriangles, triangles, ref triangleOffset, ref vertexOffset, polyCount);
                vertexOffset += 2;
                vertices[vertexOffset] = pos - adj * lateral;
                normals[vertexOffset] = adj;
                uvs[vertexOffset] = new Vector2(uvOffset, 0.90625f);
                uvs1[vertexOffset] = new Vector2(uvOffset, 0.875f);
                vertices[vertexOffset + 1] = pos - adj * lateral + platformLift;
                normals[vertexOffset + 1] = adj;
                uvs[vertexOffset + 1] = new Vector2(uvOffset, 0.91015625f);
                uvs1[vertexOffset + 1] = new Vector2(uvOffset, 0.875f);
                if (platform2)
                    RoadObject.addTriangle(createTriangles, triangles, ref triangleOffset, ref vertexOffset, polyCount);
                vertexOffset += 2;
            }
        }
        // The ordinary part of the row starts at the +adj edge, half the width from centre.
        lateral = (float)totalRoadWidth * 0.00048828125f;
        if ((int)roadData.m_type.m_sidewalkWidthR != 0)
        {
            // Sidewalk uv1 U follows the running U on full platforms; elsewhere it is snapped down
            // to steps of 1/6. Example: U 1.4 gives floor(8.4) / 6, about 1.333.
            float rightUv = platform1 && platform1_2 ? uvOffset : Mathf.Floor(uvOffset * 6f) * 0.16666667f;
            // Outer face from 2 below the curve up to the sidewalk top; its quad is made only off
            // bridges and tunnels.
            vertices[vertexOffset] = pos + adj * (lateral + inset1) - new Vector3(0.0f, 2f, 0.0f);
            normals[vertexOffset] = adj;
            uvs[vertexOffset] = new Vector2(uvOffset, sidewalkUv + 0.028125f);
            uvs1[vertexOffset] = new Vector2(rightUv, 0.875f);
            vertices[vertexOffset + 1] = pos + adj * (lateral + inset1) + curbLift + sidewalkLift;
            normals[vertexOffset + 1] = up;
            uvs[vertexOffset + 1] = new Vector2(uvOffset, sidewalkUv + 0.0078125f);
            uvs1[vertexOffset + 1] = new Vector2(rightUv, 0.875f);
            // Bridges and tunnels supply their own sides, so this quad is counted out in
            // triangleCount there.
            if (sidePolygons)
                RoadObject.addTriangle(createTriangles, triangles, ref triangleOffset, ref vertexOffset, polyCount);
            vertexOffset += 2;
            // Sidewalk top pair, at the outer edge and at the inner edge.
            vertices[vertexOffset] = pos + adj * (lateral + inset1) + curbLift + sidewalkLift;
            normals[vertexOffset] = up;
            uvs[vertexOffset] = new Vector2(uvOffset, sidewalkUv + ((float)roadData.m_type.m_sidewalkWidthR * 0.0009765625f + inset1) * 0.010416667f);
            // On non-track roads without shoulder a platform span gets a different uv1 V that
            // shifts with the sidewalk width; otherwise a fixed V.
            uvs1[vertexOffset] = (platform1 || platform1_2) && !roadData.m_type.m_shoulder && roadData.m_type.m_type != RoadType.Type.Track ? new Vector2(rightUv, 0.9984375f - ((float)roadData.m_type.m_sidewalkWidthR * 0.0009765625f + inset1) * 0.020833334f) : new Vector2(rightUv, 0.859375f);
            lateral -= (float)roadData.m_type.m_sidewalkWidthR * 0.0009765625f;
            vertices[vertexOffset + 1] = pos + adj * lateral + curbLift + roadLift;
            normals[vertexOffset + 1] = up;
            uvs[vertexOffset + 1] = new Vector2(uvOffset, sidewalkUv);
            uvs1[vertexOffset + 1] = (platform1 || platform1_2) && !roadData.m_type.m_shoulder && roadData.m_type.m_type != RoadType.Type.Track ? new Vector2(rightUv, 0.9984375f) : new Vector2(rightUv, 0.859375f);
            RoadObject.addTriangle(createTriangles, triangles, ref triangleOffset, ref vertexOffset, polyCount);
            vertexOffset += 2;
            // Curb face only without shoulder, matching the 3 versus 2 pairs counted in polyCount.
            if (!roadData.m_type.m_shoulder)
            {
                vertices[vertexOffset] = pos + adj * lateral + curbLift + roadLift;
                normals[vertexOffset] = -adj;
                uvs[vertexOffset] = new Vector2(uvOffset, 0.91015625f);
                uvs1[vertexOffset] = (platform1 || platform1_2) && roadData.m_type.m_type != RoadType.Type.Track ? new Vector2(rightUv, 0.996875f) : new Vector2(rightUv, 0.859375f);
                vertices[vertexOffset + 1] = pos + adj * lateral + roadLift;
                normals[vertexOffset + 1] = -adj;
                uvs[vertexOffset + 1] = new Vector2(uvOffset, 0.90625f);
                uvs1[vertexOffset + 1] = (platform1 || platform1_2) && roadData.m_type.m_type != RoadType.Type.Track ? new Vector2(rightUv, 0.990625f) : new Vector2(rightUv, 0.859375f);
                RoadObject.addTriangle(createTriangles, triangles, ref triangleOffset, ref vertexOffset, polyCount);
                vertexOffset += 2;
            }
        }
        // Sliding 12-bit window of the low 4 bits of lane type masks: bits 0-3 previous lane, 4-7
        // current lane, 8-11 next lane. It is seeded with lane 0 in the top nibble.
        int laneMask = ((int)roadData.m_lanes[0].m_typeMask & 15) << 8;
        // A lanes run from the +adj side inward, each 3 units wide.
        for (int lane = 1; lane <= (int)roadData.m_type.m_laneCountA; ++lane)
        {
            // Example: on lane 1 the seed moves lane 0 to bits 4-7 and lane 1 is added at 8-11; on
            // lane 2 lane 0 reaches bits 0-3.
            laneMask >>= 4;
            // The next lane is the following A lane; for the last A lane it is the first B lane
            // when there is no central platform, otherwise the top nibble stays 0.
            if (lane < (int)roadData.m_type.m_laneCountA)
                laneMask |= ((int)roadData.m_lanes[lane].m_typeMask & 15) << 8;
            else if ((int)roadData.m_type.m_laneCountB > 0 && (int)roadData.m_type.m_platformWidth == 0)
                laneMask |= ((int)roadData.m_lanes[(int)roadData.m_type.m_laneCountA].m_typeMask & 15) << 8;
            float markingUv1 = 0.0f;
            float markingUv2 = 0.0f;
            // Maps the window to the two V values used at the lane's two edges; combinations not
            // listed leave both at 0. Example: 2184 is 0x888, all three nibbles 8.
            switch (laneMask)
            {
                case 128:
                case 2184:
                    markingUv1 = 0.375f;
                    markingUv2 = 0.40625f;
                    break;
                case 2176:
                    markingUv1 = 0.421875f;
                    markingUv2 = 0.390625f;
                    break;
                case 136:
                    markingUv1 = 0.390625f;
                    markingUv2 = 0.421875f;
                    break;
                case 320:
                case 576:
                    markingUv1 = 0.90625f;
                    markingUv2 = 0.875f;
                    break;
                case 65:
                case 66:
                    markingUv1 = 0.875f;
                    markingUv2 = 0.90625f;
                    break;
                case 32:
                    markingUv1 = 0.65625f;
                    markingUv2 = 0.625f;
                    break;
                case 288:
                case 1056:
                    markingUv1 = 0.65625f;
                    markingUv2 = 0.6875f;
                    break;
                case 544:
                    markingUv1 = 0.625f;
                    markingUv2 = 0.59375f;
                    break;
                case 36:
                    markingUv1 = 0.6875f;
                    markingUv2 = 0.65625f;
                    break;
                case 292:
                case 1060:
                    markingUv1 = 0.71875f;
                    markingUv2 = 0.6875f;
                    break;
                case 548:
                    markingUv1 = 0.5625f;
                    markingUv2 = 0.59375f;
                    break;
                case 16:
                    markingUv1 = 0.53125f;
                    markingUv2 = 0.5f;
                    break;
                case 272:
                    markingUv1 = 0.75f;
                    markingUv2 = 0.78125f;
                    break;
                case 528:
                case 1040:
                    markingUv1 = 0.75f;
                    markingUv2 = 0.71875f;
                    break;
                case 17:
                    markingUv1 = 0.78125f;
                    markingUv2 = 0.75f;
                    break;
                case 273:
                    // Case 273, 0x111, takes another pair of V values on the last A lane.
                    if (lane == (int)roadData.m_type.m_laneCountA)
                    {
                        markingUv1 = 0.4375f;
                        markingUv2 = 0.46875f;
                        break;
                    }
                    markingUv1 = 0.8125f;
                    markingUv2 = 0.78125f;
                    break;
                case 529:
                case 1041:
                    markingUv1 = 0.8125f;
                    markingUv2 = 0.84375f;
                    break;
                case 18:
                case 20:
                    markingUv1 = 0.71875f;
                    markingUv2 = 0.75f;
                    break;
                case 274:
                case 276:
                    markingUv1 = 0.84375f;
                    markingUv2 = 0.8125f;
                    break;
                case 530:
                case 532:
                case 1042:
                case 1044:
                    markingUv1 = 0.875f;
                    markingUv2 = 0.84375f;
                    break;
            }
            // A lanes are lanes[0] to lanes[A - 1].
            int laneIndex = lane - 1;
            float arrowUv = 0.0f;
            float arrowV1 = 1f;
            float arrowV2 = 1f;
            // Pedestrian streets get no arrows; arrowUv stays 0 and both V at 1.
            if (!roadData.m_type.m_pedestrianStreet)
            {
                // A lanes get arrows in the last 1.5 U of the road, with arrowUv climbing from 0
                // to 1 at the end. Example: maxUvOffset 5.25 and uvOffset 4.5 give 0.25.
                if (uvOffset - maxUvOffset + 1f > -0.5f)
                {
                    arrowUv = Mathf.Max(0.0f, uvOffset - maxUvOffset + 1f);
                    if (roadData.m_type.m_type == RoadType.Type.Track)
                    {
                        arrowV1 = 0.875f;
                        arrowV2 = 0.8125f;
                    }
                    else
                    {
                        // The lane's direction value picks the arrow rows; Track roads always use
                        // the rows of value 1.
                        switch (roadData.m_lanes[laneIndex].m_directions)
                        {
                            case 1:
                            case 9:
                                arrowV1 = 0.875f;
                                arrowV2 = 0.8125f;
                                break;
                            case 10:
                                arrowV1 = 0.8125f;
                                arrowV2 = 0.75f;
                                break;
                            case 3:
                            case 11:
                                arrowV1 = 0.75f;
                                arrowV2 = 0.6875f;
                                break;
                            case 12:
                                arrowV1 = 0.75f;
                                arrowV2 = 0.8125f;
                                break;
                            case 5:
                            case 13:
                                arrowV1 = 0.6875f;
                                arrowV2 = 0.75f;
                                break;
                            case 6:
                            case 14:
                                arrowV1 = 0.625f;
                                arrowV2 = 0.5625f;
                                break;
                            case 7:
                            case 15:
                                arrowV1 = 0.6875f;
                                arrowV2 = 0.625f;
                                break;
                            case 2:
                                arrowV1 = 0.5625f;
                                arrowV2 = 0.5f;
                                break;
                            case 4:
                                arrowV1 = 0.5f;
                                arrowV2 = 0.5625f;
                                break;
                        }
                    }
                }
                else if (uvOffset < 1.5f && maxUvOffset > 2.5f)
                {
                    // Near the start (U under 1.5) of roads longer than 2.5 U, bus lanes and lanes
                    // with both Regular and SpeedLimit get a marking whose U counts down from 1.
                    if ((roadData.m_lanes[laneIndex].m_typeMask & RoadLane.BusLane) != 0)
                    {
                        arrowUv = Mathf.Max(0.0f, 1f - uvOffset);
                        arrowV1 = 0.4375f;
                        arrowV2 = 0.5f;
                    }
                    else if ((roadData.m_lanes[laneIndex].m_typeMask & (RoadLane.Regular | RoadLane.SpeedLimit)) == (RoadLane.Regular | RoadLane.SpeedLimit))
                    {
                        arrowUv = Mathf.Max(0.0f, 1f - uvOffset);
                        arrowV1 = 0.375f;
                        arrowV2 = 0.4375f;
                    }
                }
            }
            // Lane quad 3 units wide at road height; uvs carries the edge markings, uvs1 the
            // arrows.
            vertices[vertexOffset] = pos + adj * lateral + roadLift;
            normals[vertexOffset] = up;
            uvs[vertexOffset] = new Vector2(uvOffset, markingUv1);
            uvs1[vertexOffset] = new Vector2(arrowUv, arrowV2);
            // Moves to the lane's other edge.
            lateral -= 3f;
            vertices[vertexOffset + 1] = pos + adj * lateral + roadLift;
            normals[vertexOffset + 1] = up;
            uvs[vertexOffset + 1] = new Vector2(uvOffset, markingUv2);
            uvs1[vertexOffset + 1] = new Vector2(arrowUv, arrowV1);
            RoadObject.addTriangle(createTriangles, triangles, ref triangleOffset, ref vertexOffset, polyCount);
            vertexOffset += 2;
            // Tram rail pair over the same lane; V runs from laneIndex to laneIndex + 1, giving
            // each lane its own band, and the stride tLaneCount fits because every row writes one
            // pair per tram lane.
            if ((roadData.m_lanes[laneIndex].m_typeMask & RoadLane.Trams) != 0)
            {
                tVertices[tVertexOffset] = pos + adj * (lateral + 3f) + roadLift;
                tNormals[tVertexOffset] = up;
                tUvs[tVertexOffset] = new Vector2(uvOffset, 0.0f + (float)laneIndex);
                tVertices[tVertexOffset + 1] = pos + adj * lateral + roadLift;
                tNormals[tVertexOffset + 1] = up;
                tUvs[tVertexOffset + 1] = new Vector2(uvOffset, 1f + (float)laneIndex);
                RoadObject.addTriangle(createTriangles, tTriangles, ref tTriangleOffset, ref tVertexOffset, tLaneCount);
                tVertexOffset += 2;
            }
        }
        // Central platform: two pairs, each half of m_platformWidth wide, at road height, with U
        // the mean of the two sides.
        if ((int)roadData.m_type.m_platformWidth != 0)
        {
            // Platform vertices use road height instead of the curb lift; restored for the -adj
            // sidewalk below.
            curbLift = roadLift;
            // U is the mean of the two sides so the platform texture sits centred.
            uvOffset = (uvOffset1 + uvOffset2) * 0.5f;
            int tramLane1 = -1;
            int tramLane2 = -1;
            // Platforms at least 5120 wide carry tram rails on lanes[A + B] and lanes[A + B + 1],
            // 2.5 wide, along each platform edge.
            if ((int)roadData.m_type.m_platformWidth >= 5120)
            {
                tramLane1 = (int)roadData.m_type.m_laneCountA + (int)roadData.m_type.m_laneCountB;
                tramLane2 = (int)roadData.m_type.m_laneCountA + (int)roadData.m_type.m_laneCountB + 1;
            }
            // First half of the platform, from the inner edge of the A lanes.
            vertices[vertexOffset] = pos + adj * lateral + curbLift;
            normals[vertexOffset] = up;
            uvs[vertexOffset] = new Vector2(uvOffset, 0.421875f);
            uvs1[vertexOffset] = new Vector2(uvOffset, 0.875f);
            lateral -= (float)roadData.m_type.m_platformWidth * 0.00048828125f;
            vertices[vertexOffset + 1] = pos + adj * lateral + curbLift;
            normals[vertexOffset + 1] = up;
            uvs[vertexOffset + 1] = new Vector2(uvOffset, 0.421875f - (float)roadData.m_type.m_platformWidth * 5.086263E-06f);
            uvs1[vertexOffset + 1] = new Vector2(uvOffset, 0.875f);
            RoadObject.addTriangle(createTriangles, triangles, ref triangleOffset, ref vertexOffset, polyCount);
            vertexOffset += 2;
            // Rail at the inner edge of the first half, checked against that lane's Trams flag.
            if (tramLane1 != -1 && (roadData.m_lanes[tramLane1].m_typeMask & RoadLane.Trams) != 0)
            {
                tVertices[tVertexOffset] = pos + adj * (lateral + 2.5f) + roadLift;
                tNormals[tVertexOffset] = up;
                tUvs[tVertexOffset] = new Vector2(uvOffset, 0.083333336f + (float)tramLane1);
                tVertices[tVertexOffset + 1] = pos + adj * lateral + roadLift;
                tNormals[tVertexOffset + 1] = up;
                tUvs[tVertexOffset + 1] = new Vector2(uvOffset, 0.9166667f + (float)tramLane1);
                RoadObject.addTriangle(createTriangles, tTriangles, ref tTriangleOffset, ref tVertexOffset, tLaneCount);
                tVertexOffset += 2;
            }
            if (tramLane2 != -1 && (roadData.m_lanes[tramLane2].m_typeMask & RoadLane.Trams) != 0)
            {
                tVertices[tVertexOffset] = pos + adj * lateral + roadLift;
                tNormals[tVertexOffset] = up;
                tUvs[tVertexOffset] = new Vector2(uvOffset, 0.083333336f + (float)tramLane2);
                tVertices[tVertexOffset + 1] = pos + adj * (lateral - 2.5f) + roadLift;
                tNormals[tVertexOffset + 1] = up;
                tUvs[tVertexOffset + 1] = new Vector2(uvOffset, 0.9166667f + (float)tramLane2);
                RoadObject.addTriangle(createTriangles, tTriangles, ref tTriangleOffset, ref tVertexOffset, tLaneCount);
                tVertexOffset += 2;
            }
            // Second half, ending at the inner edge of the B lanes.
            vertices[vertexOffset] = pos + adj * lateral + curbLift;
            normals[vertexOffset] = up;
            uvs[vertexOffset] = new Vector2(uvOffset, 0.421875f - (float)roadData.m_type.m_platformWidth * 5.086263E-06f);
            uvs1[vertexOffset] = new Vector2(uvOffset, 0.875f);
            lateral -= (float)roadData.m_type.m_platformWidth * 0.00048828125f;
            vertices[vertexOffset + 1] = pos + adj * lateral + curbLift;
            normals[vertexOffset + 1] = up;
            uvs[vertexOffset + 1] = new Vector2(uvOffset, 0.421875f);
            uvs1[vertexOffset + 1] = new Vector2(uvOffset, 0.875f);
            RoadObject.addTriangle(createTriangles, triangles, ref triangleOffset, ref vertexOffset, polyCount);
            vertexOffset += 2;
        }
        // B lanes use the -adj U only when sides were scaled separately; the test must match the
        // one in GenerateMesh.
        if ((int)roadData.m_type.m_platformWidth != 0 || (int)roadData.m_type.m_laneCountA >= (roadData.m_type.m_busLane || roadData.m_type.m_parkingLane ? 3 : 2))
        {
            uvOffset = uvOffset2;
            maxUvOffset = maxuvOffset2;
        }
        // B window seed: first B lane in the low nibble, and the last A lane in bits 4-7 when no
        // platform separates them.
        laneMask = (int)roadData.m_type.m_laneCountB <= 0 ? 0 : (int)roadData.m_lanes[(int)roadData.m_type.m_laneCountA].m_typeMask & 15;
        // Without a platform the B side's first lane sees the last A lane across the centre line.
        if ((int)roadData.m_type.m_laneCountA > 0 && (int)roadData.m_type.m_platformWidth == 0)
            laneMask |= ((int)roadData.m_lanes[(int)roadData.m_type.m_laneCountA - 1].m_typeMask & 15) << 4;
        // B lanes are walked from lanes[A] outward; lane counts down from m_laneCountB.
        for (int lane = (int)roadData.m_type.m_laneCountB; lane >= 1; --lane)
        {
            // Shifting left drops bits past 12: bits 8-11 now hold the lane toward the centre, 4-7
            // the current lane, 0-3 the next lane outward. Example: on lane = B the current lane
            // is lanes[A].
            laneMask = laneMask << 4 & 4095;
            // Adds lanes[A + B - lane + 1]; the outermost lane gets no next lane.
            if (lane > 1)
                laneMask |= (int)roadData.m_lanes[(int)roadData.m_type.m_laneCountA + (int)roadData.m_type.m_laneCountB - lane + 1].m_typeMask & 15;
            float markingUv1 = 0.0f;
            float markingUv2 = 0.0f;
            // Same table as for A lanes, read from the B window.
            switch (laneMask)
            {
                case 128:
                case 2184:
                    markingUv1 = 0.375f;
                    markingUv2 = 0.40625f;
                    break;
                case 2176:
                    markingUv1 = 0.421875f;
                    markingUv2 = 0.390625f;
                    break;
                case 136:
                    markingUv1 = 0.390625f;
                    markingUv2 = 0.421875f;
                    break;
                case 320:
                case 576:
                    markingUv1 = 0.90625f;
                    markingUv2 = 0.875f;
                    break;
                case 65:
                case 66:
                    markingUv1 = 0.875f;
                    markingUv2 = 0.90625f;
                    break;
                case 32:
                    markingUv1 = 0.65625f;
                    markingUv2 = 0.625f;
                    break;
                case 288:
                case 1056:
                    markingUv1 = 0.65625f;
                    markingUv2 = 0.6875f;
                    break;
                case 544:
                    markingUv1 = 0.625f;
                    markingUv2 = 0.59375f;
                    break;
                case 36:
                    markingUv1 = 0.6875f;
                    markingUv2 = 0.65625f;
                    break;
                case 292:
                case 1060:
                    markingUv1 = 0.71875f;
                    markingUv2 = 0.6875f;
                    break;
                case 548:
                    markingUv1 = 0.5625f;
                    markingUv2 = 0.59375f;
                    break;
                case 16:
                    markingUv1 = 0.53125f;
                    markingUv2 = 0.5f;
                    break;
                case 272:
                    markingUv1 = 0.75f;
                    markingUv2 = 0.78125f;
                    break;
                case 528:
                case 1040:
                    markingUv1 = 0.75f;
                    markingUv2 = 0.71875f;
                    break;
                case 17:
                    markingUv1 = 0.78125f;
                    markingUv2 = 0.75f;
                    break;
                case 273:
                    // On the first B lane, case 273 takes the values the last A lane gets.
                    if (lane == (int)roadData.m_type.m_laneCountB)
                    {
                        markingUv1 = 0.4375f;
                        markingUv2 = 0.46875f;
                        break;
                    }
                    markingUv1 = 0.8125f;
                    markingUv2 = 0.78125f;
                    break;
                case 529:
                case 1041:
                    markingUv1 = 0.8125f;
                    markingUv2 = 0.84375f;
                    break;
                case 18:
                case 20:
                    markingUv1 = 0.71875f;
                    markingUv2 = 0.75f;
                    break;
                case 274:
                case 276:
                    markingUv1 = 0.84375f;
                    markingUv2 = 0.8125f;
                    break;
                case 530:
                case 532:
                case 1042:
                case 1044:
                    markingUv1 = 0.875f;
                    markingUv2 = 0.84375f;
                    break;
            }
            // Example: lane = B gives lanePos A; lane = 1 gives A + B - 1, the outermost lane.
            int lanePos = (int)roadData.m_type.m_laneCountA + (int)roadData.m_type.m_laneCountB - lane;
            float arrowUv = 0.0f;
            float arrowV1 = 1f;
            float arrowV2 = 1f;
            if (!roadData.m_type.m_pedestrianStreet)
            {
                // B lanes mirror A lanes: arrows in the first 1.5 U, other markings in the last
                // 1.5 U.
                if (uvOffset < 1.5f)
                {
                    arrowUv = Mathf.Max(0.0f, 1f - uvOffset);
                    if (roadData.m_type.m_type == RoadType.Type.Track)
                    {
                        arrowV1 = 0.875f;
                        arrowV2 = 0.8125f;
                    }
                    else
                    {
                        switch (roadData.m_lanes[lanePos].m_directions)
                        {
                            case 1:
                            case 9:
                                arrowV1 = 0.875f;
                                arrowV2 = 0.8125f;
                                break;
                            case 10:
                                arrowV1 = 0.8125f;
                                arrowV2 = 0.75f;
                                break;
                            case 3:
                            case 11:
                                arrowV1 = 0.75f;
                                arrowV2 = 0.6875f;
                                break;
                            case 12:
                                arrowV1 = 0.75f;
                                arrowV2 = 0.8125f;
                                break;
                            case 5:
                            case 13:
                                arrowV1 = 0.6875f;
                                arrowV2 = 0.75f;
                                break;
                            case 6:
                            case 14:
                                arrowV1 = 0.625f;
                                arrowV2 = 0.5625f;
                                break;
                            case 7:
                            case 15:
                                arrowV1 = 0.6875f;
                                arrowV2 = 0.625f;
                                break;
                            case 2:
                                arrowV1 = 0.5625f;
                                arrowV2 = 0.5f;
                                break;
                            case 4:
                                arrowV1 = 0.5f;
                                arrowV2 = 0.5625f;
                                break;
                        }
                    }
                }
                else if (uvOffset - maxUvOffset + 1f > -0.5f && maxUvOffset > 2.5f)
                {
                    // Same bus and speed-limit markings as on the A side, placed near the road's
                    // end.
                    if ((roadData.m_lanes[lanePos].m_typeMask & RoadLane.BusLane) != 0)
                    {
                        arrowUv = Mathf.Max(0.0f, uvOffset - maxUvOffset + 1f);
                        arrowV1 = 0.4375f;
                        arrowV2 = 0.5f;
                    }
                    else if ((roadData.m_lanes[lanePos].m_typeMask & (RoadLane.Regular | RoadLane.SpeedLimit)) == (RoadLane.Regular | RoadLane.SpeedLimit))
                    {
                        arrowUv = Mathf.Max(0.0f, uvOffset - maxUvOffset + 1f);
                        arrowV1 = 0.375f;
                        arrowV2 = 0.4375f;
                    }
                }
            }
            // The V values are swapped compared with A lanes, since these lanes face the other
            // way.
            vertices[vertexOffset] = pos + adj * lateral + roadLift;
            normals[vertexOffset] = up;
            uvs[vertexOffset] = new Vector2(uvOffset, markingUv2);
            uvs1[vertexOffset] = new Vector2(arrowUv, arrowV1);
            lateral -= 3f;
            vertices[vertexOffset + 1] = pos + adj * lateral + roadLift;
            normals[vertexOffset + 1] = up;
            uvs[vertexOffset + 1] = new Vector2(uvOffset, markingUv1);
            uvs1[vertexOffset + 1] = new Vector2(arrowUv, arrowV2);
            RoadObject.addTriangle(createTriangles, triangles, ref triangleOffset, ref vertexOffset, polyCount);
            vertexOffset += 2;
            // Tram rails on B lanes use lanePos as their V band, continuing the numbering from the
            // A side.
            if ((roadData.m_lanes[lanePos].m_typeMask & RoadLane.Trams) != 0)
            {
                tVertices[tVertexOffset] = pos + adj * (lateral + 3f) + roadLift;
                tNormals[tVertexOffset] = up;
                tUvs[tVertexOffset] = new Vector2(uvOffset, 0.0f + (float)lanePos);
                tVertices[tVertexOffset + 1] = pos + adj * lateral + roadLift;
                tNormals[tVertexOffset + 1] = up;
                tUvs[tVertexOffset + 1] = new Vector2(uvOffset, 1f + (float)lanePos);
                RoadObject.addTriangle(createTriangles, tTriangles, ref tTriangleOffset, ref tVertexOffset, tLaneCount);
                tVertexOffset += 2;
            }
        }
        // Curb lift is set again because the platform code changed it; the -adj sidewalk always
        // uses the -adj U.
        curbLift = new Vector3(0.0f, roadData.m_type.m_shoulder ? 0.0f : 0.2f, 0.0f);
        uvOffset = uvOffset2;
        // No -adj sidewalk: the row ends after the B lanes.
        if ((int)roadData.m_type.m_sidewalkWidthL == 0)
            return;
        // Same 1/6 snapping as on the +adj side unless both spans have the side-2 platform.
        float leftUv = platform2 && platform2_2 ? uvOffset : Mathf.Floor(uvOffset * 6f) * 0.16666667f;
        // Going outward the curb face comes first, the reverse of the +adj side.
        if (!roadData.m_type.m_shoulder)
        {
            vertices[vertexOffset] = pos + adj * lateral + roadLift;
            normals[vertexOffset] = adj;
            uvs[vertexOffset] = new Vector2(uvOffset, 0.90625f);
            uvs1[vertexOffset] = (platform2 || platform2_2) && roadData.m_type.m_type != RoadType.Type.Track ? new Vector2(leftUv, 0.990625f) : new Vector2(leftUv, 0.859375f);
            vertices[vertexOffset + 1] = pos + adj * lateral + curbLift + roadLift;
            normals[vertexOffset + 1] = adj;
            uvs[vertexOffset + 1] = new Vector2(uvOffset, 0.91015625f);
            uvs1[vertexOffset + 1] = (platform2 || platform2_2) && roadData.m_type.m_type != RoadType.Type.Track ? new Vector2(leftUv, 0.996875f) : new Vector2(leftUv, 0.859375f);
            RoadObject.addTriangle(createTriangles, triangles, ref triangleOffset, ref vertexOffset, polyCount);
            vertexOffset += 2;
        }
        // Sidewalk top from the curb out to the edge, pulled in by the tunnel inset.
        vertices[vertexOffset] = pos + adj * lateral + curbLift + roadLift;
        normals[vertexOffset] = up;
        uvs[vertexOffset] = new Vector2(uvOffset, sidewalkUv);
        uvs1[vertexOffset] = (platform2 || platform2_2) && !roadData.m_type.m_shoulder && roadData.m_type.m_type != RoadType.Type.Track ? new Vector2(leftUv, 0.9984375f) : new Vector2(leftUv, 0.859375f);
        lateral -= (float)roadData.m_type.m_sidewalkWidthL * 0.0009765625f;
        // inset2 is subtracted here because the -adj side lies at negative lateral values.
        vertices[vertexOffset + 1] = pos + adj * (lateral - inset2) + curbLift + sidewalkLift;
        normals[vertexOffset + 1] = up;
        uvs[vertexOffset + 1] = new Vector2(uvOffset, sidewalkUv + ((float)roadData.m_type.m_sidewalkWidthL * 0.0009765625f + inset2) * 0.010416667f);
        uvs1[vertexOffset + 1] = (platform2 || platform2_2) && !roadData.m_type.m_shoulder && roadData.m_type.m_type != RoadType.Type.Track ? new Vector2(leftUv, 0.9984375f - ((float)roadData.m_type.m_sidewalkWidthL * 0.0009765625f + inset2) * 0.020833334f) : new Vector2(leftUv, 0.859375f);
        RoadObject.addTriangle(createTriangles, triangles, ref triangleOffset, ref vertexOffset, polyCount);
        vertexOffset += 2;
        // Outer face from the sidewalk top down to 2 below the curve.
        vertices[vertexOffset] = pos + adj * (lateral - inset2) + curbLift + sidewalkLift;
        normals[vertexOffset] = up;
        uvs[vertexOffset] = new Vector2(uvOffset, sidewalkUv + 0.0078125f);
        uvs1[vertexOffset] = new Vector2(leftUv, 0.875f);
        vertices[vertexOffset + 1] = pos + adj * (lateral - inset2) - new Vector3(0.0f, 2f, 0.0f);
        normals[vertexOffset + 1] = -adj;
        uvs[vertexOffset + 1] = new Vector2(uvOffset, sidewalkUv + 0.028125f);
        uvs1[vertexOffset + 1] = new Vector2(leftUv, 0.875f);
        // Made only off bridges and tunnels, matching the count in GenerateMesh.
        if (sidePolygons)
            RoadObject.addTriangle(createTriangles, triangles, ref triangleOffset, ref vertexOffset, polyCount);
        vertexOffset += 2;
    }

    /// <summary>
    /// Writes one bridge row of ten pairs: +adj outer side, fence outer face, fence top, fence
    /// inner face, underside, deck, -adj outer side, then the -adj fence faces and top. Every quad
    /// uses stride 10 to the same pair one bridge row back. When baseTriangles is false the outer
    /// sides, underside and deck are skipped, four quads, as GenerateMesh counts.
    /// </summary>
    private static void createBridgeVertexRow(RoadData roadData, ref float uvOffset1, ref float uvOffset2, ref int bVertexOffset, ref int bTriangleOffset, ref Vector3 pos, ref Vector3 up, ref Vector3 adj, int totalRoadWidth, int createTriangles, bool fenceUp, bool baseTriangles, bool platform1, bool platform2, bool platform1_2, bool platform2_2)
    {
        // Half-width in the same scale as createVertexRow.
        float halfWidth = (float)totalRoadWidth * 0.00048828125f;
        // Centre U for the surfaces that run across the whole width.
        float uvCenter = (uvOffset1 + uvOffset2) * 0.5f;
        float inset1 = 0.0f;
        float inset2 = 0.0f;
        float fenceLift1 = 0.0f;
        float fenceLift2 = 0.0f;
        // On Track roads a full platform widens that side by 2 and raises its fence by 1.
        if (roadData.m_type.m_type == RoadType.Type.Track)
        {
            if (platform1 || platform1_2)
            {
                inset1 = !platform1 || !platform1_2 ? 0.0f : 2f;
                fenceLift1 = !platform1 || !platform1_2 ? 0.0f : 1f;
            }
            if (platform2 || platform2_2)
            {
                inset2 = !platform2 || !platform2_2 ? 0.0f : 2f;
                fenceLift2 = !platform2 || !platform2_2 ? 0.0f : 1f;
            }
        }
        // Deck 0.1 below the curve, bottom 2 below, edge at curb height plus 0.05.
        Vector3 deckOffset = new Vector3(0.0f, -0.1f, 0.0f);
        Vector3 bottomOffset = new Vector3(0.0f, -2f, 0.0f);
        // Edge height: 0.05 with a shoulder, 0.25 otherwise.
        Vector3 curbOffset = new Vector3(0.0f, roadData.m_type.m_shoulder ? 0.05f : 0.25f, 0.0f);
        // With fenceUp false the fence is lowered by 1.2 so its top sits at edge height, making
        // the fence slope down at the ends of a run. Example: edge 0.25 gives a fence from 0.25 to
        // 1.45 when up, from -0.95 to 0.25 when down.
        Vector3 fenceBottom1 = new Vector3(0.0f, (fenceUp ? 0.0f : -1.2f) + fenceLift1, 0.0f) + curbOffset;
        Vector3 fenceTop1 = new Vector3(0.0f, 1.2f, 0.0f) + fenceBottom1;
        Vector3 fenceBottom2 = new Vector3(0.0f, (fenceUp ? 0.0f : -1.2f) + fenceLift2, 0.0f) + curbOffset;
        Vector3 fenceTop2 = new Vector3(0.0f, 1.2f, 0.0f) + fenceBottom2;
        Vector3[] bVertices = roadData.m_generatedMeshes.m_bVertices;
        Vector3[] bNormals = roadData.m_generatedMeshes.m_bNormals;
        Vector2[] bUvs = roadData.m_generatedMeshes.m_bUvs;
        Color[] bColors = roadData.m_generatedMeshes.m_bColors;
        int[] bTriangles = roadData.m_generatedMeshes.m_bTriangles;
        // +adj outer side, from the bottom up to the edge height.
        bVertices[bVertexOffset] = pos + adj * (halfWidth + inset1) + bottomOffset;
        bNormals[bVertexOffset] = adj;
        bUvs[bVertexOffset] = new Vector2(uvOffset1, 0.75f);
        bColors[bVertexOffset] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        bVertices[bVertexOffset + 1] = pos + adj * (halfWidth + inset1) + curbOffset;
        bNormals[bVertexOffset + 1] = adj;
        bUvs[bVertexOffset + 1] = new Vector2(uvOffset1, 0.84375f);
        bColors[bVertexOffset + 1] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        // Outer side, underside, deck and -adj side are the four base quads skipped inside
        // tunnels.
        if (baseTriangles)
            RoadObject.addTriangle(createTriangles, bTriangles, ref bTriangleOffset, ref bVertexOffset, 10);
        bVertexOffset += 2;
        // The fence stands 0.2 to 0.4 inside the edge, 0.2 thick.
        bVertices[bVertexOffset] = pos + adj * (halfWidth + inset1 - 0.2f) + fenceBottom1;
        bNormals[bVertexOffset] = adj;
        bUvs[bVertexOffset] = new Vector2(uvOffset1, 0.84375f);
        bColors[bVertexOffset] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        bVertices[bVertexOffset + 1] = pos + adj * (halfWidth + inset1 - 0.2f) + fenceTop1;
        bNormals[bVertexOffset + 1] = adj;
        bUvs[bVertexOffset + 1] = new Vector2(uvOffset1, 0.895875f);
        bColors[bVertexOffset + 1] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        RoadObject.addTriangle(createTriangles, bTriangles, ref bTriangleOffset, ref bVertexOffset, 10);
        bVertexOffset += 2;
        // Fence top, facing up.
        bVertices[bVertexOffset] = pos + adj * (halfWidth + inset1 - 0.2f) + fenceTop1;
        bNormals[bVertexOffset] = up;
        bUvs[bVertexOffset] = new Vector2(uvOffset1, 0.895875f);
        bColors[bVertexOffset] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        bVertices[bVertexOffset + 1] = pos + adj * (halfWidth + inset1 - 0.4f) + fenceTop1;
        bNormals[bVertexOffset + 1] = up;
        bUvs[bVertexOffset + 1] = new Vector2(uvOffset1, 0.90375f);
        bColors[bVertexOffset + 1] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        RoadObject.addTriangle(createTriangles, bTriangles, ref bTriangleOffset, ref bVertexOffset, 10);
        bVertexOffset += 2;
        // Fence inner face, facing back toward the road.
        bVertices[bVertexOffset] = pos + adj * (halfWidth + inset1 - 0.4f) + fenceTop1;
        bNormals[bVertexOffset] = -adj;
        bUvs[bVertexOffset] = new Vector2(uvOffset1, 0.895875f);
        bColors[bVertexOffset] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        bVertices[bVertexOffset + 1] = pos + adj * (halfWidth + inset1 - 0.4f) + fenceBottom1;
        bNormals[bVertexOffset + 1] = -adj;
        bUvs[bVertexOffset + 1] = new Vector2(uvOffset1, 0.84375f);
        bColors[bVertexOffset + 1] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        RoadObject.addTriangle(createTriangles, bTriangles, ref bTriangleOffset, ref bVertexOffset, 10);
        bVertexOffset += 2;
        // Underside across the full width at the bottom, facing down.
        bVertices[bVertexOffset] = pos - adj * (halfWidth + inset2) + bottomOffset;
        bNormals[bVertexOffset] = -up;
        bUvs[bVertexOffset] = new Vector2(uvCenter, 0.75f);
        bColors[bVertexOffset] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        bVertices[bVertexOffset + 1] = pos + adj * (halfWidth + inset1) + bottomOffset;
        bNormals[bVertexOffset + 1] = -up;
        bUvs[bVertexOffset + 1] = new Vector2(uvCenter, 0.0f);
        bColors[bVertexOffset + 1] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        if (baseTriangles)
            RoadObject.addTriangle(createTriangles, bTriangles, ref bTriangleOffset, ref bVertexOffset, 10);
        bVertexOffset += 2;
        // Deck surface 0.1 below the road across the full width.
        bVertices[bVertexOffset] = pos + adj * (halfWidth + inset1) + deckOffset;
        bNormals[bVertexOffset] = adj;
        bUvs[bVertexOffset] = new Vector2(uvCenter, 0.75f);
        bColors[bVertexOffset] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        bVertices[bVertexOffset + 1] = pos - adj * (halfWidth + inset2) + deckOffset;
        bNormals[bVertexOffset + 1] = -adj;
        bUvs[bVertexOffset + 1] = new Vector2(uvCenter, 0.0f);
        bColors[bVertexOffset + 1] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        if (baseTriangles)
            RoadObject.addTriangle(createTriangles, bTriangles, ref bTriangleOffset, ref bVertexOffset, 10);
        bVertexOffset += 2;
        // -adj outer side, top vertex first to mirror the +adj side.
        bVertices[bVertexOffset] = pos - adj * (halfWidth + inset2) + curbOffset;
        bNormals[bVertexOffset] = -adj;
        bUvs[bVertexOffset] = new Vector2(uvOffset2, 0.84375f);
        bColors[bVertexOffset] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        bVertices[bVertexOffset + 1] = pos - adj * (halfWidth + inset2) + bottomOffset;
        bNormals[bVertexOffset + 1] = -adj;
        bUvs[bVertexOffset + 1] = new Vector2(uvOffset2, 0.75f);
        bColors[bVertexOffset + 1] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        if (baseTriangles)
            RoadObject.addTriangle(createTriangles, bTriangles, ref bTriangleOffset, ref bVertexOffset, 10);
        bVertexOffset += 2;
        // -adj fence outer face, top first.
        bVertices[bVertexOffset] = pos - adj * (halfWidth + inset2 - 0.2f) + fenceTop2;
        bNormals[bVertexOffset] = -adj;
        bUvs[bVertexOffset] = new Vector2(uvOffset2, 0.895875f);
        bColors[bVertexOffset] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        bVertices[bVertexOffset + 1] = pos - adj * (halfWidth + inset2 - 0.2f) + fenceBottom2;
        bNormals[bVertexOffset + 1] = -adj;
        bUvs[bVertexOffset + 1] = new Vector2(uvOffset2, 0.84375f);
        bColors[bVertexOffset + 1] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        RoadObject.addTriangle(createTriangles, bTriangles, ref bTriangleOffset, ref bVertexOffset, 10);
        bVertexOffset += 2;
        // -adj fence top.
        bVertices[bVertexOffset] = pos - adj * (halfWidth + inset2 - 0.4f) + fenceTop2;
        bNormals[bVertexOffset] = up;
        bUvs[bVertexOffset] = new Vector2(uvOffset1, 0.90375f);
        bColors[bVertexOffset] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        bVertices[bVertexOffset + 1] = pos - adj * (halfWidth + inset2 - 0.2f) + fenceTop2;
        bNormals[bVertexOffset + 1] = up;
        bUvs[bVertexOffset + 1] = new Vector2(uvOffset1, 0.895875f);
        bColors[bVertexOffset + 1] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        RoadObject.addTriangle(createTriangles, bTriangles, ref bTriangleOffset, ref bVertexOffset, 10);
        bVertexOffset += 2;
        // -adj fence inner face.
        bVertices[bVertexOffset] = pos - adj * (halfWidth + inset2 - 0.4f) + fenceBottom2;
        bNormals[bVertexOffset] = adj;
        bUvs[bVertexOffset] = new Vector2(uvOffset2, 0.84375f);
        bColors[bVertexOffset] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        bVertices[bVertexOffset + 1] = pos - adj * (halfWidth + inset2 - 0.4f) + fenceTop2;
        bNormals[bVertexOffset + 1] = adj;
        bUvs[bVertexOffset + 1] = new Vector2(uvOffset2, 0.895875f);
        bColors[bVertexOffset + 1] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        RoadObject.addTriangle(createTriangles, bTriangles, ref bTriangleOffset, ref bVertexOffset, 10);
        bVertexOffset += 2;
    }

    /// <summary>
    /// Writes one tunnel row of ten pairs after the bridge rows: +adj outer wall, wall top, inner
    /// wall, underside, floor, ceiling, roof, then -adj inner wall, wall top and outer wall. All
    /// ten quads use stride 10. fenceUp sets wall height for this row and wasFenceUp gives the last
    /// row's, and where they differ the roof and ceiling at that end are reshaped.
    /// </summary>
    private static void createTunnelVertexRow(RoadData roadData, ref float uvOffset1, ref float uvOffset2, ref int bVertexOffset2, ref int bTriangleOffset2, ref Vector3 pos, ref Vector3 up, ref Vector3 adj, int totalRoadWidth, int createTriangles, bool fenceUp, bool wasFenceUp, bool platform1, bool platform2, bool platform1_2, bool platform2_2)
    {
        // Floor 0.1 below the curve, bottom 2 below, and an edge height as for bridges.
        Vector3 floorOffset = new Vector3(0.0f, -0.1f, 0.0f);
        Vector3 bottomOffset = new Vector3(0.0f, -2f, 0.0f);
        Vector3 curbOffset = new Vector3(0.0f, roadData.m_type.m_shoulder ? 0.05f : 0.25f, 0.0f);
        // Walls rise to 6.3 when up; the roof sits 0.01 below at 6.29. When down both drop to edge
        // height.
        Vector3 wallTop = new Vector3(0.0f, fenceUp ? 6.3f : curbOffset.y, 0.0f);
        Vector3 roofTop = new Vector3(0.0f, fenceUp ? 6.29f : curbOffset.y, 0.0f);
        // The ceiling stays at 4.3 whatever the wall height.
        Vector3 ceiling = new Vector3(0.0f, 4.3f, 0.0f);
        float halfWidth = (float)totalRoadWidth * 0.00048828125f;
        float uvCenter = (uvOffset1 + uvOffset2) * 0.5f;
        float inset1 = 0.0f;
        float inset2 = 0.0f;
        // Track platform sides widen the tunnel by 2, as for bridges, with no extra lift.
        if (roadData.m_type.m_type == RoadType.Type.Track)
        {
            if (platform1 || platform1_2)
                inset1 = !platform1 || !platform1_2 ? 0.0f : 2f;
            if (platform2 || platform2_2)
                inset2 = !platform2 || !platform2_2 ? 0.0f : 2f;
        }
        Vector3[] bVertices = roadData.m_generatedMeshes.m_bVertices;
        Vector3[] bNormals = roadData.m_generatedMeshes.m_bNormals;
        Vector2[] bUvs = roadData.m_generatedMeshes.m_bUvs;
        Color[] bColors = roadData.m_generatedMeshes.m_bColors;
        int[] bTriangles = roadData.m_generatedMeshes.m_bTriangles;
        // +adj outer wall, from the bottom to the wall top.
        bVertices[bVertexOffset2] = pos + adj * (halfWidth + inset1) + bottomOffset;
        bNormals[bVertexOffset2] = adj;
        bUvs[bVertexOffset2] = new Vector2(uvOffset1, 0.0f);
        bColors[bVertexOffset2] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        bVertices[bVertexOffset2 + 1] = pos + adj * (halfWidth + inset1) + wallTop;
        bNormals[bVertexOffset2 + 1] = adj;
        bUvs[bVertexOffset2 + 1] = new Vector2(uvOffset1, 0.275f);
        bColors[bVertexOffset2 + 1] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        RoadObject.addTriangle(createTriangles, bTriangles, ref bTriangleOffset2, ref bVertexOffset2, 10);
        bVertexOffset2 += 2;
        // Wall top, 1 unit thick.
        bVertices[bVertexOffset2] = pos + adj * (halfWidth + inset1) + wallTop;
        bNormals[bVertexOffset2] = up;
        bUvs[bVertexOffset2] = new Vector2(uvOffset1, 0.275f);
        bColors[bVertexOffset2] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        bVertices[bVertexOffset2 + 1] = pos + adj * (halfWidth + inset1 - 1f) + wallTop;
        bNormals[bVertexOffset2 + 1] = up;
        bUvs[bVertexOffset2 + 1] = new Vector2(uvOffset1, 0.325f);
        bColors[bVertexOffset2 + 1] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        RoadObject.addTriangle(createTriangles, bTriangles, ref bTriangleOffset2, ref bVertexOffset2, 10);
        bVertexOffset2 += 2;
        // +adj inner wall face, from the wall top down to the floor.
        bVertices[bVertexOffset2] = pos + adj * (halfWidth + inset1 - 1f) + wallTop;
        bNormals[bVertexOffset2] = -adj;
        bUvs[bVertexOffset2] = new Vector2(uvOffset1, 0.325f);
        bColors[bVertexOffset2] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        bVertices[bVertexOffset2 + 1] = pos + adj * (halfWidth + inset1 - 1f) + floorOffset;
        bNormals[bVertexOffset2 + 1] = -adj;
        bUvs[bVertexOffset2 + 1] = new Vector2(uvOffset1, 0.6f);
        bColors[bVertexOffset2 + 1] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        RoadObject.addTriangle(createTriangles, bTriangles, ref bTriangleOffset2, ref bVertexOffset2, 10);
        bVertexOffset2 += 2;
        // Underside across the full width.
        bVertices[bVertexOffset2] = pos - adj * (halfWidth + inset2) + bottomOffset;
        bNormals[bVertexOffset2] = -up;
        bUvs[bVertexOffset2] = new Vector2(uvCenter, 0.75f);
        bColors[bVertexOffset2] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        bVertices[bVertexOffset2 + 1] = pos + adj * (halfWidth + inset1) + bottomOffset;
        bNormals[bVertexOffset2 + 1] = -up;
        bUvs[bVertexOffset2 + 1] = new Vector2(uvCenter, 0.0f);
        bColors[bVertexOffset2 + 1] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        RoadObject.addTriangle(createTriangles, bTriangles, ref bTriangleOffset2, ref bVertexOffset2, 10);
        bVertexOffset2 += 2;
        // Floor between the two inner walls.
        bVertices[bVertexOffset2] = pos + adj * (halfWidth + inset1 - 1f) + floorOffset;
        bNormals[bVertexOffset2] = adj;
        bUvs[bVertexOffset2] = new Vector2(uvCenter, 0.75f);
        bColors[bVertexOffset2] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        bVertices[bVertexOffset2 + 1] = pos - adj * (halfWidth + inset2 - 1f) + floorOffset;
        bNormals[bVertexOffset2 + 1] = -adj;
        bUvs[bVertexOffset2 + 1] = new Vector2(uvCenter, 0.0f);
        bColors[bVertexOffset2 + 1] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        RoadObject.addTriangle(createTriangles, bTriangles, ref bTriangleOffset2, ref bVertexOffset2, 10);
        bVertexOffset2 += 2;
        // Ceiling 4.3 up, inset 0.5 from each edge, facing down.
        bVertices[bVertexOffset2] = pos - adj * (halfWidth + inset2 - 0.5f) + ceiling;
        bNormals[bVertexOffset2] = -up;
        bUvs[bVertexOffset2] = new Vector2(uvCenter, 0.75f);
        // The ceiling and roof pairs are the only tunnel vertices with a non-zero colour.
        bColors[bVertexOffset2] = new Color(1f, 0.0f, 0.0f, 0.0f);
        bVertices[bVertexOffset2 + 1] = pos + adj * (halfWidth + inset1 - 0.5f) + ceiling;
        bNormals[bVertexOffset2 + 1] = -up;
        bUvs[bVertexOffset2 + 1] = new Vector2(uvCenter, 0.0f);
        bColors[bVertexOffset2 + 1] = new Color(1f, 0.0f, 0.0f, 0.0f);
        RoadObject.addTriangle(createTriangles, bTriangles, ref bTriangleOffset2, ref bVertexOffset2, 10);
        bVertexOffset2 += 2;
        // Roof at wall height, facing up.
        bVertices[bVertexOffset2] = pos + adj * (halfWidth + inset1 - 0.5f) + roofTop;
        bNormals[bVertexOffset2] = up;
        bUvs[bVertexOffset2] = new Vector2(uvCenter, 0.75f);
        bColors[bVertexOffset2] = new Color(1f, 0.0f, 0.0f, 0.0f);
        bVertices[bVertexOffset2 + 1] = pos - adj * (halfWidth + inset2 - 0.5f) + roofTop;
        bNormals[bVertexOffset2 + 1] = up;
        bUvs[bVertexOffset2 + 1] = new Vector2(uvCenter, 0.0f);
        bColors[bVertexOffset2 + 1] = new Color(1f, 0.0f, 0.0f, 0.0f);
        RoadObject.addTriangle(createTriangles, bTriangles, ref bTriangleOffset2, ref bVertexOffset2, 10);
        bVertexOffset2 += 2;
        // At a height change the roof and ceiling pairs just written are at offsets -2..-1 and
        // -4..-3, and the same pairs of the previous tunnel row are 20 vertices earlier. The
        // opening row passes the same flag twice, so this never looks back past the first tunnel
        // row.
        if (fenceUp != wasFenceUp)
        {
            if (fenceUp)
            {
                // Walls rising: the previous row's roof pair moves 69% of the way to this row's
                // roof, and its ceiling pair is set onto its roof pair, closing the ceiling there.
                bVertices[bVertexOffset2 - 20 - 2] += (bVertices[bVertexOffset2 - 2] - bVertices[bVertexOffset2 - 20 - 2]) * 0.69f;
                bVertices[bVertexOffset2 - 20 - 1] += (bVertices[bVertexOffset2 - 1] - bVertices[bVertexOffset2 - 20 - 1]) * 0.69f;
                bVertices[bVertexOffset2 - 20 - 4] = bVertices[bVertexOffset2 - 20 - 1];
                bVertices[bVertexOffset2 - 20 - 3] = bVertices[bVertexOffset2 - 20 - 2];
            }
            else
            {
                // Walls falling: the same change, applied to this row toward the previous one.
                bVertices[bVertexOffset2 - 2] += (bVertices[bVertexOffset2 - 20 - 2] - bVertices[bVertexOffset2 - 2]) * 0.69f;
                bVertices[bVertexOffset2 - 1] += (bVertices[bVertexOffset2 - 20 - 1] - bVertices[bVertexOffset2 - 1]) * 0.69f;
                bVertices[bVertexOffset2 - 4] = bVertices[bVertexOffset2 - 1];
                bVertices[bVertexOffset2 - 3] = bVertices[bVertexOffset2 - 2];
            }
        }
        // -adj inner wall, from the floor up to the wall top.
        bVertices[bVertexOffset2] = pos - adj * (halfWidth + inset2 - 1f) + floorOffset;
        bNormals[bVertexOffset2] = adj;
        bUvs[bVertexOffset2] = new Vector2(uvOffset1, 0.6f);
        bColors[bVertexOffset2] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        bVertices[bVertexOffset2 + 1] = pos - adj * (halfWidth + inset2 - 1f) + wallTop;
        bNormals[bVertexOffset2 + 1] = adj;
        bUvs[bVertexOffset2 + 1] = new Vector2(uvOffset1, 0.325f);
        bColors[bVertexOffset2 + 1] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        RoadObject.addTriangle(createTriangles, bTriangles, ref bTriangleOffset2, ref bVertexOffset2, 10);
        bVertexOffset2 += 2;
        bVertices[bVertexOffset2] = pos - adj * (halfWidth + inset2 - 1f) + wallTop;
        bNormals[bVertexOffset2] = up;
        bUvs[bVertexOffset2] = new Vector2(uvOffset1, 0.325f);
        bColors[bVertexOffset2] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        bVertices[bVertexOffset2 + 1] = pos - adj * (halfWidth + inset2) + wallTop;
        bNormals[bVertexOffset2 + 1] = up;
        bUvs[bVertexOffset2 + 1] = new Vector2(uvOffset1, 0.275f);
        bColors[bVertexOffset2 + 1] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        RoadObject.addTriangle(createTriangles, bTriangles, ref bTriangleOffset2, ref bVertexOffset2, 10);
        bVertexOffset2 += 2;
        bVertices[bVertexOffset2] = pos - adj * (halfWidth + inset2) + wallTop;
        bNormals[bVertexOffset2] = -adj;
        bUvs[bVertexOffset2] = new Vector2(uvOffset1, 0.275f);
        bColors[bVertexOffset2] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        bVertices[bVertexOffset2 + 1] = pos - adj * (halfWidth + inset2) + bottomOffset;
        bNormals[bVertexOffset2 + 1] = -adj;
        bUvs[bVertexOffset2 + 1] = new Vector2(uvOffset1, 0.0f);
        bColors[bVertexOffset2 + 1] = new Color(0.0f, 0.0f, 0.0f, 0.0f);
        RoadObject.addTriangle(createTriangles, bTriangles, ref bTriangleOffset2, ref bVertexOffset2, 10);
        bVertexOffset2 += 2;
    }

    /// <summary>
    /// Adds the quad between the pair at vertexOffset and the pair polyCount pairs earlier, two
    /// triangles, six indices. direction 1 or -1 chooses the diagonal; any other value writes
    /// nothing and leaves triangleOffset unchanged, which is how rows that open a run are placed.
    /// vertexOffset must be at least polyCount * 2.
    /// </summary>
    private static void addTriangle(int direction, int[] triangles, ref int triangleOffset, ref int vertexOffset, int polyCount)
    {
        // Example: polyCount 10 and vertexOffset 24 use previous pair 4, 5; direction 1 writes (5,
        // 24, 4) and (5, 25, 24), split along 5 to 24.
        if (direction == 1)
        {
            triangles[triangleOffset++] = vertexOffset - polyCount * 2 + 1;
            triangles[triangleOffset++] = vertexOffset;
            triangles[triangleOffset++] = vertexOffset - polyCount * 2;
            triangles[triangleOffset++] = vertexOffset - polyCount * 2 + 1;
            triangles[triangleOffset++] = vertexOffset + 1;
            triangles[triangleOffset++] = vertexOffset;
        }
        else
        {
            // Values other than 1 and -1, such as the 0 of opening rows, add nothing.
            if (direction != -1)
                return;
            // Direction -1 splits along 4 to 25 in the same example.
            triangles[triangleOffset++] = vertexOffset - polyCount * 2 + 1;
            triangles[triangleOffset++] = vertexOffset + 1;
            triangles[triangleOffset++] = vertexOffset - polyCount * 2;
            triangles[triangleOffset++] = vertexOffset - polyCount * 2;
            triangles[triangleOffset++] = vertexOffset + 1;
            triangles[triangleOffset++] = vertexOffset;
        }
    }

    /// <summary>
    /// Marks the stretch of road around each stop in the segments' temporary masks: mask 1 for
    /// stops on lane 0, mask 2 for stops on the last lane, nothing for other lanes. Bits are set
    /// from the stop position minus to plus the reach along the lane.
    /// </summary>
    private static void CalculatePlatformMasks(RoadData road)
    {
        // Reach along the lane: 8192, or 32768 on Track roads.
        int platformReach = 8192;
        if (road.m_type.m_type == RoadType.Type.Track)
            platformReach = 32768;

        // Only stop children are used; waypoint stops and stops whose m_objectID is 0 are skipped.
        for (ObjectData objectData = road.m_children; objectData != null; objectData = objectData.m_nextChild)
        {
            if (objectData is StopData)
            {
                StopData stopData = (StopData)objectData;
                if (!stopData.m_prefabObject.m_waypoint && stopData.m_objectID != 0)
                {
                    RoadLane roadLane = road.m_lanes[(int)stopData.m_laneIndex];
                    // The lane's m_bezierPos table has one entry per 4096 of lane length; adding
                    // 2048 rounds to the nearest entry, and the clamp keeps within the lane. << 8
                    // >> 8 sign-extends the low 24 bits, giving a road position in which >> 10 is
                    // a road-wide bit index and >> 5 of that the segment. Example: position 70000
                    // is bit 68, segment 2 bit 4.
                    int startPos = (int)roadLane.m_bezierPos[Mathf.Clamp(stopData.m_lanePosition - platformReach + 2048, 0, (int)roadLane.m_length) >> 12] << 8 >> 8;
                    int endPos = (int)roadLane.m_bezierPos[Mathf.Clamp(stopData.m_lanePosition + platformReach + 2048, 0, (int)roadLane.m_length) >> 12] << 8 >> 8;
                    // min and max make the range work whichever way the lane runs along the
                    // segments.
                    int firstBit = Mathf.Max(0, Mathf.Min(startPos, endPos) >> 10);
                    // The end is clamped to the last bit of the last segment.
                    int lastBit = Mathf.Min((road.m_segments.Length << 5) - 1, Mathf.Max(startPos, endPos) >> 10);
                    for (int index = firstBit; index <= lastBit; ++index)
                    {
                        // Bit index >> 5 picks the segment, & 31 the bit within it.
                        RoadSegmentData roadSegmentData = road.m_segments[index >> 5];
                        // Only the two outermost lanes record platforms; mask 1 for lane 0, mask 2
                        // for lane A + B - 1.
                        if (stopData.m_laneIndex == 0)
                            roadSegmentData.m_generatorTempMask1 |= 1U << (index & 31 & 31);
                        else if (stopData.m_laneIndex == road.m_type.m_laneCountA + road.m_type.m_laneCountB - 1)
                            roadSegmentData.m_generatorTempMask2 |= 1U << (index & 31 & 31);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Editor-only drawing: when the object is selected, each lane draws its own gizmos, if the
    /// road data and lanes are set.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        if (this.m_objectData == null)
            return;
        RoadData objectData = (RoadData)this.m_objectData;
        if (objectData.m_lanes == null)
            return;
        // Each lane draws itself with the road data passed in.
        foreach (RoadLane lane in objectData.m_lanes)
            lane.RenderGizmos(objectData);
    }
}
