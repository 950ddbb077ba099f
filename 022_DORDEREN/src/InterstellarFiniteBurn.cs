using System.Numerics;
using System.Runtime.CompilerServices;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

public interface IFiniteBurnGoal
{
    /// <summary>
    /// The remaining miss at the burn's <paramref name="cutoff"/>.
    /// </summary>
    double3 Miss(IParentBody parent, UniverseTime cutoff, double3 positionCci, double3 velocityCci);
}

/// <summary>
/// Why a finite burn stopped.
/// </summary>
public enum FiniteBurnEnd : byte
{
    DeltaV,

    /// <summary>
    /// The commanded duration was reached.
    /// </summary>
    Time,
    Propellant,
    SoiChange,

    Speed,
}

[InlineArray(FiniteBurnSamples.LENGTH)]
public struct FiniteBurnSamples
{
    public const int INTERVALS = 32;
    /// <summary>
    /// 32 intervals need 33 samples, one at each end.
    /// </summary>
    public const int LENGTH = INTERVALS + 1;
    private FiniteBurnSample _first;
}

[InlineArray(FiniteBurnStagings.MAX)]
public struct FiniteBurnStagings
{
    /// <summary>
    /// Eight doubles are held inline, 64 bytes in all. An index past 7 throws.
    /// </summary>
    public const int MAX = 8;

    private double _first;
}
