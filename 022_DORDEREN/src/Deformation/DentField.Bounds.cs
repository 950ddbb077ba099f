using System;
using Ellatix.Numerics;

namespace DORDEREN.Deformation;

public static partial class DentField
{
    /// <summary>
    /// An upper bound on the slope of the summed dent field: at any point only dents that overlap
    /// one another add up, so the bound is the largest of each dent's own slope plus the slopes
    /// of the dents overlapping it.
    /// </summary>
    public static float LipschitzBound(ReadOnlySpan<Dent> dents, in DentFieldParams prm)
    {
        var bound = 0f;
        for (var i = 0; i < dents.Length; i++)
        {
            var sum = DentSlope(in dents[i], in prm);
            for (var j = 0; j < dents.Length; j++)
            {
                if (j != i && Overlap(in dents[i], in dents[j]))
                    sum += DentSlope(in dents[j], in prm);
            }

            bound = MathF.Max(bound, sum);
        }

        return bound;
    }

    /// <summary>
    /// The worst ratio of chord error to allowed gap over the dents that guard one: each guarded
    /// dent's own chord error plus that of the dents overlapping it, over its gap. Zero when no
    /// dent is guarded.
    /// </summary>
    public static float ChordErrorRatio(ReadOnlySpan<Dent> dents, ReadOnlySpan<DentLimits> limits, in DentFieldParams prm)
    {
        var ratio = 0f;
        for (var i = 0; i < dents.Length; i++)
        {
            var own = LimitsOf(limits, i, in prm);
            if (!own.Guards)
                continue;

            var sum = DentChordError(in dents[i], in own, in prm);
            for (var j = 0; j < dents.Length; j++)
            {
                if (j == i || !Overlap(in dents[i], in dents[j]))
                    continue;
                var other = LimitsOf(limits, j, in prm);
                sum += DentChordError(in dents[j], in other, in prm);
            }

            ratio = MathF.Max(ratio, sum / own.Gap);
        }

        return ratio;
    }

    /// <summary>
    /// The deepest depth, up to the candidate's own, at which the candidate can take
    /// <paramref name="slot"/> (an index it replaces, or -1 to be appended) without pushing the
    /// field past its slope bound (MaxSlope over the depth scale) or any guarded dent past its
    /// gap. Both bounds grow linearly with the candidate's depth, so each constraint the candidate
    /// enters gives a depth limit directly; constraints it does not enter are left as they are.
    /// Zero when no depth fits.
    /// </summary>
    private static float FitDepth(ReadOnlySpan<Dent> dents, ReadOnlySpan<DentLimits> limits, in Dent candidate,
        in DentLimits candidateLimits, in DentFieldParams prm, int slot)
    {
        var unit = MathF.Max(prm.DepthScale, 0f);
        if (unit <= 0f)
            return MathF.Max(candidate.Depth, 0f);

        var count = slot < 0 ? dents.Length + 1 : dents.Length;
        var candidateIndex = slot < 0 ? dents.Length : slot;
        var slopeLimit = prm.MaxSlope / unit;
        var chordLimit = 1f / unit;
        var slopePerDepth = SlopePerDepth(candidate.Radius, in prm);
        var chordPerDepth = ChordErrorPerDepth(candidate.Radius, candidateLimits.ChordFactor, in prm);

        var depth = MathF.Max(candidate.Depth, 0f);
        for (var k = 0; k < count; k++)
        {
            var dentK = k == candidateIndex ? candidate : dents[k];
            var limitsK = k == candidateIndex ? candidateLimits : LimitsOf(limits, k, in prm);
            var involvesCandidate = k == candidateIndex || Overlap(in dentK, in candidate);
            if (!involvesCandidate)
                continue;

            // What the other dents already contribute to this dent's sums.
            var otherSlope = 0f;
            var otherChord = 0f;
            for (var j = 0; j < count; j++)
            {
                if (j == candidateIndex)
                    continue;
                var dentJ = dents[j];
                if (j != k && !Overlap(in dentK, in dentJ))
                    continue;
                otherSlope += DentSlope(in dentJ, in prm);
                otherChord += DentChordError(in dentJ, LimitsOf(limits, j, in prm), in prm);
            }

            if (slopePerDepth > 0f)
                depth = MathF.Min(depth, (slopeLimit - otherSlope) / slopePerDepth);

            if (limitsK.Guards && chordPerDepth > 0f)
                depth = MathF.Min(depth, (chordLimit * limitsK.Gap - otherChord) / chordPerDepth);
        }

        return MathF.Max(depth, 0f);
    }
}
