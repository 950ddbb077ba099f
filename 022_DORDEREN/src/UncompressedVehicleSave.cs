/*
 * Stores a saved vehicle as a directory, named by its Id under the vehicle saves folder, with a
 * metadata file and the vehicle's part data. FromDirectory reads one and registers it in either
 * the default or the normal vehicle list. Make and FromRootPart write new ones, the latter from an
 * editor part tree. Load without arguments launches the vehicle onto a celestial. Load with a
 * viewport rebuilds the part tree, which DrawInTable hands back to its caller.
 */
using Ellatix.Logging;
using Ellatix.ImGuiApi;
using System;
using System.IO;

namespace DORDEREN;

public class UncompressedVehicleSave : VehicleSave
{
    public readonly DirectoryInfo Directory;
    public readonly SaveMetaData MetaData;

    /// <summary>
    /// A save that is not yet on disk; Write creates its directory.
    /// </summary>
    private UncompressedVehicleSave(string name) : base(name)
    {
        Directory = new DirectoryInfo(Path.Combine(VehicleSaves.SaveFolderPath, Id));
        MetaData = new SaveMetaData(this);
    }

    /// <summary>
    /// Reads the vehicle data at once; unlike the game save loader, FromDirectory does not catch
    /// exceptions thrown here.
    /// </summary>
    private UncompressedVehicleSave(SaveMetaData metaFile, DirectoryInfo directoryInfo) : base(metaFile.Name)
    {
        Directory = directoryInfo;
        MetaData = metaFile;
        VehicleSaveData = VehicleSaveData.LoadFrom(this);

        CacheStrings();
    }

    private void CacheStrings()
    {
        // Size is the total length of all files in every subfolder, so the directory must already
        // exist.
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

    /// <summary>
    /// Launches the saved vehicle on the celestial the camera follows, or the followed vehicle's
    /// parent: at the launch menu's starting location when the body has it, else at its first
    /// landmark.
    /// </summary>
    public override void Load()
    {
        // A followed vehicle yields its parent only when that parent is a Celestial; any other
        // target leaves nothing to launch on.
        var celestial = Program.GetCamera().Following switch
        {
            Vehicle vehicle => vehicle.Parent as Celestial,
            Celestial followed => followed,
            _ => null,
        };
        if (celestial == null || VehicleSaveData.RootPartInstance == null)
            return;

        LandmarkReference site = null;
        // Non-landmark locations are skipped. The first landmark is kept as a fallback, and a
        // landmark matching the launch menu's starting location replaces it and ends the search.
        // With landmarks A, B and C where B matches, B is used; with only A and C, A is used.
        foreach (var location in celestial.BodyTemplate.Locations)
        {
            if (location is not LandmarkReference landmark)
                continue;
            site ??= landmark;
            if (landmark.Id == VehicleLaunchMenu.StartingLocation)
            {
                site = landmark;
                break;
            }
        }

        if (site == null)
        {
            DefaultCategory.Log.Error($"cannot launch '{Id}': '{celestial.Id}' has no launch site");
            return;
        }

        // The landmark Id serves as both the situation Id and its location.
        VehicleLaunchMenu.Launch(VehicleSaveData, Id, new SituationTemplate
        {
            Id = site.Id,
            CelestialId = celestial.BodyTemplate.Id,
            LocationId = site.Id,
        });
    }

    public override PartTree Load(Viewport viewport) 
    {
        PartTree tree = null;

        DefaultCategory.Log.Info($"started loading vehicle '{Id}'");
        // Without a root part no tree is built, null is returned and the log shows a part count of
        // 0.
        if (VehicleSaveData.RootPartInstance != null)
            tree = PartTree.Deserialize(new PartTreeData { Root = VehicleSaveData.RootPartInstance, SequenceEnvironments = VehicleSaveData.SequenceEnvironments, FuelLinks = VehicleSaveData.FuelLinks });
        DefaultCategory.Log.Info($"finished loading vehicle '{Id}' part count {tree?.Count ?? 0}");
        return tree;
    }

    /// <summary>
    /// One row of the vehicle saves table: the name (a double click loads the vehicle, a right
    /// click opens its menu), the version, size and last update. Returns the tree loaded this
    /// frame, or null. Overwriting stores the editor's focused vehicle and asks first, as does
    /// deleting.
    /// </summary>
    public override PartTree DrawInTable(Viewport viewport)
    {
        // Stays null unless a load was triggered in this frame's row.
        PartTree loaded = null;
        ImGui.TableNextRow();
        ImGui.TableNextColumn();
        ImGui.Selectable(Id);
        if (ImGui.IsItemHovered() && ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left))
            loaded = Load(viewport);

        if (ImGui.BeginPopupContextItem(_contextTitle))
        {
            if (ImGui.MenuItem("Load"u8))
                loaded = Load(viewport);
            // The Overwrite item appears only while an editor has parts. The tree is captured
            // here, so confirming later stores that same tree object.
            if (Program.Editor?.EditingSpace.Parts is { } focused && ImGui.MenuItem("Overwrite"u8))
                ConfirmActionPopup.Create(() => OverwriteWithTree(focused), "OVERWRITE VEHICLE", $"Are you sure you want to overwrite vehicle '{Id}'?");
            if (ImGui.MenuItem("Delete"u8))
                ConfirmActionPopup.Create(Delete, "DELETE VEHICLE", $"Are you sure you want to delete vehicle '{Id}'?");
            ImGui.EndPopup();
        }

        ImGui.TableNextColumn();
        ImGui.Text(Version.VersionString);
        ImGui.TableNextColumn();
        ImGui.Text(SizeStr);
        ImGui.TableNextColumn();
        ImGui.Text(LastUpdateStr);
        return loaded;
    }

