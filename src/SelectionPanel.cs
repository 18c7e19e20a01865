/*
 * Shows a floating window for one selected game object (a depot, line, stop, depot vehicle or
 * building), with tab buttons that switch pages of rows in a shared ControlGrid and action buttons
 * that open dialogs or queue actions on the game's action manager. CreateInstance positions the
 * window, Initialize finds the scene controllers by tag and binds the object, and Refresh lays out
 * the buttons and fills the current page. Update then polls the object each frame and calls
 * Refresh when the cached arrays or counts stop matching. It also brings checkbox states back in
 * line with the game, and for lines it recomputes estimated duration, length and vehicle demand
 * from a temporary copy of the line that LineTool and TimetableDialog edit. The checkbox and page
 * handlers ignore input while m_refreshing is set.
 */
using System;
using UnityEngine;

public class SelectionPanel : FloatingWindow
{
	[NonSerialized]
	public GameState m_gameState;

	public InfoViewLabel m_nameLabel;

	public InfoViewLabel m_infoLabel;

	public ControlGrid m_itemGrid;

	public GameObject m_infoArea;

	public Tooltip m_linkTooltip;

	public Checkbox m_infoButton;

	public Checkbox m_passengersButton;

	public Checkbox m_stopsButton;

	public Checkbox m_vehiclesButton;

	/// <summary>
	/// The three extra vehicle tabs appear only when m_enableCustomMetro is set, and they show
	/// pages 1 to 3 of RefreshDepotVehicles.
	/// </summary>
	public Checkbox m_vehicles1Button;

	public Checkbox m_vehicles2Button;

	public Checkbox m_vehicles3Button;

	public Checkbox m_residentsButton;

	public Checkbox m_workersButton;

	public Checkbox m_editButton;

	public Checkbox m_buyButton;

	public Checkbox m_addButton;

	public Checkbox m_timetableButton;

	public Checkbox m_deleteButton;

	public Checkbox m_centerButton;

	public Checkbox m_depotButton;

	public Checkbox m_activeButton;

	public Checkbox m_visibleButton;

	public Button m_helpButton;

	public InputDialog m_inputDialogPrefab;

	public VehicleShopDialog m_vehicleShopDialogPrefab;

	public TimetableDialog m_timetableDialogPrefab;

	public ConfirmDialog m_confirmDialogPrefab;

	public ErrorDialog m_errorDialogPrefab;

	public InfoPanel m_helpPanel;

	public AudioClip m_deleteSound;

	[NonSerialized]
	public PlayerBase m_player;

	/// <summary>
	/// The selected object. Its runtime type (DepotData, LineData, StopData, DepotData.Vehicle or
	/// BuildingData) decides which buttons, pages and actions apply.
	/// </summary>
	[NonSerialized]
	public object m_object;

	[NonSerialized]
	public ToolsController m_toolsController;

	[NonSerialized]
	public InfoTool m_infoTool;

	[NonSerialized]
	public LineTool m_lineTool;

	/// <summary>
	/// Current page key: "info", "vehicles", "vehicles1" to "vehicles3", "stops", "passengers",
	/// "residents" or "workers". OnPageClick sets it, and Refresh and Update compare it as a
	/// string.
	/// </summary>
	[NonSerialized]
	public string m_page;

	[NonSerialized]
	private CameraController m_cameraController;

	/// <summary>
	/// Open dialog instances, or null when closed. Update unchecks the matching button whenever one
	/// of these compares equal to null while its button is still checked.
	/// </summary>
	[NonSerialized]
	private DialogWindow m_inputDialog;

	[NonSerialized]
	private DialogWindow m_vehicleShopDialog;

	[NonSerialized]
	private DialogWindow m_timetableDialog;

	[NonSerialized]
	private DialogWindow m_confirmDialog;

	/// <summary>
	/// Working copy of the depot, created once in Refresh. RefreshDepotVehicles mirrors the depot's
	/// vehicle list into it, and Update uses its existence to tell a depot panel from a line panel.
	/// </summary>
	[NonSerialized]
	public DepotData m_tempDepot;

	/// <summary>
	/// Working copy of the line, with its own Stop objects and timetables. LineTool receives it
	/// through SetLines, TimetableDialog edits its timetables, and CalculateDuration measures it
	/// instead of the live line.
	/// </summary>
	[NonSerialized]
	public LineData m_tempLine;

	/// <summary>
	/// Array references from the last render. Update compares them by reference with the live
	/// arrays, so only a replaced array, not an in-place edit, triggers Refresh.
	/// </summary>
	[NonSerialized]
	private DepotData.Vehicle[] m_lastVehicles;

	[NonSerialized]
	private LineData.Vehicle[] m_lastVehicles2;

	[NonSerialized]
	private LineData.Stop[] m_lastStops;

	/// <summary>
	/// Together with the editing flag and temp stop index below, this snapshot is taken by
	/// RefreshLineStops. Update refreshes the stops page when any of these values differs.
	/// </summary>
	[NonSerialized]
	private bool m_lastComplete;

	/// <summary>
	/// Scratch buffer of 2016 slot counters. CalculateNeededVehicles allocates it on first use and
	/// zeroes it again after each pass.
	/// </summary>
	[NonSerialized]
	private int[] m_timeBuffer;

	[NonSerialized]
	private bool m_lastEditing;

	[NonSerialized]
	private int m_lastTempStop;

	/// <summary>
	/// Holds the number of listed citizens, or the last polled passenger, resident or worker count.
	/// Update compares against it each frame.
	/// </summary>
	[NonSerialized]
	private int m_lastCitizenCount;

	/// <summary>
	/// DropdownBox component of m_depotButton, fetched on first need by Refresh or
	/// OnChangeDepotClick.
	/// </summary>
	[NonSerialized]
	private DropdownBox m_depotDropdown;

	/// <summary>
	/// Depots offered in the depot dropdown, in the same order as its options. It is null when the
	/// list is empty, inconsistent or closed.
	/// </summary>
	[NonSerialized]
	private DepotData[] m_targetDepots;

	/// <summary>
	/// Set when the user presses the active checkbox, so that Update does not snap the checkbox
	/// back to lineData.m_active before the queued SetActiveAction takes effect. It is cleared once
	/// both agree.
	/// </summary>
	[NonSerialized]
	private bool m_ignoreActive;

	/// <summary>
	/// True while the panel itself changes checkbox states; the checkbox and page handlers return
	/// early while it is set. It starts true so that no handler acts before the first Refresh
	/// finishes.
	/// </summary>
	[NonSerialized]
	private bool m_refreshing = true;

	/// <summary>
	/// Decides whether the three extra vehicle tabs appear; it is set once in Initialize.
	/// </summary>
	private bool m_enableCustomMetro;

	/// <summary>
	/// Places the window relative to the screen size: on a 1920 by 1080 screen the position is
	/// (798, -32). Initialize must run before Refresh on the returned instance, because Refresh
	/// reads m_object, m_cameraController and m_toolsController.
	/// </summary>
	public SelectionPanel CreateInstance(Transform parent, object o)
	{
		Vector3 position = new Vector3(Screen.width * 0.5f - 162f, 508f - Screen.height * 0.5f, 0f);
		SelectionPanel selectionPanel = (SelectionPanel)CreateInstance(parent, position, true);
		selectionPanel.m_refreshing = true;
		selectionPanel.Initialize(o);
		selectionPanel.Refresh();
		return selectionPanel;
	}

	private void Initialize(object o)
	{
		m_object = o;
		// Scene objects are found by tag, and the results are used later without null checks.
		m_cameraController = GameObject.FindGameObjectWithTag("MainCamera").GetComponent<CameraController>();
		m_gameState = GameObject.FindGameObjectWithTag("GameState").GetComponent<GameState>();
		m_player = GameObject.FindGameObjectWithTag("Player").GetComponent<PlayerBase>();
		GameObject playerTools = GameObject.FindGameObjectWithTag("PlayerTools");
		m_toolsController = playerTools.GetComponent<ToolsController>();
		m_infoTool = playerTools.GetComponent<InfoTool>();
		m_lineTool = playerTools.GetComponent<LineTool>();
		m_nameLabel.m_selectedObject = o;
		m_infoLabel.m_selectedObject = o;
		m_page = "info";
		// Only metro depots can unlock the extra vehicle tabs. The cast assumes a depot's prefab
		// object is a DepotObject.
		if (m_object is DepotData && ((DepotObject)(object)((DepotData)m_object).m_prefabObject).m_type.m_id == "metro")
		{
			m_enableCustomMetro = Singleton<PigsManager>.instance.OwnItem("cim2.custom_metro", 225426);
		}
		else
		{
			m_enableCustomMetro = false;
		}
		// Keeps InfoTool's selection in step with this panel; the guard skips reassigning the same
		// object.
		if (m_infoTool.SelectedObject != m_object)
		{
			m_infoTool.SelectedObject = m_object;
		}
	}

	/// <summary>
	/// Replaces m_tempLine's timetables with new TimeTable objects that take the live line's field
	/// values, so fields edited on the copy stay apart from the live TimeTable objects until
	/// OnTimetableModified queues them. This needs m_tempLine to exist already and does nothing
	/// unless the selected object is a LineData.
	/// </summary>
	public void CopyLineTimetables()
	{
		LineData lineData = m_object as LineData;
		if (lineData != null)
		{
			if (lineData.m_timeTables != null)
			{
				m_tempLine.m_timeTables = new LineData.TimeTable[lineData.m_timeTables.Length];
				for (int i = 0; i < lineData.m_timeTables.Length; i++)
				{
					m_tempLine.m_timeTables[i] = new LineData.TimeTable();
					m_tempLine.m_timeTables[i].m_activeDays = lineData.m_timeTables[i].m_activeDays;
					m_tempLine.m_timeTables[i].m_startTime = lineData.m_timeTables[i].m_startTime;
					m_tempLine.m_timeTables[i].m_endTime = lineData.m_timeTables[i].m_endTime;
					m_tempLine.m_timeTables[i].m_interval = lineData.m_timeTables[i].m_interval;
					m_tempLine.m_timeTables[i].m_preferSize = lineData.m_timeTables[i].m_preferSize;
					m_tempLine.m_timeTables[i].m_trainConfiguration = lineData.m_timeTables[i].m_trainConfiguration;
					// Rows go into a new array filled by Array.Copy. When the source rows are
					// null, the new TimeTable keeps its default rows value.
					if (lineData.m_timeTables[i].m_rows != null)
					{
						m_tempLine.m_timeTables[i].m_rows = new LineData.TimeTableRow[lineData.m_timeTables[i].m_rows.Length];
						Array.Copy(lineData.m_timeTables[i].m_rows, m_tempLine.m_timeTables[i].m_rows, lineData.m_timeTables[i].m_rows.Length);
					}
				}
			}
			else
			{
				m_tempLine.m_timeTables = null;
			}
		}
	}

