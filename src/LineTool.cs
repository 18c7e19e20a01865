/*
 * Lets the player add stops and depots to a transit line by hovering and clicking, previewing each
 * addition on a temporary copy of the line before it is committed. Each frame LateUpdate raycasts
 * the HUD layer, checks the hovered depot or stop, takes the previous preview stop back out of
 * m_tempLine (restoring any path it split), and inserts the new one. Water lines are checked at
 * once with straight water-path tests; other lines queue path searches and finish the insertion on
 * a later frame, driven by m_pathFindState. A click in OnGUI turns the previewed stop into an
 * InsertStopAction on m_currentLine, and Clear undoes the preview and shows the real line again.
 */
using UnityEngine;

public class LineTool : ToolBaseAnchored
{
	[System.NonSerialized]
	private Camera m_mainCamera;

	[System.NonSerialized]
	private IStopData m_mouseOverStop;

	[System.NonSerialized]
	private IStopData m_tempAddedStop;

	[System.NonSerialized]
	public LineData m_currentLine;

	[System.NonSerialized]
	private LineData m_tempLine;

	[System.NonSerialized]
	private PathManager.PathFindAction[] m_pathFindActions;

	/// <summary>
	/// 0 means a search or insertion is needed for the current hover, 1 means searches are queued,
	/// 2 means the preview stop is inserted, and 3 means no route was found.
	/// </summary>
	private int m_pathFindState;

	[System.NonSerialized]
	private RoadPathSegment[] m_cachedPath;

	[System.NonSerialized]
	public bool m_lineClosed;

	public AudioClip m_addSound;

	public AudioClip m_errorSound;

	protected override void Awake()
	{
		base.Awake();
		// Expects an object tagged MainCamera that carries a Camera component.
		m_mainCamera = GameObject.FindGameObjectWithTag("MainCamera").GetComponent<Camera>();
	}

	public void SetLines(LineData current, LineData temp)
	{
		// Clear runs first, so any preview on the previous pair of lines is undone and all hover
		// and search state is reset before the new lines are taken.
		Clear();
		m_currentLine = current;
		m_tempLine = temp;
		if (m_currentLine != null)
		{
			// The real line is hidden so only the preview copy is drawn.
			m_currentLine.SetVisible(false);
		}
		if (m_tempLine != null)
		{
			m_tempLine.CreateMapObject(false);
			// Mesh errors are logged rather than thrown, so the preview is still made visible.
			try
			{
				m_tempLine.GenerateMesh();
			}
			catch (System.Exception ex)
			{
				AllaNia.Error(LogLevel.Core, ex.Message + "\n" + ex.StackTrace);
			}
			m_tempLine.SetVisible(true);
		}
	}

	public override void OnToolGUI()
	{
		if (!m_gameState.m_gameStarted)
		{
			return;
		}
	}