    /// <summary>
    /// The row without a viewport to load into; loading reads no viewport.
    /// </summary>
    public override void DrawInTable() => DrawInTable(null!);

    public override void Delete()
    {
        // Only an existing, named directory other than the vehicle saves root is removed.
        // Attributes are cleared first so read-only files do not stop the delete, and the list
        // refreshes in every case.
        if (Directory.Exists && !string.IsNullOrEmpty(Directory.Name) && Directory.FullName != VehicleSaves.SaveFolderPath)
        {
            foreach (var fileInfo in Directory.EnumerateFiles("*", SearchOption.AllDirectories))
                fileInfo.Attributes = FileAttributes.Normal;

            Directory.Attributes = FileAttributes.Normal;
            Directory.Delete(true);
        }

        VehicleSaves.Refresh();
    }

    public override void Overwrite()
    {
        Delete();
        Make(Id);
    }

    /// <summary>
    /// Replaces the stored vehicle with the given tree under the same Id.
    /// </summary>
    private void OverwriteWithTree(PartTree tree)
    {
        Delete();
        FromRootPart(tree, Id);
    }

    public override void Write()
    {
        // The old directory is removed first so that no stale part files remain.
        if (Directory.Exists)
            Directory.Delete(true);
        Directory.Create();
        MetaData.Write();
        VehicleSaveData.WriteTo(Directory);
        
        CacheStrings();
        VehicleSaves.Register(this);
    }

    /// <summary>
    /// Write already registers the save; unlike the game save's Make, no refresh follows.
    /// </summary>
    public static UncompressedVehicleSave Make(string name)
    {
        var save = new UncompressedVehicleSave(name);
        save.Populate();
        save.Write();
        save.CacheStrings();
        return save;
    }

    public override void ToConsole() => DefaultCategory.Log.Debug($"{nameof(UncompressedVehicleSave)}\t{Id}\t{string.Join(",", MetaData.Systems)}");

    public override TableString.Row ToRow() => TableString.Row.Create(["UncompressedVehicleSave", Id]);

    public static UncompressedVehicleSave FromDirectory(string directoryPath, bool defaultVehicle = false)
    {
        var info = new DirectoryInfo(directoryPath);

        if (!info.Exists)
            throw new NullReferenceException($"directory '{directoryPath}' does not exist");

        var metaFile = SaveMetaData.FromDirectory(info);

        if (metaFile == null)
            return null;

        var save = new UncompressedVehicleSave(metaFile, info);

        // Default vehicles go to their own registry instead of the normal vehicle list.
        if (defaultVehicle)
            DefaultVehicleSaves.Register(save);
        else
            VehicleSaves.Register(save);

        return save;

    }

    public static UncompressedVehicleSave FromRootPart(PartTree tree, string name)
    {
        // The tree is set before Populate and is marked as saved only after the files are written,
        // so a write that throws leaves it flagged as unsaved.
        var save = new UncompressedVehicleSave(name)
        {
            PartTree = tree
        };

        save.Populate();
        save.Write();
        save.CacheStrings();
        tree.HasUnsavedChanges = false;
        return save;
    }

    private void ConfirmOverwriteWithTree(PartTree selectedTree) => ConfirmActionPopup.Create(() => OverwriteWithTree(selectedTree), "OVERWRITE", $"Are you sure you want to overwrite saved vehicle'{Id}'?");
}
