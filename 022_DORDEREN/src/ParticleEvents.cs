using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Solar particle events: the proton dose a star's eruptions deliver to a body at a given distance from the star. Each
/// eruption contributes a prompt wave along the magnetic spiral and, where the body lies in its path, a later stream.
/// </summary>
public static class ParticleEvents
{
    /// <summary>
    /// The flux below which an eruption contributes no dose terms.
    /// </summary>
    public const double MIN_PROTON_FLUX = 1.0;

    /// <summary>
    /// How far back, in seconds, eruptions are looked up for their residual dose.
    /// </summary>
    public const double MAX_LOOKBACK_SECONDS = 63_072_000.0;

    /// <summary>The distance in astronomical units below which the peak and total falloffs follow their core-region powers.</summary>
    private const double FALLOFF_BREAK_AU = 2.5;

    /// <summary>The power of the peak's falloff within 2.5 au.</summary>
    private const double PEAK_POWER = -1.6;

    /// <summary>The power of the total fluence's falloff within 2.5 au.</summary>
    private const double TOTAL_POWER = -0.9;

    /// <summary>Added to either power outside 2.5 au: the extra steepening of the outer profile.</summary>
    private const double OUTER_STEEPENING = -3.1;

    /// <summary>
    /// The proton transit speed along the spiral, in metres per second.
    /// </summary>
    private const double PROTON_SPEED = 1.28311172024e8;

    /// <summary>The prompt wave's ramp from zero to its peak: an hour and a half.</summary>
    private const double PROMPT_RISE_SECONDS = 5_400.0;

    /// <summary>The prompt wave's decay: one day.</summary>
    private const double PROMPT_DECAY_SECONDS = 86_400.0;

    /// <summary>The stream's ramp from zero to its peak.</summary>
    private const double STORM_RISE_SECONDS = 10_800.0;

    /// <summary>The stream's decay after its peak.</summary>
    private const double STORM_DECAY_SECONDS = 43_200.0;

    /// <summary>
    /// The fraction of the solar-wind speed at which the lookback assumes the slowest eruption travels.
    /// </summary>
    private const double LOOKBACK_WIND_FRACTION = 0.5;

    /// <summary>How many stretched decays the lookback covers.</summary>
    private const double TAIL_DECAYS = 10.0;

    /// <summary>
    /// The falloff of an eruption's peak flux with distance from the star.
    /// </summary>
    /// <param name="distanceInAu">The distance from the star, in astronomical units.</param>
    public static double ComputePeakFalloff(double distanceInAu)
    {
        // At 1 au the falloff is 1 for either power, so peak flux values are read as their 1 au
        // figures.
        return ComputeFalloff(distanceInAu, PEAK_POWER);
    }

    /// <summary>The falloff of an eruption's total fluence with distance from the star.</summary>
    /// <param name="distanceInAu">The distance from the star, in astronomical units.</param>
    public static double ComputeTotalFalloff(double distanceInAu)
    {
        return ComputeFalloff(distanceInAu, TOTAL_POWER);
    }

    private static double ComputeFalloff(double distanceInAu, double power)
    {
        // At 2.5 au both branches give 2.5^power, so the profile is continuous; beyond it the
        // exponent steepens by 3.1, e.g. the total power -0.9 becomes -4.0 outside.
        return distanceInAu <= FALLOFF_BREAK_AU
            ? Math.Pow(distanceInAu, power)
            : Math.Pow(FALLOFF_BREAK_AU, power) * Math.Pow(distanceInAu / FALLOFF_BREAK_AU, power + OUTER_STEEPENING);
    }

    /// <summary>The fraction of an eruption's peak flux that reaches a body, and the prompt wave's share of it.</summary>
    public static double ComputeReach(
        SpaceWeather weather,
        in Eruption eruption,
        double3 bodyFromStarEcl,
        out double promptShare)
    {
        double cone = EruptionHistory.ComputeConnection(weather, in eruption, bodyFromStarEcl);
        double stream = CmeFlight.GetAimOffset(weather, in eruption, bodyFromStarEcl);
        // The stream share falls quadratically with the aim offset and is zero at an offset of one
        // or more.
        double streamShare = Math.Max(0.0, 1.0 - (stream * stream));
        // The prompt share is the cone's fraction of the two reaches combined; when both are zero
        // it is zero rather than NaN.
        promptShare = cone + streamShare > 0.0 ? cone / (cone + streamShare) : 0.0;
        // Reach is the stronger of the two paths, not their sum, so a body in both the cone and
        // the stream never exceeds the larger one.
        return Math.Max(cone, streamShare);
    }

