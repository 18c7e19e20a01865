using System.IO;

/// <summary>
/// Receives the events of a FileSystemWatcher on a watched data folder (Locale watches its
/// locale files).
/// </summary>
public interface FileWatcherInterface
{
	void EventFileCreated(object sender, FileSystemEventArgs e);
	void EventFileChanged(object sender, FileSystemEventArgs e);
	void EventFileDeleted(object sender, FileSystemEventArgs e);
	void EventFileRenamed(object sender, RenamedEventArgs e);
	void EventError(object sender, ErrorEventArgs e);
}
