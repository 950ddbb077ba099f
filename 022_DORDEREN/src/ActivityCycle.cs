using System;
using System.Xml.Serialization;
using DORDEREN;

namespace DORDEREN;

// The deterministic magnetic activity cycle every environment layer rides: how long
// one period is, how its rise and fall are weighted, and each layer's own knob: the
// cosmic-ray swing across the cycle, and the wind's range and lag.
public class ActivityCycle
{
    // The period's random variation, read per cycle index, symmetric around the declared value.
    [XmlAttribute("PeriodSpread")]
    public double PeriodSpread;

    // The cycle-to-cycle variation in the crest: the peak's multiplier 1 + PeakSpread * d with d symmetric on [-1, 1), hashed from the star's seed and the cycle's index.
    [XmlAttribute("PeakSpread")]
    public double PeakSpread;

    // The second periodic modulation layer, composed over the cycle.
    [XmlElement("Modulation")]
    public CycleModulation? Modulation;

    // The cycle's declared mean activity.
    public const double MEAN_ACTIVITY = 0.5;

    // The per-layer salts, so a cycle's start and its peak draw independent variation streams from the one seed.
    private const uint START_SALT = 0x51A27u;
    /// <summary>
    /// These salts keep the start and peak draws for one cycle index from being correlated.
    /// </summary>
    private const uint PEAK_SALT = 0x9EA6u;

    private uint _seed;
    private double _startOffset;

    public void OnDataLoad(Mod mod, uint seed)
    {
        Period.OnDataLoad(mod);
        Modulation?.OnDataLoad(mod);
        _seed = seed;
        // By default the clock starts halfway up the rise; with a RiseFraction of 0.36, time 0
        // sits at phase 0.18. Period must be loaded before this line.
        _startOffset = (double.IsNaN(StartPhase) ? (0.5 * RiseFraction) : StartPhase) * Period.GetSeconds();
    }

    public double GetCosmicRayFactor(double seconds)
    {
        var depth = 1.0 - CosmicRayRatio;
        // The division by the value at mean activity makes the factor average near 1. A
        // CosmicRayRatio of 0.5 gives a depth of 0.5, a reading of 0.5 at activity 1 and a divisor
        // of 0.75, so about 0.67.
        return Math.Max(1.0 - depth * GetActivity(seconds), 0.0) / (1.0 - (depth * MEAN_ACTIVITY));
    }

    public double GetWindPressureFactor(double seconds)
    {
        var range = WindPressurePeakRatio - 1.0;
        // The lag is applied as 365-day years, which moves the wind crest later than the activity
        // crest.
        var shape = GetShape(seconds - WindPressurePeakLagYears * 31536000.0, out _);
        return (1.0 + range * shape) / (1.0 + range * MEAN_ACTIVITY);
    }

    // The activity level: the cycle shape scaled by this cycle's own hashed peak, times the optional modulation.
    public double GetActivity(double seconds)
    {
        var shape = GetShape(seconds, out var cycle) * GetPeak(cycle);
        var modulation = Modulation;
        return modulation == null ? shape : shape * (1.0 + modulation.Depth * Math.Sin(2.0 * Math.PI * seconds / modulation.Period.GetSeconds()));
    }

    // The cycle's place on its own clock: 0 at a trough, rising to the crest at RiseFraction and through the decline to the next trough.
    public double GetCyclePhase(double seconds)
    {
        return GetPhase(seconds, out _, out _);
    }

    // The phase machinery: offset the seconds by the start offset, take the cycle as the number of whole periods elapsed, correct it against the hashed cycle starts, and return the fraction of that cycle's length elapsed.
    private double GetPhase(double seconds, out long cycle, out double length)
    {
        var period = Period.GetSeconds();
        var position = seconds + _startOffset;
        // The floor division only estimates the cycle, since hashed starts move each boundary by
        // up to half the spread; at most one step corrects it because PeriodSpread is below 1.
        cycle = (long)Math.Floor(position / period);
        var start = GetCycleStart(cycle);
        if (position < start)
        {
            start = GetCycleStart(--cycle);
        }
        else if (position >= GetCycleStart(cycle + 1))
        {
            start = GetCycleStart(++cycle);
        }

        length = GetCycleStart(cycle + 1) - start;
        return (position - start) / length;
    }

