/*
 * Fills one row of the transport panel with items for a single vehicle type, chosen by the owning
 * bar's page: lines, depots, stops or vehicles. Each page branch counts matching records, sets the
 * grid size and refreshes the grid, then fills the items in the same order with the same filter,
 * so index i matches control i. The bar's m_added and m_removed sets hold lines that were edited
 * but not yet submitted, and its per-frame update flags trigger a rebuild from Update. A row-level
 * checkbox mirrors whether every active item checkbox is checked, and pressing it sets them all.
 */
using UnityEngine;
using System.Collections.Generic;

public class LineArea : MonoBehaviour
{
    public VehicleTypeObject m_vehicleType;

    [System.NonSerialized]
    GameState m_gameState;
    [System.NonSerialized]
    PlayerBase m_player;

    public UISprite m_icon;
	public Tooltip m_tooltip;
    public ControlGrid m_controlGrid;
	[System.NonSerialized]
	public LineBar m_lineBar;
	public ScrollBar m_scrollBar;
	public Checkbox m_visibleCheck;

	/// <summary>
	/// Set while this code sets m_visibleCheck itself, so OnVisiblePress ignores that change
	/// instead of rewriting every item.
	/// </summary>
	bool m_disableSetVisible = false;

    [System.NonSerialized]
    public ToolsController m_toolsController;

    /// <summary>
    /// Finds the game state, player and tools by tag. Refresh calls this again if it has not run
    /// yet.
    /// </summary>
    void Awake()
    {
        m_gameState = GameObject.FindGameObjectWithTag("GameState").GetComponent<GameState>();
        m_player = GameObject.FindGameObjectWithTag("Player").GetComponent<PlayerBase>();
        m_toolsController = GameObject.FindGameObjectWithTag("PlayerTools").GetComponent<ToolsController>();
    }

