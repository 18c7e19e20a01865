/*
 * Unity UI components for a companies and graphs view. CompaniesRow shows one company's logo,
 * tinted with the company's two colors, and a label with its value and an optional goal line; its
 * Refresh then refreshes each CompaniesPlayer slot. CompaniesPlayer builds a player portrait from
 * packed appearance data, shows a game-speed icon and a kick checkbox, and flags the ViewBar for a
 * refresh when its player leaves. GraphItem shows one graph entry whose checkbox reflects whether
 * the ViewBar already holds a panel for it. Both Refresh methods that set checkbox state raise a
 * flag so that input handlers are ignored while they run.
 */
using System;
using UnityEngine;

public class CompaniesPlayer : MonoBehaviour
{
    public UITexture m_portraitTexture;
    public UISprite m_speedIcon;
    public Checkbox m_kickButton;

    [NonSerialized]
    public PlayerBase m_player;
    [NonSerialized]
    public ViewBar m_viewBar;

    /// <summary>
    /// Appearance data for the player's gender, looked up again on every Refresh.
    /// </summary>
    private PersonDataStore.PersonInfo m_person;
    /// <summary>
    /// The portrait material is cloned on first use, so texture and color changes affect this
    /// portrait and not the material it started from.
    /// </summary>
    private bool m_initialized = false;
    /// <summary>
    /// Starts at -1 so the first Update sets the icon for any non-negative speed.
    /// </summary>
    private int m_lastSpeed = -1;
    /// <summary>
    /// Starts true, so OnKickPlayer does nothing until the first Refresh has finished.
    /// </summary>
    private bool m_refreshing = true;

