/*
 * Shows one row of a line's timetable in the line panel, with a title, a signed time and a delete
 * button. An index of -1 is the row for adding stops, and it switches the line tool on or off for
 * the panel's line. Index 0 on a temporary line with a depot shows that depot, and any other index
 * names the stop at that position in the temporary line. Awake must find the tagged GameState,
 * Player and PlayerTools objects before presses are handled. Deleting removes the stop from the
 * temporary line and queues a RemoveStopAction for the real line.
 */
using System;
using UnityEngine;

public class TimetableStop : MonoBehaviour {
	[NonSerialized]
	private GameState m_gameState;

	[NonSerialized]
	private PlayerBase m_player;

	[NonSerialized]
	private ToolsController m_toolsController;

	[NonSerialized]
	public LinePanel m_linePanel;

	public UILabel m_titleLabel;

	public UILabel m_timeLabel;

	public Button m_deleteButton;

	/// <summary>
	/// The value -1 marks the "add stops" row in place of a real stop.
	/// </summary>
	public int m_stopIndex;

	public bool m_temp;

	/// <summary>
	/// Set while stops are being clicked onto the line; the add row then turns grey and shows the
	/// clicking prompt.
	/// </summary>
	public bool m_editing;

	/// <summary>
	/// Read as TimeSpan ticks, and its sign is shown as a leading "+" or "-".
	/// </summary>
	public long m_duration;

	private void Awake() {
		m_gameState = GameObject.FindGameObjectWithTag("GameState").GetComponent<GameState>();
		m_player = GameObject.FindGameObjectWithTag("Player").GetComponent<PlayerBase>();
		m_toolsController = GameObject.FindGameObjectWithTag("PlayerTools").GetComponent<ToolsController>();
	}

	public void Refresh() {
		if (m_stopIndex == -1) {
			m_titleLabel.color = ((!m_editing) ? Color.white : Color.gray);
			m_titleLabel.text = ((!m_editing) ? Locale.Get("GUI_LINEPANEL_ADD_STOPS") : Locale.Get("GUI_LINEPANEL_CLICK_STOPS"));
			m_deleteButton.gameObject.SetActiveRecursively(false);
			m_timeLabel.gameObject.SetActiveRecursively(false);
		} else if (m_stopIndex == 0 && m_linePanel.m_tempLine.m_depot != null) {
			m_titleLabel.color = ((!m_temp) ? Color.white : Color.gray);
			m_timeLabel.color = ((!m_temp) ? Color.white : Color.gray);
			if (m_linePanel.m_tempLine.m_depot.m_name != null) {
				m_titleLabel.text = string.Format(Locale.Get("GUI_DEPOT_PATTERN_NAME"), m_linePanel.m_tempLine.m_depot.m_number, m_linePanel.m_tempLine.m_depot.m_name);
			} else {
				m_titleLabel.text = string.Format(Locale.Get("GUI_DEPOT_PATTERN"), m_linePanel.m_tempLine.m_depot.m_number);
			}
			// Temporary rows hide their delete button and turn grey.
			m_deleteButton.gameObject.SetActiveRecursively(!m_temp);
			m_timeLabel.gameObject.SetActiveRecursively(true);
			if (m_duration < 0L) {
				TimeSpan timeSpan = new TimeSpan(-m_duration);
				// Hours is the 0–23 hour part of the span, so 25 hours shows as 1 hour with its
				// minutes.
				m_timeLabel.text = "-" + string.Format(Locale.Get("ID_TIME_HOURMIN"), timeSpan.Hours, timeSpan.Minutes);
			} else {
				TimeSpan timeSpan2 = new TimeSpan(m_duration);
				m_timeLabel.text = "+" + string.Format(Locale.Get("ID_TIME_HOURMIN"), timeSpan2.Hours, timeSpan2.Minutes);
			}
		} else {
			m_titleLabel.color = ((!m_temp) ? Color.white : Color.gray);
			m_timeLabel.color = ((!m_temp) ? Color.white : Color.gray);
			LineData.Stop[] stops = m_linePanel.m_tempLine.m_stops;
			// An index outside the stops leaves the previous title in place but still updates the
			// button and time.
			if (m_stopIndex >= 0 && m_stopIndex < stops.Length) {
				if (stops[m_stopIndex].m_stop is StopData) {
					StopData stopData = (StopData)stops[m_stopIndex].m_stop;
					if (stopData.m_name != null) {
						m_titleLabel.text = string.Format(Locale.Get((!stopData.m_prefabObject.m_waypoint) ? "GUI_STOP_PATTERN_NAME" : "GUI_WAYPOINT_PATTERN_NAME"), stopData.m_number, stopData.m_name);
					} else {
						m_titleLabel.text = string.Format(Locale.Get((!stopData.m_prefabObject.m_waypoint) ? "GUI_STOP_PATTERN" : "GUI_WAYPOINT_PATTERN"), stopData.m_number);
					}
				} else {
					DepotData depotData = (DepotData)stops[m_stopIndex].m_stop;
					if (depotData.m_name != null) {
						m_titleLabel.text = string.Format(Locale.Get("GUI_DEPOT_PATTERN_NAME"), depotData.m_number, depotData.m_name);
					} else {
						m_titleLabel.text = string.Format(Locale.Get("GUI_DEPOT_PATTERN"), depotData.m_number);
					}
				}
			}
			m_deleteButton.gameObject.SetActiveRecursively(!m_temp);
			m_timeLabel.gameObject.SetActiveRecursively(true);
			if (m_duration < 0L) {
				TimeSpan timeSpan3 = new TimeSpan(-m_duration);
				m_timeLabel.text = "-" + string.Format(Locale.Get("ID_TIME_HOURMIN"), timeSpan3.Hours, timeSpan3.Minutes);
			} else {
				TimeSpan timeSpan4 = new TimeSpan(m_duration);
				m_timeLabel.text = "+" + string.Format(Locale.Get("ID_TIME_HOURMIN"), timeSpan4.Hours, timeSpan4.Minutes);
			}
		}
		UIButtonColor component = base.GetComponent<UIButtonColor>();
		if (component != null) {
			// Passes the title's white or grey to the button colour component, so the row's tint
			// follows its state.
			component.mColor = m_titleLabel.color;
		}
	}

