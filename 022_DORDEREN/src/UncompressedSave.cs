/*
 * Stores a game save as a plain directory, named by its Id under the saves folder, that holds a
 * metadata file and the universe data. Make builds a new save: it populates it, writes it and
 * refreshes the save list. FromDirectory reads an existing one, loading its metadata and universe
 * data, and registers it. Write replaces the whole directory. CacheStrings supplies the size, date
 * and version shown in the table, and it must run after the directory exists.
 */
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using System;
using System.IO;

namespace DORDEREN;

public class UncompressedSave : GameSave
{
    public readonly DirectoryInfo Directory;
    public readonly SaveMetaData MetaData;

    /// <summary>
    /// A save that is not yet on disk; its directory is only created by Write.
    /// </summary>
    private UncompressedSave(string name) : base(name)
    {
        Directory = new DirectoryInfo(Path.Combine(GameSaves.SaveFolderPath, Id));
        MetaData = new SaveMetaData(this);
    }

    /// <summary>
    /// Loads the universe data from disk; an exception thrown here reaches FromDirectory, which
    /// logs it and returns null.
    /// </summary>
    private UncompressedSave(SaveMetaData metaFile, DirectoryInfo directoryInfo) : base(metaFile.Name)
    {
        Directory = directoryInfo;
        MetaData = metaFile;
        UniverseData = UniverseData.LoadFrom(this);

        CacheStrings();
    }

    private void CacheStrings()
    {
        // Sums the length of every file in all subfolders, so two files of 100 and 28 bytes give
        // 128; the enumeration throws if the directory is missing.
        long dirSize = 0;

        foreach (FileInfo file in Directory.EnumerateFiles("*", SearchOption.AllDirectories))
        {
            dirSize += file.Length;
        }

        SizeStr = ByteReference.AllocateNearestString(dirSize, 128);
        Size = dirSize;

        var updateDateTime = MetaData.Updated;

        LastUpdate = updateDateTime;
        LastUpdateStr = updateDateTime.ToString("yyyy-MM-dd HH:mm:ss");

        Version = VersionInfo.Parse(MetaData.Version);
    }

    public override void Load()
    {
        if (GameSaves.RefusedInEditor())
            return;

        DefaultCategory.Log.Info($"started loading save game '{Id}'");
        Universe.DeserializeSave(UniverseData);
        Program.OnGameLoaded();
        DefaultCategory.Log.Info($"finished loading save game '{Id}'");
    }

    /// <summary>
    /// One row of the saves table: the name (a double click loads the save, a right click opens
    /// its menu), the version, size and last update. Every action asks first.
    /// </summary>
    public override void DrawInTable()
    {
        ImGui.TableNextRow();
        ImGui.TableNextColumn();
        ImGui.Selectable(Id);
        if (ImGui.IsItemHovered() && ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left))
            LoadOnConfirm();

        if (ImGui.BeginPopupContextItem(_contextTitle))
        {
            if (ImGui.MenuItem("Load"u8))
                LoadOnConfirm();
            if (ImGui.MenuItem("Overwrite"u8))
                ConfirmActionPopup.Create(Overwrite, "OVERWRITE SAVE", $"Are you sure you want to overwrite save '{Id}'?");
            if (ImGui.MenuItem("Delete"u8))
                ConfirmActionPopup.Create(Delete, "DELETE SAVE", $"Are you sure you want to delete save '{Id}'?");
            ImGui.EndPopup();
        }

        ImGui.TableNextColumn();
        ImGui.Text(Version.VersionString);
        ImGui.TableNextColumn();
        ImGui.Text(SizeStr);
        ImGui.TableNextColumn();
        ImGui.Text(LastUpdateStr);
    }

    public override void Delete()
    {
        // The guard keeps a nameless path, or the saves root itself, from being deleted. Files are
        // set to Normal first because read-only files make the recursive delete fail. The list is
        // refreshed even when nothing was deleted.
        if (Directory.Exists && !string.IsNullOrEmpty(Directory.Name) && Directory.FullName != GameSaves.SaveFolderPath)
        {
            foreach (var fileInfo in Directory.EnumerateFiles("*", SearchOption.AllDirectories))
                fileInfo.Attributes = FileAttributes.Normal;

            Directory.Attributes = FileAttributes.Normal;
            Directory.Delete(true);
        }

        GameSaves.Refresh();
    }

    public override void Overwrite()
    {
        if (GameSaves.RefusedInEditor())
            return;

        // Writes a fresh save under the same Id through Make; this instance keeps its old data and
        // directory object.
        Delete();
        Make(Id);
    }

    public override void Write()
    {
        // Clearing the directory first stops files from an earlier write from surviving, and the
        // size and date are cached again only after the new files exist.
        if (Directory.Exists)
            Directory.Delete(true);
        Directory.Create();
        MetaData.Write();
        UniverseData.WriteTo(Directory);

        CacheStrings();
        GameSaves.Register(this);
    }

    public static GameSave Make(string name)
    {
        var save = new UncompressedSave(name);
        save.Populate();
        save.Write();
        save.CacheStrings();
        GameSaves.Refresh();
        return save;
    }

    public override void ToConsole() => DefaultCategory.Log.Debug($"{nameof(UncompressedSave)}\t{Id}\t{string.Join(",", MetaData.Systems)}");

    public override TableString.Row ToRow() => TableString.Row.Create(["UncompressedSave", Id]);

    public static UncompressedSave? FromDirectory(string directoryPath)
    {
        var info = new DirectoryInfo(directoryPath);

        if (!info.Exists)
            throw new NullReferenceException($"directory '{directoryPath}' does not exist");

        var metaFile = SaveMetaData.FromDirectory(info);

        // When SaveMetaData.FromDirectory yields null, the directory is skipped without logging an
        // error.
        if (metaFile == null)
            return null;

        try
        {
            var save = new UncompressedSave(metaFile, info);

            GameSaves.Register(save);

            return save;
        }
        catch (Exception ex)
        {
            DefaultCategory.Log.Error($"Error while loading {directoryPath}:");
            DefaultCategory.Log.Error(ex);
        }

        return null;
    }
}
