using UnityEngine;
using System.Collections.Generic;

[SettingsTarget]
public class SettingsManager : Singleton<SettingsManager>
{



    #region General
    /// <summary>
    /// The game actions that can be bound. The primary and secondary key maps are keyed by these
    /// values, so renaming or reordering entries may break saved bindings.
    /// </summary>
    public enum InputKeyType
    {
        ToolActionPrimary,
        ToolActionSecondary,
        ToolLevelUp,
        ToolLevelDown,
        ToolRotateLeft,
        ToolRotateRight,
        ToolIgnoreBridges,
        CameraRotateWithMouse,
        CameraRotateLeft,
        CameraRotateRight,
        CameraRotateUp,
        CameraRotateDown,
        CameraMoveWithMouse,
        CameraMoveLeft,
        CameraMoveRight,
        CameraMoveForward,
        CameraMoveBackward,
        CameraMoveCenter,
        CameraMoveFast,
        CameraZoomIn,
        CameraZoomOut,
        GameSpeed0,
        GameSpeed1,
        GameSpeed2,
        GameSpeed3,
        GameSpeedToggle,
        MessagePanel,
        UndergroundView,
        LargeMap,
        TransportZones,
        QuickSave,
        TakeScreenshot,
        HideGUI,
    }
    #endregion

    #region Properties

    #region General

    /// <summary>
    /// Non-null means some object currently owns keyboard input. All the key queries below return
    /// false until it is cleared.
    /// </summary>
    private GameObject m_inputStealer;
    public static GameObject inputStealer
    {
        get { return instance.m_inputStealer; }
        set { instance.m_inputStealer = value; }
    }

    /// <summary>
    /// Kept separately from inputStealer. The key queries here do not read it.
    /// </summary>
    private bool m_stealInputUI;
    public static bool stealInputUI
    {
        get { return instance.m_stealInputUI; }
        set { instance.m_stealInputUI = value; }
    }

    /// <summary>
    /// Fields marked [Setting] are persisted through GlobalSettings. The properties that forward
    /// into m_deviceSettings or m_platformSettings are stored by those components instead.
    /// </summary>
    [Setting]
    private string m_language = "English";
    public static string language
    {
        get { return instance.m_language; }
        set { instance.m_language = value; }
    }

    [Setting]
    private bool m_selectLanguage = true;
    public static bool selectLanguage
    {
        get { return instance.m_selectLanguage; }
        set { instance.m_selectLanguage = value; }
    }
    #endregion

    #region Screenshot
    public static bool openScreenshotFolder
    {
        get { return instance.m_deviceSettings.m_openScreenshotFolder; }
        set { instance.m_deviceSettings.m_openScreenshotFolder = value; }
    }

    public static int screenshotWidth
    {
        get { return instance.m_deviceSettings.m_screenshotWidth; }
        set { instance.m_deviceSettings.m_screenshotWidth = value; }
    }

    public static int screenshotHeight
    {
        get { return instance.m_deviceSettings.m_screenshotHeight; }
        set { instance.m_deviceSettings.m_screenshotHeight = value; }
    }
    #endregion

    #region Tools
    public static bool singleThreadedTools
    {
        get { return instance.m_deviceSettings.m_singleThreadedTools; }
        set { instance.m_deviceSettings.m_singleThreadedTools = value; }
    }

    public static int toolsThreadSleepTime
    {
        get { return instance.m_deviceSettings.m_toolsThreadSleepTime; }
        set { instance.m_deviceSettings.m_toolsThreadSleepTime = value; }
    }
    #endregion

    #region GUI
    private PlatformSettings m_platformSettings;
    #endregion

    #region CameraMap
    public static bool mouseZoom
    {
        get { return instance.m_platformSettings.m_mouseZoom; }
        set { instance.m_platformSettings.m_mouseZoom = value; }
    }

    public static bool mouseRotate
    {
        get { return instance.m_platformSettings.m_mouseRotate; }
        set { instance.m_platformSettings.m_mouseRotate = value; }
    }

