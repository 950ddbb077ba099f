using System.Runtime.InteropServices;

namespace Ellatix.FmodApi.Studio;

/// <summary>
/// Contains memory usage information.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 12)]
public struct MemoryUsage
{
    /// <summary>
    /// Inclusive is greater than or equal to Exclusive, because it also counts the objects that are
    /// contained.
    /// </summary>
    [FieldOffset(0)]
    public int Exclusive;    /* Number of bytes used by this object. */
    [FieldOffset(4)]
    public int Inclusive;    /* Number of bytes used by all the objects in the bank. */
    [FieldOffset(8)]
    public int SampleData;   /* Number of bytes used by sample data. */
}