    public void Refresh()
    {
        m_refreshing = true;
        if (m_player == null)
        {
            // With no player assigned, the whole slot is hidden.
            gameObject.SetActiveRecursively(false);
        }
        else
        {
            gameObject.SetActiveRecursively(true);
            if (!m_initialized)
            {
                m_portraitTexture.material = (Material)Instantiate(m_portraitTexture.material);
                m_initialized = true;
            }

            m_person = DataStoreManager.GetPersonInfo("player-" + (m_player.m_playerData.m_gender == 0 ? "male" : "female"));
            // m_headStyle packs eight 4-bit indices, lowest nibble first: head, hair, eyes, brows,
            // mouth, moustache, nose, glasses. Each index is clamped to the last entry available.
            // For example, 0x321 gives head 1, hair 2, eyes 3; with only two hair styles, hair
            // becomes 1.
            int headStyleIndex = Mathf.Min(m_player.m_playerData.m_headStyle & 0xF, m_person.m_head.Length - 1);
            int hairStyleIndex = Mathf.Min((m_player.m_playerData.m_headStyle >> 4) & 0xF, m_person.m_hair.Length - 1);
            int eyesStyleIndex = Mathf.Min((m_player.m_playerData.m_headStyle >> 8) & 0xF, m_person.m_eyes.Length - 1);
            int eyeBrowStyleIndex = Mathf.Min((m_player.m_playerData.m_headStyle >> 12) & 0xF, m_person.m_eyeBrows.Length - 1);
            int mouthStyleIndex = Mathf.Min((m_player.m_playerData.m_headStyle >> 16) & 0xF, m_person.m_mouth.Length - 1);
            int moustacheStyleIndex = Mathf.Min((m_player.m_playerData.m_headStyle >> 20) & 0xF, m_person.m_moustaches.Length - 1);
            int noseStyleIndex = Mathf.Min((m_player.m_playerData.m_headStyle >> 24) & 0xF, m_person.m_nose.Length - 1);
            int glassesStyleIndex = Mathf.Min((m_player.m_playerData.m_headStyle >> 28) & 0xF, m_person.m_glasses.Length - 1);
            // The shirt index is not packed; it is only clamped.
            int shirtStyleIndex = Mathf.Min(m_player.m_playerData.m_clothStyle, m_person.m_shirt.Length - 1);

            m_portraitTexture.material.SetTexture("_MainTex", m_person.m_head[headStyleIndex]);
            // Where a layer has a mask, it comes from the matching mask array at the same index as
            // the layer texture.
            m_portraitTexture.material.SetTexture("_MaskTex", m_person.m_headMask[headStyleIndex]);

            m_portraitTexture.material.SetTexture("_MainTexB", m_person.m_hair[hairStyleIndex]);
            m_portraitTexture.material.SetTexture("_MaskTexB", m_person.m_hairMask[hairStyleIndex]);

            m_portraitTexture.material.SetTexture("_MainTexC", m_person.m_eyes[eyesStyleIndex]);
            m_portraitTexture.material.SetTexture("_MainTexD", m_person.m_eyeBrows[eyeBrowStyleIndex]);
            m_portraitTexture.material.SetTexture("_MainTexE", m_person.m_mouth[mouthStyleIndex]);
            m_portraitTexture.material.SetTexture("_MainTexF", m_person.m_moustaches[moustacheStyleIndex]);
            m_portraitTexture.material.SetTexture("_MaskTexF", m_person.m_moustachesMask[moustacheStyleIndex]);
            m_portraitTexture.material.SetTexture("_MainTexG", m_person.m_nose[noseStyleIndex]);
            m_portraitTexture.material.SetTexture("_MainTexH", m_person.m_glasses[glassesStyleIndex]);

            m_portraitTexture.material.SetTexture("_MainTexI", m_person.m_shirt[shirtStyleIndex]);
            m_portraitTexture.material.SetTexture("_MaskTexI", m_person.m_shirtMask[shirtStyleIndex]);

            // The player's stored colors go through FixedMath.ConvertColor before reaching the
            // material.
            m_portraitTexture.material.SetColor("_MaskedColorB0", FixedMath.ConvertColor(m_player.m_playerData.m_skinColor));
            m_portraitTexture.material.SetColor("_MaskedColorG0", FixedMath.ConvertColor(m_player.m_playerData.m_hairColor));
            m_portraitTexture.material.SetColor("_MaskedColorR1", FixedMath.ConvertColor(m_player.m_playerData.m_shirtColor));
            m_portraitTexture.material.SetColor("_MaskedColorB1", FixedMath.ConvertColor(m_player.m_playerData.m_hatColor));
            m_portraitTexture.enabled = true;

            Tooltip tooltip = GetComponent<Tooltip>();
            tooltip.m_tooltipText = m_player.m_playerData.m_name;

            PlayerBase myPlayer = GameObject.FindGameObjectWithTag("Player").GetComponent<PlayerBase>();
            // The local player's m_kickPlayers is a bitmask keyed by player index. For index 2 the
            // code tests bit value 4, and the checkbox shows whether that bit is set.
            m_kickButton.ForceChecked((myPlayer.m_kickPlayers & (1 << m_player.m_playerData.m_index)) != 0);
            // The kick control appears only in multiplayer sessions with more than two players.
            m_kickButton.gameObject.SetActiveRecursively(SessionData.m_multiPlayer && Singleton<Networking>.instance.m_players.Length > 2);
        }
        m_refreshing = false;
    }
    void Update()
    {
        if (m_player != null)
        {
            // Set on every frame while the player is kicked or disconnected, asking the ViewBar to
            // rebuild.
            if (m_player.m_kicked || m_player.m_disconnected)
            {
                m_viewBar.m_needRefresh = true;
            }
        }
        // The icon changes only when the speed differs from the last one shown.
        if (m_player != null && m_lastSpeed != m_player.m_gameSpeed)
        {
            // Speed 0 shows pause and 1 shows normal; 2 to 5 show fast, and anything higher shows
            // very fast. The icon width grows from 10 to 30 while the height stays 16.
            if (m_player.m_gameSpeed == 0)
            {
                m_speedIcon.spriteName = "pause";
                m_speedIcon.transform.localScale = new Vector3(10, 16, 1);
            }
            else if (m_player.m_gameSpeed == 1)
            {
                m_speedIcon.spriteName = "normaltime";
                m_speedIcon.transform.localScale = new Vector3(16, 16, 1);
            }
            else if (m_player.m_gameSpeed <= 5)
            {
                m_speedIcon.spriteName = "fasttime";
                m_speedIcon.transform.localScale = new Vector3(24, 16, 1);
            }
            else
            {
                m_speedIcon.spriteName = "veryfasttime";
                m_speedIcon.transform.localScale = new Vector3(30, 16, 1);
            }
            m_lastSpeed = m_player.m_gameSpeed;
        }
    }
    /// <summary>
    /// Handler for the kick checkbox. Checking it queues +1 for this player's index and unchecking
    /// queues -1, with the local player given as the one acting.
    /// </summary>
    void OnKickPlayer(bool kick)
    {
        if (m_refreshing)
            return;
        GameState gameState = GameObject.FindGameObjectWithTag("GameState").GetComponent<GameState>();
        PlayerBase player = GameObject.FindGameObjectWithTag("Player").GetComponent<PlayerBase>();
        gameState.m_actionManager.AddAction(new KickPlayerAction(m_player.m_playerData.m_index, kick ? 1 : -1, player));
    }
}