    public static bool edgeScrolling
    {
        get { return instance.m_platformSettings.m_edgeScrolling; }
        set { instance.m_platformSettings.m_edgeScrolling = value; }
    }

    public static float mouseSensitivity
    {
        get { return instance.m_platformSettings.m_mouseSensitivity; }
        set { instance.m_platformSettings.m_mouseSensitivity = value; }
    }
    #endregion

    #region GraphicsSettings
    public static int screenWidth
    {
        get { return instance.m_deviceSettings.m_screenWidth; }
        set { instance.m_deviceSettings.m_screenWidth = value; }
    }
    public static int screenHeight
    {
        get { return instance.m_deviceSettings.m_screenHeight; }
        set { instance.m_deviceSettings.m_screenHeight = value; }
    }
    public static int refreshRate
    {
        get { return instance.m_deviceSettings.m_refreshRate; }
        set { instance.m_deviceSettings.m_refreshRate = value; }
    }
    /// <summary>
    /// Assigned straight to QualitySettings.vSyncCount at startup, so it counts vertical blanks
    /// between frames, with 0 meaning vsync is off.
    /// </summary>
    public static int vSync
    {
        get { return instance.m_deviceSettings.m_vSync; }
        set { instance.m_deviceSettings.m_vSync = value; }
    }
    public static bool fullScreen
    {
        get { return instance.m_deviceSettings.m_fullScreen; }
        set { instance.m_deviceSettings.m_fullScreen = value; }
    }
    public static int graphicDetails
    {
        get { return instance.m_deviceSettings.m_graphicDetails; }
        set { instance.m_deviceSettings.m_graphicDetails = value; }
    }

    /// <summary>
    /// Used as the overall quality level index in Awake, not only for shadows.
    /// </summary>
    public static int shadows
    {
        get { return instance.m_deviceSettings.m_shadows; }
        set { instance.m_deviceSettings.m_shadows = value; }
    }
    public static int reflection
    {
        get { return instance.m_deviceSettings.m_reflection; }
        set { instance.m_deviceSettings.m_reflection = value; }
    }
    public static int texturing
    {
        get { return instance.m_deviceSettings.m_texturing; }
        set { instance.m_deviceSettings.m_texturing = value; }
    }
    public static int lodDistance
    {
        get { return instance.m_deviceSettings.m_lodDistance; }
        set { instance.m_deviceSettings.m_lodDistance = value; }
    }
    public static bool hdrLighting
    {
        get { return instance.m_deviceSettings.m_hdrLighting; }
        set { instance.m_deviceSettings.m_hdrLighting = value; }
    }
    public static bool bloom
    {
        get { return instance.m_deviceSettings.m_bloom; }
        set { instance.m_deviceSettings.m_bloom = value; }
    }
    public static bool fog
    {
        get { return instance.m_deviceSettings.m_fog; }
        set { instance.m_deviceSettings.m_fog = value; }
    }
    public static bool ambientOcclusion
    {
        get { return instance.m_deviceSettings.m_ambientOcclusion; }
        set { instance.m_deviceSettings.m_ambientOcclusion = value; }
    }
    public static bool antialiasing
    {
        get { return instance.m_deviceSettings.m_antialiasing; }
        set { instance.m_deviceSettings.m_antialiasing = value; }
    }
    #endregion

    #region AudioSettings
    /// <summary>
    /// Applied to AudioListener.volume at startup, so the expected range is 0 to 1.
    /// </summary>
    [Setting]
    private float m_audioVolume = 0.5f;
    public static float audioVolume
    {
        get { return instance.m_audioVolume; }
        set { instance.m_audioVolume = value; }
    }

    [Setting]
    private float m_musicVolume = 0.5f;
    public static float musicVolume
    {
        get { return instance.m_musicVolume; }
        set { instance.m_musicVolume = value; }
    }

    [Setting]
    private float m_ambienceVolume = 0.25f;
    public static float ambienceVolume
    {
        get { return instance.m_ambienceVolume; }
        set { instance.m_ambienceVolume = value; }
    }

    [Setting]
    private bool m_playIngameMusic = true;
    public static bool playIngameMusic
    {
        get { return instance.m_playIngameMusic; }
        set { instance.m_playIngameMusic = value; }
    }