	/// <summary>
	/// Rebuilds the whole panel for the current object and page; it runs on creation, on page
	/// clicks and whenever Update spots a change. On first call it creates the temp copies. It then
	/// lays out the shown tab buttons rightward from m_infoButton, fills the page, and lays out the
	/// shown action buttons leftward from m_centerButton, skipping hidden ones so neither row has
	/// gaps.
	/// </summary>
	private void Refresh()
	{
		m_refreshing = true;
		DepotData depotData = m_object as DepotData;
		LineData lineData = m_object as LineData;
		DepotData.Vehicle vehicle = m_object as DepotData.Vehicle;
		StopData stopData = m_object as StopData;
		BuildingData buildingData = m_object as BuildingData;
		// Temp copies are built once per panel; later refreshes keep them, so work in progress on
		// the copy is not lost.
		if (depotData != null)
		{
			if (m_tempDepot == null)
			{
				m_tempDepot = new DepotData();
				m_tempDepot.m_prefabObject = depotData.m_prefabObject;
				m_tempDepot.m_number = depotData.m_number;
				m_tempDepot.m_name = depotData.m_name;
				m_tempDepot.m_gameState = depotData.m_gameState;
				m_tempDepot.m_nextID = depotData.m_nextID;
			}
		}
		else if (lineData != null && m_tempLine == null)
		{
			m_tempLine = new LineData();
			m_tempLine.m_gameState = lineData.m_gameState;
			m_tempLine.m_type = lineData.m_type;
			m_tempLine.m_number = lineData.m_number;
			m_tempLine.m_name = lineData.m_name;
			m_tempLine.m_depot = lineData.m_depot;
			m_tempLine.m_departureOffset = lineData.m_departureOffset;
			// Each copied stop is a new Stop owned by m_tempLine that points at the same StopData,
			// with its path fields taken from the live stop.
			LineData.Stop[] stops = lineData.m_stops;
			if (stops != null)
			{
				m_tempLine.m_stops = new LineData.Stop[stops.Length];
				for (int i = 0; i < stops.Length; i++)
				{
					m_tempLine.m_stops[i] = new LineData.Stop(m_tempLine, stops[i].m_stop);
					m_tempLine.m_stops[i].m_path = stops[i].m_path;
					m_tempLine.m_stops[i].m_pathDirty = stops[i].m_pathDirty;
				}
			}
			else
			{
				m_tempLine.m_stops = null;
			}
			m_tempLine.m_complete = lineData.m_complete;
			// Must come after m_tempLine is assigned, because CopyLineTimetables writes into it.
			CopyLineTimetables();
		}
		// Tabs advance 30 units each. For example, with the info tab at x = 0 and a stop selected,
		// the passengers tab goes to 30, and any further shown tab would go to 60, 90 and so on.
		Vector3 localPosition = m_infoButton.transform.localPosition;
		localPosition.x += 30f;
		if (m_passengersButton != null)
		{
			// Passengers apply to vehicles and to stops that are not waypoints.
			bool showPassengers = vehicle != null || (stopData != null && !stopData.m_prefabObject.m_waypoint);
			// Activation and position are written only when they differ, so repeated refreshes
			// leave unchanged buttons alone.
			if (showPassengers != m_passengersButton.gameObject.active)
			{
				m_passengersButton.gameObject.SetActiveRecursively(showPassengers);
			}
			if (showPassengers)
			{
				if (m_passengersButton.transform.localPosition != localPosition)
				{
					m_passengersButton.transform.localPosition = localPosition;
				}
				localPosition.x += 30f;
			}
		}
		if (m_stopsButton != null)
		{
			bool showStops = lineData != null;
			if (showStops != m_stopsButton.gameObject.active)
			{
				m_stopsButton.gameObject.SetActiveRecursively(showStops);
			}
			if (showStops)
			{
				if (m_stopsButton.transform.localPosition != localPosition)
				{
					m_stopsButton.transform.localPosition = localPosition;
				}
				localPosition.x += 30f;
			}
		}
		if (m_vehiclesButton != null)
		{
			bool showVehicles = depotData != null || lineData != null;
			if (showVehicles != m_vehiclesButton.gameObject.active)
			{
				m_vehiclesButton.gameObject.SetActiveRecursively(showVehicles);
			}
			if (showVehicles)
			{
				if (m_vehiclesButton.transform.localPosition != localPosition)
				{
					m_vehiclesButton.transform.localPosition = localPosition;
				}
				localPosition.x += 30f;
			}
		}
		if (m_vehicles1Button != null)
		{
			bool enableCustomMetro = m_enableCustomMetro;
			if (enableCustomMetro != m_vehicles1Button.gameObject.active)
			{
				m_vehicles1Button.gameObject.SetActiveRecursively(enableCustomMetro);
			}
			if (enableCustomMetro)
			{
				if (m_vehicles1Button.transform.localPosition != localPosition)
				{
					m_vehicles1Button.transform.localPosition = localPosition;
				}
				localPosition.x += 30f;
			}
		}
		if (m_vehicles2Button != null)
		{
			bool enableCustomMetro = m_enableCustomMetro;
			if (enableCustomMetro != m_vehicles2Button.gameObject.active)
			{
				m_vehicles2Button.gameObject.SetActiveRecursively(enableCustomMetro);
			}
			if (enableCustomMetro)
			{
				if (m_vehicles2Button.transform.localPosition != localPosition)
				{
					m_vehicles2Button.transform.localPosition = localPosition;
				}
				localPosition.x += 30f;
			}
		}
		if (m_vehicles3Button != null)
		{
			bool enableCustomMetro = m_enableCustomMetro;
			if (enableCustomMetro != m_vehicles3Button.gameObject.active)
			{
				m_vehicles3Button.gameObject.SetActiveRecursively(enableCustomMetro);
			}
			if (enableCustomMetro)
			{
				if (m_vehicles3Button.transform.localPosition != localPosition)
				{
					m_vehicles3Button.transform.localPosition = localPosition;
				}
				localPosition.x += 30f;
			}
		}
		if (m_residentsButton != null)
		{
			// Buildings that are also depots get vehicle tabs instead of resident and worker tabs.
			bool showResidents = buildingData != null && depotData == null;
			if (showResidents != m_residentsButton.gameObject.active)
			{
				m_residentsButton.gameObject.SetActiveRecursively(showResidents);
			}
			if (showResidents)
			{
				if (m_residentsButton.transform.localPosition != localPosition)
				{
					m_residentsButton.transform.localPosition = localPosition;
				}
				localPosition.x += 30f;
			}
		}
		if (m_workersButton != null)
		{
			bool showWorkers = buildingData != null && depotData == null;
			if (showWorkers != m_workersButton.gameObject.active)
			{
				m_workersButton.gameObject.SetActiveRecursively(showWorkers);
			}
			if (showWorkers)
			{
				if (m_workersButton.transform.localPosition != localPosition)
				{
					m_workersButton.transform.localPosition = localPosition;
				}
				localPosition.x += 30f;
			}
		}
		// The info page shows m_infoArea and empties the grid. Other pages hide the area, and each
		// refresh method sets the grid's row count itself.
		if (m_page == "info")
		{
			m_infoArea.SetActiveRecursively(true);
			m_itemGrid.m_number = 0;
			m_itemGrid.Refresh();
		}
		else
		{
			m_infoArea.SetActiveRecursively(false);
		}
		// If the page does not fit the object's type, no branch runs and the grid keeps its
		// previous rows.
		if (m_page == "vehicles")
		{
			if (depotData != null)
			{
				RefreshDepotVehicles(0);
			}
			else if (lineData != null)
			{
				RefreshLineVehicles();
			}
		}
		else if (m_page == "vehicles1")
		{
			if (depotData != null)
			{
				RefreshDepotVehicles(1);
			}
		}
		else if (m_page == "vehicles2")
		{
			if (depotData != null)
			{
				RefreshDepotVehicles(2);
			}
		}
		else if (m_page == "vehicles3")
		{
			if (depotData != null)
			{
				RefreshDepotVehicles(3);
			}
		}
		else if (m_page == "stops")
		{
			if (lineData != null)
			{
				RefreshLineStops();
			}
		}
		else if (m_page == "passengers")
		{
			if (vehicle != null)
			{
				RefreshVehiclePassengers();
			}
			else if (stopData != null)
			{
				RefreshStopPassengers();
			}
		}
		else if (m_page == "residents")
		{
			if (buildingData != null)
			{
				RefreshBuildingResidents();
			}
		}
		else if (m_page == "workers" && buildingData != null)
		{
			RefreshBuildingWorkers();
		}
		m_centerButton.ForceChecked(m_cameraController.m_centerObject == m_object);
		// Action buttons start one step left of the center button and move left by 30 for each one
		// shown.
		localPosition = m_centerButton.transform.localPosition;
		localPosition.x -= 30f;
		// canEdit means the local player's company may edit the object. Lines with no owner are
		// editable too, and multi-car vehicles never are.
		bool canEdit = false;
		if (depotData != null)
		{
			OwnerBase owner = depotData.m_owner;
			if (owner is CompanyData && ((CompanyData)owner).m_localPlayer != null)
			{
				canEdit = true;
			}
		}
		else if (lineData != null)
		{
			OwnerBase owner = lineData.m_owner;
			if ((owner is CompanyData && ((CompanyData)owner).m_localPlayer != null) || owner == null)
			{
				canEdit = true;
			}
		}
		else if (stopData != null)
		{
			OwnerBase owner = stopData.m_owner;
			if (owner is CompanyData && ((CompanyData)owner).m_localPlayer != null)
			{
				canEdit = true;
			}
		}
		else if (vehicle != null)
		{
			OwnerBase owner = vehicle.m_depot.m_owner;
			if (owner is CompanyData && ((CompanyData)owner).m_localPlayer != null && (vehicle.m_cars == null || vehicle.m_cars.Length == 0))
			{
				canEdit = true;
			}
		}
		// The checked state of each action button mirrors whether its dialog, tool or dropdown is
		// currently open.
		if (canEdit)
		{
			m_editButton.gameObject.SetActiveRecursively(true);
			m_editButton.ForceChecked(m_inputDialog != null);
			if (m_editButton.transform.localPosition != localPosition)
			{
				m_editButton.transform.localPosition = localPosition;
			}
			localPosition.x -= 30f;
		}
		else
		{
			m_editButton.gameObject.SetActiveRecursively(false);
		}
		if (depotData != null && canEdit)
		{
			m_buyButton.gameObject.SetActiveRecursively(true);
			m_buyButton.ForceChecked(m_vehicleShopDialog != null);
			if (m_buyButton.transform.localPosition != localPosition)
			{
				m_buyButton.transform.localPosition = localPosition;
			}
			localPosition.x -= 30f;
		}
		else
		{
			m_buyButton.gameObject.SetActiveRecursively(false);
		}
		if (lineData != null && canEdit)
		{
			m_deleteButton.gameObject.SetActiveRecursively(true);
			m_deleteButton.ForceChecked(m_confirmDialog != null);
			if (m_deleteButton.transform.localPosition != localPosition)
			{
				m_deleteButton.transform.localPosition = localPosition;
			}
			localPosition.x -= 30f;
		}
		else if (vehicle != null && canEdit)
		{
			// For vehicles the delete button sells, so its tooltip text is replaced; the line
			// branch does not set it.
			m_deleteButton.GetComponent<Tooltip>().m_tooltipText = Locale.Get("GUI_DEPOTPANEL_SELL");
			m_deleteButton.gameObject.SetActiveRecursively(true);
			m_deleteButton.ForceChecked(m_confirmDialog != null);
			if (m_deleteButton.transform.localPosition != localPosition)
			{
				m_deleteButton.transform.localPosition = localPosition;
			}
			localPosition.x -= 30f;
		}
		else
		{
			m_deleteButton.gameObject.SetActiveRecursively(false);
		}
		if (lineData != null && canEdit)
		{
			m_timetableButton.gameObject.SetActiveRecursively(true);
			m_timetableButton.ForceChecked(m_timetableDialog != null);
			if (m_timetableButton.transform.localPosition != localPosition)
			{
				m_timetableButton.transform.localPosition = localPosition;
			}
			localPosition.x -= 30f;
		}
		else
		{
			m_timetableButton.gameObject.SetActiveRecursively(false);
		}
		if (lineData != null && canEdit)
		{
			m_addButton.gameObject.SetActiveRecursively(true);
			// Checked only while LineTool is the current tool and is working on this very line.
			m_addButton.ForceChecked(m_toolsController.currentTool == m_lineTool && m_lineTool.m_currentLine == lineData);
			if (m_addButton.transform.localPosition != localPosition)
			{
				m_addButton.transform.localPosition = localPosition;
			}
			localPosition.x -= 30f;
		}
		else
		{
			m_addButton.gameObject.SetActiveRecursively(false);
		}
		if (vehicle != null && canEdit)
		{
			if (m_depotDropdown == null)
			{
				m_depotDropdown = m_depotButton.GetComponent<DropdownBox>();
			}
			m_depotButton.gameObject.SetActiveRecursively(true);
			m_depotButton.ForceChecked(m_depotDropdown.m_listObject != null);
			if (m_depotButton.transform.localPosition != localPosition)
			{
				m_depotButton.transform.localPosition = localPosition;
			}
			localPosition.x -= 30f;
		}
		else
		{
			m_depotButton.gameObject.SetActiveRecursively(false);
		}
		// Visibility comes from a different source for each type: the line's m_visible flag (or
		// being edited by LineTool), the m_hudVisible flag of the depot's or stop's map object, or
		// the vehicle's own m_hudVisible. Update re-evaluates the same rules each frame.
		if (lineData != null && canEdit)
		{
			m_visibleButton.gameObject.SetActiveRecursively(true);
			m_visibleButton.ForceChecked(lineData.m_visible || (m_toolsController.currentTool == m_lineTool && m_lineTool.m_currentLine == lineData));
		}
		else if (depotData != null && canEdit)
		{
			m_visibleButton.gameObject.SetActiveRecursively(true);
			m_visibleButton.ForceChecked(depotData.m_mapObject != null && ((DepotObject)(object)depotData.m_mapObject).m_hudVisible);
		}
		else if (stopData != null && canEdit)
		{
			m_visibleButton.gameObject.SetActiveRecursively(true);
			m_visibleButton.ForceChecked(stopData.m_mapObject != null && ((StopObject)(object)stopData.m_mapObject).m_hudVisible);
		}
		else if (vehicle != null && canEdit)
		{
			m_visibleButton.gameObject.SetActiveRecursively(true);
			m_visibleButton.ForceChecked(vehicle.m_hudVisible);
		}
		else
		{
			m_visibleButton.gameObject.SetActiveRecursively(false);
		}
		if (lineData != null && canEdit)
		{
			m_activeButton.gameObject.SetActiveRecursively(true);
			m_activeButton.ForceChecked(lineData.m_active);
		}
		else
		{
			m_activeButton.gameObject.SetActiveRecursively(false);
		}
		// Help is offered only for lines and depots; m_parameter holds the help key for that
		// object type.
		if (lineData != null)
		{
			m_helpButton.gameObject.SetActiveRecursively(true);
			m_helpButton.m_parameter = "line-window";
		}
		else if (depotData != null)
		{
			m_helpButton.gameObject.SetActiveRecursively(true);
			m_helpButton.m_parameter = "depot-window";
		}
		else
		{
			m_helpButton.gameObject.SetActiveRecursively(false);
		}
		m_refreshing = false;
	}

