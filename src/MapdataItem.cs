/*
 * One checkbox row in a map data view's filter list. The integer m_filterLevel picks which field
 * the row stands for: 0 a view state, 100 an "any" entry, 101 a social group, 102 a road type, 103
 * a vehicle type, 200 a time span, 201 a company. Refresh sets the label and checks the box when
 * the row is disabled or matches the current selection. OnActivate writes the row's value into the
 * data manager and asks the view bar to update only when the value changed.
 */
using UnityEngine;
using System;

public class MapdataItem : MonoBehaviour
{
    public Checkbox m_checkbox;
    public UILabel m_label;
    [NonSerialized]
    public ViewBar m_viewBar;
    [NonSerialized]
    public DataManager.DataviewState m_state;
    [NonSerialized]
    public CitizenData.SocialGroup m_group;
    [NonSerialized]
    public RoadType.Type m_group2;

    [NonSerialized]
    public VehicleTypeObject m_group3;
    [NonSerialized]
    public int m_timeSpan;
    [NonSerialized]
    public CompanyData m_company;
    [NonSerialized]
    public int m_filterLevel;
    /// <summary>
    /// When false, the box is shown checked but cannot be used, and presses are ignored.
    /// </summary>
    [NonSerialized]
    public bool m_enable;
    [NonSerialized]
    private GameState m_gameState;

    public MapdataItem()
    {
    }

    /// <summary>
    /// Refresh and OnActivate both read this GameState, so they depend on Awake having run.
    /// </summary>
    private void Awake()
    {
        m_gameState = GameObject.FindGameObjectWithTag("GameState").GetComponent<GameState>();
    }

    /// <summary>
    /// View state rows compare against the view bar's state; all other rows compare against the
    /// data manager's fields. A null vehicle type or company is the "any" entry.
    /// </summary>
    public void Refresh()
    {
        if (m_filterLevel == 0)
        {
            m_label.text = Locale.Get("GUI_ITEM_" + m_state.ToString());
            m_checkbox.ForceChecked(!m_enable || m_viewBar.m_dataViewState == m_state);
        }
        else if (m_filterLevel == 100)
        {
            m_label.text = Locale.Get("GUI_ITEM_ANY");
            m_checkbox.ForceChecked(!m_enable);
        }
        else if (m_filterLevel == 101)
        {
            m_label.text = Locale.Get("GUI_ITEM_" + m_group.ToString());
            m_checkbox.ForceChecked(!m_enable || m_gameState.m_dataManager.m_dataviewGroup == m_group);
        }
        else if (m_filterLevel == 102)
        {
            m_label.text = Locale.Get("GUI_ITEM_" + m_group2.ToString());
            m_checkbox.ForceChecked(!m_enable || m_gameState.m_dataManager.m_dataviewGroup2 == m_group2);
        }
        else if (m_filterLevel == 103)
        {
            if (m_group3 != null)
            {
                m_label.text = Locale.Get("GUI_ITEM_" + m_group3.m_id);
            }
            else
            {
                m_label.text = Locale.Get("GUI_ITEM_ANY");
            }

            m_checkbox.ForceChecked(!m_enable || m_gameState.m_dataManager.m_dataviewGroup3 == m_group3);
        }
        else if (m_filterLevel == 200)
        {
            m_label.text = Locale.Get("GUI_ITEM_Time" + m_timeSpan);
            m_checkbox.ForceChecked(!m_enable || m_gameState.m_dataManager.m_dataviewTime == m_timeSpan);
        }
        else if (m_filterLevel == 201)
        {
            m_label.text = ((m_company != null) ? m_company.GetName() : Locale.Get("GUI_ITEM_ANY"));
            m_checkbox.ForceChecked(!m_enable || m_gameState.m_dataManager.m_dataviewCompany == m_company);
        }
        m_checkbox.enabled = m_enable;
    }

    /// <summary>
    /// Only presses on enabled rows count. Level 0 updates both the view bar and the data manager.
    /// Level 100 and any unmatched level write nothing and leave flag false.
    /// </summary>
    private void OnActivate(bool pressed)
    {
        if (!pressed || !m_enable)
        {
            return;
        }
        bool flag = false;
        if (m_filterLevel == 0)
        {
            flag = m_gameState.m_dataManager.m_dataviewState != m_state;
            m_viewBar.m_dataViewState = m_state;
            m_gameState.m_dataManager.m_dataviewState = m_state;
        }
        else if (m_filterLevel == 101)
        {
            flag = m_gameState.m_dataManager.m_dataviewGroup != m_group;
            m_gameState.m_dataManager.m_dataviewGroup = m_group;
        }
        else if (m_filterLevel == 102)
        {
            flag = m_gameState.m_dataManager.m_dataviewGroup2 != m_group2;
            m_gameState.m_dataManager.m_dataviewGroup2 = m_group2;
        }
        else if (m_filterLevel == 103)
        {
            flag = m_gameState.m_dataManager.m_dataviewGroup3 != m_group3;
            m_gameState.m_dataManager.m_dataviewGroup3 = m_group3;
        }
        else if (m_filterLevel == 200)
        {
            flag = m_gameState.m_dataManager.m_dataviewTime != m_timeSpan;
            m_gameState.m_dataManager.m_dataviewTime = m_timeSpan;
        }
        else if (m_filterLevel == 201)
        {
            flag = m_gameState.m_dataManager.m_dataviewCompany != m_company;
            m_gameState.m_dataManager.m_dataviewCompany = m_company;
        }
        // The view bar is told to update only when the selection actually changed.
        if (flag)
        {
            m_viewBar.UpdateDataViewState();
        }
    }
}
