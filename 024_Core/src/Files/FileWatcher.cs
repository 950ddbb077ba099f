using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Core.Files;

public class FileWatcher
{
	private readonly HashSet<FileSystemWatcher> _fileWatchers;

	/// <summary>
	/// One recursive watcher per directory; the handler gets a file written, created or renamed
	/// (an editor that saves through a temporary file renames it over the old one). Watching
	/// starts disabled until EnableWatching is called.
	/// </summary>
	public FileWatcher(HashSet<string> inDirectories, FileSystemEventHandler handler, string inFilter = "*.*")
	{
		_fileWatchers = new HashSet<FileSystemWatcher>(inDirectories.Count);
		for (var index = 0; index < inDirectories.Count; index++)
		{
			var directory = inDirectories.ElementAt(index);
			var watcher = new FileSystemWatcher(directory, inFilter)
			{
				NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName,
				IncludeSubdirectories = true,
				EnableRaisingEvents = false
			};

			// The handler runs on FileSystemWatcher threads.
			watcher.Changed += handler;
			watcher.Created += handler;
			watcher.Renamed += (sender, eventArgs) => handler(sender, eventArgs);
			_fileWatchers.Add(watcher);
		}
	}

	public void EnableWatching()
	{
		foreach (var watcher in _fileWatchers) watcher.EnableRaisingEvents = true;
	}

	public void DisableWatching()
	{
		foreach (var watcher in _fileWatchers) watcher.EnableRaisingEvents = false;
	}
}
