using System.Runtime.InteropServices;

namespace Ellatix.FmodApi.Studio;

/// <summary>
/// Contains information on a command buffer.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 20)]
public struct BufferInfo
{
    /// <summary>
    /// Five 4-byte fields give a packed size of 20, with no padding.
    /// </summary>
    [FieldOffset(0)]
    public int CurrentUsage;  /* Current number of bytes used in the buffer. */
    [FieldOffset(4)]
    public int PeakUsage;     /* Peak number of bytes used in the buffer. */
    [FieldOffset(8)]
    public int Capacity;      /* Capacity of the buffer. */
    [FieldOffset(12)]
    public int StallCount;    /* Number of times the buffer stalled for the CPU to process commands. */
    /// <summary>
    /// StallTime is a float, unlike the integer counters around it.
    /// </summary>
    [FieldOffset(16)]
    public float StallTime;    /* Amount of time the buffer stalled for the CPU to process commands. */
}
