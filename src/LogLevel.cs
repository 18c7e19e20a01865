/// <summary>
/// The areas that AllaNia logs for; AllaNia indexes the names by value, so the values run from 0
/// without gaps.
/// </summary>
public enum LogLevel
{
	Core,
	Editor,
	ThumbnailManager,
	Locale,
	FileWatcher,
	CommandLine,
	Network,
	Serialization,
	InGame
}
