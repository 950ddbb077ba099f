using Ellatix.ImGuiApi;

namespace DORDEREN;

/// <summary>
/// Name is 0 and is the default sort.
/// </summary>
public enum SortMode
{
    Name,
    Date,
    Size,
    Version
}

/// <summary>The sorting of the saves windows' tables, whose Version, Size and Updated columns stand side by side.</summary>
public static class SaveTableSort
{
    /// <summary>
    /// Only the first spec is read, and only when the table reports a change: the column at
    /// <paramref name="versionColumn"/> sorts by version, the next two by size and date, any other
    /// by name.
    /// </summary>
    public static unsafe void Apply(int versionColumn, Action<SortMode, bool> sort)
    {
        var specs = ImGui.TableGetSortSpecs();
        if (!specs.IsNotNull() || !specs.Ptr->SpecsDirty || specs.Ptr->SpecsCount <= 0)
            return;

        var spec = specs.Ptr->Specs.Value;
        var mode = (spec.ColumnIndex - versionColumn) switch
        {
            0 => SortMode.Version,
            1 => SortMode.Size,
            2 => SortMode.Date,
            _ => SortMode.Name,
        };
        sort(mode, spec.SortDirection == ImGuiSortDirection.Ascending);
        specs.Ptr->SpecsDirty = false;
    }
}
