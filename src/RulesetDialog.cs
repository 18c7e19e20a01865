/*
 * Edits a ruleset of percentage values grouped by page: a general page, an all-vehicle-types page
 * and one page per public-transport vehicle type. Update waits for BundlesManager in two stages
 * before Refresh builds the tabs. RefreshPage then fills one RulesetRow per entry of the selected
 * page's "rulesets" submenu. Rows report edits through SetValue into m_ruleset, keyed by page and
 * entry id, with 100 as the implied default. m_modified decides whether New, Load and Cancel ask
 * for confirmation before discarding changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class RulesetDialog : DialogWindow
{
    // ControlGrids
    public ControlGrid m_tabsGrid;

    // Page tabs panel
    public UILabel m_titleLabel;
    public UIWidget m_extraFill;

    // Tab window
    public GameObject m_itemsWindow;
    public UILabel m_loadingLabel;
    public ControlGrid m_itemsGrid;

    public ConfirmDialog m_confirmDialog;
    public FileDialog m_fileDialog;

    /// <summary>
    /// Holds only values that differ from 100; missing keys read as 100.
    /// </summary>
    private RulesetData m_ruleset;

    [NonSerialized]
    public bool m_modified;

    /// <summary>
    /// 0 means waiting for bundles, 1 means waiting for the requested groups, and 2 means loaded.
    /// Refresh and RefreshPage do nothing before state 2.
    /// </summary>
    private int m_loadState;
    private MenuDataStore.Menu m_menu;
    /// <summary>
    /// Empty until Refresh picks the first tab.
    /// </summary>
    private string m_selectedPage = string.Empty;
    /// <summary>
    /// Set while tabs or rows are rebuilt, so OnPage ignores checkbox events raised by
    /// ForceChecked.
    /// </summary>
    private bool m_refreshing = true;

    private void Start()
    {
        // The file dialog is pointed at this folder, so the folder is created first.
        // Directory.CreateDirectory leaves an existing folder untouched.
        Directory.CreateDirectory(Application.persistentDataPath + "/Rulesets");

        m_ruleset = new RulesetData();
        m_itemsWindow.active = false;
        m_loadingLabel.text = Locale.Get("MENU_LOADING_LABEL");
        m_menu = DataStoreManager.GetMenu("rulesets");

        UpdateTitle();
    }

    protected override void OnDestroy()
    {
        m_ruleset = null;

        base.OnDestroy();
    }

    /// <summary>
    /// State 0 waits until the bundles are complete and then asks for the Global and Game groups.
    /// State 2 is reached on a later frame when BundlesManager reports complete again; the items
    /// window then appears and the tabs are built.
    /// </summary>
    private void Update()
    {
        if (m_loadState != 2)
        {
            if (!BundlesManager.Complete)
                return;

            if (m_loadState == 0)
            {
                m_loadState = 1;

                BundlesManager.SetGroups(new string[] { "Global", "Game" }, false);
            }
            else
            {
                m_loadState = 2;

                m_itemsWindow.active = true;
                m_loadingLabel.text = string.Empty;

                Refresh();
            }
        }
    }

    private void Refresh()
    {
        if (m_loadState != 2)
            return;

        m_refreshing = true;

        // Two fixed tabs plus one per public-transport vehicle type across all stores; three such
        // types give five tabs.
        int count = 2;

        VehicleTypeDataStore[] stores = DataStoreManager.vehicleTypeDataStores;

        foreach (VehicleTypeDataStore store in stores)
        {
            foreach (VehicleTypeDataStore.VehicleTypeInfo info in store.m_vehicleTypeInfo)
            {
                if (info.m_typeObject.m_publicTransport == true)
                    count += 1;
            }
        }

        m_tabsGrid.m_number = count;
        m_tabsGrid.Refresh();

        count = 0;

        Checkbox checkbox = m_tabsGrid.m_controls[count++].GetComponent<Checkbox>();
        checkbox.eventReceiver = gameObject;
        checkbox.parameter = "general";
        UILabel label = checkbox.GetComponentInChildren<UILabel>();
        label.text = Locale.Get("MENU_RULESET_GENERAL_SETTINGS");

        // When no page is selected yet, the first tab built (general) becomes selected. Later tabs
        // see a non-empty m_selectedPage and are checked only if they match it.
        if (m_selectedPage == string.Empty || m_selectedPage == checkbox.parameter)
        {
            m_selectedPage = checkbox.parameter;
            checkbox.ForceChecked(true);
        }
        else
        {
            checkbox.ForceChecked(false);
        }

        Checkbox allPTCheckbox = m_tabsGrid.m_controls[count++].GetComponent<Checkbox>();
        allPTCheckbox.eventReceiver = gameObject;
        allPTCheckbox.parameter = "vehicletypes";
        UILabel allPTLabel = allPTCheckbox.GetComponentInChildren<UILabel>();
        allPTLabel.text = Locale.Get("MENU_RULESET_ALL_VEHICLE_TYPES");

        if (m_selectedPage == string.Empty || m_selectedPage == allPTCheckbox.parameter)
        {
            m_selectedPage = allPTCheckbox.parameter;
            allPTCheckbox.ForceChecked(true);
        }
        else
        {
            allPTCheckbox.ForceChecked(false);
        }

        foreach (VehicleTypeDataStore store in stores)
        {
            foreach (VehicleTypeDataStore.VehicleTypeInfo info in store.m_vehicleTypeInfo)
            {
                if (info.m_typeObject.m_publicTransport == true)
                {
                    Checkbox itemCheckbox = m_tabsGrid.m_controls[count++].GetComponent<Checkbox>();
                    itemCheckbox.eventReceiver = gameObject;
                    itemCheckbox.parameter = info.m_typeObject.m_id;
                    UILabel itemLabel = itemCheckbox.GetComponentInChildren<UILabel>();
                    itemLabel.text = Locale.Get("GUI_ITEM_" + info.m_typeObject.m_id);
                    if (m_selectedPage == string.Empty || m_selectedPage == itemCheckbox.parameter)
                    {
                        m_selectedPage = itemCheckbox.parameter;
                        itemCheckbox.ForceChecked(true);
                    }
                    else
                    {
                        itemCheckbox.ForceChecked(false);
                    }
                }
            }
        }

        // Each tab is 42 units tall, and the filler takes the rest of 482. Five tabs give 210, so
        // the filler is scaled to 272 high and centred at -20 - 105 = -125.
        float height = count * 42;

        m_extraFill.transform.localScale = new Vector3(200f, 482f - height, 1f);
        m_extraFill.transform.localPosition = new Vector3(-290f, -20f - height * 0.5f, 0f);

        m_refreshing = false;

        RefreshPage();
    }

    /// <summary>
    /// Turns {b} and {/b} in locale text into a bracketed colour tag and the [-] that closes it.
    /// </summary>
    private string DecorateText(string text)
    {
        text = text.Replace("{b}", "[E04040]");
        text = text.Replace("{/b}", "[-]");

        return text;
    }

    private void RefreshPage()
    {
        if (m_loadState != 2)
            return;

        m_refreshing = true;

        MenuDataStore.Menu menu;

        // A page without its own submenu, such as a vehicle type, falls back to the "vehicletypes"
        // rows. If neither submenu exists, the grid is emptied.
        if (!m_menu.m_subMenus.TryGetValue(m_selectedPage, out menu))
            m_menu.m_subMenus.TryGetValue("vehicletypes", out menu);

        if (menu != null)
        {
            m_itemsGrid.m_number = menu.m_subMenus.Count;
        }
        else
        {
            m_itemsGrid.m_number = 0;
        }

        m_itemsGrid.Refresh();

        if (menu != null)
        {
            int count = 0;

            foreach (KeyValuePair<string, MenuDataStore.Menu> pair in menu.m_subMenus)
            {
                RulesetRow row = m_itemsGrid.m_controls[count++].GetComponent<RulesetRow>();

                row.m_rulesetDialog = this;
                row.m_id = pair.Key;
                row.m_nameLabel.text = DecorateText(Locale.Get("RULESET_" + pair.Key));
                row.m_valueEdit.m_pattern = Locale.Get("ID_PERCENTAGE");

                string text = Locale.Get("RULESET_HINT_" + pair.Key);
                // The page-specific "-extra" hint is used first, otherwise the shared vehicletypes
                // hint. It is added after a blank line only when non-empty.
                string extra = Locale.TryGet("RULESET_HINT_" + m_selectedPage + "-extra");

                if (extra == null)
                    extra = Locale.TryGet("RULESET_HINT_vehicletypes-extra2");

                if (extra != null && extra != string.Empty)
                {
                    text = text + "\n\n" + extra;
                }

                row.m_tooltip.m_tooltipText = text;

                RulesetData.Key key = new RulesetData.Key();
                key.m_category = m_selectedPage;
                key.m_id = pair.Key;

                int value;

                // Entries absent from the ruleset show as 100.
                if (!m_ruleset.m_items.TryGetValue(key, out value))
                    value = 100;

                row.m_valueEdit.SetValue(value);
                row.UpdateColor(value);
            }
        }

        m_refreshing = false;
    }

    private void UpdateTitle()
    {
        if (m_ruleset.m_name == null || m_ruleset.m_name == string.Empty)
        {
            m_titleLabel.text = string.Format(Locale.Get("MENU_RULESET_EDITOR_TITLE"), "<" + Locale.Get("ID_UNNAMED") + ">");
        }
        else
        {
            m_titleLabel.text = string.Format(Locale.Get("MENU_RULESET_EDITOR_TITLE"), m_ruleset.m_name);
        }
    }

    private void SelectPage(string page)
    {
        if (m_selectedPage != page)
        {
            m_selectedPage = page;

            RefreshPage();
        }
    }

    /// <summary>
    /// Called by RulesetRow. The key's category is the page selected at the time of the call, so
    /// the value lands on that page. Setting 100 removes the entry instead of storing it.
    /// </summary>
    public void SetValue(string id, int value)
    {
        if (value == 100)
        {
            RulesetData.Key key = new RulesetData.Key();
            key.m_category = m_selectedPage;
            key.m_id = id;

            m_ruleset.m_items.Remove(key);
        }
        else
        {
            RulesetData.Key key = new RulesetData.Key();
            key.m_category = m_selectedPage;
            key.m_id = id;

            m_ruleset.m_items[key] = value;
        }

        m_modified = true;
    }

    private void OnPage(string page)
    {
        if (m_refreshing)
            return;

        SelectPage(page);
    }

    /// <summary>
    /// With unsaved changes, the confirm dialog calls OnResetToDefaults by name on OK; otherwise
    /// the reset happens at once.
    /// </summary>
    private void OnNewClick()
    {
        if (m_modified == true)
        {
            m_confirmDialog.CreateInstance(base.gameObject, "ok=OnResetToDefaults,text=rulesetnew");
        }
        else
        {
            OnResetToDefaults();
        }
    }

    private void OnResetToDefaults()
    {
        m_ruleset = new RulesetData();
        m_modified = false;

        Refresh();
        UpdateTitle();
    }

    private void OnLoadClick()
    {
        if (m_modified == true)
        {
            m_confirmDialog.CreateInstance(gameObject, "ok=OnShowLoadDialog,text=rulesetload");
        }
        else
        {
            OnShowLoadDialog();
        }
    }

    private void OnShowLoadDialog()
    {
        m_fileDialog.CreateInstance(gameObject, "ok=OnLoadFile,type=open,dir=Rulesets,ext=.ruleset");
    }

    /// <summary>
    /// Only the bare name, without folder or extension, is passed to LoadFromFile. A null result
    /// leaves an empty ruleset.
    /// </summary>
    private void OnLoadFile(string filename)
    {
        string file = Path.GetFileNameWithoutExtension(filename);
        m_ruleset = RulesetData.LoadFromFile(file);

        if (m_ruleset == null)
            m_ruleset = new RulesetData();

        m_modified = false;

        Refresh();
        UpdateTitle();
    }

    private void OnSaveClick()
    {
        OnShowSaveDialog();
    }

    private void OnShowSaveDialog()
    {
        m_fileDialog.CreateInstance(gameObject, "ok=OnSaveFile,type=save,dir=Rulesets,ext=.ruleset");
    }

    /// <summary>
    /// A leading '!' is stripped from the name and passed on to SaveToFile as dontSave = true.
    /// </summary>
    private void OnSaveFile(string filename)
    {
        bool dontSave = false;

        if (filename.StartsWith("!"))
        {
            filename = filename.Substring(1);
            dontSave = true;
        }

        string file = Path.GetFileNameWithoutExtension(filename);
        RulesetData.SaveToFile(m_ruleset, file, dontSave);

        m_modified = false;

        Refresh();
        UpdateTitle();
    }

    /// <summary>
    /// Asks for confirmation only when there are unsaved changes.
    /// </summary>
    private void OnCancel()
    {
        if (m_modified)
        {
            m_confirmDialog.CreateInstance(gameObject, "ok=OnQuit,text=rulesetquit");
        }
        else
        {
            OnQuit();
        }
    }

    private void OnQuit()
    {
        GameObject.Destroy(gameObject);
    }
}
