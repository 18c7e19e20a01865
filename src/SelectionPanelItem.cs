/*
 * Displays one row of a selection panel, which is either a depot vehicle, a line stop with a
 * signed duration, or a plain entry with neither. Whichever of m_vehicle or m_stop is non-null
 * picks the mode. Refresh sets the label text, the delete button's visibility and the dimming for
 * temporary rows. Update then keeps only the extra label current each frame. Deleting edits the
 * panel's temporary depot or line and queues a matching action on the game state's action manager.
 */
using System;
using UnityEngine;

public class SelectionPanelItem : MonoBehaviour {
	public InfoViewLabel m_mainLabel;
	public UILabel m_extraLabel;
	public Button m_deleteButton;
	public Tooltip m_itemTooltip;
	public Tooltip m_deleteTooltip;
	public UISprite m_background;
	public AudioClip m_deleteSound;

	[NonSerialized]
	public SelectionPanel m_selectionPanel;

	[NonSerialized]
	public DepotData.Vehicle m_vehicle;

	[NonSerialized]
	public LineData.Stop m_stop;

	[NonSerialized]
	public int m_itemIndex;

	[NonSerialized]
	public long m_duration;

	/// <summary>
	/// True for a row that is only a preview; it is drawn dimmed, and stop rows with it set ignore
	/// delete presses.
	/// </summary>
	[NonSerialized]
	public bool m_temp;

	public void Refresh() {
		m_mainLabel.Refresh();
		if (m_vehicle != null) {
			// Condition is fixed-point with 1<<30 as full: 1<<30 gives 100, and 1<<29 gives 50.
			m_extraLabel.text = Locale.FormatPercentage((int)(m_vehicle.m_condition * 100L >> 30));
			m_deleteButton.gameObject.SetActiveRecursively(true);
		} else if (m_stop != null) {
			if (m_duration < 0L) {
				// The sign is written out and the magnitude formatted, so -1200000000 shows as "-"
				// plus the text for 2.
				m_extraLabel.text = "-" + Locale.FormatTimeHourMin((int)(-m_duration / 600000000L));
			} else {
				m_extraLabel.text = "+" + Locale.FormatTimeHourMin((int)(m_duration / 600000000L));
			}
			m_deleteButton.gameObject.SetActiveRecursively(true);
		} else {
			m_extraLabel.text = string.Empty;
			m_deleteButton.gameObject.SetActiveRecursively(false);
		}
		// Temporary rows get a half-transparent label and a grey background, so they stand apart
		// from committed rows.
		m_mainLabel.m_label.color = m_temp ? new Color(1f, 1f, 1f, 0.5f) : new Color(1f, 1f, 1f, 1f);
		m_background.color = m_temp ? new Color(0.5f, 0.5f, 0.5f, 0.5f) : new Color(1f, 1f, 1f, 0.5f);
	}

	private void OnDeletePress() {
		if (m_vehicle != null) {
			// Writes null into the vehicle slot at m_itemIndex, passing the id and number of the
			// temporary depot's vehicle at that index.
			m_selectionPanel.m_gameState.m_actionManager.AddAction(new SetVehicleAction(m_vehicle.m_depot, null, m_itemIndex, m_selectionPanel.m_tempDepot.m_vehicles[m_itemIndex].m_id, m_selectionPanel.m_tempDepot.m_vehicles[m_itemIndex].m_number, null, m_selectionPanel.m_player));
			m_selectionPanel.m_gameState.m_localPlayer.PlayFeedbackSound(m_deleteSound);
		} else if (m_stop != null && !m_temp) {
			LineTool lineTool = m_selectionPanel.m_lineTool;
			// Switches away from the line tool if it is editing this panel's object, before the
			// stop list changes under it.
			if (m_selectionPanel.m_toolsController.currentTool == lineTool && lineTool.m_currentLine == m_selectionPanel.m_object) {
				m_selectionPanel.m_toolsController.currentTool = m_selectionPanel.m_infoTool;
			}
			// Guards against an index past the temporary line's stops. The stop is removed there
			// first so the panel shows the change, then the action is queued with the same index.
			if (m_itemIndex < m_selectionPanel.m_tempLine.m_stops.Length) {
				m_selectionPanel.m_tempLine.RemoveStop(m_itemIndex);
				m_selectionPanel.m_gameState.m_actionManager.AddAction(new RemoveStopAction((LineData)m_selectionPanel.m_object, m_itemIndex, m_selectionPanel.m_player));
				m_selectionPanel.m_gameState.m_localPlayer.PlayFeedbackSound(m_deleteSound);
			}
		}
	}

	private void OnDeleteTooltip() {
		if (m_vehicle != null) {
			// The sale price is taken from the temporary depot at this row's index.
			long d = m_selectionPanel.m_tempDepot.CalculateSellingPrice(m_itemIndex);
			m_deleteTooltip.m_tooltipText = Locale.Get("GUI_DEPOTPANEL_SELL") + "\n\n" + string.Format(Locale.Get("GUI_DEPOTPANEL_PRICE_PATTERN"), Locale.FormatMoneyLong(d));
		} else if (m_stop != null) {
			m_deleteTooltip.m_tooltipText = Locale.Get("UILABEL_Remove stop");
		} else {
			m_deleteTooltip.m_tooltipText = string.Empty;
		}
	}

	private void OnShowTooltip() {
		// These locals only fill FormatObjectInfo's ref parameters, and their returned values are
		// not used.
		object localReference = null;
		int num = -1;
		m_itemTooltip.m_tooltipText = m_selectionPanel.m_infoTool.FormatObjectInfo(m_mainLabel.m_selectedObject, 1, Tooltip.m_iconMaterial, ref localReference, ref num, null);
	}

	/// <summary>
	/// Refreshes only the changing value text each frame; the delete button and colours are left as
	/// Refresh set them.
	/// </summary>
	private void Update() {
		if (m_vehicle != null) {
			m_extraLabel.text = Locale.FormatPercentage((int)(m_vehicle.m_condition * 100L >> 30));
		} else if (m_stop != null) {
			if (m_duration < 0L) {
				m_extraLabel.text = "-" + Locale.FormatTimeHourMin((int)(-m_duration / 600000000L));
			} else {
				m_extraLabel.text = "+" + Locale.FormatTimeHourMin((int)(m_duration / 600000000L));
			}
		}
	}
}
