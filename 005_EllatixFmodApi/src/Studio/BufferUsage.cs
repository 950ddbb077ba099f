using System.Runtime.InteropServices;

namespace Ellatix.FmodApi.Studio;

/// <summary>
/// Contains information about the Studio System's internal buffers.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 40)]
public struct BufferUsage
{
    /// <summary>
    /// BufferInfo is 20 bytes, so the second copy starts at 20, and 20 + 20 gives 40.
    /// </summary>
    [FieldOffset(0)]
    public BufferInfo StudioCommandQueue; /* Information on the command queue buffer. */
    [FieldOffset(20)]
    public BufferInfo StudioHandle;       /* Information on the handle buffer. */
}
