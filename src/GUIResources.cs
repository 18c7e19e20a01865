/*
 * Builds and caches the GUIContent objects that the editor toolbars and panels use: icons loaded
 * from Resources paired with localized tooltips, or localized labels paired with tooltips. Every
 * public getter calls Prepare first, and Prepare builds the whole set once and then sets
 * m_isReady. Invalidate only clears that flag, so the next getter rebuilds everything with
 * whatever Locale.Get returns at that time. The layout sizes are plain public static fields that
 * any code can read or change.
 */
using UnityEngine;

public static class GUIResources
{
	/// <summary>
	/// Guards the one-time build. Only Invalidate resets it.
	/// </summary>
	private static bool m_isReady = false;

	/// <summary>
	/// Cached contents stay null until the first Prepare call.
	/// </summary>
	private static GUIContent m_assetBrowser_HorizontalLayoutIcon = null;
	private static GUIContent m_assetBrowser_VerticalLayoutIcon = null;
	private static GUIContent[] m_terrainTool_EditorModes = null;
	private static GUIContent[] m_terrainTool_EditTools = null;
	private static GUIContent[] m_terrainTool_CreateTools = null;
	private static GUIContent[] m_terrainTool_GenerateTools = null;
	private static GUIContent[] m_terrainTool_BlendModes = null;
	private static GUIContent[] m_terrainTool_VoronoiTypes = null;
	private static GUIContent[] m_terrainTool_SmoothNeighbourhoodTypes = null;
	private static GUIContent m_console_Collapse = null;
	private static GUIContent[] m_camera_mode = null;

	private static GUIContent m_newLevel = null;
	private static GUIContent m_saveLevel = null;
	private static GUIContent m_loadLevel = null;
	private static GUIContent m_undergroundView = null;
	private static GUIContent m_sceneScreenshot = null;
	private static GUIContent m_sceneScreenshotWithGUI = null;

	/// <summary>
	/// Shared layout sizes in GUI units, writable by any caller.
	/// </summary>
	public static float toolbarToolHeight = 30;
	public static float toolBarWidth1 = 310;
	public static float toolBarWidth2 = 410;
	public static float minimizedHeight = 20;
	public static float assetBrowserWidth = 310;
	public static float assetBrowserHeight = 220;

	/// <summary>
	/// Returns the wider 410 while SessionData.m_scenario is set, otherwise 310.
	/// </summary>
	public static float toolBarWidth { get { return (SessionData.m_scenario != null) ? toolBarWidth2 : toolBarWidth1; } }

