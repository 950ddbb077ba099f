/*
 * Holds one data-loaded set of tuning values that reshape explosion heat, glow, saturation and
 * smoke albedo. It exposes them both as helper functions and as two packed float4 lanes. A
 * non-preload load clamps the fields and makes the instance the process-wide Current, with a
 * default-valued instance used until then. ApplyToHeat feeds GetGlowBrightness, which scales
 * brightness against the same heat curve applied to a fixed reference heat.
 */
using System;
using System.Xml.Serialization;
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN
{
    public sealed class ExplosionVolumeLook : SerializedId
    {
        /// <summary>
        /// Fixed input that GetGlowBrightness passes through ApplyToHeat; a look heat equal to that
        /// curved value yields exactly GlowBrightness.
        /// </summary>
        private const float REFERENCE_HEAT = 0.625f;
        private static ExplosionVolumeLook? _loaded;
        /// <summary>
        /// Returns the default-valued instance until a non-preload OnDataLoad stores one.
        /// </summary>
        public static ExplosionVolumeLook Current => _loaded ?? Fallback;

        [XmlAttribute] public float GlowBrightness = 1f;
        [XmlAttribute] public float HeatContrast = 1f;
        [XmlAttribute] public float HeatScale = 1f;
        [XmlAttribute] public float GlowSaturation = 1f;
        [XmlAttribute] public float SootTemperatureFraction = 0.4f;
        [XmlAttribute] public float SootAlbedoDarkening = 0.35f;
        [XmlAttribute] public float SmokeAlbedoScale = 1f;
        [XmlAttribute] public float FireLightScale = 0.5f;
        [XmlAttribute] public float TrailFireLightScale = 1f;

        private static readonly ExplosionVolumeLook Fallback = new() { Id = "DefaultExplosionVolumeLook" };

        public override void OnDataLoad(Mod mod)
        {
            base.OnDataLoad(mod);
            // Preload passes stop here, so they neither clamp the fields nor become Current.
            if (mod.Preload) return;
            Sanitize();
            // The last loaded instance wins, and reloading the same instance raises no warning.
            if (_loaded is not null && !ReferenceEquals(_loaded, this)) DefaultCategory.Log.Warning($"ExplosionVolumeLook '{Id}' replaces '{_loaded.Id}'; only one look applies");
            _loaded = this;
        }

        /// <summary>
        /// Lower bounds of 0.1 on HeatContrast and HeatScale keep the curved reference heat above
        /// zero, so GetGlowBrightness never divides by zero.
        /// </summary>
        public void Sanitize()
        {
            GlowBrightness = Math.Clamp(GlowBrightness, 0f, 20f);
            HeatContrast = Math.Clamp(HeatContrast, 0.1f, 5f);
            HeatScale = Math.Clamp(HeatScale, 0.1f, 5f);
            GlowSaturation = Math.Clamp(GlowSaturation, 0f, 3f);
            SootTemperatureFraction = Math.Clamp(SootTemperatureFraction, 0f, 1f);
            SootAlbedoDarkening = Math.Clamp(SootAlbedoDarkening, 0f, 1f);
            SmokeAlbedoScale = Math.Clamp(SmokeAlbedoScale, 0f, 5f);
            FireLightScale = Math.Clamp(FireLightScale, 0f, 10f);
            TrailFireLightScale = Math.Clamp(TrailFireLightScale, 0f, 10f);
        }

        public void Reset()
        {
            // A fresh instance supplies the field initializer values, so the defaults live in one
            // place; Id is left as it is.
            ExplosionVolumeLook defaults = new();
            GlowBrightness = defaults.GlowBrightness;
            HeatContrast = defaults.HeatContrast;
            HeatScale = defaults.HeatScale;
            GlowSaturation = defaults.GlowSaturation;
            SootTemperatureFraction = defaults.SootTemperatureFraction;
            SootAlbedoDarkening = defaults.SootAlbedoDarkening;
            SmokeAlbedoScale = defaults.SmokeAlbedoScale;
            FireLightScale = defaults.FireLightScale;
            TrailFireLightScale = defaults.TrailFireLightScale;
        }

        /// <summary>
        /// Packs the fields in the order written; SmokeAlbedoScale is in neither lane.
        /// </summary>
        public float4 GlowLane => new(GlowBrightness, HeatContrast, HeatScale, GlowSaturation);
        public float4 SootLane => new(SootTemperatureFraction, SootAlbedoDarkening, FireLightScale, TrailFireLightScale);

        public float ApplyToHeat(float heat)
        {
            // Contrast acts as an exponent, and the pow is skipped at 1. With HeatContrast 2 and
            // HeatScale 1.5, heat 0.5 becomes 0.25 and then 0.375.
            if (HeatContrast != 1f) heat = MathF.Pow(heat, HeatContrast);
            return heat * HeatScale;
        }

        public float GetGlowBrightness(float lookHeat)
        {
            float referenceHeat = ApplyToHeat(REFERENCE_HEAT);
            // Brightness grows with the square of the heat. With default values, a look heat of
            // 0.625 gives GlowBrightness and a look heat of 1.25 gives four times that.
            return GlowBrightness * lookHeat * lookHeat / (referenceHeat * referenceHeat);
        }

        public float3 ApplySaturation(float3 color)
        {
            // A saturation of 0 gives the grey from the weighted channel sum, and 1 gives the
            // original colour. Values above 1 push the colour further from grey and can drive
            // channels negative, so the result is clamped at zero.
            return GlowSaturation == 1f ? color : float3.Max(float3.Lerp(new float3(float3.Dot(color, new float3(0.2126f, 0.7152f, 0.0722f))), color, GlowSaturation), float3.Zero);
        }

        /// <summary>
        /// Scales each channel and caps it at 1; for example, 0.6 with a scale of 2 gives 1.
        /// </summary>
        public float3 ApplyToAlbedo(float3 color) => SmokeAlbedoScale == 1f ? color : float3.Min(color * SmokeAlbedoScale, float3.One);

        public override SerializedId Populate() => this;

        public override TableString.Row ToRow() => TableString.Row.Create(["explosion volume look", nameof(ExplosionVolumeLook), Id]);
    }
}
