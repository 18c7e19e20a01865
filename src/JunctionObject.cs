/*
 * Builds and shows the procedural mesh for a road junction. GenerateMesh reads the roads that meet
 * at a JunctionData and counts the vertices and triangle indices each mesh needs. It then reuses
 * or allocates the arrays in its MeshData, fills a road surface mesh plus optional bridge or
 * tunnel, tram track and trolley wire meshes, and uploads them. It ends by calling UpdateObjects
 * on the attached JunctionObject, which puts those meshes on its own MeshFilter, on pooled or
 * instantiated child objects, and on a HUD copy. SetCurrentLod and SetVisible change what the
 * children show, FinalizeMesh drops the CPU arrays once the meshes are built, and DestroyInstance
 * returns the junction and its children to the instance pool.
 */
using System;
using System.Xml.Serialization;
using UnityEngine;

/// <summary>
/// Component on the junction's GameObject; m_objectData, m_currentLod and the base SetVisible are
/// inherited from RoadBaseObject, and m_objectData must hold a JunctionData whenever UpdateObjects
/// runs.
/// </summary>
public class JunctionObject : RoadBaseObject
{

		/// <summary>
		/// Child that renders m_bMesh. UpdateObjects creates it when a bridge or tunnel mesh
		/// exists, and releases it to the pool or destroys it once that mesh is gone.
		/// </summary>
		[NonSerialized] public BridgeObject m_bridgeObject;

		/// <summary>
		/// Child that renders the tram mesh m_tMesh. A newly created one gets its own clone of the
		/// prefab material in m_trackMaterial.
		/// </summary>
		[NonSerialized] public TrackObject m_trackObject;

		/// <summary>
		/// Child that renders the trolley wire mesh m_oMesh, with the same lifecycle as the track
		/// child.
		/// </summary>
		[NonSerialized] public TrolleyObject m_trolleyObject;

		/// <summary>
		/// Instantiated copy of the HUD prefab that renders the main surface mesh with its own
		/// material. It exists only while m_objectID is 0 and m_canShowHUD is set.
		/// </summary>
		[NonSerialized] public GameObject m_hudObject;

		/// <summary>
		/// OnDestroy destroys this material, so whatever is assigned here is treated as owned by
		/// this junction.
		/// </summary>
		[NonSerialized] public Material m_mainMaterial;

		/// <summary>
		/// Clone of the HUD prefab's material, made the first time a HUD object is built. It
		/// outlives HUD objects that FinalizeMesh destroys, so the next HUD reuses it.
		/// UpdateObjects destroys it together with the HUD when the HUD condition fails, and
		/// OnDestroy destroys it too.
		/// </summary>
		[NonSerialized] public Material m_hudMaterial;

		/// <summary>
		/// Unlike the other fields it has no NonSerialized attribute, so Unity serializes it with
		/// the component. UpdateObjects uses it with m_lMesh at level 3, and OnDestroy destroys it
		/// like the other materials.
		/// </summary>
		public Material m_lodMaterial;

		/// <summary>
		/// Cached lazily by SetCurrentLod or UpdateObjects on first use, together with
		/// m_meshFilter.
		/// </summary>
		[NonSerialized] private MeshRenderer m_meshRenderer;

		[NonSerialized] private MeshFilter m_meshFilter;

		/// <summary>
		/// Releases the materials this component holds. Each one is set to null after Destroy, so a
		/// repeated call skips it.
		/// </summary>
		private void OnDestroy()
		{
				if (m_mainMaterial != null) {
						Destroy(m_mainMaterial);
						m_mainMaterial = null;
				}
				if (m_hudMaterial != null) {
						Destroy(m_hudMaterial);
						m_hudMaterial = null;
				}
				if (!(m_lodMaterial != null)) {
						return;
				}
				Destroy(m_lodMaterial);
				m_lodMaterial = null;
		}

		/// <summary>
		/// Stores the level and then reattaches meshes through UpdateObjects. The components are
		/// fetched on first use because UpdateObjects needs both the filter and the renderer.
		/// Example: level 3 with an LOD mesh present switches the surface to m_lMesh and
		/// m_lodMaterial.
		/// </summary>
		public override void SetCurrentLod(int lod)
		{
				if (m_meshFilter == null) {
						m_meshFilter = GetComponent<MeshFilter>();
						m_meshRenderer = GetComponent<MeshRenderer>();
				}
				m_currentLod = lod;
				UpdateObjects();
		}

		/// <summary>
		/// Returns the junction and its bridge, track and trolley children to gameState's instance
		/// pool under the prefabs in typeInfo. Each child's shared mesh is cleared first so a
		/// pooled object keeps no reference to meshes that MeshData may destroy later. Unlike
		/// UpdateObjects this path always uses the pool and leaves the HUD object untouched.
		/// </summary>
		public void DestroyInstance(GameState gameState, RoadTypeDataStore.RoadTypeInfo typeInfo)
		{
				if (m_bridgeObject != null) {
						m_bridgeObject.m_bMeshFilter.sharedMesh = null;
						gameState.m_instancePool.DestroyInstance(typeInfo.m_bridgePrefab, m_bridgeObject);
						m_bridgeObject = null;
				}
				if (m_trackObject != null) {
						m_trackObject.m_tMeshFilter.sharedMesh = null;
						gameState.m_instancePool.DestroyInstance(typeInfo.m_trackPrefab, m_trackObject);
						m_trackObject = null;
				}
				if (m_trolleyObject != null) {
						m_trolleyObject.m_oMeshFilter.sharedMesh = null;
						gameState.m_instancePool.DestroyInstance(typeInfo.m_trolleyPrefab, m_trolleyObject);
						m_trolleyObject = null;
				}
				// Cleared so a reused instance is not bound to this junction's data.
				m_objectData = null;
				if (m_meshFilter != null) {
						m_meshFilter.sharedMesh = null;
				}
				// The junction itself is released last, after its children have been detached.
				gameState.m_instancePool.DestroyInstance(typeInfo.m_junctionPrefab, this);
		}

		/// <summary>
		/// Brings this object and its children in line with the JunctionData's m_generatedMeshes
		/// and m_currentLod. Bridge, track and trolley follow one pattern. If the matching mesh
		/// exists, a missing child is created, taken from the pool when the data has a GameState
		/// and otherwise cloned under this transform, and its visibility, mesh and position are
		/// then set. If the mesh is gone, the child's mesh is cleared and the child is released the
		/// way it was obtained.
		/// </summary>
		private void UpdateObjects()
		{
				JunctionData junctionData = (JunctionData)m_objectData;
				// Local copy of the level. It is forced to 1 below when the LOD mesh is not used,
				// and that change only affects the bridge mesh choice further down.
				int lod = m_currentLod;
				if (m_meshFilter == null) {
						m_meshFilter = GetComponent<MeshFilter>();
						m_meshRenderer = GetComponent<MeshRenderer>();
				}
				if (junctionData.m_generatedMeshes != null) {
						// Level 3 uses the LOD mesh only when one exists; otherwise the full mesh
						// and main material are shown at any level. Shadows are cast only on the
						// LOD path, and there only when the junction also has a bridge mesh.
						if (m_currentLod == 3 && junctionData.m_generatedMeshes.m_lMesh != null) {
								m_meshFilter.sharedMesh = junctionData.m_generatedMeshes.m_lMesh;
								m_meshRenderer.sharedMaterial = m_lodMaterial;
								m_meshRenderer.castShadows = junctionData.m_generatedMeshes.m_bMesh != null;
						} else {
								lod = 1;
								m_meshFilter.sharedMesh = junctionData.m_generatedMeshes.m_mesh;
								m_meshRenderer.sharedMaterial = m_mainMaterial;
								m_meshRenderer.castShadows = false;
						}
				} else {
						// No generated meshes, so the surface is cleared and each child check
						// below falls into its release branch.
						m_meshFilter.sharedMesh = null;
				}
				if (junctionData.m_generatedMeshes != null && junctionData.m_generatedMeshes.m_bMesh != null) {
						if (m_bridgeObject == null) {
								if (junctionData.m_gameState != null) {
										bool created;
										// created reports a fresh instance. Only then is it
										// parented under a pool root and its MeshFilter cached,
										// because a reused instance still has both from its first
										// use.
										m_bridgeObject = junctionData.m_gameState.m_instancePool.CreateInstance<BridgeObject>(junctionData.m_typeInfo.m_bridgePrefab, out created);
										if (created) {
												m_bridgeObject.transform.parent = junctionData.m_gameState.m_poolRoadObjects[junctionData.m_gameState.m_nextRoadPoolIndex];
												// Advances the round-robin index shared by all
												// pooled road children; the mask keeps it in 0..31,
												// so 31 becomes 0.
												junctionData.m_gameState.m_nextRoadPoolIndex = (junctionData.m_gameState.m_nextRoadPoolIndex + 1) & 31;
												m_bridgeObject.m_bMeshFilter = m_bridgeObject.GetComponent<MeshFilter>();
										}
								} else {
										// Without a GameState there is no pool, so the child is a
										// plain clone parented to this junction at its origin.
										m_bridgeObject = ((GameObject)Instantiate(junctionData.m_typeInfo.m_bridgePrefab.gameObject)).GetComponent<BridgeObject>();
										m_bridgeObject.transform.parent = transform;
										m_bridgeObject.transform.localPosition = Vector3.zero;
										m_bridgeObject.m_bMeshFilter = m_bridgeObject.GetComponent<MeshFilter>();
								}
						}
						m_bridgeObject.renderer.enabled = junctionData.m_visible;
						// Uses the local lod, so the bridge is hidden at level 3 or above only
						// when the LOD mesh path was taken. Track and trolley below test
						// m_currentLod directly and hide at 3 or above either way.
						m_bridgeObject.m_bMeshFilter.sharedMesh = (lod >= 3) ? null : junctionData.m_generatedMeshes.m_bMesh;
						if (junctionData.m_gameState != null) {
								// Pooled children hang under a pool root rather than this
								// transform, so this junction's world position is copied into
								// their local position.
								m_bridgeObject.transform.localPosition = transform.position;
						}
				} else if (m_bridgeObject != null) {
						m_bridgeObject.m_bMeshFilter.sharedMesh = null;
						if (junctionData.m_gameState != null) {
								junctionData.m_gameState.m_instancePool.DestroyInstance(junctionData.m_typeInfo.m_bridgePrefab, m_bridgeObject);
						} else {
								Destroy(m_bridgeObject);
						}
						m_bridgeObject = null;
				}
				if (junctionData.m_generatedMeshes != null && junctionData.m_generatedMeshes.m_tMesh != null) {
						if (m_trackObject == null) {
								bool created;
								if (junctionData.m_gameState != null) {
										m_trackObject = junctionData.m_gameState.m_instancePool.CreateInstance<TrackObject>(junctionData.m_typeInfo.m_trackPrefab, out created);
										if (created) {
												m_trackObject.transform.parent = junctionData.m_gameState.m_poolRoadObjects[junctionData.m_gameState.m_nextRoadPoolIndex];
												junctionData.m_gameState.m_nextRoadPoolIndex = (junctionData.m_gameState.m_nextRoadPoolIndex + 1) & 31;
										}
								} else {
										created = true;
										m_trackObject = ((GameObject)Instantiate(junctionData.m_typeInfo.m_trackPrefab.gameObject)).GetComponent<TrackObject>();
										m_trackObject.transform.parent = transform;
										m_trackObject.transform.localPosition = Vector3.zero;
								}
								// Fresh track instances get their own clone of the prefab
								// material, so the SetColor and SetFloat calls below do not change
								// the shared asset. A reused pool instance keeps the clone it was
								// made with.
								if (created) {
										m_trackObject.m_trackMaterial = (Material)Instantiate(junctionData.m_typeInfo.m_trackPrefab.renderer.sharedMaterial);
										m_trackObject.renderer.sharedMaterial = m_trackObject.m_trackMaterial;
										m_trackObject.m_tMeshFilter = m_trackObject.GetComponent<MeshFilter>();
								}
								// Runs whenever a track child is acquired, new or reused, setting
								// the emissive color to black and the lane index to -1.
								m_trackObject.m_trackMaterial.SetColor("_EmissiveColor", new Color(0f, 0f, 0f, 0f));
								m_trackObject.m_trackMaterial.SetFloat("_LaneIndex", -1f);
						}
						m_trackObject.renderer.enabled = junctionData.m_visible;
						m_trackObject.m_tMeshFilter.sharedMesh = (m_currentLod >= 3) ? null : junctionData.m_generatedMeshes.m_tMesh;
						if (junctionData.m_gameState != null) {
								m_trackObject.transform.localPosition = transform.position;
						}
				} else if (m_trackObject != null) {
						m_trackObject.m_tMeshFilter.sharedMesh = null;
						if (junctionData.m_gameState != null) {
								junctionData.m_gameState.m_instancePool.DestroyInstance(junctionData.m_typeInfo.m_trackPrefab, m_trackObject);
						} else {
								Destroy(m_trackObject);
						}
						m_trackObject = null;
				}
				// Same lifecycle as the track child, for the trolley wire mesh.
				if (junctionData.m_generatedMeshes != null && junctionData.m_generatedMeshes.m_oMesh != null) {
						if (m_trolleyObject == null) {
								bool created;
								if (junctionData.m_gameState != null) {
										m_trolleyObject = junctionData.m_gameState.m_instancePool.CreateInstance<TrolleyObject>(junctionData.m_typeInfo.m_trolleyPrefab, out created);
										if (created) {
												m_trolleyObject.transform.parent = junctionData.m_gameState.m_poolRoadObjects[junctionData.m_gameState.m_nextRoadPoolIndex];
												junctionData.m_gameState.m_nextRoadPoolIndex = (junctionData.m_gameState.m_nextRoadPoolIndex + 1) & 31;
										}
								} else {
										created = true;
										m_trolleyObject = ((GameObject)Instantiate(junctionData.m_typeInfo.m_trolleyPrefab.gameObject)).GetComponent<TrolleyObject>();
										m_trolleyObject.transform.parent = transform;
										m_trolleyObject.transform.localPosition = Vector3.zero;
								}
								if (created) {
										m_trolleyObject.m_trolleyMaterial = (Material)Instantiate(junctionData.m_typeInfo.m_trolleyPrefab.renderer.sharedMaterial);
										m_trolleyObject.renderer.sharedMaterial = m_trolleyObject.m_trolleyMaterial;
										m_trolleyObject.m_oMeshFilter = m_trolleyObject.GetComponent<MeshFilter>();
								}
								m_trolleyObject.m_trolleyMaterial.SetColor("_EmissiveColor", new Color(0f, 0f, 0f, 0f));
								m_trolleyObject.m_trolleyMaterial.SetFloat("_LaneIndex", -1f);
						}
						m_trolleyObject.renderer.enabled = junctionData.m_visible;
						m_trolleyObject.m_oMeshFilter.sharedMesh = (m_currentLod >= 3) ? null : junctionData.m_generatedMeshes.m_oMesh;
						if (junctionData.m_gameState != null) {
								m_trolleyObject.transform.localPosition = transform.position;
						}
				} else if (m_trolleyObject != null) {
						m_trolleyObject.m_oMeshFilter.sharedMesh = null;
						if (junctionData.m_gameState != null) {
								junctionData.m_gameState.m_instancePool.DestroyInstance(junctionData.m_typeInfo.m_trolleyPrefab, m_trolleyObject);
						} else {
								Destroy(m_trolleyObject);
						}
						m_trolleyObject = null;
				}
				// The HUD needs a surface mesh, an m_objectID of 0 and m_canShowHUD. Its renderer
				// is switched on here rather than taken from m_visible.
				if (junctionData.m_generatedMeshes != null && junctionData.m_generatedMeshes.m_mesh != null && junctionData.m_objectID == 0U && junctionData.m_canShowHUD) {
						if (m_hudObject == null) {
								// The HUD copy is always instantiated under this transform, never
								// pooled, and shares m_mesh with the surface.
								m_hudObject = (GameObject)Instantiate(junctionData.m_typeInfo.m_hudPrefab);
								m_hudObject.transform.parent = transform;
								m_hudObject.renderer.enabled = true;
								MeshFilter hudFilter = m_hudObject.GetComponent<MeshFilter>();
								MeshRenderer hudRenderer = m_hudObject.GetComponent<MeshRenderer>();
								hudFilter.sharedMesh = junctionData.m_generatedMeshes.m_mesh;
								// The prefab material is cloned only once. After FinalizeMesh
								// destroys a HUD object, the next one reuses the kept
								// m_hudMaterial.
								if (m_hudMaterial == null) {
										hudRenderer.sharedMaterial = (Material)Instantiate(hudRenderer.sharedMaterial);
										m_hudMaterial = hudRenderer.sharedMaterial;
								} else {
										hudRenderer.sharedMaterial = m_hudMaterial;
								}
						}
						// Reset on every call so the HUD stays at the junction origin.
						m_hudObject.transform.localPosition = Vector3.zero;
				} else if (m_hudObject != null) {
						// The condition no longer holds, so the HUD object and its material are
						// both destroyed; a later HUD then clones a fresh material.
						Destroy(m_hudObject);
						m_hudObject = null;
						if (m_hudMaterial != null) {
								Destroy(m_hudMaterial);
								m_hudMaterial = null;
						}
				}
		}