	public static void Prepare()
	{
		if (!m_isReady)
		{
			// "as Texture2D" yields null when the asset is missing or is not a texture, which
			// leaves the content with no image rather than throwing.
			m_assetBrowser_HorizontalLayoutIcon = new GUIContent(Resources.Load("Editors/Icons/AssetBrowserHorizontal") as Texture2D);
			m_assetBrowser_VerticalLayoutIcon = new GUIContent(Resources.Load("Editors/Icons/AssetBrowserVertical") as Texture2D);
			// Label-and-tooltip pairs. Callers index these arrays, so reordering entries shifts
			// the meaning of every index.
			m_terrainTool_EditorModes = new GUIContent[]
			{
				new GUIContent(Locale.Get("ID_TE_CREATE"), Locale.Get("ID_TE_CREATE_TT")),
				new GUIContent(Locale.Get("ID_TE_EDIT"), Locale.Get("ID_TE_EDIT_TT")),
				new GUIContent(Locale.Get("ID_TE_SETTINGS"), Locale.Get("ID_TE_SETTINGS_TT")),
			};
			// Icon-only buttons whose text appears only as a tooltip.
			m_terrainTool_EditTools = new GUIContent[]
			{
				new GUIContent(Resources.Load("Editors/Icons/Terrain/TerrainToolHeight") as Texture2D, Locale.Get("ID_TE_HEIGHT_TT")),
				new GUIContent(Resources.Load("Editors/Icons/Terrain/TerrainToolFlatten") as Texture2D, Locale.Get("ID_TE_FLATTEN_TT")),
				new GUIContent(Resources.Load("Editors/Icons/Terrain/TerrainToolSmooth") as Texture2D, Locale.Get("ID_TE_SMOOTH_TT")),
				new GUIContent(Resources.Load("Editors/Icons/Terrain/TerrainToolTexture") as Texture2D, Locale.Get("ID_TE_TEXTURE_TT")),
				new GUIContent(Resources.Load("Editors/Icons/Terrain/TerrainToolTree") as Texture2D, Locale.Get("ID_TE_TREE_TT")),
			};
			// Text buttons for the create mode.
			m_terrainTool_CreateTools = new GUIContent[]
			{
				new GUIContent(Locale.Get("ID_TE_APPLYGENERATE"), Locale.Get("ID_TE_APPLYGENERATE_TT")),
				new GUIContent(Locale.Get("ID_TE_APPLYTEXTURE"), Locale.Get("ID_TE_APPLYTEXTURE_TT")),
			};
			// Icons for the generator filters, each with a tooltip.
			m_terrainTool_GenerateTools = new GUIContent[]
			{
				new GUIContent(Resources.Load("Editors/Icons/Terrain/voronoiIcon") as Texture2D, Locale.Get("ID_TE_VORONOI_FILTER_TT")),
				new GUIContent(Resources.Load("Editors/Icons/Terrain/perlinIcon") as Texture2D, Locale.Get("ID_TE_PERLIN_FILTER_TT")),
				new GUIContent(Resources.Load("Editors/Icons/Terrain/fractalIcon") as Texture2D, Locale.Get("ID_TE_FRACTAL_FILTER_TT")),
				new GUIContent(Resources.Load("Editors/Icons/Terrain/smoothIcon") as Texture2D, Locale.Get("ID_TE_SMOOTH_FILTER_TT")),
				new GUIContent(Resources.Load("Editors/Icons/Terrain/normalizeIcon") as Texture2D, Locale.Get("ID_TE_NORMALIZE_FILTER_TT")),
			};
			// Text options for how a result is combined.
			m_terrainTool_BlendModes = new GUIContent[]
			{
				new GUIContent(Locale.Get("ID_TE_BLEND"), Locale.Get("ID_TE_BLEND_TT")),
				new GUIContent(Locale.Get("ID_TE_ADD"), Locale.Get("ID_TE_ADD_TT")),
				new GUIContent(Locale.Get("ID_TE_SUB"), Locale.Get("ID_TE_SUB_TT")),
			};
			// Icon choices for the voronoi variant.
			m_terrainTool_VoronoiTypes = new GUIContent[]
			{
				new GUIContent(Resources.Load("Editors/Icons/Terrain/linearIcon") as Texture2D, Locale.Get("ID_TE_LINEAR_TT")),
				new GUIContent(Resources.Load("Editors/Icons/Terrain/sineIcon") as Texture2D, Locale.Get("ID_TE_SINE_TT")),
				new GUIContent(Resources.Load("Editors/Icons/Terrain/tangentIcon") as Texture2D, Locale.Get("ID_TE_TANGENT_TT")),
			};
			// Icon choices for the smoothing neighbourhood.
			m_terrainTool_SmoothNeighbourhoodTypes = new GUIContent[]
			{
				new GUIContent(Resources.Load("Editors/Icons/Terrain/mooreIcon") as Texture2D, Locale.Get("ID_TE_MOORE_TT")),
				new GUIContent(Resources.Load("Editors/Icons/Terrain/vonNeumannIcon") as Texture2D, Locale.Get("ID_TE_VONNEUMANN_TT")),
			};
			// Single text toggle with a tooltip.
			m_console_Collapse = new GUIContent(Locale.Get("ID_CON_COLLAPSE"), Locale.Get("ID_CON_COLLAPSE_TT"));
			// Text options for the two camera modes.
			m_camera_mode = new GUIContent[]
			{
				new GUIContent(Locale.Get("ID_CAMERA_MODE_EDITOR"), Locale.Get("ID_CAMERA_MODE_EDITOR_TT")),
				new GUIContent(Locale.Get("ID_CAMERA_MODE_GAME"), Locale.Get("ID_CAMERA_MODE_GAME_TT")),
			};

			// Icon buttons for level file actions, view and screenshots, each with only a tooltip.
			m_newLevel = new GUIContent(Resources.Load("Editors/Icons/newIcon") as Texture2D, Locale.Get("ID_NEW_LEVEL_TT"));
			m_loadLevel = new GUIContent(Resources.Load("Editors/Icons/loadIcon") as Texture2D, Locale.Get("ID_LOAD_LEVEL_TT"));
			m_saveLevel = new GUIContent(Resources.Load("Editors/Icons/saveIcon") as Texture2D, Locale.Get("ID_SAVE_LEVEL_TT"));
			m_undergroundView = new GUIContent(Resources.Load("Editors/Icons/undergroundIcon") as Texture2D, Locale.Get("ID_UNDERGROUND_VIEW_TT"));
			m_sceneScreenshot = new GUIContent(Resources.Load("Editors/Icons/screenshotIcon") as Texture2D, Locale.Get("ID_SCENE_SCREENSHOT_TT"));
			m_sceneScreenshotWithGUI = new GUIContent(Resources.Load("Editors/Icons/screenshotWithGUIIcon") as Texture2D, Locale.Get("ID_SCENE_SCREENSHOT_WITH_GUI_TT"));

			// Set only after every entry is built, so if any step throws, the next getter retries
			// the whole build.
			m_isReady = true;
		}
	}

