namespace DORDEREN;

/// <summary>
/// The glint settings shared by every distant vehicle: how far the glint reaches, how its angle
/// curves are sampled and how strong it grows. The Distant Glint Editor edits them live and copies
/// them out as XML. Nothing gives their starting values, so each starts at its plainest value,
/// said beside it.
/// </summary>
public static class DistantGlintSettings
{
    /// <summary>
    /// Distance, in km, where the glint starts to fade. Starts at 0: the fade begins at the
    /// viewer.
    /// </summary>
    public static float StartFalloffDistance = 0f;

    /// <summary>
    /// Distance, in km, where the fade reaches its end. Starts at the editor's whole range
    /// (50 000 km).
    /// </summary>
    public static float EndFalloffDistance = 50_000f;

    /// <summary>
    /// Shape of the fade between the two distances. Starts linear.
    /// </summary>
    public static GlintFalloffFunction FalloffFunction = GlintFalloffFunction.Linear;

    /// <summary>
    /// Scales the viewing angle before the curves are sampled. Starts at 1: the angle as it is.
    /// </summary>
    public static float RotationSampleMultiplier = 1f;

    /// <summary>
    /// Glint strength at full alignment, lit and near. Starts at the floor the glint never drops
    /// below (3), so the glint does not grow until it is set.
    /// </summary>
    public static float MaxGlint = 3f;

    /// <summary>
    /// Exponent on the sun-behind-viewer alignment. Starts at 1: the plain cosine.
    /// </summary>
    public static float GlintShininess = 1f;

    /// <summary>
    /// How much the atmosphere's transmittance damps the glint, 0 ignoring it. Starts at 1: the
    /// transmittance as computed.
    /// </summary>
    public static float AtmosphereAttenuation = 1f;

    /// <summary>
    /// On-screen size, in pixels, over which the glint fades in. Starts at 0: no fade-in.
    /// </summary>
    public static float GlintFadeInPixelSize = 0f;

    /// <summary>
    /// The specular curve of every glint that uses the preset. Starts flat at zero, as a glint's
    /// own empty curves do.
    /// </summary>
    public static CubicHermiteSpline PresetSpecularCurve = CubicHermiteSpline.FlatZero();

    /// <summary>
    /// 1 up to the start distance, then falling with the distance past the start, measured in
    /// units of the fade length (t): Linear 1 - t and Smoothstep its eased form, both 0 from the
    /// end distance on; InvSq 1 / (1 + t²), halved at the end distance and never quite 0. When the
    /// end is not past the start, everything beyond the start is 0.
    /// </summary>
    /// <param name="distance">Distance to the viewer in metres.</param>
    public static double EvaluateDistanceFalloff(double distance)
    {
        var km = distance / 1000.0;
        if (km <= StartFalloffDistance)
            return 1.0;

        var length = (double)EndFalloffDistance - StartFalloffDistance;
        if (length <= 0.0)
            return 0.0;

        var t = (km - StartFalloffDistance) / length;
        var clamped = double.Clamp(t, 0.0, 1.0);
        return FalloffFunction switch
        {
            GlintFalloffFunction.Smoothstep => 1.0 - clamped * clamped * (3.0 - 2.0 * clamped),
            GlintFalloffFunction.InvSq => 1.0 / (1.0 + t * t),
            _ => 1.0 - clamped,
        };
    }
}
