/*
 * Implements the information tool. Each frame, LateUpdate raycasts from the mouse into HUD and
 * world layers, resolves the hit component to a simulation object and stores it as the hover
 * object that feeds the tooltip. A primary click in OnGUI turns the hover object into the
 * selection through SelectedObject, which plays a sound, moves the object to the front of a
 * 32-entry selection history and opens or raises its selection panel. FormatObjectInfo builds
 * colored, multi-level text for any object and numbers clickable links through FormatLink, so a
 * caller can pass back which link is hovered. DoubleClick opens line and depot panels or a rename
 * dialog, whose confirmation, OnNameOK, records the name in a capped recent-names list and queues
 * a SetNameAction.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;

[SettingsTargetAttribute]
public class InfoTool : ToolBaseAnchored {
	/// <summary>
	/// Only DoubleClick uses this button: it presses it before opening a panel or dialog while the
	/// line bar is hidden. DoubleClick does nothing if this field or m_lineBar is unset.
	/// </summary>
	public IconBarButton m_transportButton;
	public LineBar m_lineBar;
	public InputDialog m_inputDialog;
	/// <summary>
	/// Portrait icons that UpdatePortraitIcon puts on the caller's material, one per object kind
	/// handled by FormatObjectInfo; m_genericIcon also covers unknown objects and an empty
	/// selection.
	/// </summary>
	public Texture2D m_buildingIcon;
	public Texture2D m_roadIcon;
	public Texture2D m_genericIcon;
	public Texture2D m_depotIcon;
	public Texture2D m_lineIcon;
	public Texture2D m_stopIcon;
	public Texture2D m_vehicleIcon;
	public SelectionPanel m_objectPanelPrefab;
	/// <summary>
	/// Played by the SelectedObject setter: the select sound when the new value is non-null, the
	/// cancel sound when the selection is cleared.
	/// </summary>
	public AudioClip m_selectSound;
	public AudioClip m_cancelSound;
	/// <summary>
	/// Open panels keyed by the object they show; a second request for the same object toggles or
	/// raises that panel instead of creating another.
	/// </summary>
	[System.NonSerialized]
	public Dictionary<object, SelectionPanel> m_selectionPanels;
	/// <summary>
	/// The object under the mouse, recomputed by LateUpdate each frame and reduced to data objects
	/// such as ObjectData, leading VehicleData or CharacterData rather than scene components.
	/// </summary>
	[System.NonSerialized]
	private object m_mouseOverObject;
	[System.NonSerialized]
	private object m_selectedObject;
	/// <summary>
	/// Recent selections, most recent first, allocated at 32 slots on the first selection; an
	/// object appears at most once because UpdateSelection moves repeats to the front.
	/// </summary>
	[System.NonSerialized]
	public object[] m_selectionHistory;
	[System.NonSerialized]
	private Camera m_mainCamera;
	[System.NonSerialized]
	private PlayerBase m_player;
	private float m_lastTime;
	/// <summary>
	/// How many steps SelectPrevious has gone back; reset to 0 whenever a different object is
	/// selected through SelectedObject.
	/// </summary>
	private int m_historyPosition;
	/// <summary>
	/// Recently used numbers and names, newest first, at most 32 entries each; marked as settings
	/// so GlobalSettings handles them once Awake has registered this instance.
	/// </summary>
	[Setting]
	private int[] m_numberHistory;
	[Setting]
	private string[] m_nameHistory;
	/// <summary>
	/// Created only in editor mode; outside it this stays null, and OnToolGUI passes null to
	/// GUI.Box.
	/// </summary>
	[System.NonSerialized]
	private Texture2D m_minimapTexture;
	/// <summary>
	/// Reusable buffer of 256 entries that the transport manager fills with the lines covering a
	/// building; GetCoverage nulls out each entry it reads.
	/// </summary>
	[System.NonSerialized]
	private LineData[] m_lineBuffer;

	protected override void Awake () {
		base.Awake ();
		// Registers for both global and session settings so the history arrays are read and
		// written by GlobalSettings; OnDestroy unregisters.
		GlobalSettings.Register (this, SettingFlags.Global | SettingFlags.Session);
		// Both lookups expect objects tagged MainCamera and Player that carry these components.
		// The camera casts the mouse rays in LateUpdate, and the player is passed as the author of
		// rename actions.
		m_mainCamera = GameObject.FindGameObjectWithTag ("MainCamera").GetComponent<Camera>();
		m_player = GameObject.FindGameObjectWithTag ("Player").GetComponent<PlayerBase>();
		m_selectionPanels = new Dictionary<object, SelectionPanel>();
		m_lineBuffer = new LineData[256];
		if (SessionData.m_editorMode) {
			// In the editor the minimap starts as a uniform gray 256 by 256 image until
			// UpdateTexture copies real pixels in; Apply uploads the SetPixel writes.
			m_minimapTexture = new Texture2D (256, 256, TextureFormat.ARGB32, false);
		
			for (int i = 0; i < 256; i++)
				for (int j = 0; j < 256; j++)
					m_minimapTexture.SetPixel (j, i, Color.gray);
			m_minimapTexture.Apply ();
		}
	}

	void OnDestroy () {
		GlobalSettings.Unregister (this);
		m_selectionPanels = null;
	}
	
	public void OpenSelectionPanel (object o) {
		OpenSelectionPanel (o, false);
	}

	/// <summary>
	/// Toggles the panel for o. An existing panel is raised when forceOpen is set and is otherwise
	/// sent OnClose. A new panel is created under the object tagged DialogWindows and recorded only
	/// when none exists. A null o is ignored, so clearing the selection opens nothing.
	/// </summary>
	public void OpenSelectionPanel (object o, bool forceOpen) {
		if (o == null)
			return;
		
		SelectionPanel panel;
		if (m_selectionPanels.TryGetValue (o, out panel)) {
			if (forceOpen)
				panel.BringToFront (true);
			else
				panel.SendMessage ("OnClose", SendMessageOptions.DontRequireReceiver);
			return;
		}
		
		if (m_objectPanelPrefab != null) {
			GameObject popup = GameObject.FindGameObjectWithTag ("DialogWindows");
		
			panel = m_objectPanelPrefab.CreateInstance (popup.transform, o);
			m_selectionPanels.Add (o, panel);
		}
	}
	
	/// <summary>
	/// Joins the numbers with '|' in newest-first order, so {7, 12, 3} gives "7|12|3"; a null or
	/// empty history gives an empty string.
	/// </summary>
	public string GetNumberHistory () {
		if (m_numberHistory == null || m_numberHistory.Length == 0)
			return string.Empty;
		
		string history = m_numberHistory[0].ToString ();
		for (int i = 1; i < m_numberHistory.Length; i++)
			history += "|" + m_numberHistory[i].ToString ();
		return history;
	}
	
	/// <summary>
	/// Gives the same '|'-joined form for names; only a null array needs a special case, since
	/// joining an empty array already yields an empty string.
	/// </summary>
	public string GetNameHistory () {
		if (m_nameHistory == null)
			return string.Empty;
		return string.Join ("|", m_nameHistory);
	}
	
	/// <summary>
	/// Keeps a move-to-front list capped at 32. A number already present moves to index 0 while the
	/// entries before it shift one place right, so {4, 9, 2} plus 2 becomes {2, 4, 9}. A new number
	/// goes into a new array one longer, up to 32, so at 32 entries the oldest falls off the end.
	/// </summary>
	public void AddToNumberHistory (int number) {
		int pos = -1;
		if (m_numberHistory != null) {
			for (int i = 0; i < m_numberHistory.Length; i++) {
				if (m_numberHistory[i] == number) {
					pos = i;
					break;
				}
			}
		}
		if (pos != -1) {
			for (int i = pos; i > 0; i--)
				m_numberHistory[i] = m_numberHistory[i - 1];
			m_numberHistory[0] = number;
		}
		else {
			// With a null history this makes a one-element array, and the copy loop below does not
			// run, so the null array is never read.
			int[] newHistory = new int[m_numberHistory != null ? Mathf.Min (32, m_numberHistory.Length + 1) : 1];
			for (int i = 1; i < newHistory.Length; i++)
				newHistory[i] = m_numberHistory[i - 1];
			newHistory[0] = number;
			m_numberHistory = newHistory;
		}
	}
	
	/// <summary>
	/// Applies the same move-to-front rule and 32-entry cap as AddToNumberHistory, comparing names
	/// by string value.
	/// </summary>
	public void AddToNameHistory (string name) {
		int pos = -1;
		if (m_nameHistory != null) {
			for (int i = 0; i < m_nameHistory.Length; i++) {
				if (m_nameHistory[i] == name) {
					pos = i;
					break;
				}
			}
		}
		if (pos != -1) {
			for (int i = pos; i > 0; i--)
				m_nameHistory[i] = m_nameHistory[i - 1];
			m_nameHistory[0] = name;
		}
		else {
			string[] newHistory = new string[m_nameHistory != null ? Mathf.Min (32, m_nameHistory.Length + 1) : 1];
			for (int i = 1; i < newHistory.Length; i++)
				newHistory[i] = m_nameHistory[i - 1];
			newHistory[0] = name;
			m_nameHistory = newHistory;
		}
	}
	
	/// <summary>
	/// Setting a different object plays the select or cancel sound, resets the back-step position
	/// and records the object in the history. The panel call runs even when the value is unchanged,
	/// so reselecting the same object raises its panel.
	/// </summary>
	public object SelectedObject {
		get {
			return m_selectedObject;
		}
		set {
			if (m_selectedObject != value) {
				m_gameState.m_localPlayer.PlayFeedbackSound (value != null ? m_selectSound : m_cancelSound);
				m_selectedObject = value;
				m_historyPosition = 0;
				UpdateSelection ();
			}
			OpenSelectionPanel (value, true);
		}
	}
	
	/// <summary>
	/// Steps one entry further back in the history without going through the setter, so no sound
	/// plays and no panel opens. UpdateSelection then moves the chosen object to the front, so each
	/// step reorders the history. From [A, B, C] at position 0, one step selects B and leaves [B,
	/// A, C]; the next selects C and leaves [C, B, A]. Stepping stops at the end of the array or at
	/// an empty slot.
	/// </summary>
	public void SelectPrevious () {
		if (m_selectionHistory == null)
			return;
		if (m_selectionHistory.Length == 0)
			return;
		
		int position = m_historyPosition + 1;
		if (position >= m_selectionHistory.Length)
			return;
		
		if (m_selectionHistory[position] == null)
			return;
		
		m_historyPosition = position;
		m_selectedObject = m_selectionHistory[position];
		UpdateSelection ();
	}
	
	/// <summary>
	/// Draws the tool's options only after the game has started: a slider bound directly to the
	/// city's private car multiplier, then a square minimap box whose width follows the layout.
	/// </summary>
	public override void OnToolGUI () {
		if (!m_gameState.m_gameStarted)
			return;
		
		GUILayout.BeginVertical ();
		ShowSlider (Locale.Get ("ID_PRIVATE_CAR_FACTOR"), ref m_gameState.m_cityManager.m_cityData.m_privateCarMultiplier, 1, 200);
		GUILayout.EndVertical ();
		GUILayout.FlexibleSpace ();
		GUILayout.BeginVertical ();
		GUILayout.Label (Locale.Get ("ID_MINIMAP"));
		Rect aspectRect = GUILayoutUtility.GetAspectRect (1.0f);
		GUI.Box (aspectRect, m_minimapTexture);
		GUILayout.EndVertical ();
	}
	
	/// <summary>
	/// Shows a slider and an editable number for the same value. A parsable typed number overrides
	/// the slider for this frame, and the result is clamped, so typing 250 with max 200 stores 200.
	/// The {0,3} format right-aligns to three characters, such as "  5", and int.TryParse accepts
	/// that padding.
	/// </summary>
	private void ShowSlider (string label, ref int val, int min, int max) {
		GUILayout.BeginHorizontal ();
		GUILayout.Label (label);
		val = Mathf.RoundToInt (GUILayout.HorizontalSlider ((float)val, (float)min, (float)max));
		string text = string.Format ("{0,3}", val);
		text = GUILayout.TextField (text, GUI.skin.label);
		int parsed;
		if (int.TryParse (text, out parsed))
			val = parsed;
		val = Mathf.Clamp (val, min, max);
		GUILayout.EndHorizontal ();
	}

	/// <summary>
	/// Copies the minimap renderer's pixels into the editor minimap when a read is available,
	/// forcing every alpha to 255 so the image is opaque. EndRead sits in finally, so the read is
	/// released even if SetPixels32 throws; Apply runs only after a successful copy.
	/// </summary>
	public void UpdateTexture () {
		Color32[] pixels = m_gameState.m_minimapRenderer.BeginReadIfAvailable (false);
		if (pixels == null)
			return;
		try {
			for (int i = 0; i < pixels.Length; i++)
				pixels[i].a = 255;
			m_minimapTexture.SetPixels32 (pixels);
		}
		finally {
			m_gameState.m_minimapRenderer.EndRead ();
		}
		m_minimapTexture.Apply (false);
	}

	/// <summary>
	/// Turns clicks into selection changes, only once the game has started and tool mouse input is
	/// enabled.
	/// </summary>
	protected void OnGUI () {
		if (!m_gameState.m_gameStarted)
			return;
		
		Event current = Event.current;
		if (SettingsManager.GetKeyDown (SettingsManager.InputKeyType.ToolActionPrimary, current)
			&& m_toolsController.m_enableMouseInput && m_mouseOverObject != null) {
			// Recomputes the hover object for the current mouse position before using it, so the
			// click acts on what is under the cursor now.
			LateUpdate ();
			
			object selectedObject = m_mouseOverObject;
			// A clicked vehicle selects its citizen driver, or otherwise the depot vehicle behind
			// its line assignment. A vehicle with no line vehicle resolves to null, which clears
			// the selection.
			if (selectedObject is VehicleData) {
				VehicleData vehicle = (VehicleData)selectedObject;
				if (vehicle.m_owner is CitizenData)
					selectedObject = vehicle.m_owner;
				else {
					LineData.Vehicle lineVehicle = vehicle.m_lineVehicle;
					DepotData.Vehicle depotVehicle = lineVehicle != null ? lineVehicle.m_depotVehicle : null;
					selectedObject = depotVehicle;
				}
			}
			else if (selectedObject is CharacterData) {
				// A clicked character selects its owner instead.
				CharacterData character = (CharacterData)selectedObject;
				selectedObject = character.m_owner;
			}
			SelectedObject = selectedObject;
		}
		// The secondary action clears the selection and plays the cancel sound if something was
		// selected.
		if (SettingsManager.GetKeyDown (SettingsManager.InputKeyType.ToolActionSecondary, current)
			&& m_toolsController.m_enableMouseInput) {
			SelectedObject = null;
		}
	}
	
	/// <summary>
	/// Moves the selected object to the front of the history. Entries shift right until the slot
	/// that held the same object is overwritten, or until all 32 slots have shifted, which drops
	/// the last one. Selecting B in [A, B, C] writes B to slot 0 and A to slot 1, then stops on
	/// reading B, leaving [B, A, C]; selecting a new D gives [D, A, B, C].
	/// </summary>
	private void UpdateSelection () {
		if (m_selectedObject == null)
			return;
		if (m_selectionHistory == null)
			m_selectionHistory = new object[32];
		object swap = m_selectedObject;
		for (int i = 0; i < 32; i++) {
			object temp = m_selectionHistory[i];
			m_selectionHistory[i] = swap;
			swap = temp;
			if (temp == m_selectedObject)
				break;
		}
	}

	/// <summary>
	/// Acts on the selection only when it belongs to a company with a local player. If the line bar
	/// is hidden, the transport button is pressed first; then a line or depot gets its panel
	/// raised, and a stop or depot vehicle gets a rename dialog. If the line bar is visible, lines
	/// and depots toggle their panel instead, and no button press is sent.
	/// </summary>
	public void DoubleClick () {
		if (m_lineBar == null || m_transportButton == null)
			return;

		if (!m_lineBar.gameObject.active) {
			if (m_selectedObject is LineData) {
				LineData line = (LineData)m_selectedObject;
				if (!(line.m_owner is CompanyData) || ((CompanyData)line.m_owner).m_localPlayer == null)
					return;
				m_transportButton.SendMessage ("OnPress", true);
				OpenSelectionPanel (line, true);
			}
			else if (m_selectedObject is DepotData) {
				DepotData depot = (DepotData)m_selectedObject;
				if (!(depot.m_owner is CompanyData) || ((CompanyData)depot.m_owner).m_localPlayer == null)
					return;
				m_transportButton.SendMessage ("OnPress", true);
				OpenSelectionPanel (depot, true);
			}
			else if (m_selectedObject is StopData) {
				StopData stop = (StopData)m_selectedObject;
				if (!(stop.m_owner is CompanyData) || ((CompanyData)stop.m_owner).m_localPlayer == null)
					return;
				m_transportButton.SendMessage ("OnPress", true);
				// The dialog takes comma-separated key=value options, so commas in names and in
				// the history are replaced with '<' to keep them from splitting the option list.
				// OnNameOK is named as the confirm handler, and empty input is allowed.
				m_inputDialog.CreateInstance (gameObject,
					"ok=OnNameOK,allow-empty," +
					"title-parameter=" + stop.GetName().Replace (',', '<') + "," +
					"title=editnamepattern," +
					"max-length=16," +
					"input=" + (stop.m_name != null ? stop.m_name.Replace (',', '<') : string.Empty) + "," +
					"history=" + GetNameHistory().Replace (',', '<'));
			}
			else if (m_selectedObject is DepotData.Vehicle) {
				DepotData.Vehicle vehicle = (DepotData.Vehicle)m_selectedObject;
				if (!(vehicle.m_depot.m_owner is CompanyData) || ((CompanyData)vehicle.m_depot.m_owner).m_localPlayer == null)
					return;
				m_transportButton.SendMessage ("OnPress", true);
				m_inputDialog.CreateInstance (gameObject,
					"ok=OnNameOK,allow-empty," +
					"title-parameter=" + vehicle.GetName().Replace (',', '<') + "," +
					"title=editnamepattern," +
					"max-length=16," +
					"input=" + (vehicle.m_name != null ? vehicle.m_name.Replace (',', '<') : string.Empty) + "," +
					"history=" + GetNameHistory().Replace (',', '<'));
			}
		}
		else {
			// Without forceOpen, an already open panel is closed rather than raised.
			if (m_selectedObject is LineData) {
				LineData line = (LineData)m_selectedObject;
				if (!(line.m_owner is CompanyData) || ((CompanyData)line.m_owner).m_localPlayer == null)
					return;
				OpenSelectionPanel (line);
			}
			else if (m_selectedObject is DepotData) {
				DepotData depot = (DepotData)m_selectedObject;
				if (!(depot.m_owner is CompanyData) || ((CompanyData)depot.m_owner).m_localPlayer == null)
					return;
				OpenSelectionPanel (depot);
			}
			else if (m_selectedObject is StopData) {
				StopData stop = (StopData)m_selectedObject;
				if (!(stop.m_owner is CompanyData) || ((CompanyData)stop.m_owner).m_localPlayer == null)
					return;
				m_inputDialog.CreateInstance (gameObject,
					"ok=OnNameOK,allow-empty," +
					"title-parameter=" + stop.GetName().Replace (',', '<') + "," +
					"title=editnamepattern," +
					"max-length=16," +
					"input=" + (stop.m_name != null ? stop.m_name.Replace (',', '<') : string.Empty) + "," +
					"history=" + GetNameHistory().Replace (',', '<'));
			}
			else if (m_selectedObject is DepotData.Vehicle) {
				DepotData.Vehicle vehicle = (DepotData.Vehicle)m_selectedObject;
				if (!(vehicle.m_depot.m_owner is CompanyData) || ((CompanyData)vehicle.m_depot.m_owner).m_localPlayer == null)
					return;
				m_inputDialog.CreateInstance (gameObject,
					"ok=OnNameOK,allow-empty," +
					"title-parameter=" + vehicle.GetName().Replace (',', '<') + "," +
					"title=editnamepattern," +
					"max-length=16," +
					"input=" + (vehicle.m_name != null ? vehicle.m_name.Replace (',', '<') : string.Empty) + "," +
					"history=" + GetNameHistory().Replace (',', '<'));
			}
		}
	}

	/// <summary>
	/// Handles confirmation for the dialog opened by DoubleClick. It records the name in the
	/// history, then queues a SetNameAction for whatever is selected at confirmation time: a stop
	/// with id -1, or a depot vehicle through its depot and vehicle id. A visible line bar is
	/// refreshed so it shows the new name.
	/// </summary>
	private void OnNameOK (string name) {
		AddToNameHistory (name);
		if (m_selectedObject is StopData) {
			StopData stop = (StopData)m_selectedObject;
			m_gameState.m_actionManager.AddAction (
				new SetNameAction (stop, -1, stop.m_number, name, m_player));
			if (m_lineBar.gameObject.active)
				m_lineBar.Refresh ();
		}
		else if (m_selectedObject is DepotData.Vehicle) {
			DepotData.Vehicle vehicle = (DepotData.Vehicle)m_selectedObject;
			m_gameState.m_actionManager.AddAction (
				new SetNameAction (vehicle.m_depot, vehicle.m_id, vehicle.m_number, name, m_player));
			if (m_lineBar.gameObject.active)
				m_lineBar.Refresh ();
		}
	}

	/// <summary>
	/// Recomputes the hover object each frame. It is skipped before the game starts or while the
	/// action manager holds the local lock, in which case the previous hover object stays.
	/// </summary>
	private void LateUpdate () {
		if (!m_gameState.m_gameStarted)
			return;
		if (m_gameState.m_actionManager.GetLocalLock ())
			return;
		
		// Clears any tool error left from the previous frame.
		setError (null, null, ToolError.NoError, Vector3.zero);
		
		Vector3 screenPos = Input.mousePosition;
		Ray ray = m_mainCamera.ScreenPointToRay (screenPos);
		object node;
		Vector3 hit;
		
		bool found = false;
		RaycastHit unityHit;
		// HUD colliders are tested first with the physics engine. Only on a miss does the object
		// manager raycast the dynamic, road, building and prop layers, limited to the layers the
		// camera renders.
		found = Physics.Raycast (ray, out unityHit, 100000, 1 << LayerMask.NameToLayer ("HUD"));
		node = unityHit.collider;
		hit = unityHit.point;
		
		if (!found)
			found = m_gameState.m_objectManager.Raycast (ray, out node, out hit, 20000, ((1 << LayerMask.NameToLayer ("Dynamic")) | (1 << LayerMask.NameToLayer ("Roads")) | (1 << LayerMask.NameToLayer ("Buildings")) | (1 << LayerMask.NameToLayer ("Props"))) & m_mainCamera.cullingMask);

		// Simulation data is read only between EnterSimulationData and ExitSimulationData; the
		// finally block makes the exit run even if resolution throws.
		m_gameState.EnterSimulationData ();
		try {
			if (found)
				m_mouseOverObject = node;
			else
				m_mouseOverObject = null;
			
			HudObject hudObject = null;
			// Resolves the hit into one object. A component hit maps to its MapObject,
			// TransportObject, VehicleObject or CharacterObject. If nothing matches, the loop
			// retries with the parent transform, climbing the hierarchy until something resolves
			// or no parent is left.
			while (m_mouseOverObject != null) {
				Component layerSelector = null;
				Component collider = m_mouseOverObject as Component;
				if (collider != null) {
					hudObject = collider.GetComponent<HudObject> ();
					MapObject mapObject;
					TransportObject transportObject;
					VehicleObject vehicleObject;
					CharacterObject characterObject;
					// A HUD collider points at its world game object; it stays the hover HUD
					// object only if that object has a map or transport component.
					if (hudObject != null) {
						mapObject = hudObject.m_gameObject.GetComponent<MapObject> ();
						transportObject = hudObject.m_gameObject.GetComponent<TransportObject> ();
						if (mapObject == null && transportObject == null)
							hudObject = null;
						vehicleObject = null;
						characterObject = null;
					}
					else {
						// Vehicle and character components are also looked for on the direct
						// parent of the collider.
						mapObject = collider.GetComponent<MapObject> ();
						transportObject = null;
						vehicleObject = collider.GetComponent<VehicleObject> ();
						if (vehicleObject == null && collider.transform.parent != null)
							vehicleObject = collider.transform.parent.GetComponent<VehicleObject> ();
						characterObject = collider.GetComponent<CharacterObject> ();
						if (characterObject == null && collider.transform.parent != null)
							characterObject = collider.transform.parent.GetComponent<CharacterObject> ();
					}
					layerSelector = collider.transform.parent;
					collider = null;
					// Later matches override earlier ones, so a character beats a vehicle, a
					// vehicle beats a transport object, and a transport object beats a map object.
					if (mapObject != null)
						collider = mapObject;
					if (transportObject != null)
						collider = transportObject;
					if (vehicleObject != null) {
						// Follows the leader chain to the vehicle with no leader and takes that
						// vehicle's game object.
						for (VehicleData vehicle = vehicleObject.m_vehicleData; vehicle != null; vehicle = vehicle.m_leader)
							vehicleObject = vehicle.m_gameObject;
						collider = vehicleObject;
					}
					if (characterObject != null)
						collider = characterObject;
					m_mouseOverObject = collider;
				}
				// Map objects are unwrapped to their ObjectData. An object id of 0 discards the
				// data, and a child of a stop resolves to the stop. A stop or depot supplies its
				// HUD marker when the hit did not come from one.
				ObjectData objectData = (m_mouseOverObject as ObjectData);
				if (m_mouseOverObject is MapObject)
					objectData = ((MapObject)m_mouseOverObject).m_objectData;
				if (objectData != null) {
					if (objectData != null && objectData.m_objectID == 0)
						objectData = null;
					if (objectData != null && objectData.m_parent is StopData)
						objectData = objectData.m_parent;
					if (objectData != null && hudObject == null) {
						MapObject mapObject = objectData.m_mapObject;
						if (mapObject is StopObject)
							hudObject = ((StopObject)mapObject).m_hudObject;
						else if (mapObject is DepotObject)
							hudObject = ((DepotObject)mapObject).m_hudObject;
					}
					// If objectData ended up null, this clears the hover object, so the loop
					// climbs to the parent next.
					m_mouseOverObject = objectData;
				}
				if (m_mouseOverObject != null)
					break;
				m_mouseOverObject = layerSelector;
			}
			
			// Highlights the HUD marker found above, or none.
			SetHoverHudObject (hudObject);
			
			// Remaining scene components are replaced by their data objects, so the tooltip and
			// OnGUI only ever see simulation data.
			if (m_mouseOverObject is MapObject)
				m_mouseOverObject = ((MapObject)m_mouseOverObject).m_objectData;
			else if (m_mouseOverObject is TransportObject)
				m_mouseOverObject = ((TransportObject)m_mouseOverObject).m_vehicleData;
			else if (m_mouseOverObject is VehicleObject)
				m_mouseOverObject = ((VehicleObject)m_mouseOverObject).m_vehicleData;
			else if (m_mouseOverObject is CharacterObject)
				m_mouseOverObject = ((CharacterObject)m_mouseOverObject).m_characterData;
			
			// Vehicles are reduced to the head of their leader chain, matching the object
			// resolution above.
			if (m_mouseOverObject is VehicleData) {
				VehicleData vehicle = (VehicleData)m_mouseOverObject;
				while (vehicle.m_leader != null)
					vehicle = vehicle.m_leader;
				m_mouseOverObject = vehicle;
			}
			
			if (m_toolsController.m_tooltip != null)
				m_toolsController.m_tooltip.SetObject (m_mouseOverObject);
		}
		finally {
			m_gameState.ExitSimulationData ();
		}
		
		// In editor mode the minimap texture is refreshed here once per frame.
		if (SessionData.m_editorMode)
			UpdateTexture ();
	}
	
	/// <summary>
	/// Drops only the hover object; the selection and its history are kept.
	/// </summary>
	public override void Clear () {
		m_mouseOverObject = null;
	}

	/// <summary>
	/// Lists the passengers waiting at this stop for each line of the stop's owner that calls
	/// there. The first visit adds a row with the line link and that visit's count. Each later
	/// visit adds an extra row with its visit number, but only if a non-waypoint stop follows it in
	/// the stop list. For stop X on [X, W, S, X, Y] with W a waypoint, rows come from index 0 and
	/// from index 3, the latter numbered 2; if X were last in the list, its second visit would add
	/// nothing.
	/// </summary>
	public string GetPassengersByLine (StopData stop, ref object hoverLink, ref int hoverIndex, object[] links, ref int index) {
		string lineFormat = "\n\t\u0007· " + Locale.Get ("GUI_INFO_LINE_PASSENGERS_PATTERN1");
		string extraFormat = "\n\t" + "· " + Locale.Get ("GUI_INFO_LINE_PASSENGERS_PATTERN2");
		string result = string.Empty;
		LineData[] lines = null;
		m_gameState.m_transportManager.ListLines (ref lines, stop.m_owner as CompanyData);
		foreach (LineData line in lines) {
			LineData.Stop[] stops = line.m_stops;
			if (stops == null)
				continue;
			int count = 0;
			int j = stops.Length;
			int i = 0;
			while (i < j) {
				LineData.Stop s = stops[i];
				if (s.m_stop != stop) {
					i++;
					continue;
				}
				
				if (count++ == 0) {
					string name = FormatLink (line.GetName (), line, ref hoverLink, ref hoverIndex, links, ref index);
					result += string.Format (lineFormat, name, "[00EE00]" + s.m_passengerCount + "[-]");
					i++;
				}
				else {
					// Advances to the next non-waypoint stop and leaves i on it, so the outer loop
					// examines that stop next; reaching the end finishes this line.
					while (++i < j) {
						StopData next = stops[i].m_stop as StopData;
						if (next != null && !next.m_prefabObject.m_waypoint) {
							string name = FormatLink (line.GetName (), line, ref hoverLink, ref hoverIndex, links, ref index);
							result += string.Format (extraFormat, name, "[00EE00]" + s.m_passengerCount + "[-]", count);
							break;
						}
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Adds one row per line of the depot's owner that is served from this depot, showing running
	/// vehicles against m_vehiclesNeededTop. More than needed gets the first color tag, exactly
	/// enough the second, and fewer the third.
	/// </summary>
	public string GetVehiclesByLine (DepotData depot, ref object hoverLink, ref int hoverIndex, object[] links, ref int index) {
		string format = "\n\t" + "· " + Locale.Get ("GUI_INFO_LINE_VEHICLES_PATTERN");
		string format2 = Locale.Get ("GUI_INFO_LINE_VEHICLES_PATTERN2");
		string result = string.Empty;
		LineData[] lines = null;
		m_gameState.m_transportManager.ListLines (ref lines, depot.m_owner as CompanyData);
		foreach (LineData line in lines) {
			if (line.m_depot != depot)
				continue;
			
			LineData.Vehicle[] vehicles = line.m_vehicles;
			int count = vehicles != null ? vehicles.Length : 0;
			string name = FormatLink (line.GetName (), line, ref hoverLink, ref hoverIndex, links, ref index);
			string detail;
			if (count > line.m_vehiclesNeededTop)
				detail = "[FF0000]" + string.Format (format2, count, line.m_vehiclesNeededTop) + "[-]";
			else if (count == line.m_vehiclesNeededTop)
				detail = "[FFEE00]" + string.Format (format2, count, line.m_vehiclesNeededTop) + "[-]";
			else
				detail = "[00EE00]" + string.Format (format2, count, line.m_vehiclesNeededTop) + "[-]";
			result += string.Format (format, name, detail);
		}
		return result;
	}

	/// <summary>
	/// Lists line links for the first count entries of the shared buffer, sets each entry it reads
	/// to null, and skips entries that are already null.
	/// </summary>
	public string GetCoverage (BuildingData building, LineData[] lines, int count, ref object hoverLink, ref int hoverIndex, object[] links, ref int index) {
		string result = string.Empty;
		for (int i = 0; i < count; i++) {
			LineData line = lines[i];
			lines[i] = null;
			if (line == null)
				continue;
			string name = FormatLink (line.GetName (), line, ref hoverLink, ref hoverIndex, links, ref index);
			result += "\n\t" + "· " + name;
		}
		return result;
	}

	/// <summary>
	/// Maps a 0-100 density to a color tag in five bands with inclusive upper bounds 10, 30, 50 and
	/// 70; 45 falls in the third band, and anything above 70 gets the last.
	/// </summary>
	public string GetDensityColor (int percentage) {
		if (percentage <= 10)
			return "[00EE00]";
		if (percentage <= 30)
			return "[88EE00]";
		if (percentage <= 50)
			return "[FFEE00]";
		if (percentage <= 70)
			return "[FF8800]";
		return "[FF0000]";
	}
	
	/// <summary>
	/// Shows a plain icon on the portrait material: the icon becomes the main texture, the extra
	/// texture slots are cleared and the masked colors are set to white. This keeps anything from
	/// an earlier layered setup of the same material from showing through.
	/// </summary>
	private void UpdatePortraitIcon (Material material, Texture2D icon) {
		material.mainTexture = icon;
		material.SetTexture ("_MaskTex", null);
		material.SetTexture ("_MainTexB", null);
		material.SetTexture ("_MaskTexB", null);
		material.SetTexture ("_MainTexC", null);
		material.SetTexture ("_MainTexD", null);
		material.SetTexture ("_MainTexE", null);
		material.SetTexture ("_MainTexF", null);
		material.SetTexture ("_MaskTexF", null);
		material.SetTexture ("_MainTexG", null);
		material.SetTexture ("_MainTexH", null);
		material.SetTexture ("_MainTexI", null);
		material.SetTexture ("_MaskTexI", null);
		material.SetColor ("_MaskedColorR1", Color.white);
		material.SetColor ("_MaskedColorG0", Color.white);
		material.SetColor ("_MaskedColorB1", Color.white);
		material.SetColor ("_MaskedColorB0", Color.white);
	}

	/// <summary>
	/// Wraps text in a color tag that carries its link slot and records the link object in
	/// links[index], so a caller can map a hovered slot back to its object. The hovered link gets
	/// the highlight tag instead. If the hovered slot now holds a different object, the hover is
	/// reset to none through the ref parameters. With links null or full, the text is returned
	/// untagged and index does not advance.
	/// </summary>
	private string FormatLink (string text, object link, ref object hoverLink, ref int hoverIndex, object[] links, ref int index) {
		if (links == null || links.Length <= index)
			return text;
		if (hoverLink == link && hoverIndex == index) {
			links[index++] = link;
			return string.Format ("[FEFEFE]{0}[-]", text);
		}
		if (hoverIndex == index) {
			hoverLink = null;
			hoverIndex = -1;
		}
		// Splits index into three 2-bit digits, lowest first: index 6 gives a=2, b=1, c=0 and the
		// tag [A2A1A0]. Only 64 indices get distinct tags, since index 64 repeats index 0.
		int a = (index      ) & 3;
		int b = (index >> 2 ) & 3;
		int c = (index >> 4 ) & 3;
		links[index++] = link;
		return string.Format ("[A{0}A{1}A{2}]{3}[-]", a, b, c, text);
	}
	
	/// <summary>
	/// Looks up a localized name by prefab id, dropping one '-' suffix after each miss. For id
	/// "x-y-z" it tries OBJECT_NAME_x-y-z, then x-y, then x, and finally falls back to the generic
	/// vehicle label; a null prefab gets that label directly.
	/// </summary>
	public string GetVehicleName (VehicleObject prefab) {
		if (prefab == null)
			return Locale.Get ("GUI_ITEM_Vehicle");
		string id = prefab.m_id;
		while (true) {
			string result = Locale.TryGet ("OBJECT_NAME_" + id);
			if (result != null)
				return result;
			int index = id.LastIndexOf ('-');
			if (index == -1)
				break;
			id = id.Substring (0, index);
		}
		return Locale.Get ("GUI_ITEM_Vehicle");
	}
	
	/// <summary>
	/// Builds the text for one object at detail level len: 0 is the shortest form, 1 is what
	/// GetToolTip uses, and 2 or more is the full form. Each branch fills name, plusinfo for owner
	/// and identity lines, minusinfo for figures and linked lists, and details for one colored
	/// status line picked most severe first. A branch may also set the portrait icon, and the parts
	/// are combined at the end. Link slots restart at 0 on every call.
	/// </summary>
	public string FormatObjectInfo (object o, int len, Material icon, ref object hoverLink, ref int hoverIndex, object[] links) {
		string name = string.Empty;
		string plusinfo = string.Empty;
		string minusinfo = string.Empty;
		string details = null;
		int index = 0;
		
		if (o != null) {
			if (o is StopData) {
				StopData stop = (StopData)o;
				// At level 0 the name always shows the stop number, with the custom name added
				// when one is set.
				if (len == 0) {
					if (stop.m_name != null)
						name += string.Format (Locale.Get (stop.m_prefabObject.m_waypoint ? "GUI_WAYPOINT_PATTERN_NAME" : "GUI_STOP_PATTERN_NAME"), stop.m_number, stop.m_name);
					else
						name += string.Format (Locale.Get (stop.m_prefabObject.m_waypoint ? "GUI_WAYPOINT_PATTERN" : "GUI_STOP_PATTERN"), stop.m_number);
				}
				else {
					name += stop.GetName ();
				}
				if (stop.m_prefabObject.m_waypoint) {
					if (stop.m_owner != null)
						plusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_OWNER_PATTERN"), stop.m_owner.GetName ());
					if (len >= 2) {
						string model = Locale.TryGet ("OBJECT_NAME_" + stop.m_prefabObject.m_id);
						if (model != null)
							minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_MODEL_NAME_PATTERN"), model);
					}
					// Only the NotAttachedToTrack results 1 and 2 are shown, with 1 getting the
					// stronger tag.
					int notAttached = stop.NotAttachedToTrack ();
					if (notAttached == 1)
						details = "[FF0000]" + Locale.Get ("GUI_INFO_NOT_CONNECTED_TO_TRACK") + "[-]";
					else if (notAttached == 2)
						details = "[FFEE00]" + Locale.Get ("GUI_INFO_NOT_CONNECTED_TO_TRACK") + "[-]";
				}
				else {
					if (len == 0)
						plusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_PASSENGERS_WAITING_PATTERN"), stop.m_passengerCount);
					else {
						if (stop.m_owner != null)
							plusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_OWNER_PATTERN"), stop.m_owner.GetName ());
						if (len >= 2) {
							string model = Locale.TryGet ("OBJECT_NAME_" + stop.m_prefabObject.m_id);
							if (model != null)
								minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_MODEL_NAME_PATTERN"), model);
							minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_VALUE_PATTERN"), Locale.FormatMoneyShort (stop.GetValue ()));
							
							// The subtraction binds tighter than the shift, so the elapsed ticks
							// since building are shifted right by 10. The result is raised to at
							// least 1, so a stop built this tick causes no division by zero. The
							// average is total times ticks per day over this value, which is 1024
							// times the plain daily rate: 500 carried over exactly two days gives
							// 256000.
							long transport = m_gameState.m_simulationTime.Ticks - stop.m_buildTime >> 10;
                            if (transport <= 0)
								transport = 1;
							int speed = (int)(stop.m_totalTransported * TimeSpan.TicksPerDay / transport);
							minusinfo += "\n\n" + string.Format (Locale.Get ("GUI_INFO_TRANSPORTED_TODAY"), Locale.FormatNumberLarge (stop.m_transportedToday));
							minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_TRANSPORTED_TOTAL"), Locale.FormatNumberLarge (stop.m_totalTransported));
							minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_TRANSPORTED_AVERAGE"), Locale.FormatNumberFixed (speed));
						}
						if (stop.m_lineCount != 0) {
							minusinfo += "\n\n" + Locale.Get ("GUI_INFO_PASSENGERS_WAITING_TITLE");
							minusinfo += GetPassengersByLine (stop, ref hoverLink, ref hoverIndex, links, ref index);
						}
					}
					// The status checks run in this order: track unattached, angry passengers,
					// annoyed passengers, track partly attached, no line assigned. Only the first
					// that applies is shown.
					int notAttached = stop.NotAttachedToTrack ();
					if (notAttached == 1)
						details = "[FF0000]" + Locale.Get ("GUI_INFO_NOT_CONNECTED_TO_TRACK") + "[-]";
					else if (stop.m_angryCounter != 0)
						details = "[FF0000]" + Locale.Get ("GUI_INFO_PASSENGERS_UNHAPPY") + "[-]";
					else if (stop.m_annoyedCounter != 0)
						details = "[FFEE00]" + Locale.Get ("GUI_INFO_PASSENGERS_UNHAPPY") + "[-]";
					else if (notAttached == 2)
						details = "[FFEE00]" + Locale.Get ("GUI_INFO_NOT_CONNECTED_TO_TRACK") + "[-]";
					else if (stop.m_lineCount == 0)
						details = "[FFEE00]" + Locale.Get ("GUI_INFO_NOT_ASSIGNED") + "[-]";
				}
				if (icon != null)
					UpdatePortraitIcon (icon, m_stopIcon);
			}
			else if (o is DepotData) {
				DepotData depot = (DepotData)o;
				if (len == 0) {
					if (depot.m_name != null)
						name += string.Format (Locale.Get ("GUI_DEPOT_PATTERN_NAME"), depot.m_number, depot.m_name);
					else
						name += string.Format (Locale.Get ("GUI_DEPOT_PATTERN"), depot.m_number);
				}
				else {
					name += depot.GetName ();
				}
				if (depot.m_owner != null && len >= 1)
					plusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_OWNER_PATTERN"), depot.m_owner.GetName ());
				if (len >= 2) {
					string model = Locale.TryGet ("OBJECT_NAME_" + depot.m_prefabObject.m_id);
					if (model != null)
						minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_MODEL_NAME_PATTERN"), model);
				}
				// Free and total vehicle counts appear at every detail level.
				minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_VEHICLES_AVAILABLE_PATTERN"), depot.m_freeVehicles, depot.m_totalVehicles);
				if (len >= 1) {
					minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_MAINTENANCE_CAPACITY_PATTERN"), depot.m_capacity);
					if (len >= 2) {
						minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_VALUE_PATTERN"), Locale.FormatMoneyShort (depot.GetValue ()));
					}
					if (depot.m_lineCount != 0) {
						minusinfo += "\n\n" + Locale.Get ("GUI_INFO_VEHICLES_RUNNING_TITLE");
						minusinfo += GetVehiclesByLine (depot, ref hoverLink, ref hoverIndex, links, ref index);
					}
				}
				// m_outOfVehicles values 1, 2 and 3 each pick a distinct message; after those come
				// too many vehicles and no assigned line.
				if (depot.m_outOfVehicles == 1)
					details = "[FF0000]" + Locale.Get ("GUI_INFO_DEPARTURE_MISSED") + "[-]";
				else if (depot.m_outOfVehicles == 2)
					details = "[FFEE00]" + Locale.Get ("GUI_INFO_TOO_FEW_POWER_CARS") + "[-]";
				else if (depot.m_outOfVehicles == 3)
					details = "[FFEE00]" + Locale.Get ("GUI_INFO_TOO_FEW_TRAILER_CARS") + "[-]";
				else if (depot.m_tooManyVehicles)
					details = "[FFEE00]" + Locale.Get ("GUI_INFO_VEHICLES_DONT_FIT") + "[-]";
				else if (depot.m_lineCount == 0)
					details = "[FFEE00]" + Locale.Get ("GUI_INFO_NOT_ASSIGNED") + "[-]";
				if (icon != null)
					UpdatePortraitIcon (icon, m_depotIcon);
			}
			else if (o is LineData) {
				LineData line = (LineData)o;
				name += line.GetName ();
				if (len >= 1) {
					OwnerBase owner = line.m_owner;
					if (owner != null)
						plusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_OWNER_PATTERN"), owner.GetName ());
				}
				if (len >= 2) {
					// Money values are shifted right by 10 before formatting, so 10240 in m_income
					// shows as 10. Length is divided by 1000, and duration is converted from ticks
					// to whole minutes.
					minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_INCOME_PATTERN"), "[00EE00]" + Locale.FormatMoneyShort (line.m_income >> 10) + "[-]");
					minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_EXPENSES_PATTERN"), "[FF0000]" + Locale.FormatMoneyShort (line.m_expenses >> 10) + "[-]");
					minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_LINE_LENGTH_PATTERN"), Locale.FormatNumberFixed (line.m_lineLength / 1000));
					minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_LINE_DURATION_PATTERN"), Locale.FormatTimeHourMin ((int)(line.m_estimatedDuration / TimeSpan.TicksPerMinute)));
					minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_VEHICLES_NEEDED_MAX"), line.m_vehiclesNeededTop);
					minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_VEHICLES_NEEDED_AVG"), Locale.FormatNumberFixed (line.m_vehiclesNeededAvg));
					DepotData depot = line.m_depot;
					if (depot != null) {
						string dname = FormatLink (depot.GetName (), depot, ref hoverLink, ref hoverIndex, links, ref index);
						minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_ATTACHED_DEPOT"), dname);
					}
					
					long transport = m_gameState.m_simulationTime.Ticks - line.m_buildTime >> 10;
                    if (transport <= 0)
						transport = 1;
					int speed = (int)(line.m_totalTransported * TimeSpan.TicksPerDay / transport);
					minusinfo += "\n\n" + string.Format (Locale.Get ("GUI_INFO_TRANSPORTED_TODAY"), Locale.FormatNumberLarge (line.m_transportedToday));
					minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_TRANSPORTED_TOTAL"), Locale.FormatNumberLarge (line.m_totalTransported));
					minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_TRANSPORTED_AVERAGE"), Locale.FormatNumberFixed (speed));
				}
				// An inactive line shows only that status; otherwise the running-versus-needed
				// count uses the same three tags as GetVehiclesByLine.
				if (!line.m_active)
					details = "[FF0000]" + Locale.Get ("GUI_INFO_LINE_NOT_ACTIVE") + "[-]";
				else {
					LineData.Vehicle[] vehicles = line.m_vehicles;
					int count = vehicles != null ? vehicles.Length : 0;
					if (count > line.m_vehiclesNeededTop)
						details = "[FF0000]" + string.Format (Locale.Get ("GUI_INFO_VEHICLES_RUNNING_PATTERN2"), count, line.m_vehiclesNeededTop) + "[-]";
					else if (count == line.m_vehiclesNeededTop)
						details = "[FFEE00]" + string.Format (Locale.Get ("GUI_INFO_VEHICLES_RUNNING_PATTERN2"), count, line.m_vehiclesNeededTop) + "[-]";
					else
						details = "[00EE00]" + string.Format (Locale.Get ("GUI_INFO_VEHICLES_RUNNING_PATTERN2"), count, line.m_vehiclesNeededTop) + "[-]";
				}
				if (icon != null)
					UpdatePortraitIcon (icon, m_lineIcon);
			}
			else if (o is BuildingData) {
				BuildingData data = (BuildingData)o;
				name += data.GetName ();
				if (len >= 1 && data.m_owner != null)
					plusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_OWNER_PATTERN"), data.m_owner.GetName ());
				// Array lengths count slots; at level 2 the non-null entries are counted
				// separately as occupants.
				int resCount = 0;
				if (data.m_residents != null)
					resCount = data.m_residents.Length;
				int workCount = 0;
				if (data.m_employees != null)
					workCount = data.m_employees.Length;
				// At level 0 a building with both homes and workplaces shows only the larger
				// count, homes on a tie, and skips the coverage check below.
				if (len == 0 && resCount != 0 && workCount != 0) {
					if (resCount >= workCount)
						minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_HOMES_PATTERN"), resCount);
					else
						minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_WORKPLACES_PATTERN"), workCount);
				}
				else {
					if (len >= 2 || resCount != 0) {
						minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_HOMES_PATTERN"), resCount);
						if (len >= 2) {
							CitizenData[] residents = data.m_residents;
							if (residents != null) {
								int count = residents.Count (delegate (CitizenData inst) { return inst != null; });
								minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_RESIDENTS_PATTERN"), count);
							}
						}
					}
					if (len >= 2 || workCount != 0) {
						minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_WORKPLACES_PATTERN"), workCount);
						if (len >= 2) {
							CitizenData[] employees = data.m_employees;
							if (employees != null) {
								int count = employees.Count (delegate (CitizenData inst) { return inst != null; });
								minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_WORKERS_PATTERN"), count);
							}
						}
					}
					
					// The transport manager fills m_lineBuffer with the local player's lines
					// covering the building and returns how many. With none, the not-covered
					// status is set; the list itself appears only from level 1.
					int lines = m_gameState.m_transportManager.ListLines (m_lineBuffer, data.m_position, m_gameState.m_localPlayer.m_playerData.m_companyData);
					if (lines == 0)
						details = "[FF0000]" + Locale.Get ("GUI_INFO_NOT_COVERED") + "[-]";
					else {
						if (len >= 1) {
							minusinfo += "\n\n" + Locale.Get ("GUI_INFO_COVERED_LINES_TITLE");
							minusinfo += GetCoverage (data, m_lineBuffer, lines, ref hoverLink, ref hoverIndex, links, ref index);
						}
					}
				}
				if (icon != null)
					UpdatePortraitIcon (icon, m_buildingIcon);
			}
			else if (o is RoadBaseData) {
				RoadBaseData data = (RoadBaseData)o;
				name += data.GetName ();
				if (data.m_owner != null)
					plusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_OWNER_PATTERN"), data.m_owner.GetName ());
				if (len >= 2) {
					string model = data.GetModelName ();
					if (model != null)
						minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_TYPE_NAME_PATTERN"), model);
					minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_VALUE_PATTERN"), Locale.FormatMoneyShort (data.GetValue ()));
					minusinfo += "\n\n" + Locale.Get ("GUI_INFO_TRAFFIC_DENSITY_TITLE");
					int value, count;
					// Each GetData call returns a value and a count for one window: -1, then 0 to
					// 3, matching the now, hour, day, week and month labels.
					// value*100/max(1,count) gives a percentage, so 3 over a count of 10 gives 30,
					// the second band. A zero count yields 0 rather than dividing by zero.
					data.m_trafficDensity.GetData (out value, out count, -1);
					value = value * 100 / Mathf.Max (1, count);
					minusinfo += "\n\t· " + GetDensityColor (value) + string.Format (Locale.Get ("GUI_INFO_NOW_PATTERN"), Locale.FormatPercentage (value)) + "[-]";
					data.m_trafficDensity.GetData (out value, out count, 0);
					value = value * 100 / Mathf.Max (1, count);
					minusinfo += "\n\t· " + GetDensityColor (value) + string.Format (Locale.Get ("GUI_INFO_HOUR_PATTERN"), Locale.FormatPercentage (value)) + "[-]";
					data.m_trafficDensity.GetData (out value, out count, 1);
					value = value * 100 / Mathf.Max (1, count);
					minusinfo += "\n\t· " + GetDensityColor (value) + string.Format (Locale.Get ("GUI_INFO_DAY_PATTERN"), Locale.FormatPercentage (value)) + "[-]";
					data.m_trafficDensity.GetData (out value, out count, 2);
					value = value * 100 / Mathf.Max (1, count);
					minusinfo += "\n\t· " + GetDensityColor (value) + string.Format (Locale.Get ("GUI_INFO_WEEK_PATTERN"), Locale.FormatPercentage (value)) + "[-]";
					data.m_trafficDensity.GetData (out value, out count, 3);
					value = value * 100 / Mathf.Max (1, count);
					minusinfo += "\n\t· " + GetDensityColor (value) + string.Format (Locale.Get ("GUI_INFO_MONTH_PATTERN"), Locale.FormatPercentage (value)) + "[-]";
				}
				else if (len >= 1) {
					// Level 1 shows only the current density.
					int value, count;
					data.m_trafficDensity.GetData (out value, out count, -1);
					value = value * 100 / Mathf.Max (1, count);
					minusinfo += "\n" + GetDensityColor (value) + string.Format (Locale.Get ("GUI_INFO_TRAFFIC_DENSITY_PATTERN"), Locale.FormatPercentage (value)) + "[-]";
				}
				if (icon != null)
					UpdatePortraitIcon (icon, m_roadIcon);
			}
			else if (o is ObjectData) {
				// Checked after the specific kinds above, so any of them that is also an
				// ObjectData is handled there first.
				ObjectData data = (ObjectData)o;
				name += data.GetName ();
				if (data.m_owner != null)
					plusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_OWNER_PATTERN"), data.m_owner.GetName ());
				if (icon != null)
					UpdatePortraitIcon (icon, m_genericIcon);
			}
			else if (o is VehicleData || o is DepotData.Vehicle) {
				VehicleData data = null;
				// A depot vehicle that is its line vehicle's own depot vehicle is shown through
				// its live VehicleData in the branch below; otherwise its depot-side state is
				// shown here.
				if (o is DepotData.Vehicle) {
					DepotData.Vehicle vehicle = (DepotData.Vehicle)o;
					LineData.Vehicle lineVehicle = vehicle.m_lineVehicle;
					if (lineVehicle != null && lineVehicle.m_depotVehicle == vehicle)
						data = lineVehicle.m_vehicle;
					
					if (data == null) {
						DepotData depot = vehicle.m_depot;
						name += vehicle.GetName ();
						if (len >= 1 && depot != null)
							plusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_OWNER_PATTERN"), depot.m_owner.GetName ());
						if (len >= 1 && vehicle.m_id != -1)
							plusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_MODEL_NAME_PATTERN"), GetVehicleName (vehicle.m_prefab));
						// Condition is scaled so 1 << 30 is 100 percent: condition times 100
						// shifted right by 30, so 1 << 29 shows 50.
						if (len >= 1)
							minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_CONDITION_PATTERN"), Locale.FormatPercentage ((int)(vehicle.m_condition * 100L >> 30)));
						if (len >= 2 && depot != null && vehicle.m_id != -1)
							minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_VALUE_PATTERN"), Locale.FormatMoneyShort (depot.CalculateSellingPrice (depot.GetVehicleIndex (vehicle.m_id))));
						if (lineVehicle != null) {
							LineData line = lineVehicle.m_line;
							string lname = line != null ? FormatLink (line.GetName (), line, ref hoverLink, ref hoverIndex, links, ref index) : string.Empty;
							minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_RUNNING_ON_LINE_PATTERN"), lname);
						}
						else {
							string dname = FormatLink (depot.GetName (), depot, ref hoverLink, ref hoverIndex, links, ref index);
							minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_STANDING_IN_DEPOT_PATTERN"), dname);
						}
						if (len >= 2) {
							long transport = m_gameState.m_simulationTime.Ticks - vehicle.m_purchaseTime >> 10;
							if (transport <= 0)
								transport = 1;
							int speed = (int)(vehicle.m_totalTransported * TimeSpan.TicksPerDay / transport);
							minusinfo += "\n\n" + string.Format (Locale.Get ("GUI_INFO_TRANSPORTED_TODAY"), Locale.FormatNumberLarge (vehicle.m_transportedToday));
							minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_TRANSPORTED_TOTAL"), Locale.FormatNumberLarge (vehicle.m_totalTransported));
							minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_TRANSPORTED_AVERAGE"), Locale.FormatNumberFixed (speed));
						}
						// The thresholds 1 << 26, 1 << 27 and 1 << 29 are 6.25, 12.5 and 50
						// percent of full condition. Below the first the vehicle is broken, below
						// the second it is poor with the stronger tag, and below the third it is
						// poor with the milder tag.
						if (vehicle.m_condition < (1 << 26))
							details = "[FF0000]" + Locale.Get ("GUI_INFO_VEHICLE_BROKEN") + "[-]";
						else if (vehicle.m_condition < (1 << 27))
							details = "[FF0000]" + Locale.Get ("GUI_INFO_VEHICLE_CONDITION_POOR") + "[-]";
						else if (vehicle.m_condition < (1 << 29))
							details = "[FFEE00]" + Locale.Get ("GUI_INFO_VEHICLE_CONDITION_POOR") + "[-]";
						if (icon != null)
							UpdatePortraitIcon (icon, m_vehicleIcon);
					}
				}
				else
					data = (VehicleData)o;
				if (data != null) {
					// A company vehicle takes its name from the linked depot vehicle when there is
					// one, and otherwise from its model name.
					if (data.m_owner is CompanyData) {
						LineData.Vehicle lineVehicle = data.m_lineVehicle;
						DepotData.Vehicle depotVehicle = lineVehicle != null ? lineVehicle.m_depotVehicle : null;
						DepotData depot_ = depotVehicle != null ? depotVehicle.m_depot : null;
						name += depotVehicle != null ? depotVehicle.GetName () : GetVehicleName (data.m_prefabObject);
						int capacity = data.GetCapacity ();
						if (len >= 1) {
							plusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_OWNER_PATTERN"), data.m_owner.GetName ());
							if (len >= 1 && depotVehicle != null && depotVehicle.m_id != -1)
								plusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_MODEL_NAME_PATTERN"), GetVehicleName (data.m_prefabObject));
							if (depotVehicle != null)
								minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_CONDITION_PATTERN"), Locale.FormatPercentage ((int)(depotVehicle.m_condition * 100L >> 30)));
							if (len >= 2 && depot_ != null && depotVehicle.m_id != -1)
								minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_VALUE_PATTERN"), Locale.FormatMoneyShort (depot_.CalculateSellingPrice (depot_.GetVehicleIndex (depotVehicle.m_id))));
							LineData line = lineVehicle != null ? lineVehicle.m_line : null;
							string lname = line != null ? FormatLink (line.GetName (), line, ref hoverLink, ref hoverIndex, links, ref index) : string.Empty;
							minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_RUNNING_ON_LINE_PATTERN"), lname);
						}
						minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_VEHICLE_PASSENGERS_PATTERN"), data.m_passengerCount, capacity);
						if (len >= 2 && depotVehicle != null) {
							long transport = m_gameState.m_simulationTime.Ticks - depotVehicle.m_purchaseTime >> 10;
							if (transport <= 0)
								transport = 1;
							int speed = (int)(depotVehicle.m_totalTransported * TimeSpan.TicksPerDay / transport);
							minusinfo += "\n\n" + string.Format (Locale.Get ("GUI_INFO_TRANSPORTED_TODAY"), Locale.FormatNumberLarge (depotVehicle.m_transportedToday));
							minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_TRANSPORTED_TOTAL"), Locale.FormatNumberLarge (depotVehicle.m_totalTransported));
							minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_TRANSPORTED_AVERAGE"), Locale.FormatNumberFixed (speed));
						}
						// The status checks run in this order: broken, angry passengers, poor
						// condition, more passengers than capacity, fair condition, annoyed
						// passengers. The unsigned shifts compare against the same thresholds as
						// above.
						if (depotVehicle != null && depotVehicle.m_condition < (1U << 26))
							details = "[FF0000]" + Locale.Get ("GUI_INFO_VEHICLE_BROKEN") + "[-]";
						else if (lineVehicle != null && lineVehicle.m_angryCounter != 0)
							details = "[FF0000]" + Locale.Get ("GUI_INFO_PASSENGERS_UNHAPPY") + "[-]";
						else if (depotVehicle != null && depotVehicle.m_condition < (1U << 27))
							details = "[FF0000]" + Locale.Get ("GUI_INFO_VEHICLE_CONDITION_POOR") + "[-]";
						else if (data.m_passengerCount > capacity)
							details = "[FFEE00]" + Locale.Get ("GUI_INFO_VEHICLE_OVERCROWDED") + "[-]";
						else if (depotVehicle != null && depotVehicle.m_condition < (1U << 29))
							details = "[FFEE00]" + Locale.Get ("GUI_INFO_VEHICLE_CONDITION_POOR") + "[-]";
						else if (lineVehicle != null && lineVehicle.m_annoyedCounter != 0)
							details = "[FFEE00]" + Locale.Get ("GUI_INFO_PASSENGERS_UNHAPPY") + "[-]";
						if (icon != null)
							UpdatePortraitIcon (icon, m_vehicleIcon);
					}
					else if (data.m_owner is CitizenData) {
						// A car driven by a citizen shows its model and the driver; from level 1
						// it adds the driver's destination when that has a non-empty name, and the
						// portrait comes from the citizen.
						CitizenData citizen = (CitizenData)data.m_owner;
						name += GetVehicleName (data.m_prefabObject);
						plusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_DRIVER_PATTERN"), citizen.GetName ());
						if (len >= 1) {
							BuildingData destination = citizen.m_targetLocation;
							string dname = destination != null ? destination.GetName () : string.Empty;
							if (dname != string.Empty)
								minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_DESTINATION_PATTERN"), dname);
						}
						if (icon != null)
							citizen.GetIcon (icon);
					}
					else
						name += GetVehicleName (data.m_prefabObject);
				}
			}
			else if (o is CharacterData || o is CitizenData) {
				// A character is shown as its owning citizen; the cast expects that owner to be a
				// CitizenData.
				CitizenData citizen;
				if (o is CharacterData)
					citizen = (CitizenData)((CharacterData)o).m_owner;
				else
					citizen = (CitizenData)o;
				string group = Locale.Get ("GUI_ITEM_" + citizen.m_socialGroup.ToString ());
				BuildingData home = citizen.m_home;
				BuildingData workPlace = citizen.m_workPlace;
				BuildingData source = citizen.m_sourceLocation;
				BuildingData destination = citizen.m_targetLocation;
				string travelMethod = string.Empty;
				// The travel method follows the status: the transport, driving and walking states
				// each give one label, and other states show none.
				if (citizen.m_status == CitizenData.Status.WalkTransport || citizen.m_status == CitizenData.Status.InitTransport || citizen.m_status == CitizenData.Status.Transport)
					travelMethod = Locale.Get ("GUI_INFO_METHOD_PUBLIC_TRANSPORT");
				if (citizen.m_status == CitizenData.Status.WalkDriving || citizen.m_status == CitizenData.Status.InitDriving || citizen.m_status == CitizenData.Status.Driving)
					travelMethod = Locale.Get ("GUI_INFO_METHOD_PRIVATE_CAR");
				if (citizen.m_status == CitizenData.Status.Walking || citizen.m_status == CitizenData.Status.InitWalking)
					travelMethod = Locale.Get ("GUI_INFO_METHOD_WALKING");
				name += citizen.GetName ();
				plusinfo += "\n" + group;
				// At level 2 the home and workplace are listed as links, and so is the starting
				// point when both ends of a trip are known.
				if (len >= 2) {
					if (home != null) {
						string res = FormatLink (home.GetName (), home, ref hoverLink, ref hoverIndex, links, ref index);
						minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_HOME_PATTERN"), res);
					}
					if (workPlace != null) {
						string work = FormatLink (workPlace.GetName (), workPlace, ref hoverLink, ref hoverIndex, links, ref index);
						minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_WORKING_PLACE_PATTERN"), work);
					}
					if (destination != null && source != null) {
						string sname = FormatLink (source.GetName (), source, ref hoverLink, ref hoverIndex, links, ref index);
						minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_STARTING_POINT_PATTERN"), sname);
					}
				}
				// A destination takes precedence; without one, being at home or at work is shown
				// when the source location matches.
				if (len >= 1) {
					if (destination != null) {
						string dname = FormatLink (destination.GetName (), destination, ref hoverLink, ref hoverIndex, links, ref index);
						minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_DESTINATION_PATTERN"), dname);
					}
					else if (source != null && source == home)
						minusinfo += "\n" + Locale.Get ("GUI_INFO_AT_HOME");
					else if (source != null && source == workPlace)
						minusinfo += "\n" + Locale.Get ("GUI_INFO_AT_WORK");
					if (travelMethod != string.Empty)
						minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_METHOD_PATTERN"), travelMethod);
				}
				VehicleObject vehiclePrefab = citizen.m_vehiclePrefab;
				if (len >= 2 && vehiclePrefab != null)
					minusinfo += "\n" + string.Format (Locale.Get ("GUI_INFO_PRIVATE_CAR_MODEL_PATTERN"), GetVehicleName (vehiclePrefab));
				// The happiness status appears only when the citizen blames the local player's
				// company and happiness is nonzero. Positive values use the first tag, -1 to -512
				// the second and lower values the third, so -300 gets the second.
				if (citizen.m_blameCompany == m_gameState.m_localPlayer.m_playerData.m_companyData && citizen.m_currentHappiness != 0) {
					string reason = Locale.Get ("GUI_HAPPINESS_REASON_" + citizen.m_happinessReason.ToString ());
					if (citizen.m_currentHappiness > 0)
						details = "[00EE00]" + reason + "[-]";
					else if (citizen.m_currentHappiness >= -512)
						details = "[FFEE00]" + reason + "[-]";
					else
						details = "[FF0000]" + reason + "[-]";
				}
				if (icon != null)
					citizen.GetIcon (icon);
			}
			else if (o != null) {
				// Any other object falls back to its ToString text and the generic icon.
				name += o.ToString ();
				if (icon != null)
					UpdatePortraitIcon (icon, m_genericIcon);
			}
		}
		else {
			// A null object reads as nothing selected.
			name += "<" + Locale.Get ("GUI_INFO_NOTHING_SELECTED") + ">";
			if (icon != null)
				UpdatePortraitIcon (icon, m_genericIcon);
		}
		
		// At level 0 a status line, when present, replaces the other lines. Level 1 shows
		// everything, with the status after a blank line. Higher levels drop the name, strip the
		// leading newline from plusinfo and show no status line.
		if (len == 0) {
			if (details != null)
				name += "\n" + details;
			else
				name += plusinfo + minusinfo;
		}
		else if (len == 1) {
			name += plusinfo;
			name += minusinfo;
			if (details != null)
				name += "\n\n" + details;
		}
		else {
			if (plusinfo != string.Empty)
				name = plusinfo.Substring (1);
			else
				name = plusinfo;
			name += minusinfo;
		}
		
		return name;
	}
	
	/// <summary>
	/// Returns the base tooltip when there is one. Otherwise, for a non-null o, it formats the
	/// current hover object rather than o, at level 1 and with no link buffer, so no links are
	/// recorded.
	/// </summary>
	public override string GetToolTip (object o, Material icon) {
		string tooltip = base.GetToolTip (o, icon);
		if (tooltip != null) return tooltip;
		if (o != null) {
			object hoverLink = null;
			int hoverIndex = -1;
			tooltip = FormatObjectInfo (m_mouseOverObject, 1, icon, ref hoverLink, ref hoverIndex, null);
		}
		return tooltip;
	}
}
