/*
 * Drives a body's environment sound and the "ExtReverb" channel group from where the camera is.
 * Each HandleEnvironmentSound call reads atmospheric pressure first. With no nearby body, no biome
 * data or environment sound, or pressure below the threshold, the environment sound is stopped and
 * dropped. Otherwise the call samples four biome IDs and weights in the camera's direction and
 * normalizes the weights. It merges channels that share a biome alias, restarts the sound if it is
 * not playing, and pushes the per-biome weights, height above ground, pressure and the IVA value
 * as parameters to the sound and the reverb. StopAll neutralizes the reverb and releases the
 * sound, so the next call starts it again.
 */
using System.Collections.Generic;
using System;
using System.Runtime.CompilerServices;
using System.Numerics;
using Ellatix.Numerics;
using Ellatix.FmodApi;

namespace DORDEREN;

public class BiomeSoundController
{
    /// <summary>
    /// Pressure threshold shared by both early checks; at lower pressure the camera is treated as
    /// having no atmosphere to carry sound.
    /// </summary>
    private const float MIN_PRESSURE_FOR_SOUND = 0.01f;
    public IChannel? EnvironmentSound;
    public ChannelGroupReference? ExtReverb;
    /// <summary>
    /// Reused every call to avoid allocation; it is cleared before use and holds at most four
    /// entries, one per distinct biome alias hash.
    /// </summary>
    private readonly Dictionary<KeyHash, float> _biomeDeconflict = new(16);
    private static readonly KeyHash AltitudeHash = KeyHash.Make("Altitude");
    private static readonly KeyHash PressureHash = KeyHash.Make("Pressure");
    private static readonly KeyHash IvaHash = KeyHash.Make("Iva");

