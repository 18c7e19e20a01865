/*
 * Handles the mini viewport's toolbar: hotkeys toggle the underground, large-map and zone
 * checkboxes and pick one of four speed buttons. Button callbacks open or close the large map and
 * per-object list panels. Every frame, Update turns key presses into checkbox changes and
 * remembers the last running speed for the pause toggle. When the simulation speed changes, it
 * moves the "_ho" sprite variant from the old speed's button to the new one. Open object panels
 * are tracked in m_objectPanels: ToggleObjectPanel adds them, and each ObjectPanel removes itself
 * when it closes.
 */
using System;
using System.Collections;

using UnityEngine;

public class MiniViewport : MonoBehaviour
{
	public GameState m_gameState;
	public MapPanel m_panelPrefab;
	public ObjectPanel m_historyPrefab;
	public MiniMapArea m_minimapArea;
	public MiniMap m_minimap;
	public Checkbox m_undergroundButton;
	public Checkbox m_mapButton;
	public Checkbox m_zonesButton;
	public CameraController m_cameraController;
	public Checkbox[] m_timeBarButtons;
	
	[NonSerialized] public MapPanel m_mapPanel = null;
	/// <summary>
	/// Holds the open ObjectPanel instances. ToggleObjectPanel closes a matching panel instead of
	/// opening a second one, so there is at most one per container and list type.
	/// </summary>
	[NonSerialized] public ArrayList m_objectPanels;
	
	private InfoTool m_infoTool;
	private int m_lastSimulationSpeed;
	/// <summary>
	/// Index, from 1 to 3, of the speed button to restore when the toggle key leaves pause. It
	/// starts at normal speed.
	/// </summary>
	private int m_toggleSpeedPrevious;
	
	void Awake()
	{
		m_objectPanels = new ArrayList();
		m_infoTool = GameObject.FindGameObjectWithTag("PlayerTools").GetComponent<InfoTool>();
		m_toggleSpeedPrevious = 1;
	}
	
