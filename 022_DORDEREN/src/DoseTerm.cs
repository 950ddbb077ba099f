using System;

namespace DORDEREN;

/// <summary>
/// One exponentially decaying contribution to a body's surface dose rate:
/// <c>rate = Amplitude * exp(-DecayRate * (seconds - StartSeconds))</c> for all
/// <c>seconds &gt;= StartSeconds</c>, and zero before. <see cref="DecayRate"/> is in inverse seconds.
/// </summary>
public readonly record struct DoseTerm(double StartSeconds, SievertsPerSecond Amplitude, double DecayRate)
{
    /// <summary>
    /// Instantaneous rate of this term alone at the given absolute simulation time.
    /// </summary>
    public SievertsPerSecond GetRate(double seconds)
    {
        // The negated comparison makes a NaN time yield the decayed rate rather than zero; at the
        // start time the rate equals the amplitude.
        return !(seconds < StartSeconds)
            ? Amplitude * Math.Exp(-DecayRate * (seconds - StartSeconds))
            : SievertsPerSecond.Zero;
    }
}
