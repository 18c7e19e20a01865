/// <summary>
/// Marks a class that handles the events of a FileSystemWatcher on its data folder with public
/// EventFileCreated, EventFileChanged, EventFileDeleted, EventFileRenamed and EventError handlers
/// (Locale, for its locale files).
/// </summary>
public interface FileWatcherInterface
{
}