    [Setting]
    private bool m_playMainmenuMusic = true;
    public static bool playMainmenuMusic
    {
        get { return instance.m_playMainmenuMusic; }
        set { instance.m_playMainmenuMusic = value; }
    }

    public static AudioSpeakerMode speakerMode
    {
        get { return instance.m_deviceSettings.m_speakerMode; }
        set { instance.m_deviceSettings.m_speakerMode = value; }
    }
    #endregion

    #region CityProfile
    [Setting]
    private string m_playerName;
    public static string playerName
    {
        get { return instance.m_playerName; }
        set { instance.m_playerName = value; }
    }

    [Setting]
    private int m_playerGender;
    public static int playerGender
    {
        get { return instance.m_playerGender; }
        set { instance.m_playerGender = value; }
    }

    [Setting]
    private int m_headStyles;
    public static int headStyles
    {
        get { return instance.m_headStyles; }
        set { instance.m_headStyles = value; }
    }

    [Setting]
    private int m_clothStyles;
    public static int clothStyles
    {
        get { return instance.m_clothStyles; }
        set { instance.m_clothStyles = value; }
    }

    [Setting]
    private Color m_skinColor = new Color(0.953f, 0.733f, 0.506f, 1.0f);
    public static Color skinColor
    {
        get { return instance.m_skinColor; }
        set { instance.m_skinColor = value; }
    }

    [Setting]
    private Color m_hairColor = new Color(0.212f, 0.086f, 0.0f, 1.0f);
    public static Color hairColor
    {
        get { return instance.m_hairColor; }
        set { instance.m_hairColor = value; }
    }

    [Setting]
    private Color m_shirtColor = new Color(1, 0, 0, 1.0f);
    public static Color shirtColor
    {
        get { return instance.m_shirtColor; }
        set { instance.m_shirtColor = value; }
    }

    [Setting]
    private Color m_hatColor = new Color(1, 0, 0, 1.0f);
    public static Color hatColor
    {
        get { return instance.m_hatColor; }
        set { instance.m_hatColor = value; }
    }

    [Setting]
    private string m_companyName;
    public static string companyName
    {
        get { return instance.m_companyName; }
        set { instance.m_companyName = value; }
    }

    [Setting]
    private string m_companyLogo;
    public static string companyLogo
    {
        get { return instance.m_companyLogo; }
        set { instance.m_companyLogo = value; }
    }

    [Setting]
    private Color m_companyColor1 = Color.red;
    public static Color companyColor1
    {
        get { return instance.m_companyColor1; }
        set { instance.m_companyColor1 = value; }
    }

    [Setting]
    private Color m_companyColor2 = Color.white;
    public static Color companyColor2
    {
        get { return instance.m_companyColor2; }
        set { instance.m_companyColor2 = value; }
    }
    #endregion

    #region Misc
    [Setting]
    private bool m_playTutorial = true;
    public static bool playTutorial
    {
        get { return instance.m_playTutorial; }
        set { instance.m_playTutorial = value; }
    }

    [Setting]
    private bool m_brightNightMode;
    public static bool brightNightMode
    {
        get { return instance.m_brightNightMode; }
        set { instance.m_brightNightMode = value; }
    }

    public static int hostGamePort
    {
        get { return instance.m_deviceSettings.m_hostGamePort; }
        set { instance.m_deviceSettings.m_hostGamePort = value; }
    }

    public static string natPunchthrough
    {
        get { return instance.m_deviceSettings.m_natPunchthrough; }
        set { instance.m_deviceSettings.m_natPunchthrough = value; }
    }
    #endregion

    #endregion

    #region Methods

    #region General
    private DeviceSettings m_deviceSettings;
    #endregion

    #region KeyHandler
    /// <summary>
    /// Returns KeyCode.None when the action has no primary binding, so callers never need a
    /// TryGetValue of their own.
    /// </summary>
    public static KeyCode GetPrimaryKey(InputKeyType key)
    {
        KeyCode result;
        if (!instance.m_platformSettings.m_primaryKeys.TryGetValue(key, out result))
        {
            result = KeyCode.None;
        }

        return result;
    }

