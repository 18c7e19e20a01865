/*
 * Drives a strategy-style camera from mouse, keyboard and scroll input. Update gathers input into
 * m_motion and into rotation and zoom targets. LateUpdate then advances the animated position,
 * rotation, size and ground height, and places the transform behind the focus point at a distance
 * derived from size and field of view. In Game mode the focus point rides on sampled terrain
 * height and the camera is lifted over terrain, while Free and Focus modes move it directly. With
 * m_turboSmooth set, input feeds velocities that Update integrates and damps. The component also
 * keeps rendering and audio off for ten frames after the game starts, picks shadow distance from
 * zoom, and sets global shader state around each render.
 */
using System.IO;
using System.Diagnostics;
using UnityEngine;

public class CameraController : MonoBehaviour
{
	public enum Mode
	{
		None,
		Free,
		Focus,
		Game
	}

	public bool m_modeLocked;
	/// <summary>
	/// When set, rotation, zoom and Game-mode panning input accumulate into velocities that Update
	/// applies and damps each frame, instead of being applied at once.
	/// </summary>
	public bool m_turboSmooth;

	public Camera m_uiCamera;
	/// <summary>
	/// Upper bound for the zoom size target in MoveCameraZoom, and the distance that maps to the
	/// far end of the shadow range in LateUpdate.
	/// </summary>
	public float m_maxDistance = 3000.0f;
	/// <summary>
	/// Focus point x and z are clamped to plus or minus this value wherever the position is set
	/// from input or a followed object.
	/// </summary>
	public float m_clampPosition = 4096.0f;
	/// <summary>
	/// Together with the maximum below, this is the range QualitySettings.shadowDistance is
	/// interpolated across by zoom distance in LateUpdate.
	/// </summary>
	public float m_minShadowDistance = 400.0f;
	public float m_maxShadowDistance = 4000.0f;

	public Weather m_weather;

	public IconBarButton m_pauseMenuButton;

	private float m_timeLastMiddleDown;
	/// <summary>
	/// Per-frame movement request, zeroed at the start of Update and then filled by the mouse and
	/// key handlers; x is sideways and z is forward.
	/// </summary>
	private Vector3 m_motion;

	private ToolsController m_toolsController;

	/// <summary>
	/// Counts frames once the game has started; cameras and audio come back on when it reaches 10,
	/// and DisableTemporarily resets it.
	/// </summary>
	private int m_frameCount;
	private bool m_undergroundMode;

	private GameState m_gameState;
	private TiltShift m_tiltShift;
	private AudioListener m_audioListener;
	private Camera m_camera;

	// underlying animation systems
	public AnimatableValue<Vector3> m_position = new AnimatableValue<Vector3>(new Vector3(1900.0f, 0.0f, -2700.0f), Vector3.Lerp);
	public AnimatableValue<Quaternion> m_rotation = new AnimatableValue<Quaternion>(Quaternion.identity, Quaternion.Lerp);
	/// <summary>
	/// Zoom size: LateUpdate divides it by tan(fov) to get how far the camera sits behind
	/// m_position, and it also drives tilt-shift focus, the focus height offset and shadow
	/// distance.
	/// </summary>
	public AnimatableValue<float> m_size = new AnimatableValue<float>(3100.0f, Mathf.Lerp);

	/// <summary>
	/// Yaw (x) and pitch (y) in degrees; MoveCameraAngle wraps yaw into -180..180 and clamps pitch
	/// to -90..90.
	/// </summary>
	private Vector2 m_cameraAngle = new Vector2(-29.0f, 32.0f);
	/// <summary>
	/// Pan scale; MoveCameraZoom resets it to 1.5 times, and the fast speed to 4.5 times, the new
	/// zoom distance, so panning covers more ground when zoomed out.
	/// </summary>
	private float m_speed = 4650.0f;
	private float m_fastSpeed = 13950.0f;

	private Vector3 m_velocity;
	private Vector2 m_angleVelocity;
	private float m_zoomVelocity;

	private Mode m_cameraMode = Mode.Game;

	/// <summary>
	/// Terrain height under the focus point, never below zero; Game mode keeps the focus point at
	/// this height plus 5% of size plus 10.
	/// </summary>
	private AnimatableValue<float> m_groundHeight = new AnimatableValue<float>(0.0f, Mathf.Lerp);

