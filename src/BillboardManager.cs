/*
 * Draws many prefab copies as impostor quads and swaps in real prefab instances near a given
 * point. Each distinct prefab gets one cell in a square atlas. PrepareRendering renders hidden
 * copies of all prefabs into per-camera and per-light render textures whenever the view direction
 * or the prefab set changes, then passes those textures and the view axes to one shared billboard
 * material. Billboards sit in slot arrays per group, and every add, move or remove bumps the
 * group's m_updated counter. PrepareRealInstances rebuilds dirty group meshes and hands out pooled
 * real instances, and flags Update to instantiate more when a pool runs dry. Initialize must run
 * before AddBillboard, because it creates the tables, camera, parents and material used later.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


public class BillboardManager : MonoBehaviour {
	/// <summary>
	/// One slot in a group's billboard array; m_prefab indexes m_prefabInfo, or is -1 when the slot
	/// is free.
	/// </summary>
	public  struct BillboardInfo {
		public Vector3      m_position;
		public int          m_prefab;
	}

	/// <summary>
	/// m_billboards can hold free slots between live ones; m_billboardCount counts only live slots,
	/// and m_updated is nonzero while the group mesh is out of date.
	/// </summary>
	public  struct GroupInfo {
		public MeshFilter			m_meshFilter;
		public BillboardInfo[]		m_billboards;
		public int					m_billboardCount;
		public int					m_updated;
	}

	/// <summary>
	/// Per-prefab atlas data: uv0..uv3 are the corners of its atlas tile, uv0b..uv3b the matching
	/// quad corner offsets in world units, and m_realInstances is a pool whose first
	/// m_realVisibleCount entries are in use.
	/// </summary>
	public  struct PrefabInfo {
		public GameObject			m_prefab;
		public GameObject			m_instance;
		public Vector3				m_offset;
		public float				m_scale;
		/// <summary>
		/// Horizontal extent max(size.x, size.z) as a fraction of m_scale, so 1 for a prefab at
		/// least as wide as it is tall; it narrows both the atlas tile and the quad.
		/// </summary>
		public float				m_xclip;
		public Vector2				uv0;
		public Vector2				uv1;
		public Vector2				uv2;
		public Vector2				uv3;
		public Vector2				uv0b;
		public Vector2				uv1b;
		public Vector2				uv2b;
		public Vector2				uv3b;
		public Color				color;
		public GameObject			m_realInstanceParent;
		public System.Collections.ArrayList	m_realInstances;
		public int					m_realVisibleCount;
		public bool					m_needNew;
	}

	/// <summary>
	/// Cached atlas textures for one viewing transform, camera or light, plus the orientation,
	/// parameter and prefab count they were rendered with, used to decide when to render again.
	/// </summary>
	public struct TransformInfo {
		public RenderTexture		m_renderTexture;
		public RenderTexture		m_renderTextureNormals;
		public Quaternion			m_lastOrientation;
		public float				m_lastParameter;
		public int					m_lastPrefabCount;
	}

	public Texture2D				m_noiseTexture;
	public bool						m_setShadowCast = false;

	GameObject						m_prefabInstanceParent;
	GameObject						m_groupInstanceParent;
	GameObject						m_realInstanceParent;
	Camera							m_renderCamera;

	PrefabInfo[]					m_prefabInfo;
	/// <summary>
	/// Side length of the square atlas grid: the smallest n with n*n at least the prefab count.
	/// </summary>
	int								m_tiles;
	GroupInfo[]						m_groups;
	Material						m_material;
	Dictionary<GameObject, int>		m_prefabTable;
	Dictionary<Transform, TransformInfo>	m_transformInfo;
    /// <summary>
    /// Set by PrepareRealInstances when some prefab's pool ran out; Update clears it and serves
    /// each flagged prefab.
    /// </summary>
    bool							m_needNew = false;
    Shader							m_texShader;
    Shader							m_normalShader;


	// Public methods

	public void Initialize (int groupCount) {
		// PrepareRealInstances addresses groups 0..63 once prefabs exist, so groupCount must be at
		// least 64 by then.
		m_prefabTable = new Dictionary<GameObject, int>();
		m_transformInfo = new Dictionary<Transform, TransformInfo>();

		GameObject cameraObj = new GameObject("Billboard Camera", typeof(Camera));
		m_renderCamera = cameraObj.camera;
		// Disabled so it renders only on the explicit RenderWithShader calls; the transparent
		// clear leaves empty atlas cells with zero alpha.
		m_renderCamera.enabled = false;
		m_renderCamera.targetTexture = null;
		m_renderCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
		m_renderCamera.clearFlags = CameraClearFlags.SolidColor;
		m_renderCamera.ResetAspect();
		// PreparePrefabInstances puts the grid at depth m_tiles * 0.5 / tan(5°), about 5.7 per
		// tile, so with far at 100 the grid stays inside the frustum up to 17 tiles.
		m_renderCamera.fov = 10f;
		m_renderCamera.near = 1f;
		m_renderCamera.far = 100f;
		// Only the BillboardInternal layer, where the hidden prefab copies live, appears in the
		// atlas renders.
		m_renderCamera.cullingMask = 1 << LayerMask.NameToLayer("BillboardInternal");
		m_renderCamera.renderingPath = RenderingPath.Forward;

		m_prefabInstanceParent = new GameObject("Billboard Prefab Instances");
		m_prefabInstanceParent.layer = LayerMask.NameToLayer("BillboardInternal");
		m_groupInstanceParent = new GameObject("Billboard Group Instances");
		m_groupInstanceParent.layer = LayerMask.NameToLayer("Trees");
		m_realInstanceParent = new GameObject("Billboard Real Instances");
		m_realInstanceParent.layer = LayerMask.NameToLayer("Trees");

		m_texShader = Shader.Find("Hidden/TreeSoftOcclusionTex");
		m_normalShader = Shader.Find("Hidden/TreeSoftOcclusionNormal");
		m_material = new Material(Shader.Find("Hidden/BillboardShader"));
		m_material.SetTexture("_NoiseMap", m_noiseTexture);
		m_groups = new GroupInfo[groupCount];
	}

	void OnDestroy () {
		if (m_transformInfo != null) {
			foreach (TransformInfo info in m_transformInfo.Values) {
				if (info.m_renderTexture != null) {
					Destroy(info.m_renderTexture);
				}
				if (info.m_renderTextureNormals != null) {
					Destroy(info.m_renderTextureNormals);
				}
			}
			m_transformInfo = null;
		}

		if (m_prefabTable != null) {
			m_prefabTable = null;
		}

		if (m_material != null) {
			Destroy(m_material);
			m_material = null;
		}

		if (m_groups != null) {
			foreach (GroupInfo info in m_groups) {
				if (info.m_meshFilter != null) {
					Destroy(info.m_meshFilter.sharedMesh);
					Destroy(info.m_meshFilter.gameObject);
				}
			}
			m_groups = null;
		}
	}

	/// <summary>
	/// Adds one real instance per flagged prefab, so a pool grows by at most one per prefab per
	/// Update; billboards that were skipped get an instance on a later PrepareRealInstances call.
	/// </summary>
	void Update () {
        if (m_needNew) {
            m_needNew = false;
            if (m_prefabInfo != null) {
                for (int i = 0; i < m_prefabInfo.Length; i++) {
                    if (m_prefabInfo[i].m_needNew) {
                        m_prefabInfo[i].m_needNew = false;
                        GameObject instance = (GameObject)Instantiate(m_prefabInfo[i].m_prefab);
                        // PrepareRealInstances sets the local position when it hands the instance
                        // out.
                        instance.transform.parent = m_prefabInfo[i].m_realInstanceParent.transform;
                        instance.layer = m_prefabInfo[i].m_realInstanceParent.layer;
                        instance.transform.localRotation = Quaternion.identity;
                        instance.transform.localScale = Vector3.one;
                        m_prefabInfo[i].m_realInstances.Add(instance);
                    }
                }
            }
        }
	}

	/// <summary>
	/// Appends prefab to a copy of m_prefabInfo one entry longer, so its id is the old length. It
	/// then recomputes the grid size and every prefab's tile, quad and color, since a new grid size
	/// moves every tile.
	/// </summary>
	int AddPrefab (GameObject prefab) {
		PrefabInfo[] newPrefabInfo = new PrefabInfo[m_prefabInfo != null ? m_prefabInfo.Length + 1 : 1];
		if (m_prefabInfo != null) {
			for (int i = 0; i < m_prefabInfo.Length; i++) {
				newPrefabInfo[i] = m_prefabInfo[i];
			}
		}
		newPrefabInfo[newPrefabInfo.Length - 1].m_prefab = prefab;
		m_prefabInfo = newPrefabInfo;

		GameObject newRealInstanceParent = new GameObject();
		newRealInstanceParent.transform.parent = m_realInstanceParent.transform;
		newRealInstanceParent.layer = LayerMask.NameToLayer("Trees");
		newPrefabInfo[newPrefabInfo.Length - 1].m_realInstanceParent = newRealInstanceParent;
		newPrefabInfo[newPrefabInfo.Length - 1].m_realInstances = new System.Collections.ArrayList(16);

		// This hidden copy is what gets drawn into the atlases; only its root object is put on the
		// BillboardInternal layer.
		GameObject instance = (GameObject)Instantiate(prefab);
		instance.transform.parent = m_prefabInstanceParent.transform;
		instance.layer = m_prefabInstanceParent.layer;
		instance.transform.localPosition = Vector3.zero;
		instance.transform.localRotation = Quaternion.identity;
		instance.transform.localScale = Vector3.one;
		newPrefabInfo[newPrefabInfo.Length - 1].m_instance = instance;

		// Recalculate billboard layout
		int oldTiles = m_tiles;
		// Example: with 5 prefabs the loop stops at 3, since 2*2=4 is below 5 and 3*3=9 is not,
		// giving a 3x3 atlas with 4 empty cells.
		m_tiles = 1;
		while (m_tiles * m_tiles < newPrefabInfo.Length) {
			m_tiles++;
		}
		for (int i = 0; i < m_prefabInfo.Length; i++) {
			Vector3 size = m_prefabInfo[i].m_prefab.renderer.bounds.size;
			// Only the vertical distance from pivot to bounds center is kept; x and z are zeroed,
			// so the red and blue channels of color are always 0.5.
			m_prefabInfo[i].m_offset = m_prefabInfo[i].m_prefab.renderer.bounds.center - m_prefabInfo[i].m_prefab.transform.position;
			m_prefabInfo[i].m_offset.x = 0f;
			m_prefabInfo[i].m_offset.z = 0f;
			// m_scale is the largest bounds dimension; PreparePrefabInstances shrinks the hidden
			// copy by 1/m_scale so it fits one atlas cell of size 1.
			m_prefabInfo[i].m_scale = Mathf.Max(Mathf.Max(size.x, size.y), size.z);
			m_prefabInfo[i].m_xclip = Mathf.Max(size.x, size.z) / m_prefabInfo[i].m_scale;

			float uvMinX, uvMaxX, uvMinY, uvMaxY;
			float uvMinXW, uvMaxXW, uvMinYW, uvMaxYW;
			
			// Column is i % m_tiles and row is i / m_tiles, counted from the bottom. Example with
			// 3 tiles, i = 4 and xclip 0.5: uvMinX = (1 + 0.5 - 0.25) / 3 ≈ 0.417, uvMaxX ≈ 0.583,
			// uvMinY = 1/3, uvMaxY = 2/3, the middle half of the centre cell.
			uvMinX = (float)(i % m_tiles + 0.5f - m_prefabInfo[i].m_xclip * 0.5f) / m_tiles;
			uvMaxX = uvMinX + m_prefabInfo[i].m_xclip / m_tiles;
			uvMinY = (float)(i / m_tiles) / m_tiles;
			uvMaxY = uvMinY + 1f / m_tiles;
			m_prefabInfo[i].uv0 = new Vector2(uvMinX, uvMinY);
			m_prefabInfo[i].uv1 = new Vector2(uvMaxX, uvMinY);
			m_prefabInfo[i].uv2 = new Vector2(uvMinX, uvMaxY);
			m_prefabInfo[i].uv3 = new Vector2(uvMaxX, uvMaxY);
			// Quad corners are centered on the billboard: width m_scale * m_xclip, which equals
			// max(size.x, size.z), and height m_scale.
			uvMinXW = -0.5f * m_prefabInfo[i].m_scale * m_prefabInfo[i].m_xclip;
			uvMaxXW = 0.5f * m_prefabInfo[i].m_scale * m_prefabInfo[i].m_xclip;
			uvMinYW = -0.5f * m_prefabInfo[i].m_scale;
			uvMaxYW = 0.5f * m_prefabInfo[i].m_scale;
			m_prefabInfo[i].uv0b = new Vector2(uvMinXW, uvMinYW);
			m_prefabInfo[i].uv1b = new Vector2(uvMaxXW, uvMinYW);
			m_prefabInfo[i].uv2b = new Vector2(uvMinXW, uvMaxYW);
			m_prefabInfo[i].uv3b = new Vector2(uvMaxXW, uvMaxYW);
	
			// offset.y / m_scale lies in -0.5..0.5 when the pivot is inside the vertical bounds,
			// so adding 0.5 fits it into a 0..1 color channel.
			m_prefabInfo[i].color = new Color(0.5f + m_prefabInfo[i].m_offset.x / m_prefabInfo[i].m_scale,
											  0.5f + m_prefabInfo[i].m_offset.y / m_prefabInfo[i].m_scale,
											  0.5f + m_prefabInfo[i].m_offset.z / m_prefabInfo[i].m_scale,
											  0f);
		}

		// Invalidate all group meshes if tile size changed
		if (oldTiles != m_tiles && m_groups != null) {
			// PrepareRealInstances rebuilds each group whose m_updated is nonzero on its next
			// call.
			for (int i = 0; i < m_groups.Length; i++) {
				m_groups[i].m_updated++;
			}
		}

		return newPrefabInfo.Length - 1;
	}

	/// <summary>
	/// Registers the prefab on first use, then returns the slot index, which is the id
	/// UpdateBillboard and RemoveBillboard expect for the same group.
	/// </summary>
	public int AddBillboard (int group, GameObject prefab, Vector3 position) {
		int prefabId;
		if (!m_prefabTable.TryGetValue(prefab, out prefabId)) {
			prefabId = AddPrefab(prefab);
			m_prefabTable.Add(prefab, prefabId);
		}

		return AddBillboardImpl(ref m_groups[group], prefabId, position);
	}

	public void UpdateBillboard (int group, int id, Vector3 position) {
		// The mesh only changes on the next PrepareRealInstances call.
		UpdateBillboardImpl(ref m_groups[group], id, position);
	}

	public void RemoveBillboard (int group, int id) {
		// id must be a live slot of that group, because the live count is decremented without a
		// check.
		RemoveBillboardImpl(ref m_groups[group], id);
	}

	/// <summary>
	/// Gives pooled real instances to live billboards within 200 units of position, parks the rest,
	/// and rebuilds dirty group meshes. By this lookup, groups form an 8x8 grid of 512-unit cells
	/// indexed z*8 + x, with cell 0 starting at -4096 on each axis.
	/// </summary>
	public void PrepareRealInstances (Vector3 position) {
		if (m_prefabInfo != null && m_groups != null) {
			// Hide all real instances
			for (int i = 0; i < m_prefabInfo.Length; i++) {
				m_prefabInfo[i].m_realVisibleCount = 0;
			}

			// Find group candidates
			int x0 = Mathf.Max(0, (int)((position.x + 0x1000 - 200f) / 0x200));
			// Cells touching the 200-unit radius, clamped to 0..7. Example: position.x = -3000
			// gives (1096 - 200) / 512 = 1.75 → 1 and (1096 + 200) / 512 ≈ 2.53 → 2, so columns 1
			// and 2 are scanned.
			int x1 = Mathf.Min(7, (int)((position.x + 0x1000 + 200f) / 0x200));
			int z0 = Mathf.Max(0, (int)((position.z + 0x1000 - 200f) / 0x200));
			int z1 = Mathf.Min(7, (int)((position.z + 0x1000 + 200f) / 0x200));
			for (int z = z0; z <= z1; z++) {
				for (int x = x0; x <= x1; x++) {
					int group = (z * 8 + x);
					BillboardInfo[] billboards = m_groups[group].m_billboards;
					if (billboards != null) {
						for (int i = 0; i < billboards.Length; i++) {
							int prefab = billboards[i].m_prefab;
							// Free slots and billboards beyond 200 units, compared as squared
							// distances, get no real instance.
							if (prefab == -1 || Vector3.SqrMagnitude(billboards[i].m_position - position) > 200f * 200f) {
								continue;
							}
							System.Collections.ArrayList realInstances = m_prefabInfo[prefab].m_realInstances;
							// With the pool used up, this billboard goes without a real instance
							// this call, and the prefab is flagged so Update creates one more.
							if (m_prefabInfo[prefab].m_realVisibleCount == realInstances.Count) {
                                m_prefabInfo[prefab].m_needNew = true;
                                m_needNew = true;
								continue;
							}
							// Entries 0..m_realVisibleCount-1 are in use; the post-increment
							// claims the next one.
							GameObject instance = (GameObject)realInstances[m_prefabInfo[prefab].m_realVisibleCount++];
							instance.transform.localPosition = billboards[i].m_position;
						}
					}
				}
			}

			// Move unused real instances out of sight
			for (int i = 0; i < m_prefabInfo.Length; i++) {
				System.Collections.ArrayList realInstances = m_prefabInfo[i].m_realInstances;
				for (int j = m_prefabInfo[i].m_realVisibleCount; j < realInstances.Count; j++) {
					GameObject instance = (GameObject)realInstances[j];
					// Every unused pool entry is repositioned on each call, not deactivated.
					instance.transform.localPosition = new Vector3(100000f, 100000f, 100000f);
				}
			}

			// Rebuild changed group meshes
			for (int i = 0; i < m_groups.Length; i++) {
				// Rebuilding here folds any number of adds, moves, removals and grid changes into
				// one mesh rebuild per group.
				if (m_groups[i].m_updated != 0) {
					UpdateGroupMesh(ref m_groups[i]);
				}
			}
		}
	}

	/// <summary>
	/// Keeps atlas textures current for the camera and the light and feeds them, with each
	/// transform's right, up and forward axes, to the shared material. Textures are kept per
	/// transform in m_transformInfo, so each camera reuses its own. Since one material serves all
	/// groups, the latest call's values are the ones drawn.
	/// </summary>
	public void PrepareRendering (Transform camera, Transform lightSource, float parameter, float shadowDistance) {
		if (m_renderCamera == null) {
			return;
		}

		// Prepare globals
		Shader.SetGlobalVector("_TreeSoftOcclusionCameraPosition", Vector3.zero);

		// Get prefab count so we can determine whether to refresh textures
		int prefabCount = m_prefabInfo != null ? m_prefabInfo.Length : 0;

		if (camera != null) {
			bool changeRT = false;
			TransformInfo info;
			// On a miss TryGetValue leaves info at its default, and the else branch fills in new
			// textures.
			if (m_transformInfo.TryGetValue(camera, out info)) {
				// Camera position is not compared, so moving without rotating reuses the existing
				// atlas.
				if (Quaternion.Angle(info.m_lastOrientation, camera.rotation) > 0.1f ||
					Mathf.Abs(info.m_lastParameter - parameter) > 0.01f ||
					info.m_lastPrefabCount != prefabCount) {
					changeRT = true;
				}
			} else {
				info.m_renderTexture = new RenderTexture(512, 512, 24, RenderTextureFormat.ARGB32);
				info.m_renderTexture.filterMode = FilterMode.Bilinear;
				info.m_renderTextureNormals = new RenderTexture(512, 512, 24, RenderTextureFormat.ARGB32);
				info.m_renderTextureNormals.filterMode = FilterMode.Bilinear;
				changeRT = true;
			}
			// IsCreated is false when a render texture's contents were lost or never created,
			// which forces a render even if nothing else changed.
			if (changeRT || !info.m_renderTexture.IsCreated() || !info.m_renderTextureNormals.IsCreated()) {
				// Save camera stuff
				info.m_lastOrientation = camera.rotation;
				info.m_lastParameter = parameter;
				info.m_lastPrefabCount = prefabCount;
				// TransformInfo is a struct, so the updated copy must be written back into the
				// dictionary.
				m_transformInfo[camera] = info;

				// Pre-render impostors
				PreparePrefabInstances(camera.rotation);
				// The same posed copies are drawn twice with replacement shaders matched on the
				// RenderType tag: color into one texture, normals into the other.
				m_renderCamera.targetTexture = info.m_renderTexture;
				m_renderCamera.RenderWithShader(m_texShader, "RenderType");
				m_renderCamera.targetTexture = info.m_renderTextureNormals;
				m_renderCamera.RenderWithShader(m_normalShader, "RenderType");
			}

			// Prepare material
			Vector3 dirX = camera.rotation * Vector3.right;
			Vector3 dirY = camera.rotation * Vector3.up;
			Vector3 dirZ = camera.rotation * Vector3.forward;
			m_material.mainTexture = info.m_renderTexture;
			m_material.SetTexture("_MainTexNormal", info.m_renderTextureNormals);
			m_material.SetVector("_xVector", dirX);
			m_material.SetVector("_yVector", dirY);
			m_material.SetVector("_zVector", dirZ);
		}

		if (lightSource != null) {
			bool changeRT = false;
			TransformInfo info;
			// Light atlases ignore parameter and have no normals texture.
			if (m_transformInfo.TryGetValue(lightSource, out info)) {
				if (Quaternion.Angle(info.m_lastOrientation, lightSource.rotation) > 0.1f ||
					info.m_lastPrefabCount != prefabCount) {
					changeRT = true;
				}
			} else {
				info.m_renderTexture = new RenderTexture(512, 512, 24, RenderTextureFormat.ARGB32);
				info.m_renderTexture.filterMode = FilterMode.Bilinear;
				changeRT = true;
			}
			if (changeRT || !info.m_renderTexture.IsCreated()) {
				// Save camera stuff
				info.m_lastOrientation = lightSource.rotation;
				info.m_lastParameter = parameter;
				info.m_lastPrefabCount = prefabCount;
				m_transformInfo[lightSource] = info;

				// Pre-render impostors
				PreparePrefabInstances(lightSource.rotation);
				m_renderCamera.targetTexture = info.m_renderTexture;
				m_renderCamera.RenderWithShader(m_texShader, "RenderType");
			}

			// Prepare material
			Vector3 dirX = lightSource.rotation * Vector3.right;
			Vector3 dirY = lightSource.rotation * Vector3.up;
			Vector3 dirZ = lightSource.rotation * Vector3.forward;
			m_material.SetTexture("_MainTexShadow", info.m_renderTexture);
			m_material.SetVector("_xVectorShadow", dirX);
			m_material.SetVector("_yVectorShadow", dirY);
			m_material.SetVector("_zVectorShadow", dirZ);
		}

		// Set shadow casting
		if (m_setShadowCast && camera != null) {
			// Each group casts shadows only while the camera is within shadowDistance of its
			// bounds, compared as squared distances; m_groups must already exist.
			for (int i = 0; i < m_groups.Length; i++) {
				if (m_groups[i].m_meshFilter != null) {
					Renderer renderer = m_groups[i].m_meshFilter.renderer;
					float distance = renderer.bounds.SqrDistance(camera.position);
					renderer.castShadows = distance < shadowDistance * shadowDistance;
				}
			}
		}

		// Restore global shader parameters
		if (camera != null) {
			// Set only after the atlas renders, so those renders see the zero assigned at the
			// start.
			Shader.SetGlobalVector("_TreeSoftOcclusionCameraPosition", camera.position);
		}
	}


	// Internal methods

	int AddBillboardImpl (ref GroupInfo group, int prefab, Vector3 position) {
		// Slot choice: a full array grows to twice its length, at least 32, and the first new slot
		// is used; otherwise slot m_billboardCount is used if free, else the first free slot from
		// the start. Example: 32 live in 32 slots grows the array to 64 and uses slot 32.
		int oldLength = group.m_billboards != null ? group.m_billboards.Length : 0;
		int newIndex = group.m_billboardCount;

		if (oldLength == group.m_billboardCount) {
			// Grow array
			BillboardInfo[] newBillboards = new BillboardInfo[Mathf.Max(32, oldLength << 1)];
			for (int i = 0; i < oldLength; i++) {
				newBillboards[i] = group.m_billboards[i];
			}
			// New slots are marked -1 because the default 0 would read as prefab 0.
			for (int i = oldLength; i < newBillboards.Length; i++) {
				newBillboards[i].m_prefab = -1;
			}
			group.m_billboards = newBillboards;
		} else if (group.m_billboards[newIndex].m_prefab != -1) {
			// Back-track removed billboards
			for (int i = 0; i < oldLength; i++) {
				if (group.m_billboards[i].m_prefab == -1) {
					newIndex = i;
					break;
				}
			}
		}

		// Created on the group's first billboard and kept if the group later empties;
		// UpdateGroupMesh then writes an empty mesh.
		if (group.m_meshFilter == null) {
			GameObject instance = new GameObject("Group");
			instance.transform.parent = m_groupInstanceParent.transform;
			instance.layer = m_groupInstanceParent.layer;
			MeshFilter meshFilter = instance.AddComponent<MeshFilter>();
			meshFilter.sharedMesh = new Mesh();
			MeshRenderer meshRenderer = instance.AddComponent<MeshRenderer>();
			meshRenderer.sharedMaterial = m_material;
			group.m_meshFilter = meshFilter;
		}

		BillboardInfo info;
		info.m_position = position;
		info.m_prefab = prefab;
		group.m_billboards[newIndex] = info;

		group.m_billboardCount++;
		// m_updated only needs to be nonzero; UpdateGroupMesh resets it to 0.
		group.m_updated++;
		return newIndex;
	}

	void UpdateBillboardImpl (ref GroupInfo group, int id, Vector3 position) {
		group.m_billboards[id].m_position = position;
		group.m_updated++;
	}

	void RemoveBillboardImpl (ref GroupInfo group, int id) {
		group.m_billboards[id].m_prefab = -1;
		group.m_billboardCount--;
		group.m_updated++;
	}

	void UpdateGroupMesh (ref GroupInfo group) {
		// Rebuilds the mesh with four vertices and two triangles per live billboard, in slot
		// order. Each vertex holds the corner offset added to the position's x and y and in the
		// second UV set, the atlas corner in the first UV set, and the prefab color with alpha 0
		// on the bottom corners and 1 on the top ones.
		if (group.m_meshFilter != null) {
			int count = group.m_billboardCount * 4;
			int indexCount = group.m_billboardCount * 6;
			Vector3[] positions = new Vector3[count];
			Vector2[] coords1 = new Vector2[count];
			Vector2[] coords2 = new Vector2[count];
			Color[] colors = new Color[count];
			int[] indices = new int[indexCount];

			count = 0;
			indexCount = 0;
			int index = 0, length = group.m_billboards != null ? group.m_billboards.Length : 0;
			for (int i = 0; i < group.m_billboardCount; i++) {
				// index keeps its place across iterations, so the array is walked only once while
				// free slots are skipped.
				while (index < length) {
					if (group.m_billboards[index].m_prefab != -1) {
						break;
					}
					index++;
				}
				// Stops if the array ends before m_billboardCount live slots are found.
				if (index >= length) {
					break;
				}
				BillboardInfo b = group.m_billboards[index];

				Vector3 pos = b.m_position;
				positions[count] = pos + new Vector3(m_prefabInfo[b.m_prefab].uv0b.x, m_prefabInfo[b.m_prefab].uv0b.y, 0f);
				coords1[count] = m_prefabInfo[b.m_prefab].uv0;
				coords2[count] = m_prefabInfo[b.m_prefab].uv0b;
				colors[count] = m_prefabInfo[b.m_prefab].color;
				colors[count].a = 0f;
				count++;

				positions[count] = pos + new Vector3(m_prefabInfo[b.m_prefab].uv1b.x, m_prefabInfo[b.m_prefab].uv1b.y, 0f);
				coords1[count] = m_prefabInfo[b.m_prefab].uv1;
				coords2[count] = m_prefabInfo[b.m_prefab].uv1b;
				colors[count] = m_prefabInfo[b.m_prefab].color;
				colors[count].a = 0f;
				count++;

				positions[count] = pos + new Vector3(m_prefabInfo[b.m_prefab].uv2b.x, m_prefabInfo[b.m_prefab].uv2b.y, 0f);
				coords1[count] = m_prefabInfo[b.m_prefab].uv2;
				coords2[count] = m_prefabInfo[b.m_prefab].uv2b;
				colors[count] = m_prefabInfo[b.m_prefab].color;
				colors[count].a = 1f;
				count++;

				positions[count] = pos + new Vector3(m_prefabInfo[b.m_prefab].uv3b.x, m_prefabInfo[b.m_prefab].uv3b.y, 0f);
				coords1[count] = m_prefabInfo[b.m_prefab].uv3;
				coords2[count] = m_prefabInfo[b.m_prefab].uv3b;
				colors[count] = m_prefabInfo[b.m_prefab].color;
				colors[count].a = 1f;
				count++;

				// Triangles (0,1,2) and (2,1,3), with corners ordered bottom-left, bottom-right,
				// top-left, top-right.
				indices[indexCount++] = count - 4;
				indices[indexCount++] = count - 3;
				indices[indexCount++] = count - 2;
				indices[indexCount++] = count - 2;
				indices[indexCount++] = count - 3;
				indices[indexCount++] = count - 1;

				index++;
			}

			Mesh mesh = group.m_meshFilter.sharedMesh;
			// Clearing first keeps old triangles from pointing past a shorter new vertex array.
			mesh.Clear();
			mesh.vertices = positions;
			mesh.uv = coords1;
			mesh.uv1 = coords2;
			mesh.colors = colors;
			mesh.triangles = indices;
		}

		// Reset even without a mesh filter, so the group is not rebuilt again on every call.
		group.m_updated = 0;
	}

	/// <summary>
	/// Poses each hidden copy in its own atlas cell in front of the render camera, turned to
	/// rotation. Cell centers are one unit apart, and at depth m_tiles * 0.5 / tan(fov/2) the view
	/// spans m_tiles units vertically. Example with 3 tiles: centers at -1, 0 and 1, depth about
	/// 17.1.
	/// </summary>
	void PreparePrefabInstances (Quaternion rotation) {
		m_renderCamera.transform.localRotation = rotation;
		float tanFOV = Mathf.Tan(m_renderCamera.fov * Mathf.Deg2Rad * 0.5f);
		if (m_prefabInfo != null) {
			for (int i = 0; i < m_prefabInfo.Length; i++) {
				Transform transform = m_prefabInfo[i].m_instance.transform;
				Vector3 expected = new Vector3(0.5f - m_tiles * 0.5f + i % m_tiles,
											   0.5f - m_tiles * 0.5f + i / m_tiles,
											   m_tiles * 0.5f / tanFOV);
				// Subtracting m_offset / m_scale lowers the copy so its bounds center, not its
				// pivot, lands on the cell center; scaling by 1/m_scale makes its largest
				// dimension one unit.
				transform.localPosition = m_renderCamera.transform.TransformPoint(expected) - m_prefabInfo[i].m_offset / m_prefabInfo[i].m_scale;
				transform.localRotation = Quaternion.identity;
				transform.localScale = Vector3.one / m_prefabInfo[i].m_scale;
			}
		}
	}
}
