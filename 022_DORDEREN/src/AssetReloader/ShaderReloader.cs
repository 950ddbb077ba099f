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
    private Dictionary<string, bool> _dirtyFiles = new Dictionary<string, bool>();
    private readonly object _dirtyFilesLock = new object();
    private const int RELOAD_TIMEOUT_MS = 2000;
    private Dictionary<string, string> _modPathsToIds = new Dictionary<string, string>();
    private const string CLASS_NAME = nameof(ShaderReloader);
    public bool HotReloadingEnabled;

    public ShaderReloader()
    {
    }

    private void OnFileChanged(object sender, FileSystemEventArgs eventArgs)
    {
        var fullPath = Core.Files.Paths.Filepath.CorrectSeparators(eventArgs.FullPath);
        // Skips temporary or backup files whose extension contains '~'.
        if (Path.GetExtension(fullPath).Contains('~'))
            return;

        var attributes = File.GetAttributes(fullPath);
        if ((attributes & FileAttributes.Directory) != 0)
            return;

        var modPath = GetModPath(fullPath);

        // A path already queued is not queued again.
        if (_dirtyFiles.ContainsKey(modPath))
            return;

        if (HotReloadingEnabled)
        {
            lock (_dirtyFilesLock)
            {
                var isRuntimePath = Core.Files.Paths.Filepath.IsRuntimePath(fullPath);
                AddDirtyFiles(modPath, isRuntimePath);
            }
        }
    }

    public static string GetModPath(string fullPath)
    {
        // Keeps the path from the first "Content" onward: "/a/Content/Shaders/x.frag" becomes
        // "Content/Shaders/x.frag". It throws if the path contains no "Content".
        return fullPath[fullPath.IndexOf("Content", StringComparison.Ordinal)..];
    }

    public void OnFrame()
    {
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
    }
}
