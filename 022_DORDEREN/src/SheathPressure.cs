/*
 * Turns a star's eruption history into a pressure factor on one body, where 1.0 means calm wind.
 * Each eruption whose sheath has reached the body adds an excess that peaks on arrival and then
 * fades exponentially. TryGetSheath gets the arrival time and speed from CmeFlight and scales the
 * ComputeJump peak by how squarely the eruption is aimed. ComputeFactor sums the excesses at one
 * instant, and ComputeMeanFactor averages them over a window by integrating each decay exactly.
 * GetFactor sits in front of both and keeps recent results in a list shared by every caller.
 */
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Stays in line with CmeFlight's arrival time so the pressure matches what hits the body.
/// The excess each eruption piles on decays exponentially after it arrives, and the sheath is the sum.
/// </summary>
public static class SheathPressure
{
    public const double MIN_LAUNCH_WIND_RATIO = 1.5;

    /// <summary>
    /// E-folding time of a sheath's excess: 43,200 s after arrival only 1/e, about 37%, of the peak
    /// remains.
    /// </summary>
    public const double DECAY_SECONDS = 43_200.0;

    private const double FAST_WAVE_SPEED = 60.0;

    /// <summary>
    /// Added to the travel time to get the lookback; after ten decay times an excess is exp(-10),
    /// about 4.5e-5 of its peak.
    /// </summary>
    private const double TAIL_DECAYS = 10.0;
    /// <summary>
    /// When this many samples are held, the whole list is emptied rather than one entry being
    /// evicted.
    /// </summary>
    private const int MAX_CACHED_BODIES = 64;

    private readonly record struct Sample(
        IParentBody Body, StellarBody Star, double FromSeconds, double Seconds, double Factor)
    {
        public bool IsMean => FromSeconds < Seconds;
    }

    private static readonly List<Sample> _samples = [];

    public static double ComputeJump(double arrivalSpeed, double windSpeed)
    {
        var ratio = arrivalSpeed / windSpeed;
        var wave = (arrivalSpeed - windSpeed) / FAST_WAVE_SPEED;
        // Compression rises from 1 toward 4 as the front strengthens. For example, arrival 660 and
        // wind 400 give ratio 1.65, wave 4.33 and compression 3.45, so the jump is 3.45 × 2.72 ≈
        // 9.39.
        var compression = wave > 1.0 ? 4.0 * wave * wave / (wave * wave + 3.0) : 1.0;
        return Math.Max(1.0, compression * ratio * ratio);
    }

    public static double GetFactor(StellarBody star, IParentBody body, double3 bodyFromStarEcl, double fromSeconds, double seconds)
    {
        var mean = fromSeconds < seconds;
        foreach (var s in _samples)
        {
            // A hit needs the same body and star instances and the same end time; the start time
            // is compared only for mean requests.
            if (!ReferenceEquals(s.Body, body) || !ReferenceEquals(s.Star, star) || s.Seconds != seconds ||
                mean && s.FromSeconds != fromSeconds) continue;

            // An instant request never returns a mean sample, and a mean request never returns an
            // instant one.
            if (s.IsMean == mean) return s.Factor;
        }

        var weather = star.BodyTemplate.SpaceWeather;
        var factor = mean
            ? ComputeMeanFactor(weather, star.MeanRadius, bodyFromStarEcl, fromSeconds, seconds)
            : ComputeFactor(weather, star.MeanRadius, bodyFromStarEcl, seconds);

        var sample = new Sample(body, star, fromSeconds, seconds, factor);
        // A body keeps one instant sample and one mean sample, so a new result overwrites the
        // older sample of the same kind.
        for (var i = 0; i < _samples.Count; ++i)
        {
            if (!ReferenceEquals(_samples[i].Body, body)) continue;

            if (_samples[i].IsMean == mean)
            {
                _samples[i] = sample;
                return factor;
            }
        }

        if (_samples.Count >= MAX_CACHED_BODIES) _samples.Clear();
        _samples.Add(sample);
        return factor;
    }

