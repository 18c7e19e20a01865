/*
 * Runs an in-game terrain editor. It draws an immediate-mode GUI panel with Create, Edit and
 * Settings modes, and turns mouse strokes over the terrain into height, texture and tree edits.
 * OnToolGUI rebuilds the brush list on each pass and hands control to the panel for the current
 * mode. Each generator panel edits element 0 of its preset list as a working copy and applies a
 * generator built from that copy to the terrain manager. OnGUI handles Edit-mode strokes: it
 * raycasts the mouse onto the terrain, configures a HeightmapTool, TreeTool or TextureTool from
 * the shared size and strength fields, and flushes delayed height changes when the button is
 * released. Changing the mode or tool calls RefreshAssetBrowser, which releases the shared cached
 * brush and swaps the asset browser's data stores.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

/// <summary>
/// Awake registers this instance with GlobalSettings for loading and saving. If a preset list
/// marked with SettingAttribute is still empty after that, Awake fills it with defaults.
/// </summary>
[SettingsTarget]
public class TerrainTool : ToolBaseAnchored
{
	private const int c_sizeStep = 5;
	/// <summary>
	/// Besides its name, this is the end value of the tree-spacing lerp in OnGUI, which gives a
	/// spacing of 0.1 at full tree density.
	/// </summary>
	private const float c_strengthStep = 0.1f;

	/// <summary>
	/// Raise/lower and flatten strokes scale m_strength by this value; smooth strokes do not. It is
	/// also the start value of the tree-spacing lerp, so density 0 gives a spacing of 15.
	/// </summary>
	private const float c_heighmapBrushScale = 15.0f;       /// Amount to multiply the strength by for a heightmap brush

	/// <summary>
	/// Lower bound of the strength slider in FillBrushesPane. SanitizeInput clamps only to 0..1, so
	/// a strength of exactly 0 can still come from elsewhere.
	/// </summary>
	private const float c_minBrushStrength = 1.118995e-06f;

    /// <summary>
    /// Cast from m_editorModeInt, and its order matches the buttons of
    /// GUIResources.terrainTool_EditorModes drawn in OnToolGUI. Max marks the count and has no
    /// panel.
    /// </summary>
    public enum EditorMode
    {
        Create,
        Edit,
		Settings,
		Max
    }

	/// <summary>
	/// Cast from m_createSelectedToolInt, whose value is the toolbar index from
	/// GUIResources.terrainTool_CreateTools. Max marks the count and has no panel.
	/// </summary>
	public enum CreatorToolType
	{
		Generate,
		Texture,
		Tree,
		Max
	}

    public Shader m_brushShader;
    /// <summary>
    /// True only for the Create/Texture, Edit/Tree and Edit/Texture combinations; every other mode
    /// and tool pair returns false.
    /// </summary>
    public override bool showPreview
    {
        get
        {
            if (editorMode == EditorMode.Create && createSelectedTool == CreatorToolType.Texture)
            {
                return true;
            }
            if (editorMode == EditorMode.Edit && editSelectedTool == EditTool.Type.Tree)
            {
                return true;
            }
            if (editorMode == EditorMode.Edit && editSelectedTool == EditTool.Type.Texture)
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Wraps the int backing field. The field starts at -1, which matches no enum member, so
    /// switches on this property select nothing until OnToolGUI replaces the -1 with Create.
    /// </summary>
    private EditorMode editorMode
    {
        get { return (EditorMode)m_editorModeInt; }
        set { m_editorModeInt = (int)value; }
    }
    private EditTool.Type editSelectedTool
    {
        get { return (EditTool.Type)m_editSelectedToolInt; }
        set { m_editSelectedToolInt = (int)value; }
    }

	private CreatorToolType createSelectedTool
	{
		get { return (CreatorToolType)m_createSelectedToolInt; }
		set { m_createSelectedToolInt = (int)value; }
	}
	private HeightGeneratorTool.Type generateSelectedTool
	{
		get { return (HeightGeneratorTool.Type)m_generateSelectedToolInt; }
		set { m_generateSelectedToolInt = (int)value; }
	}


    /// <summary>
    /// Each selection is stored as a raw toolbar index, and -1 means nothing is chosen yet.
    /// ShowCreationTools, ShowGenerationTools and ShowEditingTools replace -1 with 0 before drawing
    /// their toolbars, and OnToolGUI replaces it with Create.
    /// </summary>
    private int m_editorModeInt = -1;
    private int m_createSelectedToolInt = -1;
    private int m_generateSelectedToolInt = -1;
    private int m_editSelectedToolInt = -1;
	private int m_size = 25;
	private float m_strength = 0.5f;
	private float m_targetTextureStrength = 1.0f;
	private float m_treesDensity = 0.5f;
	/// <summary>
	/// One grid selection per Terrain that ShowUsedTextures finds. The array is reallocated, and
	/// every selection lost, whenever the terrain count changes.
	/// </summary>
	private int[] m_selectedUsedTexture = new int[1];
	/// <summary>
	/// A 32 by 32 grid of flags, indexed y * 32 + x, that marks which areas ModifyHeightAt has
	/// touched since the last ApplyHeightModifications.
	/// </summary>
	private bool[] m_heightModifiedAreas = new bool[ 1024 ];
	private Vector2 m_usedTextureScroll;

    /// <summary>
    /// In each preset list, element 0 is the Custom working copy that the panel edits and applies.
    /// Choosing another entry copies that entry into element 0 through
    /// HandleGeneratorSelectionChange.
    /// </summary>
    [SettingAttribute]
    private ArrayList m_voronoiPresets	= new ArrayList();
    [SettingAttribute]
    private ArrayList m_perlinPresets   = new ArrayList();
	[SettingAttribute]
	private ArrayList m_normalizePresets = new ArrayList();
    [SettingAttribute]
    private ArrayList m_fractalPresets  = new ArrayList();
    [SettingAttribute]
    private ArrayList m_smoothPresets   = new ArrayList();
    /// <summary>
    /// Has no SettingAttribute, so it is not among the loaded lists. Awake appends its two entries
    /// on every call.
    /// </summary>
    private ArrayList m_texturePresets  = new ArrayList();

    /// <summary>
    /// A flat list of every brush texture across all brush data stores. OnToolGUI rebuilds it on
    /// each pass, and m_selectedBrush indexes into it.
    /// </summary>
    private List<BrushInfo> m_brushInfo = new List<BrushInfo>();

    /// <summary>
    /// Records which data store and which texture index a brush grid cell came from, so
    /// selectedBrush can fetch the texture from its store.
    /// </summary>
    private class BrushInfo
    {
        public GUIContent m_guiContent;
        public DataStore m_dataStore;
        public int m_index;

        public BrushInfo(GUIContent gc, DataStore ds, int index)
        {
            m_dataStore = ds;
            m_index = index;
            m_guiContent = gc;
        }
    }

    /// <summary>
    /// Walks the stores in order and adds one entry per texture, skipping null stores. For example,
    /// stores holding 3 and 2 textures give indices 0 to 4, and entry 3 is texture 0 of the second
    /// store.
    /// </summary>
    private void BuildBrushCache()
    {
        m_brushInfo.Clear();

        foreach (BrushDataStore bds in DataStoreManager.brushDataStores)
        {
            if (bds != null)
            {
                for (int i = 0; i < bds.m_texturesInfo.Length; ++i)
                {
                    m_brushInfo.Add(new BrushInfo(new GUIContent(bds.m_texturesInfo[i]), bds, i));
                }
            }
        }
    }

    /// <summary>
    /// Cell index chosen in the FillBrushesPane grid. It stays valid only while the rebuilt
    /// m_brushInfo keeps at least that many entries.
    /// </summary>
    private int m_selectedBrush = 0;

    /// <summary>
    /// Resolves the selected cell back to its texture. It returns null when the entry is null or
    /// its store does not cast to BrushDataStore.
    /// </summary>
    public Texture selectedBrush
    {
        get
        {
            BrushInfo info = m_brushInfo[m_selectedBrush];
            if (info != null)
            {
                BrushDataStore bds = Utilities.SafeCast<BrushDataStore>(info.m_dataStore);
                if (bds != null)
                {
                    return bds.m_texturesInfo[info.m_index];
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Found in Awake through the MainCamera tag, and used by Raycast to turn the mouse position
    /// into a ray.
    /// </summary>
    [NonSerialized]
    private Camera m_mainCamera;

    /// <summary>
    /// A single brush instance shared by GetSelectedBrush and GetTreeBrush. Each getter reloads it,
    /// so whichever getter ran last decides its texture. Clear and RefreshAssetBrowser release it.
    /// </summary>
    private TerrainBrush m_cachedBrush;
    /// <summary>
    /// Creates the brush on first use, then reloads it on every call with selectedBrush at the
    /// given size.
    /// </summary>
    private TerrainBrush GetSelectedBrush(int size)
    {
        if (m_cachedBrush == null)
        {
            m_cachedBrush = new TerrainBrush();
        }

        m_cachedBrush.Load(selectedBrush, size);
        return m_cachedBrush;
    }

    /// <summary>
    /// Reuses the same instance as GetSelectedBrush and loads the tree brush resource into it,
    /// replacing whatever texture was loaded before.
    /// </summary>
    private TerrainBrush GetTreeBrush(int size)
    {
        if (m_cachedBrush == null)
        {
            m_cachedBrush = new TerrainBrush();
        }

        m_cachedBrush.Load((Texture)Resources.Load("Editors/treeBrush"), size);
        return m_cachedBrush;
    }

    /// <summary>
    /// Casts against the Terrain layer only. The terrain side length is the fixed-point value
    /// (resolution - 1) * scale converted to float, and the terrain is centered on the origin, so
    /// world x and z map to 0..1. For example, a side of 1024 and hit.x of -256 give uv.x = (-256 +
    /// 512) / 1024 = 0.25. On a miss, uv and pos stay zero and the method returns false.
    /// </summary>
    private bool Raycast(out Vector2 uv, out Vector3 pos)
    {
        pos = Vector3.zero;
        uv = Vector2.zero;
        Camera camera = m_mainCamera;
        Ray mouseRay = camera.ScreenPointToRay(Input.mousePosition);
        RaycastHit hit;
        if (Physics.Raycast(mouseRay, out hit, float.PositiveInfinity, 1 << LayerMask.NameToLayer("Terrain")))
        {
            float terrainSize = FixedMath.FixedToFloat((m_gameState.m_terrainManager.m_resolution - 1) * m_gameState.m_terrainManager.m_scale);
            pos = hit.point;
            uv.x = (hit.point.x + terrainSize * 0.5f) / terrainSize;
            uv.y = (hit.point.z + terrainSize * 0.5f) / terrainSize;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Positions, colors and sizes the brush projector under the mouse. OnGUI calls it only on
    /// Repaint events in Edit mode.
    /// </summary>
    private void UpdatePreviewBrush()
    {
        Vector2 uv;
        Vector3 pos;
        if (Raycast(out uv, out pos))
        {
			// Called before m_size is used, so the size is at least 1 and the edit tool index is
			// within 0..4.
			SanitizeInput();
            Projector projector;

            if (editSelectedTool == EditTool.Type.Tree)
            {
                projector = GetTreeBrush(m_size).m_brushProjector;

            }
            else
            {
                projector = GetSelectedBrush(m_size).m_brushProjector;
            }

            float orthoSizeScale = 1.0f;
			float aspectCorrection = (float)(m_gameState.m_terrainManager.m_resolution - 1) / (float)(m_gameState.m_terrainManager.m_resolution - 1);
			Transform projTransform = projector.transform;
			bool showCursor = true;
			
			if (editSelectedTool == EditTool.Type.Tree)
			{
				// Tree preview: yellow, with orthographic size m_size / 0.8, so a size of 8 gives
				// 10. Aspect correction is forced to 1.
				projector.material.color = new Color( 1.0f, 1.0f, 0.1f, 0.6f );
				orthoSizeScale = (m_size / 0.8f);
				aspectCorrection = 1.0f;
			}
			else if (editSelectedTool == EditTool.Type.RaiseLower || editSelectedTool == EditTool.Type.Flatten || editSelectedTool == EditTool.Type.Smooth)
            {
				// Alpha is strength + 0.2 clamped to 1, so even a very weak brush stays visible.
				projector.material.color = new Color(1.0f, 0.1f, 0.1f, Mathf.Clamp01(m_strength + 0.2f));
				//even sized "pixels" are draw in the top right of the tile so offset -0.5 and +0.5 at the other end
				if( m_size % 2 == 0) {
					float offset = 0.5f;
					uv.x = ( Mathf.Floor( uv.x * ( m_gameState.m_terrainManager.m_resolution - 1 ) ) + offset ) / ( m_gameState.m_terrainManager.m_resolution - 1 );
					uv.y = ( Mathf.Floor( uv.y * ( m_gameState.m_terrainManager.m_resolution - 1 ) ) + offset ) / ( m_gameState.m_terrainManager.m_resolution - 1 );
					
				} else {
					// Odd sizes snap to the nearest grid vertex. With resolution 513 (512 cells),
					// uv 0.3 gives 153.6, which rounds to 154, so uv becomes 154 / 512, about
					// 0.3008. The even branch instead floors to 153 and adds 0.5, giving 153.5 /
					// 512.
					uv.x = Mathf.Round(uv.x * (m_gameState.m_terrainManager.m_resolution - 1)) / (m_gameState.m_terrainManager.m_resolution - 1);
					uv.y = Mathf.Round(uv.y * (m_gameState.m_terrainManager.m_resolution - 1)) / (m_gameState.m_terrainManager.m_resolution - 1);
				}
				
                // Converts the snapped uv back to world units. Multiplication binds tighter than
                // the shift, so the whole product is divided by 1024 and truncated. With
                // resolution 513 and scale 2048, 512 * 2048 >> 10 = 1024, so pos.x = (uv.x - 0.5)
                // * 1024.
                pos.x = (uv.x - 0.5f) * ((m_gameState.m_terrainManager.m_resolution - 1) * m_gameState.m_terrainManager.m_scale >> 10);
                pos.z = (uv.y - 0.5f) * ((m_gameState.m_terrainManager.m_resolution - 1) * m_gameState.m_terrainManager.m_scale >> 10);
				// Half the brush width in world units. Size 25 with scale 2048 gives 25 * 0.5 * 2
				// = 25.
				orthoSizeScale = m_size * 0.5f * (m_gameState.m_terrainManager.m_scale >> 10);
            }
			else if (editSelectedTool == EditTool.Type.Texture)
			{
				projector.material.color = new Color( 0.1f, 0.1f, 1.0f, Mathf.Clamp01(m_strength + 0.2f));
				// The offset here is the reverse of the height branch: odd sizes land on a cell
				// center (+0.5), and even sizes land on a cell corner.
				float offset = m_size % 2 == 0 ? 0.0f : 0.5f;
				int resWidth = (m_gameState.m_terrainManager.m_resolution - 1);
				int resHeight = (m_gameState.m_terrainManager.m_resolution - 1) ;
					// A zero width or height would make the divisions below meaningless, so the
					// cursor is hidden in that case.
					if(resWidth == 0 || resHeight == 0) {
						showCursor = false;
					}
				uv.x = ( Mathf.Floor( uv.x * resWidth ) + offset ) / resWidth;
				uv.y = ( Mathf.Floor( uv.y * resHeight ) + offset ) / resHeight;
				pos.x = (uv.x - 0.5f) * ((m_gameState.m_terrainManager.m_resolution - 1) * m_gameState.m_terrainManager.m_scale >> 10);
				pos.z = (uv.y - 0.5f) * ((m_gameState.m_terrainManager.m_resolution - 1) * m_gameState.m_terrainManager.m_scale >> 10);

				orthoSizeScale = m_size * 0.5f * (m_gameState.m_terrainManager.m_scale >> 10);


				// Width over height; both come from the same resolution.
				aspectCorrection =  (float)(resWidth) / (float)(resHeight);
			}
			else
			{
				showCursor = false;
			}

			// The projector is disabled for every tool without a branch above, and for a zero-size
			// texture grid.
			projector.enabled = showCursor;
			if ( showCursor )
			{
				// Samples the terrain height at the snapped point and lifts the projector 50 units
				// above it, so the projection falls onto the surface.
				pos.y = m_gameState.m_terrainManager.SampleFinalHeight(pos);
				projTransform.position = pos + Vector3.up * 50.0f;
			}
			
            // Dividing by the aspect ratio keeps the projected footprint's width at orthoSizeScale
            // when the aspect is not 1.
            projector.orthographicSize = orthoSizeScale / aspectCorrection;
			projector.aspectRatio = aspectCorrection;
        }
    }

	private void Prepare()
	{
	}

	/// <summary>
	/// Runs before every stroke and preview. It keeps the size at 1 or more, the strength within
	/// 0..1, and the edit tool index within 0..4.
	/// </summary>
	private void SanitizeInput()
	{
		m_size = Mathf.Max(m_size, 1);
		m_strength = Mathf.Clamp01(m_strength);
		m_editSelectedToolInt= Mathf.Clamp(m_editSelectedToolInt, 0, 4);
	}

    /// <summary>
    /// Releases the shared cached brush after the base clear and drops the reference, so the next
    /// brush getter creates a fresh one.
    /// </summary>
    public override void Clear()
    {
        base.Clear();
        if (m_cachedBrush != null)
        {
            m_cachedBrush.Release();
            m_cachedBrush = null;
        }
    }

	/// <summary>
	/// Rows = ceil(count / columns), and the rectangle's aspect is columns / rows. For example, 10
	/// items in 8 columns give 2 rows and an aspect of 4. With no items it shows emptyString and
	/// returns 0.
	/// </summary>
	public static int SelectionGrid(int selected, GUIContent[] contents, int horizontalItems, string emptyString)
	{
		GUILayout.BeginVertical("box", GUILayout.MinHeight(10.0f));
		int newSelectedTexture = 0;
		if (contents.Length > 0)
		{
			float width = (float)horizontalItems;
			int height = (int)Mathf.Ceil(contents.Length / width);
			Rect gridRect = GUILayoutUtility.GetAspectRect(width / (float)height);
			newSelectedTexture = GUI.SelectionGrid(gridRect, selected, contents, horizontalItems, "SelectionGrid");
		}
		else {
			GUILayout.Label(emptyString);
		}
		GUILayout.EndVertical();
        return newSelectedTexture;

	}

	/// <summary>
	/// Same layout as the GUIContent overload, but the cells are textures.
	/// </summary>
	public static int SelectionGrid(int selected, Texture[] texArray, int horizontalItems, string emptyString)
	{
		GUILayout.BeginVertical("box", GUILayout.MinHeight(10.0f));
		int newSelectedTexture = 0;
		if (texArray.Length > 0)
		{
			float width = (float)horizontalItems;
			int height = (int)Mathf.Ceil(texArray.Length / width);
			Rect gridRect = GUILayoutUtility.GetAspectRect(width / (float)height);
			newSelectedTexture = GUI.SelectionGrid(gridRect, selected, texArray, horizontalItems, "SelectionGrid");
		}
		else {
			GUILayout.Label(emptyString);
		}
		GUILayout.EndVertical();
        return newSelectedTexture;
	}
	
	/// <summary>
	/// Registers with GlobalSettings before base.Awake and before the default checks below. The
	/// preset lists are then filled only if they are still empty at that point.
	/// </summary>
	protected override void Awake()
    {
        GlobalSettings.Register(this, SettingFlags.Load | SettingFlags.Save);
        base.Awake();
        m_mainCamera = GameObject.FindGameObjectWithTag("MainCamera").GetComponent<Camera>();
        
        // Defaults are added only when no presets were loaded. The first entry added is always
        // Custom, because every panel edits element 0.
        if (m_voronoiPresets.Count == 0)
        {
            AllaNia.Log(LogLevel.Core, "No voronoi presets found in configuration. Populating with defaults.");
            m_voronoiPresets.Add(new VoronoiPreset(Locale.Get("ID_CUSTOM"), VoronoiGenerator.SlopeType.Linear, 16, 1f, 1f, 512f, 1, PresetBase.BlendType.Blend));
            m_voronoiPresets.Add(new VoronoiPreset(Locale.Get("ID_SCATTERED_PEAKS"), VoronoiGenerator.SlopeType.Linear, 16, 1f, 0.5f, 512f, 1, PresetBase.BlendType.Blend));
            m_voronoiPresets.Add(new VoronoiPreset(Locale.Get("ID_ROLLING_HILLS"), VoronoiGenerator.SlopeType.Sine, 8, 0.7f, 0f, 512f, 1, PresetBase.BlendType.Blend));
            m_voronoiPresets.Add(new VoronoiPreset(Locale.Get("ID_JAGGEED_MOUNTAINS"), VoronoiGenerator.SlopeType.Linear, 32, 1f, 0.5f, 512f, 1, PresetBase.BlendType.Blend));
        }

        if (m_perlinPresets.Count == 0)
        {
            AllaNia.Log(LogLevel.Core, "No perlin presets found in configuration. Populating with defaults.");
            m_perlinPresets.Add(new PerlinPreset(Locale.Get("ID_CUSTOM"), 4, 1f, 8, 1f, PresetBase.BlendType.Blend));
            m_perlinPresets.Add(new PerlinPreset(Locale.Get("ID_ROUGH_PLAINS"), 2, 0.5f, 9, 1f, PresetBase.BlendType.Blend));
            m_perlinPresets.Add(new PerlinPreset(Locale.Get("ID_ROCKY_MOUNTAINS"), 4, 1f, 8, 1f, PresetBase.BlendType.Blend));
            m_perlinPresets.Add(new PerlinPreset(Locale.Get("ID_HELLISH_LANDSCAPE"), 11, 1f, 7, 1f, PresetBase.BlendType.Blend));
            m_perlinPresets.Add(new PerlinPreset(Locale.Get("ID_ADD_NOISE"), 10, 1f, 8, 0.2f, PresetBase.BlendType.Blend));
        }

		if(m_normalizePresets.Count == 0)
		{
			AllaNia.Log(LogLevel.Core, "No perlin presets found in configuration. Populating with defaults.");
			m_normalizePresets.Add(new NormalizePreset(Locale.Get("ID_CUSTOM"), 0f, 1f, 1f, PresetBase.BlendType.Blend));
			m_normalizePresets.Add(new NormalizePreset("0 -> 1", 0f, 1f, 1f, PresetBase.BlendType.Blend));
		}

        if (m_fractalPresets.Count == 0)
        {
            AllaNia.Log(LogLevel.Core, "No fractal presets found in configuration. Populating with defaults.");
            m_fractalPresets.Add(new FractalPreset(Locale.Get("ID_CUSTOM"), 0.5f, 1f, PresetBase.BlendType.Blend));
            m_fractalPresets.Add(new FractalPreset(Locale.Get("ID_ROLLING_PLAINS"), 0.4f, 1f, PresetBase.BlendType.Blend));
            m_fractalPresets.Add(new FractalPreset(Locale.Get("ID_ROUGH_MOUNTAINS"), 0.5f, 1f, PresetBase.BlendType.Blend));
            m_fractalPresets.Add(new FractalPreset(Locale.Get("ID_ADD_NOISE"), 0.75f, 1f, PresetBase.BlendType.Blend));
        }

        if (m_smoothPresets.Count == 0)
        {
            AllaNia.Log(LogLevel.Core, "No smooth presets found in configuration. Populating with defaults.");
            m_smoothPresets.Add(new SmoothPreset(Locale.Get("ID_CUSTOM"), SmoothGenerator.Neighbourhood.Moore, 1, 1f, PresetBase.BlendType.Blend));
        }

        // Four default texture bands: flat low ground (0 to 9 degrees, height up to 0.3), gentle
        // low ground (up to 30 degrees), any height up to 60 degrees, and steep faces from 60 to
        // 90 degrees.
        TexturePreset.TextureSet[] sets = new TexturePreset.TextureSet[4];
        {
            sets[0].m_minAngle = 0f;
            sets[0].m_maxAngle = 9f;
            sets[0].m_minHeight = 0f;
            sets[0].m_maxHeight = 0.3f;
            sets[0].m_heightContribution = 1f;
            sets[0].m_slopeContribution = 1f;
            sets[0].m_blendMultiply = true;
        }
        {
            sets[1].m_minAngle = 0f;
            sets[1].m_maxAngle = 30f;
            sets[1].m_minHeight = 0f;
            sets[1].m_maxHeight = 0.3f;
            sets[1].m_heightContribution = 1f;
            sets[1].m_slopeContribution = 1f;
            sets[1].m_blendMultiply = true;
        }
        {
            sets[2].m_minAngle = 0f;
            sets[2].m_maxAngle = 60f;
            sets[2].m_minHeight = 0f;
            sets[2].m_maxHeight = 1f;
            sets[2].m_heightContribution = 1f;
            sets[2].m_slopeContribution = 1f;
            sets[2].m_blendMultiply = true;
        }
        {
            sets[3].m_minAngle = 60f;
            sets[3].m_maxAngle = 90f;
            sets[3].m_minHeight = 0f;
            sets[3].m_maxHeight = 1f;
            sets[3].m_heightContribution = 1f;
            sets[3].m_slopeContribution = 1f;
            sets[3].m_blendMultiply = true;
        }
        // Custom and Default start from the same sets array. AdjustTextureSettingsSize may later
        // swap Custom's array for a resized copy.
        m_texturePresets.Add(new TexturePreset(Locale.Get("ID_CUSTOM"), sets, 0.5f, 0.5f, true, true, 0f, PresetBase.BlendType.Blend));
        m_texturePresets.Add(new TexturePreset("Default", sets, 0.5f, 0.5f, true, true, 0f, PresetBase.BlendType.Blend));
    }
    /// <summary>
    /// Matches the Register call in Awake.
    /// </summary>
    void OnDestroy()
    {
        GlobalSettings.Unregister(this);
    }

    /// <summary>
    /// Draws a slider plus an editable text field showing two decimals. If the text parses, it
    /// overrides the slider, so values end up rounded to two places: a slider value of 0.4567 shows
    /// "0.46" and becomes 0.46. The result is clamped to min..max either way.
    /// </summary>
    private void ShowSlider(string label, ref float val, float min, float max)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(label);

        val = GUILayout.HorizontalSlider(val, min, max);
        string valText = string.Format("{0:F2}", val);
        valText = GUILayout.TextField(valText, GUI.skin.label);

        float newVal;
        if (float.TryParse(valText, out newVal))
        {
            val = newVal;
        }
        val = Mathf.Clamp(val, min, max);

        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Pads the number to width 3, so 5 shows as "  5". Parsing allows the leading spaces, so an
    /// untouched field leaves the value as it was. The result is clamped to min..max.
    /// </summary>
    private void ShowSlider(string label, ref int val, int min, int max)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(label);

        val = Mathf.RoundToInt(GUILayout.HorizontalSlider(val, min, max));
        string valText = string.Format("{0,3}", val);
        valText = GUILayout.TextField(valText, GUI.skin.label);

        int newVal;
        if (int.TryParse(valText, out newVal))
        {
            val = newVal;
        }
        val = Mathf.Clamp(val, min, max);

        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// When the preset does not use a fixed seed, pressing Apply picks a new seed from the low 16
    /// bits of the clock ticks, a value between 0 and 65535.
    /// </summary>
    private bool ShowGeneratorApply(PresetBase p)
    {
        GUILayout.BeginHorizontal();
        bool apply = GUILayout.Button(Locale.Get("ID_APPLY"));
        GUILayout.EndHorizontal();

        if (!p.m_useSeed && apply)
        {
            p.m_seed = (int)System.DateTime.Now.Ticks & 0xffff;
        }

        return apply;
    }

    /// <summary>
    /// Control-ID hint for ShowDropDown. Asking for IDs with the same hint in the same order lets
    /// the dropdown keep its ID across GUI events.
    /// </summary>
    private static int s_popupListHash = "PopupList".GetHashCode();

    /// <summary>
    /// Runs in two phases within one panel. With displayList false, it draws the label and a
    /// button-styled current value, stores that rect in outRc, and opens the list on a mouse-down
    /// inside it. With displayList true, it draws the list over outRc only while show is set, and
    /// returns true if the selection changed. Each panel calls the list phase last, so the list
    /// draws on top of the other controls.
    /// </summary>
    private bool ShowDropDown(string label, ref int currentSel, ref bool show, ref Rect outRc, ArrayList list, bool displayList)
    {
        if (displayList && !show)
        {
            return false;
        }

        int id = GUIUtility.GetControlID(s_popupListHash, FocusType.Passive);

        // currentSel must be a valid index, and every element must be a PresetBase, because each
        // one's m_presetName is read.
        PresetBase currentPreset = list[currentSel] as PresetBase;
        string[] displayNames = new string[list.Count];
        for (int i = 0; i < displayNames.Length; ++i)
        {
            PresetBase bp = list[i] as PresetBase;
            displayNames[i] = Locale.Get(bp.m_presetName);
        }

        if (!displayList)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label);

            outRc = GUILayoutUtility.GetRect(new GUIContent(Locale.Get(currentPreset.m_presetName)), "Button");
            if (Event.current.GetTypeForControl(id) == EventType.MouseDown && outRc.Contains(Event.current.mousePosition))
            {
                // Capturing hotControl keeps the following mouse events with this control, so the
                // MouseUp that closes the list arrives here.
                GUIUtility.hotControl = id;
                show = true;
            }

            GUI.Label(outRc, Locale.Get(currentPreset.m_presetName), "Button");
            GUILayout.EndHorizontal();

            return false;
        }
        else
        {
            bool closeList = false;
            if (Event.current.GetTypeForControl(id) == EventType.MouseUp)
            {
                closeList = true;
            }

            // One row per preset at the button height plus 4. Four presets with a 20-pixel button
            // give 96 pixels.
            Rect listRc = new Rect(outRc.x, outRc.y, outRc.width, displayNames.Length * (outRc.height + 4));
            GUI.Box(listRc, string.Empty, "Box");
            listRc = Utilities.ShrinkRect(listRc, 2f);

            int oldSel = currentSel;
            currentSel = GUI.SelectionGrid(listRc, currentSel, displayNames, 1);
            // The grid is drawn before the list is closed, so a selection made on this MouseUp is
            // still applied.
            if (closeList)
            {
                GUIUtility.hotControl = 0;
                show = false;
            }

            return oldSel != currentSel;
        }
    }

    /// <summary>
    /// Copies the chosen preset into element 0, the working copy, and leaves the chosen preset
    /// itself unchanged. Index 0 or an out-of-range index does nothing.
    /// </summary>
    private void HandleGeneratorSelectionChange(int sel, ArrayList presets)
    {
        if(sel > 0 && sel < presets.Count)
        {
            PresetBase first = presets[0] as PresetBase;
            first.CopyFrom(presets[sel] as PresetBase);
        }
    }

    /// <summary>
    /// The seed field is greyed out unless the preset uses a fixed seed, and GUI.enabled is
    /// restored afterwards. The parsed seed is clamped to 0 or more.
    /// </summary>
    private void ShowGeneratorSeed(PresetBase p)
    {
        GUILayout.BeginHorizontal();
        p.m_useSeed = GUILayout.Toggle(p.m_useSeed, Locale.Get("ID_USE_SEED"));
        bool guienable = GUI.enabled;
        if (!p.m_useSeed)
        {
            GUI.enabled = false;
        }
        string seedText = string.Format("{0,3}", p.m_seed);
        seedText = GUILayout.TextField(seedText);
        int newSeed;
        if (int.TryParse(seedText, out newSeed))
        {
            p.m_seed = newSeed;
        }
        p.m_seed = Mathf.Clamp(p.m_seed, 0, int.MaxValue);

        GUILayout.FlexibleSpace();
        GUI.enabled = guienable;
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Index shown in the Voronoi preset dropdown. It returns to 0 (Custom) whenever a control
    /// edits the working copy.
    /// </summary>
    private bool m_voronoiSelectionShow = false;
    private int m_voronoiSelection = 0;

    /// <summary>
    /// Draws the Voronoi panel. All five generator panels share this layout: dropdown header, edits
    /// to element 0, a reset of the dropdown index on any change, Apply, then the dropdown list
    /// drawn last.
    /// </summary>
    private void ShowVoronoiTools()
    {
        Rect listRect = new Rect();
        VoronoiPreset currentSelection = m_voronoiPresets[0] as VoronoiPreset;
        ShowDropDown(Locale.Get("ID_PRESET"), ref m_voronoiSelection, ref m_voronoiSelectionShow, ref listRect, m_voronoiPresets, false);

        // Cleared after the dropdown header, so only edits made by the controls below switch the
        // dropdown back to Custom. The seed toggle and field count as such edits.
        GUI.changed = false;

        ShowGeneratorSeed(currentSelection);

        GUILayout.BeginHorizontal();
        GUILayout.Label(Locale.Get("ID_TYPE"));
        GUILayout.FlexibleSpace();
        // voronoiType holds the toolbar index within GUIResources.terrainTool_VoronoiTypes.
        currentSelection.voronoiType = GUILayout.Toolbar(currentSelection.voronoiType, GUIResources.terrainTool_VoronoiTypes, "FitButton");
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        ShowSlider(Locale.Get("ID_CELLS"), ref currentSelection.m_voronoiCells, 2, 100);
        ShowSlider(Locale.Get("ID_FEATURES"), ref currentSelection.m_voronoiFeatures, 0f, 1f);
        ShowSlider(Locale.Get("ID_SCALE"), ref currentSelection.m_voronoiScale, 0f, 1f);
        ShowSlider(Locale.Get("ID_AMPLITUDE"), ref currentSelection.m_voronoiAmplitude, 0, 1024);

        GUILayout.BeginHorizontal();
        GUILayout.Label(Locale.Get("ID_BLENDMODE"));
        currentSelection.blendType = GUILayout.Toolbar(currentSelection.blendType, GUIResources.terrainTool_BlendModes);
        GUILayout.EndHorizontal();
        // The slider's label is the name of the selected blend mode, looked up by the same index
        // as the toolbar above.
        ShowSlider(GUIResources.terrainTool_BlendModes[currentSelection.blendType].text, ref currentSelection.m_blendAmount, 0f, 1f);

        if (GUI.changed)
        {
            m_voronoiSelection = 0;
        }

        // Builds the generator from the working copy and applies it to the terrain at once.
        if (ShowGeneratorApply(currentSelection))
        {
            VoronoiGenerator map = new VoronoiGenerator(currentSelection, m_gameState.m_terrainManager);
            map.Apply();
        }

        // Drawn after all other controls, so the open list covers them.
        if (ShowDropDown(string.Empty, ref m_voronoiSelection, ref m_voronoiSelectionShow, ref listRect, m_voronoiPresets, true))
        {
            HandleGeneratorSelectionChange(m_voronoiSelection, m_voronoiPresets);
        }
    }

    private bool m_perlinSelectionShow = false;
    private int m_perlinSelection = 0;

    /// <summary>
    /// Perlin panel, with the same flow as ShowVoronoiTools.
    /// </summary>
    private void ShowPerlinTools()
    {
        Rect listRect = new Rect();
        PerlinPreset currentSelection = m_perlinPresets[0] as PerlinPreset;
        ShowDropDown(Locale.Get("ID_PRESET"), ref m_perlinSelection, ref m_perlinSelectionShow, ref listRect, m_perlinPresets, false);

        GUI.changed = false;

        ShowGeneratorSeed(currentSelection);

        ShowSlider(Locale.Get("ID_FREQUENCY"), ref currentSelection.m_perlinFrequency, 1, 16);
        ShowSlider(Locale.Get("ID_AMPLITUDE"), ref currentSelection.m_perlinAmplitude, 0, 1024);
        ShowSlider(Locale.Get("ID_OCTAVES"), ref currentSelection.m_perlinOctaves, 1, 8);

        GUILayout.BeginHorizontal();
        GUILayout.Label(Locale.Get("ID_BLENDMODE"));
        currentSelection.blendType = GUILayout.Toolbar(currentSelection.blendType, GUIResources.terrainTool_BlendModes);
        GUILayout.EndHorizontal();
        ShowSlider(GUIResources.terrainTool_BlendModes[currentSelection.blendType].text, ref currentSelection.m_blendAmount, 0f, 1f);

        if (GUI.changed)
        {
            m_perlinSelection = 0;
        }

        if (ShowGeneratorApply(currentSelection))
        {
            PerlinGenerator map = new PerlinGenerator(currentSelection, m_gameState.m_terrainManager);
            map.Apply();
        }
        if (ShowDropDown(string.Empty, ref m_perlinSelection, ref m_perlinSelectionShow, ref listRect, m_perlinPresets, true))
        {
            HandleGeneratorSelectionChange(m_perlinSelection, m_perlinPresets);
        }
    }

    private bool m_smoothSelectionShow = false;
    private int m_smoothSelection = 0;

    /// <summary>
    /// Smooth panel, with the same flow as ShowVoronoiTools.
    /// </summary>
    private void ShowSmoothTools()
    {
        Rect listRect = new Rect();
        SmoothPreset currentSelection = m_smoothPresets[0] as SmoothPreset;
        ShowDropDown(Locale.Get("ID_PRESET"), ref m_smoothSelection, ref m_smoothSelectionShow, ref listRect, m_smoothPresets, false);

        GUI.changed = false;

        ShowGeneratorSeed(currentSelection);

        // neighbourhood holds the toolbar index within
        // GUIResources.terrainTool_SmoothNeighbourhoodTypes.
        currentSelection.neighbourhood = GUILayout.Toolbar(currentSelection.neighbourhood, GUIResources.terrainTool_SmoothNeighbourhoodTypes);
        ShowSlider(Locale.Get("ID_ITERATIONS"), ref currentSelection.m_smoothIterations, 1, 5);

        GUILayout.BeginHorizontal();
        GUILayout.Label(Locale.Get("ID_BLENDMODE"));
        currentSelection.blendType = GUILayout.Toolbar(currentSelection.blendType, GUIResources.terrainTool_BlendModes);
        GUILayout.EndHorizontal();
        ShowSlider(GUIResources.terrainTool_BlendModes[currentSelection.blendType].text, ref currentSelection.m_blendAmount, 0f, 1f);

        if (GUI.changed)
        {
            m_smoothSelection = 0;
        }

        if (ShowGeneratorApply(currentSelection))
        {
            SmoothGenerator map = new SmoothGenerator(currentSelection, m_gameState.m_terrainManager);
            map.Apply();
        }

        if (ShowDropDown(string.Empty, ref m_smoothSelection, ref m_smoothSelectionShow, ref listRect, m_smoothPresets, true))
        {
            HandleGeneratorSelectionChange(m_smoothSelection, m_smoothPresets);
        }
    }

	private bool m_normalizeSelectionShow = false;
	private int m_normalizeSelection = 0;

	/// <summary>
	/// Normalize panel, with the same flow as ShowVoronoiTools. Its min and max height sliders both
	/// range from -1024 to 1024.
	/// </summary>
	private void ShowNormalizeTools()
	{
		Rect listRect = new Rect();
		NormalizePreset currentSelection = m_normalizePresets[0] as NormalizePreset;
		ShowDropDown(Locale.Get("ID_PRESET"), ref m_normalizeSelection, ref m_normalizeSelectionShow, ref listRect, m_normalizePresets, false);
		
		GUI.changed = false;
		
		ShowGeneratorSeed(currentSelection);
		
		ShowSlider(Locale.Get("ID_HEIGHTMIN"), ref currentSelection.m_normalizeMin, -1024, 1024);
		ShowSlider(Locale.Get("ID_HEIGHTMAX"), ref currentSelection.m_normalizeMax, -1024, 1024);
		
		GUILayout.BeginHorizontal();
		GUILayout.Label(Locale.Get("ID_BLENDMODE"));
		currentSelection.blendType = GUILayout.Toolbar(currentSelection.blendType, GUIResources.terrainTool_BlendModes);
		GUILayout.EndHorizontal();
		ShowSlider(GUIResources.terrainTool_BlendModes[currentSelection.blendType].text, ref currentSelection.m_blendAmount, 0f, 1f);
		
		if (GUI.changed)
		{
			m_normalizeSelection = 0;
		}
		
		if (ShowGeneratorApply(currentSelection))
		{
			NormalizeGenerator map = new NormalizeGenerator(currentSelection, m_gameState.m_terrainManager);
			map.Apply();
		}
		
		if (ShowDropDown(string.Empty, ref m_normalizeSelection, ref m_normalizeSelectionShow, ref listRect, m_normalizePresets, true))
		{
			HandleGeneratorSelectionChange(m_normalizeSelection, m_normalizePresets);
		}
	}

    private bool m_fractalSelectionShow = false;
    private int m_fractalSelection = 0;

    /// <summary>
    /// Fractal panel, with the same flow as ShowVoronoiTools. Its delta slider is drawn with int
    /// bounds 0 to 1.
    /// </summary>
    private void ShowFractalTools()
    {
        Rect listRect = new Rect();
        FractalPreset currentSelection = m_fractalPresets[0] as FractalPreset;
        ShowDropDown(Locale.Get("ID_PRESET"), ref m_fractalSelection, ref m_fractalSelectionShow, ref listRect, m_fractalPresets, false);

        GUI.changed = false;

        ShowGeneratorSeed(currentSelection);

        ShowSlider(Locale.Get("ID_DELTA"), ref currentSelection.m_diamondSquareDelta, 0, 1);

        GUILayout.BeginHorizontal();
        GUILayout.Label(Locale.Get("ID_BLENDMODE"));
        currentSelection.blendType = GUILayout.Toolbar(currentSelection.blendType, GUIResources.terrainTool_BlendModes);
        GUILayout.EndHorizontal();
        ShowSlider(GUIResources.terrainTool_BlendModes[currentSelection.blendType].text, ref currentSelection.m_blendAmount, 0f, 1f);

        if (GUI.changed)
        {
            m_fractalSelection = 0;
        }

        if (ShowGeneratorApply(currentSelection))
        {
            FractalGenerator map = new FractalGenerator(currentSelection, m_gameState.m_terrainManager);
            map.Apply();
        }

        if (ShowDropDown(string.Empty, ref m_fractalSelection, ref m_fractalSelectionShow, ref listRect, m_fractalPresets, true))
        {
            HandleGeneratorSelectionChange(m_fractalSelection, m_fractalPresets);
        }
    }

    /// <summary>
    /// Keys 1 to 5, pressed without modifiers, choose a generator. Use() consumes the event, so no
    /// other control reacts to the key.
    /// </summary>
    private void HandleGenerationToolShortcuts()
    {
        Event evt = Event.current;
        if (evt.type == EventType.KeyDown && evt.modifiers == EventModifiers.None)
        {
            switch (evt.keyCode)
            {
                case KeyCode.Alpha1:
                    m_generateSelectedToolInt = (int)HeightGeneratorTool.Type.Voronoi;
                    evt.Use();
                    break;
                case KeyCode.Alpha2:
                    m_generateSelectedToolInt = (int)HeightGeneratorTool.Type.Perlin;
                    evt.Use();
                    break;
                case KeyCode.Alpha3:
                    m_generateSelectedToolInt = (int)HeightGeneratorTool.Type.Fractal;
                    evt.Use();
                    break;
                case KeyCode.Alpha4:
                    m_generateSelectedToolInt = (int)HeightGeneratorTool.Type.Smooth;
                    evt.Use();
                    break;
				case KeyCode.Alpha5:
					m_generateSelectedToolInt = (int)HeightGeneratorTool.Type.Normalize;
					evt.Use();
					break;
            }
        }
    }

    /// <summary>
    /// Shortcuts are handled before the toolbar is drawn, so a key press shows in the toolbar
    /// during the same pass.
    /// </summary>
    private void ShowGenerationTools()
    {
        GUILayout.BeginHorizontal();
        HandleGenerationToolShortcuts();
        if (m_generateSelectedToolInt == -1)
        {
			m_generateSelectedToolInt = 0;
        }
        m_generateSelectedToolInt = GUILayout.Toolbar(m_generateSelectedToolInt, GUIResources.terrainTool_GenerateTools);
        GUILayout.EndHorizontal();

        GUILayout.Space(30);
        switch (generateSelectedTool)
        {
            case HeightGeneratorTool.Type.Voronoi:
                ShowVoronoiTools();
                break;
            case HeightGeneratorTool.Type.Perlin:
                ShowPerlinTools();
                break;
            case HeightGeneratorTool.Type.Fractal:
                ShowFractalTools();
                break;
            case HeightGeneratorTool.Type.Smooth:
                ShowSmoothTools();
                break;
			case HeightGeneratorTool.Type.Normalize:
				ShowNormalizeTools();
				break;
        }
    }

    /// <summary>
    /// If any existing detail prototype already matches this asset in every compared property,
    /// nothing changes. Otherwise the prototype at index is overwritten. The modified array is
    /// assigned back to terrainData, because that is how the change takes effect.
    /// </summary>
    private void ReplaceDetail(TerrainData terrainData, DataStore.InfoBase ib, int index)
    {
        if (ib is DetailTextureDataStore.TextureInfo)
        {
            DetailTextureDataStore.TextureInfo texIb = (DetailTextureDataStore.TextureInfo)ib;
            Texture2D asTexture = (Texture2D)texIb.m_texture;
            for (int i = 0; i < terrainData.detailPrototypes.Length; ++i)
            {
                DetailPrototype dp = terrainData.detailPrototypes[i];
                // The render mode counts as matching only when the billboard flag agrees:
                // billboard grass with m_billboard, plain grass without it.
                bool rendermode = (dp.renderMode == DetailRenderMode.GrassBillboard && texIb.m_billboard) ||
                    (dp.renderMode == DetailRenderMode.Grass && !texIb.m_billboard);
                if (dp.prototypeTexture == asTexture
                    && dp.noiseSpread == texIb.m_noiseSpread
                    && Mathf.Approximately(dp.minWidth, texIb.m_minMaxWidth.x)
                    && Mathf.Approximately(dp.maxWidth, texIb.m_minMaxWidth.y)
                    && Mathf.Approximately(dp.minHeight, texIb.m_minMaxHeight.x)
                    && Mathf.Approximately(dp.maxHeight, texIb.m_minMaxHeight.y)
                    && dp.healthyColor == texIb.m_brightColor
                    && dp.dryColor == texIb.m_darkColor
                    && rendermode)
                {
                    return;
                }
            }
            DetailPrototype[] detailPrototypes = terrainData.detailPrototypes;
            // A texture detail clears the mesh prototype and turns usePrototypeMesh off. The mesh
            // branch below does the reverse and uses VertexLit.
            detailPrototypes[index].renderMode = texIb.m_billboard ? DetailRenderMode.GrassBillboard : DetailRenderMode.Grass;
            detailPrototypes[index].prototype = null;
            detailPrototypes[index].prototypeTexture = asTexture;
            detailPrototypes[index].minWidth = texIb.m_minMaxWidth.x;
            detailPrototypes[index].maxWidth = texIb.m_minMaxWidth.y;
            detailPrototypes[index].minHeight = texIb.m_minMaxHeight.x;
            detailPrototypes[index].maxHeight = texIb.m_minMaxHeight.y;
            detailPrototypes[index].noiseSpread = texIb.m_noiseSpread;
            detailPrototypes[index].healthyColor = texIb.m_brightColor;
            detailPrototypes[index].dryColor = texIb.m_darkColor;
            detailPrototypes[index].usePrototypeMesh = false;
            terrainData.detailPrototypes = detailPrototypes;
        }
        else if (ib is AssetDataStore.AssetInfo)
        {
            AssetDataStore.AssetInfo modelIb = (AssetDataStore.AssetInfo)ib;
            GameObject prefab = modelIb.m_gameObject;
            for (int i = 0; i < terrainData.detailPrototypes.Length; ++i)
            {
                DetailPrototype dp = terrainData.detailPrototypes[i];
                if (dp.prototype == prefab
                    && dp.noiseSpread == modelIb.m_noiseSpread
                    && Mathf.Approximately(dp.minWidth, modelIb.m_minMaxWidth.x)
                    && Mathf.Approximately(dp.maxWidth, modelIb.m_minMaxWidth.y)
                    && Mathf.Approximately(dp.minHeight, modelIb.m_minMaxHeight.x)
                    && Mathf.Approximately(dp.maxHeight, modelIb.m_minMaxHeight.y)
                    && dp.healthyColor == modelIb.m_brightColor
                    && dp.dryColor == modelIb.m_darkColor)
                {
                    return;
                }
            }
            DetailPrototype[] detailPrototypes = terrainData.detailPrototypes;
            detailPrototypes[index].renderMode = DetailRenderMode.VertexLit;
            detailPrototypes[index].prototype = modelIb.m_gameObject;
            detailPrototypes[index].prototypeTexture = null;
            detailPrototypes[index].minWidth = modelIb.m_minMaxWidth.x;
            detailPrototypes[index].maxWidth = modelIb.m_minMaxWidth.y;
            detailPrototypes[index].minHeight = modelIb.m_minMaxHeight.x;
            detailPrototypes[index].maxHeight = modelIb.m_minMaxHeight.y;
            detailPrototypes[index].noiseSpread = modelIb.m_noiseSpread;
            detailPrototypes[index].healthyColor = modelIb.m_brightColor;
            detailPrototypes[index].dryColor = modelIb.m_darkColor;
            detailPrototypes[index].usePrototypeMesh = true;
            terrainData.detailPrototypes = detailPrototypes;
        }
    }

    /// <summary>
    /// The layer at index is zeroed before its prototype is removed, while index still refers to
    /// that layer. The prototypes are then refreshed to match the new array.
    /// </summary>
    private void RemoveDetail(TerrainData terrainData, int index)
    {
        DetailPrototype[] prototypes = Utilities.RemoveAt(terrainData.detailPrototypes, index);
        int[,] clearSet = new int[terrainData.detailResolution, terrainData.detailResolution];
        terrainData.SetDetailLayer(0, 0, index, clearSet);
        terrainData.detailPrototypes = prototypes;
        terrainData.RefreshPrototypes();
    }

    /// <summary>
    /// Nothing changes if any tree prototype already uses this prefab. Otherwise the prototype at
    /// index is replaced. The placeable's object must be a TreeObject, because its bend factor is
    /// read through a cast.
    /// </summary>
    private void ReplaceTree(TerrainData terrainData, PlaceableDataStore.PlaceableInfo ti, int index)
    {
        for (int i = 0; i < terrainData.treePrototypes.Length; ++i)
        {
            TreePrototype prototype = terrainData.treePrototypes[i];
            if (prototype.prefab == ti.m_gameObject.gameObject)
            {
                return;
            }
        }
        TreePrototype[] prototypes = terrainData.treePrototypes;
        prototypes[index].prefab = ti.m_gameObject.gameObject;
        prototypes[index].bendFactor = ((TreeObject)ti.m_gameObject).m_bendFactor;
        terrainData.treePrototypes = prototypes;
    }

    /// <summary>
    /// FindObjectsOfTypeAll also returns inactive terrains. Each terrain gets its own 4-column grid
    /// of splat textures, and its selection is kept in m_selectedUsedTexture.
    /// </summary>
    private void ShowUsedTextures()
    {
        GUILayout.Label(Locale.Get("ID_TEXTURES_IN_USE"));
        Terrain[] terrains = Resources.FindObjectsOfTypeAll(typeof(Terrain)) as Terrain[];
        for (int j = 0; j < terrains.Length; ++j)
        {
            GUILayout.BeginVertical();
            if (m_selectedUsedTexture.Length != terrains.Length)
            {
                m_selectedUsedTexture = new int[terrains.Length];
            }

            Texture[] spp = new Texture[terrains[j].terrainData.splatPrototypes.Length];
            for (int i = 0; i < spp.Length; ++i)
            {
                spp[i] = terrains[j].terrainData.splatPrototypes[i].texture;
            }

            m_selectedUsedTexture[j] = SelectionGrid(m_selectedUsedTexture[j], spp, 4, "Empty");
            GUILayout.EndVertical();
        }
    }

    /// <summary>
    /// Resizes the per-texture settings to match the number of splat textures, keeping the
    /// overlapping prefix. Four sets with six textures copy four and fill two with defaults (0 to
    /// 60 degrees, height up to 0.3). Six sets with three textures keep the first three. Equal
    /// lengths leave the array untouched.
    /// </summary>
    private static void AdjustTextureSettingsSize(ref TexturePreset.TextureSet[] p, TextureDataStore.TextureInfo[] sp)
    {
        if (sp.Length != p.Length)
        {
            TexturePreset.TextureSet[] resized = new TexturePreset.TextureSet[sp.Length];
            int copyLen = p.Length;
            if (resized.Length < copyLen)
            {
                copyLen = resized.Length;
            }
            Array.Copy(p, resized, copyLen);
            if (resized.Length > copyLen)
            {
                // fill rest with defaults
                TexturePreset.TextureSet fill = new TexturePreset.TextureSet();
                {
                    fill.m_minAngle = 0f;
                    fill.m_maxAngle = 60f;
                    fill.m_minHeight = 0f;
                    fill.m_maxHeight = 0.3f;
                    fill.m_heightContribution = 1f;
                    fill.m_slopeContribution = 1f;
                    fill.m_blendMultiply = true;
                };

                for (int i = copyLen; i < resized.Length; ++i)
                {
                    resized[i] = fill;
                }
            }
            p = resized;
        }
    }

    private bool m_textureSelectionShow = false;
    private int m_textureSelection = 0;
    private Vector2 m_texturingToolsScrollPos;
    private Vector2 m_texturingToolsScrollShowPos;

    /// <summary>
    /// With edit true, it shows a full settings editor for each texture of the working texture
    /// preset. With edit false, it shows only thumbnails. author adds a Replace button for each
    /// texture slot in both views.
    /// </summary>
    private void ShowTexturingToolsSettings(bool edit, bool author)
    {
        Rect listRect = new Rect();
        TexturePreset currentSelection = m_texturePresets[0] as TexturePreset;
        if (edit)
        {
            ShowDropDown(Locale.Get("ID_PRESET"), ref m_textureSelection, ref m_textureSelectionShow, ref listRect, m_texturePresets, false);

            m_texturingToolsScrollPos = GUILayout.BeginScrollView(m_texturingToolsScrollPos);

            GUI.changed = false;

            currentSelection.m_slopeActive = GUILayout.Toggle(currentSelection.m_slopeActive, Locale.Get("ID_SLOPE_ACTIVE"));
            ShowSlider(Locale.Get("ID_SLOPES_SOFTNESS"), ref currentSelection.m_slopeSoftness, 0f, 1f);
            currentSelection.m_heightActive = GUILayout.Toggle(currentSelection.m_heightActive, Locale.Get("ID_HEIGHT_ACTIVE"));
            ShowSlider(Locale.Get("ID_HEIGHT_SOFTNESS"), ref currentSelection.m_heightSoftness, 0f, 1f);

            TextureDataStore.TextureInfo[] spp = m_gameState.m_terrainManager.splatPrototypes;

            // Runs before the loop, so m_textureSettings[i] exists for every splat index i.
            AdjustTextureSettingsSize(ref currentSelection.m_textureSettings, spp);

            for (int i = 0; i < spp.Length; ++i)
            {
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.BeginHorizontal();
                currentSelection.m_textureSettings[i].m_blendMultiply = GUILayout.Toggle(currentSelection.m_textureSettings[i].m_blendMultiply, Locale.Get("ID_BLEND_MULTIPLY"));
                currentSelection.m_textureSettings[i].m_disabled = GUILayout.Toggle(currentSelection.m_textureSettings[i].m_disabled, Locale.Get("ID_DISABLED"));
                GUILayout.EndHorizontal();
                // The contribution sliders appear only when a set does not blend by multiplying.
                if (!currentSelection.m_textureSettings[i].m_blendMultiply)
                {
                    ShowSlider("Slope Contribution", ref currentSelection.m_textureSettings[i].m_slopeContribution, 0f, 1f);
                }
                ShowSlider(Locale.Get("ID_MIN_ANGLE"), ref currentSelection.m_textureSettings[i].m_minAngle, 0f, 90f);
                ShowSlider(Locale.Get("ID_MAX_ANGLE"), ref currentSelection.m_textureSettings[i].m_maxAngle, 0f, 90f);
                if (!currentSelection.m_textureSettings[i].m_blendMultiply)
                {
                    ShowSlider("Height Contribution", ref currentSelection.m_textureSettings[i].m_heightContribution, 0f, 1f);
                }
                ShowSlider(Locale.Get("ID_MIN_HEIGHT"), ref currentSelection.m_textureSettings[i].m_minHeight, -1024f, 1024f);
                ShowSlider(Locale.Get("ID_MAX_HEIGHT"), ref currentSelection.m_textureSettings[i].m_maxHeight, -1024f, 1024f);

                GUILayout.BeginHorizontal();
                GUILayout.Box(spp[i].m_texture, GUILayout.Width(43), GUILayout.Height(43));
                if (author)
                {
                    GUILayout.BeginVertical();
                    if (GUILayout.Button(Locale.Get("ID_REPLACE"), "MiniButton"))
                    {
                        // Replaces terrain texture slot i with the texture currently selected in
                        // the asset browser.
                        m_gameState.m_terrainManager.ReplaceTexture(i, m_assetBrowser.GetSelectedAsTextureInfo());
                    }
                    GUILayout.EndVertical();
                }
                GUILayout.EndHorizontal();

                GUILayout.EndVertical();
            }

            // Any edit inside the scroll view switches the preset dropdown back to Custom.
            if (GUI.changed)
            {
                m_textureSelection = 0;
            }
            GUILayout.EndScrollView();
            if (ShowDropDown(string.Empty, ref m_textureSelection, ref m_textureSelectionShow, ref listRect, m_texturePresets, true))
            {
                HandleGeneratorSelectionChange(m_textureSelection, m_texturePresets);
            }
        }
        else
        {
            m_texturingToolsScrollShowPos = GUILayout.BeginScrollView(m_texturingToolsScrollShowPos);
            TextureDataStore.TextureInfo[] spp = m_gameState.m_terrainManager.splatPrototypes;

            // The settings are resized even in thumbnail mode, so the preset that TextureTool
            // receives in OnGUI matches the current number of textures.
            AdjustTextureSettingsSize(ref currentSelection.m_textureSettings, spp);
			
            for (int i = 0; i < spp.Length; ++i)
            {
                GUILayout.BeginHorizontal(GUI.skin.box);
                GUILayout.Box(spp[i].m_texture, GUILayout.Width(64), GUILayout.Height(64));
                if (author)
                {
                    GUILayout.BeginVertical();
                    if (GUILayout.Button(Locale.Get("ID_REPLACE"), "MiniButton"))
                    {
                        m_gameState.m_terrainManager.ReplaceTexture(i, m_assetBrowser.GetSelectedAsTextureInfo());
                    }
                    GUILayout.EndVertical();
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
        }
    }

    /// <summary>
    /// Create-mode texture panel: seed, full settings editor, then Apply runs a TextureGenerator
    /// over the working texture preset.
    /// </summary>
    private void ShowTexturingTools()
    {
        TexturePreset currentSelection = m_texturePresets[0] as TexturePreset;
        ShowGeneratorSeed(currentSelection);
        

        ShowTexturingToolsSettings(true, true);

        if (ShowGeneratorApply(currentSelection))
        {
            TextureGenerator generator = new TextureGenerator(currentSelection, m_gameState.m_terrainManager);
            generator.Apply();
        }
    }

    private Vector2 m_treesToolsScrollShowPos;

    private void ShowTreeTools()
    {
    }

    private void HandleCreationToolShortcuts()
    {
    }

    /// <summary>
    /// The old index is read before -1 is replaced with 0. The first draw therefore counts as a
    /// change and also refreshes the asset browser.
    /// </summary>
    private void ShowCreationTools()
    {
        int oldCreateToolSelection = m_createSelectedToolInt;
        HandleCreationToolShortcuts();
        if (m_createSelectedToolInt == -1)
        {
			m_createSelectedToolInt = 0;
        }
        m_createSelectedToolInt = GUILayout.Toolbar(m_createSelectedToolInt, GUIResources.terrainTool_CreateTools);
        if (oldCreateToolSelection != m_createSelectedToolInt)
        {
            RefreshAssetBrowser();
            m_assetBrowser.ResetGuiContent();
        }

        GUILayout.Space(10);
        switch (createSelectedTool)
        {
			case CreatorToolType.Generate:
                ShowGenerationTools();
                break;
			case CreatorToolType.Texture:
                ShowTexturingTools();
                break;
			case CreatorToolType.Tree:
                ShowTreeTools();
                break;
        }
    }

    private void HandleEditToolShortcuts()
    {
    }

    private Vector2 m_settingsToolsScrollShowPos;

    /// <summary>
    /// Edits the Weather and Fog components on the object tagged Weather directly, through ref
    /// fields. Either section is skipped if its component is missing.
    /// </summary>
    private void ShowSettingsTools()
    {

        m_settingsToolsScrollShowPos = GUILayout.BeginScrollView(m_settingsToolsScrollShowPos);
        GameObject weatherObj = GameObject.FindGameObjectWithTag("Weather");
        if (weatherObj != null)
        {
            Weather weather = weatherObj.GetComponent<Weather>();
            if (weather != null)
            {
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.Label(Locale.Get("ID_DAY_NIGHT_SETTINGS"));
                ShowSlider(Locale.Get("ID_SUN_ROTATION_AXIS_X"), ref weather.m_sunRotationAxis.x, -1f, 1f);
                ShowSlider(Locale.Get("ID_SUN_ROTATION_AXIS_Y"), ref weather.m_sunRotationAxis.y, -1f, 1f);
                ShowSlider(Locale.Get("ID_SUN_ROTATION_AXIS_Z"), ref weather.m_sunRotationAxis.z, -1f, 1f);

                float dayLength = weather.dayLength;
                float nightLength = weather.nightLength;
                // Day and night lengths are properties rather than fields. Their setters run only
                // when the slider actually changes, and both are limited to m_timeOfADay.
                GUI.changed = false;
                ShowSlider(Locale.Get("ID_LENGTH_OF_DAY"), ref dayLength, 0f, weather.m_timeOfADay);
                if (GUI.changed)
                {
                    weather.dayLength = dayLength;
                }
                GUI.changed = false;
                ShowSlider(Locale.Get("ID_LENGTH_OF_NIGHT"), ref nightLength, 0f, weather.m_timeOfADay);
                if (GUI.changed)
                {
                    weather.nightLength = nightLength;
                }
                GUILayout.EndVertical();
            }
            Fog fog = weatherObj.GetComponent<Fog>();
            if (fog != null)
            {
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.Label(Locale.Get("ID_FOG_SETTINGS"));
                ShowSlider(Locale.Get("ID_FOG_HEIGHT_FALLOFF"), ref fog.m_fogHeightFalloff, 0f, 100f);
                ShowSlider(Locale.Get("ID_FOG_DENSITY"), ref fog.m_fogDensity, 0f, 10f);
                ShowSlider(Locale.Get("ID_FOG_OFFSET"), ref fog.m_fogDensityOffset, 0f, 100f);
                ShowSlider(Locale.Get("ID_FOG_GROUND_ZERO"), ref fog.m_fogGroundLevel, -500f, 500f);
                GUILayout.EndVertical();
            }
        }
        GUILayout.EndScrollView();
    }

	/// <summary>
	/// Flatten target height. It is set by the Target slider or by a secondary click that samples
	/// the terrain.
	/// </summary>
	private float m_targetHeight = 0f;

    /// <summary>
    /// Refreshes the asset browser when the edit tool changes, including the first draw where -1
    /// becomes 0. It then shows the brush pane for the height and texture tools, or size and
    /// density sliders for trees.
    /// </summary>
    private void ShowEditingTools()
    {
        int oldEditToolSelection = m_editSelectedToolInt;
        HandleEditToolShortcuts();
        if (m_editSelectedToolInt == -1)
        {
			m_editSelectedToolInt = 0;
        }
        m_editSelectedToolInt = GUILayout.Toolbar(m_editSelectedToolInt, GUIResources.terrainTool_EditTools);
        if (oldEditToolSelection != m_editSelectedToolInt)
        {
            RefreshAssetBrowser();
            m_assetBrowser.ResetGuiContent();
        }

        GUILayout.Space(10);
        if (editSelectedTool == EditTool.Type.RaiseLower || editSelectedTool == EditTool.Type.Flatten || editSelectedTool == EditTool.Type.Smooth || editSelectedTool == EditTool.Type.Texture)
        {
            FillBrushesPane();
            if(editSelectedTool == EditTool.Type.Texture)
            {
                GUILayout.Label(Locale.Get("ID_TEXTURES_IN_USE"));
                ShowTexturingToolsSettings(false, true);
            }
        }
        else if (editSelectedTool == EditTool.Type.Tree)
        {
            // Tree brushes allow sizes up to 1000, while the brush pane caps size at 100.
            // Switching tools shares m_size, so the brush pane clamps a larger tree size back
            // down.
            ShowSlider(Locale.Get("ID_SIZE"), ref m_size, 1, 1000);
            ShowSlider(Locale.Get("ID_DENSITY"), ref m_treesDensity, 0.01f, 1f);
        }
    }

	/// <summary>
	/// Draws an 8-column brush grid from the cache, then the size and strength sliders, plus a
	/// target slider for flatten or texture.
	/// </summary>
	private void FillBrushesPane()
	{
		GUIContent[] contents = new GUIContent[m_brushInfo.Count];
		for (int i = 0; i < contents.Length; ++i)
		{
			contents[i] = m_brushInfo[i].m_guiContent;
		}
		m_selectedBrush = SelectionGrid(m_selectedBrush, contents, 8, "Empty");
        
        GUILayout.BeginHorizontal();
		ShowSlider(Locale.Get("ID_SIZE"), ref m_size, 1, 100);
		GUILayout.EndHorizontal();
		GUILayout.BeginHorizontal();
		ShowSlider(Locale.Get("ID_STRENGTH"), ref m_strength, c_minBrushStrength, 1f);
		GUILayout.EndHorizontal();
		
		if (editSelectedTool == EditTool.Type.Flatten)
		{
			// The slider works on a copy, and the field is written only when the copy changes. A
			// sampled height outside -1024..1024 therefore survives until the user moves the
			// slider.
			float old = m_targetHeight;
			float tmp = old;
			ShowSlider(Locale.Get("ID_TARGET"), ref tmp, -1024, 1024);
			if (tmp != old)
			{
				m_targetHeight = tmp;
			}
		}
		if (editSelectedTool == EditTool.Type.Texture)
		{
			ShowSlider(Locale.Get("ID_TARGET"), ref m_targetTextureStrength, 0f, 1f);
		}
	}

    private void HandleModeShortcuts()
    {
    }

    /// <summary>
    /// Does nothing until the game has started. The brush cache is rebuilt on every GUI pass, so
    /// brush stores added at run time appear.
    /// </summary>
    public override void OnToolGUI()
    {
        if (!m_gameState.m_gameStarted)
        {
            return;
        }

        BuildBrushCache();

        int oldMode = m_editorModeInt;
        HandleModeShortcuts();

        // A first draw selects Create. Because oldMode was -1, the asset browser is refreshed too.
        if (m_editorModeInt == -1)
        {
            m_editorModeInt = (int)EditorMode.Create;
        }
        m_editorModeInt = GUILayout.Toolbar(m_editorModeInt, GUIResources.terrainTool_EditorModes, GUI.skin.button);
        if (oldMode != m_editorModeInt)
        {
            RefreshAssetBrowser();
            m_assetBrowser.ResetGuiContent();
        }

        GUILayout.Space(10);
        switch (editorMode)
        {
			case EditorMode.Create:
                ShowCreationTools();
                break;
			case EditorMode.Edit:
                ShowEditingTools();
                break;
			case EditorMode.Settings:
                ShowSettingsTools();
                break;
        }
    }

	/// <summary>
	/// Releases the shared brush, then points the asset browser at the stores for the current tool:
	/// textures for texture tools, placeables filtered to TreeObject for tree tools, none
	/// otherwise.
	/// </summary>
	public override void RefreshAssetBrowser()
	{
        if (m_cachedBrush != null)
        {
            m_cachedBrush.Release();
            m_cachedBrush = null;
        }

		if (editorMode == EditorMode.Create)
		{
			if (createSelectedTool == CreatorToolType.Texture)
			{
                m_assetBrowser.ReplaceDataStores(DataStoreManager.textureDataStores);
			}
			else if (createSelectedTool == CreatorToolType.Tree)
			{
                m_assetBrowser.m_placeableType = typeof(TreeObject);
				m_assetBrowser.ReplaceDataStores(DataStoreManager.placeableDataStores);
			}
			else
			{
				m_assetBrowser.ClearDataStores();
			}
		}
		else if (editorMode == EditorMode.Edit)
		{
			if (editSelectedTool == EditTool.Type.Texture)
			{
				m_assetBrowser.ReplaceDataStores(DataStoreManager.textureDataStores);
			}
			else if (editSelectedTool == EditTool.Type.Tree)
			{
				m_assetBrowser.m_placeableType = typeof(TreeObject);
				m_assetBrowser.ReplaceDataStores(DataStoreManager.placeableDataStores);			
			}
			else {
				m_assetBrowser.ClearDataStores();
			}
		}
	}


    /// <summary>
    /// Maps uv to a 32 by 32 area grid and counts each area only the first time it is touched. For
    /// example, uv (0.5, 0.25) gives x 16, y 8, index 272. After 10 distinct areas, the delayed
    /// modifications are flushed even though the stroke continues.
    /// </summary>
    private void ModifyHeightAt(Vector2 uv)
    {
        const int areaRes = 32;
        int x = Mathf.Clamp((int)(uv.x * areaRes), 0, areaRes - 1);
        int y = Mathf.Clamp((int)(uv.y * areaRes), 0, areaRes - 1);

        int index = y * areaRes + x;
        if (!m_heightModifiedAreas[index])
        {
            m_heightModifiedAreas[index] = true;

            if (++m_heightModifiedAreaCount >= 10)
            {
                ApplyHeightModifications();
            }
        }
    }

    private int m_heightModifiedAreaCount = 0;

    /// <summary>
    /// Clears all 1024 flags and the counter before asking the terrain manager to apply its delayed
    /// height modifications.
    /// </summary>
    private void ApplyHeightModifications()
    {
        for (int i = 0; i < 1024; ++i)
        {
            m_heightModifiedAreas[i] = false;
        }
        m_heightModifiedAreaCount = 0;
        m_gameState.m_terrainManager.ApplyDelayedModifications();
    }

    /// <summary>
    /// Handles Edit-mode strokes. The secondary action is checked first, so if both actions are
    /// held, the secondary one wins.
    /// </summary>
    protected void OnGUI()
    {
        if (!m_gameState.m_gameStarted)
        {
            return;
        }

        Prepare();

        if (editorMode == EditorMode.Edit)
        {
            Event evt = Event.current;

            if (SettingsManager.GetKey(SettingsManager.InputKeyType.ToolActionSecondary, evt))
            {
                // Secondary click with flatten samples the interpolated terrain height under the
                // cursor as the new target.
                if (editSelectedTool == EditTool.Type.Flatten)
                {
                    Vector2 uv;
                    Vector3 pos;
                    if (Raycast(out uv, out pos))
                    {
						SanitizeInput();
                        m_targetHeight = m_gameState.m_terrainManager.GetInterpolatedHeight(uv.x, uv.y);
                    }
                }
                else if (editSelectedTool == EditTool.Type.Tree)
                {
                    Vector2 uv;
                    Vector3 pos;
                    if (Raycast(out uv, out pos))
                    {
						SanitizeInput();
                        TreeTool tool = new TreeTool();
                        tool.m_gameState = m_gameState;
                        tool.m_size = m_size;
                        // Higher density means tighter spacing. Density 0.5 gives Lerp(15, 0.1,
                        // 0.5) = 7.55, density 1 gives 0.1, and the slider minimum of 0.01 gives
                        // about 14.85.
                        tool.m_spacing = Mathf.Lerp(c_heighmapBrushScale, c_strengthStep, m_treesDensity);
                        tool.m_strength = m_strength;
                        // Places a single tree only on the first key-down frame with size 1.
                        // Holding the key, or using a larger size, paints by brush instead.
                        tool.m_singleTree = SettingsManager.GetKeyDown(SettingsManager.InputKeyType.ToolActionSecondary) && m_size == 1;
                        // Secondary strokes set m_clear, which the primary tree branch leaves
                        // unset. Holding Control sets m_clearSelectedOnly.
                        tool.m_clear = true;
						tool.m_clearSelectedOnly = UnityEngine.Event.current.control;
                        tool.m_tool = editSelectedTool;
                        tool.m_brush = GetTreeBrush(tool.m_size);
                        tool.Operate(pos, m_assetBrowser.GetSelectedAsPlaceableInfo().m_gameObject);
                    }
                }
                else if (editSelectedTool == EditTool.Type.RaiseLower)
                {
                    Vector2 uv;
                    Vector3 pos;
                    if (Raycast(out uv, out pos))
                    {
						SanitizeInput();
                        HeightmapTool tool = new HeightmapTool();
                        tool.m_gameState = m_gameState;
                        tool.m_size = m_size;
                        // The negated strength lowers terrain. Strength 0.5 becomes -0.5 * 15 =
                        // -7.5.
                        tool.m_strength = -m_strength * c_heighmapBrushScale;
                        tool.m_brush = GetSelectedBrush(m_size);
                        tool.m_target = m_targetHeight;
                        tool.m_tool = editSelectedTool;
                        tool.Operate(uv, 0);
                        ModifyHeightAt(uv);
                    }
                }
            }
            else if (SettingsManager.GetKey(SettingsManager.InputKeyType.ToolActionPrimary, evt))
            {
                if (editSelectedTool == EditTool.Type.Tree)
                {
                    Vector2 uv;
                    Vector3 pos;
                    if (Raycast(out uv, out pos))
                    {
						SanitizeInput();
                        TreeTool tool = new TreeTool();
                        tool.m_gameState = m_gameState;
                        tool.m_size = m_size;
                        tool.m_spacing = Mathf.Lerp(c_heighmapBrushScale, c_strengthStep, m_treesDensity);
                        tool.m_strength = m_strength;
                        tool.m_singleTree = SettingsManager.GetKeyDown(SettingsManager.InputKeyType.ToolActionPrimary) && m_size == 1;
						tool.m_clearSelectedOnly = UnityEngine.Event.current.control;
                        tool.m_tool = editSelectedTool;
                        tool.m_brush = GetTreeBrush(tool.m_size);
                        tool.Operate(pos, m_assetBrowser.GetSelectedAsPlaceableInfo().m_gameObject);
                    }
                }
                else if (editSelectedTool == EditTool.Type.Texture)
                {
                    Vector2 uv;
                    Vector3 pos;
                    if (Raycast(out uv, out pos))
                    {
						SanitizeInput();
                        TextureTool tool = new TextureTool();
                        tool.m_gameState = m_gameState;
                        tool.m_size = m_size;
                        tool.m_strength = m_strength;
                        tool.m_brush = GetSelectedBrush(tool.m_size);
                        tool.m_target = m_targetTextureStrength;
                        tool.m_tool = editSelectedTool;
                        tool.m_texturesPreset = (TexturePreset)m_texturePresets[0];
                        // The texture index passed to Operate is the terrain slot that FindTexture
                        // reports for the asset browser's current texture.
                        int index = m_gameState.m_terrainManager.FindTexture(m_assetBrowser.GetSelectedAsTextureInfo());
                        tool.Operate(uv, index);
                    }
                }
                else
                {
                    // Covers the remaining edit tools: raise/lower, flatten and smooth.
                    Vector2 uv;
                    Vector3 pos;
                    if (Raycast(out uv, out pos))
                    {
						SanitizeInput();
                        HeightmapTool tool = new HeightmapTool();
                        tool.m_gameState = m_gameState;
                        tool.m_size = m_size;
                        // Raise/lower and flatten use strength * 15. Smooth overrides this with
                        // the unscaled strength.
                        tool.m_strength = m_strength * c_heighmapBrushScale;
						if (editSelectedTool == EditTool.Type.Smooth)
						{
							tool.m_strength = m_strength;
						}
                        tool.m_brush = GetSelectedBrush(m_size);
                        tool.m_target = m_targetHeight;
                        tool.m_tool = editSelectedTool;
                        tool.Operate(uv, 0);
                        ModifyHeightAt(uv);
                    }
                }
            }

            // Releasing either action flushes any height areas still pending from ModifyHeightAt.
            if (SettingsManager.GetKeyUp(SettingsManager.InputKeyType.ToolActionPrimary, evt) || SettingsManager.GetKeyUp(SettingsManager.InputKeyType.ToolActionSecondary, evt))
            {
                ApplyHeightModifications();
            }

            // The preview is positioned only on Repaint, once per frame, rather than for every
            // input event.
            if (evt.type == EventType.Repaint)
            {
                UpdatePreviewBrush();
            }
        }
    }
}
