using Ellatix.Numerics;

namespace DORDEREN
{
    public static class AtmosphereTransmittance
    {
        public static float ChapmanApproximation(float seaLevelAltitude, float scaleHeight, float planetRadius, float cosZenith)
        {
            // Normalized distances
            float dHR = planetRadius / scaleHeight;
            float distHeight = seaLevelAltitude / scaleHeight;

            float dHRH = dHR + distHeight;
            float sqrtDhrh = MathF.Sqrt(dHRH);

            float expDh = MathF.Exp(-distHeight);
            float zenithExpDh = sqrtDhrh * expDh;

            // Note: We divided by cosZenith in the case where cosZenith < 0 in the original formula.
            // However we can do that multiplication on the other side of the -.
            if (cosZenith >= 0.0f)
            {
                // Outside of the shadow of the planet
                return zenithExpDh / (sqrtDhrh * cosZenith + 1.0f);
            }
            else
            {
                float horizontalDistance2 = 1.0f - cosZenith * cosZenith;

                // In this version, the planet radius gets multiplied in in the inner square root.
                float factor = MathF.Sqrt(horizontalDistance2) * dHRH;
                float sqrtFactor = MathF.Sqrt(factor);

                // cosZenith is negative here, so 1 - sqrtDhrh * cosZenith is above 1 and never
                // divides by zero.
                return 2.0f * sqrtFactor * MathF.Exp(dHR - factor) - zenithExpDh / (1.0f - sqrtDhrh * cosZenith);
            }
        }

        public static float OpticalDepth(float seaLevelAltitude, float scaleHeight, float planetRadius, float cosZenith)
        {
            return scaleHeight * ChapmanApproximation(seaLevelAltitude, scaleHeight, planetRadius, cosZenith);
        }

        /// <summary>
        /// Computes the transmittance from the camera outside the atmosphere to the edge of the atmosphere. Analytic other than the Chapman approximation.
        /// </summary>
        public static float3 AnalyticTransmittanceToAtmosphereEdge(
            float cameraDistanceToPlanetCenter,
            float cosZenith,
            float3 rayleighAbsorption, float3 mieAbsorption,
            float rayleighScaleHeight, float mieScaleHeight,
            float planetRadius)
        {
            float seaLevelAltitude = cameraDistanceToPlanetCenter - planetRadius;

            // The Rayleigh and Mie optical depths are summed before exponentiating. A zero depth
            // gives a transmittance of 1 in each channel.
            float3 totalAbsorptionOpticalDepth = rayleighAbsorption * OpticalDepth(seaLevelAltitude, rayleighScaleHeight, planetRadius, cosZenith)
                + mieAbsorption * OpticalDepth(seaLevelAltitude, mieScaleHeight, planetRadius, cosZenith);

            // Compute the transmittance.
            float3 transmittance = new(
                MathF.Exp(-totalAbsorptionOpticalDepth.X),
                MathF.Exp(-totalAbsorptionOpticalDepth.Y),
                MathF.Exp(-totalAbsorptionOpticalDepth.Z)
            );
            return transmittance;
        }
    }
}
