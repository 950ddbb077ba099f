/*
 * Finds the folder above the build output and normalizes separators to forward slashes. RootDir
 * computes that folder once, on first access.
 */
using System;
using System.Diagnostics;
using System.IO;
using Ellatix.Logging;

namespace Core.Files.Paths;

public static class Filepath
{
	public static readonly Lazy<string> RootDir = new(GetRootDir);
	
	public static string CorrectSeparators(string inPath)
	{
		return inPath.Replace("\\", "/");
	}

	private static string GetRootDir()
	{
		var currentPath = AppDomain.CurrentDomain.BaseDirectory;
		// For example, /repo/App/bin/Debug/ is cut to /repo/App/, whose parent /repo becomes the
		// root. Without "bin", the parent of the base directory itself is used.
		if (currentPath.Contains("bin"))
		{
			var binIndex = currentPath.LastIndexOf("bin", StringComparison.Ordinal);
			currentPath = currentPath.Substring(0, binIndex);
		}
		else
		{
			DefaultCategory.Log.Debug("Could not find the bin directory, this is not a development environment");
		}
		
		var directoryInfo = new DirectoryInfo(currentPath);
		var rootDir = directoryInfo.Parent;
		if (rootDir == null)
			throw new DirectoryNotFoundException("Could not find the root directory");

		return CorrectSeparators(rootDir.FullName);
	}
	
	/// <summary>
	/// True when the normalized path contains the normalized base directory, such as a file inside
	/// the output folder.
	/// </summary>
	public static bool IsRuntimePath(this string inPath)
	{
		var debugPath = AppDomain.CurrentDomain.BaseDirectory;
		debugPath = CorrectSeparators(debugPath);
		return CorrectSeparators(inPath).Contains(debugPath);
	}
}