		/// <summary>
		/// After the base class handles this object, the same flag is applied to each child that
		/// exists. Children created later by UpdateObjects take m_visible from the data instead.
		/// </summary>
		public override void SetVisible(GameState gameState, bool visible)
		{
				base.SetVisible(gameState, visible);
				if (m_bridgeObject != null) {
						m_bridgeObject.renderer.enabled = visible;
				}
				if (m_trackObject != null) {
						m_trackObject.renderer.enabled = visible;
				}
				if (m_trolleyObject != null) {
						m_trolleyObject.renderer.enabled = visible;
				}
				if (m_hudObject != null) {
						m_hudObject.renderer.enabled = visible;
				}
		}

		/// <summary>
		/// Frees the CPU arrays once the Unity meshes hold the data, and keeps the meshes. It also
		/// destroys the attached object's HUD GameObject but not m_hudMaterial. A later
		/// GenerateMesh still works, because the null arrays fail its length checks and are
		/// allocated again.
		/// </summary>
		public static void FinalizeMesh(JunctionData junctionData)
		{
				if (junctionData.m_mapObject != null) {
						JunctionObject junctionObject = (JunctionObject)junctionData.m_mapObject;
						if (junctionObject.m_hudObject != null) {
								Destroy(junctionObject.m_hudObject);
								junctionObject.m_hudObject = null;
						}
				}
				if (junctionData.m_generatedMeshes != null) {
						junctionData.m_generatedMeshes.m_vertices = null;
						junctionData.m_generatedMeshes.m_normals = null;
						junctionData.m_generatedMeshes.m_uvs = null;
						junctionData.m_generatedMeshes.m_uvs1 = null;
						junctionData.m_generatedMeshes.m_triangles = null;
						junctionData.m_generatedMeshes.m_bVertices = null;
						junctionData.m_generatedMeshes.m_bNormals = null;
						junctionData.m_generatedMeshes.m_bUvs = null;
						junctionData.m_generatedMeshes.m_bColors = null;
						junctionData.m_generatedMeshes.m_bTriangles = null;
						junctionData.m_generatedMeshes.m_tVertices = null;
						junctionData.m_generatedMeshes.m_tNormals = null;
						junctionData.m_generatedMeshes.m_tUvs = null;
						junctionData.m_generatedMeshes.m_tTriangles = null;
						junctionData.m_generatedMeshes.m_oVertices = null;
						junctionData.m_generatedMeshes.m_oNormals = null;
						junctionData.m_generatedMeshes.m_oUvs = null;
						junctionData.m_generatedMeshes.m_oTriangles = null;
				}
		}

		public static void UnFinalizeMesh(JunctionData junctionData)
		{
		}

