/*
 * Builds absolute, forward-slash paths to the runtime output folder and to project and Content
 * folders under Filepath.RootDir. Each project folder is named by ToCustomString.
 */
using System;
using System.IO;
using Ellatix.Logging;

namespace Core.Files.Paths;

public static class Content
{
	public static string GetPathInRuntime(string inPath)
	{
		var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, inPath);
		return Filepath.CorrectSeparators(path);
	}
	
	public static string GetFileInProject(Project project, string inPath)
	{
		// Trailing separators are trimmed so that exactly one slash joins the directory and
		// inPath. inPath itself is not normalized.
		var dir = GetProjectDir(project).TrimEnd('/').TrimEnd('\\');
		return dir + "/" + inPath;
	}
	
	public static string GetProjectDir(Project project)
	{
		// Throws rather than returning a path when the folder is absent, so the Content lookup
		// fails early for a missing project.
		var directoryInfo = new DirectoryInfo(Filepath.RootDir.Value + "/" + project.ToCustomString());
		if (!directoryInfo.Exists)
			throw new DirectoryNotFoundException($"Project directory not found: {directoryInfo}");
		return Filepath.CorrectSeparators(directoryInfo.FullName);
	}

	public static string GetContentDirInProject(Project project)
	{
		var projectDir = GetProjectDir(project);
		var directoryInfo = new DirectoryInfo(projectDir + "/Content");
		if (!directoryInfo.Exists)
			throw new DirectoryNotFoundException($"Content directory not found: {directoryInfo}");
		return Filepath.CorrectSeparators(directoryInfo.FullName);
	}
}