    public void HandleEnvironmentSound(Camera camera, float ivaAudio)
    {
        // Fetched on the first call and cached; while it stays null the lookup repeats on every
        // call.
        ExtReverb ??= ModLibrary.Get<ChannelGroupReference>("ExtReverb");
        Celestial nearbyBody = camera.NearbyCelestial;
        double atmPressure = PhysicalAtmosphereReference.GetAtmosphericPressure(camera);
        if (nearbyBody == null || atmPressure < MIN_PRESSURE_FOR_SOUND)
        {

            // Maximum altitude and zero pressure give the reverb its no-atmosphere setting. When a
            // body lacks biome data or a sound but has enough pressure, this block is skipped, and
            // the early return below leaves the reverb at its last values.
            ExtReverb?.SetParameter(AltitudeHash, float.MaxValue);
            ExtReverb?.SetParameter(PressureHash, 0);
            ExtReverb?.SetParameter(IvaHash, ivaAudio);
        }
        if (nearbyBody?.BodyTemplate.BiomesReference == null ||
            nearbyBody.BodyTemplate.EnvironmentSound == null || atmPressure < MIN_PRESSURE_FOR_SOUND)
        {
            // have we moved away from the last nearby planet? stop the last played sound
            EnvironmentSound?.Stop();
            EnvironmentSound = null;
            return;
        }
        {
        double3 cameraZero = nearbyBody.GetPositionCce(camera);
        double camAbsHeight = nearbyBody.GetTerrainHeightFromDirCce(cameraZero.Normalized(), true);
        // Terrain below the mean radius is clamped to 0, so the ground reference never drops under
        // the mean radius. For example, with radius 600000, terrain 1500 and camera distance
        // 602000, the height above ground is 500.
        double camAltitude = nearbyBody.MeanRadius + double.Max(0, camAbsHeight);
        double camAgl = cameraZero.Length() - camAltitude;
        // Rotates the camera position through the two concatenated body rotations so that the
        // biome maps are sampled in the frame they define.
        double3 camRelPos = cameraZero.Transform(doubleQuat.Concatenate(nearbyBody.GetCce2Cci(), nearbyBody.GetCci2Ccf()));
        double3 camRelDir = camRelPos.NormalizeOrZero();
        double3 camRelDirNormalized = camRelDir.Normalized();
        // Each RGBA channel names one biome; the control map at the same direction gives that
        // channel's weight.
        int4 biomeIDs = nearbyBody.SampleBiomeIdMap(camRelDirNormalized);
        float4 controlValues = nearbyBody.SampleBiomeControlMap(camRelDirNormalized);

        // normalize values
        const float float4Tolerance = 1e-4f;
        // The dot product with all ones is the sum of the weights. Dividing scales them to sum to
        // 1, so (0.2, 0.2, 0.1, 0) becomes (0.4, 0.4, 0.2, 0). The 1e-4 floor avoids dividing by
        // zero when every weight is 0.
        float total = float4.Dot(controlValues, float4.One);
        controlValues.RGBA /= MathF.Max(total, float4Tolerance);

        var biomes = nearbyBody.BodyTemplate.BiomesReference;
        string redBiome = biomes.TryGetBiomeAlias(biomeIDs.R);
        string greenBiome = biomes.TryGetBiomeAlias(biomeIDs.G);
        string blueBiome = biomes.TryGetBiomeAlias(biomeIDs.B);
        string alphaBiome = biomes.TryGetBiomeAlias(biomeIDs.A);

        KeyHash redBiomeHash = KeyHash.Make(redBiome);
        KeyHash greenBiomeHash = KeyHash.Make(greenBiome);
        KeyHash blueBiomeHash = KeyHash.Make(blueBiome);
        KeyHash alphaBiomeHash = KeyHash.Make(alphaBiome);

        _biomeDeconflict.Clear();

        // Add cannot collide here because the dictionary was just cleared.
        _biomeDeconflict.Add(redBiomeHash, controlValues.R);

        // When two channels share an alias, the weights are not summed: a later channel replaces
        // the stored weight only if it is exactly 0. With R=0.6 and G=0.1 both mapping to the same
        // alias, the stored weight stays 0.6; with R=0 and G=0.3, it becomes 0.3.
        if (!_biomeDeconflict.TryAdd(greenBiomeHash, controlValues.G))
        {
            _biomeDeconflict.TryGetValue(greenBiomeHash, out var currentValue);
            if (currentValue == 0) _biomeDeconflict[greenBiomeHash] = controlValues.G;
        }

        if (!_biomeDeconflict.TryAdd(blueBiomeHash, controlValues.B))
        {
            _biomeDeconflict.TryGetValue(blueBiomeHash, out var currentValue);
            if (currentValue == 0) _biomeDeconflict[blueBiomeHash] = controlValues.B;
        }

        if (!_biomeDeconflict.TryAdd(alphaBiomeHash, controlValues.A))
        {
            _biomeDeconflict.TryGetValue(alphaBiomeHash, out var currentValue);
            if (currentValue == 0) _biomeDeconflict[alphaBiomeHash] = controlValues.A;
        }

        // Starts the body's sound when there is none or it has finished; PlaySound writes the new
        // channel straight into the field.
        if (EnvironmentSound == null || !EnvironmentSound.IsPlaying())
            GameAudio.PlaySound(nearbyBody.BodyTemplate.EnvironmentSound.Get(), out this.EnvironmentSound);

        // Biome weights are set as parameters named by each biome alias hash.
        foreach (var (idHash, value) in _biomeDeconflict)
        {
            EnvironmentSound?.SetParameter(idHash, value);
        }

        EnvironmentSound?.SetParameter(AltitudeHash, (float)camAgl);
        EnvironmentSound?.SetParameter(PressureHash, (float)atmPressure);
        EnvironmentSound?.SetParameter(IvaHash, ivaAudio);
        ExtReverb?.SetParameter(AltitudeHash, (float)camAgl);
        ExtReverb?.SetParameter(PressureHash, (float)atmPressure);
        ExtReverb?.SetParameter(IvaHash, ivaAudio);
        if (Program.ShowAudioDebug)
        {
            // The debug view gets all four normalized channel weights, including duplicates that
            // the merge above dropped.
            ReadOnlySpan<string> biomeNames = [
                redBiome,
                greenBiome,
                blueBiome,
                alphaBiome
            ];
            ReadOnlySpan<float> debugValues = [
                controlValues.R,
                controlValues.G,
                controlValues.B,
                controlValues.A
            ];
            GameAudio.SetBiomeDebugValue(biomeNames, debugValues);
        }
        }
    }

    public void StopAll()
    {
        // Same no-atmosphere reverb values as the early path, except that IVA is forced to 0.
        ExtReverb?.SetParameter(AltitudeHash, float.MaxValue);
        ExtReverb?.SetParameter(PressureHash, 0);
        ExtReverb?.SetParameter(IvaHash, 0);
        EnvironmentSound?.Stop(true);
        EnvironmentSound = null;
    }
}
