using System.Runtime.InteropServices;

namespace Ellatix.ImGuiApi.Internal;

/// <summary>
/// The whole entry is packed into 4 bytes to match the native size, so do not widen the struct.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 4)]
public struct ImFontAtlasRectEntry
{
    /// <summary>
    /// TargetIndex (signed 20 bits), Generation (signed 10 bits) and IsUsed (1 bit) are bitfields
    /// of the same word at offset 0.
    /// </summary>
    [FieldOffset(0)]
    private uint _bits;
    public int TargetIndex
    {
        get => (int)(_bits << 12) >> 12;
        set => _bits = (_bits & ~0xFFFFFu) | ((uint)value & 0xFFFFFu);
    }
    public int Generation
    {
        get => (int)(_bits << 2) >> 22;
        set => _bits = (_bits & ~(0x3FFu << 20)) | (((uint)value & 0x3FFu) << 20);
    }
    public uint IsUsed
    {
        get => (_bits >> 30) & 1u;
        set => _bits = (_bits & ~(1u << 30)) | ((value & 1u) << 30);
    }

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
