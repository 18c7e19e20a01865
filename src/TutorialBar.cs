/*
 * Runs a numbered tutorial overlay whose current step lives in SessionData.m_tutorialStep. Refresh
 * shows the step's text and stores baseline values for it. Each frame, Update fades the text in,
 * points an arrow at the next control to use, and checks game state until the step's goal is met.
 * CompleteStep then stops the checks and starts a success animation, and OnNextClick advances the
 * step and calls Refresh again. Step 0 starts the sequence. Moving past step 19 ends it by setting
 * the step to -1, after which Update waits briefly and loads the "Loading" level.
 */
using UnityEngine;
using System;

public class TutorialBar : MonoBehaviour
{
	public GameState m_gameState;
	public PlayerBase m_player;
	public UILabel m_titleLabel;
	public UILabel m_textLabel;
	public UISprite m_passedIcon;
	public AudioClip m_completeSound;
	public CameraController m_mainCamera;
	public Checkbox m_toolsButton;
	public Checkbox m_transportButton;
	public Checkbox m_viewsButton;
	public Checkbox m_companyButton;
	public ViewBar m_viewBar;
	public CompanyBar m_companyBar;
	public LineBar m_lineBar;
	public PetitionBar m_petitionBar;
	public TutorialArrow m_tutorialArrow;
	public ToolsController m_toolsController;
	public PlacementTool m_placementTool;
	public InfoTool m_infoTool;
	public RoadTool m_roadTool;
	public ZoneTool m_zoneTool;
	public LineTool m_lineTool;
	public GameObject m_dialogWindows;

	// Non-serialized fields
	private bool m_stepPassed;
	/// <summary>
	/// Timer used three ways: the text fade-in (0 to 1), the success icon animation (up to 2) and
	/// the delay before leaving the tutorial at step -1.
	/// </summary>
	private float m_timer;

	/// <summary>
	/// Camera pose stored when step 1 begins; step 1 passes only once the camera has moved and
	/// turned far enough from it.
	/// </summary>
	private Vector3 m_cameraPos;
	private Quaternion m_cameraRotation;

	/// <summary>
	/// Buffers filled through ref by the transport manager's List calls each frame and then scanned
	/// for stops, depots and lines of the wanted vehicle type.
	/// </summary>
	private StopData[] m_tempStops;
	private DepotData[] m_tempDepots;
	private LineData[] m_tempLines;

	/// <summary>
	/// Vehicle type lookups cached in Awake and compared by reference against stop, depot, line and
	/// list item types.
	/// </summary>
	private VehicleTypeObject m_busType;

	private VehicleTypeObject m_tramType;

	/// <summary>
	/// Baseline road build length, shared by step 8 (the "road" entry) and step 9 (the "tram"
	/// entry); Refresh overwrites it at the start of each of those steps.
	/// </summary>
	private long m_lastRoadLen;

	/// <summary>
	/// Snapshot of every fare when step 15 begins, one entry per company vehicle type in the same
	/// index order, plus the general fares; step 15 compares live fares against these copies.
	/// </summary>
	private CompanyVehicleTypeData[] m_ticketPrices;
	private CompanyVehicleTypeData m_generalPrices;

	/// <summary>
	/// Painted counts for the four zone stat entries "0" to "3" at the start of step 16.
	/// </summary>
	private long[] m_lastZonesPainted;

	/// <summary>
	/// Wages at the start of step 17; each must rise by at least 20 for the step to pass.
	/// </summary>
	private long m_lastDriverWage;
	private long m_lastMaintenanceWage;
	private long m_lastInspectorWage;

	/// <summary>
	/// Objectives-completed count at the start of step 18; the step passes once the stat exceeds
	/// it.
	/// </summary>
	private long m_objectivesCompleted;

	private void Awake()
	{
		// When no tutorial is running (step -1), the whole bar and its children are switched off;
		// otherwise it stays active and the labels start fully transparent so Update can fade them
		// in.
		gameObject.SetActiveRecursively(SessionData.m_tutorialStep != -1);

		if (SessionData.m_tutorialStep != -1)
		{
			m_titleLabel.color = new Color(0.5f, 1.0f, 0.25f, 0.0f);
			m_textLabel.color = new Color(1.0f, 1.0f, 1.0f, 0.0f);

			// Cached once here because the per-frame checks compare against these objects many
			// times.
			m_busType = DataStoreManager.GetVehicleTypeInfo("bus");
			m_tramType = DataStoreManager.GetVehicleTypeInfo("tram");
		}
	}

