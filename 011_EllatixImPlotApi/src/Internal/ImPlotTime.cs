/*
 * Explicit 16-byte pair of a long S at 0 and an int Us at 8, accessed through ImPlotTimePtr.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Marshalling;
using System.Numerics;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.ImGuiApi;

namespace Ellatix.ImPlotApi.Internal;

[StructLayout(LayoutKind.Explicit, Size = 16)]
public struct ImPlotTime
{
    [FieldOffset(0)]
    public long S;
    /// <summary>
    /// Us ends at 12, and bytes 12–15 pad the size to 16.
    /// </summary>
    [FieldOffset(8)]
    public int Us;

    /// <summary>
    /// Zeroing both fields makes new ImPlotTime() identical to default(ImPlotTime).
    /// </summary>
    public ImPlotTime()
    {
        S = 0L;
        Us = 0;
    }
}

public unsafe readonly partial struct ImPlotTimePtr : INullable
{
    public ImPlotTimePtr(ImPlotTime* ptr)
    {
        Ptr = ptr;
    }
    
    public ImPlotTime* Ptr { get; }
    public bool IsNull() => Ptr == null;

    public static implicit operator ImPlotTimePtr(ImPlotTime* ptr) => new (ptr);
    public static implicit operator ImPlotTime*(ImPlotTimePtr wrapper) => wrapper.Ptr;
}
