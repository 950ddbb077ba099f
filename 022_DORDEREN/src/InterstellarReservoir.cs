using System;
using Ellatix.GlfwApi;
using Ellatix.Numerics;
using RenderCore;
using RenderCore.Input;

namespace DORDEREN;

public interface IControlSource
{
    /// <summary>
    /// The modifier whose state this source is usable in.
    /// </summary>
    GlfwModifier SelfModifier { get; }

    /// <summary>
    /// True if the given key event should trigger this source.
    /// </summary>
    bool Accepts(in GlfwKeyEvent keyEvent);
}

public enum ControlFrame : byte
{
    Helm,
    Tnm,
}

public enum ChuteClipKind : byte
{
    Reefing,

    LineStretch,
}

/// <summary>
/// Which cloud pass is rendered.
/// </summary>
public enum CloudType : byte
{
    SouthThenNorth,

    NorthThenSouth,

    South,
    North,
}

public enum CrewDisposition
{
    EndMission,

    Kill,

    Boarded,
}

/// <summary>
/// All must list every flag. With nine flags it is 0x1FF, or 511. A new flag left out of All is
/// skipped by anything that uses All.
/// </summary>
[Flags]
public enum DerivedData : int
{
    None = 0,
    SubstanceStores = 1 << 0,
    StaticMass = 1 << 1,
    SolidMotorStacks = 1 << 2,
    RocketControls = 1 << 3,
    NozzlePlumeFx = 1 << 4,
    ResourceGroups = 1 << 5,
    Sequences = 1 << 6,
    AttachedInternals = 1 << 7,
    EvaSeats = 1 << 8,
    All = SubstanceStores | StaticMass | SolidMotorStacks | RocketControls |
          NozzlePlumeFx | ResourceGroups | Sequences | AttachedInternals | EvaSeats,
}

public struct ClusterMergeState
{
    public BubbleMergePredicate.BubbleState State;

    public Orbit RailsOrbit;
}

/// <summary>
/// Values for the composite output type.
/// </summary>
public enum CompositeOutput : uint
{
    /// <summary>
    /// Explicit values keep the numbers fixed if the members are reordered.
    /// </summary>
    Sdr = 0,
    HdrLinear = 1,
    HdrEncoded = 2,
}