	/// <summary>
	/// Loads and shows the text for the current step and prepares that step. It must run once per
	/// step before Update's checks, because several checks compare against baselines it records. It
	/// also resets the fade timer and clears the arrow.
	/// </summary>
	private void Refresh()
	{
		string text = Locale.Get("TUTORIAL_TEXT_" + SessionData.m_tutorialStep);
		// Bold markers in the localized text become colour markup tags, and "[-]" ends the colour.
		text = text.Replace("{b}", "[80FF40]");
		text = text.Replace("{/b}", "[-]");

		m_titleLabel.color = new Color(0.5f, 1.0f, 0.25f, 0.0f);
		m_textLabel.color = new Color(1.0f, 1.0f, 1.0f, 0.0f);

		// The shown step number is clamped to 1..18 out of a fixed total of 18, so step 19 is
		// shown as "18 of 18" and never exceeds the total.
		m_titleLabel.text = string.Format(Locale.Get("TUTORIAL_TITLE_PATTERN"), Locale.Get("TUTORIAL_TITLE_" + SessionData.m_tutorialStep),
			Mathf.Clamp(SessionData.m_tutorialStep, 1, 18), 18);
		m_textLabel.text = text;
		m_timer = 0.0f;

		m_tutorialArrow.SetTarget(null);

		// Per-step setup. Empty cases need no baseline because their checks read absolute state,
		// such as whether a menu is open or how many stops exist.
		switch (SessionData.m_tutorialStep)
		{
		case 1:
			// Disable all bars
			m_cameraPos = m_mainCamera.m_position;
			m_cameraRotation = m_mainCamera.m_rotation;

			m_toolsButton.enabled = false;
			m_toolsButton.transform.FindChild("Icon").GetComponent<UISprite>().color = new Color(1.0f, 1.0f, 1.0f, 0.25f);
			m_transportButton.enabled = false;
			m_transportButton.transform.FindChild("Icon").GetComponent<UISprite>().color = new Color(1.0f, 1.0f, 1.0f, 0.25f);
			m_viewsButton.enabled = false;
			m_viewsButton.transform.FindChild("Icon").GetComponent<UISprite>().color = new Color(1.0f, 1.0f, 1.0f, 0.25f);
			m_companyButton.enabled = false;
			m_companyButton.transform.FindChild("Icon").GetComponent<UISprite>().color = new Color(1.0f, 1.0f, 1.0f, 0.25f);
			break;
		case 2:
			m_viewsButton.enabled = true;
			m_viewsButton.transform.FindChild("Icon").GetComponent<UISprite>().color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
			break;
		case 3:
			m_toolsButton.enabled = true;
			m_toolsButton.transform.FindChild("Icon").GetComponent<UISprite>().color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
			break;
		case 4:
			// No specific setup required
			break;
		case 5:
			m_transportButton.enabled = true;
			m_transportButton.transform.FindChild("Icon").GetComponent<UISprite>().color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
			break;
		case 6:
			// No specific setup required
			break;
		case 7:
			// No specific setup required
			break;
		case 8:
			// The stat lookup runs inside Lock/Unlock, with Unlock in finally so an exception
			// while reading cannot leave the stat manager locked.
			StatManager.Lock();
			try
			{
				StatManager.Array roadBuildLength = StatManager.Get<StatManager.Array>("road-build-length");
				m_lastRoadLen = roadBuildLength.Get<StatManager.Long>("road").m_value;
			}
			finally
			{
				StatManager.Unlock();
			}
			break;
		case 9:
			StatManager.Lock();
			try
			{
				StatManager.Array roadBuildLength = StatManager.Get<StatManager.Array>("road-build-length");
				// Step 9 reuses m_lastRoadLen, but this time for the tram entry, so the step 8
				// road baseline is discarded.
				m_lastRoadLen = roadBuildLength.Get<StatManager.Long>("tram").m_value;
			}
			finally
			{
				StatManager.Unlock();
			}
			break;
		case 10:
			// No specific setup required
			break;
		case 11:
			// No specific setup required
			break;
		case 12:
			// No specific setup required
			break;
		case 13:
			// Select 'Loans' page
			MenuDataStore.Menu companyMenu = DataStoreManager.GetMenu("company");
			foreach (MenuDataStore.Menu subMenu in companyMenu.m_subMenus.Values)
			{
				subMenu.m_selected = false;
			}
			companyMenu.m_subMenus["loans"].m_selected = true;
			m_companyBar.m_page = "loans";

			m_companyButton.enabled = true;
			m_companyButton.transform.FindChild("Icon").GetComponent<UISprite>().color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
			break;
		case 14:
			// No specific setup required
			break;
		case 15:
			// Find current ticket prices
			CompanyData tCompanyData = m_player.m_playerData.m_companyData;
			m_ticketPrices = new CompanyVehicleTypeData[tCompanyData.m_vehicleTypeData.Length];
			for (int n = 0; n < m_ticketPrices.Length; n++)
			{
				m_ticketPrices[n] = new CompanyVehicleTypeData(null);
				m_ticketPrices[n].m_singleLine = tCompanyData.m_vehicleTypeData[n].m_singleLine;
				m_ticketPrices[n].m_oneZone = tCompanyData.m_vehicleTypeData[n].m_oneZone;
				m_ticketPrices[n].m_twoZones = tCompanyData.m_vehicleTypeData[n].m_twoZones;
				m_ticketPrices[n].m_allZones = tCompanyData.m_vehicleTypeData[n].m_allZones;
				m_ticketPrices[n].m_oneZoneMonthly = tCompanyData.m_vehicleTypeData[n].m_oneZoneMonthly;
				m_ticketPrices[n].m_twoZonesMonthly = tCompanyData.m_vehicleTypeData[n].m_twoZonesMonthly;
				m_ticketPrices[n].m_allZonesMonthly = tCompanyData.m_vehicleTypeData[n].m_allZonesMonthly;
			}

			m_generalPrices = new CompanyVehicleTypeData(null);
			m_generalPrices.m_singleLine = tCompanyData.m_generalVehicleTypeData.m_singleLine;
			m_generalPrices.m_oneZone = tCompanyData.m_generalVehicleTypeData.m_oneZone;
			m_generalPrices.m_twoZones = tCompanyData.m_generalVehicleTypeData.m_twoZones;
			m_generalPrices.m_allZones = tCompanyData.m_generalVehicleTypeData.m_allZones;
			m_generalPrices.m_oneZoneMonthly = tCompanyData.m_generalVehicleTypeData.m_oneZoneMonthly;
			m_generalPrices.m_twoZonesMonthly = tCompanyData.m_generalVehicleTypeData.m_twoZonesMonthly;
			m_generalPrices.m_allZonesMonthly = tCompanyData.m_generalVehicleTypeData.m_allZonesMonthly;
			break;
		case 16:
			// Get initial zone painted stats
			m_lastZonesPainted = new long[4];
			StatManager.Lock();
			try
			{
				StatManager.Array zonesPainted = StatManager.Get<StatManager.Array>("zones-painted");
				m_lastZonesPainted[0] = zonesPainted.Get<StatManager.Long>("0").m_value;
				m_lastZonesPainted[1] = zonesPainted.Get<StatManager.Long>("1").m_value;
				m_lastZonesPainted[2] = zonesPainted.Get<StatManager.Long>("2").m_value;
				m_lastZonesPainted[3] = zonesPainted.Get<StatManager.Long>("3").m_value;
			}
			finally
			{
				StatManager.Unlock();
			}
			break;
		case 17:
			// Get initial worker wages
			CompanyData cData = m_player.m_playerData.m_companyData;
			m_lastDriverWage = cData.m_driverWage;
			m_lastMaintenanceWage = cData.m_maintenanceWage;
			m_lastInspectorWage = cData.m_inspectorWage;
			break;
		case 18:
			// Setup advanced tutorial
			m_gameState.m_scenarioManager.m_scenario = ScenarioData.LoadFromFile(Application.dataPath + "/Data/Scenarios/tutorial.scenario", "?/tutorial");

			// Get number of objectives completed
			StatManager.Lock();
			try
			{
				StatManager.Array objectivesCompleted = StatManager.Get<StatManager.Array>("objectives-completed");
				m_objectivesCompleted = objectivesCompleted.Get<StatManager.Long>(string.Empty).m_value;
			}
			finally
			{
				StatManager.Unlock();
			}
			break;
		case 19:
			// No specific setup required
			break;
		}
	}