public class CompaniesRow : MonoBehaviour
{
    public CompaniesPlayer[] m_players;
    public UITexture m_logoTexture;
    public UILabel m_nameLabel;
    public int m_playerCount;

    [NonSerialized]
    public GameState m_gameState;
    [NonSerialized]
    public CompanyData m_company;

    private MenuDataStore.Menu m_companyLogos;
    private bool m_initialized = false;

    public void Refresh()
    {
        // The material clone and the logo menu lookup happen once, on the first Refresh.
        if (!m_initialized)
        {
            m_logoTexture.material = (Material)Instantiate(m_logoTexture.material);
            m_companyLogos = DataStoreManager.GetMenu("company-logo");
            m_initialized = true;
        }

        // With no company the row is left as it was, and its player slots are not refreshed.
        if (m_company != null)
        {
            // An unknown or missing logo key keeps whatever texture the material already had.
            if(m_company.m_logo != null && m_companyLogos.m_subMenus.ContainsKey(m_company.m_logo))
            {
                m_logoTexture.material.mainTexture = m_companyLogos.m_subMenus[m_company.m_logo].m_item.m_texture;
            }

            m_logoTexture.material.SetColor("_Color", FixedMath.ConvertColor(m_company.m_color1));
            m_logoTexture.material.SetColor("_Color2", FixedMath.ConvertColor(m_company.m_color2));

            foreach (var player in m_players)
                player.Refresh();
        }
    }
    /// <summary>
    /// Rebuilds the label text every frame, so value changes appear at once.
    /// </summary>
    public void Update()
    {
        if (m_company != null)
        {
            var value = string.Format(Locale.Get("GUI_COMPANIES_VALUE_PATTERN"), Locale.FormatMoneyShort(m_company.m_companyValue));
            var goal = string.Empty;

            // Goal type 1 adds a company-value goal line. The target is multiplied by 100 as a
            // long, so 50000 becomes 5000000 without int overflow. The line is wrapped in a grey
            // color tag; for other goal types it stays empty.
            if (m_gameState.m_goalType == 1)
            {
                var goalPattern = Locale.Get("MENU_FINDGAME_GOAL_PATTERN");
                goal = string.Format(Locale.Get("MENU_FINDGAME_GOAL_COMPANYVALUE"), Locale.FormatMoneyShort(m_gameState.m_goalTarget * 100L));
                goal = "[AAAAAA]" + string.Format(goalPattern, goal) + "[-]";
            }
            m_nameLabel.text = m_company.m_name + "\n" + value + "\n" + goal;
        }
    }
}

public class GraphItem : MonoBehaviour
{
    public Checkbox m_checkbox;
    public ViewBar m_viewBar;
    public UILabel m_label;
    public UISprite m_icon;

    public MenuDataStore.Menu m_graph;
    
    /// <summary>
    /// Starts true, so presses are ignored until the first Refresh.
    /// </summary>
    private bool m_ignoreEvents = true;

    public void Refresh()
    {
        m_ignoreEvents = true;

        // The atlas and the sprite share the name "graphs-" plus the graph's item name.
        var atlasInfo = DataStoreManager.GetAtlasInfo("graphs-" + m_graph.m_item.m_name);
        // Uses the graph's sprite when an atlas exists for it; the graph's name shows as text
        // either way.
        if (atlasInfo != null)
        {
            m_icon.atlas = atlasInfo;
            m_icon.spriteName = "graphs-" + m_graph.m_item.m_name;
            m_label.text = Locale.Get("GUI_GRAPH_" + m_graph.m_item.m_name);
        }
        else
        {
            m_icon.spriteName = string.Empty;
            m_label.text = Locale.Get("GUI_GRAPH_" + m_graph.m_item.m_name);
        }

        GraphPanel panel;
        // The checkbox is checked when the ViewBar's panels already contain one under this graph's
        // name.
        m_checkbox.ForceChecked(m_viewBar.m_graphPanels.TryGetValue(m_graph.m_item.m_name, out panel));

        m_ignoreEvents = false;
    }
    
    /// <summary>
    /// Presses made while Refresh is forcing the checkbox are dropped; other presses are handed to
    /// the ViewBar.
    /// </summary>
    void OnButtonPress()
    {
        if (m_ignoreEvents)
            return;

        m_viewBar.OpenGraphPanel(m_graph);
    }
    void OnShowTooltip()
    {
        // The tooltip text is set only when the tooltip is about to be shown.
        var tooltip = GetComponent<Tooltip>();
        tooltip.m_tooltipText = Locale.Get("GUI_GRAPH_" + m_graph.m_item.m_name);
    }
}
