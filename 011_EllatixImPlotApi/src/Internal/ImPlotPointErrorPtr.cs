/*
 * Thin readonly handle over an ImPlotPointError pointer; it neither allocates nor frees, and it
 * converts implicitly to and from the raw pointer.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Marshalling;
using System.Numerics;
using Ellatix.Numerics;
using Ellatix.Pointers;
using Ellatix.ImGuiApi;

namespace Ellatix.ImPlotApi.Internal;

public unsafe readonly partial struct ImPlotPointErrorPtr : INullable
{
    public ImPlotPointErrorPtr(ImPlotPointError* ptr)
    {
        Ptr = ptr;
    }
    
    public ImPlotPointError* Ptr { get; }
    /// <summary>
    /// A default instance also reports null, since Ptr then starts as null.
    /// </summary>
    public bool IsNull() => Ptr == null;

    public static implicit operator ImPlotPointErrorPtr(ImPlotPointError* ptr) => new (ptr);
    public static implicit operator ImPlotPointError*(ImPlotPointErrorPtr wrapper) => wrapper.Ptr;
}