    /// <summary>Adds the eruption terms of every star.</summary>
    public static void AddDoseTerms(
        double3 positionEcl,
        IParentBody occluder,
        double exposure,
        double seconds,
        List<DoseTerm> terms)
    {
        foreach (StellarBody star in Universe.Stars)
        {
            AddDoseTerms(star, positionEcl, occluder, exposure, seconds, terms);
        }
    }

    /// <summary>The convenience form for an isolated body.</summary>
    public static SievertsPerSecond ComputeDoseRate(
        double3 positionEcl,
        IParentBody occluder,
        double exposure,
        double seconds,
        List<DoseTerm> terms)
    {
        terms.Clear();
        AddDoseTerms(positionEcl, occluder, exposure, seconds, terms);

        SievertsPerSecond rate = SievertsPerSecond.Zero;
        foreach (DoseTerm term in terms)
        {
            rate += term.GetRate(seconds);
        }

        return rate;
    }

    /// <summary>Adds the eruption events' terms of one star; no effect when the star is eruptionless.</summary>
    public static void AddDoseTerms(
        StellarBody star,
        double3 positionEcl,
        IParentBody occluder,
        double exposure,
        double seconds,
        List<DoseTerm> terms)
    {
        SpaceWeather weather = star.BodyTemplate.SpaceWeather;
        if (weather.Eruptions?.PeakEventDose == null)
        {
            return;
        }

        double3 starPositionEcl = star.GetPositionEcl();
        if (occluder != null &&
            occluder is not StellarBody &&
            Radiation.IsOccluded(starPositionEcl, positionEcl, occluder.GetPositionEcl(), occluder.MeanRadius))
        {
            // Occlusion by a planet or moon halves the exposure rather than zeroing it; a star as
            // occluder is never tested.
            exposure *= 0.5;
        }

        AddDoseTerms(weather, star.MeanRadius, positionEcl - starPositionEcl, exposure, seconds, terms);
    }

    /// <summary>The event resolver, for callers holding their own weather and star-relative position.</summary>
    public static void AddDoseTerms(
        SpaceWeather weather,
        double starRadius,
        double3 bodyFromStarEcl,
        double exposure,
        double seconds,
        List<DoseTerm> terms)
    {
        if (weather.Eruptions?.PeakEventDose == null)
        {
            return;
        }

        double distance = bodyFromStarEcl.Length();
        // Written negated so a NaN distance, or a position inside the star, adds no terms.
        if (!(distance > starRadius))
        {
            return;
        }

        double distanceInAu = distance / 1.495978707e11;
        // 300,000 is the reference peak flux also used to scale the dose; if even that flux falls
        // below the minimum after the total falloff, no eruption at this distance can contribute.
        if (300_000.0 * ComputeTotalFalloff(distanceInAu) < MIN_PROTON_FLUX)
        {
            return;
        }

        double stretch = ComputeStretch(distanceInAu);
        // The lookback is the slowest assumed transit at half the wind speed plus ten stretched
        // days of tail, capped at the window's own lookback so it never asks for eruptions the
        // window has dropped.
        double lookbackSeconds = Math.Min(
            (distance / (LOOKBACK_WIND_FRACTION * weather.WindSpeedKilometersPerSecond * 1000.0)) +
                (TAIL_DECAYS * 86_400.0 * stretch),
            MAX_LOOKBACK_SECONDS);

        ReadOnlySpan<Eruption> eruptions = weather.SignificantEruptions.Update(weather, seconds);
        for (int i = 0; i < eruptions.Length; i++)
        {
            Eruption eruption = eruptions[i];
            // Eruptions past the current second stay in; their terms start at onsets in the
            // future.
            if (eruption.Seconds >= seconds - lookbackSeconds)
            {
                AddEventTerms(weather, in eruption, starRadius, bodyFromStarEcl, exposure, terms);
            }
        }
    }

    /// <summary>An eruption's peak flux at a body.</summary>
    public static double ComputeFluxAtBody(
        SpaceWeather weather,
        in Eruption eruption,
        double3 bodyFromStarEcl,
        out double promptShare)
    {
        double distanceInAu = bodyFromStarEcl.Length() / 1.495978707e11;
        return eruption.PeakProtonFlux *
            ComputeReach(weather, in eruption, bodyFromStarEcl, out promptShare) *
            ComputeTotalFalloff(distanceInAu);
    }

    /// <summary>The second the leading edge of the prompt wave reaches a distance: the spiral length at PROTON_SPEED.</summary>
    public static double ComputePromptOnset(SpaceWeather weather, in Eruption eruption, double distance)
    {
        return eruption.Seconds + (ComputeSpiralLength(weather, distance) / PROTON_SPEED);
    }

