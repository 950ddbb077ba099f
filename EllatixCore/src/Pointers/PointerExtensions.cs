using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Ellatix.Pointers.Extensions;

public static unsafe class PointerExtensions
{
    /// <summary>
    /// The address of the span's first element. It is not pinned: use it on native memory or
    /// memory that cannot move (stack, pinned or static data).
    /// </summary>
    public static T* AsPointer<T>(this Span<T> span) => (T*)Unsafe.AsPointer(ref MemoryMarshal.GetReference(span));

    /// <inheritdoc cref="AsPointer{T}(Span{T})"/>
    public static T* AsPointer<T>(this ReadOnlySpan<T> span) => (T*)Unsafe.AsPointer(ref MemoryMarshal.GetReference(span));
}