		/// <summary>
		/// Rebuilds every mesh of one junction from its roads. Vertex and index counts are computed
		/// first, and they must match the writes below step for step. Arrays are reused when their
		/// lengths match, so every slot has to be written exactly once per build: a count that is
		/// too high leaves stale entries, and one that is too low overruns. The main loop then
		/// walks the roads in array order. Each pass builds the corner from the previous road to
		/// this one and this road's mouth, and the method then adds tram and trolley strips,
		/// assigns planar UVs and uploads.
		/// </summary>
		public static void GenerateMesh(JunctionData junctionData)
		{
				// A junction needs at least one road, and every road needs a segment because its
				// first or last segment is read below. Otherwise all generated data is dropped and
				// the visible mesh is emptied.
				bool invalid = junctionData.m_roads == null || junctionData.m_roads.Length < 1;
				if (!invalid) {
						for (int i = 0; i < junctionData.m_roads.Length; i++) {
								RoadData checkedRoad = junctionData.m_roads[i].m_road;
								if (checkedRoad.m_segments == null || checkedRoad.m_segments.Length == 0) {
										invalid = true;
								}
						}
				}
				if (invalid) {
						if (junctionData.m_generatedMeshes != null) {
								junctionData.m_generatedMeshes.DestroyData();
								junctionData.m_generatedMeshes = null;
						}
						if (junctionData.m_mapObject != null) {
								JunctionObject junctionObject = (JunctionObject)junctionData.m_mapObject;
								MeshFilter meshFilter = junctionObject.GetComponent<MeshFilter>();
								if (meshFilter.sharedMesh != null) {
										// Empties the mesh the filter still references so nothing
										// stale stays on screen.
										meshFilter.sharedMesh.Clear();
								}
						}
						return;
				}
				// Every vertex below is stored relative to this junction position.
				Vector3 position = (Vector3)junctionData.m_position;
				if (junctionData.m_generatedMeshes == null) {
						// MeshData and the main mesh are created on the first build and reused on
						// later ones.
						junctionData.m_generatedMeshes = new MeshData();
				}
				if (junctionData.m_generatedMeshes.m_mesh == null) {
						junctionData.m_generatedMeshes.m_mesh = new Mesh();
				}
				Mesh mesh = junctionData.m_generatedMeshes.m_mesh;
				// pedestrianOnly stays true only if every road is a pedestrian street. The bridge
				// and tunnel flags start from the junction's own flags and are OR-ed with each
				// road's segment mask at its junction end.
				bool pedestrianOnly = true;
				bool isBridge = junctionData.m_bridge;
				bool isTunnel = junctionData.m_tunnel;
				int vertexCount = 0;
				int triangleCount = 0;
				int tramVertexCount = 0;
				int tramTriangleCount = 0;
				int trolleyVertexCount = 0;
				int trolleyTriangleCount = 0;
				// Dead end: one road gives a rounded cap. The counts equal the reserved slot plus
				// the corner block written in the main loop: 1 + 6 + 8×5 + 4 = 51 vertices with
				// 8×15 + 6 = 126 indices for a shoulder road, and 1 + 8 + 8×7 + 4 = 69 with 8×21 +
				// 6 = 174 otherwise. Lane quads and platforms are not drawn for one road, so they
				// are not counted.
				if (junctionData.m_roads.Length == 1) {
						RoadData onlyRoad = junctionData.m_roads[0].m_road;
						pedestrianOnly = onlyRoad.m_type.m_pedestrianStreet;
						// Bit 0 of the first segment's mask is used when the road starts here, and
						// bit 31 (2147483648) of the last segment's mask otherwise. In both cases
						// this is the bit for the road's end at this junction.
						if (onlyRoad.m_startJunction == junctionData || onlyRoad.m_startJunction == junctionData.m_originalJunction) {
								isBridge |= ((onlyRoad.m_segments[0].m_bridgeMask & 1U) != 0U);
								isTunnel |= ((onlyRoad.m_segments[0].m_tunnelMask & 1U) != 0U);
						} else {
								isBridge |= ((onlyRoad.m_segments[onlyRoad.m_segments.Length - 1].m_bridgeMask & 2147483648U) != 0U);
								isTunnel |= ((onlyRoad.m_segments[onlyRoad.m_segments.Length - 1].m_tunnelMask & 2147483648U) != 0U);
						}
						if (onlyRoad.m_type.m_shoulder) {
								vertexCount += 51;
								triangleCount += 126;
						} else {
								vertexCount += 69;
								triangleCount += 174;
						}
				} else {
						// lastRoad trails one road behind, starting from the last one, so the
						// shoulder test pairs each road with its predecessor just as shoulderJoin
						// does in the build loop. The (n − 2) × 3 indices cover the centre fan
						// added for road indices 2 and up; for example, 4 roads add 6.
						RoadData lastRoad = junctionData.m_roads[junctionData.m_roads.Length - 1].m_road;
						triangleCount += (junctionData.m_roads.Length - 2) * 3;
						for (int i = 0; i < junctionData.m_roads.Length; i++) {
								RoadData countedRoad = junctionData.m_roads[i].m_road;
								if (!countedRoad.m_type.m_pedestrianStreet) {
										pedestrianOnly = false;
								}
								if (countedRoad.m_startJunction == junctionData || countedRoad.m_startJunction == junctionData.m_originalJunction) {
										isBridge |= ((countedRoad.m_segments[0].m_bridgeMask & 1U) != 0U);
										isTunnel |= ((countedRoad.m_segments[0].m_tunnelMask & 1U) != 0U);
								} else {
										isBridge |= ((countedRoad.m_segments[countedRoad.m_segments.Length - 1].m_bridgeMask & 2147483648U) != 0U);
										isTunnel |= ((countedRoad.m_segments[countedRoad.m_segments.Length - 1].m_tunnelMask & 2147483648U) != 0U);
								}
								// Corner block size: when this road and the one before it both
								// have shoulders, the curve has no curb face and needs fewer
								// vertices.
								if (countedRoad.m_type.m_shoulder && lastRoad.m_type.m_shoulder) {
										vertexCount += 51;
										triangleCount += 126;
								} else {
										vertexCount += 69;
										triangleCount += 174;
								}
								// Each nonzero lane side adds a 4-vertex quad with 6 indices. A
								// platform adds 3 + 2 + 8×2 = 21 vertices and 8×6 + 3 = 51
								// indices.
								if (countedRoad.m_type.m_laneCountA != 0) {
										vertexCount += 4;
										triangleCount += 6;
								}
								if (countedRoad.m_type.m_laneCountB != 0) {
										vertexCount += 4;
										triangleCount += 6;
								}
								if (countedRoad.m_type.m_platformWidth != 0) {
										vertexCount += 21;
										triangleCount += 51;
								}
								lastRoad = countedRoad;
						}
				}
				// Tram tracks and trolley wires are counted for every road, the single road of a
				// dead end included.
				for (int i = 0; i < junctionData.m_roads.Length; i++) {
						RoadData countedRoad = junctionData.m_roads[i].m_road;
						for (int lane = 0; lane < countedRoad.m_lanes.Length; lane++) {
								// A lane's destinations are used when "the road starts here"
								// equals the lane's Backward flag, the same test as in the build
								// pass at the end. Each tram destination needs 2 + 16×2 = 34
								// vertices and 16×6 = 96 indices, and each trolley destination 2 +
								// 4×2 = 10 and 4×6 = 24.
								if ((countedRoad.m_startJunction == junctionData || countedRoad.m_startJunction == junctionData.m_originalJunction) == ((countedRoad.m_lanes[lane].m_typeMask & RoadLane.Backward) != 0)) {
										RoadLaneDestination destination = countedRoad.m_lanes[lane].m_destinations;
										while (destination != null) {
												if ((destination.m_types & RoadLane.Trams) != 0) {
														tramVertexCount += 34;
														tramTriangleCount += 96;
												}
												if ((destination.m_types & RoadLane.Trolleys) != 0) {
														trolleyVertexCount += 10;
														trolleyTriangleCount += 24;
												}
												destination = destination.m_next;
										}
								}
						}
				}
				// With a bridge or tunnel, the 6 indices per curve step for the downward face
				// along the outer edge are not written (see the bridgeMesh == null tests). That is
				// 8 × 6 = 48 = 16 × 3 per road.
				if (isBridge || isTunnel) {
						triangleCount -= junctionData.m_roads.Length * 16 * 3;
				}
				// Arrays are kept when their length already matches, which is why every slot is
				// overwritten on each rebuild. uvs1 uses the main vertex count too.
				if (junctionData.m_generatedMeshes.m_vertices == null || junctionData.m_generatedMeshes.m_vertices.Length != vertexCount) {
						junctionData.m_generatedMeshes.m_vertices = new Vector3[vertexCount];
						junctionData.m_generatedMeshes.m_normals = new Vector3[vertexCount];
						junctionData.m_generatedMeshes.m_uvs = new Vector2[vertexCount];
						junctionData.m_generatedMeshes.m_uvs1 = new Vector2[vertexCount];
				}
				if (junctionData.m_generatedMeshes.m_triangles == null || junctionData.m_generatedMeshes.m_triangles.Length != triangleCount) {
						junctionData.m_generatedMeshes.m_triangles = new int[triangleCount];
				}
				Mesh bridgeMesh = null;
				if (isBridge || isTunnel) {
						// Each road gets a 10-vertex start column plus 10 vertices per step, so 9
						// × 10 = 90. Tunnels need 84n − 8 triangles and bridges 82n − 4. Per road
						// that is 48 or 64 wall triangles plus 32 or 16 closing ones, and 4 or 2
						// centre-fan triangles for each road from index 2 on. A dead end drops 4
						// or 2 at step 5; for example, a 3-road tunnel has 244 triangles and 732
						// indices.
						int bridgeVertexCount = junctionData.m_roads.Length * 10 * 9;
						int bridgeTriangleCount = ((!isTunnel) ? (junctionData.m_roads.Length * 82 - 4) : (junctionData.m_roads.Length * 84 - 8)) * 3;
						if (junctionData.m_generatedMeshes.m_bVertices == null || junctionData.m_generatedMeshes.m_bVertices.Length != bridgeVertexCount) {
								junctionData.m_generatedMeshes.m_bVertices = new Vector3[bridgeVertexCount];
								junctionData.m_generatedMeshes.m_bNormals = new Vector3[bridgeVertexCount];
								junctionData.m_generatedMeshes.m_bUvs = new Vector2[bridgeVertexCount];
								junctionData.m_generatedMeshes.m_bColors = new Color[bridgeVertexCount];
						}
						if (junctionData.m_generatedMeshes.m_bTriangles == null || junctionData.m_generatedMeshes.m_bTriangles.Length != bridgeTriangleCount) {
								junctionData.m_generatedMeshes.m_bTriangles = new int[bridgeTriangleCount];
						}
						if (junctionData.m_generatedMeshes.m_bMesh == null) {
								junctionData.m_generatedMeshes.m_bMesh = new Mesh();
						}
						bridgeMesh = junctionData.m_generatedMeshes.m_bMesh;
				} else if (junctionData.m_generatedMeshes.m_bMesh != null) {
						Destroy(junctionData.m_generatedMeshes.m_bMesh);
						junctionData.m_generatedMeshes.m_bMesh = null;
				}
				Mesh tramMesh = null;
				// Tram and trolley meshes exist only while some destination needs them. Otherwise
				// they are destroyed, so UpdateObjects drops the matching child.
				if (tramTriangleCount != 0) {
						if (junctionData.m_generatedMeshes.m_tVertices == null || junctionData.m_generatedMeshes.m_tVertices.Length != tramVertexCount) {
								junctionData.m_generatedMeshes.m_tVertices = new Vector3[tramVertexCount];
								junctionData.m_generatedMeshes.m_tNormals = new Vector3[tramVertexCount];
								junctionData.m_generatedMeshes.m_tUvs = new Vector2[tramVertexCount];
						}
						if (junctionData.m_generatedMeshes.m_tTriangles == null || junctionData.m_generatedMeshes.m_tTriangles.Length != tramTriangleCount) {
								junctionData.m_generatedMeshes.m_tTriangles = new int[tramTriangleCount];
						}
						if (junctionData.m_generatedMeshes.m_tMesh == null) {
								junctionData.m_generatedMeshes.m_tMesh = new Mesh();
						}
						tramMesh = junctionData.m_generatedMeshes.m_tMesh;
				} else if (junctionData.m_generatedMeshes.m_tMesh != null) {
						Destroy(junctionData.m_generatedMeshes.m_tMesh);
						junctionData.m_generatedMeshes.m_tMesh = null;
				}
				Mesh trolleyMesh = null;
				if (trolleyTriangleCount != 0) {
						if (junctionData.m_generatedMeshes.m_oVertices == null || junctionData.m_generatedMeshes.m_oVertices.Length != trolleyVertexCount) {
								junctionData.m_generatedMeshes.m_oVertices = new Vector3[trolleyVertexCount];
								junctionData.m_generatedMeshes.m_oNormals = new Vector3[trolleyVertexCount];
								junctionData.m_generatedMeshes.m_oUvs = new Vector2[trolleyVertexCount];
						}
						if (junctionData.m_generatedMeshes.m_oTriangles == null || junctionData.m_generatedMeshes.m_oTriangles.Length != trolleyTriangleCount) {
								junctionData.m_generatedMeshes.m_oTriangles = new int[trolleyTriangleCount];
						}
						if (junctionData.m_generatedMeshes.m_oMesh == null) {
								junctionData.m_generatedMeshes.m_oMesh = new Mesh();
						}
						trolleyMesh = junctionData.m_generatedMeshes.m_oMesh;
				} else if (junctionData.m_generatedMeshes.m_oMesh != null) {
						Destroy(junctionData.m_generatedMeshes.m_oMesh);
						junctionData.m_generatedMeshes.m_oMesh = null;
				}
				// Slots 0..n−1 are reserved for one vertex per road, its next corner, which is
				// written at the end of each pass and used by the centre fan. Road geometry starts
				// after these slots.
				int vertexIndex = junctionData.m_roads.Length;
				int triangleIndex = 0;
				int bridgeVertexIndex = 0;
				int bridgeTriangleIndex = 0;
				int tramVertexIndex = 0;
				int tramTriangleIndex = 0;
				int trolleyVertexIndex = 0;
				int trolleyTriangleIndex = 0;
				// Seeds the loop with the last road's right edge, because road 0's previous road
				// is the last one.
				RoadData road = junctionData.m_roads[junctionData.m_roads.Length - 1].m_road;
				int width = road.m_type.GetWidth();
				Vector3 segStart;
				Vector3 segEnd;
				int leftSidewalkWidth;
				int rightSidewalkWidth;
				// Each road is read from its junction end. When it starts here (or at the original
				// junction, when that is not null), the first segment runs from v1 towards v2.
				// Otherwise the last segment runs from v4 towards v3, with left and right
				// sidewalks swapped. Coordinates are fixed-point and scaled by 1/1024
				// (0.0009765625).
				if (road.m_startJunction == junctionData || (road.m_startJunction == junctionData.m_originalJunction && road.m_startJunction != null)) {
						RoadSegmentData segment = road.m_segments[0];
						segStart = new Vector3(segment.m_v1.x * 0.0009765625f, segment.m_v1.y * 0.0009765625f, segment.m_v1.z * 0.0009765625f);
						segEnd = new Vector3(segment.m_v2.x * 0.0009765625f, segment.m_v2.y * 0.0009765625f, segment.m_v2.z * 0.0009765625f);
						leftSidewalkWidth = road.m_type.m_sidewalkWidthL;
						rightSidewalkWidth = road.m_type.m_sidewalkWidthR;
				} else {
						RoadSegmentData segment = road.m_segments[road.m_segments.Length - 1];
						segStart = new Vector3(segment.m_v4.x * 0.0009765625f, segment.m_v4.y * 0.0009765625f, segment.m_v4.z * 0.0009765625f);
						segEnd = new Vector3(segment.m_v3.x * 0.0009765625f, segment.m_v3.y * 0.0009765625f, segment.m_v3.z * 0.0009765625f);
						leftSidewalkWidth = road.m_type.m_sidewalkWidthR;
						rightSidewalkWidth = road.m_type.m_sidewalkWidthL;
				}
				// normal is dir turned a quarter in the XZ plane. Adding it reaches the side that
				// uses rightSidewalkWidth, and subtracting it reaches the other side. width ×
				// 1/2048 is half the width under the same 1/1024 scale, so width 16384 gives 8
				// units. The inner point lies one sidewalk width inside the outer edge.
				Vector3 prevDir = Vector3.Normalize(new Vector3(segEnd.x - segStart.x, 0f, segEnd.z - segStart.z));
				Vector3 normal = new Vector3(prevDir.z, 0f, -prevDir.x);
				Vector3 prevOuter = segStart - position + normal * (width * 0.00048828125f);
				Vector3 prevInner = segStart - position + normal * (width * 0.00048828125f - rightSidewalkWidth * 0.0009765625f);
				bool prevShoulder = road.m_type.m_shoulder;
				// Prepares road 0's left edge (outer and inner) before the loop. The loop treats
				// these as its current values and moves the next road's values into them at the
				// end of each pass.
				road = junctionData.m_roads[0].m_road;
				RoadData prevRoad = junctionData.m_roads[junctionData.m_roads.Length - 1].m_road;
				RoadData nextRoad = junctionData.m_roads[1 % junctionData.m_roads.Length].m_road;
				width = road.m_type.GetWidth();
				if (road.m_startJunction == junctionData || (road.m_startJunction == junctionData.m_originalJunction && road.m_startJunction != null)) {
						RoadSegmentData segment = road.m_segments[0];
						segStart = new Vector3(segment.m_v1.x * 0.0009765625f, segment.m_v1.y * 0.0009765625f, segment.m_v1.z * 0.0009765625f);
						segEnd = new Vector3(segment.m_v2.x * 0.0009765625f, segment.m_v2.y * 0.0009765625f, segment.m_v2.z * 0.0009765625f);
						leftSidewalkWidth = road.m_type.m_sidewalkWidthL;
						rightSidewalkWidth = road.m_type.m_sidewalkWidthR;
				} else {
						RoadSegmentData segment = road.m_segments[road.m_segments.Length - 1];
						segStart = new Vector3(segment.m_v4.x * 0.0009765625f, segment.m_v4.y * 0.0009765625f, segment.m_v4.z * 0.0009765625f);
						segEnd = new Vector3(segment.m_v3.x * 0.0009765625f, segment.m_v3.y * 0.0009765625f, segment.m_v3.z * 0.0009765625f);
						leftSidewalkWidth = road.m_type.m_sidewalkWidthR;
						rightSidewalkWidth = road.m_type.m_sidewalkWidthL;
				}
				Vector3 dir = Vector3.Normalize(new Vector3(segEnd.x - segStart.x, 0f, segEnd.z - segStart.z));
				normal = new Vector3(dir.z, 0f, -dir.x);
				Vector3 outer = segStart - position - normal * (width * 0.00048828125f);
				Vector3 inner = segStart - position - normal * (width * 0.00048828125f - leftSidewalkWidth * 0.0009765625f);
				// 2D cross product of the two road directions. When |cross| is above 0.25 the
				// edges are far from parallel, and the inner edge lines are intersected. distA and
				// distB are the distances from each inner point along its road to that
				// intersection. The corner is set back along the road with the smaller distance,
				// by at least 2.25 units.
				float cross = dir.z * prevDir.x - dir.x * prevDir.z;
				Vector3 corner;
				if (Mathf.Abs(cross) > 0.25f) {
						float distA = ((prevInner.x - inner.x) * prevDir.z - (prevInner.z - inner.z) * prevDir.x) / cross;
						float distB = ((prevInner.x - inner.x) * dir.z - (prevInner.z - inner.z) * dir.x) / cross;
						if (distA < distB) {
								corner = inner - dir * Mathf.Max(2.25f, distA);
						} else {
								corner = prevInner - prevDir * Mathf.Max(2.25f, distB);
						}
						// When prevInner lies on the opposite side of inner from outer (a negative
						// dot product), the corner is pulled toward the midpoint using weights
						// 0.2, 0.4 and 0.4.
						if (Vector3.Dot(prevInner - inner, outer - inner) < 0f) {
								corner = corner * 0.2f + (prevInner + inner) * 0.4f;
						}
				} else {
						// Nearly parallel edges: the midpoint of the two inner points, shifted by
						// 5% of the outer-to-inner offset.
						corner = (prevInner + inner) * 0.5f + (inner - outer) * 0.05f;
				}
				// lift raises the road surface 0.1 above the road points, wireLift puts the
				// trolley wires 5.5 up, and surfaceLift adds 0.05 on top of curbs.
				Vector3 lift = new Vector3(0f, 0.1f, 0f);
				Vector3 wireLift = new Vector3(0f, 5.5f, 0f);
				Vector3 surfaceLift = new Vector3(0f, 0.05f, 0f);
				// Local aliases of the MeshData arrays. The bridge, tram and trolley aliases may
				// be null or hold an earlier build's data when their mesh is not generated, and
				// they are written only under the matching flag or count.
				Vector3[] vertices = junctionData.m_generatedMeshes.m_vertices;
				Vector3[] normals = junctionData.m_generatedMeshes.m_normals;
				Vector2[] uvs = junctionData.m_generatedMeshes.m_uvs;
				Vector2[] uvs1 = junctionData.m_generatedMeshes.m_uvs1;
				int[] triangles = junctionData.m_generatedMeshes.m_triangles;
				Vector3[] tramVertices = junctionData.m_generatedMeshes.m_tVertices;
				Vector3[] tramNormals = junctionData.m_generatedMeshes.m_tNormals;
				Vector2[] tramUvs = junctionData.m_generatedMeshes.m_tUvs;
				int[] tramTriangles = junctionData.m_generatedMeshes.m_tTriangles;
				Vector3[] bridgeVertices = junctionData.m_generatedMeshes.m_bVertices;
				Vector3[] bridgeNormals = junctionData.m_generatedMeshes.m_bNormals;
				Vector2[] bridgeUvs = junctionData.m_generatedMeshes.m_bUvs;
				Color[] bridgeColors = junctionData.m_generatedMeshes.m_bColors;
				int[] bridgeTriangles = junctionData.m_generatedMeshes.m_bTriangles;
				Vector3[] trolleyVertices = junctionData.m_generatedMeshes.m_oVertices;
				Vector3[] trolleyNormals = junctionData.m_generatedMeshes.m_oNormals;
				Vector2[] trolleyUvs = junctionData.m_generatedMeshes.m_oUvs;
				int[] trolleyTriangles = junctionData.m_generatedMeshes.m_oTriangles;
				for (int roadIndex = 0; roadIndex < junctionData.m_roads.Length; roadIndex++) {
						// The indices wrap around, so the last road's next road is road 0, and
						// with a single road all three refer to the same road.
						int prevIndex = (roadIndex + junctionData.m_roads.Length - 1) % junctionData.m_roads.Length;
						int nextIndex = (roadIndex + 1) % junctionData.m_roads.Length;
						road = junctionData.m_roads[roadIndex].m_road;
						prevRoad = junctionData.m_roads[prevIndex].m_road;
						nextRoad = junctionData.m_roads[nextIndex].m_road;
						// The angle difference to the previous road is wrapped into −65536..65536
						// by adding or subtracting 131072. For example, 120000 − 10000 = 110000
						// becomes −21072.
						int angleDiff = junctionData.m_roads[roadIndex].m_angle - junctionData.m_roads[prevIndex].m_angle;
						if (angleDiff < -65536) {
								angleDiff += 131072;
						}
						if (angleDiff > 65536) {
								angleDiff -= 131072;
						}
						width = road.m_type.GetWidth();
						int nextWidth = nextRoad.m_type.GetWidth();
						Vector3 nextStart;
						Vector3 nextEnd;
						int nextSidewalkLeft;
						int nextSidewalkRight;
						if (nextRoad.m_startJunction == junctionData || (nextRoad.m_startJunction == junctionData.m_originalJunction && nextRoad.m_startJunction != null)) {
								RoadSegmentData segment = nextRoad.m_segments[0];
								nextStart = new Vector3(segment.m_v1.x * 0.0009765625f, segment.m_v1.y * 0.0009765625f, segment.m_v1.z * 0.0009765625f);
								nextEnd = new Vector3(segment.m_v2.x * 0.0009765625f, segment.m_v2.y * 0.0009765625f, segment.m_v2.z * 0.0009765625f);
								nextSidewalkLeft = nextRoad.m_type.m_sidewalkWidthL;
								nextSidewalkRight = nextRoad.m_type.m_sidewalkWidthR;
						} else {
								RoadSegmentData segment = nextRoad.m_segments[nextRoad.m_segments.Length - 1];
								nextStart = new Vector3(segment.m_v4.x * 0.0009765625f, segment.m_v4.y * 0.0009765625f, segment.m_v4.z * 0.0009765625f);
								nextEnd = new Vector3(segment.m_v3.x * 0.0009765625f, segment.m_v3.y * 0.0009765625f, segment.m_v3.z * 0.0009765625f);
								nextSidewalkLeft = nextRoad.m_type.m_sidewalkWidthR;
								nextSidewalkRight = nextRoad.m_type.m_sidewalkWidthL;
						}
						int laneCountA;
						int laneCountB;
						// Lane counts are swapped for roads that end here, as the sidewalks are.
						// laneCountB then sits on the inner/outer side and laneCountA on the
						// rightInner side.
						if (road.m_startJunction == junctionData || (road.m_startJunction == junctionData.m_originalJunction && road.m_startJunction != null)) {
								laneCountA = road.m_type.m_laneCountA;
								laneCountB = road.m_type.m_laneCountB;
						} else {
								laneCountA = road.m_type.m_laneCountB;
								laneCountB = road.m_type.m_laneCountA;
						}
						// This road's right edge at its mouth. The next pass uses it as prevOuter
						// and prevInner.
						Vector3 rightOuter = segStart - position + normal * (width * 0.00048828125f);
						Vector3 rightInner = segStart - position + normal * (width * 0.00048828125f - rightSidewalkWidth * 0.0009765625f);
						Vector3 nextDir = Vector3.Normalize(new Vector3(nextEnd.x - nextStart.x, 0f, nextEnd.z - nextStart.z));
						Vector3 nextNormal = new Vector3(nextDir.z, 0f, -nextDir.x);
						Vector3 nextOuter = nextStart - position - nextNormal * (nextWidth * 0.00048828125f);
						Vector3 nextInner = nextStart - position - nextNormal * (nextWidth * 0.00048828125f - nextSidewalkLeft * 0.0009765625f);
						// Recomputes the angle test between this road and the previous one, which
						// the handle lengths below depend on.
						cross = dir.z * prevDir.x - dir.x * prevDir.z;
						float outerCurveEnd;
						float outerCurveStart;
						float innerCurveEnd;
						float innerCurveStart;
						// Handle lengths for the two Bezier curves, outer edge and inner edge,
						// running from the previous road's right edge to this road's left edge. A
						// dead end uses 6, plus the sidewalk width on the outer curve, which makes
						// a rounded cap. Otherwise the intersection distances are scaled by 0.9,
						// reduced by 1 and clamped to 0.5..0.7 × the gap: a distance of 10 with
						// edges 8 apart gives 8, clamped to 5.6. Near-parallel roads get 0.5.
						if (junctionData.m_roads.Length == 1) {
								outerCurveEnd = 6f + leftSidewalkWidth * 0.0009765625f;
								outerCurveStart = 6f + rightSidewalkWidth * 0.0009765625f;
								innerCurveEnd = 6f;
								innerCurveStart = 6f;
						} else if (Mathf.Abs(cross) > 0.25f) {
								cross = 1f / cross;
								float maxCurve = Vector3.Distance(outer, prevOuter) * 0.7f;
								outerCurveEnd = Mathf.Clamp(((prevOuter.x - outer.x) * prevDir.z - (prevOuter.z - outer.z) * prevDir.x) * cross * 0.9f - 1f, 0.5f, maxCurve);
								outerCurveStart = Mathf.Clamp(((prevOuter.x - outer.x) * dir.z - (prevOuter.z - outer.z) * dir.x) * cross * 0.9f - 1f, 0.5f, maxCurve);
								maxCurve = Vector3.Distance(inner, prevInner) * 0.7f;
								innerCurveEnd = Mathf.Clamp(((prevInner.x - inner.x) * prevDir.z - (prevInner.z - inner.z) * prevDir.x) * cross * 0.9f - 1f, 0.5f, maxCurve);
								innerCurveStart = Mathf.Clamp(((prevInner.x - inner.x) * dir.z - (prevInner.z - inner.z) * dir.x) * cross * 0.9f - 1f, 0.5f, maxCurve);
						} else {
								outerCurveEnd = 0.5f;
								outerCurveStart = 0.5f;
								innerCurveEnd = 0.5f;
								innerCurveStart = 0.5f;
						}
						// Setback of stop lines and lane quads from the mouth. It is at most 3.75
						// and at most each neighbour's facing sidewalk width plus 0.5 (2048 gives
						// 2.5). It is also capped at the distance to either corner minus 0.2.
						float stopOffset = 3.75f;
						int prevSidewalkWidth = (prevRoad.m_startJunction != junctionData) ? prevRoad.m_type.m_sidewalkWidthL : prevRoad.m_type.m_sidewalkWidthR;
						int nextSidewalkWidth = (nextRoad.m_startJunction != junctionData) ? nextRoad.m_type.m_sidewalkWidthR : nextRoad.m_type.m_sidewalkWidthL;
						stopOffset = Mathf.Min(stopOffset, prevSidewalkWidth * 0.0009765625f + 0.5f);
						stopOffset = Mathf.Min(stopOffset, nextSidewalkWidth * 0.0009765625f + 0.5f);
						// nextCorner is found exactly as corner was, between this road's right
						// inner edge and the next road's left inner edge. It becomes corner on the
						// next pass.
						cross = nextDir.z * dir.x - nextDir.x * dir.z;
						Vector3 nextCorner;
						if (Mathf.Abs(cross) > 0.25f) {
								float distA = ((rightInner.x - nextInner.x) * dir.z - (rightInner.z - nextInner.z) * dir.x) / cross;
								float distB = ((rightInner.x - nextInner.x) * nextDir.z - (rightInner.z - nextInner.z) * nextDir.x) / cross;
								if (distA < distB) {
										nextCorner = nextInner - nextDir * Mathf.Max(2.25f, distA);
								} else {
										nextCorner = rightInner - dir * Mathf.Max(2.25f, distB);
								}
								if (Vector3.Dot(rightInner - nextInner, nextOuter - nextInner) < 0f) {
										nextCorner = nextCorner * 0.2f + (rightInner + nextInner) * 0.4f;
								}
						} else {
								nextCorner = (rightInner + nextInner) * 0.5f + (nextInner - nextOuter) * 0.05f;
						}
						stopOffset = Mathf.Min(stopOffset, Vector3.Distance(corner, inner) - 0.2f);
						stopOffset = Mathf.Min(stopOffset, Vector3.Distance(nextCorner, rightInner) - 0.2f);
						// Lane quads and platforms are drawn only where two or more roads meet.
						// Both markings need three or more roads and exclude track and pedestrian
						// types. Crossings also need this road or both of its neighbours to have
						// no shoulder, and stop lines exclude expressways. The flags choose the
						// near and far V values of the second UV set, and a pedestrian street
						// forces both to 0.
						if (junctionData.m_roads.Length != 1) {
								bool markCrossing = junctionData.m_roads.Length >= 3 && road.m_type.m_type != RoadType.Type.Track && !road.m_type.m_pedestrianStreet && (!road.m_type.m_shoulder || (!prevRoad.m_type.m_shoulder && !nextRoad.m_type.m_shoulder));
								bool markStopLine = junctionData.m_roads.Length >= 3 && road.m_type.m_type != RoadType.Type.Track && !road.m_type.m_pedestrianStreet && !road.m_type.m_expressWay;
								if (laneCountB != 0) {
										float nearMarkV = markCrossing ? (markStopLine ? 0.09375f : 0f) : (markStopLine ? 0.078125f : 0.109375f);
										float farMarkV = markCrossing ? (markStopLine ? 0.015625f : 0.078125f) : (markStopLine ? 0.15625f : 0.1875f);
										if (road.m_type.m_pedestrianStreet) {
												nearMarkV = 0f;
												farMarkV = 0f;
										}
										// Quad across the laneCountB lanes: it runs from inner
										// across by laneCountB × 3 units and back by stopOffset. A
										// main-UV V of −10000 lets the planar pass fill these
										// vertices. A pedestrian street in a junction that is not
										// all pedestrian keeps fixed V values instead.
										vertices[vertexIndex] = inner + lift;
										normals[vertexIndex] = Vector3.up;
										uvs[vertexIndex] = new Vector2(0f, (road.m_type.m_pedestrianStreet && !pedestrianOnly) ? 0.921875f : -10000f);
										uvs1[vertexIndex++] = new Vector2(0f, nearMarkV);
										vertices[vertexIndex] = inner + normal * (laneCountB * 3f) + lift;
										normals[vertexIndex] = Vector3.up;
										uvs[vertexIndex] = new Vector2(laneCountB * 0.25f, (road.m_type.m_pedestrianStreet && !pedestrianOnly) ? 0.921875f : -10000f);
										uvs1[vertexIndex++] = new Vector2(laneCountB * 0.25f, nearMarkV);
										vertices[vertexIndex] = inner + Vector3.Normalize(corner - inner) * stopOffset + lift;
										normals[vertexIndex] = Vector3.up;
										uvs[vertexIndex] = new Vector2(0f, (road.m_type.m_pedestrianStreet && !pedestrianOnly) ? 0.8828125f : -10000f);
										uvs1[vertexIndex++] = new Vector2(0f, farMarkV);
										// When the other side also has lanes, the far vertex steps
										// straight back by stopOffset. Otherwise it takes the same
										// offset toward nextCorner as the opposite edge's stop
										// vertex, so the quad meets that edge.
										if (laneCountA != 0) {
												vertices[vertexIndex] = inner + normal * (laneCountB * 3f) - dir * stopOffset + lift;
										} else {
												vertices[vertexIndex] = inner + normal * (laneCountB * 3f) + Vector3.Normalize(nextCorner - rightInner) * stopOffset + lift;
										}
										normals[vertexIndex] = Vector3.up;
										uvs[vertexIndex] = new Vector2(laneCountB * 0.25f, (road.m_type.m_pedestrianStreet && !pedestrianOnly) ? 0.8828125f : -10000f);
										uvs1[vertexIndex++] = new Vector2(laneCountB * 0.25f, farMarkV);
										triangles[triangleIndex++] = vertexIndex - 2;
										triangles[triangleIndex++] = vertexIndex - 4;
										triangles[triangleIndex++] = vertexIndex - 3;
										triangles[triangleIndex++] = vertexIndex - 1;
										triangles[triangleIndex++] = vertexIndex - 2;
										triangles[triangleIndex++] = vertexIndex - 3;
								}
								// Mirror quad for the laneCountA lanes from rightInner. Its V
								// values depend only on markCrossing.
								if (laneCountA != 0) {
										float nearMarkV = markCrossing ? 0f : 0.109375f;
										float farMarkV = markCrossing ? 0.078125f : 0.1875f;
										if (road.m_type.m_pedestrianStreet) {
												nearMarkV = 0f;
												farMarkV = 0f;
										}
										vertices[vertexIndex] = rightInner + lift;
										normals[vertexIndex] = Vector3.up;
										uvs[vertexIndex] = new Vector2(0f, (road.m_type.m_pedestrianStreet && !pedestrianOnly) ? 0.921875f : -10000f);
										uvs1[vertexIndex++] = new Vector2(0f, nearMarkV);
										vertices[vertexIndex] = rightInner - normal * (laneCountA * 3f) + lift;
										normals[vertexIndex] = Vector3.up;
										uvs[vertexIndex] = new Vector2(laneCountA * 0.25f, (road.m_type.m_pedestrianStreet && !pedestrianOnly) ? 0.921875f : -10000f);
										uvs1[vertexIndex++] = new Vector2(laneCountA * 0.25f, nearMarkV);
										vertices[vertexIndex] = rightInner + Vector3.Normalize(nextCorner - rightInner) * stopOffset + lift;
										normals[vertexIndex] = Vector3.up;
										uvs[vertexIndex] = new Vector2(0f, (road.m_type.m_pedestrianStreet && !pedestrianOnly) ? 0.8828125f : -10000f);
										uvs1[vertexIndex++] = new Vector2(0f, farMarkV);
										if (laneCountB != 0) {
												vertices[vertexIndex] = rightInner - normal * (laneCountA * 3f) - dir * stopOffset + lift;
										} else {
												vertices[vertexIndex] = rightInner - normal * (laneCountA * 3f) + Vector3.Normalize(corner - inner) * stopOffset + lift;
										}
										normals[vertexIndex] = Vector3.up;
										uvs[vertexIndex] = new Vector2(laneCountA * 0.25f, (road.m_type.m_pedestrianStreet && !pedestrianOnly) ? 0.8828125f : -10000f);
										uvs1[vertexIndex++] = new Vector2(laneCountA * 0.25f, farMarkV);
										triangles[triangleIndex++] = vertexIndex - 4;
										triangles[triangleIndex++] = vertexIndex - 2;
										triangles[triangleIndex++] = vertexIndex - 3;
										triangles[triangleIndex++] = vertexIndex - 2;
										triangles[triangleIndex++] = vertexIndex - 1;
										triangles[triangleIndex++] = vertexIndex - 3;
								}
								// Platform between the lane groups. It has a centre vertex at the
								// road's start point, two stop-line vertices, and then 9 vertex
								// pairs along a Bezier from platformStart to platformEnd that
								// bulges back by 1.2 × stopOffset. Each pair shares a position,
								// since platformLift equals lift, but one vertex has a textured UV
								// and the other a planar UV. Top vertices fan from the centre, and
								// lower vertices fan from the first stop vertex for steps 1–4 and
								// from the second for steps 5–8.
								if (road.m_type.m_platformWidth != 0) {
										Vector3 platformLift = lift;
										Vector3 platformStart = inner + normal * (laneCountB * 3f);
										Vector3 platformEnd = rightInner - normal * (laneCountA * 3f);
										vertices[vertexIndex] = segStart - position + platformLift;
										normals[vertexIndex] = Vector3.up;
										uvs[vertexIndex] = new Vector2(0.5f, 0.90625f + road.m_type.m_platformWidth * 0.00048828125f / 96f);
										uvs1[vertexIndex++] = new Vector2(0f, 0f);
										vertices[vertexIndex] = platformStart - dir * stopOffset + lift;
										normals[vertexIndex] = Vector3.up;
										uvs[vertexIndex] = new Vector2(-10000f, -10000f);
										uvs1[vertexIndex++] = new Vector2(0f, 0f);
										vertices[vertexIndex] = platformEnd - dir * stopOffset + lift;
										normals[vertexIndex] = Vector3.up;
										uvs[vertexIndex] = new Vector2(-10000f, -10000f);
										uvs1[vertexIndex++] = new Vector2(0f, 0f);
										float platformU = 0f;
										Vector3 lastPoint = platformStart;
										vertices[vertexIndex] = platformStart + platformLift;
										normals[vertexIndex] = Vector3.up;
										uvs[vertexIndex] = new Vector2(platformU, 0.90625f);
										uvs1[vertexIndex++] = new Vector2(0f, 0f);
										vertices[vertexIndex] = platformStart + lift;
										normals[vertexIndex] = Vector3.up;
										uvs[vertexIndex] = new Vector2(-10000f, -10000f);
										uvs1[vertexIndex++] = new Vector2(0f, 0f);
										for (int step = 1; step <= 8; step++) {
												Vector3 point = COMath.BezierPosition(platformStart, platformStart - dir * (stopOffset * 1.2f), platformEnd - dir * (stopOffset * 1.2f), platformEnd, step * 0.125f);
												platformU += Vector3.Distance(point, lastPoint) * 0.083333336f;
												vertices[vertexIndex] = point + platformLift;
												normals[vertexIndex] = Vector3.up;
												uvs[vertexIndex] = new Vector2(platformU, 0.90625f);
												uvs1[vertexIndex++] = new Vector2(0f, 0f);
												lastPoint = point;
												vertices[vertexIndex] = point + lift;
												normals[vertexIndex] = Vector3.up;
												uvs[vertexIndex] = new Vector2(-10000f, -10000f);
												uvs1[vertexIndex++] = new Vector2(0f, 0f);
												triangles[triangleIndex++] = vertexIndex - step * 2 - 5;
												triangles[triangleIndex++] = vertexIndex - 2;
												triangles[triangleIndex++] = vertexIndex - 4;
												triangles[triangleIndex++] = vertexIndex - step * 2 - ((step <= 4) ? 4 : 3);
												triangles[triangleIndex++] = vertexIndex - 3;
												triangles[triangleIndex++] = vertexIndex - 1;
										}
										// Closes the gap between the two stop vertices and the
										// step-4 lower vertex. With base P, vertexIndex is P + 21
										// here, so −19, −20 and −9 are P + 2, P + 1 and P + 12.
										triangles[triangleIndex++] = vertexIndex - 19;
										triangles[triangleIndex++] = vertexIndex - 20;
										triangles[triangleIndex++] = vertexIndex - 9;
								}
						}
						// shoulderJoin means this road and the previous one both have shoulders,
						// so the corner has no vertical curb face and uses 5 vertices per step
						// instead of 7. blendCorner needs a wrapped angle difference of 1..16383,
						// two distinct roads and no track type; it then fills the second UV set
						// with blend values.
						bool shoulderJoin = prevShoulder && road.m_type.m_shoulder;
						bool blendCorner = angleDiff > 0 && angleDiff < 16384 && prevRoad != road && road.m_type.m_type != RoadType.Type.Track && prevRoad.m_type.m_type != RoadType.Type.Track;
						Vector3 prevOuterPoint = prevOuter;
						Vector3 prevInnerPoint = prevInner;
						float curbU = 0f;
						float wallU = 0f;
						float curbV;
						if (shoulderJoin) {
								curbV = ((road.m_type.m_pedestrianStreet && prevRoad.m_type.m_pedestrianStreet) ? 0.9375f : 0.53125f);
						} else {
								curbV = 0.90625f;
						}
						// Curb height is 0 on a shoulder road and 0.2 otherwise. Each step blends
						// from the previous road's height to this road's.
						Vector3 curbLift = new Vector3(0f, prevShoulder ? 0f : 0.2f, 0f);
						Vector3 railingHeight = new Vector3(0f, 1.25f, 0f) + curbLift;
						Vector3 tunnelTop = new Vector3(0f, 6.3f, 0f);
						Vector3 tunnelInnerTop = new Vector3(0f, 6.29f, 0f);
						Vector3 tunnelCeiling = new Vector3(0f, 4.3f, 0f);
						Vector3 groundOffset = new Vector3(0f, -0.1f, 0f);
						Vector3 foundation = new Vector3(0f, -2f, 0f);
						float tunnelInset = isTunnel ? -0.9f : 0f;
						// Start of the next road's 90-vertex bridge block. bridgeVertexIndex is
						// roadIndex × 90 at this point, so the sum equals ((roadIndex + 1) mod n)
						// × 90, and road 2 of 3 gives 0. For other roads it points at vertices
						// that a later pass writes, which works because indices are only used at
						// upload.
						int nextRoadBase = (roadIndex + 1) % junctionData.m_roads.Length * 90 - roadIndex * 90 + bridgeVertexIndex;
						Vector3 side = new Vector3(prevDir.z, 0f, -prevDir.x);
						side.Normalize();
						// Start column of the corner block, at the previous road's right edge. It
						// holds the fan centre (corner), the outer skirt bottom, the outer top,
						// the inset top, the inner curb top, the optional curb face pair, and the
						// inner road surface vertex.
						vertices[vertexIndex] = corner + lift;
						normals[vertexIndex] = Vector3.up;
						uvs[vertexIndex] = new Vector2(-10000f, -10000f);
						if (blendCorner) {
								uvs1[vertexIndex++] = new Vector2(0f, 0.25f);
						} else {
								uvs1[vertexIndex++] = new Vector2(0f, 0f);
						}
						vertices[vertexIndex] = prevOuter - new Vector3(0f, 2f, 0f);
						normals[vertexIndex] = side;
						uvs[vertexIndex] = new Vector2(curbU, curbV + 0.028125f);
						uvs1[vertexIndex++] = new Vector2(0f, 0f);
						vertices[vertexIndex] = prevOuter + curbLift + surfaceLift;
						normals[vertexIndex] = Vector3.up;
						uvs[vertexIndex] = new Vector2(curbU, curbV + 0.0078125f);
						uvs1[vertexIndex++] = new Vector2(0f, 0f);
						vertices[vertexIndex] = prevOuter + curbLift + surfaceLift + side * tunnelInset;
						normals[vertexIndex] = Vector3.up;
						// The sidewalk V span is the outer-to-inner distance at 1/96 per unit, so
						// texture density follows the sidewalk width.
						uvs[vertexIndex] = new Vector2(curbU, curbV + Vector3.Distance(prevOuter, prevInner) * 0.010416667f);
						uvs1[vertexIndex++] = new Vector2(0f, 0f);
						vertices[vertexIndex] = prevInner + curbLift + lift;
						normals[vertexIndex] = Vector3.up;
						uvs[vertexIndex] = new Vector2(curbU, curbV);
						uvs1[vertexIndex++] = new Vector2(0f, 0f);
						Vector3 cornerToPrev = prevInner - corner;
						Vector3 cornerToInner = inner - corner;
						float invPrevSqr = 1f / cornerToPrev.sqrMagnitude;
						float invInnerSqr = 1f / cornerToInner.sqrMagnitude;
						if (!shoulderJoin) {
								vertices[vertexIndex] = prevInner + curbLift + lift;
								normals[vertexIndex] = -side;
								uvs[vertexIndex] = new Vector2(curbU, curbV);
								uvs1[vertexIndex++] = new Vector2(0f, 0f);
								vertices[vertexIndex] = prevInner + lift;
								normals[vertexIndex] = -side;
								uvs[vertexIndex] = new Vector2(curbU, curbV + 0.00390625f);
								uvs1[vertexIndex++] = new Vector2(0f, 0f);
						}
						vertices[vertexIndex] = prevInner + lift;
						normals[vertexIndex] = Vector3.up;
						uvs[vertexIndex] = new Vector2(-10000f, -10000f);
						if (blendCorner) {
								uvs1[vertexIndex++] = new Vector2(1f, 0.1875f);
						} else {
								uvs1[vertexIndex++] = new Vector2(0f, 0f);
						}
						// Tunnel start column of 10 vertices, in the order the per-step offsets
						// rely on. First come the wall bottom and top set in by 1, the top face,
						// the outer top and the outer face down to the foundation. Offsets 6 and 7
						// are the ceiling vertices, with red set to 1, and offsets 8 and 9 are
						// ground and foundation with planar-UV markers.
						if (isTunnel) {
								bridgeVertices[bridgeVertexIndex] = prevOuter + groundOffset - side * 1f;
								bridgeNormals[bridgeVertexIndex] = -side;
								bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.6f);
								bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
								bridgeVertices[bridgeVertexIndex] = prevOuter + tunnelTop - side * 1f;
								bridgeNormals[bridgeVertexIndex] = -side;
								bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.325f);
								bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
								bridgeVertices[bridgeVertexIndex] = prevOuter + tunnelTop - side * 1f;
								bridgeNormals[bridgeVertexIndex] = Vector3.up;
								bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.325f);
								bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
								bridgeVertices[bridgeVertexIndex] = prevOuter + tunnelTop;
								bridgeNormals[bridgeVertexIndex] = Vector3.up;
								bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.275f);
								bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
								bridgeVertices[bridgeVertexIndex] = prevOuter + tunnelTop;
								bridgeNormals[bridgeVertexIndex] = side;
								bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.275f);
								bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
								bridgeVertices[bridgeVertexIndex] = prevOuter + foundation;
								bridgeNormals[bridgeVertexIndex] = side;
								bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0f);
								bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
								bridgeVertices[bridgeVertexIndex] = prevOuter + tunnelInnerTop - side * 0.5f;
								bridgeNormals[bridgeVertexIndex] = Vector3.up;
								bridgeUvs[bridgeVertexIndex] = new Vector2(-10000f, -10000f);
								bridgeColors[bridgeVertexIndex++] = new Color(1f, 0f, 0f, 0f);
								bridgeVertices[bridgeVertexIndex] = prevOuter + tunnelCeiling - side * 0.5f;
								bridgeNormals[bridgeVertexIndex] = Vector3.down;
								bridgeUvs[bridgeVertexIndex] = new Vector2(-10000f, -10000f);
								bridgeColors[bridgeVertexIndex++] = new Color(1f, 0f, 0f, 0f);
								bridgeVertices[bridgeVertexIndex] = prevOuter + groundOffset;
								bridgeNormals[bridgeVertexIndex] = side;
								bridgeUvs[bridgeVertexIndex] = new Vector2(-10000f, -10000f);
								bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
								bridgeVertices[bridgeVertexIndex] = prevOuter + foundation;
								bridgeNormals[bridgeVertexIndex] = Vector3.down;
								bridgeUvs[bridgeVertexIndex] = new Vector2(-10000f, -10000f);
								bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
						} else if (isBridge) {
								bridgeVertices[bridgeVertexIndex] = prevOuter + curbLift + surfaceLift - side * 0.4f;
								bridgeNormals[bridgeVertexIndex] = -side;
								bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.84375f);
								bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
								bridgeVertices[bridgeVertexIndex] = prevOuter + railingHeight - side * 0.4f;
								bridgeNormals[bridgeVertexIndex] = -side;
								bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.895875f);
								bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
								bridgeVertices[bridgeVertexIndex] = prevOuter + railingHeight - side * 0.4f;
								bridgeNormals[bridgeVertexIndex] = Vector3.up;
								bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.90375f);
								bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
								bridgeVertices[bridgeVertexIndex] = prevOuter + railingHeight - side * 0.2f;
								bridgeNormals[bridgeVertexIndex] = Vector3.up;
								bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.895875f);
								bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
								bridgeVertices[bridgeVertexIndex] = prevOuter + railingHeight - side * 0.2f;
								bridgeNormals[bridgeVertexIndex] = side;
								bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.895875f);
								bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
								bridgeVertices[bridgeVertexIndex] = prevOuter + curbLift + surfaceLift - side * 0.2f;
								bridgeNormals[bridgeVertexIndex] = side;
								bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.84375f);
								bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
								bridgeVertices[bridgeVertexIndex] = prevOuter + curbLift + surfaceLift;
								bridgeNormals[bridgeVertexIndex] = side;
								bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.84375f);
								bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
								bridgeVertices[bridgeVertexIndex] = prevOuter + foundation;
								bridgeNormals[bridgeVertexIndex] = side;
								bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.75f);
								bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
								bridgeVertices[bridgeVertexIndex] = prevOuter + groundOffset;
								bridgeNormals[bridgeVertexIndex] = side;
								bridgeUvs[bridgeVertexIndex] = new Vector2(-10000f, -10000f);
								bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
								bridgeVertices[bridgeVertexIndex] = prevOuter + foundation;
								bridgeNormals[bridgeVertexIndex] = Vector3.down;
								bridgeUvs[bridgeVertexIndex] = new Vector2(-10000f, -10000f);
								bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
						}
						// Eight samples at t = 0.125..1 along both edge curves. side is the inner
						// curve's tangent turned a quarter and gives each step's horizontal
						// normal, and curbU grows by the inner edge length divided by 12.
						for (int step = 1; step <= 8; step++) {
								curbLift = new Vector3(0f, Mathf.Lerp(prevShoulder ? 0f : 0.2f, road.m_type.m_shoulder ? 0f : 0.2f, step * 0.125f), 0f);
								Vector3 outerPoint = COMath.BezierPosition(prevOuter, prevOuter - prevDir * outerCurveStart, outer - dir * outerCurveEnd, outer, step * 0.125f);
								Vector3 innerPoint = COMath.BezierPosition(prevInner, prevInner - prevDir * innerCurveStart, inner - dir * innerCurveEnd, inner, step * 0.125f);
								side = COMath.BezierTangent(prevInner, prevInner - prevDir * innerCurveStart, inner - dir * innerCurveEnd, inner, step * 0.125f);
								side = new Vector3(-side.z, 0f, side.x);
								side.Normalize();
								curbU += Vector3.Distance(innerPoint, prevInnerPoint) * 0.083333336f;
								vertices[vertexIndex] = outerPoint - new Vector3(0f, 2f, 0f);
								normals[vertexIndex] = side;
								uvs[vertexIndex] = new Vector2(curbU, curbV + 0.028125f);
								uvs1[vertexIndex++] = new Vector2(0f, 0f);
								vertices[vertexIndex] = outerPoint + curbLift + surfaceLift;
								normals[vertexIndex] = Vector3.up;
								uvs[vertexIndex] = new Vector2(curbU, curbV + 0.0078125f);
								uvs1[vertexIndex++] = new Vector2(0f, 0f);
								vertices[vertexIndex] = outerPoint + curbLift + surfaceLift + side * tunnelInset;
								normals[vertexIndex] = Vector3.up;
								uvs[vertexIndex] = new Vector2(curbU, curbV + Vector3.Distance(outerPoint, innerPoint) * 0.010416667f);
								uvs1[vertexIndex++] = new Vector2(0f, 0f);
								vertices[vertexIndex] = innerPoint + curbLift + lift;
								normals[vertexIndex] = Vector3.up;
								uvs[vertexIndex] = new Vector2(curbU, curbV);
								uvs1[vertexIndex++] = new Vector2(0f, 0f);
								// Shoulder corner: 5 vertices per step. With B as the corner
								// vertex, vertexIndex is B + 6 + 5×step here, so vertexIndex −
								// 5×step − 6 is always B, the centre of the surface fan.
								if (shoulderJoin) {
										vertices[vertexIndex] = innerPoint + lift;
										normals[vertexIndex] = Vector3.up;
										uvs[vertexIndex] = new Vector2(-10000f, -10000f);
										if (blendCorner) {
												// Second-UV blend. distPrev and distNext are the
												// point's perpendicular distances to the lines
												// corner→prevInner and corner→inner, computed as |a
												// × b| / |a|. blend is their ratio, axis is the
												// corner-to-edge direction interpolated by blend,
												// and along is the point's fraction along that axis.
												// A point midway between the lines gives blend 0.5
												// and V 0.25.
												float distPrev = Mathf.Sqrt(Vector3.Cross(cornerToPrev, innerPoint - corner).sqrMagnitude * invPrevSqr);
												float distNext = Mathf.Sqrt(Vector3.Cross(cornerToInner, innerPoint - corner).sqrMagnitude * invInnerSqr);
												float blend = distPrev / Mathf.Max(0.1f, distPrev + distNext);
												Vector3 axis = prevInner + (inner - prevInner) * blend - corner;
												float along = Vector3.Dot(innerPoint - corner, axis) / axis.sqrMagnitude;
												uvs1[vertexIndex++] = new Vector2(along, 0.25f + (blend - 0.5f) * along * 0.125f);
										} else {
												uvs1[vertexIndex++] = new Vector2(0f, 0f);
										}
										triangles[triangleIndex++] = vertexIndex - step * 5 - 6;
										triangles[triangleIndex++] = vertexIndex - 6;
										triangles[triangleIndex++] = vertexIndex - 1;
										triangles[triangleIndex++] = vertexIndex - 3;
										triangles[triangleIndex++] = vertexIndex - 7;
										triangles[triangleIndex++] = vertexIndex - 8;
										triangles[triangleIndex++] = vertexIndex - 2;
										triangles[triangleIndex++] = vertexIndex - 7;
										triangles[triangleIndex++] = vertexIndex - 3;
										// Downward outer skirt between this step and the previous
										// one, written only without a bridge or tunnel mesh. These
										// are the 48 indices per road removed in the count.
										if (bridgeMesh == null) {
												triangles[triangleIndex++] = vertexIndex - 4;
												triangles[triangleIndex++] = vertexIndex - 9;
												triangles[triangleIndex++] = vertexIndex - 5;
												triangles[triangleIndex++] = vertexIndex - 5;
												triangles[triangleIndex++] = vertexIndex - 9;
												triangles[triangleIndex++] = vertexIndex - 10;
										}
								} else {
										// Non-shoulder corner: 7 vertices per step, adding the
										// curb face pair, so the fan centre is vertexIndex −
										// 7×step − 8.
										vertices[vertexIndex] = innerPoint + curbLift + lift;
										normals[vertexIndex] = -side;
										uvs[vertexIndex] = new Vector2(curbU, curbV);
										uvs1[vertexIndex++] = new Vector2(0f, 0f);
										vertices[vertexIndex] = innerPoint + lift;
										normals[vertexIndex] = -side;
										uvs[vertexIndex] = new Vector2(curbU, curbV + 0.00390625f);
										uvs1[vertexIndex++] = new Vector2(0f, 0f);
										vertices[vertexIndex] = innerPoint + lift;
										normals[vertexIndex] = Vector3.up;
										uvs[vertexIndex] = new Vector2(-10000f, -10000f);
										if (blendCorner) {
												float distPrev = Mathf.Sqrt(Vector3.Cross(cornerToPrev, innerPoint - corner).sqrMagnitude * invPrevSqr);
												float distNext = Mathf.Sqrt(Vector3.Cross(cornerToInner, innerPoint - corner).sqrMagnitude * invInnerSqr);
												float blend = distPrev / Mathf.Max(0.1f, distPrev + distNext);
												Vector3 axis = prevInner + (inner - prevInner) * blend - corner;
												float along = Vector3.Dot(innerPoint - corner, axis) / axis.sqrMagnitude;
												uvs1[vertexIndex++] = new Vector2(along, 0.25f + (blend - 0.5f) * along * 0.125f);
										} else {
												uvs1[vertexIndex++] = new Vector2(0f, 0f);
										}
										triangles[triangleIndex++] = vertexIndex - step * 7 - 8;
										triangles[triangleIndex++] = vertexIndex - 8;
										triangles[triangleIndex++] = vertexIndex - 1;
										triangles[triangleIndex++] = vertexIndex - 5;
										triangles[triangleIndex++] = vertexIndex - 11;
										triangles[triangleIndex++] = vertexIndex - 12;
										triangles[triangleIndex++] = vertexIndex - 4;
										triangles[triangleIndex++] = vertexIndex - 11;
										triangles[triangleIndex++] = vertexIndex - 5;
										triangles[triangleIndex++] = vertexIndex - 3;
										triangles[triangleIndex++] = vertexIndex - 9;
										triangles[triangleIndex++] = vertexIndex - 10;
										triangles[triangleIndex++] = vertexIndex - 2;
										triangles[triangleIndex++] = vertexIndex - 9;
										triangles[triangleIndex++] = vertexIndex - 3;
										if (bridgeMesh == null) {
												triangles[triangleIndex++] = vertexIndex - 6;
												triangles[triangleIndex++] = vertexIndex - 13;
												triangles[triangleIndex++] = vertexIndex - 7;
												triangles[triangleIndex++] = vertexIndex - 7;
												triangles[triangleIndex++] = vertexIndex - 13;
												triangles[triangleIndex++] = vertexIndex - 14;
										}
								}
								// Each tunnel step adds a 10-vertex column. Every pair is joined
								// to the same pair in the previous column 10 back, using −11/−12
								// against −1/−2.
								if (isTunnel) {
										wallU += Vector3.Distance(outerPoint, prevOuterPoint) * 0.083333336f;
										bridgeVertices[bridgeVertexIndex] = outerPoint + groundOffset - side * 1f;
										bridgeNormals[bridgeVertexIndex] = -side;
										bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.6f);
										bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
										bridgeVertices[bridgeVertexIndex] = outerPoint + tunnelTop - side * 1f;
										bridgeNormals[bridgeVertexIndex] = -side;
										bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.325f);
										bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 11;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 2;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 12;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 11;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 1;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 2;
										bridgeVertices[bridgeVertexIndex] = outerPoint + tunnelTop - side * 1f;
										bridgeNormals[bridgeVertexIndex] = Vector3.up;
										bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.325f);
										bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
										bridgeVertices[bridgeVertexIndex] = outerPoint + tunnelTop;
										bridgeNormals[bridgeVertexIndex] = Vector3.up;
										bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.275f);
										bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 11;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 2;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 12;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 11;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 1;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 2;
										bridgeVertices[bridgeVertexIndex] = outerPoint + tunnelTop;
										bridgeNormals[bridgeVertexIndex] = side;
										bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.275f);
										bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
										bridgeVertices[bridgeVertexIndex] = outerPoint + foundation;
										bridgeNormals[bridgeVertexIndex] = side;
										bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0f);
										bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 11;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 2;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 12;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 11;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 1;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 2;
										bridgeVertices[bridgeVertexIndex] = outerPoint + tunnelInnerTop - side * 0.5f;
										bridgeNormals[bridgeVertexIndex] = Vector3.up;
										bridgeUvs[bridgeVertexIndex] = new Vector2(-10000f, -10000f);
										bridgeColors[bridgeVertexIndex++] = new Color(1f, 0f, 0f, 0f);
										bridgeVertices[bridgeVertexIndex] = outerPoint + tunnelCeiling - side * 0.5f;
										bridgeNormals[bridgeVertexIndex] = Vector3.down;
										bridgeUvs[bridgeVertexIndex] = new Vector2(-10000f, -10000f);
										bridgeColors[bridgeVertexIndex++] = new Color(1f, 0f, 0f, 0f);
										// From step 5 on, the ceiling (offsets 6 and 7) and the
										// base (8 and 9) are stitched to the next road's block in
										// reverse order. Using (8 − step) × 10, step 5 meets that
										// block's column 3 and step 8 its start column 0. The
										// extra quad toward the following column is skipped at
										// step 5 when there is only one road.
										if (step >= 5) {
												bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 1;
												bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 11;
												bridgeTriangles[bridgeTriangleIndex++] = nextRoadBase + (8 - step) * 10 + 7;
												bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 12;
												bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 2;
												bridgeTriangles[bridgeTriangleIndex++] = nextRoadBase + (8 - step) * 10 + 6;
												if (junctionData.m_roads.Length != 1 || step != 5) {
														bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 11;
														bridgeTriangles[bridgeTriangleIndex++] = nextRoadBase + (8 - step) * 10 + 17;
														bridgeTriangles[bridgeTriangleIndex++] = nextRoadBase + (8 - step) * 10 + 7;
														bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 12;
														bridgeTriangles[bridgeTriangleIndex++] = nextRoadBase + (8 - step) * 10 + 6;
														bridgeTriangles[bridgeTriangleIndex++] = nextRoadBase + (8 - step) * 10 + 16;
												}
										}
										bridgeVertices[bridgeVertexIndex] = outerPoint + groundOffset;
										bridgeNormals[bridgeVertexIndex] = side;
										bridgeUvs[bridgeVertexIndex] = new Vector2(-10000f, -10000f);
										bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
										bridgeVertices[bridgeVertexIndex] = outerPoint + foundation;
										bridgeNormals[bridgeVertexIndex] = Vector3.down;
										bridgeUvs[bridgeVertexIndex] = new Vector2(-10000f, -10000f);
										bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
										if (step >= 5) {
												bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 1;
												bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 11;
												bridgeTriangles[bridgeTriangleIndex++] = nextRoadBase + (8 - step) * 10 + 9;
												bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 12;
												bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 2;
												bridgeTriangles[bridgeTriangleIndex++] = nextRoadBase + (8 - step) * 10 + 8;
												if (junctionData.m_roads.Length != 1 || step != 5) {
														bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 11;
														bridgeTriangles[bridgeTriangleIndex++] = nextRoadBase + (8 - step) * 10 + 19;
														bridgeTriangles[bridgeTriangleIndex++] = nextRoadBase + (8 - step) * 10 + 9;
														bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 12;
														bridgeTriangles[bridgeTriangleIndex++] = nextRoadBase + (8 - step) * 10 + 8;
														bridgeTriangles[bridgeTriangleIndex++] = nextRoadBase + (8 - step) * 10 + 18;
												}
										}
								} else if (isBridge) {
										// Bridge step: the railing height is recomputed because
										// curbLift changes per step. Four wall quads follow, then
										// ground and foundation, and finally offsets 8 and 9 are
										// stitched to the next road in the same reverse order as
										// the tunnel.
										wallU += Vector3.Distance(outerPoint, prevOuterPoint) * 0.083333336f;
										railingHeight = new Vector3(0f, 1.25f, 0f) + curbLift;
										bridgeVertices[bridgeVertexIndex] = outerPoint + curbLift + surfaceLift - side * 0.4f;
										bridgeNormals[bridgeVertexIndex] = -side;
										bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.84375f);
										bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
										bridgeVertices[bridgeVertexIndex] = outerPoint + railingHeight - side * 0.4f;
										bridgeNormals[bridgeVertexIndex] = -side;
										bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.895875f);
										bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 11;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 2;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 12;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 11;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 1;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 2;
										bridgeVertices[bridgeVertexIndex] = outerPoint + railingHeight - side * 0.4f;
										bridgeNormals[bridgeVertexIndex] = Vector3.up;
										bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.90375f);
										bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
										bridgeVertices[bridgeVertexIndex] = outerPoint + railingHeight - side * 0.2f;
										bridgeNormals[bridgeVertexIndex] = Vector3.up;
										bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.895875f);
										bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 11;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 2;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 12;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 11;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 1;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 2;
										bridgeVertices[bridgeVertexIndex] = outerPoint + railingHeight - side * 0.2f;
										bridgeNormals[bridgeVertexIndex] = side;
										bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.895875f);
										bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
										bridgeVertices[bridgeVertexIndex] = outerPoint + curbLift + surfaceLift - side * 0.2f;
										bridgeNormals[bridgeVertexIndex] = side;
										bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.84375f);
										bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 11;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 2;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 12;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 11;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 1;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 2;
										bridgeVertices[bridgeVertexIndex] = outerPoint + curbLift + surfaceLift;
										bridgeNormals[bridgeVertexIndex] = side;
										bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.84375f);
										bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
										bridgeVertices[bridgeVertexIndex] = outerPoint + foundation;
										bridgeNormals[bridgeVertexIndex] = side;
										bridgeUvs[bridgeVertexIndex] = new Vector2(wallU, 0.75f);
										bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 11;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 2;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 12;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 11;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 1;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 2;
										bridgeVertices[bridgeVertexIndex] = outerPoint + groundOffset;
										bridgeNormals[bridgeVertexIndex] = side;
										bridgeUvs[bridgeVertexIndex] = new Vector2(-10000f, -10000f);
										bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
										bridgeVertices[bridgeVertexIndex] = outerPoint + foundation;
										bridgeNormals[bridgeVertexIndex] = Vector3.down;
										bridgeUvs[bridgeVertexIndex] = new Vector2(-10000f, -10000f);
										bridgeColors[bridgeVertexIndex++] = new Color(0f, 0f, 0f, 0f);
										if (step >= 5) {
												bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 1;
												bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 11;
												bridgeTriangles[bridgeTriangleIndex++] = nextRoadBase + (8 - step) * 10 + 9;
												bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 12;
												bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 2;
												bridgeTriangles[bridgeTriangleIndex++] = nextRoadBase + (8 - step) * 10 + 8;
												if (junctionData.m_roads.Length != 1 || step != 5) {
														bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 11;
														bridgeTriangles[bridgeTriangleIndex++] = nextRoadBase + (8 - step) * 10 + 19;
														bridgeTriangles[bridgeTriangleIndex++] = nextRoadBase + (8 - step) * 10 + 9;
														bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 12;
														bridgeTriangles[bridgeTriangleIndex++] = nextRoadBase + (8 - step) * 10 + 8;
														bridgeTriangles[bridgeTriangleIndex++] = nextRoadBase + (8 - step) * 10 + 18;
												}
										}
								}
								prevOuterPoint = outerPoint;
								prevInnerPoint = innerPoint;
						}
						// Four closing vertices across the mouth, both stop points and both
						// corners, forming two planar-UV triangles.
						vertices[vertexIndex] = inner + Vector3.Normalize(corner - inner) * stopOffset + lift;
						normals[vertexIndex] = Vector3.up;
						uvs[vertexIndex] = new Vector2(-10000f, -10000f);
						uvs1[vertexIndex++] = new Vector2(0f, 0f);
						vertices[vertexIndex] = rightInner + Vector3.Normalize(nextCorner - rightInner) * stopOffset + lift;
						normals[vertexIndex] = Vector3.up;
						uvs[vertexIndex] = new Vector2(-10000f, -10000f);
						uvs1[vertexIndex++] = new Vector2(0f, 0f);
						vertices[vertexIndex] = corner + lift;
						normals[vertexIndex] = Vector3.up;
						uvs[vertexIndex] = new Vector2(-10000f, -10000f);
						uvs1[vertexIndex++] = new Vector2(0f, 0f);
						vertices[vertexIndex] = nextCorner + lift;
						normals[vertexIndex] = Vector3.up;
						uvs[vertexIndex] = new Vector2(-10000f, -10000f);
						uvs1[vertexIndex++] = new Vector2(0f, 0f);
						triangles[triangleIndex++] = vertexIndex - 3;
						triangles[triangleIndex++] = vertexIndex - 2;
						triangles[triangleIndex++] = vertexIndex - 4;
						triangles[triangleIndex++] = vertexIndex - 3;
						triangles[triangleIndex++] = vertexIndex - 1;
						triangles[triangleIndex++] = vertexIndex - 2;
						// Reserved slot roadIndex gets nextCorner. From road 2 on, triangle (0,
						// roadIndex−1, roadIndex) fans these slots to fill the centre, so 4 roads
						// give (0,1,2) and (0,2,3).
						vertices[roadIndex] = nextCorner + lift;
						normals[roadIndex] = Vector3.up;
						uvs[roadIndex] = new Vector2(-10000f, -10000f);
						uvs1[roadIndex] = new Vector2(0f, 0f);
						if (roadIndex >= 2) {
								triangles[triangleIndex++] = 0;
								triangles[triangleIndex++] = roadIndex - 1;
								triangles[triangleIndex++] = roadIndex;
								// Matching centre fan in the bridge mesh. bridgeVertexIndex is
								// (roadIndex + 1) × 90 here, so −43 and −44 are offsets 7 and 6 of
								// this road's step-4 column, and −41 and −42 are offsets 9 and 8.
								// Subtracting another 90 reaches the previous road, and 90 ×
								// roadIndex reaches road 0.
								if (isTunnel) {
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 43 - 90 * roadIndex;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 43;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 43 - 90;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 44 - 90 * roadIndex;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 44 - 90;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 44;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 41 - 90 * roadIndex;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 41;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 41 - 90;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 42 - 90 * roadIndex;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 42 - 90;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 42;
								} else if (isBridge) {
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 41 - 90 * roadIndex;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 41;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 41 - 90;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 42 - 90 * roadIndex;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 42 - 90;
										bridgeTriangles[bridgeTriangleIndex++] = bridgeVertexIndex - 42;
								}
						}
						// Shifts state for the next pass: this road's right edge becomes the
						// previous edge, and the next road's values become current, with
						// nextCorner becoming corner.
						prevDir = dir;
						prevOuter = rightOuter;
						prevInner = rightInner;
						prevShoulder = road.m_type.m_shoulder;
						segStart = nextStart;
						segEnd = nextEnd;
						leftSidewalkWidth = nextSidewalkLeft;
						rightSidewalkWidth = nextSidewalkRight;
						dir = nextDir;
						normal = nextNormal;
						outer = nextOuter;
						inner = nextInner;
						corner = nextCorner;
				}
				if (junctionData.m_roads.Length != 0) {
						for (int roadIndex = 0; roadIndex < junctionData.m_roads.Length; roadIndex++) {
								road = junctionData.m_roads[roadIndex].m_road;
								for (int laneIndex = 0; laneIndex < road.m_lanes.Length; laneIndex++) {
										if ((road.m_startJunction == junctionData || road.m_startJunction == junctionData.m_originalJunction) == ((road.m_lanes[laneIndex].m_typeMask & RoadLane.Backward) != 0)) {
												RoadLaneDestination destination = road.m_lanes[laneIndex].m_destinations;
												while (destination != null) {
														if ((destination.m_types & RoadLane.Trams) != 0) {
																// Each tram destination becomes a strip 3 units wide
																// (±1.5 across the tangent) along its Bezier from
																// m_v1 to m_v4. It has a start pair plus 16 pairs at
																// parameters step << 11, from 2048 to 32768. U grows
																// by length divided by 12, and V is 0 on one side
																// and 1 on the other.
																Vector3 lastPos = (Vector3)destination.m_v1;
																Vector3 tangent = (Vector3)(destination.m_v2 - destination.m_v1);
																Vector3 offset = Vector3.Normalize(new Vector3(tangent.z, 0f, -tangent.x)) * 1.5f;
																float trackU = 0f;
																tramVertices[tramVertexIndex] = lastPos - position + lift + offset;
																tramNormals[tramVertexIndex] = Vector3.up;
																tramUvs[tramVertexIndex++] = new Vector2(trackU, 0f);
																tramVertices[tramVertexIndex] = lastPos - position + lift - offset;
																tramNormals[tramVertexIndex] = Vector3.up;
																tramUvs[tramVertexIndex++] = new Vector2(trackU, 1f);
																for (int step = 1; step <= 16; step++) {
																		Vector3 pos = (Vector3)FixedMath.BezierPosition3D(destination.m_v1, destination.m_v2, destination.m_v3, destination.m_v4, step << 11);
																		tangent = (Vector3)FixedMath.BezierTangent3D(destination.m_v1, destination.m_v2, destination.m_v3, destination.m_v4, step << 11);
																		offset = Vector3.Normalize(new Vector3(tangent.z, 0f, -tangent.x)) * 1.5f;
																		trackU += Vector3.Distance(lastPos, pos) * 0.083333336f;
																		lastPos = pos;
																		tramVertices[tramVertexIndex] = pos - position + lift + offset;
																		tramNormals[tramVertexIndex] = Vector3.up;
																		tramUvs[tramVertexIndex++] = new Vector2(trackU, 0f);
																		tramVertices[tramVertexIndex] = pos - position + lift - offset;
																		tramNormals[tramVertexIndex] = Vector3.up;
																		tramUvs[tramVertexIndex++] = new Vector2(trackU, 1f);
																		tramTriangles[tramTriangleIndex++] = tramVertexIndex - 2;
																		tramTriangles[tramTriangleIndex++] = tramVertexIndex - 4;
																		tramTriangles[tramTriangleIndex++] = tramVertexIndex - 3;
																		tramTriangles[tramTriangleIndex++] = tramVertexIndex - 1;
																		tramTriangles[tramTriangleIndex++] = tramVertexIndex - 2;
																		tramTriangles[tramTriangleIndex++] = tramVertexIndex - 3;
																}
														}
														// Trolley wires use the same strip 5.5 above the
														// points, with 4 samples at step << 13 (8192 to
														// 32768), ending at the same parameter as the tram's
														// 16.
														if ((destination.m_types & RoadLane.Trolleys) != 0) {
																Vector3 lastPos = (Vector3)destination.m_v1;
																Vector3 tangent = (Vector3)(destination.m_v2 - destination.m_v1);
																Vector3 offset = Vector3.Normalize(new Vector3(tangent.z, 0f, -tangent.x)) * 1.5f;
																float wireU = 0f;
																trolleyVertices[trolleyVertexIndex] = lastPos - position + wireLift + offset;
																trolleyNormals[trolleyVertexIndex] = Vector3.up;
																trolleyUvs[trolleyVertexIndex++] = new Vector2(wireU, 0f);
																trolleyVertices[trolleyVertexIndex] = lastPos - position + wireLift - offset;
																trolleyNormals[trolleyVertexIndex] = Vector3.up;
																trolleyUvs[trolleyVertexIndex++] = new Vector2(wireU, 1f);
																for (int step = 1; step <= 4; step++) {
																		Vector3 pos = (Vector3)FixedMath.BezierPosition3D(destination.m_v1, destination.m_v2, destination.m_v3, destination.m_v4, step << 13);
																		tangent = (Vector3)FixedMath.BezierTangent3D(destination.m_v1, destination.m_v2, destination.m_v3, destination.m_v4, step << 13);
																		offset = Vector3.Normalize(new Vector3(tangent.z, 0f, -tangent.x)) * 1.5f;
																		wireU += Vector3.Distance(lastPos, pos) * 0.083333336f;
																		lastPos = pos;
																		trolleyVertices[trolleyVertexIndex] = pos - position + wireLift + offset;
																		trolleyNormals[trolleyVertexIndex] = Vector3.up;
																		trolleyUvs[trolleyVertexIndex++] = new Vector2(wireU, 0f);
																		trolleyVertices[trolleyVertexIndex] = pos - position + wireLift - offset;
																		trolleyNormals[trolleyVertexIndex] = Vector3.up;
																		trolleyUvs[trolleyVertexIndex++] = new Vector2(wireU, 1f);
																		trolleyTriangles[trolleyTriangleIndex++] = trolleyVertexIndex - 2;
																		trolleyTriangles[trolleyTriangleIndex++] = trolleyVertexIndex - 4;
																		trolleyTriangles[trolleyTriangleIndex++] = trolleyVertexIndex - 3;
																		trolleyTriangles[trolleyTriangleIndex++] = trolleyVertexIndex - 1;
																		trolleyTriangles[trolleyTriangleIndex++] = trolleyVertexIndex - 2;
																		trolleyTriangles[trolleyTriangleIndex++] = trolleyVertexIndex - 3;
																}
														}
														destination = destination.m_next;
												}
										}
								}
						}
				}
				// Planar UV pass. Every surface vertex still marked with V −10000 gets UVs from
				// its X and Z. minZ and maxZ cover only those vertices, and if there are none the
				// Max keeps the range at 1.
				float minZ = 10000f;
				float maxZ = -10000f;
				for (int i = 0; i < vertexCount; i++) {
						if (uvs[i].y == -10000f) {
								if (vertices[i].z < minZ) {
										minZ = vertices[i].z;
								}
								if (vertices[i].z > maxZ) {
										maxZ = vertices[i].z;
								}
						}
				}
				// The V scale shrinks so that a Z range over 19.5 still fits: range 39 gives
				// 0.5/96, and range 10 gives 1/96. U runs 8 times as fast, and the offset maps
				// minZ to 0.140625, or to −0.078125 for an all-pedestrian junction.
				float scaleV = Mathf.Min(1f, 19.5f / Mathf.Max(maxZ - minZ, 1f)) * 0.010416667f;
				float scaleU = scaleV * 8f;
				float offsetV = ((!pedestrianOnly) ? 0.140625f : (-0.078125f)) - minZ * scaleV;
				for (int i = 0; i < vertexCount; i++) {
						if (uvs[i].y == -10000f) {
								uvs[i].x = vertices[i].x * scaleU;
								uvs[i].y = vertices[i].z * scaleV + offsetV;
						}
				}
				// Same pass for the bridge mesh using 18 and 1/24, with U at twice V and minZ
				// mapped to 0.
				if (isBridge || isTunnel) {
						int count = bridgeVertices.Length;
						minZ = 10000f;
						maxZ = -10000f;
						for (int i = 0; i < count; i++) {
								if (bridgeUvs[i].y == -10000f) {
										if (bridgeVertices[i].z < minZ) {
												minZ = bridgeVertices[i].z;
										}
										if (bridgeVertices[i].z > maxZ) {
												maxZ = bridgeVertices[i].z;
										}
								}
						}
						scaleV = Mathf.Min(1f, 18f / Mathf.Max(maxZ - minZ, 1f)) * 0.041666668f;
						scaleU = scaleV * 2f;
						offsetV = 0f - minZ * scaleV;
						for (int i = 0; i < count; i++) {
								if (bridgeUvs[i].y == -10000f) {
										bridgeUvs[i].x = bridgeVertices[i].x * scaleU;
										bridgeUvs[i].y = bridgeVertices[i].z * scaleV + offsetV;
								}
						}
				}
				// Clear comes before assignment so the old triangle list cannot index past a
				// shorter vertex array, and triangles are set last. Tangents are computed from the
				// CPU arrays before upload, so they must still exist here.
				mesh.Clear();
				mesh.vertices = vertices;
				mesh.normals = normals;
				mesh.tangents = Utilities.CalculateTangents(triangles, vertices, uvs, normals);
				mesh.uv = uvs;
				mesh.uv1 = uvs1;
				mesh.triangles = triangles;
				if (bridgeMesh != null) {
						bridgeMesh.Clear();
						bridgeMesh.vertices = bridgeVertices;
						bridgeMesh.normals = bridgeNormals;
						bridgeMesh.tangents = Utilities.CalculateTangents(bridgeTriangles, bridgeVertices, bridgeUvs, bridgeNormals);
						bridgeMesh.uv = bridgeUvs;
						bridgeMesh.colors = bridgeColors;
						bridgeMesh.triangles = bridgeTriangles;
				}
				if (tramMesh != null) {
						tramMesh.Clear();
						tramMesh.vertices = tramVertices;
						tramMesh.normals = tramNormals;
						tramMesh.tangents = Utilities.CalculateTangents(tramTriangles, tramVertices, tramUvs, tramNormals);
						tramMesh.uv = tramUvs;
						tramMesh.triangles = tramTriangles;
				}
				if (trolleyMesh != null) {
						trolleyMesh.Clear();
						trolleyMesh.vertices = trolleyVertices;
						trolleyMesh.normals = trolleyNormals;
						trolleyMesh.tangents = Utilities.CalculateTangents(trolleyTriangles, trolleyVertices, trolleyUvs, trolleyNormals);
						trolleyMesh.uv = trolleyUvs;
						trolleyMesh.triangles = trolleyTriangles;
				}
				// Refreshes the attached object so new, changed or removed bridge, tram and
				// trolley meshes gain or lose their child objects.
				if (junctionData.m_mapObject != null) {
						JunctionObject junctionObject = (JunctionObject)junctionData.m_mapObject;
						junctionObject.UpdateObjects();
				}
		}

		/// <summary>
		/// Holds one junction's CPU arrays and Unity meshes. Unprefixed arrays feed m_mesh, the
		/// b-arrays m_bMesh, the t-arrays m_tMesh and the o-arrays m_oMesh, and UpdateObjects uses
		/// m_lMesh at level 3. FinalizeMesh may drop the arrays while keeping the meshes.
		/// </summary>
		public class MeshData
		{

				[NonSerialized] public Vector3[] m_vertices;

				[NonSerialized] public Vector3[] m_normals;

				[NonSerialized] public Vector2[] m_uvs;

				[NonSerialized] public Vector2[] m_uvs1;

				[NonSerialized] public int[] m_triangles;

				[NonSerialized] public Vector3[] m_bVertices;

				[NonSerialized] public Vector3[] m_bNormals;

				[NonSerialized] public Vector2[] m_bUvs;

				/// <summary>
				/// Bridge vertex colors: the tunnel ceiling vertices get red 1 and all others get
				/// 0.
				/// </summary>
				[NonSerialized] public Color[] m_bColors;

				[NonSerialized] public int[] m_bTriangles;

				[NonSerialized] public Vector3[] m_tVertices;

				[NonSerialized] public Vector3[] m_tNormals;

				[NonSerialized] public Vector2[] m_tUvs;

				[NonSerialized] public int[] m_tTriangles;

				[NonSerialized] public Vector3[] m_oVertices;

				[NonSerialized] public Vector3[] m_oNormals;

				[NonSerialized] public Vector2[] m_oUvs;

				[NonSerialized] public int[] m_oTriangles;

				[NonSerialized] public Mesh m_mesh;

				[NonSerialized] public Mesh m_lMesh;

				[NonSerialized] public Mesh m_bMesh;

				[NonSerialized] public Mesh m_tMesh;

				[NonSerialized] public Mesh m_oMesh;

				/// <summary>
				/// Releases everything this MeshData owns. Each array is set to null, and each of
				/// the five meshes is destroyed and then set to null, so later null checks see them
				/// as gone.
				/// </summary>
				public void DestroyData()
				{
						m_vertices = null;
						m_normals = null;
						m_uvs = null;
						m_uvs1 = null;
						m_triangles = null;
						m_bVertices = null;
						m_bNormals = null;
						m_bUvs = null;
						m_bColors = null;
						m_bTriangles = null;
						m_tVertices = null;
						m_tNormals = null;
						m_tUvs = null;
						m_tTriangles = null;
						m_oVertices = null;
						m_oNormals = null;
						m_oUvs = null;
						m_oTriangles = null;
						if (m_mesh != null) {
								Destroy(m_mesh);
								m_mesh = null;
						}
						if (m_lMesh != null) {
								Destroy(m_lMesh);
								m_lMesh = null;
						}
						if (m_bMesh != null) {
								Destroy(m_bMesh);
								m_bMesh = null;
						}
						if (m_tMesh != null) {
								Destroy(m_tMesh);
								m_tMesh = null;
						}
						if (m_oMesh != null) {
								Destroy(m_oMesh);
								m_oMesh = null;
						}
				}
		}
}
