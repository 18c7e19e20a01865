/*
 * Runs a view panel with three pages: map-data filters, graph buttons and a companies list.
 * OnSelectPage stores the page string and calls Refresh. Refresh builds the active page by setting
 * a ControlGrid's count, refreshing it, then setting up each child control, and it deactivates the
 * other areas. UpdateDataViewState pushes the DataManager's dataview settings to every large
 * object in every map division and sets m_needRefresh, so the next Update rebuilds the panel.
 * Graph panels are cached by graph item name, so opening a graph a second time sends the existing
 * panel OnClose instead.
 */
using UnityEngine;
using System.Collections.Generic;

public class ViewBar : MonoBehaviour {

public GameState m_gameState;
public PlayerBase m_player;

public UILabel m_titleLabel;

public GraphPanel m_panelPrefab;
public GameObject m_panelContainer;

public GameObject m_mapdataArea;
public GameObject m_graphsArea;
public GameObject m_companiesArea;

public Checkbox m_keepActiveCheck;

public InfoPanel m_helpPanel;

/// <summary>
/// Compared against "mapdata", "graphs" and "companies"; for any other value Refresh deactivates
/// the map-data and graphs areas, and the companies area too.
/// </summary>
public string m_page;

public bool m_companyGraphs = false;

/// <summary>
/// Set by UpdateDataViewState and cleared in Update, so the rebuild happens at most once per frame
/// however many updates came in.
/// </summary>
public bool m_needRefresh = false;

/// <summary>
/// Created in Awake, so OpenGraphPanel must not run before Awake.
/// </summary>
[System.NonSerialized]
public Dictionary<string, GraphPanel> m_graphPanels = null;

/// <summary>
/// Read here only by OnSelectPage, which copies it back into the DataManager when the map-data page
/// is reopened.
/// </summary>
[System.NonSerialized]
public DataManager.DataviewState m_dataViewState = DataManager.DataviewState.None;

private void Awake () {
	m_graphPanels = new Dictionary<string, GraphPanel>();
}

public void Refresh () {
	// refresh selected menu
	if(m_page == "mapdata"){
		// title
		m_titleLabel.text = Locale.Get("GUI_HINT_views-mapdata");
		// MapdataArea
		ControlGrid mapdataControlGrid = m_mapdataArea.GetComponent<ControlGrid>();
		// The map-data grid has three areas, addressed below as m_controls[0] (type), [1] (group)
		// and [2] (time or company).
		mapdataControlGrid.m_number = 3;
		mapdataControlGrid.Refresh();
		// DataType
		MapdataArea typeMapdataArea = mapdataControlGrid.m_controls[0].GetComponent<MapdataArea>();
		typeMapdataArea.m_titleLabel.text = Locale.Get("GUI_MAPDATA_TYPE_AREA");
		ControlGrid typeControlGrid = mapdataControlGrid.m_controls[0].GetComponent<ControlGrid>();
		typeControlGrid.m_number = 4;
		typeControlGrid.Refresh();
		// Each index is cast to DataviewState, so items 0 to 3 carry the first four enum values;
		// filter level 0 marks them as type items.
		for (int i = 0; i < 4; i++) {
			MapdataItem item = typeControlGrid.m_controls[i].GetComponent<MapdataItem>();
			item.m_viewBar = this;
			item.m_state = (DataManager.DataviewState)i;
			item.m_filterLevel = 0;
			item.m_enable = true;
			item.Refresh();
		}
		// DataGroup
		MapdataArea groupMapdataArea = mapdataControlGrid.m_controls[1].GetComponent<MapdataArea>();
		groupMapdataArea.m_titleLabel.text = Locale.Get("GUI_MAPDATA_GROUP_AREA");
		ControlGrid groupControlGrid = mapdataControlGrid.m_controls[1].GetComponent<ControlGrid>();
		// The group row depends on the state currently in the DataManager, not on m_dataViewState.
		switch(m_gameState.m_dataManager.m_dataviewState){
		case DataManager.DataviewState.Buildings:
			groupControlGrid = mapdataControlGrid.m_controls[1].GetComponent<ControlGrid>();
			groupControlGrid.m_number = 7;
			groupControlGrid.Refresh();
			// Seven items for i = -1..5, stored at i+1; for example control 0 gets group
			// (SocialGroup)-1.
			for (int i = -1; i < 6; i++) {
				MapdataItem item = groupControlGrid.m_controls[i+1].GetComponent<MapdataItem>();
				item.m_viewBar = this;
				item.m_group = (CitizenData.SocialGroup)i;
				// The filter level tells each item which field it carries: 101 SocialGroup, 102
				// RoadType, 103 vehicle type, 100 a disabled placeholder, 200 time span, 201
				// company.
				item.m_filterLevel = 101;
				item.m_enable = true;
				item.Refresh();
			}
			break;
		case DataManager.DataviewState.TrafficDensity:
			groupControlGrid = mapdataControlGrid.m_controls[1].GetComponent<ControlGrid>();
			groupControlGrid.m_number = 3;
			groupControlGrid.Refresh();
			for (int i = -1; i < 2; i++) {
				MapdataItem item = groupControlGrid.m_controls[i+1].GetComponent<MapdataItem>();
				item.m_viewBar = this;
				item.m_group2 = (RoadType.Type)i;
				item.m_filterLevel = 102;
				item.m_enable = true;
				item.Refresh();
			}
			break;
		case DataManager.DataviewState.Coverage:
			// First pass only counts public-transport types so the grid can be sized. The second
			// pass walks the same stores with the same test, so the counts agree. With 3 such
			// types the grid gets 4 controls: 0 is the null item and 1 to 3 are the types.
			int num = 0;
			foreach(VehicleTypeDataStore vehicleTypeDataStore in DataStoreManager.vehicleTypeDataStores){
				foreach(VehicleTypeDataStore.VehicleTypeInfo vehicleTypeInfo in vehicleTypeDataStore.m_vehicleTypeInfo){
					if(vehicleTypeInfo.m_typeObject.m_publicTransport){
						num++;
					}
				}
			}
			
			groupControlGrid = mapdataControlGrid.m_controls[1].GetComponent<ControlGrid>();
			groupControlGrid.m_number = num + 1;
			groupControlGrid.Refresh();
			MapdataItem nullItem = groupControlGrid.m_controls[0].GetComponent<MapdataItem>();
			nullItem.m_viewBar = this;
			nullItem.m_group3 = null;
			nullItem.m_filterLevel = 103;
			nullItem.m_enable = true;
			nullItem.Refresh();
			// Reused as the next control index, starting after the null item.
			num = 1;
			foreach(VehicleTypeDataStore vehicleTypeDataStore in DataStoreManager.vehicleTypeDataStores){
				foreach(VehicleTypeDataStore.VehicleTypeInfo vehicleTypeInfo in vehicleTypeDataStore.m_vehicleTypeInfo){
					if(vehicleTypeInfo.m_typeObject.m_publicTransport){
						MapdataItem item = groupControlGrid.m_controls[num++].GetComponent<MapdataItem>();
						item.m_viewBar = this;
						item.m_group3 = vehicleTypeInfo.m_typeObject;
						item.m_filterLevel = 103;
						item.m_enable = true;
						item.Refresh();
					}
				}
			}
			break;
		default:
			// A single disabled item keeps the group column filled when the state has no groups.
			groupControlGrid.m_number = 1;
			groupControlGrid.Refresh();
			for (int i = -1; i < 0; i++) {
				MapdataItem item = groupControlGrid.m_controls[i+1].GetComponent<MapdataItem>();
				item.m_viewBar = this;
				item.m_filterLevel = 100;
				item.m_enable = false;
				item.Refresh();
			}
			break;
		}
		// DataTimeSpan or DataCompany
		MapdataArea timeMapdataArea = mapdataControlGrid.m_controls[2].GetComponent<MapdataArea>();
		// Under Coverage the third area lists companies instead of time spans.
		if(m_gameState.m_dataManager.m_dataviewState == DataManager.DataviewState.Coverage){
			timeMapdataArea.m_titleLabel.text = Locale.Get("GUI_MAPDATA_COMPANY_AREA");
		}else{
			timeMapdataArea.m_titleLabel.text = Locale.Get("GUI_MAPDATA_TIME_AREA");
		}
		ControlGrid timeControlGrid = mapdataControlGrid.m_controls[2].GetComponent<ControlGrid>();
		switch(m_gameState.m_dataManager.m_dataviewState){
		case DataManager.DataviewState.TrafficDensity:
			timeControlGrid.m_number = 5;
			timeControlGrid.Refresh();
			// Five items for time spans -1..3, stored at i+1.
			for (int i = -1; i < 4; i++) {
				MapdataItem item = timeControlGrid.m_controls[i+1].GetComponent<MapdataItem>();
				item.m_viewBar = this;
				item.m_timeSpan = i;
				item.m_filterLevel = 200;
				item.m_enable = true;
				item.Refresh();
			}
			break;
		case DataManager.DataviewState.Coverage:
			// One extra slot for the null company at index 0, so item i shows company i-1; two
			// companies give three items.
			timeControlGrid.m_number = m_gameState.m_companies.Length + 1;
			timeControlGrid.Refresh();
			for (int i = 0; i < timeControlGrid.m_number; i++) {
				MapdataItem item = timeControlGrid.m_controls[i].GetComponent<MapdataItem>();
				item.m_viewBar = this;
				item.m_company = i != 0 ? m_gameState.m_companies[i-1] : null;
				item.m_filterLevel = 201;
				item.m_enable = true;
				item.Refresh();
			}
			break;
		default:
			timeControlGrid.m_number = 1;
			timeControlGrid.Refresh();
			// As in the group row, one disabled item with time span -1 fills the column.
			for (int i = 0; i < 1; i++) {
				MapdataItem item = timeControlGrid.m_controls[i].GetComponent<MapdataItem>();
				item.m_viewBar = this;
				item.m_timeSpan = -1;
				item.m_filterLevel = 200;
				item.m_enable = false;
				item.Refresh();
			}
			break;
		}
		// Legend per state; density and coverage use only the first colour and pass null for the
		// second label.
		switch(m_gameState.m_dataManager.m_dataviewState){
		case DataManager.DataviewState.Buildings:
			typeMapdataArea.SetColor(Color.green, Locale.Get("GUI_MAPDATA_BUILDINGS_A"), Color.yellow, Locale.Get("GUI_MAPDATA_BUILDINGS_D"));
			groupMapdataArea.SetColor(Color.red, Locale.Get("GUI_MAPDATA_BUILDINGS_B"), Color.gray, Locale.Get("GUI_MAPDATA_BUILDINGS_E"));
			timeMapdataArea.SetColor(Color.blue, Locale.Get("GUI_MAPDATA_BUILDINGS_C"), Color.white, Locale.Get("GUI_MAPDATA_BUILDINGS_F"));
			break;
		case DataManager.DataviewState.TrafficDensity:
			typeMapdataArea.SetColor(Color.green, Locale.Get("GUI_MAPDATA_DENSITY_A"), Color.black, null);
			groupMapdataArea.SetColor(Color.yellow, Locale.Get("GUI_MAPDATA_DENSITY_B"), Color.black, null);
			timeMapdataArea.SetColor(Color.red, Locale.Get("GUI_MAPDATA_DENSITY_C"), Color.black, null);
			break;
		case DataManager.DataviewState.Coverage:
			typeMapdataArea.SetColor(Color.green, Locale.Get("GUI_MAPDATA_COVERAGE_A"), Color.black, null);
			groupMapdataArea.SetColor(Color.yellow, Locale.Get("GUI_MAPDATA_COVERAGE_B"), Color.black, null);
			timeMapdataArea.SetColor(Color.red, Locale.Get("GUI_MAPDATA_COVERAGE_C"), Color.black, null);
			break;
		default:
			typeMapdataArea.SetColor(Color.black, null, Color.black, null);
			groupMapdataArea.SetColor(Color.black, null, Color.black, null);
			timeMapdataArea.SetColor(Color.black, null, Color.black, null);
			break;
		}
		// activate
		m_mapdataArea.SetActiveRecursively(true);
	}else{
		m_mapdataArea.SetActiveRecursively(false);
	}
	if(m_page == "graphs"){
		// title
		m_titleLabel.text = Locale.Get("GUI_HINT_views-graphs");
		// GraphsArea
		ControlGrid controlGrid = m_graphsArea.GetComponent<ControlGrid>();
		// Picks the "company" or "city" submenu; controls follow the order in which the submenu's
		// Values enumerate.
		MenuDataStore.Menu w = DataStoreManager.GetMenu("graphs").m_subMenus[m_companyGraphs ? "company" : "city"];
		controlGrid.m_number = w.m_subMenus.Count;
		controlGrid.Refresh();
		int index = 0;
		foreach(MenuDataStore.Menu graph in w.m_subMenus.Values){
			GraphItem item = controlGrid.m_controls[index++].GetComponent<GraphItem>();
			item.m_viewBar = this;
			item.m_graph = graph;
			item.Refresh();
		}
		// activate
		m_graphsArea.SetActiveRecursively(true);
	}else{
		m_graphsArea.SetActiveRecursively(false);
	}
	if(m_page == "companies"){
		// title
		m_titleLabel.text = Locale.Get("GUI_HINT_views-companies");
		// activate
		m_companiesArea.SetActiveRecursively(true);
		// CompaniesArea
		ControlGrid controlGrid = m_companiesArea.GetComponent<ControlGrid>();
		controlGrid.m_number = m_gameState.m_companies.Length;
		controlGrid.Refresh();
		int index = 0;
		foreach(CompanyData multiple in m_gameState.m_companies){
			CompaniesRow row = controlGrid.m_controls[index++].GetComponent<CompaniesRow>();
			row.m_gameState = m_gameState;
			row.m_company = multiple;
			// Every slot is cleared first so players assigned on an earlier refresh do not linger.
			row.m_playerCount = 0;
			foreach(CompaniesPlayer player in row.m_players){
				player.m_viewBar = this;
				player.m_player = null;
			}
			foreach(PlayerBase p in m_gameState.m_players){
				// Only players who are neither kicked nor disconnected and belong to this company
				// are listed; any beyond the row's slot count are dropped.
				if(!p.m_kicked && !p.m_disconnected && p.m_playerData.m_companyData == multiple && row.m_playerCount < row.m_players.Length){
					CompaniesPlayer player = row.m_players[row.m_playerCount++];
					player.m_player = p;
				}
			}
			row.Refresh();
		}
	}else{
		m_companiesArea.SetActiveRecursively(false);
	}
}

private void OnResize (Vector3 size) {
	if(m_titleLabel != null){
		// Keeps the title 8 units inside the top-left corner of an area centred on the origin; a
		// 400x300 size gives (-192, 142).
		m_titleLabel.transform.localPosition = new Vector3(8 - size.x * 0.5f, size.y * 0.5f - 8, 0);
	}
}

public void OpenGraphPanel (MenuDataStore.Menu graph) {
	GraphPanel panel = null;
	// A cached panel gets OnClose instead of a duplicate; entries are never removed from the
	// dictionary here.
	if(m_graphPanels.TryGetValue(graph.m_item.m_name, out panel)){
		panel.SendMessage("OnClose", SendMessageOptions.DontRequireReceiver);
	}else{
		// Placed at (width/2 - 202, 540 - height/2); on a 1920x1080 screen that is (758, 0).
		panel = m_panelPrefab.CreateInstance(m_panelContainer.transform, this, graph, new Vector3((float)Screen.width * 0.5f - 202, 540 - (float)Screen.height * 0.5f, 0));
		m_graphPanels.Add(graph.m_item.m_name, panel);
	}
}

private void OnEnable () {
	if(m_panelContainer != null){
		m_panelContainer.SetActiveRecursively(true);
	}
	
	// The dataview company is set to the local player's company only the first time the panel is
	// enabled for this DataManager.
	if(!m_gameState.m_dataManager.m_dataviewCompanyInitialized){
		m_gameState.m_dataManager.m_dataviewCompanyInitialized = true;
		m_gameState.m_dataManager.m_dataviewCompany = m_gameState.m_localPlayer.m_playerData.m_companyData;
	}
}

private void OnDisable () {
	if(m_panelContainer != null){
		m_panelContainer.SetActiveRecursively(false);
	}
	
	// Turns the map overlay off when the panel is hidden unless the keep-active box is checked;
	// skipped when the game state or object manager is null.
	if(!m_keepActiveCheck.isChecked && m_gameState != null && m_gameState.m_objectManager != null && m_gameState.m_dataManager.m_dataviewState != DataManager.DataviewState.None){
		m_gameState.m_dataManager.m_dataviewState = DataManager.DataviewState.None;
		UpdateDataViewState();
	}
}

public void UpdateDataViewState () {
	// Object updates run between EnterSimulationData and ExitSimulationData; the finally block
	// makes sure Exit runs even if an object throws.
	m_gameState.EnterSimulationData();
	try{
		MapDivision[,] divisions = m_gameState.m_objectManager.m_divisions;
		for(int i = 0; i < divisions.GetLength(0); i++){
			for(int j = 0; j < divisions.GetLength(1); j++){
				MapDivision div = divisions[i, j];
				for (int k = 0; k < div.m_largeObjectNum; k++) {
					div.m_largeObjects[k].DataViewStateUpdated(m_gameState.m_dataManager.m_dataviewState, m_gameState.m_dataManager.m_dataviewGroup, m_gameState.m_dataManager.m_dataviewGroup2, m_gameState.m_dataManager.m_dataviewGroup3, m_gameState.m_dataManager.m_dataviewTime, m_gameState.m_dataManager.m_dataviewCompany);
				}
			}
		}
	}finally{
		m_gameState.ExitSimulationData();
	}
	// The minimap and this panel are refreshed so both show the new state.
	m_gameState.m_minimapRenderer.ForceUpdate();
	m_needRefresh = true;
}

private void OnSelectPage (string page) {
	// Leaving the map-data page clears the overlay unless keep-active is checked; entering it
	// restores m_dataViewState if it differs.
	if(m_page == "mapdata" && page != "mapdata"){
		if(!m_keepActiveCheck.isChecked && m_gameState.m_dataManager.m_dataviewState != DataManager.DataviewState.None){
			m_gameState.m_dataManager.m_dataviewState = DataManager.DataviewState.None;
			UpdateDataViewState();
		}
	}else if(m_page != "mapdata" && page == "mapdata" && m_gameState.m_dataManager.m_dataviewState != m_dataViewState){
		m_gameState.m_dataManager.m_dataviewState = m_dataViewState;
		UpdateDataViewState();
	}
	// Assigned before Refresh because Refresh picks the page from m_page.
	m_page = page;
	Refresh();
}

private void OnCompanyGraphs (bool activated) {
	// Calls with false are ignored, so only the toggle being switched on changes the mode.
	if(activated){
		m_companyGraphs = true;
		Refresh();
	}
}

private void OnCityGraphs (bool activated) {
	if(activated){
		m_companyGraphs = false;
		Refresh();
	}
}

private void Update () {
	if(m_needRefresh){
		m_needRefresh = false;
		Refresh();
	}
}

private void OnHelp (string area) {
	// The help panel is opened with the area name prefixed by "info=".
	m_helpPanel.CreateInstance("info=" + area);
}

}
