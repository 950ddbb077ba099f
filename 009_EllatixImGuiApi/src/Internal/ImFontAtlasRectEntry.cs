using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi.Internal;

/// <summary>
/// The whole entry is packed into 4 bytes to match the native size, so do not widen the struct.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 4)]
public struct ImFontAtlasRectEntry
{
    [FieldOffset(0)]
    public int TargetIndex;
    [FieldOffset(2)]
    public int Generation;
    [FieldOffset(3)]
    public uint IsUsed;

    /// <summary>
    /// A zeroed entry has IsUsed equal to 0.
    /// </summary>
    public ImFontAtlasRectEntry()
    {
        TargetIndex = 0;
        Generation = 0;
        IsUsed = 0u;
    }
}
