/*
 * Drives the transport panel: a title chosen by the current page, and one LineArea row for each
 * vehicle type marked as public transport across all vehicle type data stores. It owns the m_added
 * and m_removed line sets and the per-page update flags that the rows read. Selecting a page
 * stores it and rebuilds every row.
 */
using UnityEngine;
using System.Collections.Generic;

public class LineBar : MonoBehaviour
{
    public UILabel m_titleLabel;
	public Button m_infoButton;

    public string m_page;

	public InfoPanel m_helpPanel;

    [System.NonSerialized]
    public HashSet<LineData> m_added;
    [System.NonSerialized]
    public HashSet<LineData> m_removed;

    [System.NonSerialized]
    GameState m_gameState;

	[System.NonSerialized]
	public bool m_linesUpdated;
	[System.NonSerialized]
	public bool m_depotsUpdated;
	[System.NonSerialized]
	public bool m_stopsUpdated;
	[System.NonSerialized]
	public bool m_vehiclesUpdated;

    public void Awake()
    {
        m_added = new HashSet<LineData>();
        m_removed = new HashSet<LineData>();

        m_gameState = GameObject.FindGameObjectWithTag("GameState").GetComponent<GameState>();
    }

    public void Refresh()
    {
		if (m_page == "lines")
			m_titleLabel.text = Locale.Get("GUI_HINT_transport-lines");
		else if (m_page == "depots")
			m_titleLabel.text = Locale.Get("GUI_HINT_transport-depots");
		else if (m_page == "stops")
			m_titleLabel.text = Locale.Get("GUI_HINT_transport-stops");
		else if (m_page == "vehicles")
			m_titleLabel.text = Locale.Get("GUI_HINT_transport-vehicles");
		
		// Two passes with the same public transport filter, so the count matches the controls
		// filled below and index i stays aligned.
		ControlGrid controlGrid = GetComponent<ControlGrid>();

        // Count buttons
		controlGrid.m_number = 0;
		{
			foreach (VehicleTypeDataStore dataStore in DataStoreManager.vehicleTypeDataStores)
			{
				foreach (VehicleTypeDataStore.VehicleTypeInfo info in dataStore.m_vehicleTypeInfo)
				{
					if (info.m_typeObject.m_publicTransport == false)
						continue;

					controlGrid.m_number++;
				}
			}
		}

		// Draw buttons
		controlGrid.Refresh();

        // Apply button data
        int i = 0;
        {
			foreach (VehicleTypeDataStore dataStore in DataStoreManager.vehicleTypeDataStores)
			{
				foreach (VehicleTypeDataStore.VehicleTypeInfo info in dataStore.m_vehicleTypeInfo)
				{
					if (info.m_typeObject.m_publicTransport == false)
						continue;

					LineArea lineArea = controlGrid.m_controls[i++].GetComponent<LineArea>();

					lineArea.m_vehicleType = info.m_typeObject;
					lineArea.m_lineBar = this;
					lineArea.Refresh();
				}
			}
        }
    }

	/// <summary>
	/// Positions are relative to the centre, so half the size reaches an edge. The title sits 8
	/// units in from the top-left corner; the info button sits 14 units from the right and 16 from
	/// the top.
	/// </summary>
	void OnResize(Vector3 size)
	{
		if (m_titleLabel != null)
			m_titleLabel.transform.localPosition = new Vector3(8 - size.x * 0.5f, size.y * 0.5f - 8, 0);

		if(m_infoButton != null)
			m_infoButton.transform.localPosition = new Vector3(size.x * 0.5f - 14, size.y * 0.5f - 16, 0);
	}

    void OnEnable()
    {
    }

    void OnDisable()
    {
    }

    void OnSelectPage(string page)
	{
        m_page = page;

        Refresh();
    }

	void OnHelp(string area)
	{
		// Opens the help panel with "info=" followed by the area name.
		m_helpPanel.CreateInstance("info=" + area);
	}

	/// <summary>
	/// Takes each update flag from the transport manager and clears it there, so a change is seen
	/// only once. The rows read these copies in their Update on the next frame.
	/// </summary>
	void LateUpdate()
	{
		m_linesUpdated = m_gameState.m_transportManager.m_linesUpdated;
		m_gameState.m_transportManager.m_linesUpdated = false;

		m_depotsUpdated = m_gameState.m_transportManager.m_depotsUpdated;
		m_gameState.m_transportManager.m_depotsUpdated = false;

		m_stopsUpdated = m_gameState.m_transportManager.m_stopsUpdated;
		m_gameState.m_transportManager.m_stopsUpdated = false;

		m_vehiclesUpdated = m_gameState.m_transportManager.m_vehiclesUpdated;
		m_gameState.m_transportManager.m_vehiclesUpdated = false;
	}
}
