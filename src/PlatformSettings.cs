using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The input settings, kept per platform: SettingsManager adds this component in its Awake and
/// reads and writes these fields through its properties. The values below are a first run's.
/// </summary>
[SettingsTarget(TargetFile = "Platform_{0}")]
public class PlatformSettings : MonoBehaviour
{
	[Setting]
	public bool m_mouseZoom = true;
	[Setting]
	public bool m_mouseRotate = true;
	[Setting]
	public bool m_edgeScrolling = true;
	/// <summary>
	/// 0 to 1, as the settings slider sets it.
	/// </summary>
	[Setting]
	public float m_mouseSensitivity = 0.5f;
	[Setting]
	public Dictionary<SettingsManager.InputKeyType, KeyCode> m_primaryKeys = new Dictionary<SettingsManager.InputKeyType, KeyCode>()
	{
		{ SettingsManager.InputKeyType.ToolActionPrimary, KeyCode.Mouse0 },
		{ SettingsManager.InputKeyType.ToolActionSecondary, KeyCode.Mouse1 },
		{ SettingsManager.InputKeyType.ToolLevelUp, KeyCode.PageUp },
		{ SettingsManager.InputKeyType.ToolLevelDown, KeyCode.PageDown },
		{ SettingsManager.InputKeyType.ToolRotateLeft, KeyCode.Comma },
		{ SettingsManager.InputKeyType.ToolRotateRight, KeyCode.Period },
		{ SettingsManager.InputKeyType.ToolIgnoreBridges, KeyCode.LeftControl },
		{ SettingsManager.InputKeyType.CameraRotateWithMouse, KeyCode.Mouse2 },
		{ SettingsManager.InputKeyType.CameraRotateLeft, KeyCode.Q },
		{ SettingsManager.InputKeyType.CameraRotateRight, KeyCode.E },
		{ SettingsManager.InputKeyType.CameraRotateUp, KeyCode.R },
		{ SettingsManager.InputKeyType.CameraRotateDown, KeyCode.F },
		{ SettingsManager.InputKeyType.CameraMoveLeft, KeyCode.A },
		{ SettingsManager.InputKeyType.CameraMoveRight, KeyCode.D },
		{ SettingsManager.InputKeyType.CameraMoveForward, KeyCode.W },
		{ SettingsManager.InputKeyType.CameraMoveBackward, KeyCode.S },
		{ SettingsManager.InputKeyType.CameraMoveCenter, KeyCode.Home },
		{ SettingsManager.InputKeyType.CameraMoveFast, KeyCode.LeftShift },
		{ SettingsManager.InputKeyType.CameraZoomIn, KeyCode.Equals },
		{ SettingsManager.InputKeyType.CameraZoomOut, KeyCode.Minus },
		{ SettingsManager.InputKeyType.GameSpeed0, KeyCode.Alpha0 },
		{ SettingsManager.InputKeyType.GameSpeed1, KeyCode.Alpha1 },
		{ SettingsManager.InputKeyType.GameSpeed2, KeyCode.Alpha2 },
		{ SettingsManager.InputKeyType.GameSpeed3, KeyCode.Alpha3 },
		{ SettingsManager.InputKeyType.GameSpeedToggle, KeyCode.Space },
		{ SettingsManager.InputKeyType.MessagePanel, KeyCode.N },
		{ SettingsManager.InputKeyType.UndergroundView, KeyCode.U },
		{ SettingsManager.InputKeyType.LargeMap, KeyCode.M },
		{ SettingsManager.InputKeyType.TransportZones, KeyCode.Z },
		{ SettingsManager.InputKeyType.QuickSave, KeyCode.F5 },
		{ SettingsManager.InputKeyType.TakeScreenshot, KeyCode.F12 },
		{ SettingsManager.InputKeyType.HideGUI, KeyCode.F10 }
	};
	/// <summary>
	/// Only six actions have a second key by default. The indexer throws KeyNotFoundException for
	/// any other action, so read this map with TryGetValue.
	/// </summary>
	[Setting]
	public Dictionary<SettingsManager.InputKeyType, KeyCode> m_secondaryKeys = new Dictionary<SettingsManager.InputKeyType, KeyCode>()
	{
		{ SettingsManager.InputKeyType.CameraMoveLeft, KeyCode.LeftArrow },
		{ SettingsManager.InputKeyType.CameraMoveRight, KeyCode.RightArrow },
		{ SettingsManager.InputKeyType.CameraMoveForward, KeyCode.UpArrow },
		{ SettingsManager.InputKeyType.CameraMoveBackward, KeyCode.DownArrow },
		{ SettingsManager.InputKeyType.CameraZoomIn, KeyCode.KeypadPlus },
		{ SettingsManager.InputKeyType.CameraZoomOut, KeyCode.KeypadMinus }
	};

	private void Awake()
	{
		// AddComponent runs Awake at once on an active object, so this registers before
		// SettingsManager's AddComponent call returns.
		GlobalSettings.Register(this, SettingFlags.TagBased);
	}
}
