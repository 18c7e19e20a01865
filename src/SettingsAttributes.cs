using System;
using UnityEngine;

#region Attributes

[AttributeUsage(AttributeTargets.Class)]
public sealed class SettingsTargetAttribute : Attribute
{
	/// <summary>
	/// The default file name differs between the editor and a player build so the two do not share
	/// settings.
	/// </summary>
	string m_target = (Application.isEditor == true ? "DefaultEditor" : "DefaultPlayer");

	public string TargetFile
	{
		get
		{
			return m_target;
		}
		set
		{
			// The value is a format string: {0} becomes the platform name and {1} the device
			// identifier, so one pattern can give a separate file per platform or device.
			m_target = string.Format(value, Application.platform.ToString(), SystemInfo.deviceUniqueIdentifier);
		}
	}
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class SettingAttribute : System.Attribute
{
	/// <summary>
	/// Settings are optional by default; a mandatory one that is missing is logged when loading.
	/// </summary>
	bool m_optional = true;

	/// <summary>
	/// Gets or sets a value indicating whether this <see cref="SettingAttribute"/> is optional.
	/// </summary>
	/// <value><c>true</c> if optional; otherwise, <c>false</c>.</value>
	public bool Optional
	{
		get { return m_optional; }
		set { m_optional = value; }
	}
}

#endregion