	/// <summary>
	/// Objects already returned are not changed; callers holding old references keep the old text
	/// and icons until they call a getter again.
	/// </summary>
	public static void Invalidate()
	{
		m_isReady = false;
	}

	/// <summary>
	/// Each getter runs Prepare, which is only a flag check once the cache is built.
	/// </summary>
	public static GUIContent[] terrainTool_EditorModes { get { Prepare(); return m_terrainTool_EditorModes; } }
	public static GUIContent[] terrainTool_EditTools { get { Prepare(); return m_terrainTool_EditTools; } }
	public static GUIContent[] terrainTool_CreateTools { get { Prepare(); return m_terrainTool_CreateTools; } }
	public static GUIContent[] terrainTool_GenerateTools { get { Prepare(); return m_terrainTool_GenerateTools; } }
	public static GUIContent[] terrainTool_BlendModes { get { Prepare(); return m_terrainTool_BlendModes; } }
	public static GUIContent[] terrainTool_VoronoiTypes { get { Prepare(); return m_terrainTool_VoronoiTypes; } }
	public static GUIContent[] terrainTool_SmoothNeighbourhoodTypes { get { Prepare(); return m_terrainTool_SmoothNeighbourhoodTypes; } }
	public static GUIContent[] camera_mode { get { Prepare(); return m_camera_mode; } }
	public static GUIContent console_Collapse { get { Prepare(); return m_console_Collapse; } }
	public static GUIContent assetBrowser_HorizontalLayoutIcon { get { Prepare(); return m_assetBrowser_HorizontalLayoutIcon; } }
	public static GUIContent assetBrowser_VerticalLayoutIcon { get { Prepare(); return m_assetBrowser_VerticalLayoutIcon; } }

	public static GUIContent level_New { get { Prepare(); return m_newLevel; } }
	public static GUIContent level_Load { get { Prepare(); return m_loadLevel; } }
	public static GUIContent level_Save { get { Prepare(); return m_saveLevel; } }
	public static GUIContent undergroundView { get { Prepare(); return m_undergroundView; } }
	public static GUIContent sceneScreenshot { get { Prepare(); return m_sceneScreenshot; } }
	public static GUIContent sceneScreenshotWithGUI { get { Prepare(); return m_sceneScreenshotWithGUI; } }
}
