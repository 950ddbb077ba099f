/*
 * Tunable merge and test-spawn values shared by the explosion helpers, plus a factory that pairs
 * universe elapsed time with the last simulation step length.
 */
namespace DORDEREN
{
    public class ExplosionVolumeSettings
    {
        public float MergeRadiusFraction = 0.75f;
        public float MergeMaximumRelativeSpeed = 60f;
        public float MergeMaximumGlowFraction = 0.6f;
        public float TestSphereIntensity = 1f;
        public readonly double TestSphereForwardOffsetMeters = 30d;

        public ExplosionTimingProfile CreateTimingProfile() => new(Universe.GetElapsedSeconds(), (float)Universe.GetLastSimStep().DeltaTime);
    }
}
