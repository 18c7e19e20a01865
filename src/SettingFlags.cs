using System;

/// <summary>
/// How a class registers with GlobalSettings: where its settings belong and when they are loaded
/// and saved.
/// </summary>
[Flags]
public enum SettingFlags
{
	Global = 1 << 0,
	Game = 1 << 1,
	Session = 1 << 2,
	SessionOnly = 1 << 3,
	Application = 1 << 4,
	System = 1 << 5,
	Dialog = 1 << 6,
	Instance = 1 << 7,
	Storage = 1 << 8,
	TagBased = 1 << 9,
	FindByClass = 1 << 10,
	Load = 1 << 11,
	LoadOnStart = 1 << 12,
	Save = 1 << 13,
	SaveOnEnd = 1 << 14,
	Apply = 1 << 15,
	RangeCheck = 1 << 16,
	UseDefaultFormatting = 1 << 17,
	UseWritableFormatting = 1 << 18
}
