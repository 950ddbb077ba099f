/*
 * Wraps each Studio object handle in a readonly struct that holds one native pointer value. IsNull
 * returns true only when that value is zero. Sequential layout with a single nint field gives
 * every wrapper the size of one pointer, so it can be passed by value into native calls.
 */
using System.Runtime.InteropServices;

namespace Ellatix.FmodApi.Studio;

[StructLayout(LayoutKind.Sequential)]
public readonly struct FmodStudioSystem(nint impl) : INullable
{
    private readonly nint handle = impl;

    /// <inheritdoc />
    public bool IsNull()
    {
        // Zero is the only value treated as null. A non-zero handle that no longer refers to a
        // live native object still reports false here.
        return handle == 0;
    }
}

[StructLayout(LayoutKind.Sequential)]
public readonly struct EventDescription(nint impl) : INullable
{
    private readonly nint handle = impl;

    /// <inheritdoc />
    public bool IsNull()
    {
        return handle == 0;
    }
}

[StructLayout(LayoutKind.Sequential)]
public readonly struct EventInstance(nint impl) : INullable
{
    private readonly nint handle = impl;

    /// <inheritdoc />
    public bool IsNull()
    {
        return handle == 0;
    }
}

[StructLayout(LayoutKind.Sequential)]
public readonly struct Bus(nint impl) : INullable
{
    private readonly nint handle = impl;

    /// <inheritdoc />
    public bool IsNull()
    {
        return handle == 0;
    }
}

[StructLayout(LayoutKind.Sequential)]
public readonly struct Vca(nint impl) : INullable
{
    private readonly nint handle = impl;

    /// <inheritdoc />
    public bool IsNull()
    {
        return handle == 0;
    }
}

[StructLayout(LayoutKind.Sequential)]
public readonly struct Bank(nint impl) : INullable
{
    private readonly nint handle = impl;

    /// <inheritdoc />
    public bool IsNull()
    {
        return handle == 0;
    }
}

[StructLayout(LayoutKind.Sequential)]
public readonly struct CommandReplay(nint impl) : INullable
{
    private readonly nint handle = impl;

    /// <inheritdoc />
    public bool IsNull()
    {
        return handle == 0;
    }
}
