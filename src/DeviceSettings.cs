using UnityEngine;

/// <summary>
/// The settings that belong to this machine (display, graphics, audio output, network, tools),
/// kept per device: SettingsManager adds this component in its Awake and reads and writes these
/// fields through its properties. The values below are a first run's: a zero screen size takes
/// the desktop's, and the graphics ones are the settings dialog's Medium preset.
/// </summary>
[SettingsTarget(TargetFile = "Device_{1}")]
public class DeviceSettings : MonoBehaviour
{
	[Setting]
	public int m_screenWidth;
	[Setting]
	public int m_screenHeight;
	[Setting]
	public int m_refreshRate;
	[Setting]
	public bool m_fullScreen = true;
	[Setting]
	public int m_vSync = 1;
	[Setting]
	public int m_graphicDetails = 1;
	/// <summary>
	/// Also the quality level index.
	/// </summary>
	[Setting]
	public int m_shadows = 2;
	[Setting]
	public int m_reflection = 1;
	[Setting]
	public int m_texturing = 1;
	[Setting]
	public int m_lodDistance = 1;
	[Setting]
	public bool m_hdrLighting;
	[Setting]
	public bool m_bloom = true;
	[Setting]
	public bool m_fog = true;
	[Setting]
	public bool m_ambientOcclusion;
	[Setting]
	public bool m_antialiasing;
	[Setting]
	public AudioSpeakerMode m_speakerMode = AudioSpeakerMode.Stereo;
	[Setting]
	public int m_screenshotWidth = 3840;
	[Setting]
	public int m_screenshotHeight = 2160;
	[Setting]
	public bool m_openScreenshotFolder;
	[Setting]
	public bool m_singleThreadedTools;
	/// <summary>
	/// Milliseconds the tools thread sleeps between steps, 0 for none.
	/// </summary>
	[Setting]
	public int m_toolsThreadSleepTime;
	[Setting]
	public int m_hostGamePort = 31183;
	/// <summary>
	/// "auto", "always" or "never".
	/// </summary>
	[Setting]
	public string m_natPunchthrough = "auto";

	private void Awake()
	{
		GlobalSettings.Register(this, SettingFlags.TagBased);
	}
}