    public static KeyCode GetSecondaryKey(InputKeyType key)
    {
        KeyCode result;
        if (!instance.m_platformSettings.m_secondaryKeys.TryGetValue(key, out result))
        {
            result = KeyCode.None;
        }

        return result;
    }

    /// <summary>
    /// Overwrites any earlier binding for the action. Nothing stops the same KeyCode from being
    /// bound to several actions.
    /// </summary>
    public static void SetPrimaryKey(InputKeyType key, KeyCode value)
    {
        instance.m_platformSettings.m_primaryKeys[key] = value;
    }

    public static void SetSecondaryKey(InputKeyType key, KeyCode value)
    {
        instance.m_platformSettings.m_secondaryKeys[key] = value;
    }

    /// <summary>
    /// The setter replaces the whole map. Actions absent from the new map then read as
    /// KeyCode.None.
    /// </summary>
    public static Dictionary<InputKeyType, KeyCode> primaryKeys
    {
        get { return instance.m_platformSettings.m_primaryKeys; }
        set { instance.m_platformSettings.m_primaryKeys = value; }
    }

    public static Dictionary<InputKeyType, KeyCode> secondaryKeys
    {
        get { return instance.m_platformSettings.m_secondaryKeys; }
        set { instance.m_platformSettings.m_secondaryKeys = value; }
    }

    /// <summary>
    /// Returns true if either binding went down this frame. A missing entry or KeyCode.None counts
    /// as no binding, not as an error.
    /// </summary>
    public static bool GetKeyDown(InputKeyType key)
    {
        // While any object is set as the input stealer, every query reports no input. This keeps
        // game actions from firing while, for example, a text field has focus.
        if (instance.m_inputStealer != null)
        {
            return false;
        }

        bool tmp = false;
        KeyCode primary;
        if (instance.m_platformSettings.m_primaryKeys.TryGetValue(key, out primary))
        {
            if (primary != KeyCode.None)
            {
                if (Input.GetKeyDown(primary))
                {
                    tmp = true;
                }
            }
        }
        KeyCode secondary;
        if (instance.m_platformSettings.m_secondaryKeys.TryGetValue(key, out secondary))
        {
            if (secondary != KeyCode.None)
            {
                if (Input.GetKeyDown(secondary))
                {
                    tmp = true;
                }
            }
        }

        return tmp;
    }

    /// <summary>
    /// Raw KeyCode query that is still muted by the input stealer, unlike a direct call to
    /// Input.GetKeyDown.
    /// </summary>
    public static bool GetKeyDown(KeyCode keyCode)
    {
        if (instance.m_inputStealer != null)
        {
            return false;
        }

        return Input.GetKeyDown(keyCode);
    }

    public static bool GetKeyUp(InputKeyType key)
    {
        if (instance.m_inputStealer != null)
        {
            return false;
        }

        bool tmp = false;
        KeyCode primary;
        if (instance.m_platformSettings.m_primaryKeys.TryGetValue(key, out primary))
        {
            if (primary != KeyCode.None)
            {
                if (Input.GetKeyUp(primary))
                {
                    tmp = true;
                }
            }
        }
        KeyCode secondary;
        if (instance.m_platformSettings.m_secondaryKeys.TryGetValue(key, out secondary))
        {
            if (secondary != KeyCode.None)
            {
                if (Input.GetKeyUp(secondary))
                {
                    tmp = true;
                }
            }
        }

        return tmp;
    }

    public static bool GetKey(InputKeyType key)
    {
        if (instance.m_inputStealer != null)
        {
            return false;
        }

        bool tmp = false;
        KeyCode primary;
        if (instance.m_platformSettings.m_primaryKeys.TryGetValue(key, out primary))
        {
            if (primary != KeyCode.None)
            {
                if (Input.GetKey(primary))
                {
                    tmp = true;
                }
            }
        }
        KeyCode secondary;
        if (instance.m_platformSettings.m_secondaryKeys.TryGetValue(key, out secondary))
        {
            if (secondary != KeyCode.None)
            {
                if (Input.GetKey(secondary))
                {
                    tmp = true;
                }
            }
        }

        return tmp;
    }