	protected void OnGUI()
	{
		if (!m_gameState.m_gameStarted)
		{
			return;
		}
		Event current = Event.current;
		// Commits only on the primary tool action, with mouse input enabled and no local action
		// lock.
		if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.ToolActionPrimary, current) && m_toolsController.m_enableMouseInput && !m_gameState.m_actionManager.GetLocalLock())
		{
			// Any error raised by the last LateUpdate blocks the commit and plays the error sound
			// instead.
			if (m_errorCount != 0)
			{
				m_gameState.m_localPlayer.PlayFeedbackSound(m_errorSound);
			}
			else if (m_tempAddedStop != null)
			{
				m_gameState.EnterSimulationData();
				try
				{
					// LateUpdate runs again so the hover and the preview reflect the latest mouse
					// position; it can clear m_tempAddedStop, which is why the check is repeated
					// below.
					LateUpdate();
					if (m_currentLine != null && m_tempAddedStop != null)
					{
						m_lineClosed = m_tempAddedStop is DepotData && m_tempLine.m_complete;
						// The index is read from the preview line, so the real line gets the stop
						// at the position the preview showed.
						m_gameState.m_actionManager.AddAction(new InsertStopAction(m_currentLine, m_tempAddedStop, m_tempLine.GetStopIndex(m_tempAddedStop), m_gameState.m_localPlayer));
						// Both are cleared without removing the stop from m_tempLine. The next
						// LateUpdate therefore keeps it as part of the preview instead of taking
						// it back out.
						m_mouseOverStop = null;
						m_tempAddedStop = null;
						if (m_toolsController.m_tooltip != null)
						{
							m_toolsController.m_tooltip.SetObject(m_mouseOverStop);
						}
						m_gameState.m_localPlayer.PlayFeedbackSound(m_addSound);
					}
				}
				finally
				{
					// Always pairs with the EnterSimulationData above, even if adding the action
					// throws.
					m_gameState.ExitSimulationData();
				}
			}
		}
	}

	/// <summary>
	/// Sums m_length of each segment's road and skips segments without a road; roads of length 100,
	/// none and 50 give 150.
	/// </summary>
	private int GetPathLength(RoadPathSegment[] segments)
	{
		int length = 0;
		for (int i = 0; i < segments.Length; i++)
		{
			RoadData road = segments[i].m_road;
			if (road != null)
			{
				length += road.m_length;
			}
		}
		return length;
	}

	private void LateUpdate()
	{
		if (!m_gameState.m_gameStarted)
		{
			return;
		}
		if (m_gameState.m_actionManager.GetLocalLock())
		{
			return;
		}
		// Clears last frame's error; the checks below may raise a new one.
		setError(null, null, ToolBase.ToolError.NoError, Vector3.zero);
		Vector3 mousePosition = Input.mousePosition;
		Ray ray = m_mainCamera.ScreenPointToRay(mousePosition);
		RaycastHit hitInfo;
		// Previous hover, compared later to detect a change of target.
		IStopData mouseOverStop = m_mouseOverStop;
		bool meshDirty = false;
		// Only colliders on the HUD layer within 100000 units count as hits.
		bool hitHud = Physics.Raycast(ray, out hitInfo, 100000f, 1 << LayerMask.NameToLayer("HUD"));
		m_gameState.EnterSimulationData();
		try
		{
			m_mouseOverStop = null;
			HudObject hudObject = null;
			if (hitHud)
			{
				hudObject = hitInfo.collider.GetComponent<HudObject>();
				if (hudObject != null)
				{
					DepotObject depotObject = hudObject.m_gameObject.GetComponent<DepotObject>();
					StopObject stopObject = hudObject.m_gameObject.GetComponent<StopObject>();
					if (depotObject != null)
					{
						m_mouseOverStop = (IStopData)depotObject.m_objectData;
						// The previewed stop is already in m_tempLine, so checking it again would
						// wrongly reject it as already on the line.
						if ((object)m_tempAddedStop != m_mouseOverStop)
						{
							if (depotObject.m_type == m_currentLine.m_type)
							{
								int stopIndex = m_tempLine.GetStopIndex(m_mouseOverStop);
								// Returning to the line's own depot closes the line, which is
								// refused while m_tempLine has fewer than three stops.
								if (m_tempLine.m_depot != null && m_mouseOverStop == m_tempLine.m_depot && (m_tempLine.m_stops == null || m_tempLine.m_stops.Length < 3))
								{
									setError(depotObject.m_objectData, null, ToolBase.ToolError.NotEnoughStops, depotObject.transform.localPosition);
									m_mouseOverStop = null;
								}
								else if (m_tempLine.m_depot != null && m_mouseOverStop == m_tempLine.m_depot && m_tempLine.m_complete)
								{
									setError(depotObject.m_objectData, null, ToolBase.ToolError.LineAlreadyCompleted, depotObject.transform.localPosition);
									m_mouseOverStop = null;
								}
								else if (m_tempLine.m_stops != null && stopIndex != -1 && (m_tempLine.m_stops.Length == stopIndex + 1 || m_tempLine.m_complete))
								{
									setError(depotObject.m_objectData, null, ToolBase.ToolError.StopAlreadyOnLine, depotObject.transform.localPosition);
									m_mouseOverStop = null;
								}
							}
							else
							{
								setError(depotObject.m_objectData, null, ToolBase.ToolError.WrongVehicleType, depotObject.transform.localPosition);
								m_mouseOverStop = null;
							}
						}
					}
					else if (stopObject != null)
					{
						// Ordinary stops are accepted only once a depot starts the line; otherwise
						// StartFromDepot is raised and m_mouseOverStop stays null.
						if (m_tempLine.m_depot != null)
						{
							m_mouseOverStop = (IStopData)stopObject.m_objectData;
							if ((object)m_tempAddedStop != m_mouseOverStop)
							{
								if (((StopData)m_mouseOverStop).SupportsType(m_currentLine.m_type))
								{
									int stopIndex = m_tempLine.GetStopIndex(m_mouseOverStop);
									if (m_tempLine.m_stops != null && stopIndex != -1 && (m_tempLine.m_stops.Length == stopIndex + 1 || m_tempLine.m_complete))
									{
										setError(stopObject.m_objectData, null, ToolBase.ToolError.StopAlreadyOnLine, stopObject.transform.localPosition);
										m_mouseOverStop = null;
									}
								}
								else
								{
									setError(stopObject.m_objectData, null, ToolBase.ToolError.WrongVehicleType, stopObject.transform.localPosition);
									m_mouseOverStop = null;
								}
							}
						}
						else
						{
							setError(stopObject.m_objectData, null, ToolBase.ToolError.StartFromDepot, stopObject.transform.localPosition);
						}
					}
					else
					{
						// HUD hits that are neither a depot nor a stop are not treated as a hover.
						hudObject = null;
					}
				}
			}
			SetHoverHudObject(hudObject);
			// A new target restarts the search. Searches still pending for the old target are
			// dropped when they finish, because only state 1 consumes results.
			if ((object)m_mouseOverStop != mouseOverStop)
			{
				m_pathFindState = 0;
			}
			// The preview changes only when the valid hover differs from the stop already
			// previewed.
			if ((object)m_mouseOverStop != m_tempAddedStop)
			{
				if (m_tempAddedStop != null)
				{
					int stopIndex = m_tempLine.GetStopIndex(m_tempAddedStop);
					if (stopIndex != -1)
					{
						m_tempLine.RemoveStop(stopIndex);
						if (m_cachedPath != null)
						{
							// Gives back the original path to the stop before the removed
							// position, wrapping to the end. After removal with 4 stops left,
							// index 2 maps to 1 and index 0 maps to 3.
							m_tempLine.m_stops[(stopIndex + m_tempLine.m_stops.Length - 1) % m_tempLine.m_stops.Length].m_path = m_cachedPath;
							m_tempLine.m_stops[(stopIndex + m_tempLine.m_stops.Length - 1) % m_tempLine.m_stops.Length].m_pathDirty = false;
						}
						meshDirty = true;
					}
					m_cachedPath = null;
					m_tempAddedStop = null;
				}
				if (m_mouseOverStop != null)
				{
					// The first stop, or any stop before a depot is set, goes in at the front at
					// once without a path search.
					if (m_tempLine.m_stops == null || m_tempLine.m_stops.Length == 0 || m_tempLine.m_depot == null)
					{
						m_tempLine.InsertStop(0, m_mouseOverStop);
						m_tempAddedStop = m_mouseOverStop;
						m_pathFindState = 2;
					}
					else if (m_tempLine.m_type.m_waterVehicle)
					{
						// Water routes are tested directly, once per change of target (state 0).
						if (m_pathFindState == 0)
						{
							if (m_tempLine.m_complete)
							{
								// On a closed water line, the leg i to i+1 with the smallest
								// detour is chosen among legs whose two halves are both navigable.
								// Distances of 5 and 5 to the leg ends on a leg of length 8 give a
								// detour of 2.
								int bestIndex = -1;
								int bestDetour = 0;
								FixedVector3D position = ((PlacementData)m_mouseOverStop).m_position;
								for (int i = 0; i < m_tempLine.m_stops.Length; i++)
								{
									FixedVector3D fromPosition = ((PlacementData)m_tempLine.m_stops[i].m_stop).m_position;
									FixedVector3D toPosition = ((PlacementData)m_tempLine.m_stops[(i + 1) % m_tempLine.m_stops.Length].m_stop).m_position;
									int detour = FixedMath.VectorLength3D(fromPosition - position) + FixedMath.VectorLength3D(toPosition - position) - FixedMath.VectorLength3D(toPosition - fromPosition);
									if (!m_gameState.m_terrainManager.CheckWaterPath(fromPosition, position, 8192))
									{
										continue;
									}
									if (!m_gameState.m_terrainManager.CheckWaterPath(position, toPosition, 8192))
									{
										continue;
									}
									if (bestIndex == -1 || detour < bestDetour)
									{
										bestIndex = i;
										bestDetour = detour;
									}
								}
								if (bestIndex != -1)
								{
									m_tempLine.InsertStop(bestIndex + 1, m_mouseOverStop);
									m_tempAddedStop = m_mouseOverStop;
									m_pathFindState = 2;
								}
								else
								{
									m_pathFindState = 3;
								}
							}
							else
							{
								// On an open water line, the stop is appended only if water
								// connects it to the last stop.
								FixedVector3D newPosition = ((PlacementData)m_mouseOverStop).m_position;
								FixedVector3D lastPosition = ((PlacementData)m_tempLine.m_stops[m_tempLine.m_stops.Length - 1].m_stop).m_position;
								if (m_gameState.m_terrainManager.CheckWaterPath(lastPosition, newPosition, 8192))
								{
									m_tempLine.InsertStop(m_tempLine.m_stops.Length, m_mouseOverStop);
									m_tempAddedStop = m_mouseOverStop;
									m_pathFindState = 2;
								}
								else
								{
									m_pathFindState = 3;
								}
							}
							meshDirty = true;
						}
					}
					else
					{
						// The code takes the last queued search being ready as a sign that all of
						// them are finished.
						if (m_pathFindActions != null && m_pathFindActions[m_pathFindActions.Length - 1].IsReady())
						{
							if (m_pathFindState == 1)
							{
								// For each leg j, searches 2j and 2j+1 must both have found a
								// route. The detour is their combined length minus the length of
								// the leg's current path.
								if (m_tempLine.m_complete)
								{
									int bestIndex = -1;
									int bestDetour = 0;
									for (int j = 0; j < m_tempLine.m_stops.Length; j++)
									{
										PathManager.Segment[] resultTo = m_pathFindActions[j << 1].m_result;
										PathManager.Segment[] resultFrom = m_pathFindActions[(j << 1) + 1].m_result;
										if (resultTo != null && resultFrom != null)
										{
											int detour = (int)(m_pathFindActions[j << 1].m_length + m_pathFindActions[(j << 1) + 1].m_length);
											if (m_tempLine.m_stops[j].m_path != null)
											{
												detour -= GetPathLength(m_tempLine.m_stops[j].m_path);
											}
											if (bestIndex == -1 || detour < bestDetour)
											{
												bestIndex = j;
												bestDetour = detour;
											}
										}
									}
									if (bestIndex != -1)
									{
										// The leg's old path is kept before the split so it can be
										// restored when the preview is removed.
										m_cachedPath = m_tempLine.m_stops[bestIndex].m_path;
										m_tempLine.InsertStop(bestIndex + 1, m_mouseOverStop);
										// After the insert at bestIndex+1, stop bestIndex gets the
										// path to the new stop, and the new stop gets the path on
										// to the following stop.
										PathManager.Segment[] result = m_pathFindActions[bestIndex << 1].m_result;
										RoadPathSegment[] path = new RoadPathSegment[result.Length];
										for (int k = 0; k < result.Length; k++)
										{
											path[k] = (RoadPathSegment)result[k];
										}
										m_tempLine.m_stops[bestIndex].m_path = path;
										m_tempLine.m_stops[bestIndex].m_pathDirty = false;
										result = m_pathFindActions[(bestIndex << 1) + 1].m_result;
										path = new RoadPathSegment[result.Length];
										for (int l = 0; l < result.Length; l++)
										{
											path[l] = (RoadPathSegment)result[l];
										}
										m_tempLine.m_stops[bestIndex + 1].m_path = path;
										m_tempLine.m_stops[bestIndex + 1].m_pathDirty = false;
										m_tempAddedStop = m_mouseOverStop;
										m_pathFindState = 2;
									}
									else
									{
										m_pathFindState = 3;
									}
								}
								else if (m_pathFindActions[0].m_result != null && m_pathFindActions[0].m_result.Length != 0)
								{
									m_cachedPath = null;
									RoadPathSegment[] newPath = new RoadPathSegment[m_pathFindActions[0].m_result.Length];
									for (int m = 0; m < m_pathFindActions[0].m_result.Length; m++)
									{
										newPath[m] = (RoadPathSegment)m_pathFindActions[0].m_result[m];
									}
									// The index is taken before the insert, which grows the array;
									// the former last stop then gets the path to the new stop.
									int lastIndex = m_tempLine.m_stops.Length - 1;
									m_tempLine.InsertStop(m_tempLine.m_stops.Length, m_mouseOverStop);
									m_tempLine.m_stops[lastIndex].m_path = newPath;
									m_tempLine.m_stops[lastIndex].m_pathDirty = false;
									m_tempAddedStop = m_mouseOverStop;
									m_pathFindState = 2;
								}
								else
								{
									m_pathFindState = 3;
								}
								meshDirty = true;
							}
							// Results are discarded once ready, whether or not they were used.
							m_pathFindActions = null;
						}
						// New searches are queued only when none are pending and the target has
						// changed.
						if (m_pathFindActions == null && m_pathFindState == 0)
						{
							if (m_tempLine.m_complete)
							{
								m_pathFindActions = new PathManager.PathFindAction[m_tempLine.m_stops.Length * 2];
								for (int n = 0; n < (m_tempLine.m_stops.Length << 1); n++)
								{
									IStopData fromStop;
									IStopData toStop;
									if ((n & 1) == 0)
									{
										fromStop = m_tempLine.m_stops[n >> 1].m_stop;
										toStop = m_mouseOverStop;
									}
									else
									{
										fromStop = m_mouseOverStop;
										toStop = m_tempLine.m_stops[((n >> 1) + 1) % m_tempLine.m_stops.Length].m_stop;
									}
									RoadData fromRoad = fromStop.GetRoad();
									RoadData toRoad = toStop.GetRoad();
									int fromLane = fromStop.GetLaneIndex(fromRoad, false);
									int toLane = toStop.GetLaneIndex(toRoad, true);
									int fromLanePos = fromStop.GetLanePosition(fromRoad, false);
									int toLanePos = toStop.GetLanePosition(toRoad, true);
									RoadPathSegment startSegment;
									RoadPathSegment endSegment;
									// Track and trolley lines take their start and end segments
									// from the stop, which also overwrites the lane and position.
									// Other lines use segment A or B depending on whether the
									// stop's lane has the Forward flag.
									if (m_currentLine.m_type.m_trackVehicle)
									{
										startSegment = fromStop.GetTramStopSegment(fromRoad, false, out fromLane, out fromLanePos);
										endSegment = toStop.GetTramStopSegment(toRoad, true, out toLane, out toLanePos);
									}
									else if (m_currentLine.m_type.m_trolleyVehicle)
									{
										startSegment = fromStop.GetTrolleyStopSegment(fromRoad, false, out fromLane, out fromLanePos);
										endSegment = toStop.GetTrolleyStopSegment(toRoad, true, out toLane, out toLanePos);
									}
									else
									{
										startSegment = ((fromRoad.m_lanes[fromLane].m_typeMask & RoadLane.Forward) != 0 ? fromRoad.m_roadSegmentA : fromRoad.m_roadSegmentB);
										endSegment = ((toRoad.m_lanes[toLane].m_typeMask & RoadLane.Forward) != 0 ? toRoad.m_roadSegmentA : toRoad.m_roadSegmentB);
									}
									m_pathFindActions[n] = new PathManager.PathFindAction(m_currentLine.m_type.m_stopTrackSide ? RoadPathSegment.Trains : 0u, 102400u, 10u, 10u, startSegment, fromLanePos, endSegment, toLanePos, null, 0, null, 0, 0uL);
									if (m_currentLine.m_type.m_trackVehicle)
									{
										m_gameState.m_pathManager.AddAction(PathManager.PathType.TrainPath, m_pathFindActions[n]);
									}
									else if (m_currentLine.m_type.m_trolleyVehicle)
									{
										m_gameState.m_pathManager.AddAction(PathManager.PathType.TrolleyPath, m_pathFindActions[n]);
									}
									else
									{
										m_gameState.m_pathManager.AddAction(PathManager.PathType.VehiclePath, m_pathFindActions[n]);
									}
								}
								m_pathFindState = 1;
							}
							else
							{
								IStopData lastStop = m_tempLine.m_stops[m_tempLine.m_stops.Length - 1].m_stop;
								IStopData newStop = m_mouseOverStop;
								// Hovering the current last stop of an open line is reported as a
								// failed route without searching.
								if ((object)lastStop == newStop)
								{
									m_pathFindState = 3;
								}
								else
								{
									m_pathFindActions = new PathManager.PathFindAction[1];
									RoadData lastRoad = lastStop.GetRoad();
									RoadData newRoad = newStop.GetRoad();
									int lastLane = lastStop.GetLaneIndex(lastRoad, false);
									int newLane = newStop.GetLaneIndex(newRoad, true);
									int lastLanePos = lastStop.GetLanePosition(lastRoad, false);
									int newLanePos = newStop.GetLanePosition(newRoad, true);
									RoadPathSegment start;
									RoadPathSegment end;
									if (m_currentLine.m_type.m_trackVehicle)
									{
										start = lastStop.GetTramStopSegment(lastRoad, false, out lastLane, out lastLanePos);
										end = newStop.GetTramStopSegment(newRoad, true, out newLane, out newLanePos);
									}
									else if (m_currentLine.m_type.m_trolleyVehicle)
									{
										start = lastStop.GetTrolleyStopSegment(lastRoad, false, out lastLane, out lastLanePos);
										end = newStop.GetTrolleyStopSegment(newRoad, true, out newLane, out newLanePos);
									}
									else
									{
										start = ((lastRoad.m_lanes[lastLane].m_typeMask & RoadLane.Forward) != 0 ? lastRoad.m_roadSegmentA : lastRoad.m_roadSegmentB);
										end = ((newRoad.m_lanes[newLane].m_typeMask & RoadLane.Forward) != 0 ? newRoad.m_roadSegmentA : newRoad.m_roadSegmentB);
									}
									// The Trains flag is passed for track-side stop types, as in
									// the closed-line searches.
									m_pathFindActions[0] = new PathManager.PathFindAction(m_currentLine.m_type.m_stopTrackSide ? RoadPathSegment.Trains : 0u, 102400u, 10u, 10u, start, lastLanePos, end, newLanePos, null, 0, null, 0, 0uL);
									if (m_currentLine.m_type.m_trackVehicle)
									{
										m_gameState.m_pathManager.AddAction(PathManager.PathType.TrainPath, m_pathFindActions[0]);
									}
									else if (m_currentLine.m_type.m_trolleyVehicle)
									{
										m_gameState.m_pathManager.AddAction(PathManager.PathType.TrolleyPath, m_pathFindActions[0]);
									}
									else
									{
										m_gameState.m_pathManager.AddAction(PathManager.PathType.VehiclePath, m_pathFindActions[0]);
									}
									m_pathFindState = 1;
								}
							}
						}
					}
					// A failed route is shown as PathNotFound at the stop's position on every
					// frame it stays hovered.
					if (m_pathFindState == 3)
					{
						setError((ObjectData)m_mouseOverStop, null, ToolBase.ToolError.PathNotFound, (Vector3)((PlacementData)m_mouseOverStop).m_position);
					}
				}
			}
			if (m_toolsController.m_tooltip != null)
			{
				m_toolsController.m_tooltip.SetObject(m_mouseOverStop);
			}
		}
		finally
		{
			m_gameState.ExitSimulationData();
		}
		// The mesh is rebuilt outside the simulation-data section, and only when the preview's
		// stops changed.
		if (meshDirty)
		{
			m_tempLine.CreateMapObject(false);
			try
			{
				m_tempLine.GenerateMesh();
			}
			catch (System.Exception ex)
			{
				AllaNia.Error(LogLevel.Core, ex.Message + "\n" + ex.StackTrace);
			}
		}
		m_tempLine.SetVisible(true);
	}

	/// <summary>
	/// Returns the position of the preview stop in m_tempLine, or -1 when nothing is previewed.
	/// </summary>
	public int GetTempStopIndex()
	{
		if (m_tempAddedStop != null)
		{
			return m_tempLine.GetStopIndex(m_tempAddedStop);
		}
		return -1;
	}

	public override void Clear()
	{
		// Takes the preview stop out and restores the split path, in the same way as LateUpdate.
		if (m_tempAddedStop != null)
		{
			int stopIndex = m_tempLine.GetStopIndex(m_tempAddedStop);
			if (stopIndex != -1)
			{
				m_tempLine.RemoveStop(stopIndex);
				if (m_cachedPath != null)
				{
					m_tempLine.m_stops[(stopIndex + m_tempLine.m_stops.Length - 1) % m_tempLine.m_stops.Length].m_path = m_cachedPath;
					m_tempLine.m_stops[(stopIndex + m_tempLine.m_stops.Length - 1) % m_tempLine.m_stops.Length].m_pathDirty = false;
				}
			}
		}
		if (m_tempLine != null)
		{
			m_tempLine.DestroyMapObject();
		}
		// The real line's mesh is rebuilt and shown only if it has an object id and a GameHUD
		// object exists.
		if (m_currentLine != null && m_currentLine.m_objectID != 0 && GameObject.FindGameObjectWithTag("GameHUD") != null)
		{
			m_currentLine.CreateMapObject(false);
			try
			{
				m_currentLine.GenerateMesh();
			}
			catch (System.Exception ex)
			{
				AllaNia.Error(LogLevel.Core, ex.Message + "\n" + ex.StackTrace);
			}
			m_currentLine.FinalizeMesh();
			m_currentLine.SetVisible(true);
		}
		// All hover, preview and search state is reset, so the tool starts fresh after the next
		// SetLines.
		m_mouseOverStop = null;
		m_tempAddedStop = null;
		m_currentLine = null;
		m_tempLine = null;
		m_pathFindActions = null;
		m_pathFindState = 0;
		m_cachedPath = null;
		m_lineClosed = false;
	}

	public override string GetToolTip(object o, Material icon)
	{
		string toolTip = base.GetToolTip(o, icon);
		// When the base class supplies text, the click-stops hint goes above it. Otherwise the
		// hovered stop's name is shown, or the hint alone if nothing is hovered.
		if (toolTip != null)
		{
			toolTip = Locale.Get("GUI_HINT_CLICK_STOPS") + "\n\n" + toolTip;
		}
		else if (m_mouseOverStop != null)
		{
			toolTip = ((PlacementData)m_mouseOverStop).GetName();
		}
		else
		{
			toolTip = Locale.Get("GUI_HINT_CLICK_STOPS");
		}
		return toolTip;
	}
}
