/*
 * Runs the editor's tool panel from the tool components on this object. Awake sorts them into two
 * lists: other tools, which draw every frame, and anchored tools, picked by component name from a
 * settings-backed list that depends on whether a scenario is loaded. OnGUI shows the anchored
 * tools as a toolbar in a window that animates between expanded and minimized. It selects the
 * current tool by click or F1 to F5 and swaps it in through currentTool. It then draws the tool's
 * preview, which a click makes full screen, and overlays progress, message boxes, menus and error
 * markers. Static helpers queue progress-bar changes through ThreadHelper.Dispatcher.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(AssetBrowser))]
[SettingsTarget]
public class ToolsController : MonoBehaviour {
	public bool m_showToolWindow = true;
	public bool m_enableMouseInput = true;
	public GUISkin m_editorGUISkin;
	public Texture m_errorIcon;
	public ParticleSystem m_constructDustPrefab;
	public ParticleSystem m_bulldozeFragmentPrefab;
	[System.NonSerialized]
	public Tooltip m_tooltip;

	[Setting]
	private bool m_minimized = false;
	private int m_selectedToolInt = -1;
	private AssetBrowser m_assetBrowser;
	private CameraController m_cameraController;
	private ToolBase m_currentTool;
	private bool m_fsPreview = false;
	/// <summary>
	/// Starts in the minimized position at the bottom right, one toolbar width wide;
	/// COMath.LerpRect blends between rects while it animates.
	/// </summary>
	private AnimatableValue<Rect> m_rect = new AnimatableValue<Rect>(new Rect(Screen.width - GUIResources.toolBarWidth, Screen.height - GUIResources.minimizedHeight, GUIResources.toolBarWidth, Screen.height), COMath.LerpRect);
	[Setting]
	private string[] m_anchoredTools;
	private List<ToolBase> m_others = new List<ToolBase>();
	private List<ToolBase> m_anchored = new List<ToolBase>();
	[Setting]
	private string[] m_scenarioTools;
	[System.NonSerialized]
	public ParticleSystem m_constructDust;
	[System.NonSerialized]
	public ParticleSystem m_bulldozeFragment;
	private Vector3[] m_positions;
	private ParticleSystem.Particle[] m_particles;

	public ToolBase currentTool {
		get {
			return m_currentTool;
		}
		// Switching clears and disables the outgoing tool before enabling the new one; assigning
		// the tool that is already current does nothing.
		set {
			if (value != m_currentTool) {
				if (m_currentTool != null && m_currentTool.enabled) {
					m_currentTool.Clear();
					m_currentTool.enabled = false;
				}
				m_currentTool = value;

				if (m_currentTool != null && m_currentTool.enabled == false) {
					m_currentTool.enabled = true;
				}
			}
		}
	} 

	void Awake() {
		GlobalSettings.Register(this, SettingFlags.Load | SettingFlags.Save);

		// Default component names apply only when no saved setting filled the array.
		if (m_anchoredTools == null) {
			m_anchoredTools = new string[] {
				"InfoTool", "TerrainTool", "RoadTool", "PlacementTool", "BulldozerTool"
			};
		}
		if(m_scenarioTools == null) {
			m_scenarioTools = new string[] {
				"ScenarioTool"
			};
		}
		// Every ToolBase that is not a ToolBaseAnchored goes into m_others and gets OnToolGUI each
		// frame, whatever tool is selected.
		ToolBase[] anchoredTools = GetComponents<ToolBase>();
		foreach (ToolBase tool in anchoredTools) {
			if (tool is ToolBaseAnchored) {
				continue;
			}
			m_others.Add(tool);
		}

		// Create anchored tools from array
		if(SessionData.m_scenario != null) {
			foreach (string id in m_scenarioTools) {
				m_anchored.Add(GetComponent(id) as ToolBase);
			}
		} else {
			foreach (string id in m_anchoredTools) {
				m_anchored.Add(GetComponent(id) as ToolBase);
			}
		}

		if (m_constructDustPrefab != null) {
			m_constructDust = (ParticleSystem)Instantiate(m_constructDustPrefab);
			m_constructDust.transform.parent = transform;
		}
		if (m_bulldozeFragmentPrefab != null) {
			m_bulldozeFragment = (ParticleSystem)Instantiate(m_bulldozeFragmentPrefab);
			m_bulldozeFragment.transform.parent = transform;
		}

		// Scratch buffers reused by EmitParticles; 2000 caps both the positions an object can
		// supply and the particles read back.
		m_positions = new Vector3[2000];
		m_particles = new ParticleSystem.Particle[2000];
		// The window move takes half a second, because AnimatableValue treats speed as a duration.
		m_rect.speed = 0.5f;

		m_assetBrowser = GetComponent<AssetBrowser>();
		m_cameraController = GameObject.FindGameObjectWithTag("MainCamera").GetComponent<CameraController>();
	}

	void OnDestroy() {
		m_constructDust = null;
		GlobalSettings.Unregister(this);
	}

	/// <summary>
	/// Only F1 to F5, pressed with exactly the FunctionKey modifier, map to toolbar indexes 0 to 4.
	/// </summary>
	void HandleToolShortcuts(Event evt) {
		EventModifiers assertAllModifiers = EventModifiers.FunctionKey;
		if (evt.type == EventType.KeyDown && evt.modifiers == assertAllModifiers) {
			switch (evt.keyCode) {
				case KeyCode.F1: m_selectedToolInt = 0; evt.Use(); break;
				case KeyCode.F2: m_selectedToolInt = 1; evt.Use(); break;
				case KeyCode.F3: m_selectedToolInt = 2; evt.Use(); break;
				case KeyCode.F4: m_selectedToolInt = 3; evt.Use(); break;
				case KeyCode.F5: m_selectedToolInt = 4; evt.Use(); break;
			}
		}
	}

	/// <summary>
	/// Advances the window-rect animation; OnGUI only sets its targets.
	/// </summary>
	void Update() {
		m_rect.Update();
	}

	/// <summary>
	/// Emits one particle per position produced by the object, then moves the newly born particles
	/// onto those positions. A particle counts as new when less than 0.2 seconds of its lifetime
	/// have passed. The 0.1 second Simulate keeps new ones under that mark. Assignment stops once
	/// all positions are used: with count 3 and 10 live particles, only the first 3 young ones are
	/// moved.
	/// </summary>
	public void EmitParticles(ParticleSystem p, ObjectData o, int density) {
		if (p != null && o != null) {
			int count = 0;
			o.EmitParticles(m_positions, ref count, density);
			if (count != 0) {
				p.Emit(count);
				p.Simulate(0.1f); // Hacky solution to allow GetParticles to detect new particles.
				int total = p.GetParticles(m_particles);
				int pos = 0;
				for (int i=0; i<total; i++) {
					if (m_particles[i].startLifetime - m_particles[i].lifetime < 0.2f) {
						m_particles[i].position = m_positions[pos++];
						if (pos == count) {
							break;
						}
					}
				}
				p.SetParticles(m_particles, total);
				p.Play();
			}
		}
	}

	void OnGUI() {
		if (SessionData.m_loadingState < 20) {
			return;
		}

		ProgressBar.LockGUI();
		OpenSavePanel.LockGUI();
		DropDownMenu.LockGUI();
		MessageBox.LockGUI();
		// Visibility flags are read once, so the whole frame uses the same values even if the
		// panels change while drawing.
		bool showProgressBar = ProgressBar.m_show;
		bool showMessageBox = MessageBox.m_show;

		Event evt = Event.current;
		GUI.skin = m_editorGUISkin;

		if (m_cameraController != null) {
			m_cameraController.DiscardEvents();
		}

		if (!m_fsPreview) {
			if (currentTool != null) {
				currentTool.OnBackgroundGUI();
			}

			foreach (ToolBase tool in m_others) {
				tool.OnToolGUI();
			}

			if (m_showToolWindow) {
				GUIContent[] anchoredButtons = new GUIContent[m_anchored.Count];
				for (int i=0; i< m_anchored.Count; i++) {
					GUIContent content = new GUIContent();
					if (m_anchored[i].m_icon != null) {
						content.image = m_anchored[i].m_icon;
					} else {
						// Without an icon, the button shows the first character of the tool's type
						// name.
						content.text = m_anchored[i].GetType().ToString().Substring(0, 1);
					}
					content.tooltip = Locale.Get(m_anchored[i].m_toolNameID);
					anchoredButtons[i] = content;
				}

				// Expanded, the window runs from below the top toolbar to the screen bottom;
				// minimized, only a strip of minimizedHeight stays visible at the bottom.
				if (!m_minimized) {
					m_rect.target = new Rect(Screen.width - GUIResources.toolBarWidth, GUIResources.toolbarToolHeight, GUIResources.toolBarWidth, Screen.height - GUIResources.toolbarToolHeight);
				} else {
					m_rect.target = new Rect(Screen.width - GUIResources.toolBarWidth, Screen.height - GUIResources.minimizedHeight, GUIResources.toolBarWidth, Screen.height);
				}
				GUILayout.BeginArea(m_rect, Locale.Get("ID_TOOLS"), GUI.skin.window);
				
				// Anchored tools
				GUILayout.BeginHorizontal();
				int oldInt = m_selectedToolInt;
				HandleToolShortcuts(evt); // Early in case the tool doesn't use the event
				// A shortcut past the anchored tools is discarded; for example, F5 with four
				// anchored tools keeps the previous index.
				if (m_selectedToolInt >= m_anchored.Count) {
					m_selectedToolInt = oldInt;
				}
				// -1 is the initial state, so the first drawn frame selects the first tool, and
				// the oldInt mismatch forces a browser refresh.
				if (m_selectedToolInt == -1) {
					m_selectedToolInt = 0;
				}
				m_selectedToolInt = GUILayout.Toolbar(m_selectedToolInt, anchoredButtons);
				currentTool = m_anchored[m_selectedToolInt] as ToolBase;
				if (oldInt != m_selectedToolInt || currentTool.needRefresh) {
					currentTool.RefreshAssetBrowser();
					m_assetBrowser.ResetGuiContent();
				}
				GUILayout.EndHorizontal();
				if (currentTool != null) {
					currentTool.OnToolGUI();
					if (currentTool.showPreview) {
						GUILayout.FlexibleSpace();
						GUILayout.BeginVertical();
						GUILayout.Label(Locale.Get("ID_PREVIEW"));
						Rect rect = GUILayoutUtility.GetAspectRect(1);
						GUI.Box(rect, m_assetBrowser.GetPreview(rect));
						// A left click on the preview square switches to full-screen preview,
						// which the else branch draws from the next frame on.
						if (!m_fsPreview && evt.type == EventType.MouseDown && evt.button == 0 && rect.Contains(evt.mousePosition)) {
							m_fsPreview = true;
							evt.Use();
						}
						GUILayout.EndVertical();
					}
				}

				GUILayout.EndArea();

				// The title strip, as tall as the window style's top padding, toggles minimization
				// on any mouse-down.
				Rect minimizeRect = this.m_rect.value;
				minimizeRect.height = GUI.skin.window.padding.top;
				if (evt.type == EventType.MouseDown && minimizeRect.Contains(evt.mousePosition)) {
					m_minimized = !m_minimized;
				}
				// Mouse events over the visible window are marked used, so GUI code that runs
				// after this sees them as consumed.
				if(evt.type == EventType.scrollWheel || evt.type == EventType.mouseDrag || evt.type == EventType.mouseMove || evt.type == EventType.mouseDown){
					if(m_rect.value.Contains(evt.mousePosition)) {
						evt.Use();
					}
				}
			}
		} else {
			// In full-screen preview, a left click anywhere returns to the tool window, and the
			// rect animates out to the whole screen and back.
			if (evt.type == EventType.MouseDown && evt.button == 0) {
				m_fsPreview = false;
				evt.Use();
			}

			m_rect.target = new Rect(0, 0, Screen.width, Screen.height);
			GUI.Box(m_rect, m_assetBrowser.GetPreview(m_rect));
		}

		if (showProgressBar) {
			ProgressBar.Display();
		}
		if (showMessageBox && !OpenSavePanel.m_show) {
			MessageBox.Display();
		}
		DropDownMenu.Display();
		Utilities.ShowToolTips();

		// Each error becomes a 16×16 icon centred on its world position's screen point; screen y
		// is flipped because GUI y grows downward.
		if(m_currentTool != null && m_tooltip == null && Camera.mainCamera != null) {
			GUI.skin = null;
			GUI.color = Color.white;
			for (int i = 0; i < m_currentTool.m_errorCount; i++) {
				m_currentTool.m_errors[i].m_a = null;
				m_currentTool.m_errors[i].m_b = null;
				Vector3 screenPos = Camera.mainCamera.WorldToScreenPoint(m_currentTool.m_errors[i].m_pos);
				Vector2 guiPos = GUIUtility.ScreenToGUIPoint(new Vector2(screenPos.x, Screen.height - screenPos.y));
				GUI.DrawTexture(new Rect(guiPos.x - 8, guiPos.y - 8, 16, 16), m_errorIcon);
			}

			// A bitmask keyed by error code lists each code once beside the cursor, with entries
			// stacked 16 pixels apart.
			uint permanentErrorsDisplayed = 0;
			int position = 0;
			for (int i = 0; i < m_currentTool.m_errorCount; i++) {
				if (((int)permanentErrorsDisplayed & (1 << (int)m_currentTool.m_errors[i].m_code)) != 0) {
					continue;
				}
				permanentErrorsDisplayed |= 1u << ((int)m_currentTool.m_errors[i].m_code & 0x1f);

				float px = Event.current.mousePosition.x;
				float py = Event.current.mousePosition.y + 16f + position * 16;
				GUI.DrawTexture(new Rect(px, py + 2, 16, 16), m_errorIcon);
				GUI.Label(new Rect(px + 20, py, 1000, 32), Locale.Get("GUI_ERROR_" + m_currentTool.m_errors[i].m_code.ToString()));
				position++;
			}
		}
	}

	/// <summary>
	/// A bar that is already showing is updated at once; otherwise showing it is queued on the
	/// dispatcher.
	/// </summary>
	static public void DisplayProgressBar(string titleString, string displayString, float percentComplete) {
		if (ProgressBar.IsShowing()) {
			ProgressBar.Show(titleString, displayString, percentComplete);
		} else {
			ThreadHelper.Dispatcher.Dispatch(() => {
				ProgressBar.Show(titleString, displayString, percentComplete);
			});
		}
	}
	static public void DisplayProgressBar(string titleString, string displayString) {
		if (ProgressBar.IsShowing()) {
			ProgressBar.Show(titleString, displayString);
		} else {
			ThreadHelper.Dispatcher.Dispatch(() => {
				ProgressBar.Show(titleString, displayString);
			});
		}
	}
	static public void IncrementProgressBar(float step) {
		ThreadHelper.Dispatcher.Dispatch(() => {
			ProgressBar.Increment(step);
		});
	}
	static public void SetProgressBarIncrementStep(float step) {
		ThreadHelper.Dispatcher.Dispatch(() => {
			ProgressBar.SetIncrementStep(step);
		});
	}
	/// <summary>
	/// The optional sleep runs on the calling thread before the increment is queued.
	/// </summary>
	static public void IncrementProgressBar() {
		if(SettingsManager.toolsThreadSleepTime > 0) {
			System.Threading.Thread.Sleep(SettingsManager.toolsThreadSleepTime);
		}
		ThreadHelper.Dispatcher.Dispatch(() => {
			ProgressBar.Increment();
		});
	}
	static public void ClearProgressBar() {
		ThreadHelper.Dispatcher.Dispatch(() => {
			ProgressBar.Hide();
		});
	}

	/// <summary>
	/// Tests the rect's current animated value, not its target.
	/// </summary>
	public bool IsStealingMouse(Vector3 mousePosition) {
		return m_assetBrowser.IsStealingMouse(mousePosition) || m_rect.value.Contains(mousePosition);
	}
}