    /// <summary>The time scale of an eruption's events at a distance, in seconds.</summary>
    public static double ComputeEventSeconds(double distance)
    {
        return 172_800.0 * ComputeStretch(distance / 1.495978707e11);
    }

    /// <summary>Adds an eruption's prompt and stream terms at a body; none for one beyond its reach.</summary>
    public static void AddEventTerms(
        SpaceWeather weather,
        in Eruption eruption,
        double starRadius,
        double3 bodyFromStarEcl,
        double exposure,
        List<DoseTerm> terms)
    {
        double distance = bodyFromStarEcl.Length();
        double distanceInAu = distance / 1.495978707e11;
        double flux = ComputeFluxAtBody(weather, in eruption, bodyFromStarEcl, out double promptShare);
        if (flux < MIN_PROTON_FLUX)
        {
            return;
        }

        double stretch = ComputeStretch(distanceInAu);
        // The dose scales linearly with flux relative to the 300,000 reference and with exposure;
        // at that flux and exposure one the full peak event dose applies.
        Sieverts dose = weather.Eruptions.PeakEventDose.InSieverts() * (flux * exposure / 300_000.0);

        AddPeak(
            terms,
            ComputePromptOnset(weather, in eruption, distance),
            dose * promptShare,
            PROMPT_RISE_SECONDS * stretch,
            PROMPT_DECAY_SECONDS * stretch);

        // A prompt share of one leaves nothing for the stream, so arrival is not computed.
        if (promptShare < 1.0 &&
            CmeFlight.TryGetArrival(weather, in eruption, starRadius, distance, out double arrivalSeconds, out _))
        {
            double stormRise = STORM_RISE_SECONDS * stretch;
            double stormDecay = STORM_DECAY_SECONDS * stretch;
            AddPeak(
                terms,
                Math.Max(eruption.Seconds, arrivalSeconds - ComputePeakDelay(stormRise, stormDecay)),
                dose * (1.0 - promptShare),
                stormRise,
                stormDecay);
        }
    }

    /// <summary>The radial falloff's ratio to the peak's: the factor by which an eruption's kernel stretches in time.</summary>
    private static double ComputeStretch(double distanceInAu)
    {
        // Total over peak falloff is d^0.7 inside 2.5 au, e.g. about 1.62 at 2 au, so events there
        // last 1.62 times longer.
        return ComputeTotalFalloff(distanceInAu) / ComputePeakFalloff(distanceInAu);
    }

    /// <summary>Adds a rise-and-decay trace as a pair of exponential terms starting together.</summary>
    private static void AddPeak(List<DoseTerm> terms, double startSeconds, Sieverts dose, double riseSeconds, double decaySeconds)
    {
        // The pair is A(e^(-t/decay) - e^(-t/rise)) with A = dose/(decay - rise), whose integral
        // is exactly the dose; rise must not equal decay.
        SievertsPerSecond amplitude = dose.Differentiate(decaySeconds - riseSeconds);
        terms.Add(new DoseTerm(startSeconds, amplitude, 1.0 / decaySeconds));
        terms.Add(new DoseTerm(startSeconds, -amplitude, 1.0 / riseSeconds));
    }

    /// <summary>How long after its start a trace reaches its peak, for a ramp and a decay's durations.</summary>
    private static double ComputePeakDelay(double riseSeconds, double decaySeconds)
    {
        // Where the two exponentials' derivatives cancel; for the prompt wave's 5,400 and 86,400 s
        // this is about 15,800 s.
        return Math.Log(decaySeconds / riseSeconds) * riseSeconds * decaySeconds / (decaySeconds - riseSeconds);
    }

    /// <summary>The length along the magnetic Parker spiral arm from the star out to a distance.</summary>
    public static double ComputeSpiralLength(SpaceWeather weather, double distance)
    {
        TimeSpanReference rotationPeriod = weather.RotationPeriod;
        if (rotationPeriod == null)
        {
            // Without a rotation period the field is taken as radial, so the path equals the
            // distance.
            return distance;
        }

        // The spiral's scale length is wind speed over the rotation's angular rate, in metres.
        double angularSpeed = weather.WindSpeedKilometersPerSecond * 1000.0 * rotationPeriod.GetSeconds() / (2.0 * Math.PI);
        double t = distance / angularSpeed;

        // Arc length of an Archimedean spiral r = a·θ, for θ = t, which approaches the straight
        // distance when t is small.
        return angularSpeed * 0.5 * ((t * Math.Sqrt(1.0 + t * t)) + Math.Asinh(t));
    }
}