    /// <summary>At the instant <paramref name="seconds"/>.</summary>
    public static double ComputeFactor(SpaceWeather weather, double starRadius, double3 bodyFromStarEcl, double seconds)
    {
        if (weather.Eruptions == null) return 1.0;

        var distance = bodyFromStarEcl.Length();
        // The negated comparison also returns 1.0 for a NaN distance.
        if (!(distance > starRadius)) return 1.0;

        var lookback = ComputeLookback(weather, distance);
        var factor = 1.0;
        var visible = weather.SignificantEruptions.Update(weather, seconds);
        for (var i = 0; i < visible.Length; ++i)
        {
            var e = visible[i];
            if (!(e.Seconds >= seconds - lookback)) continue;

            factor += ComputeExcess(weather, in e, starRadius, bodyFromStarEcl, seconds);
        }

        return factor;
    }

    public static double ComputeExcess(
        SpaceWeather weather, in Eruption eruption, double starRadius, double3 bodyFromStarEcl, double seconds)
    {
        if (!TryGetSheath(weather, in eruption, starRadius, bodyFromStarEcl, out var arrival, out var peak) ||
            seconds < arrival) return 0.0;

        return peak * Math.Exp(-(seconds - arrival) / DECAY_SECONDS);
    }

    public static bool TryGetSheath(SpaceWeather weather, in Eruption eruption, double starRadius,
        double3 bodyFromStarEcl, out double arrival, out double peakExcess)
    {
        peakExcess = 0.0;
        arrival = double.NaN;
        var offset = CmeFlight.GetAimOffset(weather, in eruption, bodyFromStarEcl);
        // With offset 0 the body gets the full peak, with offset 0.5 it gets 0.75 of it, and with
        // offset 1 or more it gets no sheath.
        var onTheNose = 1.0 - offset * offset;
        if (!(onTheNose > 0.0) ||
            !CmeFlight.TryGetArrival(weather, in eruption, starRadius, bodyFromStarEcl.Length(), out arrival, out var speed)) return false;

        // The jump minus 1 is the excess over calm wind, so a jump held at 1 adds nothing.
        peakExcess = (ComputeJump(speed, weather.WindSpeedKilometersPerSecond) - 1.0) * onTheNose;
        return true;
    }

    public static double ComputeMeanFactor(SpaceWeather weather, double starRadius, double3 bodyFromStarEcl,
        double fromSeconds, double seconds)
    {
        // When the window is empty or reversed, the instant value at seconds is returned instead.
        if (weather.Eruptions == null || !(fromSeconds < seconds))
            return ComputeFactor(weather, starRadius, bodyFromStarEcl, seconds);

        var distance = bodyFromStarEcl.Length();
        if (!(distance > starRadius)) return 1.0;

        var lookback = ComputeLookback(weather, distance);
        var sum = 0.0;
        var visible = weather.SignificantEruptions.Update(weather, seconds);
        for (var i = 0; i < visible.Length; ++i)
        {
            var e = visible[i];
            // The cutoff is measured back from the window's start, because an earlier sheath can
            // still be decaying inside the window.
            if (e.Seconds < fromSeconds - lookback) continue;
            if (!TryGetSheath(weather, in e, starRadius, bodyFromStarEcl, out var arrival, out var peak) ||
                !(arrival < seconds)) continue;

            // peak·D·(e^(-(from-arrival)/D) − e^(-(seconds-arrival)/D)) is the exact integral of
            // the decay from the later of window start and arrival up to seconds.
            var from = Math.Max(fromSeconds, arrival);
            sum += peak * DECAY_SECONDS * (Math.Exp(-(from - arrival) / DECAY_SECONDS)
                                           - Math.Exp(-(seconds - arrival) / DECAY_SECONDS));
        }

        // For example, a sheath with peak 2 arriving at the start of a 43,200 s window averages
        // 2(1−1/e) ≈ 1.26, giving a factor of about 2.26.
        return 1.0 + sum / (seconds - fromSeconds);
    }

    /// <summary>
    /// The travel time is taken at half the wind speed (converted with ×1000), then the tail is
    /// added and the total capped at 730 days. For example, distance 1.5e11 and wind 400 give
    /// 750,000 + 432,000 = 1,182,000 s.
    /// </summary>
    private static double ComputeLookback(SpaceWeather weather, double distance) =>
        Math.Min(distance / (0.5 * weather.WindSpeedKilometersPerSecond * 1000.0) + TAIL_DECAYS * DECAY_SECONDS,
            730.0 * 86_400.0);
}