    public void Refresh()
    {
        if (m_vehicleType == null)
            return;

        if (m_gameState == null)
            Awake();

		UIAtlas atlas = DataStoreManager.GetAtlasInfo("vehicletypes-" + m_vehicleType.m_id);

        m_icon.atlas = atlas;
		m_icon.spriteName = "vehicletypes-" + m_vehicleType.m_id;
		m_tooltip.m_tooltipText = Locale.Get("GUI_ITEM_" + m_vehicleType.m_id);
        
		// The grid size starts at 1 to make room for the trailing item that has no line.
		if(m_lineBar.m_page == "lines")
		{
			m_controlGrid.m_number = 1;

			// Pending removals of lines that never got an object id are dropped.
			m_lineBar.m_removed.RemoveWhere(l => l.m_objectID == 0); // Throw away new lines that weren't submitted

			LineData[] lines = null;
			m_gameState.m_transportManager.ListLines(ref lines, m_player.m_playerData.m_companyData);

			foreach (LineData l in lines)
			{
				// Once a line appears in the manager's list, it is taken out of m_added, so the
				// counting loops never count it twice.
				m_lineBar.m_added.Remove(l); // Make sure new lines aren't drawn twice

				// Both counting loops skip removed lines and lines of another type, exactly as the
				// fill loops below do.
				if (m_lineBar.m_removed.Contains(l) || l.m_type != m_vehicleType)
					continue;

				m_controlGrid.m_number++;
			}

			foreach (LineData l in m_lineBar.m_added)
			{
				if (m_lineBar.m_removed.Contains(l) || l.m_type != m_vehicleType)
					continue;

				m_controlGrid.m_number++;
			}

			// Draw buttons
			m_controlGrid.Refresh();

			int i = 0;

			foreach (LineData l in lines)
			{
				// Skip removed lines!
				if (m_lineBar.m_removed.Contains(l) || l.m_type != m_vehicleType)
					continue;

				LineItem lineItem = m_controlGrid.m_controls[i++].GetComponent<LineItem>();

				lineItem.m_vehicleType = m_vehicleType;
				lineItem.m_line = l;
				lineItem.m_depot = null;
				lineItem.m_stop = null;
				lineItem.m_vehicle = null;
				lineItem.m_lineArea = this;
				lineItem.Refresh();
			}

			// Notes whether any pending added line was drawn. If so, the scroll bar is pushed far
			// past its end, which shows the last items.
			bool flag = false;

			foreach (LineData l in m_lineBar.m_added)
			{
				// Skip removed lines!
				if (m_lineBar.m_removed.Contains(l) || l.m_type != m_vehicleType)
					continue;

				LineItem lineItem = m_controlGrid.m_controls[i++].GetComponent<LineItem>();

				lineItem.m_vehicleType = m_vehicleType;
				lineItem.m_line = l;
				lineItem.m_depot = null;
				lineItem.m_stop = null;
				lineItem.m_vehicle = null;
				lineItem.m_lineArea = this;
				lineItem.Refresh();

				flag = true;
			}

			{
				// The final control is the extra item with every reference null, counted by the
				// initial m_number of 1.
				LineItem lineItem = m_controlGrid.m_controls[i++].GetComponent<LineItem>();

				lineItem.m_vehicleType = m_vehicleType;
				lineItem.m_line = null;
				lineItem.m_depot = null;
				lineItem.m_stop = null;
				lineItem.m_vehicle = null;
				lineItem.m_lineArea = this;
				lineItem.Refresh();
			}

			if(flag)
			{
				m_scrollBar.SetScrollPos(100000000f);
			}
		}
		else if(m_lineBar.m_page == "depots")
		{
			m_controlGrid.m_number = 0;

			// Get depots
			DepotData[] depots = null;
			m_gameState.m_transportManager.ListDepots(ref depots, m_player.m_playerData.m_companyData);

			foreach (DepotData d in depots)
			{
				// Depots match by the type on their prefab object, cast to DepotObject.
				if (((DepotObject)d.m_prefabObject).m_type != m_vehicleType)
					continue;

				m_controlGrid.m_number++;
			}

			// Draw buttons
			m_controlGrid.Refresh();

			// Apply button data
			int i = 0;

			foreach (DepotData d in depots)
			{
				if (((DepotObject)d.m_prefabObject).m_type != m_vehicleType)
					continue;

				LineItem lineItem = m_controlGrid.m_controls[i++].GetComponent<LineItem>();

				lineItem.m_vehicleType = m_vehicleType;
				lineItem.m_line = null;
				lineItem.m_depot = d;
				lineItem.m_stop = null;
				lineItem.m_vehicle = null;
				lineItem.m_lineArea = this;
				lineItem.Refresh();
			}
		}
		else if (m_lineBar.m_page == "stops")
		{
			m_controlGrid.m_number = 0;

			// Get stops
			StopData[] stops = null;
			m_gameState.m_transportManager.ListStops(ref stops, m_player.m_playerData.m_companyData);

			foreach (StopData s in stops)
			{
				// Stops match when they support this vehicle type, so one stop can appear under
				// several types.
				if (!s.SupportsType(m_vehicleType))
					continue;

				m_controlGrid.m_number++;
			}

			// Draw buttons
			m_controlGrid.Refresh();

			// Apply button data
			int i = 0;

			foreach (StopData s in stops)
			{
				if (!s.SupportsType(m_vehicleType))
					continue;

				LineItem lineItem = m_controlGrid.m_controls[i++].GetComponent<LineItem>();

				lineItem.m_vehicleType = m_vehicleType;
				lineItem.m_line = null;
				lineItem.m_depot = null;
				lineItem.m_stop = s;
				lineItem.m_vehicle = null;
				lineItem.m_lineArea = this;
				lineItem.Refresh();
			}
		}
		else if (m_lineBar.m_page == "vehicles")
		{
			// One item per vehicle in each matching depot, plus one trailing empty item; a depot
			// with null m_vehicles adds none. Example: two matching depots with 3 and 2 vehicles
			// give 6 controls.
			m_controlGrid.m_number = 1;

			// Get depots
			DepotData[] depots = null;
			m_gameState.m_transportManager.ListDepots(ref depots, m_player.m_playerData.m_companyData);

			foreach (DepotData d in depots)
			{
				if (((DepotObject)d.m_prefabObject).m_type != m_vehicleType)
					continue;

				if (d.m_vehicles != null)
					m_controlGrid.m_number += (int)d.m_vehicles.Length;
			}

			// Draw buttons
			m_controlGrid.Refresh();

			// Apply button data
			int i = 0;

			foreach (DepotData d in depots)
			{
				if (((DepotObject)d.m_prefabObject).m_type != m_vehicleType)
					continue;

				if (d.m_vehicles != null)
				{
					foreach (DepotData.Vehicle v in d.m_vehicles)
					{
						LineItem lineItem = m_controlGrid.m_controls[i++].GetComponent<LineItem>();

						lineItem.m_vehicleType = m_vehicleType;
						lineItem.m_line = null;
						lineItem.m_depot = null;
						lineItem.m_stop = null;
						lineItem.m_vehicle = v;
						lineItem.m_lineArea = this;
						lineItem.Refresh();
					}
				}
			}

			{
				LineItem lineItem = m_controlGrid.m_controls[i++].GetComponent<LineItem>();

				lineItem.m_vehicleType = m_vehicleType;
				lineItem.m_line = null;
				lineItem.m_depot = null;
				lineItem.m_stop = null;
				lineItem.m_vehicle = null;
				lineItem.m_lineArea = this;
				lineItem.Refresh();
			}
		}
		else
		{
			// For an unknown page the grid is emptied.
			m_controlGrid.m_number = 0;

			m_controlGrid.Refresh();
		}

		// Update visible checkbox
		bool isChecked = true;

		// The row checkbox is checked only if every item whose checkbox is active is checked. With
		// no active item checkboxes it stays checked.
		foreach (GameObject gameObject in m_controlGrid.m_controls)
		{
			LineItem lineItem = gameObject.GetComponent<LineItem>();

			if (!lineItem.m_visibleCheck.gameObject.active)
				continue;

			if (!lineItem.m_visibleCheck.isChecked)
			{
				isChecked = false;
			}
		}

		// ForceChecked runs under the guard, so the row checkbox does not push its state back to
		// the items.
		m_disableSetVisible = true;

		m_visibleCheck.ForceChecked(isChecked);

		m_disableSetVisible = false;
    }