	/// <summary>
	/// Fills the grid with the depot vehicles that belong to one tab: page 0 takes size classes
	/// below Control, page 1 Control, page 2 Power and page 3 Trailer. Vehicles with cars are
	/// treated as SizeClass.None. The method holds the depot's monitor while reading, counts
	/// matching vehicles first so the grid gets the right row count, then binds each matching row.
	/// </summary>
	private void RefreshDepotVehicles(int page)
	{
		DepotData depotData = (DepotData)m_object;
		bool canEdit = false;
		OwnerBase owner = depotData.m_owner;
		if (owner is CompanyData && ((CompanyData)owner).m_localPlayer != null)
		{
			canEdit = true;
		}
		int vehicleCount = 0;
		// Retries TryEnter with GameState.SYNCHRONIZE_TIMEOUT until the lock is obtained, so this
		// call waits as long as another holder keeps the depot locked. The finally block releases
		// it on every exit.
		while (!System.Threading.Monitor.TryEnter(depotData, GameState.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			vehicleCount = ((depotData.m_vehicles != null) ? depotData.m_vehicles.Length : 0);
			int tempVehicleCount = (m_tempDepot.m_vehicles != null) ? m_tempDepot.m_vehicles.Length : 0;
			// The temp vehicle array is replaced only when its length changes. A replacement
			// starts with null entries, which the loop below fills.
			if (vehicleCount != tempVehicleCount)
			{
				m_tempDepot.m_vehicles = new DepotData.Vehicle[vehicleCount];
			}
			int rowCount = 0;
			for (int i = 0; i < vehicleCount; i++)
			{
				if (m_tempDepot.m_vehicles[i] == null)
				{
					m_tempDepot.m_vehicles[i] = new DepotData.Vehicle(depotData, depotData.m_vehicles[i].m_prefab, depotData.m_vehicles[i].m_id, depotData.m_vehicles[i].m_number, depotData.m_vehicles[i].m_name);
				}
				// Every field is copied from the live vehicle on each refresh, so a reused slot
				// takes on whichever vehicle now sits at that index.
				m_tempDepot.m_vehicles[i].m_depot = depotData;
				m_tempDepot.m_vehicles[i].m_prefab = depotData.m_vehicles[i].m_prefab;
				m_tempDepot.m_vehicles[i].m_id = depotData.m_vehicles[i].m_id;
				m_tempDepot.m_vehicles[i].m_condition = depotData.m_vehicles[i].m_condition;
				m_tempDepot.m_vehicles[i].m_purchaseTime = depotData.m_vehicles[i].m_purchaseTime;
				m_tempDepot.m_vehicles[i].m_number = depotData.m_vehicles[i].m_number;
				m_tempDepot.m_vehicles[i].m_name = depotData.m_vehicles[i].m_name;
				VehicleObject.SizeClass sizeClass = depotData.m_vehicles[i].m_prefab.m_sizeClass;
				if (depotData.m_vehicles[i].m_cars != null && depotData.m_vehicles[i].m_cars.Length != 0)
				{
					sizeClass = VehicleObject.SizeClass.None;
				}
				if (page == 0 && sizeClass < VehicleObject.SizeClass.Control)
				{
					rowCount++;
				}
				else if (page == 1 && sizeClass == VehicleObject.SizeClass.Control)
				{
					rowCount++;
				}
				else if (page == 2 && sizeClass == VehicleObject.SizeClass.Power)
				{
					rowCount++;
				}
				else if (page == 3 && sizeClass == VehicleObject.SizeClass.Trailer)
				{
					rowCount++;
				}
			}
			// Must run before the binding loop, which indexes m_itemGrid.m_controls by the running
			// row number.
			m_itemGrid.m_number = rowCount;
			m_itemGrid.Refresh();
			rowCount = 0;
			for (int j = 0; j < vehicleCount; j++)
			{
				bool matchesPage = false;
				// Vehicles with cars are still listed, but their rows get no m_vehicle, just like
				// every row of a depot the player cannot edit.
				bool canEditVehicle = canEdit;
				VehicleObject.SizeClass sizeClass = depotData.m_vehicles[j].m_prefab.m_sizeClass;
				if (depotData.m_vehicles[j].m_cars != null && depotData.m_vehicles[j].m_cars.Length != 0)
				{
					sizeClass = VehicleObject.SizeClass.None;
					canEditVehicle = false;
				}
				if (page == 0 && sizeClass < VehicleObject.SizeClass.Control)
				{
					matchesPage = true;
				}
				else if (page == 1 && sizeClass == VehicleObject.SizeClass.Control)
				{
					matchesPage = true;
				}
				else if (page == 2 && sizeClass == VehicleObject.SizeClass.Power)
				{
					matchesPage = true;
				}
				else if (page == 3 && sizeClass == VehicleObject.SizeClass.Trailer)
				{
					matchesPage = true;
				}
				if (matchesPage)
				{
					SelectionPanelItem item = m_itemGrid.m_controls[rowCount++].GetComponent<SelectionPanelItem>();
					item.m_selectionPanel = this;
					item.m_stop = null;
					item.m_vehicle = ((!canEditVehicle) ? null : depotData.m_vehicles[j]);
					// m_itemIndex keeps the index into the depot's full vehicle array, not the row
					// number on this tab.
					item.m_itemIndex = j;
					item.m_temp = false;
					item.m_mainLabel.m_selectedObject = depotData.m_vehicles[j];
					item.Refresh();
				}
			}
			// Stored while the lock is still held; Update compares this reference to detect a
			// replaced vehicle array.
			m_lastVehicles = depotData.m_vehicles;
		}
		finally
		{
			System.Threading.Monitor.Exit(depotData);
		}
	}

	/// <summary>
	/// Lists each vehicle assigned to the line, labelled by its depot vehicle. The rows are
	/// read-only because m_vehicle stays null.
	/// </summary>
	private void RefreshLineVehicles()
	{
		LineData lineData = (LineData)m_object;
		m_lastVehicles2 = lineData.m_vehicles;
		int vehicleCount = ((m_lastVehicles2 != null) ? m_lastVehicles2.Length : 0);
		m_itemGrid.m_number = vehicleCount;
		m_itemGrid.Refresh();
		for (int i = 0; i < vehicleCount; i++)
		{
			SelectionPanelItem item = m_itemGrid.m_controls[i].GetComponent<SelectionPanelItem>();
			item.m_selectionPanel = this;
			item.m_stop = null;
			item.m_vehicle = null;
			item.m_itemIndex = i;
			item.m_temp = false;
			item.m_mainLabel.m_selectedObject = m_lastVehicles2[i].m_depotVehicle;
			item.Refresh();
		}
	}

	/// <summary>
	/// Lists the temp line's stops, plus one closing row that repeats stop 0 when the line is
	/// complete, and snapshots the state Update compares against. Stop rows get an m_stop only if
	/// the local player's company owns the line; unlike Refresh, this method gives a line with no
	/// owner no editable rows.
	/// </summary>
	private void RefreshLineStops()
	{
		LineData lineData = (LineData)m_object;
		bool canEdit = false;
		OwnerBase owner = lineData.m_owner;
		if (owner is CompanyData && ((CompanyData)owner).m_localPlayer != null)
		{
			canEdit = true;
		}
		m_lastStops = m_tempLine.m_stops;
		m_lastComplete = m_tempLine.m_complete;
		m_lastEditing = (m_toolsController.currentTool == m_lineTool && m_lineTool.m_currentLine == m_object);
		// -1 stands for no temp stop, including whenever LineTool is not editing this line.
		m_lastTempStop = (m_lastEditing ? m_lineTool.GetTempStopIndex() : (-1));
		int rowCount = ((m_lastStops != null) ? m_lastStops.Length : 0);
		if (m_tempLine.m_complete)
		{
			rowCount++;
		}
		m_itemGrid.m_number = rowCount;
		m_itemGrid.Refresh();
		for (int i = 0; i < rowCount; i++)
		{
			// Example: 3 stops on a complete line give 4 rows. Row 3 is the closing row and shows
			// stop 0 again with m_itemIndex 0.
			bool isClosingRow = i >= m_lastStops.Length;
			int stopIndex = (!isClosingRow) ? i : 0;
			SelectionPanelItem item = m_itemGrid.m_controls[i].GetComponent<SelectionPanelItem>();
			item.m_selectionPanel = this;
			item.m_stop = ((!canEdit) ? null : m_lastStops[stopIndex]);
			item.m_vehicle = null;
			item.m_itemIndex = stopIndex;
			// m_temp marks the row that holds LineTool's temp stop. On a complete line, temp index
			// 0 marks the closing row rather than the first row.
			item.m_temp = canEdit && (isClosingRow ? (m_lastTempStop == 0) : (m_lastTempStop == stopIndex && (stopIndex != 0 || !m_tempLine.m_complete)));
			item.m_mainLabel.m_selectedObject = m_lastStops[stopIndex].m_stop;
			item.Refresh();
		}
	}

	/// <summary>
	/// Walks the city's linked citizen list from m_firstCitizen and collects those whose
	/// m_currentTransport is this vehicle's line vehicle. It stops after 256 matches or 1048576
	/// steps. A vehicle with no line vehicle lists no one.
	/// </summary>
	private void RefreshVehiclePassengers()
	{
		CitizenData[] citizens = new CitizenData[256];
		CitizenData citizenData = m_gameState.m_cityManager.m_cityData.m_firstCitizen;
		int count = 0;
		DepotData.Vehicle vehicle = m_object as DepotData.Vehicle;
		if (vehicle != null)
		{
			LineData.Vehicle lineVehicle = vehicle.m_lineVehicle;
			if (lineVehicle != null)
			{
				int steps = 0;
				while (citizenData != null)
				{
					if (citizenData.m_currentTransport == lineVehicle)
					{
						citizens[count++] = citizenData;
						if (count == 256)
						{
							break;
						}
					}
					citizenData = citizenData.m_nextCitizen;
					// The step cap bounds the walk however long the list is.
					if (++steps == 1048576)
					{
						break;
					}
				}
			}
		}
		RefreshCitizens(citizens, count);
	}

	/// <summary>
	/// Same walk as RefreshVehiclePassengers, matching citizens whose current line stop refers to
	/// this StopData.
	/// </summary>
	private void RefreshStopPassengers()
	{
		CitizenData[] citizens = new CitizenData[256];
		CitizenData citizenData = m_gameState.m_cityManager.m_cityData.m_firstCitizen;
		int count = 0;
		StopData stopData = m_object as StopData;
		if (stopData != null)
		{
			int steps = 0;
			while (citizenData != null)
			{
				LineData.Stop currentStop = citizenData.m_currentStop;
				if (currentStop != null && currentStop.m_stop == stopData)
				{
					citizens[count++] = citizenData;
					if (count == 256)
					{
						break;
					}
				}
				citizenData = citizenData.m_nextCitizen;
				if (++steps == 1048576)
				{
					break;
				}
			}
		}
		RefreshCitizens(citizens, count);
	}

	/// <summary>
	/// Copies the non-null entries of m_residents in order, up to 256.
	/// </summary>
	private void RefreshBuildingResidents()
	{
		CitizenData[] citizens = new CitizenData[256];
		int count = 0;
		BuildingData buildingData = m_object as BuildingData;
		if (buildingData != null)
		{
			CitizenData[] residents = buildingData.m_residents;
			if (residents != null)
			{
				for (int i = 0; i < residents.Length; i++)
				{
					if (residents[i] != null)
					{
						citizens[count++] = residents[i];
						if (count == 256)
						{
							break;
						}
					}
				}
			}
		}
		RefreshCitizens(citizens, count);
	}

	/// <summary>
	/// Copies the non-null entries of m_employees in order, up to 256.
	/// </summary>
	private void RefreshBuildingWorkers()
	{
		CitizenData[] citizens = new CitizenData[256];
		int count = 0;
		BuildingData buildingData = m_object as BuildingData;
		if (buildingData != null)
		{
			CitizenData[] employees = buildingData.m_employees;
			if (employees != null)
			{
				for (int i = 0; i < employees.Length; i++)
				{
					if (employees[i] != null)
					{
						citizens[count++] = employees[i];
						if (count == 256)
						{
							break;
						}
					}
				}
			}
		}
		RefreshCitizens(citizens, count);
	}

	/// <summary>
	/// Shared grid filler for all citizen pages. It sizes the grid to count, binds row i to
	/// citizens[i] with no stop or vehicle, and records count in m_lastCitizenCount for Update.
	/// </summary>
	private void RefreshCitizens(CitizenData[] citizens, int count)
	{
		m_itemGrid.m_number = count;
		m_itemGrid.Refresh();
		for (int i = 0; i < count; i++)
		{
			SelectionPanelItem item = m_itemGrid.m_controls[i].GetComponent<SelectionPanelItem>();
			item.m_selectionPanel = this;
			item.m_stop = null;
			item.m_vehicle = null;
			item.m_itemIndex = i;
			item.m_temp = false;
			item.m_mainLabel.m_selectedObject = citizens[i];
			item.Refresh();
		}
		m_lastCitizenCount = count;
	}

	/// <summary>
	/// Runs once per frame. Each page compares cheap state with what was last rendered and calls
	/// Refresh when they differ. Line panels then recompute duration and vehicle demand every
	/// frame. Checkbox states are synced to the game under m_refreshing, so the handlers ignore
	/// those changes. The self-destroy check for vehicles comes last.
	/// </summary>
	private void Update()
	{
		if (m_page == "vehicles" || m_page == "vehicles1" || m_page == "vehicles2" || m_page == "vehicles3")
		{
			// m_tempDepot is only ever set for depots and m_tempLine only for lines, so they show
			// which cast below applies.
			if (m_tempDepot != null)
			{
				DepotData depotData = (DepotData)m_object;
				if (m_lastVehicles != depotData.m_vehicles)
				{
					Refresh();
				}
			}
			else if (m_tempLine != null)
			{
				LineData lineData = (LineData)m_object;
				if (m_lastVehicles2 != lineData.m_vehicles)
				{
					Refresh();
				}
			}
		}
		else if (m_page == "stops")
		{
			if (m_tempLine != null)
			{
				// While LineTool edits this line, the temp stops are the tool's working data and
				// are not overwritten from the live line.
				bool editing = m_toolsController.currentTool == m_lineTool && m_lineTool.m_currentLine == m_object;
				if (!editing)
				{
					LineData lineData = (LineData)m_object;
					LineData.Stop[] stops = lineData.m_stops;
					int stopCount = ((stops != null) ? stops.Length : 0);
					int tempStopCount = ((m_tempLine.m_stops != null) ? m_tempLine.m_stops.Length : 0);
					// Outside editing, a changed stop count on the live line rebuilds the temp
					// stops. That replaces the array reference, so the check below then refreshes.
					if (stopCount != tempStopCount)
					{
						if (stops != null)
						{
							m_tempLine.m_stops = new LineData.Stop[stops.Length];
							for (int i = 0; i < stops.Length; i++)
							{
								m_tempLine.m_stops[i] = new LineData.Stop(m_tempLine, stops[i].m_stop);
								m_tempLine.m_stops[i].m_path = stops[i].m_path;
								m_tempLine.m_stops[i].m_pathDirty = stops[i].m_pathDirty;
							}
						}
						else
						{
							m_tempLine.m_stops = null;
						}
					}
				}
				int tempStop = editing ? m_lineTool.GetTempStopIndex() : (-1);
				// Refreshes when the stop array was replaced, completion changed, editing started
				// or stopped, or LineTool's temp stop moved.
				if (m_lastStops != m_tempLine.m_stops || m_lastComplete != m_tempLine.m_complete || editing != m_lastEditing || tempStop != m_lastTempStop)
				{
					Refresh();
				}
			}
		}
		else if (m_page == "passengers")
		{
			int passengerCount = 0;
			DepotData.Vehicle vehicle = m_object as DepotData.Vehicle;
			StopData stopData = m_object as StopData;
			if (vehicle != null)
			{
				LineData.Vehicle lineVehicle = vehicle.m_lineVehicle;
				if (lineVehicle != null)
				{
					VehicleData vehicleData = lineVehicle.m_vehicle;
					if (vehicleData != null)
					{
						passengerCount = vehicleData.m_passengerCount;
					}
				}
			}
			else if (stopData != null)
			{
				passengerCount = stopData.m_passengerCount;
			}
			// Compares against the object's passenger counter rather than the listed count.
			// Storing the counter after Refresh overwrites the count RefreshCitizens saved, so a
			// list capped at 256 does not trigger a refresh every frame.
			if (passengerCount != m_lastCitizenCount)
			{
				Refresh();
				m_lastCitizenCount = passengerCount;
			}
		}
		else if (m_page == "residents")
		{
			int residentCount = 0;
			BuildingData buildingData = m_object as BuildingData;
			if (buildingData != null)
			{
				CitizenData[] residents = buildingData.m_residents;
				if (residents != null)
				{
					for (int j = 0; j < residents.Length; j++)
					{
						if (residents[j] != null)
						{
							residentCount++;
						}
					}
				}
			}
			if (residentCount != m_lastCitizenCount)
			{
				Refresh();
				m_lastCitizenCount = residentCount;
			}
		}
		else if (m_page == "workers")
		{
			int workerCount = 0;
			BuildingData buildingData = m_object as BuildingData;
			if (buildingData != null)
			{
				CitizenData[] employees = buildingData.m_employees;
				if (employees != null)
				{
					for (int k = 0; k < employees.Length; k++)
					{
						if (employees[k] != null)
						{
							workerCount++;
						}
					}
				}
			}
			if (workerCount != m_lastCitizenCount)
			{
				Refresh();
				m_lastCitizenCount = workerCount;
			}
		}
		// Runs for every line panel, whatever the page. Once LineTool has closed this line and the
		// live line reports complete, the panel switches back to InfoTool.
		if (m_tempLine != null)
		{
			LineData lineData = m_object as LineData;
			CalculateDuration();
			CalculateNeededVehicles();
			if (m_toolsController != null && m_toolsController.currentTool == m_lineTool && m_lineTool.m_currentLine == lineData && m_lineTool.m_lineClosed && lineData.m_complete)
			{
				m_toolsController.currentTool = m_infoTool;
			}
		}
		// Unchecks the center button once the camera follows something else.
		if (m_centerButton.isChecked && m_cameraController.m_centerObject != m_object)
		{
			m_refreshing = true;
			m_centerButton.ForceChecked(false);
			m_refreshing = false;
		}
		// When a dialog field has become null while its button is still checked, the button is
		// unchecked; the buy, timetable and delete buttons follow the same pattern below.
		if (m_editButton.gameObject.active && m_editButton.isChecked && m_inputDialog == null)
		{
			m_inputDialog = null;
			m_refreshing = true;
			m_editButton.ForceChecked(false);
			m_refreshing = false;
		}
		if (m_buyButton.gameObject.active && m_buyButton.isChecked && m_vehicleShopDialog == null)
		{
			m_vehicleShopDialog = null;
			m_refreshing = true;
			m_buyButton.ForceChecked(false);
			m_refreshing = false;
		}
		if (m_timetableButton.gameObject.active && m_timetableButton.isChecked && m_timetableDialog == null)
		{
			m_timetableDialog = null;
			m_refreshing = true;
			m_timetableButton.ForceChecked(false);
			m_refreshing = false;
		}
		// The add button unchecks once LineTool stops editing this line.
		if (m_addButton.gameObject.active && m_addButton.isChecked)
		{
			LineData lineData = m_object as LineData;
			if (m_toolsController.currentTool != m_lineTool || m_lineTool.m_currentLine != lineData)
			{
				m_refreshing = true;
				m_addButton.ForceChecked(false);
				m_refreshing = false;
			}
		}
		if (m_deleteButton.gameObject.active && m_deleteButton.isChecked && m_confirmDialog == null)
		{
			m_confirmDialog = null;
			m_refreshing = true;
			m_deleteButton.ForceChecked(false);
			m_refreshing = false;
		}
		// A closed depot dropdown unchecks its button and forgets the offered depots.
		if (m_depotButton.gameObject.active && m_depotButton.isChecked && (m_depotDropdown == null || m_depotDropdown.m_listObject == null))
		{
			m_targetDepots = null;
			m_refreshing = true;
			m_depotButton.ForceChecked(false);
			m_refreshing = false;
		}
		if (m_visibleButton.gameObject.active)
		{
			// Starts from the checkbox's own state, so object types not listed below never cause a
			// change.
			bool visible = m_visibleButton.isChecked;
			if (m_object is LineData)
			{
				LineData lineData = (LineData)m_object;
				visible = (lineData.m_visible || (m_toolsController.currentTool == m_lineTool && m_lineTool.m_currentLine == lineData));
			}
			else if (m_object is DepotData)
			{
				DepotData depotData = (DepotData)m_object;
				visible = (depotData.m_mapObject != null && ((DepotObject)(object)depotData.m_mapObject).m_hudVisible);
			}
			else if (m_object is StopData)
			{
				StopData stopData = (StopData)m_object;
				visible = (stopData.m_mapObject != null && ((StopObject)(object)stopData.m_mapObject).m_hudVisible);
			}
			else if (m_object is DepotData.Vehicle)
			{
				DepotData.Vehicle vehicle = (DepotData.Vehicle)m_object;
				visible = vehicle.m_hudVisible;
			}
			if (visible != m_visibleButton.isChecked)
			{
				m_refreshing = true;
				m_visibleButton.ForceChecked(visible);
				m_refreshing = false;
			}
		}
		if (m_activeButton.gameObject.active)
		{
			LineData lineData = m_object as LineData;
			if (lineData != null)
			{
				bool active = lineData.m_active;
				if (active != m_activeButton.isChecked)
				{
					// While m_ignoreActive is set, a mismatch is left alone; the flag clears on
					// the first frame where the line and the checkbox agree.
					if (!m_ignoreActive)
					{
						m_refreshing = true;
						m_activeButton.ForceChecked(active);
						m_refreshing = false;
					}
				}
				else
				{
					m_ignoreActive = false;
				}
			}
		}
		// The link tooltip follows whatever object m_infoLabel reports under the pointer.
		m_linkTooltip.SetObject(m_infoLabel.m_hoverObject);
		DepotData.Vehicle selectedVehicle = m_object as DepotData.Vehicle;
		// A vehicle with cars and no line vehicle closes the panel.
		if (selectedVehicle != null && selectedVehicle.m_cars != null && selectedVehicle.m_cars.Length != 0 && selectedVehicle.m_lineVehicle == null)
		{
			UnityEngine.Object.Destroy(base.gameObject);
		}
	}

	/// <summary>
	/// Bringing the panel forward makes its object InfoTool's selection again.
	/// </summary>
	public override void BringToFront(bool flash)
	{
		base.BringToFront(flash);
		if (m_infoTool != null && m_infoTool.SelectedObject != m_object)
		{
			m_infoTool.SelectedObject = m_object;
		}
	}

	/// <summary>
	/// Hands control back to InfoTool if this line was being edited, removes this object's entry
	/// from InfoTool's m_selectionPanels, and drops the cached array references. The cast makes the
	/// null test use Unity's overloaded equality, which also treats a destroyed InfoTool as null.
	/// </summary>
	protected override void OnDestroy()
	{
		if (m_toolsController != null && m_toolsController.currentTool == m_lineTool && m_lineTool.m_currentLine == m_object)
		{
			m_toolsController.currentTool = m_infoTool;
		}
		if (m_object != null)
		{
			if ((UnityEngine.Object)m_infoTool != null)
			{
				m_infoTool.m_selectionPanels.Remove(m_object);
			}
			m_object = null;
		}
		m_lastVehicles = null;
		m_lastVehicles2 = null;
		m_lastStops = null;
		base.OnDestroy();
	}

	/// <summary>
	/// Switches the page only for real clicks, not for checkbox changes made during a refresh.
	/// </summary>
	private void OnPageClick(string page)
	{
		if (!m_refreshing)
		{
			m_page = page;
			Refresh();
		}
	}

	/// <summary>
	/// Opens the name dialog with an option string of comma-separated key=value pairs. Commas
	/// inside names and histories become '&lt;', so they cannot split an option. The dialog reports
	/// back through OnNameOK, and the four branches differ only in which object type they read.
	/// </summary>
	private void OnEditClick(bool activate)
	{
		if (!m_refreshing && activate)
		{
			if (m_object is LineData)
			{
				LineData lineData = (LineData)m_object;
				m_inputDialog = m_inputDialogPrefab.CreateInstance(base.gameObject, "ok=OnNameOK,allow-empty,title-parameter=" + lineData.GetName().Replace(',', '<') + ",title=editnamepattern,max-length=16,number=" + lineData.m_number + ",input=" + ((lineData.m_name == null) ? string.Empty : lineData.m_name.Replace(',', '<')) + ",numbers=" + m_infoTool.GetNumberHistory() + ",history=" + m_infoTool.GetNameHistory().Replace(',', '<'));
			}
			else if (m_object is DepotData)
			{
				DepotData depotData = (DepotData)m_object;
				m_inputDialog = m_inputDialogPrefab.CreateInstance(base.gameObject, "ok=OnNameOK,allow-empty,title-parameter=" + depotData.GetName().Replace(',', '<') + ",title=editnamepattern,max-length=16,number=" + depotData.m_number + ",input=" + ((depotData.m_name == null) ? string.Empty : depotData.m_name.Replace(',', '<')) + ",numbers=" + m_infoTool.GetNumberHistory() + ",history=" + m_infoTool.GetNameHistory().Replace(',', '<'));
			}
			else if (m_object is DepotData.Vehicle)
			{
				DepotData.Vehicle vehicle = (DepotData.Vehicle)m_object;
				m_inputDialog = m_inputDialogPrefab.CreateInstance(base.gameObject, "ok=OnNameOK,allow-empty,title-parameter=" + vehicle.GetName().Replace(',', '<') + ",title=editnamepattern,max-length=16,number=" + vehicle.m_number + ",input=" + ((vehicle.m_name == null) ? string.Empty : vehicle.m_name.Replace(',', '<')) + ",numbers=" + m_infoTool.GetNumberHistory() + ",history=" + m_infoTool.GetNameHistory().Replace(',', '<'));
			}
			else if (m_object is StopData)
			{
				StopData stopData = (StopData)m_object;
				m_inputDialog = m_inputDialogPrefab.CreateInstance(base.gameObject, "ok=OnNameOK,allow-empty,title-parameter=" + stopData.GetName().Replace(',', '<') + ",title=editnamepattern,max-length=16,number=" + stopData.m_number + ",input=" + ((stopData.m_name == null) ? string.Empty : stopData.m_name.Replace(',', '<')) + ",numbers=" + m_infoTool.GetNumberHistory() + ",history=" + m_infoTool.GetNameHistory().Replace(',', '<'));
			}
		}
	}

	/// <summary>
	/// Opening builds the list of the player company's other depots whose type matches the
	/// vehicle's, fills the dropdown options and m_targetDepots in the same order, then calls
	/// OnDownPress. Closing calls OnDownPress only if the list exists, and forgets the targets.
	/// </summary>
	private void OnChangeDepotClick(bool activate)
	{
		if (m_refreshing)
		{
			return;
		}
		if (m_depotDropdown == null)
		{
			m_depotDropdown = m_depotButton.GetComponent<DropdownBox>();
		}
		if (activate)
		{
			if (m_depotDropdown.m_listObject == null)
			{
				DepotData.Vehicle vehicle = m_object as DepotData.Vehicle;
				if (vehicle != null)
				{
					DepotData[] depots = null;
					m_gameState.m_transportManager.ListDepots(ref depots, m_player.m_playerData.m_companyData);
					int depotCount = 0;
					// First pass only counts matches so that both arrays can be sized.
					foreach (DepotData depotData in depots)
					{
						if (((DepotObject)(object)depotData.m_prefabObject).m_type == vehicle.m_prefab.m_type && depotData != vehicle.m_depot)
						{
							depotCount++;
						}
					}
					string[] options = new string[depotCount];
					m_targetDepots = new DepotData[depotCount];
					depotCount = 0;
					foreach (DepotData depotData in depots)
					{
						if (((DepotObject)(object)depotData.m_prefabObject).m_type == vehicle.m_prefab.m_type && depotData != vehicle.m_depot)
						{
							if (depotCount < options.Length)
							{
								options[depotCount] = depotData.GetName();
								m_targetDepots[depotCount] = depotData;
							}
							depotCount++;
						}
					}
					// If the second pass counts a different number than the first, the dropdown
					// gets no options and no targets.
					if (depotCount != options.Length)
					{
						options = new string[0];
						m_targetDepots = null;
					}
					m_depotDropdown.m_options = options;
				}
				else
				{
					m_depotDropdown.m_options = new string[0];
					m_targetDepots = null;
				}
				m_depotDropdown.OnDownPress();
			}
		}
		else
		{
			if (m_depotDropdown.m_listObject != null)
			{
				m_depotDropdown.OnDownPress();
			}
			m_targetDepots = null;
		}
	}

	/// <summary>
	/// index is the chosen dropdown entry; out-of-range indexes, or a missing target list, are
	/// ignored. It queues a SetVehicleAction from the current depot to the chosen one, passing -1
	/// as the index together with the vehicle's id and number.
	/// </summary>
	private void OnDepotChange(int index)
	{
		DepotData.Vehicle vehicle = m_object as DepotData.Vehicle;
		if (vehicle != null && m_targetDepots != null && index >= 0 && index < m_targetDepots.Length)
		{
			DepotData targetDepot = m_targetDepots[index];
			m_gameState.m_actionManager.AddAction(new SetVehicleAction(vehicle.m_depot, targetDepot, -1, vehicle.m_id, vehicle.m_number, null, m_player));
		}
	}

	/// <summary>
	/// The dialog result may be "number|name", so "12|Central" gives number 12 and name Central.
	/// Without a '|', number stays 1 and the whole text is the name. An unparsable number becomes
	/// 0, because int.TryParse writes 0 on failure.
	/// </summary>
	private void OnNameOK(string name)
	{
		int number = 1;
		string[] parts = Utilities.StringSplit(name, '|');
		if (parts.Length >= 2)
		{
			int.TryParse(parts[0], out number);
			name = parts[1];
		}
		// Only a number not already taken, as CheckNumber decides, is accepted. The number and any
		// non-empty name go into InfoTool's histories before the rename is queued.
		if (CheckNumber(number))
		{
			InfoTool infoTool = m_toolsController.GetComponent<InfoTool>();
			infoTool.AddToNumberHistory(number);
			if (name != string.Empty)
			{
				infoTool.AddToNameHistory(name);
			}
			if (m_object is LineData)
			{
				m_gameState.m_actionManager.AddAction(new SetNameAction((LineData)m_object, -1, number, name, m_player));
			}
			else if (m_object is DepotData)
			{
				m_gameState.m_actionManager.AddAction(new SetNameAction((DepotData)m_object, -1, number, name, m_player));
			}
			else if (m_object is StopData)
			{
				m_gameState.m_actionManager.AddAction(new SetNameAction((StopData)m_object, -1, number, name, m_player));
			}
			else if (m_object is DepotData.Vehicle)
			{
				DepotData.Vehicle vehicle = (DepotData.Vehicle)m_object;
				// Vehicles are renamed through their depot using the vehicle id; other object
				// types pass -1.
				m_gameState.m_actionManager.AddAction(new SetNameAction(vehicle.m_depot, vehicle.m_id, number, name, m_player));
			}
			if (m_infoTool.m_lineBar.gameObject.active)
			{
				m_infoTool.m_lineBar.Refresh();
			}
		}
		else
		{
			// On a clash, the input dialog is told to cancel its OK and an error dialog opens.
			if (m_inputDialog != null)
			{
				((InputDialog)(object)m_inputDialog).m_cancelOK = true;
			}
			m_errorDialogPrefab.CreateInstance(base.gameObject, "text=numberalreadyused");
		}
	}

	/// <summary>
	/// Returns false if another object of the player's company already uses number. That means
	/// lines of the same type, depots of the same vehicle type, stops for which SupportsType holds,
	/// or vehicles without cars in depots of the same vehicle type. Vehicles with cars never clash,
	/// and other object types always pass.
	/// </summary>
	private bool CheckNumber(int number)
	{
		if (m_object is LineData)
		{
			LineData lineData = (LineData)m_object;
			LineData[] lines = null;
			m_gameState.m_transportManager.ListLines(ref lines, m_player.m_playerData.m_companyData);
			foreach (LineData otherLine in lines)
			{
				if (otherLine != lineData && otherLine.m_number == number && otherLine.m_type == lineData.m_type)
				{
					return false;
				}
			}
		}
		else if (m_object is DepotData)
		{
			DepotData depotData = (DepotData)m_object;
			VehicleTypeObject type = ((DepotObject)(object)depotData.m_prefabObject).m_type;
			DepotData[] depots = null;
			m_gameState.m_transportManager.ListDepots(ref depots, m_player.m_playerData.m_companyData);
			foreach (DepotData otherDepot in depots)
			{
				if (otherDepot != depotData && otherDepot.m_number == number && ((DepotObject)(object)otherDepot.m_prefabObject).m_type == type)
				{
					return false;
				}
			}
		}
		else if (m_object is StopData)
		{
			StopData stopData = (StopData)m_object;
			StopData[] stops = null;
			m_gameState.m_transportManager.ListStops(ref stops, m_player.m_playerData.m_companyData);
			foreach (StopData otherStop in stops)
			{
				if (otherStop != stopData && otherStop.m_number == number && otherStop.SupportsType(stopData))
				{
					return false;
				}
			}
		}
		else if (m_object is DepotData.Vehicle)
		{
			DepotData.Vehicle vehicle = (DepotData.Vehicle)m_object;
			VehicleTypeObject type = vehicle.m_prefab.m_type;
			DepotData[] depots = null;
			m_gameState.m_transportManager.ListDepots(ref depots, m_player.m_playerData.m_companyData);
			foreach (DepotData depot in depots)
			{
				if (((DepotObject)(object)depot.m_prefabObject).m_type != type)
				{
					continue;
				}
				DepotData.Vehicle[] vehicles = depot.m_vehicles;
				if (vehicles == null)
				{
					continue;
				}
				foreach (DepotData.Vehicle otherVehicle in vehicles)
				{
					if (otherVehicle != vehicle && otherVehicle.m_number == number && (otherVehicle.m_cars == null || otherVehicle.m_cars.Length == 0))
					{
						return false;
					}
				}
			}
		}
		return true;
	}

	/// <summary>
	/// Checking centres the camera on the object and unchecking clears the centring. The camera
	/// controller is looked up again here rather than taken from m_cameraController.
	/// </summary>
	private void OnCenterClick(bool activate)
	{
		if (!m_refreshing)
		{
			CameraController cameraController = GameObject.FindGameObjectWithTag("MainCamera").GetComponent<CameraController>();
			if (activate)
			{
				cameraController.CenterOnObject(m_object);
			}
			else
			{
				cameraController.CenterOnObject(null);
			}
		}
	}

	/// <summary>
	/// Opens the vehicle shop only if none is open and the depot has a nonzero m_objectID.
	/// </summary>
	private void OnBuyClick(bool activate)
	{
		if (!m_refreshing)
		{
			DepotData depotData = m_object as DepotData;
			if (activate && m_vehicleShopDialog == null && depotData != null && depotData.m_objectID != 0)
			{
				m_vehicleShopDialog = m_vehicleShopDialogPrefab.CreateInstance(depotData, null);
			}
		}
	}

	/// <summary>
	/// Activating hands both the live line and m_tempLine to LineTool, makes it the current tool,
	/// and forces the stops tab checked when another page is open. Deactivating returns to
	/// InfoTool.
	/// </summary>
	private void OnAddClick(bool activate)
	{
		if (m_refreshing)
		{
			return;
		}
		if (activate)
		{
			LineData lineData = m_object as LineData;
			if (lineData != null && lineData.m_objectID != 0)
			{
				m_lineTool.SetLines(lineData, m_tempLine);
				m_toolsController.currentTool = m_lineTool;
				if (m_page != "stops")
				{
					m_stopsButton.ForceChecked(true);
				}
			}
		}
		else
		{
			m_toolsController.currentTool = m_infoTool;
		}
	}

	/// <summary>
	/// Asks for confirmation before deleting a line or selling a vehicle, and only if no confirm
	/// dialog is open; the dialog calls back OnDeleteLine or OnSellVehicle. The sell text carries
	/// the price from CalculateSellingPrice, with commas replaced by '&lt;'.
	/// </summary>
	private void OnDeleteClick(bool activate)
	{
		if (m_refreshing || !activate || m_confirmDialog != null)
		{
			return;
		}
		LineData lineData = m_object as LineData;
		DepotData.Vehicle vehicle = m_object as DepotData.Vehicle;
		if (lineData != null && lineData.m_objectID != 0)
		{
			m_confirmDialog = m_confirmDialogPrefab.CreateInstance(base.gameObject, "ok=OnDeleteLine,text=deleteline");
		}
		else if (vehicle != null)
		{
			long sellingPrice = vehicle.m_depot.CalculateSellingPrice(vehicle.m_depot.GetVehicleIndex(vehicle.m_id));
			m_confirmDialog = m_confirmDialogPrefab.CreateInstance(base.gameObject, "ok=OnSellVehicle,text=sellvehicle,parameter=" + Locale.FormatMoneyLong(sellingPrice).Replace(',', '<'));
		}
	}

	/// <summary>
	/// Queues removal of the line, plays the delete sound and closes the panel; OnDestroy then
	/// releases LineTool and InfoTool state.
	/// </summary>
	private void OnDeleteLine()
	{
		LineData lineData = m_object as LineData;
		if (lineData != null && lineData.m_objectID != 0)
		{
			m_gameState.m_actionManager.AddAction(new RemoveObjectAction(lineData, m_player));
			m_gameState.m_localPlayer.PlayFeedbackSound(m_deleteSound);
			UnityEngine.Object.Destroy(base.gameObject);
		}
	}

	/// <summary>
	/// Queues a SetVehicleAction with no target depot and the vehicle's current index, then closes
	/// the panel as OnDeleteLine does.
	/// </summary>
	private void OnSellVehicle()
	{
		DepotData.Vehicle vehicle = m_object as DepotData.Vehicle;
		if (vehicle != null)
		{
			int vehicleIndex = vehicle.m_depot.GetVehicleIndex(vehicle.m_id);
			m_gameState.m_actionManager.AddAction(new SetVehicleAction(vehicle.m_depot, null, vehicleIndex, vehicle.m_id, vehicle.m_number, null, m_player));
			m_gameState.m_localPlayer.PlayFeedbackSound(m_deleteSound);
			UnityEngine.Object.Destroy(base.gameObject);
		}
	}

	/// <summary>
	/// Opens the timetable dialog on m_tempLine, at most once, for a line with a nonzero
	/// m_objectID.
	/// </summary>
	private void OnTimetableClick(bool activate)
	{
		if (!m_refreshing)
		{
			LineData lineData = m_object as LineData;
			if (activate && m_timetableDialog == null && lineData != null && lineData.m_objectID != 0)
			{
				m_timetableDialog = m_timetableDialogPrefab.CreateInstance(this, m_tempLine);
			}
		}
	}

	/// <summary>
	/// Queues the temp line's timetables as a SetTimeTableAction; this is the only place these
	/// edits reach the live line.
	/// </summary>
	private void OnTimetableModified()
	{
		LineData lineData = m_object as LineData;
		if (lineData != null)
		{
			m_gameState.m_actionManager.AddAction(new SetTimeTableAction(lineData, m_tempLine.m_timeTables, m_player));
		}
	}

	/// <summary>
	/// Queues the new active state and sets m_ignoreActive so that Update does not undo the
	/// checkbox first.
	/// </summary>
	private void OnActivatePress(bool ispressed)
	{
		if (m_refreshing)
		{
			return;
		}
		LineData lineData = m_object as LineData;
		if (lineData != null)
		{
			m_ignoreActive = true;
			m_gameState.m_actionManager.AddAction(new SetActiveAction(lineData, ispressed, m_player));
		}
	}

	/// <summary>
	/// Applies the checkbox to the object. For a line, hiding it while LineTool edits it first ends
	/// the edit. The line's map object is then created and meshed when shown, or destroyed when
	/// hidden, and only for a nonzero m_objectID. Depots and stops set their map object's flag and
	/// redraw the minimap; vehicles set their own flag.
	/// </summary>
	private void OnVisiblePress(bool ispressed)
	{
		if (m_refreshing)
		{
			return;
		}
		LineData lineData = m_object as LineData;
		DepotData depotData = m_object as DepotData;
		StopData stopData = m_object as StopData;
		DepotData.Vehicle vehicle = m_object as DepotData.Vehicle;
		if (lineData != null)
		{
			bool editing = m_toolsController.currentTool == m_lineTool && m_lineTool.m_currentLine == lineData;
			if (editing && !ispressed)
			{
				m_toolsController.currentTool = m_infoTool;
				editing = false;
			}
			if (!editing && ispressed != lineData.m_visible)
			{
				lineData.SetVisible(ispressed);
				if (ispressed)
				{
					if (lineData.m_mapObject == null && lineData.m_objectID != 0)
					{
						lineData.CreateMapObject(true);
						// A failure in GenerateMesh is logged, and FinalizeMesh still runs.
						try
						{
							lineData.GenerateMesh();
						}
						catch (Exception ex)
						{
							AllaNia.Error(LogLevel.Core, ex.Message + "\n" + ex.StackTrace);
						}
						lineData.FinalizeMesh();
					}
				}
				else if (lineData.m_mapObject != null && lineData.m_objectID != 0)
				{
					lineData.DestroyMapObject();
				}
			}
		}
		else if (depotData != null)
		{
			if (depotData.m_mapObject != null)
			{
				((DepotObject)(object)depotData.m_mapObject).m_hudVisible = ispressed;
				depotData.UpdateMinimap(m_gameState.m_minimapRenderer, false);
			}
		}
		else if (stopData != null)
		{
			if (stopData.m_mapObject != null)
			{
				((StopObject)(object)stopData.m_mapObject).m_hudVisible = ispressed;
				stopData.UpdateMinimap(m_gameState.m_minimapRenderer, false);
			}
		}
		else if (vehicle != null)
		{
			vehicle.m_hudVisible = ispressed;
		}
	}

	/// <summary>
	/// Cost of one path segment in road length units. Expressway segments count half their length
	/// and get no junction cost. Other roads add their full length plus a cost for the junction
	/// they lead into, picked by direction: 10240 for two or fewer roads, otherwise road count
	/// times 35 with traffic lights or 20 without, shifted left by 10. Example: four roads with
	/// lights add (4*35)&lt;&lt;10 = 143360.
	/// </summary>
	private int GetRoadLength(RoadPathSegment[] path, int index)
	{
		int length = 0;
		RoadPathSegment roadPathSegment = path[index];
		if (roadPathSegment.m_road != null)
		{
			if (roadPathSegment.m_road.m_type.m_expressWay)
			{
				length += roadPathSegment.m_road.m_length >> 1;
			}
			else
			{
				length += roadPathSegment.m_road.m_length;
				// The last segment of a path gets no junction cost, and callers leave out the
				// final segment altogether.
				if (index + 1 < path.Length)
				{
					JunctionData junctionData;
					if ((path[index].TypeMask & RoadPathSegment.Forward) != 0)
					{
						junctionData = roadPathSegment.m_road.m_endJunction;
					}
					else
					{
						junctionData = roadPathSegment.m_road.m_startJunction;
					}
					if (junctionData != null && junctionData.m_roads != null)
					{
						if (junctionData.m_roads.Length <= 2)
						{
							length += 10240;
						}
						else if (junctionData.m_trafficLights != 0)
						{
							length += junctionData.m_roads.Length * 35 << 10;
						}
						else
						{
							length += junctionData.m_roads.Length * 20 << 10;
						}
					}
				}
			}
		}
		return length;
	}

	/// <summary>
	/// Estimates the travel time around m_tempLine and stores it, with the line length, on the live
	/// line. The first pass measures from stop 0 to the first later stop where a vehicle halts,
	/// including one halt. The second pass adds up the whole loop and gives each stop row its time
	/// relative to that first halt. Each leg uses road segments when a path exists, otherwise
	/// straight distance to the next stop, wrapping to stop 0 after the last.
	/// </summary>
	private void CalculateDuration()
	{
		// Paths are ticked before being read so that the dirty flags checked below are current.
		m_tempLine.TickPaths(false);
		long firstStopDuration = 0L;
		if (m_tempLine.m_stops != null && m_tempLine.m_stops.Length >= 2)
		{
			for (int i = 0; i < m_tempLine.m_stops.Length; i++)
			{
				if (i != 0 && m_tempLine.m_stops[i].m_stop.CanStopHere())
				{
					firstStopDuration += m_tempLine.m_type.CalculateDuration(0, 1, m_gameState.m_frameTimeSpan);
					break;
				}
				// A dirty path ends the calculation and leaves the previous results in place,
				// except on the last stop of an incomplete line.
				if (m_tempLine.m_stops[i].m_pathDirty && (i < m_tempLine.m_stops.Length - 1 || m_tempLine.m_complete))
				{
					return;
				}
				RoadPathSegment[] path = m_tempLine.m_stops[i].m_path;
				if (path != null)
				{
					int pathLength = 0;
					for (int j = 0; j < path.Length - 1; j++)
					{
						pathLength += GetRoadLength(path, j);
					}
					// Adds the difference between the two stops' GetQuickPosition values, then
					// clamps the leg at 0.
					pathLength += m_tempLine.m_stops[(i + 1) % m_tempLine.m_stops.Length].m_stop.GetQuickPosition() - m_tempLine.m_stops[i].m_stop.GetQuickPosition();
					pathLength = Mathf.Max(0, pathLength);
					firstStopDuration += m_tempLine.m_type.CalculateDuration(pathLength, 0, m_gameState.m_frameTimeSpan);
				}
				else
				{
					FixedVector3D stopPosition = m_tempLine.m_stops[i].m_stop.m_position;
					FixedVector3D nextStopPosition = m_tempLine.m_stops[(i + 1) % m_tempLine.m_stops.Length].m_stop.m_position;
					firstStopDuration += m_tempLine.m_type.CalculateDuration(FixedMath.VectorLength3D(nextStopPosition - stopPosition), 0, m_gameState.m_frameTimeSpan);
				}
			}
		}
		// Second pass: totalDuration is the running time from stop 0 and lineLength the total line
		// length in road units.
		long totalDuration = 0L;
		int lineLength = 0;
		if (m_tempLine.m_stops != null && m_tempLine.m_stops.Length >= 2)
		{
			for (int k = 0; k < m_tempLine.m_stops.Length; k++)
			{
				if (k != 0 && m_tempLine.m_stops[k].m_stop.CanStopHere())
				{
					totalDuration += m_tempLine.m_type.CalculateDuration(0, 1, m_gameState.m_frameTimeSpan);
				}
				if (m_page == "stops")
				{
					SelectionPanelItem item = m_itemGrid.m_controls[k].GetComponent<SelectionPanelItem>();
					// Rounds up to a multiple of 3000000000, so a difference of 4000000000 becomes
					// 6000000000. Halting stops after stop 0 show 0 instead of a negative time.
					long duration = (totalDuration - firstStopDuration + 3000000000L - 1) / 3000000000L * 3000000000L;
					if (k != 0 && duration < 0 && m_tempLine.m_stops[k].m_stop.CanStopHere())
					{
						duration = 0L;
					}
					item.m_duration = duration;
				}
				if (m_tempLine.m_stops[k].m_pathDirty && (k < m_tempLine.m_stops.Length - 1 || m_tempLine.m_complete))
				{
					return;
				}
				RoadPathSegment[] path = m_tempLine.m_stops[k].m_path;
				if (path != null)
				{
					int pathLength = 0;
					for (int l = 0; l < path.Length - 1; l++)
					{
						pathLength += GetRoadLength(path, l);
					}
					pathLength += m_tempLine.m_stops[(k + 1) % m_tempLine.m_stops.Length].m_stop.GetQuickPosition() - m_tempLine.m_stops[k].m_stop.GetQuickPosition();
					pathLength = Mathf.Max(0, pathLength);
					lineLength += pathLength;
					totalDuration += m_tempLine.m_type.CalculateDuration(pathLength, 0, m_gameState.m_frameTimeSpan);
				}
				else
				{
					FixedVector3D stopPosition = m_tempLine.m_stops[k].m_stop.m_position;
					FixedVector3D nextStopPosition = m_tempLine.m_stops[(k + 1) % m_tempLine.m_stops.Length].m_stop.m_position;
					int length = FixedMath.VectorLength3D(nextStopPosition - stopPosition);
					lineLength += length;
					totalDuration += m_tempLine.m_type.CalculateDuration(length, 0, m_gameState.m_frameTimeSpan);
				}
			}
		}
		// Loop time is rounded up the same way and never goes below 6000000000; for example
		// 7000000000 becomes 9000000000.
		totalDuration = (totalDuration + 3000000000L - 1) / 3000000000L * 3000000000L;
		if (totalDuration < 6000000000L)
		{
			totalDuration = 6000000000L;
		}
		if (m_tempLine.m_complete && m_page == "stops")
		{
			// The closing row shows the loop time minus m_departureOffset, rounded up.
			long returnDuration = (totalDuration - m_tempLine.m_departureOffset + 3000000000L - 1) / 3000000000L * 3000000000L;
			SelectionPanelItem item = m_itemGrid.m_controls[m_tempLine.m_stops.Length].GetComponent<SelectionPanelItem>();
			item.m_duration = returnDuration;
		}
		LineData lineData = m_object as LineData;
		lineData.m_estimatedDuration = totalDuration;
		// Statistics change only when the length changed and the line is complete. This happens
		// under StatManager's lock, and both the overall entry and this line type's entry receive
		// the new length.
		if (lineData.m_lineLength != lineLength)
		{
			lineData.m_lineLength = lineLength;
			if (m_tempLine.m_complete)
			{
				StatManager.Lock();
				try
				{
					StatManager.Array lengthStats = StatManager.Get<StatManager.Array>("last-line-length");
					lengthStats.Get<StatManager.Long>(string.Empty).Modify(true, lineLength);
					lengthStats.Get<StatManager.Long>(m_tempLine.m_type.m_id).Modify(true, lineLength);
				}
				finally
				{
					StatManager.Unlock();
				}
			}
		}
	}

	/// <summary>
	/// Counts how many vehicles run at the same time, given the timetables and m_estimatedDuration.
	/// Time is split into 2016 slots, 288 for each of the 7 bit indexes of m_activeDays, each slot
	/// 3000000000 long. Every departure marks the slots its trip covers; the peak becomes
	/// m_vehiclesNeededTop and the mean, scaled by 1024, becomes m_vehiclesNeededAvg.
	/// </summary>
	private void CalculateNeededVehicles()
	{
		LineData lineData = m_object as LineData;
		if (m_tempLine.m_timeTables == null || lineData.m_estimatedDuration == 0)
		{
			return;
		}
		lineData.m_vehiclesNeededTop = 0;
		lineData.m_vehiclesNeededAvg = 0;
		if (m_timeBuffer == null)
		{
			m_timeBuffer = new int[2016];
		}
		for (int i = 0; i < 7; i++)
		{
			for (int j = 0; j < m_tempLine.m_timeTables.Length; j++)
			{
				if ((m_tempLine.m_timeTables[j].m_activeDays & (1 << i)) == 0)
				{
					continue;
				}
				LineData.TimeTableRow[] rows = m_tempLine.m_timeTables[j].m_rows;
				if (rows == null)
				{
					continue;
				}
				int rowCount = rows.Length;
				for (int k = 0; k < rowCount; k++)
				{
					// Example: i = 1 and departure 6000000000 give start slot 288 + 2 = 290. With
					// a duration of 9000000000 the end slot is 288 + 5 = 293, so slots 290 to 292
					// each gain one vehicle.
					int startSlot = (i * 288 + (int)(rows[k].m_departure / 3000000000L)) % 2016;
					int endSlot = (i * 288 + (int)((rows[k].m_departure + lineData.m_estimatedDuration) / 3000000000L)) % 2016;
					for (int l = startSlot; l < endSlot; l++)
					{
						m_timeBuffer[l]++;
					}
				}
			}
		}
		int slotTotal = 0;
		for (int m = 0; m < 2016; m++)
		{
			int slotVehicles = m_timeBuffer[m];
			lineData.m_vehiclesNeededTop = Mathf.Max(lineData.m_vehiclesNeededTop, slotVehicles);
			slotTotal += slotVehicles;
			// Zeroing each slot while reading it leaves the buffer ready for the next call.
			m_timeBuffer[m] = 0;
		}
		// Fixed point with 10 fraction bits: a total of 4032 slot-vehicles gives (4032 << 10) /
		// 2016 = 2048, which is 2.0.
		lineData.m_vehiclesNeededAvg = (slotTotal << 10) / 2016;
	}

	/// <summary>
	/// Opens the help panel with the given area key.
	/// </summary>
	private void OnHelp(string area)
	{
		m_helpPanel.CreateInstance("info=" + area);
	}

	/// <summary>
	/// Fills the link tooltip with InfoTool's description of the hovered object at detail level 1.
	/// </summary>
	private void OnLinkTooltipObject(object o)
	{
		if (m_linkTooltip != null)
		{
			object relationObject = null;
			int rID = -1;
			m_linkTooltip.m_tooltipText = m_infoTool.FormatObjectInfo(o, 1, Tooltip.m_iconMaterial, ref relationObject, ref rID, null);
		}
	}

	/// <summary>
	/// Clears the link tooltip text when nothing is hovered.
	/// </summary>
	private void OnLinkTooltip()
	{
		if (m_linkTooltip != null)
		{
			m_linkTooltip.m_tooltipText = null;
		}
	}

	/// <summary>
	/// Closing destroys the panel, and OnDestroy then releases the tool and selection state.
	/// </summary>
	private void OnClose()
	{
		UnityEngine.Object.Destroy(base.gameObject);
	}

	/// <summary>
	/// Cancelling closes the panel in the same way as OnClose.
	/// </summary>
	private void OnCancel()
	{
		UnityEngine.Object.Destroy(base.gameObject);
	}
}
