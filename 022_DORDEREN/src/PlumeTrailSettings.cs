/*
 * Holds the mutable plume trail tuning values that the debug window edits live. It turns them into
 * cursor settings and per-call timing profiles. The angle threshold is kept both in degrees and as
 * a cosine, and the property setter keeps the two in step.
 */
using System;

namespace DORDEREN;

public class PlumeTrailSettings
{
    public float SegmentLifetimeSeconds = 1200;
    public float ExpansionTimeSeconds = 5.0f;
    public float InitialSegmentMinimumDistance = 0.15f;
    public float MinimumDistance = 10f;
    public float MaxSegmentLength = 200f;
    private const float DEFAULT_ANGLE_THRESHOLD_DEGREES = 1f;
    private float _angleThresholdDegrees = DEFAULT_ANGLE_THRESHOLD_DEGREES;
    /// <summary>
    /// Starts from the same default constant as the degrees field, so both agree before the setter
    /// is ever used. For 1 degree the cosine is about 0.99985.
    /// </summary>
    public double AngleThresholdDot { get; private set; } = Math.Cos(DEFAULT_ANGLE_THRESHOLD_DEGREES * Constants.DEGREES_TO_RADIANS);
    public float GroupPlumeHandoffExpansionFraction = 0.333f;
    public float GroupPlumeHandoffOverlapFraction = 0.1f;
    public int MaintenanceJunctionsPerFrame = 256;
    public bool EnableSegmentLod = true;
    public float SegmentLodPixelError = 4f;
    public float SegmentLodMaximumFadeError = 0.2f;
    public int SegmentLodMaximumLevel = 6;
    public int ForcedSegmentLodLevel = -1;
    public float WindSpeed = 0.2f;
    public float WindNoiseScale = 0.001f;
    public float WindSameAltitudeNoiseMultiplier = 0.25f;
    public float WindAltitudeNoiseMultiplier = 15f;
    public float LineEndpointMarkerSize = 2f;

    public float AngleThresholdDegrees
    {
        get => _angleThresholdDegrees;
        set
        {
            // Clamping to 0–180 keeps the cosine between 1 and -1. For example, 90 gives a dot of
            // 0 and 180 gives -1.
            _angleThresholdDegrees = Math.Clamp(value, 0f, 180f);
            AngleThresholdDot = Math.Cos(_angleThresholdDegrees * Constants.DEGREES_TO_RADIANS);
        }
    }

    public TrailCursorSettings CreateCursorSettings()
    {
        // Uses the cosine, not the degrees, as the angle argument, and passes zero as the last
        // value.
        return new TrailCursorSettings(InitialSegmentMinimumDistance, MinimumDistance, MaxSegmentLength, AngleThresholdDot, 0f);
    }

    public PlumeTimingProfile CreateTimingProfile()
    {
        // Each call samples the current elapsed time and the last simulation step length. Profiles
        // built at different moments can therefore carry different clock values.
        return new PlumeTimingProfile(
            Universe.GetElapsedSeconds(),
            ExpansionTimeSeconds,
            SegmentLifetimeSeconds,
            GroupPlumeHandoffExpansionFraction,
            GroupPlumeHandoffOverlapFraction,
            (float)Universe.GetLastSimStep().DeltaTime);
    }
}