    /// <summary>
    /// Event-based variant for OnGUI code, where the Input polling state may not line up with the
    /// current event. The primary and secondary bindings are ORed together.
    /// </summary>
    public static bool GetKeyDown(InputKeyType key, Event e)
    {
        if (instance.m_inputStealer != null)
        {
            return false;
        }

        // Only key-down and mouse-down events can match. Any other event type returns false right
        // away.
        if (e.type != EventType.KeyDown && e.type != EventType.MouseDown)
        {
            return false;
        }

        bool tmp = false;
        KeyCode primary;
        if (instance.m_platformSettings.m_primaryKeys.TryGetValue(key, out primary))
        {
            // Mouse buttons are stored as KeyCodes Mouse0 to Mouse6. They are matched by offset
            // against Event.button, so Mouse2 matches button 2.
            if (primary >= KeyCode.Mouse0 && primary <= KeyCode.Mouse6)
            {
                if (e.type == EventType.MouseDown && e.button == primary - KeyCode.Mouse0)
                {
                    tmp = true;
                }
            }
            else if (primary != KeyCode.None && e.type == EventType.KeyDown)
            {
                if (e.keyCode == primary)
                {
                    tmp = true;
                }
            }
        }
        KeyCode secondary;
        if (instance.m_platformSettings.m_secondaryKeys.TryGetValue(key, out secondary))
        {
            if (secondary >= KeyCode.Mouse0 && secondary <= KeyCode.Mouse6)
            {
                if (e.type == EventType.MouseDown && e.button == secondary - KeyCode.Mouse0)
                {
                    tmp = true;
                }
            }
            else if (secondary != KeyCode.None && e.type == EventType.KeyDown)
            {
                if (e.keyCode == secondary)
                {
                    tmp = true;
                }
            }
        }

        return tmp;
    }

    public static bool GetKeyUp(InputKeyType key, Event e)
    {
        if (instance.m_inputStealer != null)
        {
            return false;
        }

        // Only key-up and mouse-up events can match, mirroring the event-based GetKeyDown.
        if (e.type != EventType.KeyUp && e.type != EventType.MouseUp)
        {
            return false;
        }

        bool tmp = false;
        KeyCode primary;
        if (instance.m_platformSettings.m_primaryKeys.TryGetValue(key, out primary))
        {
            if (primary >= KeyCode.Mouse0 && primary <= KeyCode.Mouse6)
            {
                if (e.type == EventType.MouseUp && e.button == primary - KeyCode.Mouse0)
                {
                    tmp = true;
                }
            }
            else if (primary != KeyCode.None && e.type == EventType.KeyUp)
            {
                if (e.keyCode == primary)
                {
                    tmp = true;
                }
            }
        }
        KeyCode secondary;
        if (instance.m_platformSettings.m_secondaryKeys.TryGetValue(key, out secondary))
        {
            if (secondary >= KeyCode.Mouse0 && secondary <= KeyCode.Mouse6)
            {
                if (e.type == EventType.MouseUp && e.button == secondary - KeyCode.Mouse0)
                {
                    tmp = true;
                }
            }
            else if (secondary != KeyCode.None && e.type == EventType.KeyUp)
            {
                if (e.keyCode == secondary)
                {
                    tmp = true;
                }
            }
        }

        return tmp;
    }