	/// <summary>
	/// Runs every frame once the game has started. A passed step only animates, a new step first
	/// fades its text in, and otherwise the current step's arrow guidance and completion check run.
	/// </summary>
	private void Update()
	{
		if (!m_gameState.m_gameStarted)
		{
			return;
		}

		// While the step is marked passed, no checks run until OnNextClick clears the flag. The
		// timer goes on from 1 to 2, so the icon alpha is 0.5 - 0.5*cos(3π(t-1)). That is 0 at
		// t=1, 1 at t=1.33, 0 at t=1.67 and 1 at t=2: two flashes that end fully visible.
		if (m_stepPassed)
		{
			// Show success animation
			m_timer = Mathf.Min(2.0f, m_timer + Time.deltaTime);
			m_titleLabel.color = new Color(0.5f, 1.0f, 0.25f, 1.0f);
			m_textLabel.color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
			m_passedIcon.color = new Color(1.0f, 1.0f, 1.0f, 0.5f - Mathf.Cos(Mathf.PI * 3.0f * (m_timer - 1.0f)) * 0.5f);
			return;
		}

		// The fade-in raises label alpha from 0 to 1 over one second and hides the passed icon.
		// Step 0 skips it so that it can move straight to step 1, and step -1 skips it so the exit
		// delay can run.
		if (m_timer < 1.0f && SessionData.m_tutorialStep > 0)
		{
			// Show new text
			m_timer = Mathf.Min(1.0f, m_timer + Time.deltaTime);
			m_titleLabel.color = new Color(0.5f, 1.0f, 0.25f, m_timer);
			m_textLabel.color = new Color(1.0f, 1.0f, 1.0f, m_timer);
			m_passedIcon.color = new Color(1.0f, 1.0f, 1.0f, 0.0f);
			return;
		}

		switch (SessionData.m_tutorialStep)
		{
		case 0:
			// Start first step
			SessionData.m_tutorialStep = 1;
			Refresh();
			break;
		case 1:
			// Waiting for camera movement and rotation
			if (Vector3.Distance(m_cameraPos, m_mainCamera.m_position) > 100.0f &&
				Quaternion.Angle(m_cameraRotation, m_mainCamera.m_rotation) > 10.0f)
			{
				CompleteStep();
			}
			break;
		case 2:
			// Waiting to view The Status layer
			if (!m_viewsButton.isChecked)
			{
				m_tutorialArrow.SetTarget(m_viewsButton.collider);
			}
			else if (m_viewBar.m_page != "mapdata")
			{
				IconBarButton mapDataButton = m_viewsButton.GetComponent<IconBarButton>().m_subMenu.FindButton("mapdata");
				if (mapDataButton != null)
				{
					m_tutorialArrow.SetTarget(mapDataButton.collider);
				}
			}
			else if (m_gameState.m_dataManager.m_dataviewState != DataManager.DataviewState.Buildings)
			{
				MapdataItem[] mapDataItems = m_viewBar.GetComponentsInChildren<MapdataItem>();
				foreach (MapdataItem mapDataItem in mapDataItems)
				{
					// Filter level 0 items hold the view-state choices and level 101 items hold
					// the social-group choices; the first matching item gets the arrow.
					if (mapDataItem.m_filterLevel == 0 && mapDataItem.m_state == DataManager.DataviewState.Buildings)
					{
						m_tutorialArrow.SetTarget(mapDataItem.collider);
						break;
					}
				}
			}
			else if (m_gameState.m_dataManager.m_dataviewGroup != CitizenData.SocialGroup.AnySocialGroup)
			{
				MapdataItem[] mapDataItems = m_viewBar.GetComponentsInChildren<MapdataItem>();
				foreach (MapdataItem mapDataItem in mapDataItems)
				{
					if (mapDataItem.m_filterLevel == 101 && mapDataItem.m_group == CitizenData.SocialGroup.AnySocialGroup)
					{
						m_tutorialArrow.SetTarget(mapDataItem.collider);
						break;
					}
				}
			}

			if (m_gameState.m_dataManager.m_dataviewState == DataManager.DataviewState.Buildings &&
				m_gameState.m_dataManager.m_dataviewGroup == CitizenData.SocialGroup.AnySocialGroup)
			{
				CompleteStep();
			}
			break;
		case 3:
			// Waiting to toggle 'Tools'
			m_tutorialArrow.SetTarget(m_toolsButton.collider);

			if (m_toolsButton.isChecked)
			{
				CompleteStep();
			}
			break;
		case 4:
			// While the placement tool is inactive, the arrow leads through tools, then
			// structures, then bus. If a menu button cannot be found, the arrow is left as it was.
			if (m_toolsController.currentTool != m_placementTool)
			{
				if (!m_toolsButton.isChecked)
				{
					m_tutorialArrow.SetTarget(m_toolsButton.collider);
				}
				else
				{
					IconBarButton structuresButton = m_toolsButton.GetComponent<IconBarButton>().m_subMenu.FindButton("structures");
					if (structuresButton != null)
					{
						if (!structuresButton.m_checkbox.isChecked)
						{
							m_tutorialArrow.SetTarget(structuresButton.collider);
						}
						else
						{
							IconBarButton busButton = structuresButton.m_subMenu.FindButton("bus");
							if (busButton != null)
							{
								if (!busButton.m_checkbox.isChecked)
								{
									m_tutorialArrow.SetTarget(busButton.collider);
								}
								else
								{
									m_tutorialArrow.SetTarget(null);
								}
							}
						}
					}
				}
			}
			else
			{
				m_tutorialArrow.SetTarget(null);
			}

			// Check whether 6 bus stops and a bus depot have been created
			m_gameState.m_transportManager.ListStops(ref m_tempStops, m_player.m_playerData.m_companyData);
			m_gameState.m_transportManager.ListDepots(ref m_tempDepots, m_player.m_playerData.m_companyData);

			int busStopCount = 0;
			int busDepotCount = 0;

			if (m_tempStops != null)
			{
				foreach (StopData stop in m_tempStops)
				{
					if (stop.SupportsType(m_busType))
					{
						busStopCount++;
					}
				}
			}

			if (m_tempDepots != null)
			{
				foreach (DepotData depot in m_tempDepots)
				{
					// The cast assumes every listed depot's prefab is a DepotObject; the depot's
					// vehicle type comes from that prefab.
					if (((DepotObject)depot.m_prefabObject).m_type == m_busType)
					{
						busDepotCount++;
					}
				}
			}

			if (busStopCount >= 6 && busDepotCount >= 1)
			{
				CompleteStep();
			}
			break;
		case 5:
			// Declared here but also assigned in case 11, because variables declared in one switch
			// case share the scope of the whole switch block.
			bool isInfoTool = false;

			if (m_infoTool.m_selectionPanels != null)
			{
				// If an open selection panel shows a bus line, the arrow goes to its "Add Button"
				// until the line tool is active. Only the first such panel is used.
				foreach (SelectionPanel selectionPanel in m_infoTool.m_selectionPanels.Values)
				{
					LineData lineData = selectionPanel.m_object as LineData;
					if (lineData != null && lineData.m_type == m_busType)
					{
						isInfoTool = true;
						if (m_toolsController.currentTool != m_lineTool)
						{
							Transform gameObject = selectionPanel.transform.FindChild("Add Button");
							if (gameObject != null)
							{
								m_tutorialArrow.SetTarget(gameObject.collider);
							}
						}
						else
						{
							m_tutorialArrow.SetTarget(null);
						}

						break;
					}
				}
			}

			// With no bus line panel open, the arrow leads through transport, the lines page, and
			// the generic bus entry. That entry is the list item with no depot, stop or vehicle
			// attached.
			if (!isInfoTool)
			{
				if (!m_transportButton.isChecked)
				{
					m_tutorialArrow.SetTarget(m_transportButton.collider);
				}
				else if (m_lineBar.m_page != "lines")
				{
					IconBarButton linesButton = m_transportButton.GetComponent<IconBarButton>().m_subMenu.FindButton("lines");
					if (linesButton != null)
					{
						m_tutorialArrow.SetTarget(linesButton.collider);
					}
				}
				else
				{
					LineItem[] lineItems = m_lineBar.GetComponentsInChildren<LineItem>();
					foreach (LineItem lineItem in lineItems)
					{
						if (lineItem.m_depot == null && lineItem.m_stop == null && lineItem.m_vehicle == null && lineItem.m_vehicleType == m_busType)
						{
							m_tutorialArrow.SetTarget(lineItem.collider);
							break;
						}
					}
				}
			}

			// Check whether a full bus line was created
			m_gameState.m_transportManager.ListLines(ref m_tempLines, m_player.m_playerData.m_companyData);

			if (m_tempLines != null)
			{
				foreach (LineData lineData in m_tempLines)
				{
					// Passes as soon as any of the company's bus lines reports itself complete.
					if (lineData.m_type == m_busType && lineData.m_complete)
					{
						CompleteStep();
						break;
					}
				}
			}
			break;
		case 6:
			// Waiting to open 'Vehicle Shop'
			VehicleShopDialog vehicleShopDialog = m_dialogWindows.transform.GetComponentInChildren<VehicleShopDialog>();
			if (vehicleShopDialog == null)
			{
				bool isDepot = false;

				if (m_infoTool.m_selectionPanels != null)
				{
					foreach (SelectionPanel selectionPanel in m_infoTool.m_selectionPanels.Values)
					{
						DepotData depotData = selectionPanel.m_object as DepotData;
						if (depotData != null && ((DepotObject)depotData.m_prefabObject).m_type == m_busType)
						{
							Transform gameObject = selectionPanel.transform.FindChild("Buy Button");
							if (gameObject != null)
							{
								m_tutorialArrow.SetTarget(gameObject.collider);
							}

							isDepot = true;
							break;
						}
					}
				}

				if (!isDepot)
				{
					if (!m_transportButton.isChecked)
					{
						m_tutorialArrow.SetTarget(m_transportButton.collider);
					}
					else if (m_lineBar.m_page != "depots")
					{
						IconBarButton depotsButton = m_transportButton.GetComponent<IconBarButton>().m_subMenu.FindButton("depots");
						if (depotsButton != null)
						{
							m_tutorialArrow.SetTarget(depotsButton.collider);
						}
					}
					else
					{
						LineItem[] lineItems = m_lineBar.GetComponentsInChildren<LineItem>();
						foreach (LineItem lineItem in lineItems)
						{
							if (lineItem.m_line == null && lineItem.m_depot != null && lineItem.m_stop == null && lineItem.m_vehicle == null && lineItem.m_vehicleType == m_busType)
							{
								m_tutorialArrow.SetTarget(lineItem.collider);
								break;
							}
						}
					}
				}
			}
			else
			{
				m_tutorialArrow.SetTarget(null);
			}

			// Check whether 3 buses have been created
			m_gameState.m_transportManager.ListDepots(ref m_tempDepots, m_player.m_playerData.m_companyData);

			// Sums m_totalVehicles over all bus depots, so vehicles spread over several depots
			// count together. For example, 2 + 1 reaches the required 3.
			int busAmount = 0;
			if (m_tempDepots != null)
			{
				foreach (DepotData depot in m_tempDepots)
				{
					if (((DepotObject)depot.m_prefabObject).m_type == m_busType)
					{
						busAmount += depot.m_totalVehicles;
					}
				}
			}

			if (busAmount >= 3)
			{
				CompleteStep();
			}
			break;
		case 7:
			// Waiting to change interval to 2 hours
			TimetableDialog timetableDialog = m_dialogWindows.transform.GetComponentInChildren<TimetableDialog>();
			if (timetableDialog == null)
			{
				bool isLine = false;

				if (m_infoTool.m_selectionPanels != null)
				{
					foreach (SelectionPanel selectionPanel in m_infoTool.m_selectionPanels.Values)
					{
						LineData lineData = selectionPanel.m_object as LineData;
						if (lineData != null && lineData.m_type == m_busType)
						{
							Transform gameObject = selectionPanel.transform.FindChild("Timetable Button");
							if (gameObject != null)
							{
								m_tutorialArrow.SetTarget(gameObject.collider);
							}

							isLine = true;
							break;
						}
					}
				}

				if (!isLine)
				{
					if (!m_transportButton.isChecked)
					{
						m_tutorialArrow.SetTarget(m_transportButton.collider);
					}
					else if (m_lineBar.m_page != "lines")
					{
						IconBarButton linesButton = m_transportButton.GetComponent<IconBarButton>().m_subMenu.FindButton("lines");
						if (linesButton != null)
						{
							m_tutorialArrow.SetTarget(linesButton.collider);
						}
					}
					else
					{
						LineItem[] lineItems = m_lineBar.GetComponentsInChildren<LineItem>();
						foreach (LineItem lineItem in lineItems)
						{
							if (lineItem.m_line != null && lineItem.m_depot == null && lineItem.m_stop == null && lineItem.m_vehicle == null && lineItem.m_vehicleType == m_busType)
							{
								m_tutorialArrow.SetTarget(lineItem.collider);
								break;
							}
						}
					}
				}
			}
			else
			{
				Transform gameObject = timetableDialog.transform.FindChild("Interval Edit");
				if (gameObject != null)
				{
					m_tutorialArrow.SetTarget(gameObject.collider);
				}
			}

			// Check whether interval has been changed to 2 hours
			m_gameState.m_transportManager.ListLines(ref m_tempLines, m_player.m_playerData.m_companyData);

			if (m_tempLines != null)
			{
				foreach (LineData lineData in m_tempLines)
				{
					// Only the first timetable of each bus line is checked, so every bus line must
					// have at least one timetable entry. The step passes when that interval is
					// strictly greater than the fixed constant.
					if (lineData.m_type == m_busType && lineData.m_timeTables[0].m_interval > 72000000000L)
					{
						CompleteStep();
						break;
					}
				}
			}
			break;
		case 8:
			// Waiting to build a road for the existing bus line
			if (m_toolsController.currentTool != m_roadTool || m_roadTool.m_typeInfo == null || m_roadTool.m_typeInfo.m_type.m_type != RoadType.Type.Road)
			{
				if (!m_toolsButton.isChecked)
				{
					m_tutorialArrow.SetTarget(m_toolsButton.collider);
				}
				else
				{
					IconBarButton roadsButton = m_toolsButton.GetComponent<IconBarButton>().m_subMenu.FindButton("roads");
					if (roadsButton != null)
					{
						if (!roadsButton.m_checkbox.isChecked)
						{
							m_tutorialArrow.SetTarget(roadsButton.collider);
						}
						else
						{
							IconBarButton roadButton = roadsButton.m_subMenu.FindButton("road");
							if (roadButton != null)
							{
								if (!roadButton.m_checkbox.isChecked)
								{
									m_tutorialArrow.SetTarget(roadButton.collider);
								}
								else
								{
									m_tutorialArrow.SetTarget(null);
								}
							}
						}
					}
				}
			}
			else
			{
				m_tutorialArrow.SetTarget(null);
			}

			StatManager.Lock();
			try
			{
				StatManager.Array roadBuildLength = StatManager.Get<StatManager.Array>("road-build-length");
				// Any positive growth of the road build length stat since Refresh passes the step,
				// even a single unit.
				if ((roadBuildLength.Get<StatManager.Long>("road").m_value - m_lastRoadLen) > 0L)
				{
					CompleteStep();
				}
			}
			finally
			{
				StatManager.Unlock();
			}
			break;
		case 9:
			// Waiting to build a tram track
			if (m_toolsController.currentTool != m_roadTool || m_roadTool.m_typeInfo == null || m_roadTool.m_typeInfo.m_type.m_type != RoadType.Type.Tram)
			{
				if (!m_toolsButton.isChecked)
				{
					m_tutorialArrow.SetTarget(m_toolsButton.collider);
				}
				else
				{
					IconBarButton roadsButton = m_toolsButton.GetComponent<IconBarButton>().m_subMenu.FindButton("roads");
					if (roadsButton != null)
					{
						if (!roadsButton.m_checkbox.isChecked)
						{
							m_tutorialArrow.SetTarget(roadsButton.collider);
						}
						else
						{
							IconBarButton tramTrackButton = roadsButton.m_subMenu.FindButton("tram-track");
							if (tramTrackButton != null)
							{
								if (!tramTrackButton.m_checkbox.isChecked)
								{
									m_tutorialArrow.SetTarget(tramTrackButton.collider);
								}
								else
								{
									m_tutorialArrow.SetTarget(null);
								}
							}
						}
					}
				}
			}
			else
			{
				m_tutorialArrow.SetTarget(null);
			}

			StatManager.Lock();
			try
			{
				StatManager.Array roadBuildLength = StatManager.Get<StatManager.Array>("road-build-length");
				// The tram build length must grow by at least 200 * 1024 = 204800 units of that
				// stat since Refresh.
				if ((roadBuildLength.Get<StatManager.Long>("tram").m_value - m_lastRoadLen) >= 200L * 1024L)
				{
					CompleteStep();
				}
			}
			finally
			{
				StatManager.Unlock();
			}
			break;
		case 10:
			if (m_toolsController.currentTool != m_placementTool)
			{
				if (!m_toolsButton.isChecked)
				{
					m_tutorialArrow.SetTarget(m_toolsButton.collider);
				}
				else
				{
					IconBarButton structuresButton = m_toolsButton.GetComponent<IconBarButton>().m_subMenu.FindButton("structures");
					if (structuresButton != null)
					{
						if (!structuresButton.m_checkbox.isChecked)
						{
							m_tutorialArrow.SetTarget(structuresButton.collider);
						}
						else
						{
							IconBarButton tramButton = structuresButton.m_subMenu.FindButton("tram");
							if (tramButton != null)
							{
								if (!tramButton.m_checkbox.isChecked)
								{
									m_tutorialArrow.SetTarget(tramButton.collider);
								}
								else
								{
									m_tutorialArrow.SetTarget(null);
								}
							}
						}
					}
				}
			}
			else
			{
				// Even with the placement tool active, the arrow still points at the tram button
				// while the structures menu is open and tram is unselected. This covers the
				// placement tool being set to another structure, such as bus.
				if (m_toolsButton.isChecked)
				{
					IconBarButton structuresButton = m_toolsButton.GetComponent<IconBarButton>().m_subMenu.FindButton("structures");
					if (structuresButton != null)
					{
						if (structuresButton.m_checkbox.isChecked)
						{
							IconBarButton tramButton = structuresButton.m_subMenu.FindButton("tram");
							if (tramButton != null)
							{
								if (!tramButton.m_checkbox.isChecked)
								{
									m_tutorialArrow.SetTarget(tramButton.collider);
								}
								else
								{
									m_tutorialArrow.SetTarget(null);
								}
							}
						}
						else
						{
							m_tutorialArrow.SetTarget(null);
						}
					}
				}
				else
				{
					m_tutorialArrow.SetTarget(null);
				}
			}

			// Check whether 8 tram stops and a tram depot have been created
			m_gameState.m_transportManager.ListStops(ref m_tempStops, m_player.m_playerData.m_companyData);
			m_gameState.m_transportManager.ListDepots(ref m_tempDepots, m_player.m_playerData.m_companyData);

			int tramStopCount = 0;
			int tramDepotCount = 0;

			if (m_tempStops != null)
			{
				foreach (StopData stop in m_tempStops)
				{
					if (stop.SupportsType(m_tramType))
					{
						tramStopCount++;
					}
				}
			}

			if (m_tempDepots != null)
			{
				foreach (DepotData depot in m_tempDepots)
				{
					if (((DepotObject)depot.m_prefabObject).m_type == m_tramType)
					{
						tramDepotCount++;
					}
				}
			}

			// Needs at least 8 tram stops and at least 1 tram depot in the company's totals,
			// counted the same way as the bus check in step 4.
			if (tramStopCount >= 8 && tramDepotCount >= 1)
			{
				CompleteStep();
			}
			break;
		case 11:
			// Reuses the isInfoTool variable declared in case 5. This repeats step 5 for trams:
			// guidance to a tram line's Add button or the generic tram list item, passing when any
			// tram line is complete.
			isInfoTool = false;

			if (m_infoTool.m_selectionPanels != null)
			{
				foreach (SelectionPanel selectionPanel in m_infoTool.m_selectionPanels.Values)
				{
					LineData lineData = selectionPanel.m_object as LineData;
					if (lineData != null && lineData.m_type == m_tramType)
					{
						isInfoTool = true;
						if (m_toolsController.currentTool != m_lineTool)
						{
							Transform gameObject = selectionPanel.transform.FindChild("Add Button");
							if (gameObject != null)
							{
								m_tutorialArrow.SetTarget(gameObject.collider);
							}
						}
						else
						{
							m_tutorialArrow.SetTarget(null);
						}

						break;
					}
				}
			}

			if (!isInfoTool)
			{
				if (!m_transportButton.isChecked)
				{
					m_tutorialArrow.SetTarget(m_transportButton.collider);
				}
				else if (m_lineBar.m_page != "lines")
				{
					IconBarButton linesButton = m_transportButton.GetComponent<IconBarButton>().m_subMenu.FindButton("lines");
					if (linesButton != null)
					{
						m_tutorialArrow.SetTarget(linesButton.collider);
					}
				}
				else
				{
					LineItem[] lineItems = m_lineBar.GetComponentsInChildren<LineItem>();
					foreach (LineItem lineItem in lineItems)
					{
						if (lineItem.m_depot == null && lineItem.m_stop == null && lineItem.m_vehicle == null && lineItem.m_vehicleType == m_tramType)
						{
							m_tutorialArrow.SetTarget(lineItem.collider);
							break;
						}
					}
				}
			}

			// Check whether a full tram line was created
			m_gameState.m_transportManager.ListLines(ref m_tempLines, m_player.m_playerData.m_companyData);

			if (m_tempLines != null)
			{
				foreach (LineData lineData in m_tempLines)
				{
					if (lineData.m_type == m_tramType && lineData.m_complete)
					{
						CompleteStep();
						break;
					}
				}
			}
			break;
		case 12:
			// Reuses the variable declared in case 6. This repeats step 6 for trams: passes once
			// tram depots hold at least 3 vehicles in total.
			vehicleShopDialog = m_dialogWindows.transform.GetComponentInChildren<VehicleShopDialog>();
			if (vehicleShopDialog == null)
			{
				bool isDepot = false;

				if (m_infoTool.m_selectionPanels != null)
				{
					foreach (SelectionPanel selectionPanel in m_infoTool.m_selectionPanels.Values)
					{
						DepotData depotData = selectionPanel.m_object as DepotData;
						if (depotData != null && ((DepotObject)depotData.m_prefabObject).m_type == m_tramType)
						{
							Transform gameObject = selectionPanel.transform.FindChild("Buy Button");
							if (gameObject != null)
							{
								m_tutorialArrow.SetTarget(gameObject.collider);
							}

							isDepot = true;
							break;
						}
					}
				}

				if (!isDepot)
				{
					if (!m_transportButton.isChecked)
					{
						m_tutorialArrow.SetTarget(m_transportButton.collider);
					}
					else if (m_lineBar.m_page != "depots")
					{
						IconBarButton depotsButton = m_transportButton.GetComponent<IconBarButton>().m_subMenu.FindButton("depots");
						if (depotsButton != null)
						{
							m_tutorialArrow.SetTarget(depotsButton.collider);
						}
					}
					else
					{
						LineItem[] lineItems = m_lineBar.GetComponentsInChildren<LineItem>();
						foreach (LineItem lineItem in lineItems)
						{
							if (lineItem.m_line == null && lineItem.m_depot != null && lineItem.m_stop == null && lineItem.m_vehicle == null && lineItem.m_vehicleType == m_tramType)
							{
								m_tutorialArrow.SetTarget(lineItem.collider);
								break;
							}
						}
					}
				}
			}
			else
			{
				m_tutorialArrow.SetTarget(null);
			}

			// Check whether 3 trams have been created
			m_gameState.m_transportManager.ListDepots(ref m_tempDepots, m_player.m_playerData.m_companyData);

			int tramAmount = 0;
			if (m_tempDepots != null)
			{
				foreach (DepotData depot in m_tempDepots)
				{
					if (((DepotObject)depot.m_prefabObject).m_type == m_tramType)
					{
						tramAmount += depot.m_totalVehicles;
					}
				}
			}

			if (tramAmount >= 3)
			{
				CompleteStep();
			}
			break;
		case 13:
			// Waiting to take out a loan
			if (!m_companyButton.isChecked)
			{
				m_tutorialArrow.SetTarget(m_companyButton.collider);
			}
			else if (m_companyBar.m_page != "loans")
			{
				IconBarButton loansButton = m_companyButton.GetComponent<IconBarButton>().m_subMenu.FindButton("loans");
				if (loansButton != null)
				{
					m_tutorialArrow.SetTarget(loansButton.collider);
				}
			}
			else
			{
				m_tutorialArrow.SetTarget(null);
			}

			// Passes as soon as the company holds any loan at all, so a loan that already existed
			// before this step would also pass it.
			CompanyLoanData[] companyLoans = m_player.m_playerData.m_companyData.m_loans;
			if (companyLoans != null && companyLoans.Length > 0)
			{
				CompleteStep();
			}
			break;
		case 14:
			// Waiting to open 'Graphs'
			if (!m_viewsButton.isChecked)
			{
				m_tutorialArrow.SetTarget(m_viewsButton.collider);
			}
			else if (m_viewBar.m_page != "graphs")
			{
				IconBarButton graphsButton = m_viewsButton.GetComponent<IconBarButton>().m_subMenu.FindButton("graphs");
				if (graphsButton != null)
				{
					m_tutorialArrow.SetTarget(graphsButton.collider);
				}
			}
			else
			{
				m_tutorialArrow.SetTarget(null);
			}

			// Passes once the view bar has a graph panel under the "company-value" key, whichever
			// way it was opened.
			if (m_viewBar.m_graphPanels.ContainsKey("company-value"))
			{
				CompleteStep();
			}
			break;
		case 15:
			// Waiting for any fare to be lowered by at least 20 cents
			if (!m_companyButton.isChecked)
			{
				m_tutorialArrow.SetTarget(m_companyButton.collider);
			}
			else if (m_companyBar.m_page != "tickets")
			{
				IconBarButton ticketsButton = m_companyButton.GetComponent<IconBarButton>().m_subMenu.FindButton("tickets");
				if (ticketsButton != null)
				{
					m_tutorialArrow.SetTarget(ticketsButton.collider);
				}
			}
			else
			{
				m_tutorialArrow.SetTarget(null);
			}

			CompanyData companyData = m_player.m_playerData.m_companyData;

			// Tracks the largest fare decrease across every vehicle type and the general fares, in
			// the units the fares are stored in. Starting from 0 means raised fares, which give
			// negative differences, never count. For example, a single-line fare lowered from 150
			// to 125 gives 25 and passes.
			int stepPass = 0;

			// Indexes line up with the snapshot from Refresh. This needs the company's vehicle
			// type array to keep the length and order it had then.
			for (int n = 0; n < m_ticketPrices.Length; n++)
			{
				stepPass = Mathf.Max(stepPass, (int)(m_ticketPrices[n].m_singleLine - companyData.m_vehicleTypeData[n].m_singleLine));
				stepPass = Mathf.Max(stepPass, (int)(m_ticketPrices[n].m_oneZone - companyData.m_vehicleTypeData[n].m_oneZone));
				stepPass = Mathf.Max(stepPass, (int)(m_ticketPrices[n].m_twoZones - companyData.m_vehicleTypeData[n].m_twoZones));
				stepPass = Mathf.Max(stepPass, (int)(m_ticketPrices[n].m_allZones - companyData.m_vehicleTypeData[n].m_allZones));
				stepPass = Mathf.Max(stepPass, (int)(m_ticketPrices[n].m_oneZoneMonthly - companyData.m_vehicleTypeData[n].m_oneZoneMonthly));
				stepPass = Mathf.Max(stepPass, (int)(m_ticketPrices[n].m_twoZonesMonthly - companyData.m_vehicleTypeData[n].m_twoZonesMonthly));
				stepPass = Mathf.Max(stepPass, (int)(m_ticketPrices[n].m_allZonesMonthly - companyData.m_vehicleTypeData[n].m_allZonesMonthly));
			}

			stepPass = Mathf.Max(stepPass, (int)(m_generalPrices.m_singleLine - companyData.m_generalVehicleTypeData.m_singleLine));
			stepPass = Mathf.Max(stepPass, (int)(m_generalPrices.m_oneZone - companyData.m_generalVehicleTypeData.m_oneZone));
			stepPass = Mathf.Max(stepPass, (int)(m_generalPrices.m_twoZones - companyData.m_generalVehicleTypeData.m_twoZones));
			stepPass = Mathf.Max(stepPass, (int)(m_generalPrices.m_allZones - companyData.m_generalVehicleTypeData.m_allZones));
			stepPass = Mathf.Max(stepPass, (int)(m_generalPrices.m_oneZoneMonthly - companyData.m_generalVehicleTypeData.m_oneZoneMonthly));
			stepPass = Mathf.Max(stepPass, (int)(m_generalPrices.m_twoZonesMonthly - companyData.m_generalVehicleTypeData.m_twoZonesMonthly));
			stepPass = Mathf.Max(stepPass, (int)(m_generalPrices.m_allZonesMonthly - companyData.m_generalVehicleTypeData.m_allZonesMonthly));

			if (stepPass >= 20)
			{
				CompleteStep();
			}
			break;
		case 16:
			// Waiting to paint 2 different zone types
			if (m_toolsController.currentTool != m_zoneTool)
			{
				if (!m_toolsButton.isChecked)
				{
					m_tutorialArrow.SetTarget(m_toolsButton.collider);
				}
				else
				{
					IconBarButton zonesButton = m_toolsButton.GetComponent<IconBarButton>().m_subMenu.FindButton("zones");
					if (zonesButton != null)
					{
						if (!zonesButton.m_checkbox.isChecked)
						{
							m_tutorialArrow.SetTarget(zonesButton.collider);
						}
						else
						{
							IconBarButton zoneButton = zonesButton.m_subMenu.FindButton("zone-b");
							if (zoneButton != null)
							{
								if (!zoneButton.m_checkbox.isChecked)
								{
									m_tutorialArrow.SetTarget(zoneButton.collider);
								}
								else
								{
									m_tutorialArrow.SetTarget(null);
								}
							}
						}
					}
				}
			}
			else
			{
				m_tutorialArrow.SetTarget(null);
			}

			// Counts how many of the four zone entries grew since Refresh. Painting the same zone
			// type again only counts once, so two different types are needed. For example, growth
			// in "1" and "3" gives 2.
			int passStep = 0;

			StatManager.Lock();
			try
			{
				StatManager.Array zonesPainted = StatManager.Get<StatManager.Array>("zones-painted");
				if (zonesPainted.Get<StatManager.Long>("0").m_value > m_lastZonesPainted[0])
				{
					passStep++;
				}

				if (zonesPainted.Get<StatManager.Long>("1").m_value > m_lastZonesPainted[1])
				{
					passStep++;
				}

				if (zonesPainted.Get<StatManager.Long>("2").m_value > m_lastZonesPainted[2])
				{
					passStep++;
				}

				if (zonesPainted.Get<StatManager.Long>("3").m_value > m_lastZonesPainted[3])
				{
					passStep++;
				}
			}
			finally
			{
				StatManager.Unlock();
			}

			if (passStep >= 2)
			{
				CompleteStep();
			}
			break;
		case 17:
			// Waiting for all worker wages to be 20 cents higher
			if (!m_companyButton.isChecked)
			{
				m_tutorialArrow.SetTarget(m_companyButton.collider);
			}
			else if (m_companyBar.m_page != "wages")
			{
				IconBarButton wagesButton = m_companyButton.GetComponent<IconBarButton>().m_subMenu.FindButton("wages");
				if (wagesButton != null)
				{
					m_tutorialArrow.SetTarget(wagesButton.collider);
				}
			}
			else
			{
				m_tutorialArrow.SetTarget(null);
			}

			CompanyData cData = m_player.m_playerData.m_companyData;

			// Each wage is checked on its own and must rise by at least 20. For example, driver
			// +25, maintenance +20 and inspector +10 gives 2 of 3, which does not pass.
			int workersStep = 0;

			if ((cData.m_driverWage - m_lastDriverWage) >= 20L)
			{
				workersStep++;
			}

			if ((cData.m_maintenanceWage - m_lastMaintenanceWage) >= 20L)
			{
				workersStep++;
			}

			if ((cData.m_inspectorWage - m_lastInspectorWage) >= 20L)
			{
				workersStep++;
			}

			if (workersStep >= 3)
			{
				CompleteStep();
			}
			break;
		case 18:
			bool completedObjectives = false;

			// The arrow points at the first petition list control until any scenario objective
			// leaves the Incomplete state. The step itself only passes when the
			// objectives-completed stat goes past its Refresh baseline.
			if (m_gameState.m_scenarioManager.m_objectives != null)
			{
				foreach (ScenarioData.Objective objective in m_gameState.m_scenarioManager.m_objectives)
				{
					if (objective.m_state != ScenarioData.ObjectiveState.Incomplete)
					{
						completedObjectives = true;
					}
				}
			}

			if (!completedObjectives)
			{
				ControlGrid listGrid = m_petitionBar.GetComponent<ControlGrid>();

				if (listGrid.m_controls != null && listGrid.m_controls.Length > 0)
				{
					m_tutorialArrow.SetTarget(listGrid.m_controls[0].collider);
				}
			}
			else
			{
				m_tutorialArrow.SetTarget(null);
			}

			// Waiting to complete any objective
			StatManager.Lock();
			try
			{
				StatManager.Array objectivesCompleted = StatManager.Get<StatManager.Array>("objectives-completed");
				if (objectivesCompleted.Get<StatManager.Long>(string.Empty).m_value > m_objectivesCompleted)
				{
					CompleteStep();
				}
			}
			finally
			{
				StatManager.Unlock();
			}
			break;
		case 19:
			// Waiting to complete game
			break;
		case -1:
			// Wait and load next level
			m_timer += Time.deltaTime;
			if (m_timer > 0.5f)
			{
				m_gameState.SendMessage("OnShutdownThreads");
				Application.LoadLevel("Loading");
			}
			break;
		}
	}