	/// <summary>
	/// Rebuilds when the bar's flag for the current page is set. LineBar.LateUpdate copies and
	/// clears those flags from the transport manager, so one change causes one rebuild in every
	/// row. The row checkbox is then re-synced every frame under the same guard.
	/// </summary>
	void Update()
	{
		// Refresh list
		if(m_lineBar.m_page == "lines" && m_lineBar.m_linesUpdated)
			Refresh();
		else if (m_lineBar.m_page == "depots" && m_lineBar.m_depotsUpdated)
			Refresh();
		else if (m_lineBar.m_page == "stops" && m_lineBar.m_stopsUpdated)
			Refresh();
		else if (m_lineBar.m_page == "vehicles" && m_lineBar.m_vehiclesUpdated)
			Refresh();

		// Check visible checkbox
		bool isChecked = true;

		foreach (GameObject gameObject in m_controlGrid.m_controls)
		{
			LineItem lineItem = gameObject.GetComponent<LineItem>();

			if (!lineItem.m_visibleCheck.gameObject.active)
				continue;

			if (!lineItem.m_visibleCheck.isChecked)
			{
				isChecked = false;
			}
		}

		m_disableSetVisible = true;

		m_visibleCheck.isChecked = isChecked;

		m_disableSetVisible = false;
	}

	/// <summary>
	/// Skipped while m_disableSetVisible is set. Sets every active item checkbox to the pressed
	/// state. When hiding, if the line tool is editing a line listed here, the current tool
	/// switches to the info tool.
	/// </summary>
	void OnVisiblePress(bool ispressed)
	{
		if (m_disableSetVisible)
			return;

		// Set all checkboxes
		foreach (GameObject gameObject in m_controlGrid.m_controls)
		{
			LineItem lineItem = gameObject.GetComponent<LineItem>();

			if (lineItem.m_visibleCheck.gameObject.active)
			{
				lineItem.m_visibleCheck.isChecked = ispressed;
			}

			// Check selection
			if (!ispressed && lineItem.m_line != null)
			{
				LineTool lineTool = m_toolsController.GetComponent<LineTool>();

				if (m_toolsController.currentTool == lineTool && lineTool.m_currentLine == lineItem.m_line)
				{
					m_toolsController.currentTool = m_toolsController.GetComponent<InfoTool>();
				}
			}
		}
	}
}
