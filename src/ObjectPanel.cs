/*
 * A dialog listing objects related to a container: the selection history, the passengers of a
 * vehicle or stop, the residents or workers of a building, or the vehicles of a depot or line.
 * Refresh collects up to 1024 entries into a reused buffer padded with nulls, sizes the control
 * grid to the non-null count, and binds each control to one object. The control for the selected
 * object is checked and disabled. For computed lists, a signature of the entries lets Refresh skip
 * rebuilding when nothing changed. Update calls Refresh when the selection changes and, except for
 * selection history, after 1.5 seconds. MiniViewport creates panels through CreateInstance, and
 * OnClose removes them from its list.
 */
using System;

using UnityEngine;

public class ObjectPanel : DialogWindow
{
	public enum ListType
	{
		SelectionHistory,
		Passengers,
		Residents,
		Workers,
		Vehicles
	}

	public ControlGrid m_controlGrid;
	public UILabel m_titleLabel;
	
	[NonSerialized] private GameState m_gameState;
	[NonSerialized] private InfoTool m_infoTool;
	
	[NonSerialized] public object m_container;
	[NonSerialized] public ListType m_type;
	[NonSerialized] public MiniViewport m_miniViewport;
	
	private float m_timer = 0;
	private object m_lastSelected;
	/// <summary>
	/// Shared 1024-slot buffer for the computed lists. Entries past the real count are null and are
	/// skipped when the grid is filled.
	/// </summary>
	private object[] m_objectBuffer;
	/// <summary>
	/// Signature of the list last built. Refresh returns early when the new signature equals it.
	/// </summary>
	private int m_lastID = 0;
	private UIPanel m_objectPanel;
	
	public ObjectPanel CreateInstance(MiniViewport miniViewport, object container, ListType type)
	{
		// The base class creates the window. The fields are set before Refresh runs because
		// Refresh reads m_type and m_container.
		ObjectPanel panel = (ObjectPanel) CreateInstance();
		
		panel.m_miniViewport = miniViewport;
		panel.m_container = container;
		panel.m_type = type;
		panel.Refresh();
		return panel;
	}
	