    public static bool GetKey(InputKeyType key, Event e)
    {
        if (instance.m_inputStealer != null)
        {
            return false;
        }

        // MouseDrag counts as held for mouse bindings. Keyboard bindings match only on repeated
        // KeyDown events, because IMGUI sends no held-key event.
        if (e.type != EventType.KeyDown && e.type != EventType.MouseDown && e.type != EventType.MouseDrag)
        {
            return false;
        }

        bool tmp = false;
        KeyCode primary;
        if (instance.m_platformSettings.m_primaryKeys.TryGetValue(key, out primary))
        {
            if (primary >= KeyCode.Mouse0 && primary <= KeyCode.Mouse6)
            {
                if (e.type == EventType.MouseDown || e.type == EventType.MouseDrag)
                {
                    if (e.button == primary - KeyCode.Mouse0)
                    {
                        tmp = true;
                    }
                }
            }
            else if (primary != KeyCode.None && e.type == EventType.KeyDown)
            {
                if (e.keyCode == primary)
                {
                    tmp = true;
                }
            }
        }
        KeyCode secondary;
        if (instance.m_platformSettings.m_secondaryKeys.TryGetValue(key, out secondary))
        {
            if (secondary >= KeyCode.Mouse0 && secondary <= KeyCode.Mouse6)
            {
                if (e.type == EventType.MouseDown || e.type == EventType.MouseDrag)
                {
                    if (e.button == secondary - KeyCode.Mouse0)
                    {
                        tmp = true;
                    }
                }
            }
            else if (secondary != KeyCode.None && e.type == EventType.KeyDown)
            {
                if (e.keyCode == secondary)
                {
                    tmp = true;
                }
            }
        }

        return tmp;
    }

    /// <summary>
    /// Also called on every focus change, so it must stay cheap and free of side effects beyond
    /// clearing input.
    /// </summary>
    public static void ResetKeys()
    {
        UnityEngine.Input.ResetInputAxes();
    }
    #endregion

    #region Unity Functions
    void Awake()
    {
        // Registration comes first so that the [Setting] fields hold their saved values before
        // they are read below.
        GlobalSettings.Register<SettingsManager>(this, SettingFlags.TagBased);

        // Both components must exist before any static property that reaches into them is used.
        // Until Awake runs, those properties throw on the null field.
        m_platformSettings = gameObject.AddComponent<PlatformSettings>();

        m_deviceSettings = gameObject.AddComponent<DeviceSettings>();


        // An unset or empty logo falls back to "arrow", so readers of companyLogo never get null
        // or empty after Awake.
        if (m_companyLogo == null || m_companyLogo == string.Empty)
        {
            m_companyLogo = "arrow";
        }

        // Volume and speaker mode are pushed to the audio system once at startup. Later changes
        // through the properties are not reapplied here.
        AudioListener.volume = SettingsManager.audioVolume;
        AudioSettings.speakerMode = SettingsManager.speakerMode;

        // A zero width or height means no resolution has been saved yet. In that case the
        // desktop's current resolution is used and written back into the device settings.
        if (screenWidth == 0 || screenHeight == 0)
        {
            screenWidth = Screen.currentResolution.width;
            screenHeight = Screen.currentResolution.height;
        }


        // Batch change only if different
        if (Screen.width != screenWidth ||
            Screen.height != screenHeight ||
            Screen.fullScreen != fullScreen)
        {
            // The four stored values are passed together, so one changed field is enough to
            // reapply them all.
            Screen.SetResolution(screenWidth, screenHeight, fullScreen, refreshRate);
        }

        // The shadows value is used as the Unity quality level index, so it must be a valid index
        // into the project's quality levels. SetQualityLevel is only called when the level
        // differs.
        if (QualitySettings.GetQualityLevel() != shadows)
        {
            QualitySettings.SetQualityLevel(shadows);
        }

        QualitySettings.vSyncCount = vSync;

        // Only 0 and 1 map to specific modes. Every other value, negative ones included, forces
        // anisotropic filtering on.
        if (texturing == 0)
        {
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.Disable;
        }
        else if (texturing == 1)
        {
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.Enable;
        }
        else
        {
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
        }

        // Each lodDistance step adds 0.5 to the LOD bias: 0 gives 1.0, 2 gives 2.0, 4 gives 3.0.
        // Higher values keep detailed meshes visible further away.
        QualitySettings.lodBias = 1f + lodDistance * 0.5f;

    }

    /// <summary>
    /// Clears Unity's input axes whenever focus is gained or lost, so a key held during the switch
    /// is not left reading as pressed.
    /// </summary>
    void OnApplicationFocus(bool focus)
    {
        ResetKeys();
    }
    #endregion
    #endregion
}