	/// <summary>
	/// Object to follow; while non-null, LateUpdate snaps the focus point to it, and any manual pan
	/// or recentre clears it.
	/// </summary>
	[System.NonSerialized]
	public object m_centerObject = null;

	public bool undergroundMode
	{
		get { return m_undergroundMode; }
		set { SetUndergroundMode(value); }
	}

	public Vector3 position
	{
		get { return m_position; }
		// Assigns the position, refreshes ground height in Game mode, and runs LateUpdate at once
		// so the transform reflects the new position without waiting a frame.
		set
		{
			m_position.value = value;

			if (m_cameraMode == Mode.Game)
			{
				m_groundHeight.value = Mathf.Max(m_gameState.m_terrainManager.SampleFinalHeight(value), 0);
			}

			LateUpdate();
		}
	}

	public Quaternion rotation
	{
		get { return m_rotation; }
		set { m_rotation.value = value; }
	}

	public Mode mode
	{
		get { return m_cameraMode; }
		set
		{
			m_cameraMode = value;

			// Entering Free mode folds the zoom offset into the position: the focus point moves
			// back along the view by the zoom distance and size becomes zero, so the camera stays
			// where it was. E.g. size 3100 with fov 60 gives a shift of 3100 / 1.732 ≈ 1790.
			if (value == Mode.Free)
			{
				Camera camera = GetComponent<Camera>();
				float distance = m_size / Mathf.Tan(Mathf.Deg2Rad * camera.fov);

				m_size.value = 0.0f;
				m_position.value = m_position + camera.transform.rotation * new Vector3(0.0f, 0.0f, -distance);
			}
		}
	}

	/// <summary>
	/// Caches components and managers and starts with rendering and audio off; the tools controller
	/// is optional, but the GameState-tagged object is dereferenced without a check.
	/// </summary>
	private void Awake()
	{
		m_rotation.value = Quaternion.AngleAxis(m_cameraAngle.x, Vector3.up) * Quaternion.AngleAxis(m_cameraAngle.y, Vector3.right);

		// Cache relevant objects
		GameObject go = GameObject.FindGameObjectWithTag("PlayerTools");
		if (go != null)
		{
			m_toolsController = go.GetComponent<ToolsController>();
		}

		m_camera = GetComponent<Camera>();
		m_tiltShift = GetComponent<TiltShift>();
		m_gameState = GameObject.FindGameObjectWithTag("GameState").GetComponent<GameState>();
		m_audioListener = GetComponent<AudioListener>();

		// Tweak animatables
		m_position.speed = 1.0f;

		DisableTemporarily();
	}

	/// <summary>
	/// Turns off both cameras and mutes audio; Update turns them back on ten frames after the game
	/// has started.
	/// </summary>
	public void DisableTemporarily()
	{
		// disable camera and listener for a while
		m_frameCount = 0;

		m_camera.enabled = false;

		if (m_uiCamera != null)
			m_uiCamera.enabled = false;

		AudioListener.volume = 0;
	}

	private void LookAt(Vector3 position, Quaternion rotation, float size)
	{
		m_position.target = position;
		m_rotation.target = rotation;
		m_size.target = size;
	}

	/// <summary>
	/// Turns mouse input into rotation, and into m_motion for drag-move and edge scrolling; a later
	/// source in this method overwrites m_motion rather than adding to it.
	/// </summary>
	private void HandleMouseEvents()
	{
		if (SettingsManager.GetKey(SettingsManager.InputKeyType.CameraRotateWithMouse))
		{
			Vector2 delta = new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));

			// The cursor is locked only once the mouse has clearly moved, and it is released when
			// the rotate key is no longer held.
			if (delta.magnitude > 0.05f && !Screen.lockCursor)
			{
				Screen.lockCursor = true;
			}

