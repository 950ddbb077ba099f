using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Timing values for one trail render frame. The durations are floored at 1e-5 s so the divisions
/// below stay finite.
/// </summary>
public readonly struct PlumeTimingProfile
{
    public readonly double Now;
    public readonly float ExpansionTimeSeconds;
    public readonly float SegmentLifetimeSeconds;
    public readonly float GroupHandoffTimeSeconds;
    public readonly float GroupExpansionDurationSeconds;
    public readonly float IndividualHandoffEndTimeSeconds;
    public readonly float SimulationDeltaTime;

    /// <summary>
    /// Captures every timing value used by a trail render frame. The handoff fractions describe
    /// the group segment expanding briefly alone and the individual segment overlapping it.
    /// </summary>
    /// <param name="now">Current simulation time in seconds.</param>
    /// <param name="expansionTimeSeconds">Duration of the complete endpoint expansion.</param>
    /// <param name="segmentLifetimeSeconds">Duration of the visible segment lifetime.</param>
    /// <param name="groupHandoffExpansionFraction">Fraction of expansion over which the group segment leads.</param>
    /// <param name="groupHandoffOverlapFraction">Fraction of expansion added for group-to-individual overlap.</param>
    /// <param name="simulationDeltaTime">Simulation interval in seconds.</param>
    public PlumeTimingProfile(
        double now,
        float expansionTimeSeconds,
        float segmentLifetimeSeconds,
        float groupHandoffExpansionFraction,
        float groupHandoffOverlapFraction,
        float simulationDeltaTime)
    {
        Now = now;
        ExpansionTimeSeconds = Math.Max(expansionTimeSeconds, 1e-5f);
        SegmentLifetimeSeconds = Math.Max(segmentLifetimeSeconds, 1e-5f);
        // Example: expansion 2 s, group fraction 0.25, overlap 0.5: handoff 0.5 s, group expansion
        // 1.5 s, individual handoff end 0.75 s.
        GroupHandoffTimeSeconds = ExpansionTimeSeconds * groupHandoffExpansionFraction;
        GroupExpansionDurationSeconds = Math.Max(ExpansionTimeSeconds - GroupHandoffTimeSeconds, 1e-5f);
        IndividualHandoffEndTimeSeconds = GroupHandoffTimeSeconds * (1f + groupHandoffOverlapFraction);
        SimulationDeltaTime = Math.Max(simulationDeltaTime, 0f);
    }

    /// <summary>
    /// Evaluates one endpoint's expanded radius using its age and its group or individual expansion clock.
    /// </summary>
    /// <param name="ageSeconds">Endpoint age in seconds.</param>
    /// <param name="isGroupOwned">True for the leading group segment's real endpoint expansion clock.</param>
    /// <param name="initialRadius">Radius at zero expansion time.</param>
    /// <param name="expandedRadius">Radius after the expansion duration.</param>
    /// <returns>The interpolated endpoint radius in meters.</returns>
    public float EvaluateEndpointRadius(float ageSeconds, bool isGroupOwned, float initialRadius, float expandedRadius)
    {
        return MathEx.Lerp(initialRadius, expandedRadius, GetEndpointExpansionLerp(ageSeconds, isGroupOwned));
    }

    float GetEndpointExpansionLerp(float ageSeconds, bool isGroupOwned)
    {
        // The group clock starts at the handoff time, so both clocks reach full expansion at
        // ExpansionTimeSeconds. Example: group age 1.25 s gives (1.25 - 0.5) / 1.5 = 0.5.
        float handoffTimeSeconds = isGroupOwned ? GroupHandoffTimeSeconds : 0f;
        float expansionDuration = isGroupOwned ? GroupExpansionDurationSeconds : ExpansionTimeSeconds;
        return Math.Clamp((ageSeconds - handoffTimeSeconds) / expansionDuration, 0f, 1f);
    }

    public Ellatix.Numerics.float2 EvaluateEndpointProfile(
        float ageSeconds,
        bool isGroupOwned,
        bool isExpansionOnly,
        float initialRadius,
        float previousInitialRadius,
        float expandedRadius,
        float previousExpandedRadius,
        out float radius)
    {
        radius = EvaluateEndpointRadius(ageSeconds, isGroupOwned, initialRadius, expandedRadius);
        // Group segments start fading only after full expansion.
        float visibleAgeSeconds = isGroupOwned ? Math.Max(ageSeconds - ExpansionTimeSeconds, 0f) : ageSeconds;
        float remainingLife = 1f - Math.Clamp(visibleAgeSeconds / SegmentLifetimeSeconds, 0f, 1f);
        // The previous radius is taken one simulation step earlier, using the previous radii. The
        // result is (previous radius, remaining life).
        float previousAgeSeconds = Math.Max(ageSeconds - SimulationDeltaTime, 0f);
        float previousRadius = EvaluateEndpointRadius(
            previousAgeSeconds,
            isGroupOwned,
            previousInitialRadius,
            previousExpandedRadius);
        return new(previousRadius, remainingLife);
    }

    /// <summary>
    /// Clips a stable segment to its visible expansion or handoff window. A trimmed endpoint keeps
    /// its radii and creation time evaluated at the trimmed position.
    /// </summary>
    /// <param name="lodSegment">Segment to clip; the method only succeeds if it remains visible.</param>
    /// <returns>True when the segment remains visible, otherwise false.</returns>
    public bool TryClipToAgeWindow(ref TrailLodSegment lodSegment)
    {
        // Start is the older end, so startAge is normally at least endAge.
        double startAge = Math.Max(0.0, Now - lodSegment.StartCreatedTime);
        double endAge = Math.Max(0.0, Now - lodSegment.EndCreatedTime);

        if (lodSegment.IsGroupOwned)
        {
            // A group segment stays hidden until its start reaches the handoff age. If its end has
            // not, the end is pulled back to where age equals the handoff.
            if (startAge < GroupHandoffTimeSeconds)
                return false;
            if (endAge >= GroupHandoffTimeSeconds)
                return true;

            double endFraction = GetSegmentAgeFraction(startAge, endAge, GroupHandoffTimeSeconds);
            lodSegment.EndPositionCcf = double3.Lerp(lodSegment.StartPositionCcf, lodSegment.EndPositionCcf, endFraction);
            lodSegment.EndCreatedTime = Now - GroupHandoffTimeSeconds;
            lodSegment.EndInitialRadius = MathEx.Lerp(lodSegment.StartInitialRadius, lodSegment.EndInitialRadius, (float)endFraction);
            lodSegment.PreviousEndInitialRadius = MathEx.Lerp(lodSegment.StartInitialRadius, lodSegment.PreviousEndInitialRadius, (float)endFraction);
            lodSegment.EndExpandedRadius = MathEx.Lerp(lodSegment.StartExpandedRadius, lodSegment.EndExpandedRadius, (float)endFraction);
            lodSegment.PreviousEndExpandedRadius = MathEx.Lerp(lodSegment.StartExpandedRadius, lodSegment.PreviousEndExpandedRadius, (float)endFraction);
            return true;
        }

        // Only expansion-only individual segments are clipped. They vanish once even the end is
        // past the handoff end, and their start is trimmed to that age.
        if (!lodSegment.IsExpansionOnly)
            return true;
        if (endAge >= IndividualHandoffEndTimeSeconds)
            return false;
        if (startAge < IndividualHandoffEndTimeSeconds)
            return true;

        double startFraction = GetSegmentAgeFraction(startAge, endAge, IndividualHandoffEndTimeSeconds);
        lodSegment.StartPositionCcf = double3.Lerp(lodSegment.StartPositionCcf, lodSegment.EndPositionCcf, startFraction);
        lodSegment.StartCreatedTime = Now - IndividualHandoffEndTimeSeconds;
        lodSegment.StartInitialRadius = MathEx.Lerp(lodSegment.StartInitialRadius, lodSegment.EndInitialRadius, (float)startFraction);
        lodSegment.StartExpandedRadius = MathEx.Lerp(lodSegment.StartExpandedRadius, lodSegment.EndExpandedRadius, (float)startFraction);
        return true;
    }

    static double GetSegmentAgeFraction(double startAge, double endAge, float ageSeconds)
    {
        double difference = endAge - startAge;
        // Equal ages keep the full length. Otherwise, for example, start age 1.0, end age 0.2,
        // target 0.5 gives (0.5 - 1.0) / (0.2 - 1.0) = 0.625.
        if (Math.Abs(difference) < 1e-9)
            return 1.0;
        return Math.Clamp((ageSeconds - startAge) / difference, 0.0, 1.0);
    }
}
