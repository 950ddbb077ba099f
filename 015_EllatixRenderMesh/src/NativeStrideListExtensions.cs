/*
 * Helpers for NativeStrideList that keep byte data and typed views consistent with the list's
 * stride.
 */
using System;
using Ellatix.Collections;

namespace Ellatix.Render.Mesh;

public static class NativeStrideListExtensions
{
    /// <summary>
    /// The stride check runs first, so mismatched data is rejected before anything is appended. The
    /// bytes are then copied into an array and added.
    /// </summary>
    public static void AddData(this NativeStrideList list, NativeStrideSpan data)
    {
        ValidateSameStrides(data.Stride, list.Stride);

        list.AddRange(data.AsSpan<byte>().ToArray());
    }

    public static Span<T> ToSpan<T>(this NativeStrideList list) where T : unmanaged
    {
        // Example: a list with stride 12 read as float (4 bytes) throws here instead of returning
        // a misaligned view.
        if (list.Stride != ByteSize.Of<T>())
        {
            throw new Exception($"Invalid conversion: buffer stored with stride {list.Stride} but " +
                                $"converting to type with stride {ByteSize.Of<T>()}");
        }

        return list.AsSpan<T>();
    }

    public static void ValidateSameStrides(ByteSize first, ByteSize second)
    {
        if (first != second)
        {
            throw new ArgumentException("Strides not equal");
        }
    }
}
