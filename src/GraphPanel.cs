/*
 * Draws a floating window that plots one history series from the data manager as stacked columns
 * or as lines over the last day, week or month, with a legend, axis labels and grid lines.
 * CreateInstance stores the view bar and menu entry and then calls Refresh, which rebuilds every
 * grid from scratch. Update calls Refresh again whenever the simulation clock differs from the
 * time stored by the last refresh, and the day, week and month buttons call it after changing
 * m_timeMode. Every data read in Refresh sits between EnterSimulationData and ExitSimulationData.
 * Closing or cancelling removes the window from the view bar's table and destroys it.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class GraphPanel : FloatingWindow
{
    public UILabel m_titleLabel;
    /// <summary>
    /// Horizontal value lines; Refresh sets their count and row spacing from the axis step it
    /// chooses.
    /// </summary>
    public ControlGrid m_horizontalGrid;
    /// <summary>
    /// Vertical time lines, one more than the number of samples, so each sample lies between two
    /// lines.
    /// </summary>
    public ControlGrid m_verticalGrid;
    /// <summary>
    /// One column control per sample when the graph uses type=column.
    /// </summary>
    public ControlGrid m_graphGrid;
    /// <summary>
    /// One LineWidget per plotted series when the graph uses type=line; the average or lone total
    /// comes first.
    /// </summary>
    public ControlGrid m_lineGrid;
    /// <summary>
    /// Legend entries: an optional average entry at index 0, then one per history group, filled
    /// from the last control backwards.
    /// </summary>
    public ControlGrid m_groupGrid;
    /// <summary>
    /// Lists every company and is only kept visible for entries whose m_subMenu1 is "company"; its
    /// selection picks which company's history is read when the object alone has none.
    /// </summary>
    public DropdownBox m_companyDropdown;
    public UISprite m_graphIcon;
    [NonSerialized]
    public ViewBar m_viewBar;
    /// <summary>
    /// Menu entry whose m_item supplies the name used for locale keys, the icon and the view bar's
    /// table key, plus the comma-separated options and the object whose history is plotted; Refresh
    /// does nothing while it is null.
    /// </summary>
    [NonSerialized]
    public MenuDataStore.Menu m_graph;

    /// <summary>
    /// Range selector set by the buttons: 0 is a day of hourly samples, 1 a week of six-hour
    /// samples, 2 a month of daily samples.
    /// </summary>
    public int m_timeMode;

    public UILabel m_minLabel;
    public UILabel m_maxLabel;
    /// <summary>
    /// Only filled when the axis goes below zero, where it labels the middle line.
    /// </summary>
    public UILabel m_zeroLabel;
    public InfoPanel m_helpPanel;
    /// <summary>
    /// Looked up by tag, together with m_player, on the first Refresh that has a graph; Update
    /// reads it on every frame.
    /// </summary>
    [NonSerialized]
    private GameState m_gameState;
    [NonSerialized]
    private PlayerBase m_player;
    /// <summary>
    /// Simulation time seen by the last Refresh. Update compares against it so the panel rebuilds
    /// once per clock change, and the grid colours and data offsets are aligned to its hour and
    /// weekday.
    /// </summary>
    private DateTime m_lastTime;
    /// <summary>
    /// Shared by all panels and built once; maps history group keys to legend and line colours.
    /// Dictionary.Add throws on a repeated key, so social group names, vehicle type ids and the
    /// fixed names must all differ, and a group key missing from it makes the indexer throw while
    /// drawing.
    /// </summary>
    private static Dictionary<string, Color> m_groupColors;

    public GraphPanel()
    {
    }

    /// <summary>
    /// Creates the window through the inherited CreateInstance and casts the result. Its fields are
    /// set before Refresh because Refresh returns at once while m_graph is null.
    /// </summary>
    public GraphPanel CreateInstance(Transform parent, ViewBar viewBar, MenuDataStore.Menu graph, Vector3 position)
    {
        GraphPanel graphPanel = (GraphPanel)CreateInstance(parent, position, true);
        graphPanel.m_viewBar = viewBar;
        graphPanel.m_graph = graph;
        // The icon atlas and the sprite share the name "graphs-" plus the entry name; when no such
        // atlas exists the sprite name is cleared so no icon shows.
        UIAtlas atlas = DataStoreManager.GetAtlasInfo("graphs-" + graph.m_item.m_name);
        if (atlas != null)
        {
            graphPanel.m_graphIcon.atlas = atlas;
            graphPanel.m_graphIcon.spriteName = "graphs-" + graph.m_item.m_name;
        }
        else
        {
            graphPanel.m_graphIcon.spriteName = string.Empty;
        }
        graphPanel.Refresh();
        return graphPanel;
    }

    /// <summary>
    /// Hides the company dropdown whenever the panel is enabled with a graph that is not per
    /// company, so it stays hidden before the next Refresh.
    /// </summary>
    private void OnEnable()
    {
        if (m_graph != null && m_graph.m_item.m_subMenu1 != "company" && m_companyDropdown.gameObject.active)
        {
            m_companyDropdown.gameObject.SetActiveRecursively(false);
        }
    }

    /// <summary>
    /// Rebuilds the whole panel from current history. It parses the options, picks the series,
    /// finds the value range over all samples, and chooses a rounded axis limit and grid step. It
    /// then lays out columns or lines scaled to that limit; with no history data, every grid and
    /// label is emptied.
    /// </summary>
    private void Refresh()
    {
        if (m_graph == null)
        {
            return;
        }
        // The scene lookups happen only once; the player is needed to preselect the player's own
        // company in the dropdown.
        if (m_gameState == null)
        {
            m_gameState = GameObject.FindGameObjectWithTag("GameState").GetComponent<GameState>();
            m_player = GameObject.FindGameObjectWithTag("Player").GetComponent<PlayerBase>();
        }
        if (m_graph.m_item.m_subMenu1 == "company")
        {
            // The option list is only built while it is empty, so later refreshes keep the user's
            // selection; if the player's company is not found, index 0 is selected.
            if (m_companyDropdown.m_options == null || m_companyDropdown.m_options.Length == 0)
            {
                int selectedIndex = 0;
                string[] options = new string[m_gameState.m_companies.Length];
                for (int i = 0; i < options.Length; i++)
                {
                    options[i] = m_gameState.m_companies[i].m_name;
                    if (m_player.m_playerData.m_companyData == m_gameState.m_companies[i])
                    {
                        selectedIndex = i;
                    }
                }
                m_companyDropdown.m_options = options;
                m_companyDropdown.SetValue(selectedIndex);
            }
        }
        else if (m_companyDropdown.gameObject.active)
        {
            m_companyDropdown.gameObject.SetActiveRecursively(false);
        }
        // Built once for all panels: social group colours first, then each vehicle type's default
        // colour keyed by its id, then fixed colours for the remaining series names.
        if (m_groupColors == null)
        {
            m_groupColors = new Dictionary<string, Color>();
            for (int i = 0; i < CitizenData.SocialGroupCount; i++)
            {
                m_groupColors.Add(((CitizenData.SocialGroup)i).ToString(), CitizenData.SocialGroupColors[i]);
            }
            VehicleTypeDataStore[] dataStores = DataStoreManager.vehicleTypeDataStores;
            for (int j = 0; j < dataStores.Length; j++)
            {
                VehicleTypeDataStore vehicleTypeDataStore = dataStores[j];
                VehicleTypeDataStore.VehicleTypeInfo[] vehicleTypeInfo = vehicleTypeDataStore.m_vehicleTypeInfo;
                for (int k = 0; k < vehicleTypeInfo.Length; k++)
                {
                    VehicleTypeDataStore.VehicleTypeInfo typeInfo = vehicleTypeInfo[k];
                    m_groupColors.Add(typeInfo.m_typeObject.m_id, typeInfo.m_typeObject.m_defaultColor);
                }
            }
            m_groupColors.Add("misc", Color.gray);
            m_groupColors.Add("growth", Color.green);
            m_groupColors.Add("interests", Color.red);
            m_groupColors.Add("fuel", Color.yellow);
            m_groupColors.Add("electricity", Color.blue);
            m_groupColors.Add("single-line", Color.green);
            m_groupColors.Add("one-zone", Color.yellow);
            m_groupColors.Add("two-zones", Color.blue);
            m_groupColors.Add("three-zones", Color.white);
            m_groupColors.Add("four-zones", Color.red);
            m_groupColors.Add("Track", Color.yellow);
            m_groupColors.Add("Road", Color.gray);
            m_groupColors.Add("infra-value", Color.yellow);
            m_groupColors.Add("vehicles-value", Color.blue);
            m_groupColors.Add("business-value", Color.white);
            m_groupColors.Add("net-cash", Color.green);
        }
        m_titleLabel.text = Locale.Get("GUI_GRAPH_" + m_graph.m_item.m_name);
        // Enter and Exit bracket every read of simulation data; the finally block makes Exit run
        // even if drawing throws.
        m_gameState.EnterSimulationData();
        try
        {
            bool option_percent = false;
            bool option_money = false;
            bool option_bigmoney = false;
            bool option_fixed = false;
            bool option_time = false;
            bool option_line = false;
            bool option_column = false;
            bool option_average = false;
            // Options are matched as whole comma-separated tokens and unknown tokens are ignored.
            // Several unit options may be set together; the label code below then uses the first
            // of time, fixed, money, bigmoney and percent.
            string[] optionList = Utilities.StringSplit(m_graph.m_item.m_options, ',');
            foreach (string option in optionList)
            {
                if (option == "unit=percent")
                {
                    option_percent = true;
                }
                else if (option == "unit=money")
                {
                    option_money = true;
                }
                else if (option == "unit=bigmoney")
                {
                    option_bigmoney = true;
                }
                else if (option == "unit=fixed")
                {
                    option_fixed = true;
                }
                else if (option == "unit=time")
                {
                    option_time = true;
                }
                else if (option == "type=line")
                {
                    option_line = true;
                }
                else if (option == "type=column")
                {
                    option_column = true;
                }
                else if (option == "average")
                {
                    option_average = true;
                }
            }
            // Stored before reading, so Update does not refresh again until the clock moves.
            m_lastTime = m_gameState.m_simulationTime;
            // History is first looked up for the object alone. If that returns null, it is looked
            // up for the company chosen in the dropdown, with a negative selection clamped to
            // index 0.
            HistoryData historyData = m_gameState.m_dataManager.GetHistoryData(m_graph.m_item.m_object, false);
            if (historyData == null)
            {
                historyData = m_gameState.m_dataManager.GetHistoryData(m_gameState.m_companies[Mathf.Max(0, m_companyDropdown.m_selected)], m_graph.m_item.m_object, false);
            }
            if (historyData != null)
            {
                int groupsNumber = historyData.m_groups.Count;
                if (groupsNumber != 0)
                {
                    // An average series adds one legend row ahead of the groups.
                    m_groupGrid.m_number = (option_average ? 1 : 0) + groupsNumber;
                    m_groupGrid.Refresh();
                    if (option_average)
                    {
                        UILabel averageLabel = m_groupGrid.m_controls[0].GetComponentInChildren<UILabel>();
                        averageLabel.text = Locale.Get("GUI_ITEM_AVERAGE");
                        UISprite averageSprite = m_groupGrid.m_controls[0].GetComponentInChildren<UISprite>();
                        averageSprite.color = Color.magenta;
                    }
                    // Groups fill the legend from the last control backwards, so the first group
                    // in the dictionary takes the last control and the average keeps index 0.
                    int groupIndex = m_groupGrid.m_number - 1;
                    foreach (KeyValuePair<string, HistoryData.Group> groupEntry in historyData.m_groups)
                    {
                        UILabel groupLabel = m_groupGrid.m_controls[groupIndex].GetComponentInChildren<UILabel>();
                        groupLabel.text = Locale.Get("GUI_ITEM_" + groupEntry.Key);
                        UISprite groupSprite = m_groupGrid.m_controls[groupIndex--].GetComponentInChildren<UISprite>();
                        groupSprite.color = m_groupColors[groupEntry.Key];
                    }
                }
                else
                {
                    m_groupGrid.m_number = 0;
                    m_groupGrid.Refresh();
                }
                // Per time mode: pixel width between samples, x offset of the column meshes,
                // sample count and hours per sample. Day is 24 × 1 h, week is 28 × 6 h = 7 days,
                // month is 31 × 24 h; an unknown mode keeps the defaults of one sample 100 pixels
                // wide.
                float horizontalSpace = 100f;
                float offset = 0f;
                int verticalCount = 1;
                int timeDiv = 1;
                // Passed as the last argument of every GetData call: 0 for time-valued graphs, 20
                // otherwise.
                int graphLength = option_time ? 0 : 20;
                if (m_timeMode == 0)
                {
                    horizontalSpace = 9f;
                    offset = 0.5f;
                    verticalCount = 24;
                    timeDiv = 1;
                }
                else if (m_timeMode == 1)
                {
                    horizontalSpace = 8f;
                    offset = 0f;
                    verticalCount = 28;
                    timeDiv = 6;
                }
                else if (m_timeMode == 2)
                {
                    horizontalSpace = 7f;
                    offset = 0.5f;
                    verticalCount = 31;
                    timeDiv = 24;
                }
                // One more line than samples, so each sample sits between two lines.
                m_verticalGrid.m_number = verticalCount + 1;
                m_verticalGrid.m_horizontalSpace = horizontalSpace;
                m_verticalGrid.Refresh();
                int hour = m_lastTime.Hour;
                int dow = (int)m_lastTime.DayOfWeek;
                // Line brightness marks calendar boundaries relative to the current time. In day
                // mode, a line whose column plus the current hour is a multiple of 24 is
                // brightest, a multiple of 6 is medium, and the rest are faint.
                for (int column = 0; column < m_verticalGrid.m_number; column++)
                {
                    UISprite verticalSprite = m_verticalGrid.m_controls[column].GetComponentInChildren<UISprite>();
                    if (m_timeMode == 0)
                    {
                        if ((column + hour) % 24 == 0)
                        {
                            verticalSprite.color = new Color(1f, 1f, 1f, 0.5f);
                        }
                        else if ((column + hour) % 6 == 0)
                        {
                            verticalSprite.color = new Color(1f, 1f, 1f, 0.25f);
                        }
                        else
                        {
                            verticalSprite.color = new Color(1f, 1f, 1f, 0.125f);
                        }
                    }
                    else if (m_timeMode == 1)
                    {
                        // In week mode each column spans six hours, so every fourth column,
                        // shifted by hour / 6, is a day boundary. (column + 3) / 4 counts whole
                        // days on from the current weekday, and DayOfWeek values 1 and 6 (Monday
                        // and Saturday) get the bright line. Example: at hour 14, hour / 6 = 2, so
                        // columns 2, 6, 10 and so on are day lines.
                        if ((column + hour / 6) % 4 == 0)
                        {
                            int day = (dow + (column + 3) / 4) % 7;
                            if (day == 1 || day == 6)
                            {
                                verticalSprite.color = new Color(1f, 1f, 1f, 0.5f);
                            }
                            else
                            {
                                verticalSprite.color = new Color(1f, 1f, 1f, 0.25f);
                            }
                        }
                        else
                        {
                            verticalSprite.color = new Color(1f, 1f, 1f, 0.125f);
                        }
                    }
                    else if (m_timeMode == 2)
                    {
                        // In month mode each column is one day; a column whose weekday value,
                        // counted on from today's, is 2 or 4 is bright.
                        int monthDay = (dow + column) % 7;
                        if (monthDay == 4 || monthDay == 2)
                        {
                            verticalSprite.color = new Color(1f, 1f, 1f, 0.5f);
                        }
                        else
                        {
                            verticalSprite.color = new Color(1f, 1f, 1f, 0.125f);
                        }
                    }
                }
                // Finds the value range over all samples. The first GetData argument is
                // (verticalCount - step) * timeDiv + hour % timeDiv, so it drops by timeDiv per
                // step and keeps the current hour's place within the block. Week example at hour
                // 14: step 0 asks for 28 * 6 + 2 = 170, and step 27 asks for 8.
                int axisMin = 0;
                int axisMax = 0;
                for (int step = 0; step < verticalCount; step++)
                {
                    int groupNeg = 0;
                    int groupPos = 0;
                    // The total series only counts toward the range when it is drawn, which
                    // happens with no groups or with an average line.
                    if (groupsNumber == 0 || option_average)
                    {
                        int total = historyData.GetData((verticalCount - step) * timeDiv + hour % timeDiv, timeDiv, graphLength);
                        if (total < axisMin)
                        {
                            axisMin = total;
                        }
                        if (total > axisMax)
                        {
                            axisMax = total;
                        }
                    }
                    foreach (HistoryData.Group groupData in historyData.m_groups.Values)
                    {
                        int groupValue = historyData.GetData(groupData, (verticalCount - step) * timeDiv + hour % timeDiv, timeDiv, graphLength);
                        if (groupValue < axisMin)
                        {
                            axisMin = groupValue;
                        }
                        if (groupValue > axisMax)
                        {
                            axisMax = groupValue;
                        }
                        if (groupValue < 0)
                        {
                            groupNeg += groupValue;
                        }
                        if (groupValue > 0)
                        {
                            groupPos += groupValue;
                        }
                    }
                    // Stacked columns reach the sum of all positive or all negative group values,
                    // so those sums must fit on the axis too; percent graphs skip this.
                    if (option_column && !option_percent)
                    {
                        if (groupNeg < axisMin)
                        {
                            axisMin = groupNeg;
                        }
                        if (groupPos > axisMax)
                        {
                            axisMax = groupPos;
                        }
                    }
                }
                // Percent data is rescaled by 25 / 2^18. Adding 2^18 - 1 before the shift rounds
                // the maximum up, and >> on a negative number rounds toward minus infinity, so
                // neither bound is cut inside the data.
                if (option_percent)
                {
                    axisMin = axisMin * 25 >> 18;
                    axisMax = axisMax * 25 + 262143 >> 18;
                }
                // Column layout takes precedence when both type options are given.
                if (option_column)
                {
                    m_graphGrid.m_number = verticalCount;
                    m_graphGrid.m_prefab.GetComponent<BoxCollider>().size = new Vector3(horizontalSpace, 256f, 0f);
                    m_graphGrid.Refresh();
                }
                else if (option_line)
                {
                    // One extra line for the total when it is plotted, matching the range rule
                    // above.
                    int averageLine;
                    if (option_average || groupsNumber == 0)
                    {
                        averageLine = 1;
                    }
                    else
                    {
                        averageLine = 0;
                    }
                    m_lineGrid.m_number = groupsNumber + averageLine;
                    m_lineGrid.Refresh();
                }
                // At least 1, so the scale computed below never divides by zero.
                int axisLimit = Mathf.Max(axisMax, -axisMin, 1);
                // Grid step search: the step grows by stepSize until it reaches the limit. After
                // nine increments, or for time graphs on reaching 60, the increment becomes the
                // current step, giving 1, 2 … 10, 20 … 100, 200 and so on; fixed graphs start from
                // 1024 instead of 1. Example: limit 37 runs 1 to 10, then 20, 30, 40, ending with
                // axisStep 40 and numCount 3. For time graphs, 10, 20 … 60 is followed by 120,
                // 180.
                int axisStep = (option_fixed ? 1024 : 1);
                int stepSize = axisStep;
                int numCount = 0;
                bool bigChunk = false;
                while (axisLimit > axisStep)
                {
                    axisStep += stepSize;
                    if ((!option_time || axisStep != 60) && ++numCount != 9)
                    {
                        continue;
                    }
                    stepSize = axisStep;
                    numCount = 0;
                }
                // numCount is the number of step lines below the limit since the last reset. 0
                // means the limit landed exactly on a reset, such as 10 or 100, and is drawn as
                // nine inner lines. Counts of 1 to 3 get half steps (1 → 3, 2 → 5, 3 → 7), and
                // bigChunk dims those half-step lines. Example: limit 40 gives 3 → 7 inner lines
                // at 5, 10 … 35.
                axisLimit = axisStep;
                if (numCount == 0)
                {
                    numCount = 9;
                }
                if (numCount == 1)
                {
                    numCount = 3;
                    bigChunk = true;
                }
                else if (numCount == 2)
                {
                    numCount = 5;
                    bigChunk = true;
                }
                else if (numCount == 3)
                {
                    numCount = 7;
                    bigChunk = true;
                }
                // With negative values the axis is symmetric around zero: the inner lines are
                // mirrored and a zero line is added, so 7 becomes 15, and the labels show minus
                // and plus the limit with zero in the middle.
                if (axisMin < 0)
                {
                    numCount = numCount * 2 + 1;
                    if (option_time)
                    {
                        m_minLabel.text = "-" + Locale.FormatTimeHourMin(axisLimit);
                        m_maxLabel.text = "+" + Locale.FormatTimeHourMin(axisLimit);
                        m_zeroLabel.text = Locale.FormatTimeHourMin(0);
                    }
                    else if (option_fixed)
                    {
                        m_minLabel.text = "-" + Locale.FormatNumberFixed(axisLimit);
                        m_maxLabel.text = "+" + Locale.FormatNumberFixed(axisLimit);
                        m_zeroLabel.text = Locale.FormatNumberFixed(0L);
                    }
                    else if (option_money)
                    {
                        m_minLabel.text = "-" + Locale.FormatMoneyLong(axisLimit);
                        m_maxLabel.text = "+" + Locale.FormatMoneyLong(axisLimit);
                        m_zeroLabel.text = Locale.FormatMoneyLong(0L);
                    }
                    else if (option_bigmoney)
                    {
                        // bigmoney limits are multiplied by 100 before the short money format.
                        m_minLabel.text = "-" + Locale.FormatMoneyShort(axisLimit * 100L);
                        m_maxLabel.text = "+" + Locale.FormatMoneyShort(axisLimit * 100L);
                        m_zeroLabel.text = Locale.FormatMoneyShort(0L);
                    }
                    else if (option_percent)
                    {
                        m_minLabel.text = "-" + Locale.FormatPercentage(axisLimit);
                        m_maxLabel.text = "+" + Locale.FormatPercentage(axisLimit);
                        m_zeroLabel.text = Locale.FormatPercentage(0);
                    }
                    else
                    {
                        m_minLabel.text = string.Format("-{0}", axisLimit);
                        m_maxLabel.text = string.Format("+{0}", axisLimit);
                        m_zeroLabel.text = string.Format("{0}", 0);
                    }
                }
                else
                {
                    if (option_time)
                    {
                        m_minLabel.text = Locale.FormatTimeHourMin(0);
                        m_maxLabel.text = Locale.FormatTimeHourMin(axisLimit);
                    }
                    else if (option_fixed)
                    {
                        m_minLabel.text = Locale.FormatNumberFixed(0L);
                        m_maxLabel.text = Locale.FormatNumberFixed(axisLimit);
                    }
                    else if (option_money)
                    {
                        m_minLabel.text = Locale.FormatMoneyLong(0L);
                        m_maxLabel.text = Locale.FormatMoneyLong(axisLimit);
                    }
                    else if (option_bigmoney)
                    {
                        m_minLabel.text = Locale.FormatMoneyShort(0L);
                        m_maxLabel.text = Locale.FormatMoneyShort(axisLimit * 100L);
                    }
                    else if (option_percent)
                    {
                        m_minLabel.text = Locale.FormatPercentage(0);
                        m_maxLabel.text = Locale.FormatPercentage(axisLimit);
                    }
                    else
                    {
                        m_minLabel.text = string.Format("{0}", 0);
                        m_maxLabel.text = string.Format("{0}", axisLimit);
                    }
                    m_zeroLabel.text = string.Empty;
                }
                // Two border lines are added. The spacing keeps all rows within about 250 pixels:
                // for 9 rows, 250 / 8 - 0.5 = 30.75, which truncates to 30.
                numCount += 2;
                m_horizontalGrid.m_number = numCount;
                m_horizontalGrid.m_verticalSpace = (int)((250f / (float)(numCount - 1)) - 0.5f);
                m_horizontalGrid.Refresh();
                for (int row = 0; row < numCount; row++)
                {
                    UISprite horizontalSprite = m_horizontalGrid.m_controls[row].GetComponentInChildren<UISprite>();
                    // With negatives shown, the middle row is the zero line. Borders are bright,
                    // and when bigChunk is set the odd rows are the half steps and drawn dimmest.
                    if (axisMin < 0 && row == numCount >> 1)
                    {
                        horizontalSprite.color = new Color(1f, 1f, 1f, 0.5f);
                    }
                    else if (row == 0 || row == numCount - 1)
                    {
                        horizontalSprite.color = new Color(1f, 1f, 1f, 0.5f);
                    }
                    else if (bigChunk && (row & 1) == 1)
                    {
                        horizontalSprite.color = new Color(1f, 1f, 1f, 0.125f);
                    }
                    else
                    {
                        horizontalSprite.color = new Color(1f, 1f, 1f, 0.25f);
                    }
                }
                // Drawn height in pixels, counting row spacing plus one per gap: 31 * 8 = 248 for
                // 9 rows. axisScale converts a data value into pixels.
                float axisRange = (m_horizontalGrid.m_verticalSpace + 1) * (numCount - 1);
                float axisScale = axisRange / axisLimit;
                if (option_percent)
                {
                    // Percent values are still raw here, so they get the same 25 / 2^18 factor
                    // that was applied to the limit.
                    axisScale *= 9.536743E-05f;
                }
                // Lines are placed around the grid's centre. With no negatives, zero sits at the
                // bottom (minus half the range); with negatives, zero is the centre and each half
                // of the range covers the limit.
                float axisZero = axisRange * -0.5f;
                if (axisMin < 0)
                {
                    axisScale *= 0.5f;
                    axisZero = 0f;
                }
                if (option_column)
                {
                    // Column sprites are a transparent filler, one slot per group (or one for a
                    // single total), and a transparent top filler.
                    int barCount = ((groupsNumber == 0) ? 3 : (groupsNumber + 2));
                    // For each column, the negative and positive sums fix where the stack starts
                    // and ends.
                    for (int bar = 0; bar < verticalCount; bar++)
                    {
                        int columnNeg = 0;
                        int columnPos = 0;
                        if (groupsNumber == 0)
                        {
                            int columnTotal = historyData.GetData((verticalCount - bar) * timeDiv + m_lastTime.Hour % timeDiv, timeDiv, graphLength);
                            if (columnTotal < 0)
                            {
                                columnNeg += columnTotal;
                            }
                            if (columnTotal > 0)
                            {
                                columnPos += columnTotal;
                            }
                        }
                        else
                        {
                            foreach (HistoryData.Group columnGroup in historyData.m_groups.Values)
                            {
                                int columnValue = historyData.GetData(columnGroup, (verticalCount - bar) * timeDiv + m_lastTime.Hour % timeDiv, timeDiv, graphLength);
                                if (columnValue < 0)
                                {
                                    columnNeg += columnValue;
                                }
                                if (columnValue > 0)
                                {
                                    columnPos += columnValue;
                                }
                            }
                        }
                        // The collider and mesh are scaled to the full column size, so the heights
                        // below are fractions of axisRange that together fill the column.
                        BoxCollider boxCollider = m_graphGrid.m_controls[bar].GetComponent<BoxCollider>();
                        boxCollider.size = new Vector3(horizontalSpace, axisRange, 1f);
                        SpriteArray spriteArray = m_graphGrid.m_controls[bar].GetComponentInChildren<SpriteArray>();
                        // Arrays of the right length are reused; otherwise fresh ones are made.
                        float[] spriteHeights = ((spriteArray.heights != null && spriteArray.heights.Length == barCount) ? spriteArray.heights : new float[barCount]);
                        Color[] spriteColors = ((spriteArray.colors != null && spriteArray.colors.Length == barCount) ? spriteArray.colors : new Color[barCount]);
                        Transform meshTransform = spriteArray.transform;
                        meshTransform.localScale = new Vector3(horizontalSpace, axisRange, 1f);
                        meshTransform.localPosition = new Vector3(offset, 0f, 0f);
                        // The bottom filler rises to the lowest stacked value: the zero height
                        // (half the range with negatives, else 0) plus the negative sum. The top
                        // filler covers what lies above the positive sum. Example with no
                        // negatives, axisRange 248, limit 40 (scale 6.2) and groups 10 and 20:
                        // bottom 0, slots 0.25 and 0.5, top (248 - 186) / 248 = 0.25, total 1.
                        spriteHeights[0] = ((((axisMin < 0) ? (axisRange * 0.5f) : 0f) + (float)columnNeg * axisScale) / axisRange);
                        spriteColors[0] = new Color(0f, 0f, 0f, 0f);
                        spriteHeights[barCount - 1] = ((((axisMin < 0) ? (axisRange * 0.5f) : axisRange) - (float)columnPos * axisScale) / axisRange);
                        spriteColors[barCount - 1] = new Color(0f, 0f, 0f, 0f);
                        int slot = 1;
                        if (groupsNumber == 0)
                        {
                            int singleValue = historyData.GetData((verticalCount - bar) * timeDiv + m_lastTime.Hour % timeDiv, timeDiv, graphLength);
                            spriteHeights[slot] = (float)singleValue * axisScale / axisRange;
                            spriteColors[slot++] = Color.white;
                        }
                        else
                        {
                            // Negative groups are stacked first, below zero, then the non-negative
                            // ones. Each group lands in exactly one pass, so every slot between
                            // the fillers is used; a zero value gets a zero-height slot in the
                            // second pass.
                            foreach (KeyValuePair<string, HistoryData.Group> negativeEntry in historyData.m_groups)
                            {
                                int negativeValue = historyData.GetData(negativeEntry.Value, (verticalCount - bar) * timeDiv + m_lastTime.Hour % timeDiv, timeDiv, graphLength);
                                if (negativeValue < 0)
                                {
                                    spriteHeights[slot] = (float)negativeValue * axisScale / axisRange;
                                    spriteColors[slot++] = m_groupColors[negativeEntry.Key];
                                }
                            }
                            foreach (KeyValuePair<string, HistoryData.Group> positiveEntry in historyData.m_groups)
                            {
                                int positiveValue = historyData.GetData(positiveEntry.Value, (verticalCount - bar) * timeDiv + m_lastTime.Hour % timeDiv, timeDiv, graphLength);
                                if (positiveValue >= 0)
                                {
                                    spriteHeights[slot] = (float)positiveValue * axisScale / axisRange;
                                    spriteColors[slot++] = m_groupColors[positiveEntry.Key];
                                }
                            }
                        }
                        spriteArray.heights = spriteHeights;
                        spriteArray.colors = spriteColors;
                    }
                }
                else if (option_line)
                {
                    int lineIndex = 0;
                    if (option_average || groupsNumber == 0)
                    {
                        LineWidget lineWidget = m_lineGrid.m_controls[lineIndex].GetComponentInChildren<LineWidget>();
                        m_lineGrid.m_controls[lineIndex].transform.localPosition = Vector2.zero;
                        Vector2[] points = ((lineWidget.points != null && lineWidget.points.Length == verticalCount) ? lineWidget.points : new Vector2[verticalCount]);
                        for (int point = 0; point < verticalCount; point++)
                        {
                            int averageValue = historyData.GetData((verticalCount - point) * timeDiv + m_lastTime.Hour % timeDiv, timeDiv, graphLength);
                            // x centres the samples on the grid: sample index minus half the
                            // count, times the spacing plus one pixel. In day mode, with 24
                            // samples spaced 10 apart, sample 0 sits at -11.5 * 10 + 1 = -114; y
                            // is the scaled value shifted by axisZero.
                            points[point] = new Vector2(((float)point - ((float)verticalCount - 1f) * 0.5f) * (horizontalSpace + 1f) + 1f, (float)averageValue * axisScale + axisZero - 1f);
                        }
                        lineWidget.points = points;
                        lineWidget.color = ((groupsNumber != 0) ? Color.magenta : Color.white);
                        lineIndex++;
                    }
                    foreach (KeyValuePair<string, HistoryData.Group> lineEntry in historyData.m_groups)
                    {
                        LineWidget groupLineWidget = m_lineGrid.m_controls[lineIndex].GetComponentInChildren<LineWidget>();
                        m_lineGrid.m_controls[lineIndex].transform.localPosition = Vector2.zero;
                        Vector2[] groupPoints = ((groupLineWidget.points != null && groupLineWidget.points.Length == verticalCount) ? groupLineWidget.points : new Vector2[verticalCount]);
                        for (int groupPoint = 0; groupPoint < verticalCount; groupPoint++)
                        {
                            int groupPointValue = historyData.GetData(lineEntry.Value, (verticalCount - groupPoint) * timeDiv + m_lastTime.Hour % timeDiv, timeDiv, graphLength);
                            groupPoints[groupPoint] = new Vector2(((float)groupPoint - ((float)verticalCount - 1f) * 0.5f) * (horizontalSpace + 1f) + 1f, (float)groupPointValue * axisScale + axisZero - 1f);
                        }
                        groupLineWidget.points = groupPoints;
                        groupLineWidget.color = m_groupColors[lineEntry.Key];
                        lineIndex++;
                    }
                }
            }
            else
            {
                // Without history data every grid is emptied and the labels are cleared, leaving
                // only the title.
                m_graphGrid.m_number = 0;
                m_graphGrid.Refresh();
                m_minLabel.text = string.Empty;
                m_maxLabel.text = string.Empty;
                m_zeroLabel.text = string.Empty;
                m_horizontalGrid.m_number = 0;
                m_horizontalGrid.Refresh();
                m_verticalGrid.m_number = 0;
                m_verticalGrid.Refresh();
                m_groupGrid.m_number = 0;
                m_groupGrid.Refresh();
            }
        }
        finally
        {
            m_gameState.ExitSimulationData();
        }
    }

    /// <summary>
    /// Polls the simulation clock each frame and rebuilds only when it has changed since the last
    /// Refresh.
    /// </summary>
    private void Update()
    {
        if (m_gameState.m_simulationTime != m_lastTime)
        {
            Refresh();
        }
    }

    /// <summary>
    /// Removes this panel from the view bar's table, keyed by the graph name, and flags the view
    /// bar for a refresh before destroying the window.
    /// </summary>
    private void OnClose()
    {
        if (m_graph != null)
        {
            m_viewBar.m_graphPanels.Remove(m_graph.m_item.m_name);
            m_viewBar.m_needRefresh = true;
        }
        Destroy(gameObject);
    }

    /// <summary>
    /// Same removal and destruction as OnClose.
    /// </summary>
    private void OnCancel()
    {
        if (m_graph != null)
        {
            m_viewBar.m_graphPanels.Remove(m_graph.m_item.m_name);
            m_viewBar.m_needRefresh = true;
        }
        Destroy(gameObject);
    }

    /// <summary>
    /// Switches to the day range; only a press that changes the mode triggers a rebuild.
    /// </summary>
    private void OnDayButton(bool activated)
    {
        if (activated && m_timeMode != 0)
        {
            m_timeMode = 0;
            Refresh();
        }
    }

    /// <summary>
    /// Switches to the week range; a press on the current mode is ignored.
    /// </summary>
    private void OnWeekButton(bool activated)
    {
        if (activated && m_timeMode != 1)
        {
            m_timeMode = 1;
            Refresh();
        }
    }

    /// <summary>
    /// Switches to the month range; a press on the current mode is ignored.
    /// </summary>
    private void OnMonthButton(bool activated)
    {
        if (activated && m_timeMode != 2)
        {
            m_timeMode = 2;
            Refresh();
        }
    }

    /// <summary>
    /// Opens help for the key "info=" plus the graph name.
    /// </summary>
    private void OnHelp()
    {
        m_helpPanel.CreateInstance("info=" + m_graph.m_item.m_name);
    }
}
