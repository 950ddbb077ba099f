using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

public class AtmosphericBody : PlanetaryBody
{
    public bool RenderClouds = true;
    private const string TYPE_NAME = "AtmosphericBody";

    public AtmosphericBody(CelestialSystem system, AtmosphericBodyTemplate template, IParentBody parent, string id = "")
        : base(system, template, parent, id) { }

    public override OrbitUiMode OrbitLineMode => OrbitUiMode.Dynamic;
    public override string Class => TYPE_NAME;
    public float4 GetColor() => BodyTemplate.ColorRgb.Value;

    /// <summary>
    /// Near-surface radius, extended to the top of the atmosphere plus one metre when the body
    /// has an atmosphere (see <see cref="Celestial.GetNearSurfaceRadius"/>).
    /// </summary>
    public override double GetNearSurfaceRadius()
    {
        var visual = BodyTemplate.AtmosphereReference;
        if (visual == null) return base.GetNearSurfaceRadius();
        // The extra metre places the boundary just above the atmosphere top. For example, mean
        // radius 600000 and height 70000 give 670001.
        return MeanRadius + visual.Physical.Height + 1.0;
    }

    /// <summary>
    /// Analytic atmosphere transmittance for a ray starting at <paramref name="planetPosition"/>
    /// (body-local) and travelling in the cos-zenith direction.
    /// </summary>
    public float3 GetAtmosphereTransmittance(float3 planetPosition, float cosZenith)
    {
        // float3.One means no attenuation. It is returned when atmosphere display is off or the
        // body has no atmosphere.
        if (!GameSettings.ShowAtmosphere()) return float3.One;
        var visual = BodyTemplate.AtmosphereReference;
        if (visual == null) return float3.One;
        // r is the distance from the body centre, so planetPosition must be body-centred.
        float r = planetPosition.Length();
        float cz = cosZenith;
        return AtmosphereTransmittance.AnalyticTransmittanceToAtmosphereEdge(
            r,
            cz,
            float3.Pack(visual.Visual.RayleighScattering.Coefficients.Get()),
            float3.Pack(visual.Visual.MieScattering.Coefficients.Get()) *
            (float)visual.Visual.MieScattering.AbsorptionMultiplier,
            (float)visual.Visual.RayleighScattering.ScaleHeight,
            (float)visual.Visual.MieScattering.ScaleHeight,
            (float)MeanRadius);
    }
}
