using Ellatix.ImGuiApi;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// A single saved hud layout on disk. Thin container: the gauge tree itself is the
/// <see cref="SerializedLayout"/> produced by <see cref="SerializedLayout.CaptureCurrent"/>.
/// </summary>
public class LayoutSave : IListable, IKeyed
{
    /// <summary>
    /// Directory name must be unique
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// Derived from Id, so layouts with the same directory name share a hash.
    /// </summary>
    public KeyHash Hash { get; }

    public int LookupIndex { get; set; }

    /// <summary>
    /// Path to the directory
    /// </summary>
    public readonly DirectoryInfo Directory;

    public readonly HudLayoutMetaData MetaData;

    public SerializedLayout LayoutData;


    /// <summary>
    /// Total size in bytes of the layout directory..
    /// </summary>
    public long Size { get; private set; }

    /// <summary>
    /// Version parsed from the metadata.
    /// </summary>
    public VersionInfo Version { get; private set; }

    public DateTime LastUpdate { get; private set; }
    public bool IsDefault => MetaData.IsDefault;

    public InputAction HudKey()
    {
        // An empty or unrecognised stored name yields None rather than throwing.
        if (Enum.TryParse(MetaData.HudKey, out InputAction action))
        {
            return action;
        }
        else return InputAction.None;
    }

    public string SizeStr { get; private set; } = string.Empty;
    public string LastUpdateStr { get; private set; } = string.Empty;

    private readonly string _contextTitle;

    /// <summary>
    /// currently loaded layout
    /// </summary>
    /// <param name="name"></param>
    private LayoutSave(string name)
    {
        Id = name;
        Hash = KeyHash.Make(Id);
        _contextTitle = $"####LayoutContext{Id}";
        Directory = new DirectoryInfo(Path.Combine(LayoutSaves.SaveFolderPath, Id));
        MetaData = new HudLayoutMetaData(Id, Directory.FullName);
        LayoutData = SerializedLayout.CaptureCurrent();
    }

    /// <summary>
    /// Inits a new layout from <see cref="HudLayoutMetaData"/>
    /// </summary>
    /// <param name="metaData"></param>
    /// <param name="directory"></param>
    private LayoutSave(HudLayoutMetaData metaData, DirectoryInfo directory)
    {
        Id = metaData.Name;
        Hash = KeyHash.Make(Id);
        _contextTitle = $"####LayoutContext{Id}";
        Directory = directory;
        MetaData = metaData;
        LayoutData = SerializedLayout.LoadFrom(directory);
        CacheStrings();
    }

    /// <summary>
    /// caching to be displayed in table
    /// </summary>
    private void CacheStrings()
    {
        // Counts every file in subfolders too, so Size is the whole directory's byte total.
        long total = 0;
        foreach (var file in Directory.EnumerateFiles("*", SearchOption.AllDirectories))
            total += file.Length;

        Size = total;
        SizeStr = ByteReference.AllocateNearestString(total, 128);

        LastUpdate = MetaData.Updated;
        LastUpdateStr = MetaData.Updated.ToString("yyyy-MM-dd HH:mm:ss");

        Version = VersionInfo.Parse(MetaData.Version);
    }

    // Called when the data of the LayoutSave has been changed
    public void Write()
    {
        if (Directory.Exists)
            Directory.Delete(recursive: true);

        Directory.Create();
        // Write the metadata file
        MetaData.Write();
        // Write the serialized hud layout
        LayoutData.WriteTo(Directory);
        CacheStrings();
        LayoutSaves.Register(this);
    }

    /// <summary>
    /// Deletes the layout
    /// </summary>
    public void Delete()
    {
        // Refuses to delete the saves root itself, which would remove every layout at once.
        if (Directory.Exists &&
            !string.IsNullOrEmpty(Directory.Name) &&
            Directory.FullName != LayoutSaves.SaveFolderPath)
        {
            // Clearing attributes keeps read-only files from making the recursive delete fail.
            foreach (var file in Directory.EnumerateFiles("*", SearchOption.AllDirectories))
                file.Attributes = FileAttributes.Normal;

            Directory.Attributes = FileAttributes.Normal;
            Directory.Delete(recursive: true);
        }

        // Refreshes even when nothing was deleted.
        LayoutSaves.Refresh();
    }

    /// <summary>
    /// Recaptures the hud currently on screen into this layout and writes it, making the on-disk
    /// file equal the live hud state.
    /// </summary>
    public void Overwrite()
    {
        LayoutData = SerializedLayout.CaptureCurrent();
        Write();
        LayoutSaves.Refresh();

        LayoutSaves.SetSelected(Id);
        // Re-capturing the current hud inherently matches it to disk again.
        GaugeCanvas.ClearAllDirty();
    }
    public void Apply()
    {
        // Reapplying the selected, unmodified layout would change nothing, so it returns early.
        if (ReferenceEquals(LayoutSaves.Selected, this) && !LayoutSaves.IsCurrentModified())
            return;
        LayoutData.Apply();
        LayoutSaves.SetSelected(this);
    }
    
    /// <summary>
    /// Sets the default value to whatever state input is
    /// </summary>
    /// <param name="value"></param>
    public void SetDefaultFlag(bool value)
    {
        // Writes only metadata; layout files and other layouts' flags are untouched.
        MetaData.IsDefault = value;
        MetaData.Write();
    }

