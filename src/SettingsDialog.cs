/*
 * Builds and runs a settings dialog with graphics, audio, controls and misc pages, reading and
 * writing the static SettingsManager values. Start takes a snapshot of every setting with
 * CacheSettings and fills the widgets. After that, each widget handler writes its value straight
 * into SettingsManager, and some also push it to the engine at once. OK and Apply save through
 * GlobalSettings, and Apply takes a new snapshot. Cancel writes the snapshot back with
 * RestoreSettings. The m_refreshing flag keeps handlers from acting while code itself is setting
 * widget values, and Update runs a key-capture mode for rebinding controls.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[SettingsTarget]
public class SettingsDialog : DialogWindow{
    public DialogWindow		m_errorDialogPrefab;

    /* Tabs & Pages */
    public Checkbox[]		m_tabs;
    /// <summary>
    /// Page objects, indexed in step with m_tabs: page i is shown only while tab i is the checked
    /// one.
    /// </summary>
    public GameObject[]		m_pages;
    /// <summary>
    /// Index of the visible page. The page handlers map graphics, audio, controls and misc to 0 to
    /// 3.
    /// </summary>
    public int				m_selectedPage;
    /// <summary>
    /// Static, so it outlives a dialog instance, and a newly opened dialog starts on the page the
    /// last one ended on.
    /// </summary>
    public static int		m_lastSelectedPage = 0;

    /* Graphic settings */
    public DropdownBox		m_resolutionDropdown;
    public Checkbox			m_fullScreenCheck;
    public DropdownBox		m_qualityDropdown;
    public DropdownBox		m_shadowsDropdown;
    public DropdownBox		m_reflectionDropdown;
    public DropdownBox		m_texturingDropdown;
    public DropdownBox		m_lodDropdown;
    public Checkbox			m_hdrCheck;
    public Checkbox			m_bloomCheck;
    public Checkbox			m_fogCheck;
    public Checkbox			m_aoCheck;
    public Checkbox			m_aaCheck;

    /// <summary>
    /// Each entry packs a resolution as (width &lt;&lt; 16) | height and lines up by index with the
    /// resolution dropdown's option strings.
    /// </summary>
    private int[]			m_resolutions;
    /// <summary>
    /// Snapshot fields from here on. CacheSettings fills them and RestoreSettings writes them back,
    /// so every setting a handler changes needs a matching field in both methods.
    /// </summary>
    private int				m_oldScreenWidth;
    private int				m_oldScreenHeight;
    private bool			m_oldFullScreen;
    private int				m_oldQuality;
    private int				m_oldShadows;
    private int				m_oldReflection;
    private int				m_oldTexturing;
    private int				m_oldLOD;
    private bool			m_oldHDR;
    private bool			m_oldBloom;
    private bool			m_oldFog;
    private bool			m_oldAO;
    private bool			m_oldAA;

    /* Sound settings */
    public SliderBar		m_masterVolumeSlider;
    public SliderBar		m_musicVolumeSlider;
    public SliderBar		m_ambienceVolumeSlider;
    public Checkbox			m_ingameMusicCheck;
    public Checkbox			m_menuMusicCheck;
    public DropdownBox		m_speakerModeDropdown;

    private float			m_oldMasterVolume;
    private float			m_oldMusicVolume;
    private float			m_oldAmbienceVolume;
    private bool			m_oldPlayIngameMusic;
    private bool			m_oldPlayMenuMusic;
    private AudioSpeakerMode m_oldSpeakerMode;

    /* Controls settings */
    public ControlGrid		m_controlsArea;
    public Checkbox			m_mouseZoomCheck;
    public Checkbox			m_mouseRotateCheck;
    public Checkbox			m_edgeScrollingCheck;
    public SliderBar		m_mouseSensitivitySlider;
    public UILabel			m_controlsInfoLabel;

    private bool			m_oldMouseZoom;
    private bool			m_oldMouseRotate;
    private bool			m_oldEdgeScrolling;
    private float			m_oldMouseSensitivity;
    /// <summary>
    /// Every KeyCode value. Update scans all of them each frame while a key is being captured.
    /// </summary>
    private Array			m_keyCodes;
    /// <summary>
    /// Row index of the control being rebound. -1 means no capture is running. Row i stands for
    /// InputKeyType value i.
    /// </summary>
    private int				m_modifyControl = -1;
    /// <summary>
    /// Picks which binding slot a capture writes to: true for primary, false for secondary.
    /// </summary>
    private bool			m_primaryKey = true;
    /// <summary>
    /// Entry-by-entry copies, kept as dictionaries separate from SettingsManager's own key maps.
    /// </summary>
    private Dictionary<SettingsManager.InputKeyType, KeyCode> m_oldPrimaryKeys;
    private Dictionary<SettingsManager.InputKeyType, KeyCode> m_oldSecondaryKeys;

    /* Misc settings */
    public Checkbox			m_tutorialCheck;
    public Checkbox			m_brightModeCheck;
    public DropdownBox		m_hostPortDropdown;
    public DropdownBox		m_natModeDropdown;
    public DropdownBox		m_languageDropdown;
    public Button			m_languageDownButton;
    public UISprite			m_languageDownSprite;

    private bool			m_oldTutorial;
    private bool			m_oldBrightMode;
    private int				m_oldHostPort;
    private string			m_oldNatMode;
    private string			m_oldLanguage;

    /// <summary>
    /// Recent host port entries, most recent first, at most 16. ApplySettings saves this object
    /// through GlobalSettings, which covers this field along with SettingsManager.
    /// </summary>
    [Setting]
    private string[]		m_hostPortHistory;

    /// <summary>
    /// Seconds since the current key capture began. It is reset to zero when a capture starts and
    /// read by Update.
    /// </summary>
    private float			m_timer = 0.0f;

    /// <summary>
    /// Handlers return at once while this is true, so values set by code during setup, page
    /// switches or a quality preset are not taken as user edits. It starts true because Start fills
    /// the widgets before clearing it.
    /// </summary>
    private bool			m_refreshing = true;

    /// <summary>
    /// Undoes the GlobalSettings.Register call made in Start, so the registry no longer refers to a
    /// destroyed dialog.
    /// </summary>
    override protected void OnDestroy()
    {
        GlobalSettings.Unregister(this);
        base.OnDestroy();
    }

    /// <summary>
    /// Registers with GlobalSettings, takes the snapshot, and then loads every widget from
    /// SettingsManager with m_refreshing set. At the end it clears the flag and runs Refresh to
    /// show the selected page.
    /// </summary>
    void Start(){
        GlobalSettings.Register(this, SettingFlags.Game | SettingFlags.System);

        m_selectedPage = m_lastSelectedPage;

        // The snapshot is taken before any handler can run, so Cancel always has something to go
        // back to.
        CacheSettings();
        m_refreshing = true;

        /* Filter available resolutions */
        Dictionary<int, bool> resolutionSet = new Dictionary<int, bool>();
        // Resolutions are keyed by packed width and height, so modes that differ only in refresh
        // rate collapse to one entry. For example, 1920 x 1080 packs to 1920*65536+1080 =
        // 125830200. Only sizes of at least 1024 x 720 are kept.
        foreach(Resolution r in Screen.resolutions){
            if(r.width >= 1024 && r.height >= 720)
                resolutionSet[(r.width << 16)|(r.height)] = true;
        }
        // If no mode meets the minimum size, every listed mode is offered, so the dropdown never
        // ends up empty.
        if(resolutionSet.Count == 0){
            foreach(Resolution r in Screen.resolutions){
                resolutionSet[(r.width << 16)|(r.height)] = true;
            }
        }
        m_resolutions = new int[resolutionSet.Count];
        string[] resolutionStrings = new string[resolutionSet.Count];
        int num = 0;
        int selected = 0;
        // Entries follow the dictionary's enumeration order. If the stored size is not in the
        // list, selected stays 0 and the first entry is shown.
        foreach(KeyValuePair<int, bool> p in resolutionSet){
            if((p.Key >> 16) == SettingsManager.screenWidth && (p.Key & 0xffff) == SettingsManager.screenHeight)
                selected = num;
            m_resolutions[num] = p.Key;
            resolutionStrings[num++] = string.Format("{0} x {1}", (p.Key >> 16), (p.Key & 0xffff));
        }
        m_resolutionDropdown.m_options = resolutionStrings;
        m_resolutionDropdown.SetValue(selected);
        
        m_fullScreenCheck.ForceChecked(SettingsManager.fullScreen);

        /* Generate quality level strings */
        m_qualityDropdown.m_options = new string[5];
        // Quality labels use keys _1 to _5. Index 4 is also the entry that every single-setting
        // handler switches to.
        for(int i = 0; i < 5; i++)
            m_qualityDropdown.m_options[i] = Locale.Get("MENU_QUALITY_LEVEL_" + (i+1));
        m_qualityDropdown.SetValue(SettingsManager.graphicDetails);
        
        m_shadowsDropdown.m_options = new string[4];
        // Shadow and reflection labels start at key _0, while texturing and LOD labels start at
        // _1. The dropdown index itself is what gets stored.
        for(int i = 0; i < 4; i++)
            m_shadowsDropdown.m_options[i] = Locale.Get("MENU_QUALITY_LEVEL_" + i);
        m_shadowsDropdown.SetValue(SettingsManager.shadows);
        
        m_reflectionDropdown.m_options = new string[5];
        for(int i = 0; i < 5; i++)
            m_reflectionDropdown.m_options[i] = Locale.Get("MENU_QUALITY_LEVEL_" + i);
        m_reflectionDropdown.SetValue(SettingsManager.reflection);
        
        m_texturingDropdown.m_options = new string[3];
        for(int i = 0; i < 3; i++)
            m_texturingDropdown.m_options[i] = Locale.Get("MENU_QUALITY_LEVEL_" + (i+1));
        m_texturingDropdown.SetValue(SettingsManager.texturing);
        
        m_lodDropdown.m_options = new string[4];
        for(int i = 0; i < 4; i++)
            m_lodDropdown.m_options[i] = Locale.Get("MENU_QUALITY_LEVEL_" + (i+1));
        m_lodDropdown.SetValue(SettingsManager.lodDistance);

        m_hdrCheck.ForceChecked(SettingsManager.hdrLighting);
        m_bloomCheck.ForceChecked(SettingsManager.bloom);
        m_fogCheck.ForceChecked(SettingsManager.fog);
        m_aoCheck.ForceChecked(SettingsManager.ambientOcclusion);
        m_aaCheck.ForceChecked(SettingsManager.antialiasing);

        m_masterVolumeSlider.m_pattern = string.Format(Locale.Get("MENU_MASTER_VOLUME_PATTERN"), Locale.Get("ID_PERCENTAGE"));
        // The 100.999 factor makes up for float error before truncating. A stored 0.57, held as
        // about 0.5699999, gives 57.57 and so 57, where 100 would give 56. A value of 1.0 gives
        // 100.999 and so stays at 100.
        m_masterVolumeSlider.m_value = (int)(SettingsManager.audioVolume * 100.999f);
        m_musicVolumeSlider.m_pattern = string.Format(Locale.Get("MENU_MUSIC_VOLUME_PATTERN"), Locale.Get("ID_PERCENTAGE"));
        m_musicVolumeSlider.m_value = (int)(SettingsManager.musicVolume * 100.999f);
        m_ambienceVolumeSlider.m_pattern = string.Format(Locale.Get("MENU_AMBIENCE_VOLUME_PATTERN"), Locale.Get("ID_PERCENTAGE"));
        m_ambienceVolumeSlider.m_value = (int)(SettingsManager.ambienceVolume * 100.999f);
        m_ingameMusicCheck.ForceChecked(SettingsManager.playIngameMusic);
        m_menuMusicCheck.ForceChecked(SettingsManager.playMainmenuMusic);

        // Names come from the enum in value order. The handler later casts the selected index back
        // to AudioSpeakerMode, so index and enum value must line up.
        string[] audioModes = Enum.GetNames(typeof(AudioSpeakerMode));
        for(int i = 0; i < audioModes.Length; i++)
            audioModes[i] = Locale.Get("MENU_SPEAKERMODE_" + audioModes[i]);
        m_speakerModeDropdown.m_options = audioModes;
        m_speakerModeDropdown.SetValue((int)SettingsManager.speakerMode);

        // One grid row is made per InputKeyType name. Each row shows its primary and secondary
        // keys, and a key of None shows as a blank label.
        string[] keyTypes = Enum.GetNames(typeof(SettingsManager.InputKeyType));
        m_controlsArea.m_number = keyTypes.Length;
        m_controlsArea.Refresh();
        for(int i = 0; i < m_controlsArea.m_number; i++){
            SettingsControlsRow row = m_controlsArea.m_controls[i].GetComponent<SettingsControlsRow>();
            row.m_nameLabel.text = Locale.Get("CONTROL_" + keyTypes[i]);

            KeyCode key = SettingsManager.GetPrimaryKey((SettingsManager.InputKeyType)i);
            row.m_primaryLabel.text = (key != KeyCode.None) ? Locale.Get("KEYCODE_" + key.ToString()) : string.Empty;

            key = SettingsManager.GetSecondaryKey((SettingsManager.InputKeyType)i);
            row.m_secondaryLabel.text = (key != KeyCode.None) ? Locale.Get("KEYCODE_" + key.ToString()) : string.Empty;

            // The row checkboxes report to this object with the row index as their string
            // parameter. OnPrimaryButton and OnSecondaryButton parse that parameter back into
            // m_modifyControl.
            row.m_primaryCheck.eventReceiver = gameObject;
            row.m_primaryCheck.parameter = i.ToString();

            row.m_secondaryCheck.eventReceiver = gameObject;
            row.m_secondaryCheck.parameter = i.ToString();
        }
        m_keyCodes = Enum.GetValues(typeof(KeyCode));

        m_mouseZoomCheck.ForceChecked(SettingsManager.mouseZoom);
        m_mouseRotateCheck.ForceChecked(SettingsManager.mouseRotate);
        m_edgeScrollingCheck.ForceChecked(SettingsManager.edgeScrolling);
        m_mouseSensitivitySlider.m_pattern = string.Format(Locale.Get("MENU_MOUSE_SENSITIVITY_PATTERN"), Locale.Get("ID_PERCENTAGE"));
        m_mouseSensitivitySlider.m_value = (int)(SettingsManager.mouseSensitivity * 100.999f);
        m_controlsInfoLabel.enabled = false;

        m_tutorialCheck.ForceChecked(SettingsManager.playTutorial);
        m_brightModeCheck.ForceChecked(SettingsManager.brightNightMode);
        // The port field shows the current port. The dropdown options are the saved history of
        // earlier entries.
        m_hostPortDropdown.m_options = m_hostPortHistory;
        m_hostPortDropdown.m_input.text = SettingsManager.hostGamePort.ToString();
        m_natModeDropdown.m_options = new string[3];
        m_natModeDropdown.m_options[0] = Locale.Get("MENU_NATMODE_AUTO");
        m_natModeDropdown.m_options[1] = Locale.Get("MENU_NATMODE_ALWAYS");
        m_natModeDropdown.m_options[2] = Locale.Get("MENU_NATMODE_NEVER");
        // Any stored value other than "auto" or "always" shows as the third entry.
        if(SettingsManager.natPunchthrough == "auto")
            m_natModeDropdown.SetValue(0);
        else if(SettingsManager.natPunchthrough == "always")
            m_natModeDropdown.SetValue(1);
        else
            m_natModeDropdown.SetValue(2);
        m_languageDropdown.m_options = Locale.GetLocales();
        int lang = 0;
        // The last locale name equal to the stored language wins. With no match, index 0 is shown.
        for(int i = 0; i < m_languageDropdown.m_options.Length; i++){
            if(m_languageDropdown.m_options[i] == SettingsManager.language){
                lang = i;
            }
        }
        m_languageDropdown.SetValue(lang);

        // When the receiver has no MainMenu component, the language button is disabled, and the
        // button sprite and label are dimmed to 25% alpha.
        if(m_receiver.GetComponent<MainMenu>() == null){
            m_languageDownButton.Enabled = false;
            m_languageDownSprite.color = new Color(1.0f, 1.0f, 1.0f, 0.25f);
            m_languageDropdown.m_label.color = new Color(1.0f, 1.0f, 1.0f, 0.25f);
        }

        m_refreshing = false;
        Refresh();
    }

    /// <summary>
    /// Checks only the tab matching m_selectedPage and activates only its page. The guard stops the
    /// tab callbacks, fired by ForceChecked, from selecting a page again.
    /// </summary>
    void Refresh(){
        m_refreshing = true;

        for(int i = 0; i < m_tabs.Length; i++){
            Checkbox tab = m_tabs[i];
            tab.ForceChecked(i == m_selectedPage);
        }
        for(int i = 0; i < m_pages.Length; i++){
            m_pages[i].SetActiveRecursively(i == m_selectedPage);
        }

        m_refreshing = false;
    }

    void SelectPage(int page){
        if(m_selectedPage != page){
            m_selectedPage = page;
            // The static copy is kept in step so the next dialog opens on this page.
            m_lastSelectedPage = page;
            Refresh();
        }
    }

    /// <summary>
    /// Only a tab being checked switches pages, and being unchecked is ignored. The other three
    /// page handlers work the same way for pages 1 to 3.
    /// </summary>
    void OnGraphicsPage(bool selected){
        if(m_refreshing) return;

        if(selected)
            SelectPage(0);
    }
    
    void OnAudioPage(bool selected){
        if(m_refreshing) return;

        if(selected)
            SelectPage(1);
    }
    
    void OnControlsPage(bool selected){
        if(m_refreshing) return;

        if(selected)
            SelectPage(2);
    }

    void OnMiscPage(bool selected){
        if(m_refreshing) return;

        if(selected)
            SelectPage(3);
    }

    /* Graphic settings */
    void OnResolutionChange(){
        if(m_refreshing) return;

        // Only SettingsManager is updated here. The screen itself changes in ApplySettings, and
        // only if the size differs from the current one.
        SettingsManager.screenWidth = m_resolutions[m_resolutionDropdown.m_selected] >> 16;
        SettingsManager.screenHeight = m_resolutions[m_resolutionDropdown.m_selected] & 0xffff;
    }

    void OnFullScreenCheck(bool selected){
        if(m_refreshing) return;

        SettingsManager.fullScreen = selected;
    }

    /// <summary>
    /// Pushes the stored graphics settings into the engine. The per-setting handlers, the quality
    /// preset and RestoreSettings all call it.
    /// </summary>
    void RefreshGraphicSettings(){
        // The engine quality level follows the shadows index. It is set first because switching
        // levels loads that level's own anisotropic, vSync and LOD bias values, which the lines
        // below then overwrite.
        if(QualitySettings.GetQualityLevel() != SettingsManager.shadows)
            QualitySettings.SetQualityLevel(SettingsManager.shadows);

        // Texturing 0 disables anisotropic filtering, 1 enables it, and any other value forces it
        // on.
        if(SettingsManager.texturing == 0)
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.Disable;
        else if(SettingsManager.texturing == 1)
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.Enable;
        else
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;

        // vSync comes from SettingsManager even though no widget here edits it.
        QualitySettings.vSyncCount = SettingsManager.vSync;

        GameState.UpdateReflectionSettings();

        // LOD bias grows by 0.5 for each step. For example, lodDistance 3 gives 1 + 3*0.5 = 2.5.
        QualitySettings.lodBias = 1.0f + SettingsManager.lodDistance * 0.5f;

        // Per-camera effects are only set when a GameState-tagged object exists. Otherwise only
        // the engine-wide settings above change.
        GameObject go = GameObject.FindGameObjectWithTag("GameState");
        if(go != null){
            GameState gameState = go.GetComponent<GameState>();
            // A camera that lacks one of these effect components is skipped for that effect, and
            // HDR is set on every camera.
            foreach(Camera camera in gameState.m_objectManager.m_cameras){
                camera.hdr = SettingsManager.hdrLighting;
                Fog fog = camera.GetComponent<Fog>();
                if(fog != null)
                    fog.enabled = SettingsManager.fog;
                BloomAndLensFlares bloom = camera.GetComponent<BloomAndLensFlares>();
                if(bloom != null)
                    bloom.enabled = SettingsManager.bloom;
                SSAOEffect ssao = camera.GetComponent<SSAOEffect>();
                if(ssao != null)
                    ssao.enabled = SettingsManager.ambientOcclusion;
                AntialiasingAsPostEffect aa = camera.GetComponent<AntialiasingAsPostEffect>();
                if(aa != null)
                    aa.enabled = SettingsManager.antialiasing;
            }
        }
    }

    void OnQualityChange(){
        if(m_refreshing)
            return;

        // Raised so that the per-setting handlers, which would switch the quality to entry 4,
        // return early if the widget changes below reach them.
        m_refreshing = true;
        // Presets 0 to 3 set every detail widget. Any other index, such as 4, has no case, so the
        // widgets keep their values and are just stored again below.
        switch(m_qualityDropdown.m_selected){
        case 0: /* Low */
            m_shadowsDropdown.SetValue(0);
            m_texturingDropdown.SetValue(0);
            m_reflectionDropdown.SetValue(0);
            m_lodDropdown.SetValue(0);
            m_hdrCheck.isChecked = false;
            m_bloomCheck.isChecked = false;
            m_fogCheck.isChecked = false;
            m_aoCheck.isChecked = false;
            m_aaCheck.isChecked = false;
            break;
        case 1: /* Medium */
            m_shadowsDropdown.SetValue(2);
            m_texturingDropdown.SetValue(1);
            m_reflectionDropdown.SetValue(1);
            m_lodDropdown.SetValue(1);
            m_hdrCheck.isChecked = false;
            m_bloomCheck.isChecked = true;
            m_fogCheck.isChecked = true;
            m_aoCheck.isChecked = false;
            m_aaCheck.isChecked = false;
            break;
        case 2: /* High */
            m_shadowsDropdown.SetValue(3);
            m_texturingDropdown.SetValue(2);
            m_reflectionDropdown.SetValue(2);
            m_lodDropdown.SetValue(2);
            m_hdrCheck.isChecked = true;
            m_bloomCheck.isChecked = true;
            m_fogCheck.isChecked = true;
            m_aoCheck.isChecked = true;
            m_aaCheck.isChecked = false;
            break;
        case 3: /* Very High */
            m_shadowsDropdown.SetValue(3);
            m_texturingDropdown.SetValue(2);
            m_reflectionDropdown.SetValue(4);
            m_lodDropdown.SetValue(3);
            m_hdrCheck.isChecked = true;
            m_bloomCheck.isChecked = true;
            m_fogCheck.isChecked = true;
            m_aoCheck.isChecked = true;
            m_aaCheck.isChecked = true;
            break;
        }

        // All values are read back from the widgets, so SettingsManager matches what the dialog
        // shows whichever branch ran.
        SettingsManager.graphicDetails = m_qualityDropdown.m_selected;
        SettingsManager.shadows = m_shadowsDropdown.m_selected;
        SettingsManager.texturing = m_texturingDropdown.m_selected;
        SettingsManager.reflection = m_reflectionDropdown.m_selected;
        SettingsManager.lodDistance = m_lodDropdown.m_selected;
        SettingsManager.hdrLighting = m_hdrCheck.isChecked;
        SettingsManager.bloom = m_bloomCheck.isChecked;
        SettingsManager.fog = m_fogCheck.isChecked;
        SettingsManager.ambientOcclusion = m_aoCheck.isChecked;
        SettingsManager.antialiasing = m_aaCheck.isChecked;

        m_refreshing = false;

        // Called after the flag is cleared and after every value is stored, so the engine sees the
        // complete preset.
        RefreshGraphicSettings();
    }

    /// <summary>
    /// Changing any single graphic setting stores it, switches the quality to entry 4, and applies
    /// it at once. The nine handlers from here to OnAACheck follow this same pattern.
    /// </summary>
    void OnShadowsChange(){
        if(m_refreshing) return;

        SettingsManager.shadows = m_shadowsDropdown.m_selected;
        SettingsManager.graphicDetails = 4;
        m_qualityDropdown.SetValue(4);

        RefreshGraphicSettings();
    }

    void OnTexturingChange(){
        if(m_refreshing) return;

        SettingsManager.texturing = m_texturingDropdown.m_selected;
        SettingsManager.graphicDetails = 4;
        m_qualityDropdown.SetValue(4);

        RefreshGraphicSettings();
    }

    void OnReflectionChange(){
        if(m_refreshing) return;

        SettingsManager.reflection = m_reflectionDropdown.m_selected;
        SettingsManager.graphicDetails = 4;
        m_qualityDropdown.SetValue(4);

        RefreshGraphicSettings();
    }

    void OnLODChange(){
        if(m_refreshing) return;

        SettingsManager.lodDistance = m_lodDropdown.m_selected;
        SettingsManager.graphicDetails = 4;
        m_qualityDropdown.SetValue(4);

        RefreshGraphicSettings();
    }

    void OnHDRCheck(bool selected){
        if(m_refreshing) return;

        SettingsManager.hdrLighting = selected;
        SettingsManager.graphicDetails = 4;
        m_qualityDropdown.SetValue(4);

        RefreshGraphicSettings();
    }

    void OnBloomCheck(bool selected){
        if(m_refreshing) return;

        SettingsManager.bloom = selected;
        SettingsManager.graphicDetails = 4;
        m_qualityDropdown.SetValue(4);

        RefreshGraphicSettings();
    }

    void OnFogCheck(bool selected){
        if(m_refreshing) return;

        SettingsManager.fog = selected;
        SettingsManager.graphicDetails = 4;
        m_qualityDropdown.SetValue(4);

        RefreshGraphicSettings();
    }

    void OnSSAOCheck(bool selected){
        if(m_refreshing) return;

        SettingsManager.ambientOcclusion = selected;
        SettingsManager.graphicDetails = 4;
        m_qualityDropdown.SetValue(4);

        RefreshGraphicSettings();
    }

    void OnAACheck(bool selected){
        if(m_refreshing) return;

        SettingsManager.antialiasing = selected;
        SettingsManager.graphicDetails = 4;
        m_qualityDropdown.SetValue(4);

        RefreshGraphicSettings();
    }

    /* Audio settings */
    void OnMasterVolumeChange(){
        if(m_refreshing) return;

        // The slider percentage is scaled back to 0..1 and clamped. Only the master volume is also
        // pushed to AudioListener right away.
        SettingsManager.audioVolume = Mathf.Clamp(m_masterVolumeSlider.m_value * 0.01f, 0.0f, 1.0f);
        AudioListener.volume = SettingsManager.audioVolume;
    }

    void OnMusicVolumeChange(){
        if(m_refreshing) return;

        SettingsManager.musicVolume = Mathf.Clamp(m_musicVolumeSlider.m_value * 0.01f, 0.0f, 1.0f);
    }

    void OnAmbienceVolumeChange(){
        if(m_refreshing) return;

        SettingsManager.ambienceVolume = Mathf.Clamp(m_ambienceVolumeSlider.m_value * 0.01f, 0.0f, 1.0f);
    }

    void OnIngameMusicCheck(bool selected){
        if(m_refreshing) return;

        SettingsManager.playIngameMusic = selected;
    }

    void OnMenuMusicCheck(bool selected){
        if(m_refreshing) return;

        SettingsManager.playMainmenuMusic = selected;
    }

    void OnSpeakerModeChange(){
        if(m_refreshing) return;

        // Both the stored value and the live audio speaker mode change at once. RestoreSettings
        // pushes the old mode back on Cancel.
        SettingsManager.speakerMode = (AudioSpeakerMode)m_speakerModeDropdown.m_selected;
        AudioSettings.speakerMode = SettingsManager.speakerMode;
    }

    /* Control settings */
    void OnMouseZoomCheck(bool selected){
        if(m_refreshing) return;

        SettingsManager.mouseZoom = selected;
    }

    void OnMouseRotateCheck(bool selected){
        if(m_refreshing) return;

        SettingsManager.mouseRotate = selected;
    }

    void OnEdgeScrollCheck(bool selected){
        if(m_refreshing) return;

        SettingsManager.edgeScrolling = selected;
    }

    void OnMouseSensitivityChange(){
        if(m_refreshing) return;

        // Uses the same percent-to-fraction scaling and clamp as the volume sliders.
        SettingsManager.mouseSensitivity = Mathf.Clamp(m_mouseSensitivitySlider.m_value * 0.01f, 0.0f, 1.0f);
    }

    /// <summary>
    /// Starts capturing a new primary key for the row whose index arrives as the string parameter.
    /// The secondary handler below differs only in setting m_primaryKey to false.
    /// </summary>
    void OnPrimaryButton(string button){
        m_modifyControl = int.Parse(button);
        m_primaryKey = true;

        // While capturing, this dialog is marked as the input stealer and the cursor is locked.
        // Update releases both once a key is taken.
        SettingsManager.inputStealer = gameObject;
        SettingsManager.stealInputUI = true;
        Screen.lockCursor = true;
        // The timer is reset so that Update ignores keys during the frame in which this call runs.
        m_timer = 0.0f;
        m_controlsInfoLabel.enabled = true;
    }

    void OnSecondaryButton(string button){
        m_modifyControl = int.Parse(button);
        m_primaryKey = false;

        SettingsManager.inputStealer = gameObject;
        SettingsManager.stealInputUI = true;
        Screen.lockCursor = true;
        m_timer = 0.0f;
        m_controlsInfoLabel.enabled = true;
    }

    /// <summary>
    /// Ends a capture on the first key-down found in m_keyCodes order and then returns, so at most
    /// one key is taken per capture.
    /// </summary>
    void Update(){
        if(m_modifyControl == -1) return;

        // Keys count from the frame after the press that chose the row, so that press is not
        // taken for the key. Escape leaves the key as it was.
        if(m_timer > 0.0f){
            foreach(KeyCode key in m_keyCodes){
                if(!Input.GetKeyDown(key))
                    continue;
                // Escape skips the binding but still runs the cleanup below, which unchecks both
                // row checkboxes and ends the capture.
                SettingsControlsRow row = m_controlsArea.m_controls[m_modifyControl].GetComponent<SettingsControlsRow>();
                if(key != KeyCode.Escape){
                    if(m_primaryKey){
                        SettingsManager.SetPrimaryKey((SettingsManager.InputKeyType)m_modifyControl, key);
                        row.m_primaryLabel.text = Locale.Get("KEYCODE_" + key.ToString());
                    }else{
                        SettingsManager.SetSecondaryKey((SettingsManager.InputKeyType)m_modifyControl, key);
                        row.m_secondaryLabel.text = Locale.Get("KEYCODE_" + key.ToString());
                    }
                }
                row.m_primaryCheck.isChecked = false;
                row.m_secondaryCheck.isChecked = false;
                m_modifyControl = -1;
                // Every change the capture made is undone here: the stealer, the UI input flag,
                // the cursor lock and the info label.
                SettingsManager.inputStealer = null;
                SettingsManager.stealInputUI = false;
                Screen.lockCursor = false;
                m_controlsInfoLabel.enabled = false;
                return;
            }
        }
        // The timer only moves while a capture is running, because of the early return at the top.
        m_timer += Time.deltaTime;
    }

    void OnTutorialCheck(bool selected){
        if(m_refreshing) return;

        SettingsManager.playTutorial = selected;
    }

    void OnBrightModeCheck(bool selected){
        if(m_refreshing) return;

        SettingsManager.brightNightMode = selected;
    }

    void OnHostPortChange(){
        if(m_refreshing) return;

        int port = 31183;
        // Text that does not parse as an int leaves the stored port unchanged.
        if(Int32.TryParse(m_hostPortDropdown.m_input.text, out port))
            SettingsManager.hostGamePort = port;
    }

    void OnNatModeChange(){
        if(m_refreshing) return;

        // The dropdown index maps to the strings that Start reads back: 0 is auto, 1 is always and
        // 2 is never.
        switch(m_natModeDropdown.m_selected){
        case 0:
            SettingsManager.natPunchthrough = "auto";
            break;
        case 1:
            SettingsManager.natPunchthrough = "always";
            break;
        case 2:
            SettingsManager.natPunchthrough = "never";
            break;
        }
    }

    void OnLanguageChange(){
        if(m_refreshing) return;

        // The language is stored by locale name. The locale itself is switched only in
        // ApplySettings.
        SettingsManager.language = m_languageDropdown.m_options[m_languageDropdown.m_selected];
    }

    /* General */
    void OnOK(){
        // The receiver gets OnApplySettings from ApplySettings first, then OnSettingsUpdated, and
        // then the dialog is destroyed.
        ApplySettings();
        m_receiver.SendMessage("OnSettingsUpdated", SendMessageOptions.DontRequireReceiver);
        Destroy(gameObject);
    }

    /// <summary>
    /// Taking a new snapshot after saving means a later Cancel returns to the applied state, not to
    /// the state the dialog opened with.
    /// </summary>
    void OnApply(){
        ApplySettings();
        CacheSettings();
    }

    /// <summary>
    /// Copies every setting the dialog can change. The key maps are copied entry by entry, so the
    /// snapshot is a separate dictionary from SettingsManager's.
    /// </summary>
    void CacheSettings(){
        m_oldScreenWidth = SettingsManager.screenWidth;
        m_oldScreenHeight = SettingsManager.screenHeight;
        m_oldFullScreen = SettingsManager.fullScreen;
        m_oldQuality = SettingsManager.graphicDetails;
        m_oldShadows = SettingsManager.shadows;
        m_oldReflection = SettingsManager.reflection;
        m_oldTexturing = SettingsManager.texturing;
        m_oldLOD = SettingsManager.lodDistance;
        m_oldHDR = SettingsManager.hdrLighting;
        m_oldBloom = SettingsManager.bloom;
        m_oldFog = SettingsManager.fog;
        m_oldAO = SettingsManager.ambientOcclusion;
        m_oldAA = SettingsManager.antialiasing;
        m_oldMasterVolume = SettingsManager.audioVolume;
        m_oldMusicVolume = SettingsManager.musicVolume;
        m_oldAmbienceVolume = SettingsManager.ambienceVolume;
        m_oldPlayIngameMusic = SettingsManager.playIngameMusic;
        m_oldPlayMenuMusic = SettingsManager.playMainmenuMusic;
        m_oldSpeakerMode = SettingsManager.speakerMode;
        m_oldMouseZoom = SettingsManager.mouseZoom;
        m_oldMouseRotate = SettingsManager.mouseRotate;
        m_oldEdgeScrolling = SettingsManager.edgeScrolling;
        m_oldMouseSensitivity = SettingsManager.mouseSensitivity;
        m_oldPrimaryKeys = new Dictionary<SettingsManager.InputKeyType, KeyCode>();
        foreach(KeyValuePair<SettingsManager.InputKeyType, KeyCode> pair in SettingsManager.primaryKeys)
            m_oldPrimaryKeys.Add(pair.Key, pair.Value);
        m_oldSecondaryKeys = new Dictionary<SettingsManager.InputKeyType, KeyCode>();
        foreach(KeyValuePair<SettingsManager.InputKeyType, KeyCode> pair in SettingsManager.secondaryKeys)
            m_oldSecondaryKeys.Add(pair.Key, pair.Value);
        m_oldTutorial = SettingsManager.playTutorial;
        m_oldBrightMode = SettingsManager.brightNightMode;
        m_oldHostPort = SettingsManager.hostGamePort;
        m_oldNatMode = SettingsManager.natPunchthrough;
        m_oldLanguage = SettingsManager.language;
    }

    /// <summary>
    /// Writes the snapshot back. It re-applies the screen, engine graphics, audio listener and
    /// locale wherever the restored value needs the engine to change.
    /// </summary>
    void RestoreSettings(){
        SettingsManager.screenWidth = m_oldScreenWidth;
        SettingsManager.screenHeight = m_oldScreenHeight;
        SettingsManager.fullScreen = m_oldFullScreen;
        SettingsManager.graphicDetails = m_oldQuality;
        SettingsManager.shadows = m_oldShadows;
        SettingsManager.reflection = m_oldReflection;
        SettingsManager.texturing = m_oldTexturing;
        SettingsManager.lodDistance = m_oldLOD;
        SettingsManager.hdrLighting = m_oldHDR;
        SettingsManager.bloom = m_oldBloom;
        SettingsManager.fog = m_oldFog;
        SettingsManager.ambientOcclusion = m_oldAO;
        SettingsManager.antialiasing = m_oldAA;

        // The resolution is set only when the screen no longer matches the restored size or
        // fullscreen flag.
        if(Screen.width != SettingsManager.screenWidth || Screen.height != SettingsManager.screenHeight || Screen.fullScreen != SettingsManager.fullScreen)
            Screen.SetResolution(SettingsManager.screenWidth, SettingsManager.screenHeight, SettingsManager.fullScreen, SettingsManager.refreshRate);

        RefreshGraphicSettings();

        SettingsManager.audioVolume = m_oldMasterVolume;
        SettingsManager.musicVolume = m_oldMusicVolume;
        SettingsManager.ambienceVolume = m_oldAmbienceVolume;
        SettingsManager.playIngameMusic = m_oldPlayIngameMusic;
        SettingsManager.playMainmenuMusic = m_oldPlayMenuMusic;
        SettingsManager.speakerMode = m_oldSpeakerMode;

        AudioListener.volume = SettingsManager.audioVolume;
        AudioSettings.speakerMode = SettingsManager.speakerMode;

        SettingsManager.mouseZoom = m_oldMouseZoom;
        SettingsManager.mouseRotate = m_oldMouseRotate;
        SettingsManager.edgeScrolling = m_oldEdgeScrolling;
        SettingsManager.mouseSensitivity = m_oldMouseSensitivity;
        // The restored key maps are new copies, so the snapshot stays untouched if the maps are
        // edited again.
        Dictionary<SettingsManager.InputKeyType, KeyCode> primaryKeys = new Dictionary<SettingsManager.InputKeyType, KeyCode>();
        foreach(KeyValuePair<SettingsManager.InputKeyType, KeyCode> pair in m_oldPrimaryKeys)
            primaryKeys.Add(pair.Key, pair.Value);
        SettingsManager.primaryKeys = primaryKeys;
        Dictionary<SettingsManager.InputKeyType, KeyCode> secondaryKeys = new Dictionary<SettingsManager.InputKeyType, KeyCode>();
        foreach(KeyValuePair<SettingsManager.InputKeyType, KeyCode> pair in m_oldSecondaryKeys)
            secondaryKeys.Add(pair.Key, pair.Value);
        SettingsManager.secondaryKeys = secondaryKeys;

        SettingsManager.playTutorial = m_oldTutorial;
        SettingsManager.brightNightMode = m_oldBrightMode;
        SettingsManager.hostGamePort = m_oldHostPort;
        SettingsManager.natPunchthrough = m_oldNatMode;
        // The locale is switched only when the language really differs from the stored one.
        if(m_oldLanguage != SettingsManager.language){
            SettingsManager.language = m_oldLanguage;
            Locale.SetLocale(SettingsManager.language);
        }
    }

    /// <summary>
    /// Changes the resolution and the locale if they differ from the current ones, records the port
    /// text in the history, and then saves both this dialog's settings and SettingsManager.
    /// </summary>
    void ApplySettings(){
        if(Screen.width != SettingsManager.screenWidth || Screen.height != SettingsManager.screenHeight || Screen.fullScreen != SettingsManager.fullScreen)
            Screen.SetResolution(SettingsManager.screenWidth, SettingsManager.screenHeight, SettingsManager.fullScreen, SettingsManager.refreshRate);
        if(Locale.GetCurrentLocaleName() != SettingsManager.language)
            Locale.SetLocale(SettingsManager.language);
        // The raw text in the port field is what gets recorded, and the result becomes the
        // dropdown history saved with this dialog.
        m_hostPortHistory = AddToHistory(m_hostPortDropdown.m_input.text, m_hostPortHistory);

        GlobalSettings.SaveSettings(this);
        GlobalSettings.SaveSettings(Singleton<SettingsManager>.instance);

        // The receiver is null-checked here, unlike in OnOK and OnCancel.
        if(m_receiver != null)
            m_receiver.SendMessage("OnApplySettings", SendMessageOptions.DontRequireReceiver);
    }

    /// <summary>
    /// Handlers have already written their values live, so the restore is what undoes them before
    /// the receiver is told and the dialog is destroyed.
    /// </summary>
    void OnCancel(){
        RestoreSettings();
        m_receiver.SendMessage("OnSettingsUpdated", SendMessageOptions.DontRequireReceiver);
        Destroy(gameObject);
    }

    /// <summary>
    /// Moves or inserts text at the front of a most-recent-first list that holds at most 16
    /// entries. A null history gives a one-entry array.
    /// </summary>
    string[] AddToHistory(string text, string[] history){
        int index = -1;
        if(history != null){
            for(int i = 0; i < history.Length; i++){
                if(history[i] == text){
                    index = i;
                    break;
                }
            }
        }
        // A match is moved to the front in place, and the entries before it shift down one. For
        // example, [A, B, C] with C gives [C, A, B].
        if(index != -1){
            for(int i = index; i > 0; i--)
                history[i] = history[i-1];
            history[0] = text;
        }else{
            // A new entry gets a fresh array one longer, capped at 16. With 16 entries already,
            // the new text goes first and the oldest entry drops off the end.
            string[] temp = new string[(history != null) ? Mathf.Min(16, history.Length + 1) : 1];
            for(int i = 1; i < temp.Length; i++)
                temp[i] = history[i-1];
            temp[0] = text;
            history = temp;
        }
        return history;
    }
}
