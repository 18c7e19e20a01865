/*
 * Draws the editor's top toolbar and carries out its commands: exit, new, open and save for maps
 * or scenarios, camera mode, underground view, time controls and screenshots. OnToolGUI first
 * handles any result from the open/save panel, then lays out buttons that either change the camera
 * or weather directly or start a coroutine. The coroutines wait for a message box answer, or show
 * a progress bar for two frames, before doing file work. Those that switch maps reset SessionData
 * and reload the Loading scene. Whether SessionData.m_scenario is set decides folders, extensions
 * and labels.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SettingsTarget]
public class ToolbarTool : ToolBase
{
	public GUISkin m_editorGUISkin;

	private Weather m_weather;

	private CameraController m_cameraController;

	/// <summary>
	/// Applied to the weather in Awake; unlike the camera mode below, it carries the Setting
	/// attribute.
	/// </summary>
	[Setting]
	float m_defaultTimeOfDay = 12;
	CameraController.Mode m_defaultCameraMode = CameraController.Mode.Game;

	/// <summary>
	/// Null means the label must be rebuilt from GameState.m_lastMapName on the next OnToolGUI.
	/// </summary>
	string m_mapName;
	string m_mapNameLabel;

	void OnGUI()
	{
    }

	protected override void Awake()
	{
		// Registered with Load and Apply flags before the rest of Awake runs, and unregistered in
		// OnDestroy.
		GlobalSettings.Register (this, SettingFlags.Load | SettingFlags.Apply);

		base.Awake();
		
		m_weather = GameObject.FindGameObjectWithTag( "Weather" ).GetComponent<Weather>();
        // A scenario session takes precedence over a map for the label; with neither, the map
        // label is formatted with an empty name.
        if (SessionData.m_scenario != null) {
            m_mapName = Path.GetFileNameWithoutExtension(SessionData.m_scenario);
            m_mapNameLabel = string.Format(Locale.Get("ID_SCENARIO_LABEL"), m_mapName);
        } else if (SessionData.m_mapToLoad != null) {
            m_mapName = Path.GetFileNameWithoutExtension(SessionData.m_mapToLoad);
            m_mapNameLabel = string.Format(Locale.Get("ID_MAP_LABEL"), m_mapName);
        } else {
            m_mapName = string.Empty;
            m_mapNameLabel = string.Format(Locale.Get("ID_MAP_LABEL"), m_mapName);
        }

		m_cameraController = GameObject.FindGameObjectWithTag("MainCamera").GetComponent<CameraController>();

		m_weather.timeOfDay = m_defaultTimeOfDay;
		m_cameraController.mode = m_defaultCameraMode;
	}

	void OnDestroy()
	{
		GlobalSettings.Unregister (this);
	}

	/// <summary>
	/// Copies the current weather time and camera mode back into the defaults; the camera mode is
	/// left unchanged when no camera controller was found.
	/// </summary>
	void SynchronizeValues()
	{
		m_defaultTimeOfDay = m_weather.timeOfDay;
		if( m_cameraController != null ) {
			m_defaultCameraMode = m_cameraController.mode;
		}
	}

	/// <summary>
	/// Starts a fresh editor session for the given map file, which is null when called from
	/// CreateNewLevel. Worker threads are told to shut down first, SessionData is reset to
	/// single-player editor values with no scenario, tutorial or ruleset, and the Loading scene is
	/// started.
	/// </summary>
	void LoadMap( string filename )
	{
		m_gameState.SendMessage( "OnShutdownThreads" );

		SessionData.m_editorMode = true;
		SessionData.m_mapToLoad = filename;
        SessionData.m_scenario = null;
		SessionData.m_multiPlayer = false;
		SessionData.m_startingMoney = 10000000;
		SessionData.m_loadingState = 0;

        SessionData.m_cityGrowth = 100;
        SessionData.m_goalType = 0;
        SessionData.m_goalTarget = 0;
        SessionData.m_timelimit = 0;
        SessionData.m_spendMultiplier = 100;
        SessionData.m_incomeMultiplier = 100;
        SessionData.m_randomObjectives = 100;
        SessionData.m_loans = 100;

		SessionData.m_tutorialStep = -1;
        SessionData.m_rulesetNames = null;
        SessionData.m_ruleset = null;

		Application.LoadLevel( "Loading" );
	}

    /// <summary>
    /// Polls once per frame until the message box has an answer; only an answer ranked above None
    /// shuts down threads and loads the main menu.
    /// </summary>
    System.Collections.IEnumerator ExitToMenu()
    {
        MessageBox.Show(Locale.Get("ID_EXIT_TO_MENU"), Locale.Get("ID_CHANGES_WILL_BE_LOST"), true);
        while (MessageBox.m_result == MessageBox.ResultType.None)
            yield return new WaitForEndOfFrame();

        if (MessageBox.m_result > MessageBox.ResultType.None) {
            m_gameState.SendMessage("OnShutdownThreads");
            Application.LoadLevel("MainMenu");
        }
        yield return 0;
    }

	/// <summary>
	/// After confirmation, drops only the current scenario and resets the label to an empty
	/// scenario name; the map stays loaded.
	/// </summary>
	System.Collections.IEnumerator CreateNewScenario()
	{
		MessageBox.Show( Locale.Get( "ID_CREATE_NEW_LEVEL" ), Locale.Get( "ID_CHANGES_WILL_BE_LOST" ), true );
		while( MessageBox.m_result == MessageBox.ResultType.None )
			yield return new WaitForEndOfFrame();

        if (MessageBox.m_result > MessageBox.ResultType.None) {
			m_gameState.m_scenarioManager.m_scenario = null;
            m_mapName = string.Empty;
            m_mapNameLabel = string.Format(Locale.Get("ID_SCENARIO_LABEL"), m_mapName);
		}
		yield return 0;
	}
	
	/// <summary>
	/// Waits two frames after showing the progress bar so it is on screen during the save, then
	/// records the saved name for the label.
	/// </summary>
	System.Collections.IEnumerator SaveScenario(string filename, string name, bool cloud)
	{
		ProgressBar.Show( Locale.Get( "ID_FILE_DIALOG" ), Locale.Get( "ID_SAVING_DATA" ), 0 );
		yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();
		ScenarioData.SaveToFile( m_gameState.m_scenarioManager.m_scenario, filename, cloud );
        m_mapName = name;
        m_mapNameLabel = string.Format(Locale.Get("ID_SCENARIO_LABEL"), m_mapName);
		ProgressBar.Hide();
		yield return 0;	
	}
	
	/// <summary>
	/// A map name starting with * is resolved under persistentDataPath/Maps, any other under
	/// dataPath/Data/Maps; for example *abc gives persistentDataPath/Maps/abc.map. If that differs
	/// from the loaded map, the session is reset as in LoadMap but with m_scenario set to local/
	/// plus the scenario file's name, and the Loading scene restarts.
	/// </summary>
	System.Collections.IEnumerator LoadScenario(string filename, string name)
	{
		ProgressBar.Show( Locale.Get( "ID_FILE_DIALOG" ), Locale.Get( "ID_LOADING_DATA" ), 0 );
		yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();
		m_gameState.m_scenarioManager.m_scenario = ScenarioData.LoadFromFile( filename, name );
        m_mapName = name;
        m_mapNameLabel = string.Format(Locale.Get("ID_SCENARIO_LABEL"), m_mapName);
		ProgressBar.Hide();

		string mapFilename = m_gameState.m_scenarioManager.m_scenario.m_mapFileName;
		if( mapFilename.StartsWith("*") ) {
			mapFilename = Application.persistentDataPath + "/Maps/" + mapFilename.Substring(1) + ".map";
		}
		else {
			mapFilename = Application.dataPath + "/Data/Maps/" + mapFilename + ".map";
		}

		if( mapFilename != m_gameState.m_lastMapName ) {
			m_gameState.SendMessage( "OnShutdownThreads" );

			SessionData.m_editorMode = true;
			SessionData.m_mapToLoad = mapFilename;
			SessionData.m_scenario = "local/" + Path.GetFileNameWithoutExtension(filename);
			SessionData.m_multiPlayer = false;
			SessionData.m_startingMoney = 10000000;
			SessionData.m_loadingState = 0;

            SessionData.m_cityGrowth = 100;
            SessionData.m_goalType = 0;
            SessionData.m_goalTarget = 0;
            SessionData.m_timelimit = 0;
            SessionData.m_spendMultiplier = 100;
            SessionData.m_incomeMultiplier = 100;
            SessionData.m_randomObjectives = 100;
            SessionData.m_loans = 100;

			SessionData.m_tutorialStep = -1;
            SessionData.m_rulesetNames = null;
            SessionData.m_ruleset = null;

			Application.LoadLevel( "Loading" );
		}
		yield return 0;	
	}

	System.Collections.IEnumerator CreateNewLevel()
	{
		MessageBox.Show( Locale.Get( "ID_CREATE_NEW_LEVEL" ), Locale.Get( "ID_CHANGES_WILL_BE_LOST" ), true );
		while( MessageBox.m_result == MessageBox.ResultType.None )
			yield return new WaitForEndOfFrame();
		
        if (MessageBox.m_result > MessageBox.ResultType.None) {
			LoadMap( null );
		}
		yield return 0;
	}
	
	/// <summary>
	/// GameState.SaveToFile returns an error string or null; clearing m_mapName makes OnToolGUI
	/// rebuild the label from GameState.m_lastMapName.
	/// </summary>
	System.Collections.IEnumerator SaveMap(string filename)
	{
		ProgressBar.Show( Locale.Get( "ID_FILE_DIALOG" ), Locale.Get( "ID_SAVING_DATA" ), 0 );
		yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();
		string error = m_gameState.SaveToFile(filename);
		m_mapName = null;
		ProgressBar.Hide();
		if( error != null ) {
			MessageBox.Show( Locale.Get( "UILABEL_ERROR" ), string.Format( Locale.Get( "GUI_dialog-savefailedpattern" ), error ), false );
		}
		yield return 0;
	}

	public override void OnToolGUI()
	{
		// A disabled toolbar draws nothing and consumes no mouse events.
		if( !enabled ) {
			return;
		}

		GUI.skin = m_editorGUISkin;

		Event e = Event.current;

		OpenSavePanel.OpenSaveInfo info;
		// Display returns true when the panel produced a choice; the extension picks scenario or
		// map handling, and m_open picks loading or saving.
		if( OpenSavePanel.Display( out info ) ) {
			if( info.m_open ) {
				if( info.m_extension == ".scenario" ) {
					string filename = Application.persistentDataPath + "/Scenarios/" + info.m_fileName + ".scenario";
					string name = info.m_fileName;
					StartCoroutine( LoadScenario( filename, name ) );
					
				}
				else {
					LoadMap( Application.persistentDataPath + "/Maps/" + info.m_fileName + ".map" );
				}
			}
			else {
				if( info.m_extension == ".scenario" ) {
					string filename = Application.persistentDataPath + "/Scenarios/" + info.m_fileName + ".scenario";
					string name = info.m_fileName;
					StartCoroutine( SaveScenario( filename, name, info.m_cloud ) );
				}
				else {
					string filename = Application.persistentDataPath + "/Maps/" + info.m_fileName + ".map";
					// Every '!' in the path is replaced so that a leading '!' can only come from
					// the cloud flag.
					filename = filename.Replace('!','_');
					if( info.m_cloud ) {
						filename = "!" + filename;
					}
					StartCoroutine( SaveMap( filename ) );
				}
			}
		}

		Rect area = new Rect( 0, 0, Screen.width, GUIResources.toolbarToolHeight );
		GUILayout.BeginArea( area, GUI.skin.box );
		GUILayout.BeginHorizontal();

        if (GUILayout.Button(Locale.Get("ID_EXIT_BUTTON"), "FitButton"))
        {
            StartCoroutine(ExitToMenu());
        }

        if (m_mapName == null) {
			m_mapName = Path.GetFileNameWithoutExtension( m_gameState.m_lastMapName );
            m_mapNameLabel = string.Format(Locale.Get("ID_MAP_LABEL"), m_mapName);
		}
		GUILayout.Label( m_mapNameLabel );

		// In a scenario session New only clears the scenario; otherwise it reloads the editor with
		// an empty map.
		if( GUILayout.Button( GUIResources.level_New, "FitButton" ) ) {
			if( SessionData.m_scenario != null ) {
				StartCoroutine( CreateNewScenario() );
			}
			else {
				StartCoroutine( CreateNewLevel() );
			}
		}

		// Open and Save both pass the current name to the panel, with folder and extension chosen
		// by whether a scenario session is active.
		if( GUILayout.Button( GUIResources.level_Load, "FitButton" ) ) {
            if (SessionData.m_scenario != null) {
                OpenSavePanel.Show(true, Application.persistentDataPath + "/Scenarios", ".scenario", m_mapName);
			}
			else {
                OpenSavePanel.Show(true, Application.persistentDataPath + "/Maps", ".map", m_mapName);
			}
		}

		if( GUILayout.Button( GUIResources.level_Save, "FitButton" ) ) {
            if (SessionData.m_scenario!=null) {
                OpenSavePanel.Show(false, Application.persistentDataPath + "/Scenarios", ".scenario", m_mapName);
			}
			else {
                OpenSavePanel.Show(false, Application.persistentDataPath + "/Maps", ".map", m_mapName);
			}
		}

		if( m_cameraController != null ) {
			GUILayout.Label( Locale.Get( "ID_CAMERA_MODE" ) );
			// Focus and Free both show as the first button and any other mode as the second;
			// picking the first sets Free, the second sets Game.
			int mode = (m_cameraController.mode == CameraController.Mode.Focus || m_cameraController.mode == CameraController.Mode.Free) ? 0 : 1;
			// Reset first so that GUI.changed afterwards reflects only a click on this toolbar.
			GUI.changed = false;
			mode = GUILayout.Toolbar( mode, GUIResources.camera_mode, "FitButton" );
			if( GUI.changed ) {
				if( mode == 0 ) {
					m_cameraController.mode = CameraController.Mode.Free;
				}
				if( mode == 1 ) {
					m_cameraController.mode = CameraController.Mode.Game;
				}
			}
		}

		m_cameraController.undergroundMode = GUILayout.Toggle( m_cameraController.undergroundMode, GUIResources.undergroundView, "FitButton" );

		GUILayout.FlexibleSpace();

		if( m_weather != null ) {
			float scale = m_weather.timeScale;
			string label = string.Empty;
			// The multiplier appears in the label only when the current scale differs from
			// Weather.m_timeScale.
			if( scale != m_weather.m_timeScale ) {
				label = string.Format( " (x{0:F0})", scale );
			}
			if( GUILayout.Button( Locale.Get( "ID_TIME" ) + label, "FitButton" ) ) {
				// Each click steps the scale: below 1 to 1, below 100 to 100, below 500 to 500,
				// and 500 or more back to 1, so starting from 1 it cycles 100, 500, 1.
				if( scale < 1 ) {
					scale = 1;
				}
				else if( scale < 100 ) {
					scale = 100;
				}
				else if( scale < 500 ) {
					scale = 500;
				}
				else if( scale >= 500 ) {
					scale = 1;
				}
				m_weather.timeScale = scale;
			}
			// The slider sets the normalized time of day between 0 and 1, and the label next to it
			// shows the resulting clock time.
			m_weather.normalizedTimeOfDay = GUILayout.HorizontalSlider( m_weather.normalizedTimeOfDay, 0, 1, GUILayout.Width( 100 ) );
			GUILayout.Label( Weather.FormatTime( m_weather.timeOfDay ) );
		}
        
		if( GUILayout.Button( GUIResources.sceneScreenshot, "FitButton" ) ) {
            StartCoroutine(Utilities.TakeScreenshot(false));
		}

		if( GUILayout.Button( GUIResources.sceneScreenshotWithGUI, "FitButton" ) ) {
            StartCoroutine(Utilities.TakeScreenshot(true));
		}
		GUILayout.EndHorizontal();
		GUILayout.EndArea();

		// Mouse presses, drags and releases inside the toolbar are marked used, so GUI code that
		// runs later in the frame sees them as consumed.
		if( e.type == EventType.MouseUp ||e.type == EventType.MouseDrag || e.type == EventType.MouseDown ) {
			if( area.Contains( e.mousePosition ) ) {
				e.Use();
			}
		}
	}
}
