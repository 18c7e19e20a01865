/*
 * Paints zone colours with a brush onto a 256×256 preview of the company zone map while the
 * primary tool key is held, and submits the strokes as SetZonesAction batches. OnGUI tracks press
 * and release. LateUpdate raycasts the cursor onto the terrain, stamps the preview that the
 * minimap renderer shows, and records brush positions. ApplyPositions sends the batch on release,
 * when the buffer fills, or on Clear.
 */
using UnityEngine;

public class ZoneTool : ToolBaseAnchored {
	[System.NonSerialized]
	private Camera m_mainCamera;
	[System.NonSerialized]
	public Color32[] m_tempBuffer;
	public MiniMap m_minimap;
	public int m_zone;
	public int m_brushSize = 256 * 2048;
	/// <summary>
	/// -1 forces the first point of each press to be stamped at once.
	/// </summary>
	private int m_lastZone = -1;
	private Vector3 m_lastPos;
	private bool m_mouseDown;
	[System.NonSerialized]
	private FixedVector2D[] m_positions;
	private int m_positionCount;
	private bool m_registerClick;

	protected override void Awake() {
		base.Awake();
		m_mainCamera = GameObject.FindGameObjectWithTag("MainCamera").GetComponent<Camera>();
		// A stroke of 65 points sends the first 64 as one action and starts a new batch.
		m_positions = new FixedVector2D[64];
	}
	
	protected void OnGUI() {
		if (!m_gameState.m_gameStarted) {
			return;
		}

		Event evt = Event.current;
		
		if (SettingsManager.GetKeyDown(SettingsManager.InputKeyType.ToolActionPrimary, evt)) {
			if (m_toolsController.m_enableMouseInput) {
				m_lastZone = -1;
				m_mouseDown = true;
			}
		} else if (SettingsManager.GetKeyUp(SettingsManager.InputKeyType.ToolActionPrimary, evt)) {
			ApplyPositions();
			m_lastZone = -1;
			m_mouseDown = false;
		}
	}

	private void LateUpdate() {
		if (!m_gameState.m_gameStarted) {
			return;
		}
		m_gameState.m_minimapRenderer.m_forceShowZones = true;
		setError(null, null, ToolError.NoError, Vector3.zero);

		Vector3 mousePos = Input.mousePosition;
		Ray cursorRay = m_mainCamera.ScreenPointToRay(mousePos);
		RaycastHit hit;
		bool validObject = Physics.Raycast(cursorRay, out hit, 100000, 1 << (LayerMask.NameToLayer("Terrain")));
		Vector3 brushPos = new Vector3(hit.point.x, 0, hit.point.z);


		if (validObject && m_toolsController.m_enableMouseInput && m_mouseDown) {
			// Stamps are spaced more than 32 units apart, unless the selected zone changed.
			if ((Vector3.Distance(m_lastPos, brushPos) > 32f || m_lastZone != m_zone)) {
				m_lastPos = brushPos;
				m_lastZone = m_zone;

				// The preview buffer is built once per session, from the company zones or opaque
				// black; while the local lock is held, painting waits.
				if (m_tempBuffer == null) {
					if(m_gameState.m_actionManager.GetLocalLock()) {
						return;
					}
					m_tempBuffer = new Color32[256 * 256];
					if (m_gameState.m_localPlayer.m_playerData.m_companyData.m_zones != null) {
						m_gameState.m_localPlayer.m_playerData.m_companyData.m_zones.CopyTo(m_tempBuffer, 0);
					} else {
						for (int i=0; i<256 * 256; i++) {
							m_tempBuffer[i] = new Color32(0, 0, 0, 255);
						}
					}
					m_gameState.m_minimapRenderer.m_zoneBuffer = m_tempBuffer;
				}

				// Zone 3 maps to red, 2 to green, 1 to blue and 0 to alpha; zone 1 gives
				// (0,0,255,0).
				Color32 color = new Color32((byte)((m_zone == 3) ? 255 : 0), (byte)((m_zone == 2) ? 255 : 0), (byte)((m_zone == 1) ? 255 : 0), (byte)((m_zone == 0) ? 255 : 0));
				FixedVector2D position = new FixedVector2D(FixedMath.FloatToFixed(brushPos.x), FixedMath.FloatToFixed(brushPos.z));
				if (m_positionCount == m_positions.Length) {
					ApplyPositions();
				}
				m_positions[m_positionCount++] = position;

				SetZonesAction.ApplyBrush(position, m_brushSize >> 1, color, m_tempBuffer);
				m_gameState.m_minimapRenderer.UpdateZones();
			}
		}

		if (validObject) {
			// The w component carries the brush radius in world units; off terrain, the brush is
			// parked far away with zero radius.
			m_gameState.m_minimapRenderer.m_zoneEffect.brushPosition = new Vector4(brushPos.x, brushPos.y, brushPos.z, FixedMath.FixedToFloat(m_brushSize >> 1));
		} else {
			m_gameState.m_minimapRenderer.m_zoneEffect.brushPosition = new Vector4(-10000f, -10000f, -10000f, 0f);
		}
	}

	void ApplyPositions() {
		if (m_positionCount != 0) {
			Color32 color = new Color32((byte)((m_zone == 3) ? 255 : 0), (byte)((m_zone == 2) ? 255 : 0), (byte)((m_zone == 1) ? 255 : 0), (byte)((m_zone == 0) ? 255 : 0));
			// Copied to an exact-size array, because m_positions is reused after the flush.
			FixedVector2D[] positions = new FixedVector2D[m_positionCount];
			for (int i = 0; i < m_positionCount; i++) {
				positions[i] = m_positions[i];
			}

			StatManager.Lock ();
			try {
				StatManager.Array array = StatManager.Get<StatManager.Array>("zones-painted");
				array.Get<StatManager.Long>(string.Empty).Modify(false, m_positionCount);
				array.Get<StatManager.Long>(m_zone.ToString()).Modify(false, m_positionCount);
			} finally {
				StatManager.Unlock();
			}

			m_gameState.m_actionManager.AddAction(new SetZonesAction(color, m_brushSize >> 1, positions, m_gameState.m_localPlayer));
			// This lock makes LateUpdate hold off building a new preview buffer until it is
			// released.
			m_gameState.m_actionManager.SetLocalLock();
		}
		m_positionCount = 0;
	}

	public override void Clear() {
		ApplyPositions();
		// Points the minimap back at the real company zones; dropping the buffer makes the next
		// use copy fresh zones.
		m_gameState.m_minimapRenderer.m_zoneBuffer = m_gameState.m_localPlayer.m_playerData.m_companyData.m_zones;
		m_gameState.m_minimapRenderer.m_forceShowZones = false;
		m_gameState.m_minimapRenderer.m_zoneEffect.brushPosition = new Vector4(-10000f, -10000f, -10000f, 0f);
		m_tempBuffer = null;
		m_lastZone = -1;
		m_mouseDown = false;
		base.Clear();
	}
	
	public override string GetToolTip(object o, Material icon) {
		return base.GetToolTip(o, icon);
	}
}