    // The cycle's index: the count of whole cycles since the epoch, trough to trough, and whether activity is rising.
    public long GetCycle(double seconds, out bool rising)
    {
        rising = GetPhase(seconds, out var cycle, out _) < RiseFraction;
        return cycle;
    }

    // The time remaining to the next turning point, with its direction: the crest when rising, the cycle's end when falling.
    public double GetTimeToTurn(double seconds, out bool rising)
    {
        var phase = GetPhase(seconds, out _, out var length);
        rising = phase < RiseFraction;
        return (rising ? RiseFraction - phase : 1.0 - phase) * length;
    }

    // The cycle shape in [0, 1] at the given second: a squared sine over the rising fraction, a squared cosine over the falling.
    private double GetShape(double seconds, out long cycle)
    {
        double phase;
        double unused;
        phase = GetPhase(seconds, out cycle, out unused);
        if (phase < RiseFraction)
        {
            var up = Math.Sin(Math.PI / 2.0 * phase / RiseFraction);
            return up * up;
        }

        var down = Math.Cos(Math.PI / 2.0 * (phase - RiseFraction) / (1.0 - RiseFraction));
        return down * down;
    }

    // A cycle's hashed start: index plus a signed offset with half the spread as its range, so cycle_i opens within +/- PeriodSpread/2 * P of i*P.  Cycles zero and one start exactly on i*P, so the first cycle keeps its declared length.
    private double GetCycleStart(long cycle)
    {
        // The unsigned cast sends negative indices through the hash too, so only cycles 0 and 1
        // have unshifted starts.
        var shift = (ulong)cycle <= 1UL ? 0.0 : 0.5 * PeriodSpread * SpaceWeatherHash.Signed(_seed, cycle, START_SALT);
        return (cycle + shift) * Period.GetSeconds();
    }

    // A cycle's hashed crest: its own multiplier 1 + PeakSpread * d, d symmetric on [-1, 1) hashed from the star's seed and its index; the first cycle keeps its crest exact at 1.
    private double GetPeak(long cycle)
    {
        return cycle == 0L ? 1.0 : 1.0 + PeakSpread * SpaceWeatherHash.Signed(_seed, cycle, PEAK_SALT);
    }

    public bool IsValid()
    {
        return Period.GetSeconds() > 0.0
            && PeriodSpread >= 0.0 && PeriodSpread < 1.0
            && PeakSpread >= 0.0 && PeakSpread < 1.0
            && RiseFraction > 0.0 && RiseFraction < 1.0
            && (double.IsNaN(StartPhase) || StartPhase >= 0.0 && StartPhase < 1.0)
            && CosmicRayRatio > 0.0 && WindPressurePeakRatio > 0.0
            && WindPressurePeakLagYears >= 0.0
            && (Modulation == null || Modulation.IsValid());
    }

    // The cosmic-ray intensity swing: the ratio of cosmic-ray intensity at activity maximum to activity minimum.
    [XmlAttribute("CosmicRayRatio")]
    public double CosmicRayRatio = 1.0;

    // The wind pressure's crest-to-minimum ratio, and the years its crest lags the activity crest by.
    [XmlAttribute("WindPressurePeakRatio")]
    public double WindPressurePeakRatio = 1.0;

    [XmlAttribute("WindPressurePeakLagYears")]
    public double WindPressurePeakLagYears = 2.0;

    // The cycle's length, resolved from a declared duration.
    [XmlElement("Period")]
    public TimeSpanReference Period = new TimeSpanReference();

    // The fraction of the cycle leading from minimum up to the crest.
    [XmlAttribute("RiseFraction")]
    public double RiseFraction = 0.36d;

    // The cycle's starting phase as a fraction of one period: 0.5 * RiseFraction by default.
    [XmlAttribute("StartPhase")]
    public double StartPhase = double.NaN;
}
