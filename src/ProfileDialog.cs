/*
 * Lets the player edit their profile and company identity, and shows read-only statistics, in a
 * three-page tabbed dialog. Start copies the current SettingsManager values into the widgets and
 * into two private material copies, builds the statistics rows once, and hides every page. The
 * first Update then calls Refresh, which shows the selected page and clears m_refreshing so widget
 * callbacks start to act. Edits only change widgets, the portrait material and the logo material.
 * TryApply validates the names and writes everything back to SettingsManager, reading the company
 * colours back from the logo material, then saves both settings targets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[SettingsTarget]
public class ProfileDialog : DialogWindow
{
    /// <summary>
    /// Template for the error popup that TryApply opens as a child when a name is rejected.
    /// </summary>
    public DialogWindow m_errorDialog;

    /// <summary>
    /// Tab checkboxes and pages are indexed in parallel: 0 is player, 1 is company and 2 is
    /// statistics, matching the On...Page handlers. Refresh loops over m_pages and indexes m_tabs
    /// with the same index, so m_tabs needs at least as many entries.
    /// </summary>
    public GameObject[] m_tabs;
    public GameObject[] m_pages;

    public UIInput m_playerNameInput;
    public UITexture m_portraitTexture;
    public ColorSelector m_skinColorSelector;
    public ColorSelector m_hairColorSelector;
    public ColorSelector m_shirtColorSelector;
    public ColorSelector m_hatColorSelector;
    public DropdownBox m_genderBox;

    public UIInput m_companyNameInput;
    public UITexture m_logoTexture;
    /// <summary>
    /// Each array needs 16 entries, one per m_companyColors slot. Start indexes 0 to 15, and
    /// OnSelectColor1/2 parse the button parameter as that slot index.
    /// </summary>
    public Checkbox[] m_companyColor1Buttons;
    public Checkbox[] m_companyColor2Buttons;

    public ControlGrid m_statisticsGrid;

    private MenuDataStore.Menu m_companyLogos;
    private MenuDataStore.Menu m_statistics;

    /// <summary>
    /// Key into m_companyLogos.m_subMenus for the logo being edited. It is written to settings only
    /// by TryApply.
    /// </summary>
    private string m_currentLogo;

    /// <summary>
    /// Style index per slot: 0 head, 1 hair, 2 eyes, 3 eyebrows, 4 mouth, 5 moustaches, 6 nose, 7
    /// glasses, 8 shirt. m_portraitStyleCount holds how many variants the current person info has
    /// for each slot and is set by OnGenderChange.
    /// </summary>
    private int[] m_portraitStyles;
    private int[] m_portraitStyleCount;
    private PersonDataStore.PersonInfo m_person;

    /// <summary>
    /// Starts from the static m_lastSelectedPage, so a newly opened dialog returns to the tab that
    /// was shown last time.
    /// </summary>
    private int m_selectedPage = m_lastSelectedPage;

    /// <summary>
    /// Name histories offered in the dropdowns of the name inputs. They are kept through
    /// GlobalSettings, which Start registers this instance with and TryApply saves. Each holds up
    /// to 16 entries, most recent first (see AddToHistory).
    /// </summary>
    [Setting] private string[] m_playerNameHistory;
    [Setting] private string[] m_companyNameHistory;

    /// <summary>
    /// True from construction until the first Refresh, and again while Refresh force-checks tabs.
    /// Tab, logo and colour handlers return early while it is set, so checkbox changes made by code
    /// are not taken as user clicks.
    /// </summary>
    private bool m_refreshing = true;

    /// <summary>
    /// Characters that TryApply rejects in player and company names.
    /// </summary>
    private readonly char[] m_invalidChars = new char[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|', '{', '}' };
    /// <summary>
    /// Company colour palette of 16 entries. The button at index i shows entry i, and choosing it
    /// copies that entry into the logo material.
    /// </summary>
    private readonly Color[] m_companyColors = new Color[] { FixedMath.ConvertColor(0xFFDB1818u), FixedMath.ConvertColor(0xFFF19900u), FixedMath.ConvertColor(0xFFF1DA5Bu), FixedMath.ConvertColor(0xFF490E14u), FixedMath.ConvertColor(0xFF4AB9E2u), FixedMath.ConvertColor(0xFF4AE291u), FixedMath.ConvertColor(0xFF80C7C8u), FixedMath.ConvertColor(0xFF59203Fu), FixedMath.ConvertColor(0xFF526DD2u), FixedMath.ConvertColor(0xFFD573F5u), FixedMath.ConvertColor(0xFF4BA4FFu), FixedMath.ConvertColor(0xFF0E2A49u), FixedMath.ConvertColor(0xFFFFFFFFu), FixedMath.ConvertColor(0xFF888E99u), FixedMath.ConvertColor(0xFF41464Bu), FixedMath.ConvertColor(0xFF000000u) };

    /// <summary>
    /// Shared by all instances and updated by SelectPage.
    /// </summary>
    public static int m_lastSelectedPage = 0;

    private void Start()
    {
        GlobalSettings.Register<ProfileDialog>(this, SettingFlags.Dialog | SettingFlags.Application);

        // Both widgets get their own material instance. The SetTexture and SetColor calls below
        // and in the handlers then change this dialog's copy, not the material the widget was set
        // up with.
        m_portraitTexture.material = (Material)GameObject.Instantiate(m_portraitTexture.material);
        m_logoTexture.material = (Material)GameObject.Instantiate(m_logoTexture.material);

        m_companyLogos = DataStoreManager.GetMenu("company-logo");
        m_statistics = DataStoreManager.GetMenu("statistics");

        m_playerNameInput.text = SettingsManager.playerName;
        m_playerNameInput.GetComponent<DropdownBox>().m_options = m_playerNameHistory;

        // Sized for the nine slots listed at m_portraitStyles.
        m_portraitStyles = new int[9];
        m_portraitStyleCount = new int[9];

        m_skinColorSelector.m_selected = SettingsManager.skinColor;
        m_hairColorSelector.m_selected = SettingsManager.hairColor;
        m_shirtColorSelector.m_selected = SettingsManager.shirtColor;
        m_hatColorSelector.m_selected = SettingsManager.hatColor;

        // headStyles packs slots 0 to 7 as 4-bit fields, with slot i at bits 4i to 4i+3; for
        // example 0x21 gives head 1 and hair 2. Slot 8 is stored separately as clothStyles.
        // TryApply packs the slots back the same way.
        for (int i = 0; i < 8; i++)
            m_portraitStyles[i] = (SettingsManager.headStyles >> (i * 4)) & 0xF;
        m_portraitStyles[8] = SettingsManager.clothStyles;

        m_genderBox.m_options = new string[2];
        m_genderBox.m_options[0] = Locale.Get("GUI_ITEM_Male");
        m_genderBox.m_options[1] = Locale.Get("GUI_ITEM_Female");
        m_genderBox.SetValue(SettingsManager.playerGender);

        // Loads the person info for the gender just set, clamps the unpacked styles to its variant
        // counts and draws the portrait. It needs m_portraitStyles filled first.
        OnGenderChange();

        m_companyNameInput.text = SettingsManager.companyName;
        m_companyNameInput.GetComponent<DropdownBox>().m_options = m_companyNameHistory;
        m_currentLogo = SettingsManager.companyLogo;

        // Falls back to the "arrow" logo when the saved key is not in the menu. That key must
        // exist, or the lookup below throws.
        if (!m_companyLogos.m_subMenus.ContainsKey(m_currentLogo))
            m_currentLogo = "arrow";

        m_logoTexture.material.mainTexture = m_companyLogos.m_subMenus[m_currentLogo].m_item.m_texture;
        m_logoTexture.material.SetColor("_Color", SettingsManager.companyColor1);
        m_logoTexture.material.SetColor("_Color2", SettingsManager.companyColor2);

        // Checks each palette button whose colour is within 0.1 of the saved colour, measured as
        // summed absolute RGB difference. For example, a saved (0.5,0.5,0.5) against
        // (0.53,0.53,0.53) gives 0.09, which is a match. If no entry is that close, no button is
        // checked.
        for (int i = 0; i < 16; i++)
        {
            float dist = Mathf.Abs(SettingsManager.companyColor1.r - m_companyColors[i].r) + Mathf.Abs(SettingsManager.companyColor1.g - m_companyColors[i].g) + Mathf.Abs(SettingsManager.companyColor1.b - m_companyColors[i].b);
            m_companyColor1Buttons[i].transform.FindChild("Icon").GetComponent<UISprite>().color = m_companyColors[i];
            m_companyColor1Buttons[i].ForceChecked(dist < 0.1f);
        }

        // Same matching, for the second company colour.
        for (int i = 0; i < 16; i++)
        {
            float dist = Mathf.Abs(SettingsManager.companyColor2.r - m_companyColors[i].r) + Mathf.Abs(SettingsManager.companyColor2.g - m_companyColors[i].g) + Mathf.Abs(SettingsManager.companyColor2.b - m_companyColors[i].b);
            m_companyColor2Buttons[i].transform.FindChild("Icon").GetComponent<UISprite>().color = m_companyColors[i];
            m_companyColor2Buttons[i].ForceChecked(dist < 0.1f);
        }

        // Sizes the grid to one row per statistics entry before the rows are filled in menu order.
        m_statisticsGrid.m_number = m_statistics.m_subMenus.Count;
        m_statisticsGrid.Refresh();

        int count = 0;

        // Holds the StatManager lock while every statistic is read. The finally block releases it
        // even if a lookup throws.
        StatManager.Lock();
        try
        {
            foreach (KeyValuePair<string, MenuDataStore.Menu> pair in m_statistics.m_subMenus)
            {
                GameObject obj = m_statisticsGrid.m_controls[count++];

                UILabel nameLabel = obj.transform.FindChild("Name Label").GetComponent<UILabel>();
                UILabel valueLabel = obj.transform.FindChild("Value Label").GetComponent<UILabel>();

                nameLabel.text = Locale.Get("STAT_" + pair.Key);

                // Each entry's options are a comma-separated flag list, such as "long,max" or
                // "select-key=max-long,pattern=...". Unknown parts are ignored.
                string[] settings = Utilities.StringSplit(pair.Value.m_item.m_options, ',');

                bool time = false;
                bool longStat = false;
                bool distanceStat = false;

                bool max = false;
                bool min = false;

                bool selectMax = false;

                string key = null;

                string pattern = null;

                foreach (string part in settings)
                {
                    if (part == "time")
                    {
                        time = true;
                    }
                    else if (part == "long")
                    {
                        longStat = true;
                    }
                    else if (part == "distance")
                    {
                        distanceStat = true;
                    }
                    else if (part == "max")
                    {
                        max = true;
                    }
                    else if (part == "min")
                    {
                        min = true;
                    }
                    else if (part.StartsWith("key="))
                    {
                        key = part.Substring(4);
                    }
                    else if (part.StartsWith("select-key="))
                    {
                        string selKey = part.Substring(11);

                        if (selKey == "max-long")
                            selectMax = true;
                    }
                    else if (part.StartsWith("pattern="))
                    {
                        pattern = part.Substring(8);
                    }
                }

                // A keyed or max-selecting entry reads a StatManager.Array named by m_object.
                // Otherwise array stays null and the statistic is looked up directly by m_object.
                StatManager.Array array = null;

                if (key != null || selectMax)
                {
                    array = StatManager.Get<StatManager.Array>(pair.Value.m_item.m_object);
                }

                // Branches are tried in this order: select-max, then time, long and distance. An
                // entry with none of these flags keeps the value label the grid template gave it.
                // Within a branch, max wins over min, and with neither flag m_value is shown.
                if (selectMax)
                {
                    // Picks the key of the largest Long entry and skips the empty key. With no
                    // key= option, the first Long seen is taken whatever its value, and after that
                    // only strictly larger values replace it: {"a":5,"b":9} yields "b", and ties
                    // keep the earlier key. With key= given, that key stays only if no entry
                    // exceeds 0.
                    long maxValue = 0;
                    foreach (KeyValuePair<string, StatManager.StatBase> pair2 in array.m_items)
                    {
                        StatManager.Long longValue = pair2.Value as StatManager.Long;

                        if (longValue != null)
                        {
                            if (pair2.Key == string.Empty)
                                continue;

                            if (longValue.m_value > maxValue || key == null)
                            {
                                key = pair2.Key;
                                maxValue = longValue.m_value;
                            }
                        }
                    }

                    string keyValue = key == null ? string.Empty : key;

                    // The pattern is formatted with the chosen key and looked up as a locale id.
                    // If there is no translation and the key starts with ':', the third field
                    // after splitting on ':' is shown; for example ":a:b" splits into "", "a" and
                    // "b", so "b" is shown.
                    if (pattern != null)
                    {
                        string translation = Locale.TryGet(string.Format(pattern, keyValue));

                        if (translation != null)
                        {
                            keyValue = translation;
                        }
                        else if (keyValue.StartsWith(":"))
                        {
                            string[] splits = keyValue.Split(':');

                            if (splits.Length >= 3)
                            {
                                keyValue = splits[2];
                            }
                        }
                    }

                    valueLabel.text = keyValue;
                }
                else if (time)
                {
                    StatManager.Long longStatistic = (array != null) ? array.Get<StatManager.Long>(key) : StatManager.Get<StatManager.Long>(pair.Value.m_item.m_object);

                    long statValue;

                    if (max)
                    {
                        statValue = longStatistic.m_max;
                    }
                    else if (min)
                    {
                        statValue = longStatistic.m_min;
                    }
                    else
                    {
                        statValue = longStatistic.m_value;
                    }

                    // The first argument is the value divided by 36,000,000,000, and the second is
                    // the value divided by 600,000,000, modulo 60. For 54,000,000,000 they are 1
                    // and 30.
                    valueLabel.text = string.Format(Locale.Get("MENU_STAT_TIME_PATTERN"), statValue / (10L * 60L * 60L * 1000L * 1000L), (statValue / (10L * 60L * 1000L * 1000L)) % 60L);
                }
                else if (longStat)
                {
                    StatManager.Long longStatistic = (array != null) ? array.Get<StatManager.Long>(key) : StatManager.Get<StatManager.Long>(pair.Value.m_item.m_object);

                    long statValue;

                    if (max)
                    {
                        statValue = longStatistic.m_max;
                    }
                    else if (min)
                    {
                        statValue = longStatistic.m_min;
                    }
                    else
                    {
                        statValue = longStatistic.m_value;
                    }

                    valueLabel.text = Locale.FormatNumberLarge(statValue);
                }
                else if (distanceStat)
                {
                    StatManager.Long longStatistic = (array != null) ? array.Get<StatManager.Long>(key) : StatManager.Get<StatManager.Long>(pair.Value.m_item.m_object);

                    long statValue;

                    if (max)
                    {
                        statValue = longStatistic.m_max;
                    }
                    else if (min)
                    {
                        statValue = longStatistic.m_min;
                    }
                    else
                    {
                        statValue = longStatistic.m_value;
                    }

                    // Integer division by 1000 truncates, so 2,999 shows as 2.
                    valueLabel.text = string.Format(Locale.Get("MENU_STAT_DISTANCE_PATTERN"), Locale.FormatNumberFixed(statValue / 1000L));
                }
            }
        }
        finally
        {
            StatManager.Unlock();
        }

        // All pages start hidden. The first Update runs Refresh because m_refreshing is still
        // true, and Refresh shows only the selected page.
        for (int i = 0; i < m_pages.Length; i++)
            m_pages[i].SetActive(false);
    }

    protected override void OnDestroy()
    {
        GlobalSettings.Unregister<ProfileDialog>(this);

        base.OnDestroy();
    }

    /// <summary>
    /// Refresh runs here only while m_refreshing is set, which in practice is the first frame after
    /// Start.
    /// </summary>
    private void Update()
    {
        if (m_refreshing)
            Refresh();
    }

    /// <summary>
    /// Shows the selected page and checks only its tab. m_refreshing stays set during the
    /// ForceChecked calls so the tab handlers ignore any events those calls raise.
    /// </summary>
    private void Refresh()
    {
        m_refreshing = true;

        for (int i = 0; i < m_pages.Length; i++)
        {
            m_pages[i].SetActive(i == m_selectedPage);
            m_tabs[i].GetComponent<Checkbox>().ForceChecked(i == m_selectedPage);
        }

        m_refreshing = false;
    }

    /// <summary>
    /// Records the page both for this instance and in the static field, so later dialogs open on
    /// it. Selecting the current page again does nothing.
    /// </summary>
    private void SelectPage(int page)
    {
        if (m_selectedPage != page)
        {
            m_selectedPage = page;
            m_lastSelectedPage = page;

            Refresh();
        }
    }

    private void OnPlayerPage(bool selected)
    {
        if (m_refreshing)
            return;

        if (selected)
            SelectPage(0);
    }

    private void OnCompanyPage(bool selected)
    {
        if (m_refreshing)
            return;

        if (selected)
            SelectPage(1);
    }

    private void OnStatisticsPage(bool selected)
    {
        if (m_refreshing)
            return;

        if (selected)
            SelectPage(2);
    }

    /// <summary>
    /// Closes only if TryApply accepted the names. On rejection the dialog stays open behind the
    /// error popup.
    /// </summary>
    private void OnOK()
    {
        if (TryApply())
            GameObject.Destroy(gameObject);
    }

    /// <summary>
    /// Keeps the dialog open, and Refresh restores the tab check states.
    /// </summary>
    private void OnApply()
    {
        TryApply();
        Refresh();
    }

    /// <summary>
    /// Discards edits, since nothing reaches SettingsManager before TryApply.
    /// </summary>
    private void OnCancel()
    {
        GameObject.Destroy(gameObject);
    }

    /// <summary>
    /// Steps back through the logo keys in dictionary enumeration order. If the current key is
    /// first or absent, the loop runs to the end and the last key is chosen, so the selection wraps
    /// around.
    /// </summary>
    private void OnPreviousLogo()
    {
        if (m_refreshing)
            return;

        string prevKey = null;
        string last = null;

        foreach (string key in m_companyLogos.m_subMenus.Keys)
        {
            if (key == m_currentLogo && last != null)
            {
                prevKey = last;
                break;
            }

            last = key;
        }

        m_currentLogo = prevKey != null ? prevKey : last;

        m_logoTexture.material.mainTexture = m_companyLogos.m_subMenus[m_currentLogo].m_item.m_texture;

        // Turns the current page's UIPanel off and on again after the texture change, so the panel
        // runs its enable handling once more.
        UIPanel panel = m_pages[m_selectedPage].GetComponent<UIPanel>();
        panel.enabled = false;
        panel.enabled = true;
    }

    /// <summary>
    /// Moves to the key after the current one. When the current key is last or not found, nextKey
    /// stays null and the first key is taken, wrapping around.
    /// </summary>
    private void OnNextLogo()
    {
        if (m_refreshing)
            return;

        string firstKey = null;
        string nextKey = null;

        string last = null;

        foreach (string key in m_companyLogos.m_subMenus.Keys)
        {
            if (firstKey == null)
                firstKey = key;

            if (last == m_currentLogo)
            {
                nextKey = key;
                break;
            }

            last = key;
        }

        m_currentLogo = nextKey != null ? nextKey : firstKey;

        m_logoTexture.material.mainTexture = m_companyLogos.m_subMenus[m_currentLogo].m_item.m_texture;

        UIPanel panel = m_pages[m_selectedPage].GetComponent<UIPanel>();
        panel.enabled = false;
        panel.enabled = true;
    }

    /// <summary>
    /// The parameter is the palette index sent by the button, so "3" selects m_companyColors[3].
    /// The colour is held only in the logo material until TryApply reads it back.
    /// </summary>
    private void OnSelectColor1(string parameter)
    {
        if (m_refreshing)
            return;

        Color color = m_companyColors[int.Parse(parameter)];

        m_logoTexture.material.SetColor("_Color", color);

        UIPanel panel = m_pages[m_selectedPage].GetComponent<UIPanel>();
        panel.enabled = false;
        panel.enabled = true;
    }

    private void OnSelectColor2(string parameter)
    {
        if (m_refreshing)
            return;

        Color color = m_companyColors[int.Parse(parameter)];

        m_logoTexture.material.SetColor("_Color2", color);

        UIPanel panel = m_pages[m_selectedPage].GetComponent<UIPanel>();
        panel.enabled = false;
        panel.enabled = true;
    }

    /// <summary>
    /// UpdateStyles reads the colour selectors' values directly, so a redraw is all that is needed.
    /// </summary>
    private void OnSelectPlayerColor()
    {
        UpdateStyles();
    }

    /// <summary>
    /// Selection 0 loads the male person info and any other value the female one. Styles are then
    /// clamped to the new variant counts, so UpdateStyles never indexes past an array; for example
    /// hair 6 becomes 4 when the new info has five hair textures.
    /// </summary>
    private void OnGenderChange()
    {
        if (m_genderBox.m_selected == 0)
            m_person = DataStoreManager.GetPersonInfo("player-male");
        else
            m_person = DataStoreManager.GetPersonInfo("player-female");

        m_portraitStyleCount[0] = m_person.m_head.Length;
        m_portraitStyleCount[1] = m_person.m_hair.Length;
        m_portraitStyleCount[2] = m_person.m_eyes.Length;
        m_portraitStyleCount[3] = m_person.m_eyeBrows.Length;
        m_portraitStyleCount[4] = m_person.m_mouth.Length;
        m_portraitStyleCount[5] = m_person.m_moustaches.Length;
        m_portraitStyleCount[6] = m_person.m_nose.Length;
        m_portraitStyleCount[7] = m_person.m_glasses.Length;
        m_portraitStyleCount[8] = m_person.m_shirt.Length;

        for (int i = 0; i < 9; i++)
        {
            m_portraitStyles[i] = Mathf.Clamp(m_portraitStyles[i], 0, m_portraitStyleCount[i] - 1);
        }

        UpdateStyles();
    }

    /// <summary>
    /// Binds the chosen variant of each slot to the portrait shader's texture slots, and the four
    /// selector colours to its mask colours. Mask arrays use the same style index as their main
    /// arrays, so each mask array must be at least as long as its main array.
    /// </summary>
    private void UpdateStyles()
    {
        m_portraitTexture.material.SetTexture("_MainTex", m_person.m_head[m_portraitStyles[0]]);
        m_portraitTexture.material.SetTexture("_MaskTex", m_person.m_headMask[m_portraitStyles[0]]);
        m_portraitTexture.material.SetTexture("_MainTexB", m_person.m_hair[m_portraitStyles[1]]);
        m_portraitTexture.material.SetTexture("_MaskTexB", m_person.m_hairMask[m_portraitStyles[1]]);
        m_portraitTexture.material.SetTexture("_MainTexC", m_person.m_eyes[m_portraitStyles[2]]);
        m_portraitTexture.material.SetTexture("_MainTexD", m_person.m_eyeBrows[m_portraitStyles[3]]);
        m_portraitTexture.material.SetTexture("_MainTexE", m_person.m_mouth[m_portraitStyles[4]]);
        m_portraitTexture.material.SetTexture("_MainTexF", m_person.m_moustaches[m_portraitStyles[5]]);
        m_portraitTexture.material.SetTexture("_MaskTexF", m_person.m_moustachesMask[m_portraitStyles[5]]);
        m_portraitTexture.material.SetTexture("_MainTexG", m_person.m_nose[m_portraitStyles[6]]);
        m_portraitTexture.material.SetTexture("_MainTexH", m_person.m_glasses[m_portraitStyles[7]]);
        m_portraitTexture.material.SetTexture("_MainTexI", m_person.m_shirt[m_portraitStyles[8]]);
        m_portraitTexture.material.SetTexture("_MaskTexI", m_person.m_shirtMask[m_portraitStyles[8]]);
        m_portraitTexture.material.SetColor("_MaskedColorB0", m_skinColorSelector.m_selected);
        m_portraitTexture.material.SetColor("_MaskedColorG0", m_hairColorSelector.m_selected);
        m_portraitTexture.material.SetColor("_MaskedColorR1", m_shirtColorSelector.m_selected);
        m_portraitTexture.material.SetColor("_MaskedColorB1", m_hatColorSelector.m_selected);
    }

    /// <summary>
    /// Adding the count before subtracting keeps the operand non-negative, so % wraps instead of
    /// giving -1: style 0 of 5 becomes 4. The parameter is the slot index from m_portraitStyles.
    /// </summary>
    private void OnPreviousStyle(string parameter)
    {
        int index = int.Parse(parameter);
        m_portraitStyles[index] = (m_portraitStyles[index] + m_portraitStyleCount[index] - 1) % m_portraitStyleCount[index];

        UpdateStyles();
    }

    /// <summary>
    /// Wraps forward, so style 4 of 5 becomes 0.
    /// </summary>
    private void OnNextStyle(string parameter)
    {
        int index = int.Parse(parameter);
        m_portraitStyles[index] = (m_portraitStyles[index] + 1) % m_portraitStyleCount[index];

        UpdateStyles();
    }

    /// <summary>
    /// Rejects a name that contains a reserved character or is blank or only whitespace, checking
    /// the player name first. It opens the error popup on the first failure and writes nothing. On
    /// success it writes all profile and company values, updates both histories, saves this
    /// dialog's settings and SettingsManager, and notifies m_receiver if it is set.
    /// </summary>
    private bool TryApply()
    {
        if (m_playerNameInput.text.IndexOfAny(m_invalidChars) != -1)
        {
            m_errorDialog.CreateInstance(gameObject, "text=invalidplayername");
            return false;
        }

        if (m_playerNameInput.text.Trim() == string.Empty)
        {
            m_errorDialog.CreateInstance(gameObject, "text=invalidplayername");
            return false;
        }

        if (m_companyNameInput.text.IndexOfAny(m_invalidChars) != -1)
        {
            m_errorDialog.CreateInstance(gameObject, "text=invalidcompanyname");
            return false;
        }

        if (m_companyNameInput.text.Trim() == string.Empty)
        {
            m_errorDialog.CreateInstance(gameObject, "text=invalidcompanyname");
            return false;
        }

        SettingsManager.playerName = m_playerNameInput.text;
        m_playerNameHistory = AddToHistory(m_playerNameInput.text, m_playerNameHistory);
        SettingsManager.playerGender = m_genderBox.m_selected;
        SettingsManager.skinColor = m_skinColorSelector.m_selected;
        SettingsManager.hairColor = m_hairColorSelector.m_selected;
        SettingsManager.shirtColor = m_shirtColorSelector.m_selected;
        SettingsManager.hatColor = m_hatColorSelector.m_selected;
        SettingsManager.headStyles = 0;

        // Repacks slots 0 to 7 into 4-bit fields. Each style must be between 0 and 15 to survive
        // the & 0xF unpack in Start.
        for (int i = 0; i < 8; i++)
            SettingsManager.headStyles |= (m_portraitStyles[i] << ((i * 4) & 31));

        SettingsManager.clothStyles = m_portraitStyles[8];

        SettingsManager.companyName = m_companyNameInput.text;
        m_companyNameHistory = AddToHistory(m_companyNameInput.text, m_companyNameHistory);
        SettingsManager.companyLogo = m_currentLogo;
        // The company colours come from the logo material, where OnSelectColor1/2 stored them.
        SettingsManager.companyColor1 = m_logoTexture.material.GetColor("_Color");
        SettingsManager.companyColor2 = m_logoTexture.material.GetColor("_Color2");

        GlobalSettings.SaveSettings<ProfileDialog>(this);
        GlobalSettings.SaveSettings<SettingsManager>(Singleton<SettingsManager>.instance);

        if (m_receiver != null)
            m_receiver.SendMessage("OnSaveProfile", SendMessageOptions.DontRequireReceiver);

        return true;
    }

    /// <summary>
    /// Moves text to the front of the history. An existing entry is moved within the same array:
    /// [A,B,C] with C becomes [C,A,B]. A new entry goes into a fresh array one entry longer, capped
    /// at 16, so with 16 entries the oldest is dropped. A null history yields a one-element array.
    /// </summary>
    private string[] AddToHistory(string text, string[] history)
    {
        int index = -1;

        if (history != null)
        {
            for (int i = 0; i < history.Length; i++)
            {
                if (history[i] == text)
                {
                    index = i;
                    break;
                }
            }
        }

        if (index != -1)
        {
            for (int i = index; i > 0; i--)
                history[i] = history[i - 1];

            history[0] = text;
        }
        else
        {
            string[] newHistory = new string[history != null ? Mathf.Min(16, history.Length + 1) : 1];

            for (int i = 1; i < newHistory.Length; i++)
                newHistory[i] = history[i - 1];

            newHistory[0] = text;

            history = newHistory;
        }

        return history;
    }
}