	void Update()
	{
		if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.UndergroundView)) {
			m_undergroundButton.ForceChecked(!m_undergroundButton.isChecked);
		}
		
		if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.LargeMap)) {
			m_mapButton.ForceChecked(!m_mapButton.isChecked);
		}
		
		if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.TransportZones)) {
			m_zonesButton.ForceChecked(!m_zonesButton.isChecked);
		}
		
		if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.GameSpeed0)) {
			m_timeBarButtons[0].isChecked = true;
		}
		
		if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.GameSpeed1)) {
			m_timeBarButtons[1].isChecked = true;
		}
		
		if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.GameSpeed2)) {
			m_timeBarButtons[2].isChecked = true;
		}
		
		if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.GameSpeed3)) {
			m_timeBarButtons[3].isChecked = true;
		}
		
		// While paused, the toggle key restores the remembered speed. Otherwise the current speed
		// is remembered and the key pauses. With button 2 checked, one press records 2 and checks
		// button 0, and the next press checks button 2 again.
		if (m_timeBarButtons[0].isChecked) {
			if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.GameSpeedToggle)) {
				m_timeBarButtons[m_toggleSpeedPrevious].isChecked = true;
			}
		}
		else {
			if (m_timeBarButtons[1].isChecked)
				m_toggleSpeedPrevious = 1;
			if (m_timeBarButtons[2].isChecked)
				m_toggleSpeedPrevious = 2;
			if (m_timeBarButtons[3].isChecked)
				m_toggleSpeedPrevious = 3;
			
			if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.GameSpeedToggle)) {
				m_timeBarButtons[0].isChecked = true;
			}
		}
		
		// Speeds map to buttons as 0 → pause, 1 → normal, 2 to 5 → fast, and anything above 5 →
		// very fast. The old speed's button gets its plain sprite back and the new speed's button
		// gets its "_ho" sprite. A checked button keeps showing its checked sprite; only its
		// stored unchecked sprite changes.
		if (m_lastSimulationSpeed != m_gameState.m_simulationSpeed)
		{
			if (m_lastSimulationSpeed == 0) {
				m_timeBarButtons[0].uncheckedSprite = "pause";
				if (!m_timeBarButtons[0].isChecked) {
					m_timeBarButtons[0].spriteObject.spriteName = m_timeBarButtons[0].uncheckedSprite;
				}
			} else if (m_lastSimulationSpeed == 1) {
				m_timeBarButtons[1].uncheckedSprite = "normaltime";
				if (!m_timeBarButtons[1].isChecked) {
					m_timeBarButtons[1].spriteObject.spriteName = m_timeBarButtons[1].uncheckedSprite;
				}
			} else if (m_lastSimulationSpeed <= 5) {
				m_timeBarButtons[2].uncheckedSprite = "fasttime";
				if (!m_timeBarButtons[2].isChecked) {
					m_timeBarButtons[2].spriteObject.spriteName = m_timeBarButtons[2].uncheckedSprite;
				}
			} else {
				m_timeBarButtons[3].uncheckedSprite = "veryfasttime";
				if (!m_timeBarButtons[3].isChecked) {
					m_timeBarButtons[3].spriteObject.spriteName = m_timeBarButtons[3].uncheckedSprite;
				}
			}
			
			// This must be updated between the two blocks, because the first block works from the
			// previous speed and the second from the new one.
			m_lastSimulationSpeed = m_gameState.m_simulationSpeed;
			
			if (m_lastSimulationSpeed == 0) {
				m_timeBarButtons[0].uncheckedSprite = "pause_ho";
				if (!m_timeBarButtons[0].isChecked) {
					m_timeBarButtons[0].spriteObject.spriteName = m_timeBarButtons[0].uncheckedSprite;
				}
			} else if (m_lastSimulationSpeed == 1) {
				m_timeBarButtons[1].uncheckedSprite = "normaltime_ho";
				if (!m_timeBarButtons[1].isChecked) {
					m_timeBarButtons[1].spriteObject.spriteName = m_timeBarButtons[1].uncheckedSprite;
				}
			} else if (m_lastSimulationSpeed <= 5) {
				m_timeBarButtons[2].uncheckedSprite = "fasttime_ho";
				if (!m_timeBarButtons[2].isChecked) {
					m_timeBarButtons[2].spriteObject.spriteName = m_timeBarButtons[2].uncheckedSprite;
				}
			} else {
				m_timeBarButtons[3].uncheckedSprite = "veryfasttime_ho";
				if (!m_timeBarButtons[3].isChecked) {
					m_timeBarButtons[3].spriteObject.spriteName = m_timeBarButtons[3].uncheckedSprite;
				}
			}
		}
	}
	
	public void OnToggleZones(bool active)
	{
		m_gameState.m_minimapRenderer.m_showZones = active;
	}
	
	public void OnShowLargeMap(bool active)
	{
		if (active)
		{
			// Create the panel if it doesn't exist.
			if (m_mapPanel == null)
				m_mapPanel = m_panelPrefab.CreateInstance(this);
		}
		else if (m_mapPanel != null)
		{
			// Destroy the panel if it exists.
			MapPanel panel = m_mapPanel;
			m_mapPanel = null;
			panel.SendMessage("OnClose");
		}
	}
	
	public void OnUndergroundView(bool active)
	{
		m_cameraController.undergroundMode = active;
	}
	
	public void ToggleObjectPanel(object container, ObjectPanel.ListType type)
	{
		// Panels match by reference on the container and by list type. The method returns right
		// after sending OnClose, because ObjectPanel.OnClose removes the panel from
		// m_objectPanels, which would disturb further iteration.
		for (int i = m_objectPanels.Count, e = 0 ; e < i ; e++) {
			ObjectPanel panel = (ObjectPanel)m_objectPanels[e];
			if (panel.m_container == container && panel.m_type == type) {
				panel.SendMessage("OnClose");
				return;
			}
		}
		m_objectPanels.Add(m_historyPrefab.CreateInstance(this, container, type));
	}
	
	//
	// Handle buttons
	//
	
	public void OnSelectPrevious()
	{
		m_infoTool.SelectPrevious();
	}
	
	public void OnSelectionHistory()
	{
		// The selection history is not tied to any object, so it uses a null container and only
		// one such panel can be open.
		ToggleObjectPanel(null, ObjectPanel.ListType.SelectionHistory);
	}
	
	public void OnPassengersButton()
	{
		// The list buttons pass the currently selected object as the container. ObjectPanel then
		// picks which list to build from that object's runtime type.
		ToggleObjectPanel(m_infoTool.SelectedObject, ObjectPanel.ListType.Passengers);
	}
	
	public void OnResidentsButton()
	{
		ToggleObjectPanel(m_infoTool.SelectedObject, ObjectPanel.ListType.Residents);
	}
	
	public void OnWorkersButton()
	{
		ToggleObjectPanel(m_infoTool.SelectedObject, ObjectPanel.ListType.Workers);
	}
	
	public void OnVehiclesButton()
	{
		ToggleObjectPanel(m_infoTool.SelectedObject, ObjectPanel.ListType.Vehicles);
	}
	
	public void OnEditButton()
	{
		m_infoTool.DoubleClick();
	}
	
	public void OnCenterButton()
	{
		// Looks the controller up by the MainCamera tag on every press rather than using
		// m_cameraController.
		CameraController controller = GameObject.FindGameObjectWithTag("MainCamera").GetComponent<CameraController>();
		controller.CenterOnObject(m_infoTool.SelectedObject);
	}
}
