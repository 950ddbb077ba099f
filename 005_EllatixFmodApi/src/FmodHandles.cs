namespace Ellatix.FmodApi;

/// <summary>
/// Native object handles that the native side hands out through out parameters. Each holds one
/// pointer-sized value, so it passes to native calls as is.
/// </summary>
public readonly struct Dsp
{
    private readonly nint impl;
}

public readonly struct DspConnection
{
    private readonly nint impl;
}

public readonly struct SoundGroup
{
    private readonly nint impl;
}

public readonly struct Geometry
{
    private readonly nint impl;
}

public readonly struct Reverb3d
{
    private readonly nint impl;
}

public readonly struct SyncPoint
{
    private readonly nint impl;
}
