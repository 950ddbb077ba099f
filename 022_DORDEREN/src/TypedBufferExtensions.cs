using System;

namespace DORDEREN;

/// <summary>
/// The static lambda captures nothing, so no closure is allocated per call.
/// </summary>
public static class TypedBufferExtensions
{
    /// <summary> Sorts the buffer's events using the event type's CompareTo(). </summary>
    public static void Sort<T>(this ref InputEvents.TypedBuffer<T> buffer)
        where T : struct, InputEvents.IApplicable, IComparable<T>
        => buffer.Sort(static (a, b) => a.CompareTo(b));
}
