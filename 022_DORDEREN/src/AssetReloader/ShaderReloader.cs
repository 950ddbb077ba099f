using System;
using System.Collections.Generic;
using System.IO;
using Ellatix.Logging;
using Ellatix.Numerics;
using Ellatix.ShaderCApi;
using Ellatix.Vulkan;
using CommunityToolkit.HighPerformance;
using static Core.Files.Paths.Content;

namespace DORDEREN.AssetReloader;

public partial class ShaderReloader
{
    private Core.Files.FileWatcher _fileWatcher;
    /// <summary>Full paths the watcher threads saw change, taken by OnFrame on the main thread.</summary>
    private readonly HashSet<string> _changedFiles = new HashSet<string>();
    private readonly object _changedFilesLock = new object();
    private Dictionary<string, bool> _dirtyFiles = new Dictionary<string, bool>();
    private const int RELOAD_TIMEOUT_MS = 2000;
    private Dictionary<string, string> _modPathsToIds = new Dictionary<string, string>();
    private const string CLASS_NAME = nameof(ShaderReloader);
    public bool HotReloadingEnabled;

    /// <summary>
    /// Made once the mods' assets are loaded: it knows every shader file of a mod in Content by its
    /// mod path, and watches the runtime Content (the copy the game reads) and, in a source tree
    /// where it is found, the project's Content, whose changed files are copied over the runtime's.
    /// </summary>
    public ShaderReloader()
    {
        foreach (var shader in ModLibrary.AllShaders.GetList())
        {
            var path = Core.Files.Paths.Filepath.CorrectSeparators(shader.ModPath);
            if (path.Contains("Content"))
                _modPathsToIds[GetModPath(path)] = shader.Id;
        }

        var directories = new HashSet<string> { GetPathInRuntime("Content") };
        try
        {
            directories.Add(GetContentDirInProject(Core.Files.Project.DORDEREN));
        }
        catch (DirectoryNotFoundException)
        {
            // Outside a source tree with that project folder, the runtime copy alone is watched.
        }

        _fileWatcher = new Core.Files.FileWatcher(directories, OnFileChanged);
    }

    /// <summary>
    /// Runs on the watcher's threads: the path is only noted, the shaders are looked up and compiled
    /// on the main thread in OnFrame.
    /// </summary>
    private void OnFileChanged(object sender, FileSystemEventArgs eventArgs)
    {
        var fullPath = Core.Files.Paths.Filepath.CorrectSeparators(eventArgs.FullPath);
        // Skips temporary or backup files whose extension contains '~'.
        if (!HotReloadingEnabled || Path.GetExtension(fullPath).Contains('~'))
            return;

        // A path already noted is not noted again.
        lock (_changedFilesLock)
            _changedFiles.Add(fullPath);
    }

    public static string GetModPath(string fullPath)
    {
        // Keeps the path from the first "Content" onward: "/a/Content/Shaders/x.frag" becomes
        // "Content/Shaders/x.frag". It throws if the path contains no "Content".
        return fullPath[fullPath.IndexOf("Content", StringComparison.Ordinal)..];
    }

    /// <summary>
    /// Each frame: hot reloading follows the HotShaders setting; while it is on, every shader that is
    /// a changed file or includes one is compiled again (a file changed in the project is first
    /// copied over its runtime copy) and the renderer is rebuilt, so its pipelines take the new
    /// modules.
    /// </summary>
    public void OnFrame()
    {
        if (GameSettings.HotShaders())
            EnableHotReloading();
        else
            DisableHotReloading();

        string[] changed;
        lock (_changedFilesLock)
        {
            if (!HotReloadingEnabled || _changedFiles.Count == 0)
                return;
            changed = [.. _changedFiles];
            _changedFiles.Clear();
        }

        // Directories, and files already gone again (an editor's probe or temporary file), are left.
        foreach (var fullPath in changed)
        {
            if (File.Exists(fullPath))
                AddDirtyFiles(GetModPath(fullPath), Core.Files.Paths.Filepath.IsRuntimePath(fullPath));
        }

        if (_dirtyFiles.Count == 0)
            return;

        foreach (var (modPath, isRuntimePath) in _dirtyFiles)
        {
            if (!isRuntimePath)
                CopyToRuntimeDir(modPath);
            ReloadShader(modPath);
        }

        _dirtyFiles.Clear();
        Program.ScheduleRendererRebuild();
    }

    private void AddDirtyFiles(string queryModPath, bool isRuntimePath)
    {
        // A changed file that is not itself a registered shader, such as an include, is copied
        // into the runtime directory first; then every shader that is that file or depends on it
        // is marked dirty.
        if (!_modPathsToIds.ContainsKey(queryModPath) && !isRuntimePath)
            CopyToRuntimeDir(queryModPath);

        foreach (var modPath in _modPathsToIds.Keys)
        {
            var assetId = _modPathsToIds[modPath];
            var shader = ModLibrary.Get<ShaderReference>(assetId);
            if (modPath.Equals(queryModPath) || shader.DependsOn(queryModPath))
            {
                AddDirtyFile(modPath, isRuntimePath);
            }
        }
    }

    private void AddDirtyFile(string modPath, bool isRuntimePath)
    {
        if (_dirtyFiles.ContainsKey(modPath))
            return;

        // The value records whether the change came from a runtime path.
        _dirtyFiles.Add(modPath, isRuntimePath);
    }

    private void CopyToRuntimeDir(string inModPath)
    {
        var projectPath = GetFileInProject(Core.Files.Project.DORDEREN, inModPath);
        var runtimePath = GetPathInRuntime(inModPath);
        void Copy()
        {
            File.Copy(projectPath, runtimePath, overwrite: true);
        }

        // Watching is paused during the copy so that writing the runtime file does not raise
        // another change event.
        _fileWatcher.DisableWatching();
        TryFileOperationUntilTimeout(Copy, timeOutMs: RELOAD_TIMEOUT_MS, errorMessage: "ShaderReloader: Could not copy shader file");
        _fileWatcher.EnableWatching();
    }

    public bool ReloadShader(string modPath)
    {
        void Reload()
        {
            var id = _modPathsToIds[modPath];
            var shader = ModLibrary.Get<ShaderReference>(id);
            try
            {
                shader.DoLoad();
                DefaultCategory.Log.Info($"{CLASS_NAME}: recompiled '{modPath}'");
            }
            catch (ShaderCompilationException e)
            {
                // Compile errors are logged rather than rethrown, so they do not make the retry
                // loop fail.
                DefaultCategory.Log.Error($"{CLASS_NAME}: {e.Message}");
            }
        }

        return TryFileOperationUntilTimeout(Reload, timeOutMs: RELOAD_TIMEOUT_MS, errorMessage: "ShaderReloader: Could not compile shader");
    }

    public void EnableHotReloading()
    {
        // Calling this again while reloading is enabled does nothing.
        if (HotReloadingEnabled) return;

        HotReloadingEnabled = true;
        _fileWatcher.EnableWatching();
    }

    public void DisableHotReloading()
    {
        // Calling this again while reloading is disabled does nothing. Changes noted before are
        // dropped: a file changed while reloading is off is not compiled when it is turned on.
        if (!HotReloadingEnabled) return;

        HotReloadingEnabled = false;
        _fileWatcher.DisableWatching();
        lock (_changedFilesLock)
            _changedFiles.Clear();
    }
}