	/// <summary>
	/// Refreshes only on a real change, so calling it every frame with the same value does not
	/// rebuild the labels.
	/// </summary>
	public void SetDuration(long duration) {
		if (m_duration != duration) {
			m_duration = duration;
			Refresh();
		}
	}

	private void OnActivate() {
	}

	private void OnButtonPress() {
		if (m_stopIndex == -1) {
			LineTool component = m_toolsController.GetComponent<LineTool>();
			// Pressing the add row a second time while the line tool is editing this line returns
			// to the info tool.
			if (m_toolsController.currentTool == component && component.m_currentLine == m_linePanel.m_line) {
				m_toolsController.currentTool = m_toolsController.GetComponent<InfoTool>();
			} else {
				// The tool gets both the committed line and its temporary copy before it becomes
				// current.
				component.SetLines(m_linePanel.m_line, m_linePanel.m_tempLine);
				m_toolsController.currentTool = component;
			}
		} else {
			InfoTool component2 = m_toolsController.GetComponent<InfoTool>();
			LineData.Stop[] stops = m_linePanel.m_tempLine.m_stops;
			// Selects the stop's object in the info tool, but only when the index lies inside the
			// temporary stops.
			if (stops != null && stops.Length > m_stopIndex) {
				component2.SelectedObject = stops[m_stopIndex].m_stop;
			}
		}
	}

	private void OnDeletePress() {
		if (m_stopIndex != -1) {
			LineTool component = m_toolsController.GetComponent<LineTool>();
			// Leaves the line tool before the stop list shrinks under it.
			if (m_toolsController.currentTool == component && component.m_currentLine == m_linePanel.m_line) {
				m_toolsController.currentTool = m_toolsController.GetComponent<InfoTool>();
			}
			m_linePanel.m_tempLine.RemoveStop(m_stopIndex);
			m_gameState.m_actionManager.AddAction(new RemoveStopAction(m_linePanel.m_line, m_stopIndex, m_player));
		}
	}
}
