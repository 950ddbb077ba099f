using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Adds explosion volumes to the store, folding a new one into a young volume of the same template
/// close enough and moving with it instead of stacking a second volume there.
/// </summary>
public class ExplosionVolumeSpawner
{
    private readonly ExplosionVolumeStore _store;
    private readonly ExplosionVolumeSettings _settings;

    public ExplosionVolumeSpawner(ExplosionVolumeStore store, ExplosionVolumeSettings settings)
    {
        _store = store;
        _settings = settings;
    }

    public void Spawn(ExplosionVolumeTemplate template, Celestial parent, double3 positionCcf, double3 velocityCcf, float intensity, float ambientPressurePa)
    {
        double now = _settings.CreateTimingProfile().Now;
        double3 inheritedVelocityCcf = template.GetInheritedVelocity(velocityCcf);
        for (int index = _store.Count - 1; index >= 0; index--)
        {
            var volume = _store[index];
            if (volume.Template != template || volume.Parent != parent) continue;

            float age = volume.GetAgeSeconds(now);
            // Only a volume still early in its glow takes the new one in.
            if (age / volume.GlowSeconds > _settings.MergeMaximumGlowFraction) continue;

            double mergeRadius = _settings.MergeRadiusFraction * volume.EvaluateRadius(age);
            if ((volume.EvaluateCenterCcf(age) - positionCcf).LengthSquared() > mergeRadius * mergeRadius) continue;

            double maximumSpeed = _settings.MergeMaximumRelativeSpeed;
            if ((volume.InheritedVelocityCcf - inheritedVelocityCcf).LengthSquared() > maximumSpeed * maximumSpeed) continue;

            volume.SetIntensity(volume.Intensity + intensity);
            return;
        }

        _store.Add(new ExplosionVolume(template, parent, positionCcf, velocityCcf, intensity, ambientPressurePa, now));
    }
}
