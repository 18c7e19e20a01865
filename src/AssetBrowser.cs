/*
 * Shows a dockable panel that lists items from a set of data stores and renders a 3D preview of
 * the selected item into a render texture. Callers add, replace or remove stores, and that turns
 * the component on or off. OnToolGUI draws the panel and calls CreateGUIContents when a filter or
 * the search text changes. CreateGUIContents rebuilds m_info, whose order matches m_guiContent, so
 * m_selected indexes both. GetPreview uses a hidden scene that OnEnable builds and OnDisable
 * destroys, and it rebuilds the preview object only when the selection changes. Update animates
 * the panel rect and the preview rotation.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System;
using UnityEngine;

[SettingsTarget]
public class AssetBrowser : ToolBase
{
	/// <summary>
	/// Identifies one list entry by its data store and its index in that store. Equality and
	/// hashing ignore the GUIContent, so entries for the same item compare equal even when they are
	/// separate objects.
	/// </summary>
	[Serializable]
	public class ContentInfo
	{
		/// <summary>
		/// Label, icon and tooltip shown in the grid. Its text is also what the search, the sort
		/// and SetSelected work on.
		/// </summary>
		public GUIContent m_guiContent;

		/// <summary>
		/// Must be non-null, because GetHashCode and ToString dereference it.
		/// </summary>
		public DataStore m_dataStore;

		/// <summary>
		/// Position in the store's own array, or the argument passed to GetItem. It is not a
		/// position in m_info.
		/// </summary>
		public int m_index;

		public ContentInfo(GUIContent gc, DataStore ds, int index)
		{
			m_dataStore = ds;
			m_index = index;
			m_guiContent = gc;
		}

		/// <summary>
		/// The `as` cast makes objects of other types unequal. The (object) cast compares against
		/// null without re-entering the overloaded == operator.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}
			ContentInfo contentInfo = obj as ContentInfo;
			if ((object)contentInfo == null)
			{
				return false;
			}
			return m_dataStore == contentInfo.m_dataStore && m_index == contentInfo.m_index;
		}

		/// <summary>
		/// Typed overload with the same store-and-index test, which skips the runtime cast.
		/// </summary>
		public bool Equals(ContentInfo p)
		{
			if ((object)p == null)
			{
				return false;
			}
			return m_dataStore == p.m_dataStore && m_index == p.m_index;
		}

		/// <summary>
		/// XORs the two hashes. This stays consistent with Equals because both use the same two
		/// fields.
		/// </summary>
		public override int GetHashCode()
		{
			return m_dataStore.GetHashCode() ^ m_index.GetHashCode();
		}

		public override string ToString()
		{
			// Yields the object type name followed by the store name and index, for example "...
			// MyStore:3".
			return base.ToString() + " " + m_dataStore.m_dataStoreName + ":" + m_index;
		}

		/// <summary>
		/// Two nulls are equal and null against non-null is not. Otherwise Equals(ContentInfo)
		/// decides, and it also handles a null right side.
		/// </summary>
		public static bool operator ==(ContentInfo left, ContentInfo right)
		{
			if ((object)left == null)
			{
				if ((object)right == null)
				{
					return true;
				}
				return false;
			}
			return left.Equals(right);
		}

		/// <summary>
		/// Mirror of == built on the same null rules.
		/// </summary>
		public static bool operator !=(ContentInfo left, ContentInfo right)
		{
			if ((object)left == null)
			{
				if ((object)right != null)
				{
					return true;
				}
				return false;
			}
			return !left.Equals(right);
		}
	}

	/// <summary>
	/// Prefab that OnEnable instantiates as the backdrop. Texture previews are drawn directly on
	/// it.
	/// </summary>
	public GameObject m_previewPlane;

	public GUISkin m_editorGUISkin;

	/// <summary>
	/// Persisted through the Setting attribute and toggled by clicking the title bar. OnToolGUI
	/// picks the target rect from it.
	/// </summary>
	[Setting()]
	private bool m_minimized;

	/// <summary>
	/// Animated panel rect. OnToolGUI sets its target, and Update moves the value toward it with
	/// LerpRect. It starts at the minimized horizontal position.
	/// </summary>
	private AnimatableValue<Rect> m_rect = new AnimatableValue<Rect>(new Rect(0f, Screen.height - GUIResources.minimizedHeight, Screen.width - GUIResources.toolBarWidth, GUIResources.assetBrowserHeight), COMath.LerpRect);

	/// <summary>
	/// Add never checks for duplicates, and Remove removes only the first match.
	/// </summary>
	private List<DataStore> m_datastores = new List<DataStore>();

	/// <summary>
	/// Chooses the bottom strip (true) or the right-hand column (false). It is persisted.
	/// </summary>
	[Setting()]
	private bool m_horizontalLayout = true;

	/// <summary>
	/// Index into both m_info and m_guiContent. It is reset to 0 whenever the store list changes.
	/// </summary>
	private int m_selected;

	private RenderTexture m_previewTexture;

	/// <summary>
	/// Angle in degrees, applied as a yaw about the preview bounds centre.
	/// </summary>
	private float m_previewRotation;

	private Transform m_sceneContainer;

	private GameObject m_previewPlaneObject;

	private GameObject m_previewObject;

	private Camera m_camera;

	private Light m_light;

	/// <summary>
	/// Direction that is scaled by the largest bounds extent to place the camera. Each asset kind
	/// sets its own value.
	/// </summary>
	private Vector3 m_cameraDirDist = Vector3.one;

	/// <summary>
	/// Placeables appear in the list only when their game object is an instance of this type.
	/// </summary>
	public Type m_placeableType = typeof(PlaceableObject);

	/// <summary>
	/// Index into m_typeStrings, which holds localized labels, and m_typeTypes, which holds raw
	/// type keys. Slot 0 means any type and has an empty key.
	/// </summary>
	private int m_typeFilter;

	private string[] m_typeStrings;

	private string[] m_typeTypes;

	/// <summary>
	/// An empty value matches every type.
	/// </summary>
	private string m_selectedType = string.Empty;

	/// <summary>
	/// Same layout as the type filter. Categories come only from building placeables that have an
	/// area type.
	/// </summary>
	private int m_categoryFilter;

	private string[] m_categoryStrings;

	private string[] m_categoryTypes;

	private string m_selectedCategory = string.Empty;

	/// <summary>
	/// Used as a case-insensitive regex pattern. An empty pattern matches every label.
	/// </summary>
	private string m_searchString = string.Empty;

	private Vector2 m_scrollPos = Vector2.zero;

	/// <summary>
	/// Shared owner object passed to DropDownMenu.Show, with id 0 for the type menu and 1 for the
	/// category menu.
	/// </summary>
	private object m_dropdownDummy;

	/// <summary>
	/// Null means the list still has to be built. OnToolGUI checks for this every pass.
	/// </summary>
	private GUIContent[] m_guiContent;

	/// <summary>
	/// Entries left after the type, category and search filters, sorted by label.
	/// </summary>
	private List<ContentInfo> m_info = new List<ContentInfo>();

	/// <summary>
	/// The selection that was last built into the preview scene. Setting it to null forces
	/// GetPreview to rebuild.
	/// </summary>
	private ContentInfo m_previousCI;

	/// <summary>
	/// Cached Fog component from the object tagged "Weather". It is switched off only while the
	/// preview camera renders.
	/// </summary>
	private Fog m_fog;
	
	/// <summary>
	/// Disabling the component at the end keeps OnEnable from building the preview scene until a
	/// data store is added.
	/// </summary>
	protected override void Awake()
	{
		GlobalSettings.Register<AssetBrowser>(this, SettingFlags.Instance);
		m_dropdownDummy = new object();
		m_rect.speed = 0.5f;
		base.Awake();
		base.enabled = false;
	}

	private void OnDestroy()
	{
		GlobalSettings.Unregister<AssetBrowser>(this);
	}

	/// <summary>
	/// Builds an isolated scene of a plane, a camera and a light under one container. The camera
	/// renders only the "Preview" layer, into m_previewTexture. The container is left inactive so
	/// the scene is hidden outside GetPreview.
	/// </summary>
	private void OnEnable()
	{
		m_previewTexture = new RenderTexture(512, 512, 24, RenderTextureFormat.ARGB32);
		m_sceneContainer = new GameObject("PreviewScene").transform;
		m_previewPlaneObject = (GameObject)UnityEngine.Object.Instantiate(m_previewPlane, Vector3.zero, Quaternion.identity);
		m_previewPlaneObject.layer = LayerMask.NameToLayer("Preview");
		m_camera = new GameObject("PreviewCamera", typeof(Camera)).camera;
		m_light = new GameObject("PreviewLight", typeof(Light)).light;
		m_previewPlaneObject.transform.parent = m_sceneContainer;
		m_camera.transform.parent = m_sceneContainer;
		m_light.transform.parent = m_sceneContainer;
		// Disabled so the camera renders only when GetPreview calls Render.
		m_camera.enabled = false;
		m_camera.targetTexture = m_previewTexture;
		m_camera.backgroundColor = new Color(0f, 0f, 0f, 1f);
		m_camera.clearFlags = CameraClearFlags.Color;
		m_camera.ResetAspect();
		m_camera.cullingMask = 1 << LayerMask.NameToLayer("Preview");
		m_light.shadows = LightShadows.Soft;
		m_sceneContainer.gameObject.SetActiveRecursively(false);
	}

	/// <summary>
	/// Each object is null-checked before it is destroyed. The preview object is a child of the
	/// container, so it goes with the container. Clearing m_previousCI forces a rebuild after the
	/// component is enabled again.
	/// </summary>
	private void OnDisable()
	{
		if (m_previewPlaneObject != null)
		{
			UnityEngine.Object.DestroyImmediate(m_previewPlaneObject);
		}
		if (m_light != null)
		{
			UnityEngine.Object.DestroyImmediate(m_light.gameObject);
		}
		if (m_camera != null)
		{
			UnityEngine.Object.DestroyImmediate(m_camera.gameObject);
		}
		if (m_sceneContainer != null)
		{
			UnityEngine.Object.DestroyImmediate(m_sceneContainer.gameObject);
		}
		UnityEngine.Object.DestroyImmediate(m_previewTexture);
		m_previousCI = null;
	}

	/// <summary>
	/// Leaves exactly this one store and keeps the component enabled.
	/// </summary>
	public void ReplaceDataStore(DataStore ds)
	{
		m_selected = 0;
		m_datastores.Clear();
		AddDataStore(ds);
	}

	public void ReplaceDataStores(DataStore[] dss)
	{
		m_selected = 0;
		m_datastores.Clear();
		AddDataStores(dss);
	}

	/// <summary>
	/// Disabling runs OnDisable, which tears down the preview scene.
	/// </summary>
	public void ClearDataStores()
	{
		m_selected = 0;
		m_datastores.Clear();
		base.enabled = false;
	}

	/// <summary>
	/// When the last store is removed, the component disables itself.
	/// </summary>
	public void RemoveDataStore(DataStore ds)
	{
		m_selected = 0;
		m_datastores.Remove(ds);
		if (m_datastores.Count == 0)
		{
			base.enabled = false;
		}
	}

	/// <summary>
	/// Enabling a disabled component runs OnEnable and rebuilds the preview scene.
	/// </summary>
	public void AddDataStore(DataStore ds)
	{
		m_selected = 0;
		m_datastores.Add(ds);
		base.enabled = true;
	}
	
	public void RemoveDataStores(DataStore[] dss)
	{
		m_selected = 0;
		foreach(DataStore ds in dss)
		{
			m_datastores.Remove(ds);
		}
		if (m_datastores.Count == 0)
		{
			base.enabled = false;
		}
	}
	
	public void AddDataStores(DataStore[] dss)
	{
		m_selected = 0;
		foreach(DataStore ds in dss)
		{
			m_datastores.Add(ds);
		}
		base.enabled = true;
	}

	/// <summary>
	/// Linear search by label text, and the first match wins. If no label matches, m_selected keeps
	/// its value, which CreateGUIContents has already set to 0.
	/// </summary>
	public void SetSelected(string id)
	{
		for (int i = 0; i < m_info.Count; i++)
		{
			if (m_info[i].m_guiContent.text == id)
			{
				m_selected = i;
				break;
			}
		}
	}

	/// <summary>
	/// Returns null when nothing is selected or when the selected store's SafeCast result is null.
	/// </summary>
	public TextureDataStore.TextureInfo GetSelectedAsTextureInfo()
	{
		ContentInfo selected = GetSelected();
		if (selected != null)
		{
			TextureDataStore textureDataStore = Utilities.SafeCast<TextureDataStore>(selected.m_dataStore);
			if (textureDataStore != null)
			{
				return textureDataStore.m_texturesInfo[selected.m_index];
			}
		}
		return null;
	}

	public PlaceableDataStore.PlaceableInfo GetSelectedAsPlaceableInfo()
	{
		ContentInfo selected = GetSelected();
		if (selected != null)
		{
			PlaceableDataStore placeableDataStore = Utilities.SafeCast<PlaceableDataStore>(selected.m_dataStore);
			if (placeableDataStore != null)
			{
				return placeableDataStore.GetItem(selected.m_index);
			}
		}
		return null;
	}

	public RoadTypeDataStore.RoadTypeInfo GetSelectedAsRoadTypeInfo()
	{
		ContentInfo selected = GetSelected();
		if (selected != null)
		{
			RoadTypeDataStore roadTypeDataStore = Utilities.SafeCast<RoadTypeDataStore>(selected.m_dataStore);
			if (roadTypeDataStore != null)
			{
				return roadTypeDataStore.m_roadTypeInfo[selected.m_index];
			}
		}
		return null;
	}

	public PersonDataStore.PersonInfo GetSelectedAsPersonInfo()
	{
		ContentInfo selected = GetSelected();
		if (selected != null)
		{
			PersonDataStore personDataStore = Utilities.SafeCast<PersonDataStore>(selected.m_dataStore);
			if (personDataStore != null)
			{
				return personDataStore.m_personInfo[selected.m_index];
			}
		}
		return null;
	}

	/// <summary>
	/// Tries an asset store first, then a detail texture store. Any other store kind gives null.
	/// </summary>
	public DataStore.InfoBase GetSelectedAsInfoBase()
	{
		ContentInfo selected = GetSelected();
		if (selected != null)
		{
			AssetDataStore assetDataStore = Utilities.SafeCast<AssetDataStore>(selected.m_dataStore);
			if (assetDataStore != null)
			{
				return assetDataStore.m_assetsInfo[selected.m_index];
			}
			DetailTextureDataStore detailTextureDataStore = Utilities.SafeCast<DetailTextureDataStore>(selected.m_dataStore);
			if (detailTextureDataStore != null)
			{
				return detailTextureDataStore.m_texturesInfo[selected.m_index];
			}
		}
		return null;
	}

	/// <summary>
	/// The range check makes an empty or fully filtered list return null instead of throwing.
	/// </summary>
	public ContentInfo GetSelected()
	{
		if (m_selected >= 0 && m_selected < m_info.Count)
		{
			return m_info[m_selected];
		}
		return null;
	}

	/// <summary>
	/// The next GetPreview call will rebuild the preview object even for the same selection.
	/// </summary>
	public void ResetPreview()
	{
		m_previousCI = null;
	}

	/// <summary>
	/// Returns null when the component is disabled, when either size is under one pixel, or when
	/// nothing is selected. Otherwise it renders into m_previewTexture and returns it. The preview
	/// object is rebuilt only on a selection change, but the camera renders on every call, so the
	/// rotation animates.
	/// </summary>
	public Texture GetPreview(Rect size)
	{
		if (!base.enabled || (size.width < 1f) || (size.height < 1f))
		{
			return null;
		}
		// For example, a 255.6 by 128.4 rect gives a 256 by 128 texture.
		int width = Mathf.RoundToInt(size.width);
		int height = Mathf.RoundToInt(size.height);
		// Release frees the texture's GPU resource before the new dimensions are assigned, and it
		// is recreated at the new size on its next use.
		if (m_previewTexture.width != width || m_previewTexture.height != height)
		{
			m_previewTexture.Release();
			m_previewTexture.width = width;
			m_previewTexture.height = height;
		}
		ContentInfo selected = GetSelected();
		if (selected != null)
		{
			// Uses ContentInfo equality, so the same store and index after a list rebuild does not
			// trigger a rebuild.
			if (selected != m_previousCI)
			{
				if (m_previewObject != null)
				{
					UnityEngine.Object.DestroyImmediate(m_previewObject);
				}
				m_light.transform.position = Vector3.zero;
				m_light.transform.rotation = Quaternion.identity;
				m_camera.transform.position = Vector3.zero;
				m_camera.transform.rotation = Quaternion.identity;
				// The angle resets only when moving from an earlier selection. The first preview
				// after enabling, or after ResetPreview, keeps the accumulated angle.
				if (m_previousCI != null)
				{
					m_previewRotation = 0f;
				}
				// main selected asset
				if (selected.m_dataStore is TextureDataStore)
				{
					TextureDataStore textureDataStore = (TextureDataStore)(selected.m_dataStore);
					m_previewPlaneObject.renderer.material.mainTexture = textureDataStore.m_texturesInfo[selected.m_index].m_texture; // set mainTexture to the TextureInfo at selected index
					m_previewPlaneObject.renderer.material.SetTexture("_BumpMap", textureDataStore.m_texturesInfo[selected.m_index].m_normalMap);
					m_previewPlaneObject.renderer.material.SetFloat("_Shininess", textureDataStore.m_texturesInfo[selected.m_index].m_specular);
					m_previewPlaneObject.transform.localScale = Vector3.one;
					// The camera sits mostly above the plane and slightly in front of it, and a 60
					// degree spot light shines on the texture.
					m_cameraDirDist = new Vector3(0f, 1.2f, -1f);
					m_light.intensity = 1f;
					m_light.type = LightType.Spot;
					m_light.range = 30f;
					m_light.spotAngle = 60f;
				}
				else if (selected.m_dataStore is PlaceableDataStore)
				{
					m_previewPlaneObject.renderer.material.mainTexture = null;
					m_previewPlaneObject.renderer.material.SetTexture("_BumpMap", null);
					m_previewPlaneObject.renderer.material.SetFloat("_Shininess", 0f);
					// Clears the plane's textures and scales it 15 times so it acts as plain
					// ground under the model.
					m_previewPlaneObject.transform.localScale = Vector3.one * 15f;
					if (selected.m_dataStore is PlaceableDataStore)
					{
						PlaceableDataStore placeableDataStore = (PlaceableDataStore)(selected.m_dataStore);
						// Creates a fresh placement instance just for the preview.
						PlacementData placementData = placeableDataStore.GetItem(selected.m_index).CreatePlacementData();
						if (placementData is BuildingData)
						{
							BuildingData buildingData = (BuildingData)placementData;
							// The seed comes from the prefab's generated height, so a given
							// building previews with the same colors every time.
							ulong seed = FixedMath.CalculateSeed(buildingData.m_prefabObject.m_generatedInfo.m_height);
							buildingData.RandomizeColors(ref seed);
						}
						// Children are generated first, then the map object is created and meshes
						// are built recursively. If no map object exists, m_previewObject becomes
						// null and only the plane is framed.
						placementData.GenerateChildren();
						placementData.CreateMapObject(false);
						GenerateMesh(placementData);
						placementData.SetVisible(true);
						m_previewObject = ((placementData.m_mapObject != null) ? placementData.m_mapObject.gameObject : null);
					}
					if (m_previewObject != null)
					{
						// Moving the object to the Preview layer makes the preview camera see it.
						// Adding the Preview bit to its own lights lets those lights reach it.
						Utilities.SetLayerRecursively(m_previewObject.transform, LayerMask.NameToLayer("Preview"));
						Light[] lights = m_previewObject.GetComponentsInChildren<Light>();
						foreach (Light light in lights)
						{
							light.cullingMask |= 1 << LayerMask.NameToLayer("Preview");
						}
						m_previewObject.transform.parent = m_sceneContainer;
					}
					m_cameraDirDist = new Vector3(2f, 1.2f, -1f);
					m_light.intensity = 0.3f;
					m_light.type = LightType.Directional;
				}
				else if (selected.m_dataStore is RoadTypeDataStore)
				{
					// The road preview is built from the RoadTool's current type, not from the
					// selected store entry. A RoadTool must be on the same GameObject.
					RoadTool roadTool = GetComponent<RoadTool>();
					m_previewPlaneObject.renderer.material.mainTexture = null;
					m_previewPlaneObject.renderer.material.SetTexture("_BumpMap", null);
					m_previewPlaneObject.renderer.material.SetFloat("_Shininess", 0f);
					m_previewPlaneObject.transform.localScale = Vector3.one * 15f;
					RoadData roadData = new RoadData();
					roadData.m_typeInfo = roadTool.CurrentTypeInfo;
					roadData.m_type = roadTool.CurrentType;
					roadData.m_segments = new RoadSegmentData[1];
					roadData.m_segments[0] = new RoadSegmentData();
					// The length is at least 12288 fixed-point units, or the road width if that is
					// larger. The control points sit at -L/2, -L/4, L/4 and L/2 on z. For 12288
					// that gives -6144, -3072, 3072 and 6144, because unary minus applies before
					// the arithmetic shift.
					int roadLength = Mathf.Max(12288, roadData.m_type.GetWidth());
					roadData.m_segments[0].m_length = roadLength;
					roadData.m_segments[0].m_v1 = new FixedVector3D(0, 0, -roadLength >> 1);
					roadData.m_segments[0].m_v2 = new FixedVector3D(0, 0, -roadLength >> 2);
					roadData.m_segments[0].m_v3 = new FixedVector3D(0, 0, roadLength >> 2);
					roadData.m_segments[0].m_v4 = new FixedVector3D(0, 0, roadLength >> 1);
					roadData.m_length = roadLength;
					roadData.UpdateLaneData(true, true);
					// Only lanes whose mask has the Regular or BusLane bit are overridden. Other
					// lane kinds keep what UpdateLaneData set.
					for (int j = 0; j < roadData.m_lanes.Length; j++)
					{
						if ((roadData.m_lanes[j].m_typeMask & (RoadLane.Regular | RoadLane.BusLane)) != 0)
						{
							roadData.m_lanes[j].m_directions = 1;
						}
					}
					roadData.GenerateChildren();
					roadData.CreateMapObject(false);
					GenerateMesh(roadData);
					roadData.SetVisible(true);
					m_previewObject = roadData.m_mapObject.gameObject;
					Utilities.SetLayerRecursively(m_previewObject.transform, LayerMask.NameToLayer("Preview"));
					Light[] lights = m_previewObject.GetComponentsInChildren<Light>();
					foreach (Light light in lights)
					{
						light.cullingMask |= 1 << LayerMask.NameToLayer("Preview");
					}
					m_previewObject.transform.parent = m_sceneContainer;
					m_cameraDirDist = new Vector3(2f, 2f, -1f);
					m_light.intensity = 0.3f;
					m_light.type = LightType.Directional;
				}
			}
			// Frames the built object when there is one, or otherwise the plane, as for textures
			// and placeables without a map object.
			GameObject go = m_previewObject;
			if (go == null)
			{
				go = m_previewPlaneObject;
			}
			else
			{
				// remove LODs
				LODGroup[] lodMasks = go.GetComponentsInChildren<LODGroup>();
				// Destroy is deferred, so the groups still exist during this render. The loop runs
				// on every call, not only on a rebuild.
				foreach (LODGroup group in lodMasks)
				{
					UnityEngine.Object.Destroy(group);
				}
			}
			if (m_sceneContainer != null && go != null)
			{
				// The container is active only around the render and is deactivated again right
				// after it.
				m_sceneContainer.gameObject.SetActiveRecursively(true);
				float cameraDistance = 10f;
				Renderer previewRenderer = go.GetComponentInChildren<Renderer>();
				if (previewRenderer != null)
				{
					AllaNia.DrawBounds(previewRenderer.bounds, Color.red);
					// The distance is the largest bounds extent. For example, extents (4, 2, 6)
					// give 6, so a placeable's camera goes to centre + (12, 7.2, -6).
					cameraDistance = Mathf.Max(Mathf.Max(previewRenderer.bounds.extents.x, previewRenderer.bounds.extents.y), previewRenderer.bounds.extents.z);
					m_camera.transform.position = previewRenderer.bounds.center + m_cameraDirDist * cameraDistance;
					m_camera.transform.LookAt(previewRenderer.bounds.center);
					// Places the light at the camera so it lights whatever the camera faces.
					m_light.transform.position = m_camera.transform.position;
					m_light.transform.rotation = m_camera.transform.rotation;
					// For textures the light orbits while the camera stays fixed. For placeables
					// and roads the camera orbits the object.
					if (selected.m_dataStore is TextureDataStore)
					{
						m_light.transform.RotateAround(previewRenderer.bounds.center, Vector3.up, m_previewRotation);
					}
					else if (selected.m_dataStore is PlaceableDataStore)
					{
						m_camera.transform.RotateAround(previewRenderer.bounds.center, Vector3.up, m_previewRotation);
					}
					else if (selected.m_dataStore is RoadTypeDataStore)
					{
						m_camera.transform.RotateAround(previewRenderer.bounds.center, Vector3.up, m_previewRotation);
					}
					// The tag lookup repeats on each render until a Fog component is found.
					if (m_fog == null)
					{
						GameObject weatherObject = GameObject.FindGameObjectWithTag("Weather");
						if (weatherObject != null)
						{
							m_fog = weatherObject.GetComponent<Fog>();
						}
					}
					// Fog state and ambient light are saved, overridden for the render, then
					// restored, so the preview does not depend on the scene's weather and the
					// scene keeps its own settings.
					bool fogEnabled = false;
					if (m_fog != null)
					{
						fogEnabled = m_fog.enabled;
						m_fog.enabled = false;
					}
					Color ambientLight = RenderSettings.ambientLight;
					RenderSettings.ambientLight = new Color(0.05f, 0.05f, 0.05f);
					Shader.SetGlobalVector("_TreeSoftOcclusionCameraPosition", Vector3.zero);
					m_camera.Render();
					RenderSettings.ambientLight = ambientLight;
					if (m_fog != null)
					{
						m_fog.enabled = fogEnabled;
					}
				}
				m_sceneContainer.gameObject.SetActiveRecursively(false);
			}
		}
		else
		{
			return null;
		}
		// Updated only on the rendering path. A null selection returns earlier, so the last
		// rendered selection is kept.
		m_previousCI = selected;
		return m_previewTexture;
	}

	/// <summary>
	/// Walks the child linked list depth-first. An exception on one node is logged and swallowed,
	/// so its children still get meshes.
	/// </summary>
	private void GenerateMesh(ObjectData o)
	{
		try
		{
			o.GenerateMesh();
		}
		catch (Exception ex)
		{
			AllaNia.Error(LogLevel.Core, ex.Message + "\n" + ex.StackTrace);
		}
		for (ObjectData child = o.m_children; child != null; child = child.m_nextChild)
		{
			GenerateMesh(child);
		}
	}

	private void Update()
	{
		m_rect.Update();
		// Adds 20 degrees per second, for example about 0.33 per frame at 60 fps. Mathf.Repeat
		// wraps only the per-frame step, so the accumulated angle keeps growing, which
		// RotateAround accepts.
		m_previewRotation += Mathf.Repeat(20f * Time.deltaTime, 360f);
	}

	/// <summary>
	/// Clears both filters and rebuilds the list right away.
	/// </summary>
	public void ResetGuiContent()
	{
		m_guiContent = null;
		m_selectedType=string.Empty;
		m_selectedCategory=string.Empty;
		CreateGUIContents();
	}

	/// <summary>
	/// Rebuilds m_info from every store using the current type and category filters. It collects
	/// every type and category it sees whatever the filter, so the dropdowns keep offering all of
	/// them. It then rebuilds the dropdown arrays, applies the regex search, sorts by label and
	/// restores the selection by name. It returns the number of eligible items before filtering.
	/// </summary>
	private int CreateGUIContents()
	{
		int assetCount = 0;
		ContentInfo selected = GetSelected();
		// The selection is remembered by label text because indices change when the list is
		// rebuilt.
		string selectedName = (selected != null) ? selected.m_guiContent.text : string.Empty;
		m_info.Clear();
		m_selected = 0;
		HashSet<string> types = new HashSet<string>();
		HashSet<string> categories = new HashSet<string>();
		int index = 0;
		foreach (DataStore datastore in m_datastores)
		{
			TextureDataStore textureDataStore = Utilities.SafeCast<TextureDataStore>(datastore);
			DetailTextureDataStore detailTextureDataStore;
			AssetDataStore assetDataStore;
			if (textureDataStore != null)
			{
				// index restarts for each store so it matches that store's array index. It is
				// incremented even for skipped items so indices stay aligned.
				index = 0;
				foreach (TextureDataStore.TextureInfo textureInfo in textureDataStore.m_texturesInfo)
				{
					// Internal-only textures are left out of the list but still advance index and
					// assetCount.
					if (!textureInfo.m_internalOnly)
					{
						string type = "Texture";
						if (m_selectedType == string.Empty || m_selectedType == type)
						{
							m_info.Add(new ContentInfo(new GUIContent(textureInfo.m_name, textureInfo.m_texture, textureInfo.m_name), datastore, index));
						}
						types.Add(type);
					}
					index++;
					assetCount++;
				}
			}
			else if ((detailTextureDataStore = Utilities.SafeCast<DetailTextureDataStore>(datastore)) != null)
			{
				index = 0;
				// Detail textures have no internal-only flag, so every one of them is listed.
				foreach (DetailTextureDataStore.TextureInfo textureInfo in detailTextureDataStore.m_texturesInfo)
				{
					string type = "Texture";
					if (m_selectedType == string.Empty || m_selectedType == type)
					{
						m_info.Add(new ContentInfo(new GUIContent(textureInfo.m_name, textureInfo.m_texture, textureInfo.m_name), datastore, index));
					}
					types.Add(type);
					index++;
					assetCount++;
				}
			}
			else if ((assetDataStore = Utilities.SafeCast<AssetDataStore>(datastore)) != null)
			{
				index = 0;
				foreach (AssetDataStore.AssetInfo assetInfo in assetDataStore.m_assetsInfo)
				{
					// The key is the full runtime type name of the asset's game object.
					string type = assetInfo.m_gameObject.GetType().ToString();
					if (m_selectedType == string.Empty || m_selectedType == type)
					{
						m_info.Add(new ContentInfo(new GUIContent(assetInfo.m_name, ThumbnailManager.GetPreview(assetInfo.m_gameObject, assetInfo), assetInfo.m_name), datastore, index));
					}
					types.Add(type);
					index++;
					assetCount++;
				}
			}
			else
			{
				PlaceableDataStore placeableDataStore = Utilities.SafeCast<PlaceableDataStore>(datastore);
				if (placeableDataStore != null)
				{
					int itemCount = placeableDataStore.GetItemCount();
					index = 0;
					while (index < itemCount)
					{
						PlaceableDataStore.PlaceableInfo placeableInfo = placeableDataStore.GetItem(index);
						// A placeable is kept only when its game object matches m_placeableType,
						// is not a depot, stop or pillar, and is owned according to PigsManager.
						// Items that fail are not counted in assetCount, unlike skipped items in
						// other stores.
						if (m_placeableType.IsInstanceOfType(placeableInfo.m_gameObject) && !(placeableInfo.m_gameObject is DepotObject) && !(placeableInfo.m_gameObject is StopObject) && !(placeableInfo.m_gameObject is PillarObject) && Singleton<PigsManager>.instance.OwnItem(placeableInfo.m_gameObject.m_storeItem, placeableInfo.m_gameObject.m_dlcApp))
						{
							BuildingObject buildingObject;
							string type = placeableInfo.m_gameObject.GetType().ToString();
							string category = string.Empty;
							// Only buildings with an area type other than None get a category.
							// Everything else has an empty category, so choosing any category
							// hides all non-building placeables.
							if ((buildingObject = (placeableInfo.m_gameObject as BuildingObject)) != null && buildingObject.m_areaType != CityData.AreaType.None)
							{
								category = buildingObject.m_areaType.ToString();
								categories.Add(category);
							}
							if (m_selectedType == string.Empty || m_selectedType == type)
							{
								if (m_selectedCategory == string.Empty || m_selectedCategory == category)
								{
									m_info.Add(new ContentInfo(new GUIContent(placeableInfo.m_gameObject.m_id, ThumbnailManager.GetPreview(placeableInfo.GetGameObject(), placeableInfo), placeableInfo.m_gameObject.m_id), datastore, index));
								}
							}
							types.Add(type);
							assetCount++;
						}
						index++;
					}
				}
				else
				{
					RoadTypeDataStore roadTypeDataStore = Utilities.SafeCast<RoadTypeDataStore>(datastore);
					if (roadTypeDataStore != null)
					{
						index = 0;
						while (index < roadTypeDataStore.m_roadTypeInfo.Length)
						{
							RoadTypeDataStore.RoadTypeInfo roadTypeInfo = roadTypeDataStore.m_roadTypeInfo[index];
							// Internal-only road types are left out of the list but still counted
							// in assetCount.
							if (!roadTypeInfo.m_internalOnly)
							{
								string type = roadTypeInfo.m_type.m_type.ToString();
								if (m_selectedType == string.Empty || m_selectedType == type)
								{
									m_info.Add(new ContentInfo(new GUIContent(roadTypeInfo.m_name, ThumbnailManager.GetPreview(roadTypeInfo, roadTypeInfo), roadTypeInfo.m_name), datastore, index));
								}
								types.Add(type);
							}
							assetCount++;
							index++;
						}
					}
					else
					{
						PersonDataStore personDataStore = Utilities.SafeCast<PersonDataStore>(datastore);
						if (personDataStore != null)
						{
							index = 0;
							foreach (PersonDataStore.PersonInfo personInfo in personDataStore.m_personInfo)
							{
								if (!personInfo.m_internalOnly)
								{
									string type = "Person";
									if (m_selectedType == string.Empty || m_selectedType == type)
									{
										m_info.Add(new ContentInfo(new GUIContent(personInfo.m_name, ThumbnailManager.GetPreview(personInfo, personInfo), personInfo.m_name), datastore, index));
									}
									types.Add(type);
								}
								index++;
								assetCount++;
							}
						}
					}
				}
			}
		}
		
		// Slot 0 is "any" with an empty key, and the other slots follow the HashSet's enumeration
		// order. For example, types {Texture} give labels [any, GUI_ITEM_Texture] and keys ["",
		// "Texture"]. If the stored type is no longer present, the filter falls back to slot 0 and
		// the type becomes empty.
		m_typeStrings = new string[types.Count + 1];
		m_typeTypes = new string[types.Count + 1];
		m_typeFilter = 0;
		m_typeStrings[0] = Locale.Get("GUI_ITEM_ANY");
		m_typeTypes[0] = string.Empty;
		int slot = 1;
		foreach (string type in types)
		{
			if (m_selectedType == type)
			{
				m_typeFilter = slot;
			}
			m_typeStrings[slot] = Locale.Get("GUI_ITEM_" + type);
			m_typeTypes[slot] = type;
			slot++;
		}
		m_selectedType = m_typeTypes[m_typeFilter];
		m_categoryStrings = new string[categories.Count + 1];
		m_categoryTypes = new string[categories.Count + 1];
		m_categoryFilter = 0;
		m_categoryStrings[0] = Locale.Get("GUI_ITEM_ANY");
		m_categoryTypes[0] = string.Empty;
		slot = 1;
		foreach (string category in categories)
		{
			if (m_selectedCategory == category)
			{
				m_categoryFilter = slot;
			}
			m_categoryStrings[slot] = Locale.Get("GUI_ITEM_" + category);
			m_categoryTypes[slot] = category;
			slot++;
		}
		m_selectedCategory = m_categoryTypes[m_categoryFilter];
		try
		{
			// An invalid pattern such as "(" throws while ToList runs, so m_info is never
			// reassigned. The catch block then shows the unsearched, unsorted list.
			m_info = m_info.Where((ContentInfo info) => { return Regex.IsMatch(info.m_guiContent.text, m_searchString, RegexOptions.IgnoreCase); }).OrderBy((ContentInfo info) => { return info.m_guiContent.text; }).ToList();
			// An empty array rather than null, so OnToolGUI does not rebuild on every pass.
			// m_selected stays at 0.
			if (m_info.Count == 0)
			{
				m_guiContent = new GUIContent[0];
				return assetCount;
			}
			List<GUIContent> list = new List<GUIContent>();
			foreach (ContentInfo contentInfo in m_info)
			{
				list.Add(contentInfo.m_guiContent);
			}
			m_guiContent = list.ToArray();
			SetSelected(selectedName);
		}
		catch (Exception ex)
		{
			AllaNia.Error(LogLevel.Editor, ex.Message + "\n" + ex.StackTrace);
			m_guiContent = m_info.Select((ContentInfo info) => info.m_guiContent).ToArray();
			SetSelected(selectedName);
		}
		return assetCount;
	}

	/// <summary>
	/// Rows are ceil(n / across), and the aspect ratio across / rows keeps cells roughly square.
	/// For example, 20 items at 9 across give 3 rows and an aspect of 3.0. With no contents it
	/// shows the label and returns 0.
	/// </summary>
	private static int SelectionGrid(int selected, GUIContent[] contents, int horizontalItems, string emptyString)
	{
		int selection = 0;
		if (contents != null && contents.Length != 0)
		{
			float xCount = horizontalItems;
			int rowCount = (int)Mathf.Ceil((float)contents.Length / xCount);
			Rect rect = GUILayoutUtility.GetAspectRect(xCount / (float)rowCount);
			selection = GUI.SelectionGrid(rect, selected, contents, horizontalItems, "SelectionGrid");
		}
		else
		{
			GUILayout.Label(emptyString);
		}
		return Mathf.Max(0, selection);
	}

	/// <summary>
	/// Draws one of two layouts. It detects dropdown or search changes by comparing values before
	/// and after the controls in the same pass, then rebuilds the list. Clicking the title bar
	/// toggles minimized, and mouse events inside the panel are consumed so whatever lies
	/// underneath does not get them.
	/// </summary>
	public override void OnToolGUI()
	{
		if (!base.enabled)
		{
			return;
		}
		GUI.skin = m_editorGUISkin;
		Event current = Event.current;
		int assetCount = 0;
		if (m_horizontalLayout)
		{
			if (!m_minimized)
			{
				// A full-width strip at the bottom, minus the toolbar. When minimized it keeps its
				// height but moves down, so only minimizedHeight shows on screen.
				m_rect.target = new Rect(0f, Screen.height - GUIResources.assetBrowserHeight, Screen.width - GUIResources.toolBarWidth, GUIResources.assetBrowserHeight);
			}
			else
			{
				m_rect.target = new Rect(0f, Screen.height - GUIResources.minimizedHeight, Screen.width - GUIResources.toolBarWidth, GUIResources.assetBrowserHeight);
			}
			GUILayout.BeginArea(m_rect, Locale.Get(m_toolNameID), GUI.skin.window);
			GUILayout.BeginHorizontal();
			GUILayout.Label(Locale.Get("ID_SEARCH"));
			string searchString = m_searchString;
			m_searchString = GUILayout.TextField(m_searchString, GUILayout.MinWidth(90f));
			GUILayout.Label(Locale.Get("ID_TYPE"));
			int typeFilter = m_typeFilter;
			if (m_typeStrings != null)
			{
				m_typeFilter = DropDownMenu.Show(m_dropdownDummy, 0, m_typeFilter, m_typeStrings);
			}
			GUILayout.Label(Locale.Get("ID_CATEGORY"));
			int categoryFilter = m_categoryFilter;
			if (m_categoryStrings != null)
			{
				m_categoryFilter = DropDownMenu.Show(m_dropdownDummy, 1, m_categoryFilter, m_categoryStrings);
			}
			if (m_typeFilter != typeFilter || m_categoryFilter != categoryFilter || m_searchString != searchString || m_guiContent == null)
			{
				if (m_typeFilter != typeFilter)
				{
					m_selectedType = m_typeTypes[m_typeFilter];
				}
				if (m_categoryFilter != categoryFilter)
				{
					m_selectedCategory = m_categoryTypes[m_categoryFilter];
				}
				CreateGUIContents();
			}
			GUILayout.Label(string.Format(Locale.Get("ID_ASSETCOUNT_PATTERN"), m_datastores.Count, assetCount));
			if (GUILayout.Button(GUIResources.assetBrowser_VerticalLayoutIcon, GUI.skin.box, GUILayout.Width(27f), GUILayout.Height(27f)))
			{
				m_horizontalLayout = false;
			}
			GUILayout.EndHorizontal();
			// About 18 items per 1610 pixels of width, so a width of 805 gives 9 columns.
			int horizontalItems = Mathf.RoundToInt(18f * (m_rect.value.width / 1610f));
			m_scrollPos = GUILayout.BeginScrollView(m_scrollPos);
			m_selected = SelectionGrid(m_selected, m_guiContent, horizontalItems, string.Empty);
			GUILayout.EndScrollView();
			GUILayout.EndArea();
		}
		else
		{
			if (!m_minimized)
			{
				m_rect.target = new Rect(Screen.width - GUIResources.toolBarWidth - GUIResources.assetBrowserWidth, GUIResources.toolbarToolHeight, GUIResources.assetBrowserWidth, Screen.height - GUIResources.toolbarToolHeight);
			}
			else
			{
				// When minimized, the column moves down so only its top minimizedHeight stays on
				// screen.
				m_rect.target = new Rect(Screen.width - GUIResources.toolBarWidth - GUIResources.assetBrowserWidth, Screen.height - GUIResources.minimizedHeight, GUIResources.assetBrowserWidth, (float)Screen.height);
			}
			GUILayout.BeginArea(m_rect, Locale.Get(m_toolNameID), GUI.skin.window);
			GUILayout.BeginHorizontal();
			GUILayout.FlexibleSpace();
			if (GUILayout.Button(GUIResources.assetBrowser_HorizontalLayoutIcon, GUI.skin.box, GUILayout.Width(27f), GUILayout.Height(27f)))
			{
				m_horizontalLayout = true;
			}
			GUILayout.EndHorizontal();
			GUILayout.BeginHorizontal();
			GUILayout.Label(Locale.Get("ID_SEARCH"));
			string searchString = m_searchString;
			m_searchString = GUILayout.TextField(m_searchString, GUILayout.MinWidth(130f));
			GUILayout.EndHorizontal();
			GUILayout.BeginHorizontal();
			GUILayout.Label(Locale.Get("ID_TYPE"));
			int typeFilter = m_typeFilter;
			if (m_typeStrings != null)
			{
				m_typeFilter = DropDownMenu.Show(m_dropdownDummy, 0, m_typeFilter, m_typeStrings);
			}
			GUILayout.EndHorizontal();
			GUILayout.BeginHorizontal();
			GUILayout.Label(Locale.Get("ID_CATEGORY"));
			int categoryFilter = m_categoryFilter;
			if (m_categoryStrings != null)
			{
				m_categoryFilter = DropDownMenu.Show(m_dropdownDummy, 1, m_categoryFilter, m_categoryStrings);
			}
			GUILayout.EndHorizontal();
			if (m_typeFilter != typeFilter || m_categoryFilter != categoryFilter || m_searchString != searchString || m_guiContent == null)
			{
				if (m_typeFilter != typeFilter)
				{
					m_selectedType = m_typeTypes[m_typeFilter];
				}
				if (m_categoryFilter != categoryFilter)
				{
					m_selectedCategory = m_categoryTypes[m_categoryFilter];
				}
				CreateGUIContents();
			}
			GUILayout.BeginHorizontal();
			GUILayout.Label(string.Format(Locale.Get("ID_ASSETCOUNT_PATTERN"), m_datastores.Count, assetCount));
			GUILayout.EndHorizontal();
			m_scrollPos = GUILayout.BeginScrollView(m_scrollPos);
			// The vertical layout always uses 3 columns.
			m_selected = SelectionGrid(m_selected, m_guiContent, 3, string.Empty);
			GUILayout.EndScrollView();
			GUILayout.EndArea();
		}
		Rect titleBar = m_rect;
		// The title bar is the top strip of the panel, as tall as the window skin's top padding.
		titleBar.height = GUI.skin.window.padding.top;
		if (current.type == EventType.mouseDown && titleBar.Contains(current.mousePosition))
		{
			m_minimized = !m_minimized;
		}
		// Consumes wheel, drag, move and down events inside the current animated rect.
		if (((current.type == EventType.ScrollWheel || current.type == EventType.mouseDrag || current.type == EventType.mouseMove || current.type == EventType.mouseDown) && m_rect.value.Contains(current.mousePosition)))
		{
			current.Use();
		}
	}
	
	/// <summary>
	/// On a mouse down inside the panel, consumes the event and spawns a DragObject whose
	/// DragThumbnail carries the selected entry.
	/// </summary>
	private void HandleDrag()
	{
		Event current = Event.current;
		if (current.type == EventType.mouseDown)
		{
			if (m_rect.value.Contains(current.mousePosition))
			{
				current.Use();
				ContentInfo selected = GetSelected();
				if (selected != null)
				{
					GameObject dragObject = new GameObject("DragObject");
					dragObject.AddComponent<DragThumbnail>().m_thumbnailInfo = selected;
				}
			}
		}
	}

	public bool IsStealingMouse(Vector3 mousePosition)
	{
		// Tests against the current animated rect, not its target, and ignores the z coordinate.
		return base.enabled && m_rect.value.Contains(mousePosition);
	}
}