    /// <summary>
    /// Assigns DORDEREN's SC1-SC10 HUD hotkey to this layout and persists it in the metadata.
    /// </summary>
    /// <param name="slot"></param>
    public void SetHudKey(InputAction slot)
    {
        // Stored as a name string and parsed back by HudKey().
        MetaData.HudKey = LayoutSaves.HudSlotName(slot);
        MetaData.Write();
    }

    public static LayoutSave Make(string name)
    {
        // Written before Refresh so the new directory is found. Hotkey and selection are then
        // resolved by name.
        var layout = new LayoutSave(name);
        layout.Write();
        LayoutSaves.Refresh();
        LayoutSaves.AssignNextFreeHudKey(name);
        LayoutSaves.SetSelected(name);
        GaugeCanvas.ClearAllDirty();
        return layout;
    }

    public static LayoutSave FromDirectory(string directoryPath)
    {
        var dir = new DirectoryInfo(directoryPath);
        // Returns null for a missing directory or missing metadata; callers must check.
        if (!dir.Exists) return null;

        var meta = HudLayoutMetaData.FromDirectory(dir);
        if (meta == null) return null;

        try
        {
            // Registration happens only after a successful load, so a broken layout is logged and
            // never listed.
            var layout = new LayoutSave(meta, dir);

            LayoutSaves.Register(layout);
            return layout;
        }
        catch (Exception ex)
        {
            Log.Error($"Error while loading layout {directoryPath}:");
            Log.Error(ex);
            return null;
        }
    }

    public void ToConsole()
    {
        Log.Debug($"LayoutSave\t{Id}");
    }

    public TableString.Row ToRow()
    {
        return TableString.Row.Create(["LayoutSave", Id]);
    }

    /// <summary>
    /// One row of the layouts table: the name (a double click applies the layout, a right click
    /// opens its menu), the default flag, the HUD hotkey, the version, size and last update.
    /// Overwrite and delete ask first.
    /// </summary>
    public void DrawInTable()
    {
        ImGui.TableNextRow();
        ImGui.TableNextColumn();
        ImGui.Selectable(Id, ReferenceEquals(LayoutSaves.Selected, this));
        if (ImGui.IsItemHovered() && ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left))
            Apply();

        if (ImGui.BeginPopupContextItem(_contextTitle))
        {
            if (ImGui.MenuItem("Apply"u8))
                Apply();
            if (ImGui.MenuItem("Overwrite"u8))
                ConfirmActionPopup.Create(Overwrite, "OVERWRITE LAYOUT", $"Overwrite '{Id}' with the current HUD?");
            if (ImGui.MenuItem("Delete"u8))
                ConfirmActionPopup.Create(Delete, "DELETE LAYOUT", $"Delete '{Id}'?");
            ImGui.EndPopup();
        }

        ImGui.TableNextColumn();
        DrawDefaultCheckbox();
        ImGui.TableNextColumn();
        DrawHotkeyCombo();
        ImGui.TableNextColumn();
        ImGui.Text(Version.VersionString);
        ImGui.TableNextColumn();
        ImGui.Text(SizeStr);
        ImGui.TableNextColumn();
        ImGui.Text(LastUpdateStr);
    }

    /// <summary>
    /// Draws a "default hud" checkbox which will ensure that the layout with this state is taken as default
    /// </summary>
    private void DrawDefaultCheckbox()
    {
        // 128 chars must hold the prefix plus Id. "###" hides the label and keeps each row's ID
        // unique per layout.
        Span<char> idSpan = stackalloc char[128];
        var idSb = new Core.SpanBuilder(idSpan);
        idSb.Append("###huddefault".AsSpan());
        idSb.Append(Id.AsSpan());

        bool value = IsDefault;
        if (ImGui.Checkbox(idSb, ref value))
        {
            if (value)
                LayoutSaves.SetDefault(this);
            else
                LayoutSaves.ClearDefault(this);
        }
    }

    /// <summary>
    /// Draws a dropdown for which hotkey the HUD layout will be set to
    /// </summary>
    private void DrawHotkeyCombo()
    {
        Span<char> idSpan = stackalloc char[128];
        var idSb = new Core.SpanBuilder(idSpan);
        idSb.Append("##hud".AsSpan());
        idSb.Append(Id.AsSpan());

        var current = HudKey();

        // -1 stretches the combo to the remaining column width.
        ImGui.SetNextItemWidth(-1f);
        if (ImGui.BeginCombo(idSb, HotkeyLabel(current)))
        {
            // None clears any assignment for this layout, so every HUD key can be freed back up.
            if (ImGui.Selectable(HotkeyLabel(InputAction.None), current == InputAction.None))
                LayoutSaves.AssignHudKey(this, InputAction.None);

            // Offers slots 0 to HudSlotCount-1 in order, after the None entry.
            for (int i = 0; i < LayoutSaves.HudSlotCount; i++)
            {
                var action = LayoutSaves.HudSlotAction(i);
                if (ImGui.Selectable(HotkeyLabel(action), current == action))
                    LayoutSaves.AssignHudKey(this, action);
            }

            ImGui.EndCombo();
        }
    }

    /// <summary>
    /// Thin human-readable label for the hud hotkey dropdown.
    /// </summary>
    private static string HotkeyLabel(InputAction action) =>
        action == InputAction.None ? "None" : Input.GetAssignmentString(action);
}
