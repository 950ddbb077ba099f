using System.Diagnostics.CodeAnalysis;

namespace Ellatix.FmodApi;

/// <summary>
/// This only silences an IDE inspection and has no effect on the compiled type.
/// </summary>
[SuppressMessage("ReSharper", "Unity.RedundantAttributeOnTarget")]
public readonly struct FmodSystem : INullable
{
    /// <summary>
    /// The single pointer-sized field gives the struct the size and layout of a native handle.
    /// </summary>
    private readonly nint impl;

    public FmodSystem(nint impl)
    {
        this.impl = impl;
    }

    /// <summary>
    /// default(FmodSystem) also holds 0 and reports null. Any nonzero value counts as non-null,
    /// even after the native object is gone.
    /// </summary>
    public bool IsNull() => impl == 0;
}

/// <summary>
/// FMOD.Sound object handle.
/// </summary>
/// <remarks>
/// A 'sound' or 'stream' is created by loading or opening a file. A sound can also be created as a user created
/// sound. Depending on the creation mode, this will generally determine if the sound will be 2D, 3D, streamed,
/// static, looping or non-looping.
/// </remarks>
public readonly struct Sound : INullable
{
    private readonly nint impl;

    public Sound(nint impl)
    {
        this.impl = impl;
    }

    /// <summary>
    /// Same null rule as FmodSystem, including for default(Sound).
    /// </summary>
    public bool IsNull() => impl == 0;
}

/// <summary>
/// Base class for functionality that is shared between <see cref="Channel"/> and <see cref="ChannelGroup"/>.
/// </summary>
public readonly struct ChannelControl : INullable
{
    private readonly nint impl;

    public ChannelControl(nint impl)
    {
        this.impl = impl;
    }

    public bool IsNull() => impl == 0;
}

/// <summary>
/// FMOD.Channel API. <see cref="ChannelControl"/> API is also available from this handle.
/// </summary>
public readonly struct Channel : INullable
{
    private readonly nint impl;

    public Channel(nint impl)
    {
        this.impl = impl;
    }

    public bool IsNull() => impl == 0;
}

/// <summary>
/// FMOD.ChannelGroup API. <see cref="ChannelControl"/> API is also available from this class.
/// </summary>
/// <remarks>
/// <see cref="ChannelGroup"/> allows affecting a subset of <see cref="Channel"/>.
/// <para>
/// For example the ability to pitch two sounds together even if they are on different channels. Other features
/// include Volume scales, a DSP unit network for filtering and reverb, and mute and pause.
/// </para>
/// </remarks>
/// <example>
/// A stack method of a grow down hierarchy where subgroups feed their DSP effects into the parent group, and then finally
/// into the master channel group (which represents the final mix out) is common. This is useful especially in
/// games, where for example an 'outdoor' channel group could have an 'outdoor reverb' DSP unit for echo, linked
/// to a parent 'interior' group with an 'interior reverb' DSP, then finally linked to a master DSP on the master
/// channel group.
/// </example>
public readonly struct ChannelGroup : INullable
{
    private readonly nint impl;

    public ChannelGroup(nint impl)
    {
        this.impl = impl;
    }

    /// <summary>
    /// Same null rule as FmodSystem. A copied handle reports the same state as its source.
    /// </summary>
    public bool IsNull() => impl == 0;
}