	/// <summary>
	/// Marks the current step as passed, plays the completion sound and clears the arrow. It does
	/// not change the step number; that waits for OnNextClick. Once the flag is set, Update stops
	/// running the checks, so further calls in later frames cannot happen.
	/// </summary>
	private void CompleteStep()
	{
		if (SessionData.m_tutorialStep == -1)
		{
			return;
		}

		m_stepPassed = true;
		m_player.PlayFeedbackSound(m_completeSound);
		m_tutorialArrow.SetTarget(null);
	}

	/// <summary>
	/// Moves to the next step and clears the passed flag, whether or not the current step was
	/// passed. Going from step 19 to 20 or more ends the tutorial instead of calling Refresh.
	/// </summary>
	private void OnNextClick()
	{
		if (SessionData.m_tutorialStep == -1)
		{
			return;
		}

		m_stepPassed = false;
		SessionData.m_tutorialStep++;

		if (SessionData.m_tutorialStep >= 20)
		{
			// The labels are hidden right away because Update skips the fade-in once the step is
			// -1.
			m_titleLabel.color = new Color(0.5f, 1.0f, 0.25f, 0.0f);
			m_textLabel.color = new Color(1.0f, 1.0f, 1.0f, 0.0f);

			// Setting the step to -1 makes Update run its exit delay and makes CompleteStep and
			// OnNextClick ignore further calls. The tutorial flag is turned off and settings are
			// saved before the level reloads.
			SessionData.m_tutorialStep = -1;
			SessionData.m_loadingState = 0;

			SettingsManager.playTutorial = false;
			GlobalSettings.SaveSettings(Singleton<SettingsManager>.instance);
		}
		else
		{
			Refresh();
		}
	}
}
