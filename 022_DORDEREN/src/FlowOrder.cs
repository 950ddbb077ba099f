namespace DORDEREN;

/// <summary>
/// Precomputed evaluation order for a flow network, split into levels. Level slices can be walked in the
/// opposite order with no extra allocation, and can be narrowed to their same-stage entries.
/// </summary>
/// <typeparam name="TEntry">The network's link or junction type.</typeparam>
public readonly struct FlowOrder<TEntry>(TEntry[] entries, int[] levelStarts, int[] sameStageCounts, bool reversed, bool sameStageOnly)
{
    private readonly TEntry[] _entries = entries;
    private readonly int[] _levelStarts = levelStarts;
    private readonly int[] _sameStageCounts = sameStageCounts;
    public readonly bool Reversed = reversed;
    public readonly bool SameStageOnly = sameStageOnly;

    /// <summary>True once the level starts have been set.</summary>
    public bool IsValid => _levelStarts != null;

    /// <summary>Number of levels in the order, from <c>0</c> up to but not including this.</summary>
    public int LevelCount => _levelStarts is { } s ? s.Length - 1 : 0;

    /// <summary>The entries at one level; levels are taken from the end when reversed.</summary>
    public ReadOnlySpan<TEntry> this[int index]
    {
        // Returns an empty span when the entries or level starts are unset, so an unset order
        // walks as zero levels instead of throwing.
        get
        {
            if (_entries is not { } entries || _levelStarts is not { } starts)
                return default;
            // Reversed maps index 0 to the last level; with 4 levels, index 0 reads level 3 and
            // index 3 reads level 0.
            var offset = Reversed ? LevelCount - 1 - index : index;
            var start = starts[offset];
            // Same-stage entries sit at the front of each level, so narrowing keeps the start and
            // only shortens the length.
            var length = SameStageOnly ? _sameStageCounts[offset] : starts[offset + 1] - start;
            return entries.AsSpan(start, length);
        }
    }

    /// <summary>How far along the flow a level sits, in levels.</summary>
    public int Distance(int index) => Reversed ? LevelCount - 1 - index : index;
}