			// The factor 12 scales mouse axis units into degrees added to yaw and pitch.
			if (m_turboSmooth) m_angleVelocity += delta * 12 * SettingsManager.mouseSensitivity;
			else MoveCameraAngle(delta * 12 * SettingsManager.mouseSensitivity);
		}
		else if (Screen.lockCursor)
		{
			Screen.lockCursor = false;
		}

		if (SettingsManager.GetKey(SettingsManager.InputKeyType.CameraMoveWithMouse))
		{
			// X is negated, so moving the mouse right moves the view left.
			Vector3 motion = new Vector3(-Input.GetAxis("Mouse X"), 0.0f, Input.GetAxis("Mouse Y"));

			m_motion = motion * 0.04f * SettingsManager.mouseSensitivity;
			m_centerObject = null;
		}

		if (SettingsManager.edgeScrolling)
		{
			Vector3 pos = Input.mousePosition;
			float w = (float) Screen.width;
			float h = (float) Screen.height;

			// React only while the cursor is within 200 pixels of the window, so a pointer far
			// outside it does not scroll.
			if (pos.x > -200f && pos.x < w + 200f && pos.y > -200f && pos.y < h + 200f)
			{
				// The factor ramps from 0 at 8 pixels from an edge to 1 at the edge, keeping the
				// largest value over all edges; e.g. x = 2 gives 1 - 2/8 = 0.75, and positions
				// past an edge clamp to 1.
				float factor = 0f;

				if (pos.x < 8f) factor = Mathf.Clamp(1f - (pos.x / 8f), factor, 1.0f);
				if (pos.x > w - 8f) factor = Mathf.Clamp(1f - ((w - pos.x) / 8f), factor, 1.0f);
				if (pos.y < 8f) factor = Mathf.Clamp(1f - (pos.y / 8f), factor, 1.0f);
				if (pos.y > h - 8f) factor = Mathf.Clamp(1f - ((h - pos.y) / 8f), factor, 1.0f);

				if (factor != 0f)
				{
					// The direction runs from the screen centre to the cursor, mapped onto the x/z
					// plane, so a cursor in a corner scrolls diagonally.
					Vector3 offset = new Vector3(pos.x - w * 0.5f, 0f, pos.y - h * 0.5f);

					offset.Normalize();

					m_motion = offset * (factor * 0.04f * SettingsManager.mouseSensitivity);
					m_centerObject = null;
				}
			}
		}
	}

	/// <summary>
	/// Adds a yaw and pitch delta, capped at magnitude 360, and sets the rotation target with a
	/// mode-dependent animation speed. E.g. yaw 170 plus 45 gives 215, which wraps to -145.
	/// </summary>
	private void MoveCameraAngle(Vector2 delta)
	{
		Quaternion angle = m_rotation.target;

		delta = Vector2.ClampMagnitude(delta, 360.0f);

		m_cameraAngle = m_cameraAngle + delta;

		if (m_cameraAngle.x < -180.0f) m_cameraAngle.x += 360.0f;
		if (m_cameraAngle.x > +180.0f) m_cameraAngle.x -= 360.0f;
		if (m_cameraAngle.y > +90.0f) m_cameraAngle.y = +90.0f;
		if (m_cameraAngle.y < -90.0f) m_cameraAngle.y = -90.0f;

		angle = Quaternion.AngleAxis(m_cameraAngle.x, Vector3.up) * Quaternion.AngleAxis(m_cameraAngle.y, Vector3.right);

		if (m_cameraMode == Mode.Free) m_rotation.speed = 0.25f;
		else if (m_cameraMode == Mode.Focus) m_rotation.speed = 1.0f;
		else if (m_cameraMode == Mode.Game) m_rotation.speed = 0.25f;

		m_rotation.target = angle;
	}

	/// <summary>
	/// Zoom is exponential: each unit of delta scales the size target by 1.1. E.g. delta 5 from
	/// 3100 gives 3100 × 1.61 ≈ 4993, which clamps to 3000. A negative delta divides instead, and a
	/// zero delta still resets the speeds.
	/// </summary>
	private void MoveCameraZoom(float delta)
	{
		float distance = m_size.target;

		if (delta < 0)
		{
			distance = distance / Mathf.Pow(1.1f, -delta);
		}
		else if (delta > 0)
		{
			distance = distance * Mathf.Pow(1.1f, +delta);
		}

		m_size.target = Mathf.Clamp(distance, 10.0f, m_maxDistance);
		m_size.speed = 0.25f;
		// The speeds use the distance before clamping.
		m_speed = distance * 1.5f;
		m_fastSpeed = distance * 4.5f;
	}

	private void HandleScrollWheelEvent()
	{
		// Skip while the secondary tool action is held with mouse rotate on, or while the tools
		// controller has mouse input turned off.
		if (SettingsManager.mouseRotate && SettingsManager.GetKey(SettingsManager.InputKeyType.ToolActionSecondary) || (m_toolsController != null && !m_toolsController.m_enableMouseInput))
			return; // shortcut

		// In Focus and Free mode the wheel halves or doubles movement speed within 0.01..5000
		// instead of zooming.
		if (m_cameraMode == Mode.Focus || m_cameraMode == Mode.Free)
		{
			if (Input.GetAxis("Mouse ScrollWheel") < 0)
				m_speed *= 2.0f;
			else if (Input.GetAxis("Mouse ScrollWheel") > 0)
				m_speed /= 2.0f;
			m_speed = Mathf.Clamp(m_speed, 0.01f, 5000.0f);
		}
		else if (SettingsManager.mouseZoom)
		{
			float delta = Input.GetAxis("Mouse ScrollWheel") * 20.0f;
			if (m_turboSmooth) m_zoomVelocity += delta;
			else MoveCameraZoom(delta);
		}
	}

	/// <summary>
	/// Held movement keys add frame time to m_motion, so the pan rate per second does not depend on
	/// frame rate. Rotation and zoom keys act once per press: 45 degrees of yaw, 15 of pitch, or 5
	/// zoom steps (about 1.61 times).
	/// </summary>
	private void HandleKeyEvents()
	{
		if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.CameraMoveCenter))
		{
			m_position.target = Vector3.zero;
			m_centerObject = null;
		}

		if (SettingsManager.GetKey(SettingsManager.InputKeyType.CameraMoveLeft))
		{
			m_motion.x -= Time.deltaTime;
			m_centerObject = null;
		}

		if (SettingsManager.GetKey(SettingsManager.InputKeyType.CameraMoveRight))
		{
			m_motion.x += Time.deltaTime;
			m_centerObject = null;
		}

		if (SettingsManager.GetKey(SettingsManager.InputKeyType.CameraMoveForward))
		{
			m_motion.z += Time.deltaTime;
			m_centerObject = null;
		}

		if (SettingsManager.GetKey(SettingsManager.InputKeyType.CameraMoveBackward))
		{
			m_motion.z -= Time.deltaTime;
			m_centerObject = null;
		}

		if (m_cameraMode == Mode.Game)
		{
			Vector2 delta = Vector2.zero;

			if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.CameraRotateLeft))
				delta.x += 45.0f;

			if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.CameraRotateRight))
				delta.x -= 45.0f;

			if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.CameraRotateUp))
				delta.y += 15.0f;

			if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.CameraRotateDown))
				delta.y -= 15.0f;

			if (delta.x != 0 || delta.y != 0)
			{
				if (m_turboSmooth) m_angleVelocity += delta;
				else MoveCameraAngle(delta);
			}
		}

		if (m_cameraMode == Mode.Game)
		{
			float delta = 0.0f;

			if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.CameraZoomIn))
				delta -= 5.0f;

			if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.CameraZoomOut))
				delta += 5.0f;

			if (delta != 0)
			{
				if (m_turboSmooth) m_zoomVelocity += delta;
				else MoveCameraZoom(delta);
			}
		}

		// Quick save is queued on the action manager; multiplayer saves to a file named by player
		// IDs, and editor mode never quick-saves.
		if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.QuickSave) && !SessionData.m_editorMode)
		{
			string quickSaveName;

			if (SessionData.m_multiPlayer)
			{
				quickSaveName = string.Format("Multiplayer/quicksave.{0}.save", FileDialog.GetPlayerIDs());
			}
			else
			{
				quickSaveName = "Saves/quicksave.save";
			}

			m_gameState.m_actionManager.AddAction(new SaveGameAction(quickSaveName, m_gameState.m_localPlayer));
		}

		if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.TakeScreenshot))
		{
			// Captures at 2160 pixels high with the width kept to the screen's aspect ratio; e.g.
			// 1920×1080 gives 3840×2160, and the integer division truncates.
			TakeScreenshot(Screen.width * 2160 / Screen.height, 2160);
		}

		if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.HideGUI))
		{
			// The HUD layer bit in the main camera's culling mask is the shown/hidden state; the
			// UI camera is switched along with it.
			bool on = (m_camera.cullingMask & 1 << LayerMask.NameToLayer("HUD")) == 0;

			if (on)
			{
				m_camera.cullingMask |= 1 << LayerMask.NameToLayer("HUD");

				if (m_uiCamera != null)
					m_uiCamera.enabled = true;
			}
			else
			{
				m_camera.cullingMask &= ~(1 << LayerMask.NameToLayer("HUD"));

				if (m_uiCamera != null)
					m_uiCamera.enabled = false;
			}
		}

		// Escape first restores a hidden HUD. Otherwise it cancels the front-most dialog window,
		// then the front-most graph window, and presses the pause menu button only when neither
		// parent has a child.
		if (SettingsManager.GetKeyDown(KeyCode.Escape))
		{
			bool on = (m_camera.cullingMask & 1 << LayerMask.NameToLayer("HUD")) == 0;

			if (on)
			{
				m_camera.cullingMask |= 1 << LayerMask.NameToLayer("HUD");

				if (m_uiCamera != null)
					m_uiCamera.enabled = true;
			}
			else
			{
				GameObject obj = GameObject.FindGameObjectWithTag("DialogWindows");

				if (obj != null)
				{
					Transform window = null;

					// The child with the smallest local z is taken as the front-most window.
					foreach (Transform tr in obj.transform)
					{
						if (window == null || tr.localPosition.z < window.localPosition.z)
							window = tr;
					}

					if (window != null)
					{
						window.gameObject.SendMessage("OnCancel", SendMessageOptions.DontRequireReceiver);
					}
					else
						obj = null;
				}

				if (obj == null)
				{
					obj = GameObject.FindGameObjectWithTag("GraphWindows");

					if (obj != null)
					{
						Transform window = null;

						foreach (Transform tr in obj.transform)
						{
							if (window == null || tr.localPosition.z < window.localPosition.z)
								window = tr;
						}

						if (window != null)
						{
							window.gameObject.SendMessage("OnCancel", SendMessageOptions.DontRequireReceiver);
						}
						else
							obj = null;
					}
				}

				if (obj == null && m_pauseMenuButton != null)
					m_pauseMenuButton.SendMessage("OnPress", true);
			}
		}
	}

	/// <summary>
	/// Renders the main camera once into an off-screen texture of the given size, encodes it as
	/// PNG, and writes it to a Screenshots folder next to the data folder, named by local time to
	/// the second.
	/// </summary>
	private void TakeScreenshot(int width, int height)
	{
		// Removes the last segment of the data path so the folder sits beside it.
		string path = Application.dataPath.Remove(Application.dataPath.LastIndexOf('/')) + "/Screenshots";

		if (!Directory.Exists(path))
		{
			Directory.CreateDirectory(path);
		}

		RenderTexture renderTexture = new RenderTexture(width, height, 24);

		Camera.main.targetTexture = renderTexture;
		Camera.main.Render();
		Camera.main.targetTexture = null;

		Texture2D screenshot = new Texture2D(width, height, TextureFormat.RGB24, false);

		// ReadPixels reads from the active render texture, so it has to be set before the read and
		// cleared after it.
		RenderTexture.active = renderTexture;

		screenshot.ReadPixels(new Rect(0.0f, 0.0f, width, height), 0, 0);

		RenderTexture.active = null;

		Object.DestroyImmediate(renderTexture);

		byte[] bytes = screenshot.EncodeToPNG();

		string file = path + "/Screenshot_" + System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".png";

		File.WriteAllBytes(file, bytes);

		AllaNia.Log(LogLevel.Core, "Took screenshot to: " + file);

		Object.DestroyImmediate(screenshot);

		if (SettingsManager.openScreenshotFolder)
		{
			Process.Start(path);
		}
	}

	private void Update()
	{
		if (m_turboSmooth)
		{
			// Turbo mode moves by half the velocity per second. Each velocity then decays by a
			// quarter of its value per second of frame time, a factor of about 0.9958 at 60 fps.
			Vector3 target = m_position.target + m_velocity * (Time.deltaTime * 0.5f);

			// Clamp in maximum bounds
			target.x = Mathf.Clamp(target.x, -m_clampPosition, +m_clampPosition);
			// Height is not taken from velocity; e.g. ground 20 and size 3100 put the focus at 20
			// + 155 + 10 = 185.
			target.y = m_groundHeight.value + m_size.value * 0.05f + 10.0f;
			target.z = Mathf.Clamp(target.z, -m_clampPosition, +m_clampPosition);

			m_position.value = target;

			MoveCameraAngle(m_angleVelocity * (Time.deltaTime * 0.25f));
			MoveCameraZoom(m_zoomVelocity * (Time.deltaTime * 0.5f));

			// damping
			m_velocity = m_velocity * (1.0f - Time.deltaTime * 0.25f);
			m_angleVelocity = m_angleVelocity * (1.0f - Time.deltaTime * 0.25f);
			m_zoomVelocity = m_zoomVelocity * (1.0f - Time.deltaTime * 0.25f);
		}

		m_motion = Vector3.zero;

		HandleMouseEvents();
		HandleKeyEvents();

		Vector3 pos = Input.mousePosition;
		// Mouse y is flipped to be measured from the top of the screen for IsStealingMouse.
		pos.y = Screen.height - pos.y;

		if (!SessionData.m_editorMode || m_toolsController == null || !m_toolsController.IsStealingMouse(pos))
		{
			HandleScrollWheelEvent();
		}

		if (m_motion.magnitude != 0)
		{
			if (m_cameraMode == Mode.Focus)
			{
				// In Focus mode, forward motion shrinks the size, with a floor of 0.1.
				m_size.value = Mathf.Max(m_size.value - m_motion.z * m_speed, 0.1f);
			}
			else if (m_cameraMode == Mode.Free)
			{
				// Free mode moves along the camera's own axes, including vertically; only x and z
				// are clamped.
				Vector3 localMove = transform.TransformDirection(m_motion);
				Vector3 position = m_position.value + localMove * m_speed;

				// Clamp in maximum bounds
				position.x = Mathf.Clamp(position.x, -m_clampPosition, +m_clampPosition);
				position.z = Mathf.Clamp(position.z, -m_clampPosition, +m_clampPosition);

				m_position.value = position;
			}
		}

		if (m_cameraMode == Mode.Game)
		{
			float speed = m_speed;

			if (SettingsManager.GetKey(SettingsManager.InputKeyType.CameraMoveFast))
				speed = m_fastSpeed;

			Vector3 cameraRight = transform.right;
			// Motion is rotated to the camera's facing and flattened to the ground plane, then
			// rescaled to its original length so pitch does not slow panning.
			Quaternion rotation = Quaternion.FromToRotation(Vector3.right, cameraRight);

			float amount = m_motion.magnitude;
			Vector3 motion = rotation * m_motion;
			motion.y = 0f;
			motion.Normalize();
			motion *= amount;

			Vector3 target = m_position.target + motion * speed;

			// Clamp in maximum bounds
			target.x = Mathf.Clamp(target.x, -m_clampPosition, +m_clampPosition);
			target.y = m_groundHeight.value + m_size.value * 0.05f + 10.0f;
			target.z = Mathf.Clamp(target.z, -m_clampPosition, +m_clampPosition);

			// In turbo mode the motion feeds velocity; otherwise the clamped target is applied at
			// once. Either way, the ground height target is sampled at the target.
			if (m_turboSmooth) m_velocity += motion * speed;
			else m_position.value = target;

			m_groundHeight.target = Mathf.Max(m_gameState.m_terrainManager.SampleFinalHeight(target), 0);
		}

		if (m_tiltShift != null)
		{
			m_tiltShift.focalPoint = m_size.value;
		}

		// Counting starts only once the game has started; the tenth such frame restores both
		// cameras and the audio volume.
		if (m_gameState.m_gameStarted && m_frameCount < 10) // re-enable rendering
		{
			if (++m_frameCount == 10)
			{
				m_camera.enabled = true;

				if (m_uiCamera != null)
					m_uiCamera.enabled = true;

				AudioListener.volume = SettingsManager.audioVolume;
			}
		}
	}

	/// <summary>
	/// Advances the four animations, sets the focus point from the followed object or ground
	/// height, then puts the transform behind that point along the view. The public position setter
	/// also calls this directly.
	/// </summary>
	private void LateUpdate()
	{
		m_position.Update();
		m_rotation.Update();
		m_size.Update();
		m_groundHeight.Update();

		if (m_centerObject != null)
		{
			Vector3 center;

			if (CenterOnObject(out center))
			{
				// Clamp in maximum bounds
				center.x = Mathf.Clamp(center.x, -m_clampPosition, +m_clampPosition);
				// A followed object gets the same height offset as the ground-following focus,
				// added to the object's centre height.
				center.y += m_size.value * 0.05f + 10.0f;
				center.z = Mathf.Clamp(center.z, -m_clampPosition, +m_clampPosition);

				m_position.value = center;
			}
		}
		else if (m_cameraMode == Mode.Game && !m_turboSmooth)
		{
			Vector3 pos = m_position.value;

			pos.y = m_groundHeight.value + m_size.value * 0.05f + 10.0f;

			m_position.value = pos;
		}

		float distance = m_size / Mathf.Tan(Mathf.Deg2Rad * camera.fov);

		Quaternion rotation = m_rotation;
		Vector3 pos2 = m_position + rotation * new Vector3(0.0f, 0.0f, -distance); // position + zoom -> position

		// Terrain clearance: sample the ground under the camera and at two points 15 ahead and 5
		// to either side, then add 10 minus the vertical part of a 7-unit forward step. If the
		// camera is below that, it is raised, turned back toward the focus point, and the rotation
		// target is moved to the raised view as well.
		if (m_cameraMode == Mode.Game)
		{
			float height = Mathf.Max(m_gameState.m_terrainManager.SampleFinalHeight(pos2), 0.0f);

			height = Mathf.Max(m_gameState.m_terrainManager.SampleFinalHeight(pos2 + rotation * new Vector3(+5.0f, 0f, 15f)), height);
			height = Mathf.Max(m_gameState.m_terrainManager.SampleFinalHeight(pos2 + rotation * new Vector3(-5.0f, 0f, 15f)), height);

			height += 10f - (rotation * new Vector3(0, 0, 7)).y;

			if (height > pos2.y)
			{
				pos2.y = height;
				rotation = Quaternion.LookRotation(m_position - pos2);

				Vector3 target = m_position.target + m_rotation.target * new Vector3(0.0f, 0.0f, -distance);

				target.y = height;

				m_rotation.target = Quaternion.LookRotation(m_position.target - target);
			}
		}

		transform.rotation = rotation;
		transform.position = pos2;

		// Shadow distance grows with zoom and the shadow setting. E.g. distance 1500, maximum 3000
		// and shadows 3 give 0.5 × 6/6 = 0.5, then 400 + 0.5 × 3600 = 2200.
		float percent = Mathf.Clamp01((distance / m_maxDistance) * (3f + SettingsManager.shadows) / 6f);

		percent = Mathf.Lerp(m_minShadowDistance, m_maxShadowDistance, percent);

		QualitySettings.shadowDistance = percent;

		// hax to make sound transition smoothly between 2d/3d
		m_audioListener.enabled = false;
		m_audioListener.enabled = true;
	}

	// Discard input events when tab is down
	public bool DiscardEvents()
	{
		// Uses Event.current, which Unity sets during GUI event handling; the event is consumed so
		// later GUI handlers skip it.
		if (Input.GetKey(KeyCode.Tab))
		{
			Event e = Event.current;

			if (e.isMouse || e.isKey)
				e.Use();

			return true;
		}

		return false;
	}

	/// <summary>
	/// Averages the terrain collider centres by summing and dividing by the count, then raises y by
	/// the accumulated bounds' y extent.
	/// </summary>
	public void CenterOnTerrain()
	{
		Terrain[] terrains = Resources.FindObjectsOfTypeAll(typeof(Terrain)) as Terrain[];

		Bounds bounds = new Bounds();

		int count = 0;

		foreach (Terrain terrain in terrains)
		{
			bounds.center += terrain.collider.bounds.center;
			bounds.Expand(terrain.collider.bounds.extents);

			count++;
		}

		Vector3 pos = bounds.center / (float) count;

		pos.y += bounds.extents.y; // more sane starting position

		m_position.value = pos;
	}

	/// <summary>
	/// Only stores the object; LateUpdate resolves it every frame until a pan or recentre clears
	/// it.
	/// </summary>
	public void CenterOnObject(object o)
	{
		m_centerObject = o;
	}

	/// <summary>
	/// Resolves a citizen to what currently shows them: their character when walking, their car
	/// when driving, their transport vehicle when riding, or the source building when idle or
	/// starting with transport index 0. A depot vehicle resolves to its line vehicle, or else to
	/// its depot. Returns false with pos set to zero when nothing visible or spawned is found.
	/// </summary>
	private bool CenterOnObject(out Vector3 pos)
	{
		object o = m_centerObject;

		if (o is CitizenData)
		{
			CitizenData citizen = (CitizenData) o;

			CharacterData character = citizen.m_character;
			VehicleData car = citizen.m_car;
			BuildingData building = citizen.m_sourceLocation;
			LineData.Vehicle lineCar = citizen.m_currentTransport;

			if (character != null) o = character; // walking - most interesting
			else if (citizen.m_status == CitizenData.Status.Driving && car != null) o = car; // driving
			else if (lineCar != null) o = lineCar.m_vehicle; // taking transport
			else if (citizen.m_status == CitizenData.Status.Idle || citizen.m_status == CitizenData.Status.Init || citizen.m_status == CitizenData.Status.InitDriving || citizen.m_status == CitizenData.Status.InitWalking || citizen.m_status == CitizenData.Status.InitTransport)
			{
				if (building != null && citizen.m_transportIndex == 0) o = building;
			}
		}
		else if (o is DepotData.Vehicle)
		{
			DepotData.Vehicle vehicle = (DepotData.Vehicle) o;
			LineData.Vehicle lineCar = vehicle.m_lineVehicle;

			if (lineCar != null) o = lineCar.m_vehicle;
			else o = vehicle.m_depot;
		}

		if (o is ObjectData)
		{
			ObjectData data = (ObjectData) o;

			if (data.m_visible)
			{
				// Bounds are fixed-point integers, and each midpoint is the sum shifted right by
				// one; e.g. min 10 and max 15 give 25 >> 1 = 12.
				pos = new FixedVector3D((data.m_bounds.minX + data.m_bounds.maxX) >> 1, (data.m_bounds.minY + data.m_bounds.maxY) >> 1, (data.m_bounds.minZ + data.m_bounds.maxZ) >> 1);
				return true;
			}
		}
		else if (o is VehicleData)
		{
			VehicleData data = (VehicleData) o;

			m_gameState.m_objectManager.NeedUpdate(data);

			VehicleObject obj = data.m_gameObject;

			if (obj != null)
			{
				// Aims at half the vehicle's generated height above its transform.
				pos = obj.transform.position + new Vector3(0, FixedMath.FixedToFloat(obj.m_generatedInfo.m_height >> 1), 0);
				return true;
			}
		}
		else if (o is CharacterData)
		{
			CharacterData data = (CharacterData) o;

			m_gameState.m_objectManager.NeedUpdate(data);

			CharacterObject obj = data.m_gameObject;

			if (obj != null)
			{
				pos = obj.transform.position + new Vector3(0, 1f, 0);
				return true;
			}
		}

		pos = Vector3.zero;
		return false;
	}

	/// <summary>
	/// Before culling, moves the weather to the camera and hands the camera position and shadow
	/// distance to the billboard, light and LOD managers. The sun is passed only when its light is
	/// enabled, with intensity 0 otherwise.
	/// </summary>
	private void OnPreCull()
	{
		m_weather.transform.localPosition = transform.position;

		m_gameState.m_billboardManager.PrepareRealInstances(transform.position);
		m_gameState.m_lightManager.CheckLights(transform.position);
		m_gameState.m_lodManager.CheckLods(transform.position, QualitySettings.shadowDistance);
		m_gameState.m_billboardManager.PrepareRendering(transform, m_weather.m_sunTransform.light.enabled ? m_weather.m_sunTransform : null, m_weather.m_sunTransform.light.enabled ? m_weather.m_sunTransform.light.intensity : 0.0f, QualitySettings.shadowDistance);
	}

	private void OnPreRender()
	{
		// The underground shader flag is set just for this camera's render and cleared again in
		// OnPostRender.
		if (m_undergroundMode)
		{
			Shader.SetGlobalFloat("_UndergroundMode", -1);
		}

		Shader.SetGlobalMatrix("_ViewToWorldMatrix", m_camera.cameraToWorldMatrix);
		RenderSettings.ambientLight = m_weather.GetAmbientColor();
	}

	private void OnPostRender()
	{
		if (m_undergroundMode)
		{
			Shader.SetGlobalFloat("_UndergroundMode", 0);
		}

		// Ambient light returns to a fixed grey after each render, because OnPreRender replaced it
		// with the weather's colour.
		RenderSettings.ambientLight = new Color(0.25f, 0.25f, 0.25f, 1.0f);
	}

	/// <summary>
	/// Underground mode hides the Trees and Buildings layers from this camera; setting the current
	/// value again does nothing.
	/// </summary>
	private void SetUndergroundMode(bool on)
	{
		if (m_undergroundMode == on)
			return;

		m_undergroundMode = on;

		if (on)
		{
			m_camera.cullingMask &= ~(1 << LayerMask.NameToLayer("Trees") | 1 << LayerMask.NameToLayer("Buildings"));
		}
		else
		{
			m_camera.cullingMask |= 1 << LayerMask.NameToLayer("Trees") | 1 << LayerMask.NameToLayer("Buildings");
		}

		GameState.UpdateReflectionSettings();
	}
}
