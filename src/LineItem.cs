/*
 * Drives one row of a transport list. The row stands for the first non-null of a line, depot, stop
 * or vehicle; when all four are null it becomes a "buy vehicle" or "create line" row, chosen by
 * the line bar's current page. Awake caches the scene controllers found by tag. Refresh fills the
 * title and the visibility checkbox. Update recolours the title every frame by the object's status
 * and keeps the checkbox in step. OnVisiblePress and OnButtonPress handle the checkbox and the row
 * button.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public class LineItem : MonoBehaviour
{
	/// <summary>
	/// Type that new lines take and that new-line numbering filters on; depots are also matched
	/// against it before the vehicle shop opens.
	/// </summary>
	public VehicleTypeObject m_vehicleType;

	[NonSerialized] private GameState m_gameState;

	[NonSerialized] private PlayerBase m_player;

	[NonSerialized] private ToolsController m_toolsController;

	[NonSerialized] private InfoTool m_infoTool;

	/// <summary>
	/// Every method tests m_line, m_depot, m_stop and m_vehicle in this order and acts on the first
	/// non-null one, so only one of them counts for a row.
	/// </summary>
	[NonSerialized] public LineData m_line;

	[NonSerialized] public DepotData m_depot;

	[NonSerialized] public StopData m_stop;

	[NonSerialized] public DepotData.Vehicle m_vehicle;

	public UILabel m_titleLabel;

	public Checkbox m_visibleCheck;

	public LineArea m_lineArea;

	public UIButtonColor m_colorEffect;

	public VehicleShopDialog m_vehicleShopDialogPrefab;

	public ErrorDialog m_errorDialog;

	private void Awake()
	{
		// Each lookup expects a tagged object carrying the component.
		m_gameState = GameObject.FindGameObjectWithTag("GameState").GetComponent<GameState>();
		m_player = GameObject.FindGameObjectWithTag("Player").GetComponent<PlayerBase>();
		m_toolsController = GameObject.FindGameObjectWithTag("PlayerTools").GetComponent<ToolsController>();
		m_infoTool = m_toolsController.GetComponent<InfoTool>();
	}

	public void Refresh()
	{
		// Refresh may run before Awake has been called on this row, so the cached references are
		// filled here first.
		if (m_gameState == null)
		{
			Awake();
		}
		if (m_line != null)
		{
			if (m_line.m_name != null)
			{
				m_titleLabel.text = string.Format(Locale.Get("GUI_LINE_PATTERN_NAME"), m_line.m_number, m_line.m_name);
			}
			else
			{
				m_titleLabel.text = string.Format(Locale.Get("GUI_LINE_PATTERN"), m_line.m_number);
			}
			m_visibleCheck.gameObject.SetActiveRecursively(true);
			// A line the LineTool is currently editing counts as visible, so its box stays checked
			// even while m_visible is false.
			bool flag = m_toolsController.currentTool is LineTool && ((LineTool)m_toolsController.currentTool).m_currentLine == m_line;
			m_visibleCheck.ForceChecked(m_line.m_visible || flag);
		}
		else if (m_depot != null)
		{
			if (m_depot.m_name != null)
			{
				m_titleLabel.text = string.Format(Locale.Get("GUI_DEPOT_PATTERN_NAME"), m_depot.m_number, m_depot.m_name);
			}
			else
			{
				m_titleLabel.text = string.Format(Locale.Get("GUI_DEPOT_PATTERN"), m_depot.m_number);
			}
			m_visibleCheck.gameObject.SetActiveRecursively(true);
			// Depot and stop visibility is the map object's HUD flag; with no map object the box
			// shows unchecked.
			m_visibleCheck.ForceChecked(m_depot.m_mapObject != null && ((DepotObject)m_depot.m_mapObject).m_hudVisible);
		}
		else if (m_stop != null)
		{
			if (m_stop.m_name != null)
			{
				m_titleLabel.text = string.Format(Locale.Get(m_stop.m_prefabObject.m_waypoint ? "GUI_WAYPOINT_PATTERN_NAME" : "GUI_STOP_PATTERN_NAME"), m_stop.m_number, m_stop.m_name);
			}
			else
			{
				m_titleLabel.text = string.Format(Locale.Get(m_stop.m_prefabObject.m_waypoint ? "GUI_WAYPOINT_PATTERN" : "GUI_STOP_PATTERN"), m_stop.m_number);
			}
			m_visibleCheck.gameObject.SetActiveRecursively(true);
			m_visibleCheck.ForceChecked(m_stop.m_mapObject != null && ((StopObject)m_stop.m_mapObject).m_hudVisible);
		}
		else if (m_vehicle != null)
		{
			m_titleLabel.text = m_vehicle.GetName();
			m_visibleCheck.gameObject.SetActiveRecursively(true);
			m_visibleCheck.ForceChecked(m_vehicle.m_hudVisible);
		}
		else if (m_lineArea.m_lineBar.m_page == "vehicles")
		{
			m_titleLabel.text = Locale.Get("GUI_VEHICLE_BUY_NEW");
			m_visibleCheck.gameObject.SetActiveRecursively(false);
		}
		else
		{
			m_titleLabel.text = Locale.Get("GUI_LINE_CREATE_NEW");
			m_visibleCheck.gameObject.SetActiveRecursively(false);
		}
	}

	private void OnVisiblePress(bool ispressed)
	{
		if (m_line != null)
		{
			bool flag = m_toolsController.currentTool is LineTool && ((LineTool)m_toolsController.currentTool).m_currentLine == m_line;
			// Unticking the line the LineTool is editing first switches back to the InfoTool and
			// then goes on to hide the line.
			if (flag && !ispressed)
			{
				m_toolsController.currentTool = m_toolsController.GetComponent<InfoTool>();
				flag = false;
			}
			// Ticking while the line is still being edited, or pressing into the state the line
			// already has, changes nothing.
			if (flag || ispressed == m_line.m_visible)
			{
				return;
			}
			m_line.SetVisible(ispressed);
			if (ispressed)
			{
				// A map object is built only when the line has none and a nonzero object ID;
				// otherwise showing the line only sets its flag.
				if (m_line.m_mapObject != null || m_line.m_objectID == 0)
				{
					return;
				}
                m_line.CreateMapObject(true);
				// A mesh failure is logged rather than thrown, and FinalizeMesh still runs
				// afterwards.
				try
				{
					m_line.GenerateMesh();
				}
				catch (Exception exception)
				{
					AllaNia.Error(LogLevel.Core, exception.Message + "\n" + exception.StackTrace);
				}
				m_line.FinalizeMesh();
			}
			else if (m_line.m_mapObject != null && m_line.m_objectID != 0)
			{
				m_line.DestroyMapObject();
			}
		}
		else if (m_depot != null)
		{
			if (m_depot.m_mapObject != null)
			{
				((DepotObject)m_depot.m_mapObject).m_hudVisible = ispressed;
				// The minimap is updated after the flag is set, so these two lines must stay in
				// this order.
				m_depot.UpdateMinimap(m_gameState.m_minimapRenderer, false);
			}
		}
		else if (m_stop != null)
		{
			if (m_stop.m_mapObject != null)
			{
				((StopObject)m_stop.m_mapObject).m_hudVisible = ispressed;
				m_stop.UpdateMinimap(m_gameState.m_minimapRenderer, false);
			}
		}
		else if (m_vehicle != null)
		{
			m_vehicle.m_hudVisible = ispressed;
		}
	}

	private void Update()
	{
		// Starts from the current colour so a row with no object keeps it; the effect and the
		// title are written only when the colour actually changes.
		Color color = m_colorEffect.mColor;
		if (m_line != null)
		{
			bool flag = m_toolsController.currentTool is LineTool && ((LineTool)m_toolsController.currentTool).m_currentLine == m_line;
			// This parses as m_line.m_visible || (flag != isChecked); the box is then set to
			// visible-or-edited, the same rule Refresh uses.
			if (m_line.m_visible || flag != m_visibleCheck.isChecked)
			{
				m_visibleCheck.isChecked = m_line.m_visible || flag;
			}
			// Inactive lines show red; active ones get the neutral grey that every status branch
			// here uses.
			if (!m_line.m_active)
			{
				color = Color.red;
			}
			else
			{
				color = new Color(0.75f, 0.75f, 0.75f, 1f);
			}
		}
		else if (m_depot != null)
		{
			if (m_depot.m_mapObject != null)
			{
				m_visibleCheck.isChecked = ((DepotObject)m_depot.m_mapObject).m_hudVisible;
			}
			// An m_outOfVehicles value of exactly 1 is red; any other nonzero value, too many
			// vehicles, or no lines at all gives the yellow warning.
			if (m_depot.m_outOfVehicles == 1)
			{
				color = Color.red;
			}
			else if (m_depot.m_tooManyVehicles || m_depot.m_lineCount == 0 || m_depot.m_outOfVehicles != 0)
			{
				color = new Color(1f, 0.9f, 0f, 1f);
			}
			else
			{
				color = new Color(0.75f, 0.75f, 0.75f, 1f);
			}
		}
		else if (m_stop != null)
		{
			if (m_stop.m_mapObject != null)
			{
				m_visibleCheck.isChecked = ((StopObject)m_stop.m_mapObject).m_hudVisible;
			}
			// A NotAttachedToTrack result of 1 is red and 2 is yellow; waypoints skip the
			// passenger-mood and line-count checks, so they are coloured only by attachment.
			int num = m_stop.NotAttachedToTrack();
			if (num == 1 || (!m_stop.m_prefabObject.m_waypoint && m_stop.m_angryCounter != 0))
			{
				color = Color.red;
			}
			else if (num == 2 || (!m_stop.m_prefabObject.m_waypoint && (m_stop.m_annoyedCounter != 0 || m_stop.m_lineCount == 0)))
			{
				color = new Color(1f, 0.9f, 0f, 1f);
			}
			else
			{
				color = new Color(0.75f, 0.75f, 0.75f, 1f);
			}
		}
		else if (m_vehicle != null)
		{
			m_visibleCheck.isChecked = m_vehicle.m_hudVisible;
			LineData.Vehicle lineVehicle = m_vehicle.m_lineVehicle;
			// A depot vehicle may have no line vehicle; the mood and passenger checks are then
			// skipped.
			VehicleData vehicleData = ((lineVehicle == null) ? null : lineVehicle.m_vehicle);
			// The checks run in priority order and the first match wins: condition below the lower
			// threshold or angry passengers is red; then overcrowding, condition below the higher
			// threshold, or annoyed passengers is yellow. For example, a vehicle above both
			// thresholds that carries more passengers than GetCapacity shows yellow.
			if (m_vehicle.m_condition < 134217728)
			{
				color = Color.red;
			}
			else if (lineVehicle != null && lineVehicle.m_angryCounter != 0)
			{
				color = Color.red;
			}
			else if (vehicleData != null && vehicleData.m_passengerCount > vehicleData.GetCapacity())
			{
				color = new Color(1f, 0.9f, 0f, 1f);
			}
			else if (m_vehicle.m_condition < 536870912)
			{
				color = new Color(1f, 0.9f, 0f, 1f);
			}
			else if (lineVehicle != null && lineVehicle.m_annoyedCounter != 0)
			{
				color = new Color(1f, 0.9f, 0f, 1f);
			}
			else
			{
				color = new Color(0.75f, 0.75f, 0.75f, 1f);
			}
		}
		if (color != m_colorEffect.mColor)
		{
			m_colorEffect.mColor = color;
			m_titleLabel.color = color;
		}
	}

	private void OnButtonPress()
	{
		if (m_line != null)
		{
			m_infoTool.SelectedObject = m_line;
		}
		else if (m_depot != null)
		{
			m_infoTool.SelectedObject = m_depot;
		}
		else if (m_stop != null)
		{
			m_infoTool.SelectedObject = m_stop;
		}
		else if (m_vehicle != null)
		{
			m_infoTool.SelectedObject = m_vehicle;
		}
		else if (m_lineArea.m_lineBar.m_page == "vehicles")
		{
			// Buying is offered only if the player's company owns at least one depot whose prefab
			// type equals this row's vehicle type.
			int num = 0;
			DepotData[] depots = null;
			m_gameState.m_transportManager.ListDepots(ref depots, m_player.m_playerData.m_companyData);
			foreach (DepotData depotData in depots)
			{
				if (((DepotObject)depotData.m_prefabObject).m_type == m_vehicleType)
				{
					num++;
				}
			}
			if (num == 0)
			{
				m_errorDialog.CreateInstance(base.gameObject, "text=nodepotsavailable");
			}
			else
			{
				m_vehicleShopDialogPrefab.CreateInstance(null, m_vehicleType);
			}
		}
		else
		{
			LineData lineData = new LineData();
			lineData.m_gameState = m_gameState;
			lineData.m_type = m_vehicleType;
			LineData[] lines = null;
			m_gameState.m_transportManager.ListLines(ref lines, m_player.m_playerData.m_companyData);
			// Candidate numbers run from 1 to the count of all listed lines plus the lines added
			// through the bar; the smallest number not taken by a line of this type wins. For
			// example, with four lines in total and this type using 1, 2 and 4, the flags are
			// [T,T,F,T] and the new line gets 3. With no gap it keeps num2 + 1.
			int num2 = lines.Length + m_lineArea.m_lineBar.m_added.Count;
			lineData.m_number = num2 + 1;
			if (num2 != 0)
			{
				bool[] usedNumbers = new bool[num2];
				foreach (LineData existingLine in lines)
				{
					if (existingLine.m_type == m_vehicleType)
					{
						int num3 = existingLine.m_number - 1;
						// Numbers outside 1..num2 can never be picked, so they are simply not
						// marked.
						if (num3 >= 0 && num3 < num2)
						{
							usedNumbers[num3] = true;
						}
					}
				}
				foreach (LineData item in m_lineArea.m_lineBar.m_added)
				{
					if (item.m_type == m_vehicleType)
					{
						int num4 = item.m_number - 1;
						if (num4 >= 0 && num4 < num2)
						{
							usedNumbers[num4] = true;
						}
					}
				}
				for (int j = 0; j < num2; j++)
				{
					if (!usedNumbers[j])
					{
						lineData.m_number = j + 1;
						break;
					}
				}
			}
			lineData.m_name = null;
			// Six timetables, each taken from TimetableDialog's default for its index; index 5
			// falls to the default case, whose interval of 0 gives no departures.
			lineData.m_timeTables = new LineData.TimeTable[6];
			for (int k = 0; k < 6; k++)
			{
				lineData.m_timeTables[k] = TimetableDialog.GenerateDefaultTimetable(k);
			}
			lineData.UpdateBounds();
			// The line is added through the action manager, then the local lock is set and the
			// line is selected. It is also recorded in the bar's added list, so the next new
			// line's numbering and the list refresh both include it.
			m_gameState.m_actionManager.AddAction(new AddObjectAction(lineData, m_player));
			m_gameState.m_actionManager.SetLocalLock();
			m_infoTool.SelectedObject = lineData;
			m_lineArea.m_lineBar.m_added.Add(lineData);
			m_lineArea.Refresh();
			InfoTool component = m_toolsController.GetComponent<InfoTool>();
			component.SelectedObject = lineData;
		}
	}
}
