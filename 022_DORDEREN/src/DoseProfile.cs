using System;
using System.Runtime.CompilerServices;

namespace DORDEREN;

/// <summary>
/// Analytic representation of a body's surface dose rate over time, for a given condition.
/// The total rate is the sum of a constant steady term and zero or more exponentially
/// decaying <see cref="DoseTerm"/>s. Cumulative dose has a closed form.
/// </summary>
public readonly ref struct DoseProfile
{
    /// <summary>
    /// A term is treated as settled after 30 e-foldings, when its rate has fallen to about e^-30 of
    /// its start value.
    /// </summary>
    private const double SETTLED_DECAYS = 30;
    private const int SAMPLES_PER_DECAY = 4;
    private const int MAX_SAMPLES = 4096;
    private const int THRESHOLD_ITERATIONS = 64;

    private readonly SievertsPerSecond _steady;
    private readonly ReadOnlySpan<DoseTerm> _terms;
    private readonly double _termTransmission;

    public DoseProfile(SievertsPerSecond steady, ReadOnlySpan<DoseTerm> terms, double termTransmission)
    {
        _steady = steady;
        _terms = terms;
        _termTransmission = termTransmission;
    }

    /// <summary>
    /// Steady-state profile with no decaying contributions.
    /// </summary>
    public DoseProfile(SievertsPerSecond steady) : this(steady, ReadOnlySpan<DoseTerm>.Empty, 1)
    {
    }

    /// <summary>
    /// Converts a constant rate into a steady profile.
    /// </summary>
    public static implicit operator DoseProfile(SievertsPerSecond steady) => new(steady);

    /// <summary>
    /// Instantaneous surface dose rate at the given absolute simulation time.
    /// </summary>
    public SievertsPerSecond GetRate(double seconds)
    {
        var rate = _steady;
        foreach (var term in _terms)
        {
            rate += term.GetRate(seconds) * _termTransmission;
        }
        return rate;
    }

    /// <summary>
    /// Exact cumulative dose delivered between two absolute simulation times.
    /// </summary>
    public Sieverts Integrate(double fromSeconds, double toSeconds)
    {
        // The steady part is linear in time; each term adds amplitude at its effective start times
        // the integral of its decay over the remaining span.
        var dose = _steady.Integrate(toSeconds - fromSeconds);
        foreach (var term in _terms)
        {
            // A term that starts inside the interval is integrated only from its own start time,
            // and one starting after the end adds nothing.
            double start = Math.Max(fromSeconds, term.StartSeconds);
            if (toSeconds <= start)
            {
                continue;
            }

            dose += term.GetRate(start).Integrate(ComputeDecayedSpan(term.DecayRate, toSeconds - start)) * _termTransmission;
        }
        return dose;
    }

    /// <summary>
    /// Cumulative dose from an existing elapsed acute dose plus this profile over an interval.
    /// </summary>
    public Sieverts IntegrateAcuteDose(Sieverts acuteDose, double fromSeconds, double toSeconds, double halfLife)
    {
        Sieverts dose = Radiation.IntegrateAcuteDose(acuteDose, _steady, toSeconds - fromSeconds, halfLife);
        // The acute decay constant comes from the half-life; a 3600 s half-life gives about
        // 1.93e-4 per second.
        double acuteRate = Math.Log(2) / halfLife;
        foreach (var term in _terms)
        {
            double start = Math.Max(fromSeconds, term.StartSeconds);
            if (toSeconds <= start)
            {
                continue;
            }

            double span = toSeconds - start;
            // Convolving the term's decay with the acute decay gives exp(-k·span) times the
            // integral of exp(-(λ-k)t), which stays finite when λ equals k.
            double decayIntegral = Math.Exp(-term.DecayRate * span) * ComputeDecayedSpan(acuteRate - term.DecayRate, span);
            dose += term.GetRate(start).Integrate(decayIntegral) * _termTransmission;
        }
        return dose;
    }

    /// <summary>
    /// Time after <paramref name="fromSeconds"/> at which <see cref="IntegrateAcuteDose"/> reaches a threshold. Returns
    /// <see cref="double.PositiveInfinity"/> if the dose can never reach it.
    /// </summary>
    public double ComputeTimeToAcuteDose(Sieverts acuteDose, double fromSeconds, double halfLife, Sieverts threshold)
    {
        if (acuteDose >= threshold)
        {
            return 0;
        }

        // An upper bound on the reachable dose lets unreachable thresholds return infinity without
        // any search.
        if (ComputeAcuteDoseBound(acuteDose, fromSeconds, halfLife) < threshold)
        {
            return double.PositiveInfinity;
        }

        double settle = fromSeconds;
        double decayRate = 0;
        foreach (var term in _terms)
        {
            if (!(term.DecayRate > 0))
            {
                continue;
            }

            // The settle time is the latest time at which any decaying term has settled; terms
            // with no positive decay are left out.
            settle = Math.Max(settle, Math.Max(term.StartSeconds, fromSeconds) + SETTLED_DECAYS / term.DecayRate);
            decayRate = Math.Max(decayRate, term.DecayRate);
        }

        if (settle > fromSeconds)
        {
            // Bracket the root across the residual transient before evaluating the closed-form steady tail.
            int samples = (int)Math.Clamp(Math.Ceiling((settle - fromSeconds) * decayRate * SAMPLES_PER_DECAY),
                1, MAX_SAMPLES);
            double step = (settle - fromSeconds) / samples;
            double early = fromSeconds;
            for (int i = 1; i <= samples; i++)
            {
                double late = fromSeconds + i * step;
                if (IntegrateAcuteDose(acuteDose, fromSeconds, late, halfLife) >= threshold)
                {
                    return BisectThreshold(acuteDose, fromSeconds, early, late, halfLife, threshold) - fromSeconds;
                }
                early = late;
            }
        }

        // Once the terms have settled, only the steady rate matters and the remaining time has a
        // closed form.
        double tail = Radiation.ComputeTimeToAcuteDose(IntegrateAcuteDose(acuteDose, fromSeconds, settle, halfLife),
            _steady, halfLife, threshold);
        return settle - fromSeconds + tail;
    }

    private double BisectThreshold(Sieverts acuteDose, double fromSeconds, double early, double late,
        double halfLife, Sieverts threshold)
    {
        // Sixty-four halvings shrink the bracket to below double precision for any finite span.
        for (int i = 0; i < THRESHOLD_ITERATIONS; i++)
        {
            double mid = 0.5 * (early + late);
            if (IntegrateAcuteDose(acuteDose, fromSeconds, mid, halfLife) >= threshold)
            {
                late = mid;
            }
            else
            {
                early = mid;
            }
        }
        return late;
    }

    private Sieverts ComputeAcuteDoseBound(Sieverts acuteDose, double fromSeconds, double halfLife)
    {
        // The steady contribution is bounded by rate times the mean life, halfLife / ln 2.
        Sieverts dose = Sieverts.Max(acuteDose, _steady.Integrate(halfLife / Math.Log(2)));
        foreach (var term in _terms)
        {
            SievertsPerSecond rate = term.GetRate(Math.Max(fromSeconds, term.StartSeconds)) * _termTransmission;
            if (rate > 0)
            {
                // A positive term that does not decay has no finite bound, so NaN is used and
                // makes the bound comparison fail.
                dose += term.DecayRate > 0 ? rate.Integrate(1 / term.DecayRate) : Sieverts.NaN;
            }
        }
        return dose;
    }

    /// <summary>
    /// Exact integral of exp(-rate * t) for t from zero to the span, stable for small exponents.
    /// </summary>
    private static double ComputeDecayedSpan(double rate, double span)
    {
        double exponent = -rate * span;
        // Near zero, exp(x) - 1 loses precision, so a second-order series is used; at x = 1e-7 it
        // gives 1.000000050e-7.
        double numerator = Math.Abs(exponent) < 1e-6 ? exponent * (1 + 0.5 * exponent) : Math.Exp(exponent) - 1;
        // A zero rate gives an integral equal to the span, avoiding a division by zero.
        return rate == 0 ? span : -numerator / rate;
    }
}