	private void Refresh()
	{
		// The scene lookups run on the first Refresh, which CreateInstance triggers right after
		// setting the fields.
		if (m_gameState == null) {
			m_gameState = GameObject.FindGameObjectWithTag("GameState").GetComponent<GameState>();
			m_infoTool = GameObject.FindGameObjectWithTag("PlayerTools").GetComponent<InfoTool>();
			m_objectPanel = m_controlGrid.GetComponent<UIPanel>();
		}
		
		object[] objects = null;
		
		if (m_type == ListType.SelectionHistory) {
			m_titleLabel.text = Locale.Get("GUI_SELECTION_HISTORY_TITLE");
			// Selection history has no signature check, so it is rebuilt on every Refresh.
			objects = m_infoTool.m_selectionHistory;
		}
		else if (m_type == ListType.Passengers) {
			int hashCode = 0;
			
			if (m_objectBuffer == null) m_objectBuffer = new object[1024];
			objects = m_objectBuffer;
			
			CitizenData citizen = m_gameState.m_cityManager.m_cityData.m_firstCitizen;
			int numObjects = 0;
			
			if (m_container is DepotData.Vehicle) {
				DepotData.Vehicle vehicle = (DepotData.Vehicle) m_container;
				m_titleLabel.text = String.Format(Locale.Get("GUI_PASSENGER_LIST_TITLE"), vehicle.GetName());
				LineData.Vehicle other = vehicle.m_lineVehicle;
				if (other != null) {
					for ( ; citizen != null ; citizen = citizen.m_nextCitizen) {
						if (citizen.m_currentTransport == other) {
							// Each ID is mixed into the signature after the earlier ones are
							// scaled by a large prime, so lists that differ give different
							// signatures (a plain XOR gives IDs 1 and 2 the signature of ID 3).
							hashCode = hashCode * 16777619 ^ citizen.m_citizenID;
							objects[numObjects++] = citizen;
							// Collection stops at 1024 matches, the size of the buffer.
							if (numObjects == 1024) break;
						}
					}
				}
			}
			else if (m_container is StopData) {
				StopData stop = (StopData) m_container;
				m_titleLabel.text = String.Format(Locale.Get("GUI_PASSENGER_LIST_TITLE"), stop.GetName());
				for ( ; citizen != null ; citizen = citizen.m_nextCitizen) {
					LineData.Stop other = citizen.m_currentStop;
					if (other != null && other.m_stop == stop) {
						// Worked example of the signature: IDs 1 then 2 give 0*16777619^1 = 1,
						// then 1*16777619^2 = 16777617. The order 2 then 1 gives 33555239, so
						// order matters too.
						hashCode = hashCode * 16777619 ^ citizen.m_citizenID;
						objects[numObjects++] = citizen;
						if (numObjects == 1024) break;
					}
				}
			}
			
			// Clears slots left over from a longer earlier list so that stale objects are not
			// shown.
			while (numObjects < 1024) {
				objects[numObjects++] = null;
			}
			
			if (hashCode == m_lastID) {
				return;
			}
			m_lastID = hashCode;
		}
		else if (m_type == ListType.Residents) {
			int hashCode = 0;
			
			if (m_objectBuffer == null) m_objectBuffer = new object[1024];
			objects = m_objectBuffer;
			
			// Residents and workers require the container to be a BuildingData; any other type
			// fails this cast.
			BuildingData building = (BuildingData) m_container;
			m_titleLabel.text = String.Format(Locale.Get("GUI_RESIDENT_LIST_TITLE"), building.GetName());
			
			CitizenData citizen = m_gameState.m_cityManager.m_cityData.m_firstCitizen;
			int numObjects = 0;
			
			for ( ; citizen != null ; citizen = citizen.m_nextCitizen) {
				if (citizen.m_home == building) {
					hashCode = hashCode * 16777619 ^ citizen.m_citizenID;
					objects[numObjects++] = citizen;
					if (numObjects == 1024) break;
				}
			}
			
			while (numObjects < 1024) {
				objects[numObjects++] = null;
			}
			
			if (hashCode == m_lastID) {
				return;
			}
			m_lastID = hashCode;
		}
		else if (m_type == ListType.Workers) {
			int hashCode = 0;
			
			if (m_objectBuffer == null) m_objectBuffer = new object[1024];
			objects = m_objectBuffer;
			
			BuildingData building = (BuildingData) m_container;
			m_titleLabel.text = String.Format(Locale.Get("GUI_WORKER_LIST_TITLE"), building.GetName());
			
			CitizenData citizen = m_gameState.m_cityManager.m_cityData.m_firstCitizen;
			int numObjects = 0;
			
			for ( ; citizen != null ; citizen = citizen.m_nextCitizen) {
				if (citizen.m_workPlace == building) {
					hashCode = hashCode * 16777619 ^ citizen.m_citizenID;
					objects[numObjects++] = citizen;
					if (numObjects == 1024) break;
				}
			}
			
			while (numObjects < 1024) {
				objects[numObjects++] = null;
			}
			
			if (hashCode == m_lastID) {
				return;
			}
			m_lastID = hashCode;
		}
		else if (m_type == ListType.Vehicles) {
			int hashCode = 0;
			
			if (m_objectBuffer == null) m_objectBuffer = new object[1024];
			objects = m_objectBuffer;
			
			int numObjects = 0;
			
			if (m_container is DepotData) {
				DepotData depot = (DepotData) m_container;
				m_titleLabel.text = String.Format(Locale.Get("GUI_VEHICLE_LIST_TITLE"), depot.GetName());
				DepotData.Vehicle[] vehicles = depot.m_vehicles;
				if (vehicles != null) {
					foreach (DepotData.Vehicle vehicle in vehicles) {
						// Depot vehicles have no citizen ID, so their GetHashCode feeds the
						// signature instead.
						hashCode = hashCode * 16777619 ^ vehicle.GetHashCode();
						objects[numObjects++] = vehicle;
						if (numObjects == 1024) break;
					}
				}
			}
			else if (m_container is LineData) {
				LineData line = (LineData) m_container;
				m_titleLabel.text = String.Format(Locale.Get("GUI_VEHICLE_LIST_TITLE"), line.GetName());
				LineData.Vehicle[] vehicles = line.m_vehicles;
				if (vehicles != null) {
					foreach (LineData.Vehicle v1 in vehicles) {
						// Line vehicles are listed as their depot vehicles. Any line vehicle
						// without a depot vehicle is left out.
						DepotData.Vehicle v2 = v1.m_depotVehicle;
						if (v2 != null) {
							hashCode = hashCode * 16777619 ^ v2.GetHashCode();
							objects[numObjects++] = v2;
						}
						if (numObjects == 1024) break;
					}
				}
			}
			
			while (numObjects < 1024) {
				objects[numObjects++] = null;
			}
			
			if (hashCode == m_lastID) {
				return;
			}
			
			m_lastID = hashCode;
		}
		
		// Non-null entries are counted first so the grid can create that many controls before the
		// second pass binds them.
		m_controlGrid.m_number = 0;
		if (objects != null) {
			foreach (object objectValue in objects) {
				if (objectValue != null) {
					m_controlGrid.m_number++;
				}
			}
		}
		m_controlGrid.Refresh();
		
		int indexCount = 0;
		if (objects != null) {
			foreach (object objectValue in objects) {
				if (objectValue != null) {
					InfoViewLabel controlLabel = m_controlGrid.m_controls[indexCount].GetComponentInChildren<InfoViewLabel>();
					controlLabel.m_selectedObject = null;
					
					Checkbox controlCheckbox = m_controlGrid.m_controls[indexCount].GetComponent<Checkbox>();
					// The selected object's row is checked and disabled; every other row is
					// unchecked and enabled.
					controlCheckbox.enabled = m_infoTool.SelectedObject != objectValue;
					controlCheckbox.ForceChecked(m_infoTool.SelectedObject == objectValue);
					
					controlLabel.m_selectedObject = objectValue;
					controlLabel.m_panel = m_objectPanel;
					controlLabel.Refresh();
					indexCount++;
				}
			}
		}
		
		m_lastSelected = m_infoTool.SelectedObject;
		m_timer = 0;
	}
	
	void Update()
	{
		if (m_infoTool.SelectedObject != m_lastSelected) {
			// Inverting the stored signature guarantees it differs from any recomputed one, since
			// ~x never equals x. This forces a rebuild that updates which row is checked.
			m_lastID = ~m_lastID;
			Refresh();
		}
		else if (m_type != ListType.SelectionHistory) {
			// This is to show new changes in passenger lists
			m_timer += Time.deltaTime;
			if (m_timer >= 1.5f) {
				Refresh();
			}
		}
	}
	
	void OnClose()
	{
		if (m_miniViewport != null) {
			// The panel is removed from the viewport list first, so ToggleObjectPanel never finds
			// a destroyed panel.
			m_miniViewport.m_objectPanels.Remove(this);
		}
		Destroy(gameObject);
	}
}
