/*
 * Models geomagnetic storms at a body from its star's eruptions. Each eruption that reaches the
 * body becomes a cloud pass with a sheath and then a cloud; their speed and southward field give a
 * coupling that drives the ring current through a half-hour replay. Get and GetEffects are the
 * entry points: each keeps the last instant or span per body in a static list, and Compute builds
 * answers from a per-body PassHistory whose records stay sorted by eruption index and trimmed to a
 * lookback window. Each hit pass is also replayed alone to find when it starts an outer-belt
 * storm, whose log flux changes add up. All caches are static lists shared by every caller.
 */
using System.Runtime.InteropServices;

namespace DORDEREN;

/// <summary>
/// Geomagnetic storms that a star's eruptions drive at each body: the
/// ring current, the coupling that feeds it, and what both do to the
/// magnetosphere and its outer radiation belt.
/// </summary>
public static partial class StormState
{
    /// <summary>
    /// These are the durations at 1 AU. TryGetPass stretches both by distance in AU to the 0.8
    /// power, so at 4 AU the sheath lasts about 12 h × 3.03 ≈ 36 h.
    /// </summary>
    public const double SHEATH_SECONDS = 12.0 * 3600.0;
    public const double CLOUD_SECONDS = 19.0 * 3600.0;

    private const double DURATION_DISTANCE_POWER = 0.8;
    /// <summary>
    /// The field falls with distance to the −1.5 power, so at 4 AU the field scale is 0.7 × 0.125 =
    /// 0.0875 before the axial factor.
    /// </summary>
    private const double FIELD_DISTANCE_POWER = -1.5;

    private const double FIELD_SCALE = 0.7;

    private const double SHEATH_SOUTHWARD_SHARE = 0.5;

    /// <summary>
    /// A cloud is bipolar when its hash draw falls below 0.64. The rest are unipolar and are
    /// southward with probability 7/12.
    /// </summary>
    private const double BIPOLAR_FRACTION = 0.64;
    private const double UNIPOLAR_SOUTH_FRACTION = 7.0 / 12.0;

    /// <summary>Share of bipolar clouds that lead with the cycle's favoured
    /// polarity.</summary>
    private const double FAVOURED_LEAD_FRACTION = 0.74;

    /// <summary>Coupling below which the ring current gets no injection.</summary>
    private const double INJECTION_THRESHOLD = 0.49;

    /// <summary>-4.4 nT/h per unit coupling above the threshold, per second.</summary>
    private const double INJECTION_PER_FIELD = -0.0012222222222222224;

    /// <summary>Earth's equatorial surface field in microtesla.</summary>
    public const double EARTH_EQUATORIAL_FIELD_MICROTESLA = 30.0;

    /// <summary>Four days of history replayed to rebuild the ring current.</summary>
    public const double REPLAY_SECONDS = 96.0 * 3600.0;

    /// <summary>
    /// This half-hour grid is shared by the replay, the belt-onset search and the belt mean. The
    /// replay's 96 hours take 192 steps.
    /// </summary>
    private const double REPLAY_STEP_SECONDS = 1800.0;

    /// <summary>
    /// Compute never averages over more than this span before the query.
    /// </summary>
    public const double MAX_MEAN_SECONDS = 2.0 * 24.0 * 3600.0;

    public const double MIN_MEAN_SECONDS = 30.0 * 60.0;

    /// <summary>
    /// Each per-body cache is emptied entirely once it holds this many bodies, rather than losing
    /// one entry.
    /// </summary>
    private const int MAX_CACHED_BODIES = 64;

    /// <summary>Ring current, in Earth-equivalent nanotesla, at which a storm
    /// starts to reshape the outer belt.</summary>
    private const double BELT_STORM_RING_CURRENT = -50.0;
    /// <summary>
    /// ComputeOuterBeltLog raises the belt for an outcome draw below 0.53 and lowers it from 0.53
    /// up to 0.72, so about 19% are lowered; the rest leave it unchanged.
    /// </summary>
    private const double BELT_RAISED_FRACTION = 0.53;
    private const double BELT_LOWERED_FRACTION = 0.19;
    /// <summary>
    /// The dropout recovers with a one-day time constant, and the recovered change then decays with
    /// a seven-day one.
    /// </summary>
    private const double BELT_RECOVERY_SECONDS = 24.0 * 3600.0;
    private const double BELT_RELAX_SECONDS = 7.0 * 24.0 * 3600.0;
    /// <summary>
    /// Eruptions this far back, plus travel and passage time, are kept so their belt storms can
    /// still add to the flux.
    /// </summary>
    private const double BELT_LOOKBACK_SECONDS = 35.0 * 24.0 * 3600.0;

    /// <summary>
    /// Distinct salts give independent hash draws per eruption for the sheath sign, the cloud's
    /// bipolar test, its lead order, and the belt outcome and size.
    /// </summary>
    private const uint SHEATH_SALT = 46273u;
    private const uint CLOUD_BIPOLAR_SALT = 46274u;
    private const uint CLOUD_LEAD_SALT = 46275u;
    private const uint BELT_OUTCOME_SALT = 46276u;
    private const uint BELT_SIZE_SALT = 46277u;

    /// <summary>How long after an eruption the body's position is taken for
    /// its pass.</summary>
    private const double PASS_POSITION_DELAY_SECONDS = 2.0 * 24.0 * 3600.0;

    /// <summary>
    /// These are logs of flux factors: a dropout to 1/100 of the flux, and recovered changes
    /// between ×2 and ×10.
    /// </summary>
    private static readonly double BELT_DROPOUT_LOG = Math.Log(100.0);
    private static readonly double BELT_MIN_OUTCOME_LOG = Math.Log(2.0);
    private static readonly double BELT_MAX_OUTCOME_LOG = Math.Log(10.0);

    /// <summary>
    /// This scratch list holds the passes inside the replay window. It is refilled on each Compute
    /// call, so its contents hold only for that call.
    /// </summary>
    private static readonly List<CloudPass> _passes = [];
    /// <summary>
    /// Each list has one entry per body: the last instant asked of Get and the last span asked of
    /// GetEffects.
    /// </summary>
    private static readonly List<Sample> _samples = [];
    private static readonly List<MeanSample> _meanSamples = [];
    private static readonly List<PassHistory> _histories = [];

    private readonly record struct Sample(Celestial Body, double Seconds, Storm Storm);

    private readonly record struct MeanSample(Celestial Body, double FromSeconds, double Seconds, StormEffects Effects);

    /// <summary>One body's passes, remembered between <see cref="Get"/> calls.</summary>
    private sealed class PassHistory
    {
        public readonly Celestial Body;
        public StellarBody? Star;
        public readonly Func<double, double3> BodyFromStarAt;
        public readonly Func<double, double> AlignmentAt;
        public readonly List<PassRecord> Records = [];

        public PassHistory(Celestial body)
        {
            Body = body;
            // The lambda reads Star when invoked, so it uses whichever star Compute last assigned
            // to this history.
            BodyFromStarAt = seconds => GetBodyFromStarAt(Body, Star, seconds);
            AlignmentAt = seconds =>
                ComputeAlignment(Body, Body.BodyTemplate.MagnetosphereReference, seconds);
        }
    }

    /// <summary>One eruption's pass and the outer-belt storm it started.</summary>
    internal struct PassRecord
    {
        public Eruption Eruption;
        /// <summary>
        /// When TryGetPass found no pass this is false. The record still stays in the list, so the
        /// eruption is not evaluated again.
        /// </summary>
        public bool Hit;
        public CloudPass Pass;

        /// <summary>When the belt storm began, or <see cref="double.NaN"/>.</summary>
        public double Onset;

        /// <summary>The onset is known or the cloud has gone by; no need to
        /// look again.</summary>
        public bool Settled;
    }

    /// <returns>
    /// False when the eruption misses the body or never arrives.
    /// </returns>
    public static bool TryGetPass(
        SpaceWeather weather,
        in Eruption eruption,
        double starRadius,
        double3 bodyFromStarEcl,
        out CloudPass pass)
    {
        // default leaves the out value zeroed on both failure paths.
        pass = default;

        double aimOffset = CmeFlight.GetAimOffset(weather, in eruption, bodyFromStarEcl);
        // An aim offset of 0.6 leaves 0.64 of the field. An offset of 1 or more leaves nothing and
        // counts as a miss.
        double axial = 1.0 - aimOffset * aimOffset;
        double distance = bodyFromStarEcl.Length();

        // The negated comparison also rejects a NaN axial factor.
        if (!(axial > 0.0) || !CmeFlight.TryGetArrival(
            weather, in eruption, starRadius, distance, out double arrival, out double speedKmPerSec))
        {
            return false;
        }

        // This converts metres to astronomical units, taking 1 AU as 1.495978707e11 m.
        double au = distance / 1.495978707e11;

        double durationScale = double.Pow(au, DURATION_DISTANCE_POWER);

        double fieldScale = FIELD_SCALE
            * double.Pow(au, FIELD_DISTANCE_POWER)
            * axial;

        double windSpeed = weather.WindSpeedKilometersPerSecond;

        uint hash = weather.SeedHash;

        // The sheath field grows with the cloud's speed above the background wind. It is halved
        // for the southward share and scaled by a signed hash draw. For a 1000 km/s cloud in a 400
        // km/s wind, head-on at 1 AU: (0.049 × 600 + 6.43) × 0.7 × 0.5 ≈ 12.5 before the draw.
        double sheathField = (0.049 * Math.Max(0.0, speedKmPerSec - windSpeed) + 6.43)
            * fieldScale
            * SHEATH_SOUTHWARD_SHARE
            * SpaceWeatherHash.Signed(hash, eruption.Index, SHEATH_SALT);
        // The cloud field is a magnitude passed along with the drawn cloud type. At 1000 km/s,
        // head-on at 1 AU, it is (47 − 1.1) × 0.7 ≈ 32.1. It is zero below about 23.4 km/s.
        double cloudField = Math.Max(0.0, 0.047 * speedKmPerSec - 1.1) * fieldScale;
        // The cloud starts where the sheath ends, so the pass runs from the shock to the cloud's
        // end with no gap.
        double cloudStart = arrival + SHEATH_SECONDS * durationScale;

        pass = new CloudPass(
            arrival,
            speedKmPerSec,
            sheathField,
            cloudStart,
            cloudStart + CLOUD_SECONDS * durationScale,
            cloudField,
            DrawType(weather, in eruption, arrival));
        return true;
    }

    private static CloudType DrawType(SpaceWeather weather, in Eruption eruption, double seconds)
    {
        uint hash = weather.SeedHash;
        double lead = SpaceWeatherHash.Unit(hash, eruption.Index, CLOUD_LEAD_SALT);
        if (SpaceWeatherHash.Unit(hash, eruption.Index, CLOUD_BIPOLAR_SALT) >= BIPOLAR_FRACTION)
        {
            return lead < UNIPOLAR_SOUTH_FRACTION ? CloudType.South : CloudType.North;
        }

        long cycle = weather.GetCycle(seconds, out bool reversed);
        // A bipolar cloud leads south 74% of the time when the cycle's parity matches the reversed
        // flag, and 26% otherwise. With no cycle defined, either order is equally likely.
        double southFirst = weather.Cycle is null
            ? 0.5
            : (cycle % 2L == 0L) == reversed ? FAVOURED_LEAD_FRACTION : 0.26;
        return lead < southFirst ? CloudType.SouthThenNorth : CloudType.NorthThenSouth;
    }

    /// <summary>The solar-wind coupling the passes deliver at
    /// <paramref name="seconds"/>: speed times the southward field the
    /// magnetic axis sees.</summary>
    public static double ComputeCoupling(ReadOnlySpan<CloudPass> passes, double seconds,
        double windSpeed, double alignment, out double southwardField)
    {
        double northward = 0.0;
        double speed = windSpeed;
        // The fields of every pass active at that time add together. The speed is the fastest of
        // those passes and the background wind.
        foreach (CloudPass pass in passes)
        {
            if (seconds < pass.ShockSeconds || seconds >= pass.CloudEndSeconds) continue;

            northward += pass.GetNorthwardField(seconds);
            speed = Math.Max(speed, pass.SpeedKilometersPerSecond);
        }

        // Once the field is projected onto the magnetic axis, only a net southward component
        // counts. An alignment of −1 turns a northward field southward.
        southwardField = Math.Max(0.0, -northward * alignment);
        // A 500 km/s wind with a southward field of 10 gives a coupling of 5.
        return 0.001 * speed * southwardField;
    }

    /// <summary>Advances the ring current by <paramref name="seconds"/> under
    /// a constant coupling, with a decay time that shortens as the coupling
    /// grows.</summary>
    public static double Step(double ringCurrent, double coupling, double seconds)
    {
        // Injection happens only above 0.49. A coupling of 5 gives −0.00122 × 4.51 ≈ −0.00551 per
        // second.
        double injection = coupling > INJECTION_THRESHOLD
            ? INJECTION_PER_FIELD * (coupling - INJECTION_THRESHOLD)
            : 0.0;
        // The decay time is in seconds. At zero coupling it is 2.4 h × e^(9.74/4.69) ≈ 19.1 h; at
        // a coupling of 5 it is about 6.6 h.
        double decay = 2.4 * Math.Exp(9.74 / (4.69 + coupling)) * 3600.0;
        double retained = Math.Exp(-seconds / decay);
        // This is the exact solution for a constant coupling: the old value decays while the
        // current relaxes toward injection × decay. At a coupling of 5 that steady state is about
        // −0.00551 × 23600 ≈ −130.
        return ringCurrent * retained + injection * decay * (1.0 - retained);
    }

    /// <summary>The magnetic north axis's ecliptic-normal component, flipped
    /// for a reversed field.</summary>
    public static double ComputeAlignment(Celestial body, MagnetosphereReference magnetosphere, double seconds)
    {
        // The dipole's +Z is carried through the body-fixed frame into the CCE frame at the given
        // time.
        double3 axis = Double3Ex.Transform(
            Double3Ex.Transform(double3.UnitZ, magnetosphere.Mag2Ccf),
            body.GetCcf2Cce(new UniverseTime(seconds)));
        return magnetosphere.Polarity == MagneticPolarity.Reversed ? -axis.Z : axis.Z;
    }

    /// <summary>The storm at <paramref name="seconds"/>, cached per body.</summary>
    public static Storm Get(Celestial body, double seconds)
    {
        // The cache holds one instant per body, matched by exact time. A different time for the
        // same body replaces the entry.
        foreach (Sample sample in _samples)
        {
            if (ReferenceEquals(sample.Body, body) && sample.Seconds == seconds) return sample.Storm;
        }

        // Passing the same time twice gives an empty span, so Compute skips the mean.
        Storm storm = Compute(body, seconds, seconds, out _);
        for (int n = 0; n < _samples.Count; n++)
        {
            if (ReferenceEquals(_samples[n].Body, body))
            {
                _samples[n] = new Sample(body, seconds, storm);
                return storm;
            }
        }

        // When the cache is full, the whole cache is dropped.
        if (_samples.Count >= MAX_CACHED_BODIES) _samples.Clear();

        _samples.Add(new Sample(body, seconds, storm));
        return storm;
    }

    /// <summary>The storm's effects averaged from <paramref name="fromSeconds"/>
    /// to <paramref name="seconds"/>, or those of the moment when the span is
    /// empty.</summary>
    public static StormEffects GetEffects(Celestial body, double fromSeconds, double seconds)
    {
        // The negated test also catches NaN bounds. An empty or reversed span falls back to the
        // instant's effects from Get.
        if (!(fromSeconds < seconds))
        {
            Storm storm = Get(body, seconds);
            return new StormEffects(
                ComputeStandoffScale(storm.SouthwardField),
                ComputeCutoffShift(storm.RingCurrent),
                storm.OuterBeltScale);
        }

        foreach (MeanSample sample in _meanSamples)
        {
            if (ReferenceEquals(sample.Body, body) && sample.FromSeconds == fromSeconds && sample.Seconds == seconds)
            {
                return sample.Effects;
            }
        }

        // Compute's storm is discarded and only the mean is kept. The mean stays Quiet if Compute
        // returns early.
        Compute(body, fromSeconds, seconds, out StormEffects effects);
        var entry = new MeanSample(body, fromSeconds, seconds, effects);
        for (int n = 0; n < _meanSamples.Count; n++)
        {
            if (ReferenceEquals(_meanSamples[n].Body, body))
            {
                _meanSamples[n] = entry;
                return effects;
            }
        }

        if (_meanSamples.Count >= MAX_CACHED_BODIES) _meanSamples.Clear();

        _meanSamples.Add(entry);
        return effects;
    }

    private static Storm Compute(Celestial body, double fromSeconds, double seconds, out StormEffects mean)
    {
        mean = StormEffects.Quiet;
        MagnetosphereReference? magnetosphere = body.BodyTemplate.MagnetosphereReference;
        // A body is quiet when it has no magnetosphere, has a corotating flow pressure set, or has
        // no star supplying a wind.
        if (magnetosphere is null
            || magnetosphere.CorotatingFlowPressure is not null
            || !Radiation.TryGetWindStar((IParentBody)body, out var star, out var bodyFromStar))
        {
            return Storm.Quiet;
        }

        SpaceWeather weather = star.BodyTemplate.SpaceWeather;
        if (weather.Eruptions is null) return Storm.Quiet;

        double distance = bodyFromStar.Length();
        double replayFrom = seconds - REPLAY_SECONDS;
        // This is the earliest eruption that can still matter: the belt lookback, plus travel at
        // half the background wind, plus sheath and cloud time stretched by distance. At 1 AU with
        // a 400 km/s wind, that is 35 d + about 8.7 d + 31 h.
        double earliest = seconds - BELT_LOOKBACK_SECONDS
            - distance / (0.5 * weather.WindSpeedKilometersPerSecond * 1000.0)
            - (SHEATH_SECONDS + CLOUD_SECONDS) * Math.Pow(distance / 1.495978707e11, DURATION_DISTANCE_POWER);

        PassHistory history = GetHistory(body);
        // A change of wind star discards every record, since each pass was computed for the old
        // star.
        if (!ReferenceEquals(history.Star, star))
        {
            history.Star = star;
            history.Records.Clear();
        }

        List<PassRecord> records = UpdateRecords(
            history.Records, weather, star.MeanRadius, earliest, seconds, history.BodyFromStarAt);
        double windSpeed = weather.WindSpeedKilometersPerSecond;
        // This converts the ring current to Earth-equivalent values. A 60 µT body gets 0.5.
        double fieldRatio = EARTH_EQUATORIAL_FIELD_MICROTESLA / magnetosphere.EquatorialFieldMicroTesla.Value;
        double beltLog = 0.0;

        _passes.Clear();
        // Records are edited in place through the span, so Settled and Onset persist in the
        // history. The list must not change size during the loop.
        Span<PassRecord> span = CollectionsMarshal.AsSpan(records);
        for (int n = 0; n < span.Length; n++)
        {
            ref PassRecord record = ref span[n];
            // Misses are skipped, and so are passes whose shock is still ahead.
            if (!record.Hit || record.Pass.ShockSeconds > seconds) continue;

            // Only passes still running inside the 96-hour replay window feed the ring current.
            if (record.Pass.CloudEndSeconds > replayFrom) _passes.Add(record.Pass);

            if (!record.Settled)
            {
                // A pass settles once its onset is found or its cloud has ended. Until then, the
                // onset search reruns on every call.
                record.Settled = TryGetOuterBeltOnset(body, magnetosphere, in record.Pass, windSpeed, fieldRatio,
                        seconds, out record.Onset)
                    || record.Pass.CloudEndSeconds <= seconds;
            }

            // A NaN onset fails this test, so a pass with no belt storm adds nothing.
            if (record.Onset <= seconds)
            {
                beltLog += ComputeOuterBeltLog(weather, in record.Eruption, seconds - record.Onset);
            }
        }

        double meanFrom = Math.Max(fromSeconds, seconds - MAX_MEAN_SECONDS);
        ReadOnlySpan<CloudPass> passes = CollectionsMarshal.AsSpan(_passes);
        double ringCurrent = Replay(passes, windSpeed, fieldRatio, history.AlignmentAt, meanFrom, seconds,
            out double meanStandoffScale, out double meanCutoffShift);
        // Only the instant's southward field is needed here; the coupling value is dropped.
        ComputeCoupling(passes, seconds, windSpeed, history.AlignmentAt(seconds), out double southwardField);

        if (meanFrom < seconds)
        {
            mean = new StormEffects(meanStandoffScale, meanCutoffShift,
                ComputeMeanOuterBeltScale(weather, CollectionsMarshal.AsSpan(records), meanFrom, seconds));
        }

        // Belt logs add, so overlapping storms multiply the flux. Two storms both at onset give
        // e^(−2 ln 100) = 1/10000.
        return new Storm(ringCurrent * fieldRatio, southwardField, Math.Exp(beltLog));
    }

    /// <summary>The outer belt's flux scale averaged from <paramref name="fromSeconds"/> to
    /// <paramref name="seconds"/>, taken at the middle of each step of the replay's half-hour grid
    /// and weighted by the step's overlap with the span.</summary>
    private static double ComputeMeanOuterBeltScale(SpaceWeather weather, ReadOnlySpan<PassRecord> records,
        double fromSeconds, double seconds)
    {
        double sum = 0.0;
        // Steps start at the grid line at or before fromSeconds, and the first and last steps are
        // clipped to the span. From 100 s to 4000 s, the three pieces weigh 1700, 1800 and 400.
        for (double step = Math.Floor(fromSeconds / REPLAY_STEP_SECONDS) * REPLAY_STEP_SECONDS;
             step < seconds; step += REPLAY_STEP_SECONDS)
        {
            double start = Math.Max(step, fromSeconds);
            double end = Math.Min(step + REPLAY_STEP_SECONDS, seconds);
            double midpoint = 0.5 * (start + end);
            double beltLog = 0.0;
            foreach (ref readonly PassRecord record in records)
            {
                // As for the instant: only hits whose belt storm has begun by then count.
                if (record.Hit && record.Onset <= midpoint)
                    beltLog += ComputeOuterBeltLog(weather, in record.Eruption, midpoint - record.Onset);
            }
            sum += Math.Exp(beltLog) * (end - start);
        }

        // Dividing by the span turns the weighted sum into a time average. Compute calls this only
        // for a non-empty span.
        return sum / (seconds - fromSeconds);
    }

    /// <returns>
    /// The ring current after replaying the passes up to
    /// <paramref name="seconds"/>, with the standoff and cutoff effects
    /// averaged from <paramref name="fromSeconds"/>.
    /// </returns>
    internal static double Replay(ReadOnlySpan<CloudPass> passes,
        double windSpeed, double fieldRatio, Func<double, double> alignmentAt,
        double fromSeconds, double seconds, out double meanStandoffScale,
        out double meanCutoffShift)
    {
        meanStandoffScale = 1.0;
        meanCutoffShift = 0.0;
        // With no passes there is no ring current, and the means stay quiet.
        if (passes.IsEmpty) return 0.0;

        double ringCurrent = 0.0;
        double standoffSum = 0.0;
        double cutoffSum = 0.0;

        for (double step = Math.Floor((seconds - REPLAY_SECONDS) / REPLAY_STEP_SECONDS) * REPLAY_STEP_SECONDS;
             step < seconds; step += REPLAY_STEP_SECONDS)
        {
            // The last step is shortened to end exactly at seconds.
            double length = Math.Min(REPLAY_STEP_SECONDS, seconds - step);
            double midpoint = step + length * 0.5;
            double holding = ringCurrent;
            // The coupling at each step's midpoint is held for the whole step.
            ringCurrent = Step(ringCurrent,
                ComputeCoupling(passes, midpoint, windSpeed, alignmentAt(midpoint), out double southwardField), length);

            // Portion is the part of the step after fromSeconds. Steps lying wholly before it add
            // nothing to the means.
            double portion = step + length - double.Max(step, fromSeconds);
            if (portion > 0.0)
            {
                standoffSum += ComputeStandoffScale(southwardField) * portion;
                // The cutoff uses the average of the current at the step's two ends, scaled to
                // Earth-equivalent.
                cutoffSum += ComputeCutoffShift(0.5 * (holding + ringCurrent) * fieldRatio) * portion;
            }
        }

        if (fromSeconds < seconds)
        {
            double over = seconds - fromSeconds;
            meanStandoffScale = standoffSum / over;
            meanCutoffShift = cutoffSum / over;
        }

        return ringCurrent;
    }

    private static PassHistory GetHistory(Celestial body)
    {
        foreach (var candidate in _histories)
        {
            if (ReferenceEquals(candidate.Body, body)) return candidate;
        }

        if (_histories.Count >= MAX_CACHED_BODIES) _histories.Clear();

        var history = new PassHistory(body);
        _histories.Add(history);
        return history;
    }

    /// <summary>Ascending by eruption index, which the sampler assigns in
    /// time order.</summary>
    internal static List<PassRecord> UpdateRecords(
        List<PassRecord> records, SpaceWeather weather, double starRadius,
        double earliest, double seconds, Func<double, double3> bodyFromStarAt)
    {
        // This compacts the list in place, dropping records older than earliest and keeping the
        // order.
        int kept = 0;
        for (int n = 0; n < records.Count; n++)
        {
            if (records[n].Eruption.Seconds >= earliest) records[kept++] = records[n];
        }

        records.RemoveRange(kept, records.Count - kept);
        ReadOnlySpan<Eruption> eruptions =
            weather.SignificantEruptions.Update(weather, seconds);
        for (int n = 0; n < eruptions.Length; n++)
        {
            Eruption eruption = eruptions[n];
            // Eruptions after the query or before the window are ignored.
            if (eruption.Seconds > seconds || eruption.Seconds < earliest) continue;

            int hit = FindRecord(records, eruption.Index);
            if (hit < 0)
            {
                var record = new PassRecord { Eruption = eruption, Onset = double.NaN };
                record.Hit = TryGetPass(weather, in eruption, starRadius,
                    bodyFromStarAt(eruption.Seconds + PASS_POSITION_DELAY_SECONDS), out record.Pass);
                // A miss from FindRecord is the complement of the insertion point, so ~hit keeps
                // the list sorted by index. Records already present are not recomputed.
                records.Insert(~hit, record);
            }
        }

        return records;
    }

    private static int FindRecord(List<PassRecord> records, long index)
    {
        int low = 0;
        int high = records.Count - 1;
        while (low <= high)
        {
            // Precedence makes this (low + high) >> 1.
            int mid = low + high >> 1;
            var candidate = records[mid].Eruption.Index;
            if (candidate == index) return mid;

            if (candidate < index) low = mid + 1;
            else high = mid - 1;
        }

        // A miss returns the complement of where the index would go, which is always negative.
        return ~low;
    }

    private static double3 GetBodyFromStarAt(Celestial body, StellarBody? star, double seconds)
    {
        var time = new UniverseTime(seconds);
        // Orbiters are placed at the given time. Other bodies use their position with no time
        // argument.
        double3 bodyPositionEcl = body is IOrbiter bodyOrbiter ? bodyOrbiter.GetPositionEcl(time) : body.GetPositionEcl();
        double3 starPositionEcl = star is IOrbiter starOrbiter ? starOrbiter.GetPositionEcl(time) : star!.GetPositionEcl();
        return bodyPositionEcl - starPositionEcl;
    }

    /// <summary>Replays one pass on its own to find when its ring current
    /// first reaches <see cref="BELT_STORM_RING_CURRENT"/>.</summary>
    private static bool TryGetOuterBeltOnset(Celestial body, MagnetosphereReference magnetosphere,
        in CloudPass pass, double windSpeed, double fieldRatio, double seconds, out double onset)
    {
        CloudPass single = pass;
        // A one-element span over a local copy lets ComputeCoupling see this pass alone.
        var passes = new ReadOnlySpan<CloudPass>(in single);
        double ringCurrent = 0.0;
        // Steps run from the shock on the half-hour grid until the cloud ends or the query time is
        // reached, whichever comes first.
        for (double step = pass.ShockSeconds; step < pass.CloudEndSeconds && step < seconds; step += REPLAY_STEP_SECONDS)
        {
            // Unlike in Replay, every step here is full length.
            double midpoint = step + 0.5 * REPLAY_STEP_SECONDS;
            ringCurrent = Step(ringCurrent,
                ComputeCoupling(passes, midpoint, windSpeed, ComputeAlignment(body, magnetosphere, midpoint), out _),
                REPLAY_STEP_SECONDS);
            if (ringCurrent * fieldRatio <= BELT_STORM_RING_CURRENT)
            {
                // Onset is the end of the first step that crosses the threshold. It can land up to
                // half an hour after seconds; it is then kept but not reported as found.
                onset = step + REPLAY_STEP_SECONDS;
                return onset <= seconds;
            }
        }

        onset = double.NaN;
        return false;
    }

    /// <summary>The natural log of the outer belt's flux change
    /// <paramref name="sinceOnset"/> seconds into a storm: a dropout that
    /// recovers into a raised, lowered or unchanged belt, which then relaxes.</summary>
    public static double ComputeOuterBeltLog(SpaceWeather weather, in Eruption eruption, double sinceOnset)
    {
        uint hash = weather.SeedHash;
        double outcome = SpaceWeatherHash.Unit(hash, eruption.Index, BELT_OUTCOME_SALT);
        // Two hash draws per eruption fix the outcome and its size, so for a given seed an
        // eruption always gives the same belt history. A size draw of 0.5 gives ln 2 + 0.5 × ln 5
        // ≈ 1.50, about ×4.5.
        double log = BELT_MIN_OUTCOME_LOG + (BELT_MAX_OUTCOME_LOG - BELT_MIN_OUTCOME_LOG)
            * SpaceWeatherHash.Unit(hash, eruption.Index, BELT_SIZE_SALT);
        double change = outcome < BELT_RAISED_FRACTION ? log : outcome < 0.72 ? -log : 0d;

        // At onset the log is −ln 100. After one day the dropout is −1.69, and a raised change of
        // 1.5 adds 1.5 × 0.632 × e^(−1/7) ≈ 0.82.
        double functionOfTime = 1d - Math.Exp(-sinceOnset / BELT_RECOVERY_SECONDS);
        double dropout = -BELT_DROPOUT_LOG * (1d - functionOfTime);
        double relaxation = change * functionOfTime * Math.Exp(-sinceOnset / BELT_RELAX_SECONDS);
        return dropout + relaxation;
    }

    /// <summary>The wind speed and northward field at a position: the
    /// background wind plus every cloud passing over it at
    /// <paramref name="seconds"/>.</summary>
    /// <param name="northwardField">Positive northward.</param>
    public static void GetWindAt(SpaceWeather weather, double starRadius, double3 fromStarEcl,
        double seconds, out double speed, out double northwardField)
    {
        speed = weather.WindSpeedKilometersPerSecond;
        northwardField = 0d;
        if (weather.Eruptions is not null)
        {
            double distance = fromStarEcl.Length();
            // This is the same window as in Compute but without the belt lookback.
            double earliest = seconds - distance / (0.5 * speed * 1000d)
                - (SHEATH_SECONDS + CLOUD_SECONDS)
                    * Math.Pow(distance / 1.495978707e11, DURATION_DISTANCE_POWER);

            ReadOnlySpan<Eruption> eruptions = weather.SignificantEruptions.Update(weather, seconds);
            for (int n = 0; n < eruptions.Length; n++)
            {
                Eruption eruption = eruptions[n];
                if (eruption.Seconds > seconds || eruption.Seconds < earliest) continue;
                // Each pass is evaluated at the given position and time, with no caching or
                // records.
                if (!TryGetPass(weather, in eruption, starRadius, fromStarEcl, out CloudPass pass)) continue;
                if (seconds < pass.ShockSeconds || seconds >= pass.CloudEndSeconds) continue;

                speed = Math.Max(speed, pass.SpeedKilometersPerSecond);
                northwardField += pass.GetNorthwardField(seconds);
            }
        }
    }

    /// <returns>The dayside standoff as a ratio to the one with no southward
    /// field.</returns>
    public static double ComputeStandoffScale(double southwardField)
    {
        // The denominator makes zero southward field give exactly 1, since 0.184 × 8.14 = 1.49776.
        // A southward field of 20 gives about 8.96 / 11.39 ≈ 0.79.
        return (10.22 + 1.29 * Math.Tanh(0.184 * (8.14 - southwardField)))
            / (10.22 + 1.29 * Math.Tanh(1.49776));
    }

    /// <returns>How far, in radians, the ring current moves the cutoff
    /// latitude.</returns>
    public static double ComputeCutoffShift(double ringCurrent)
    {
        // Only a negative ring current moves the cutoff. −95.55 gives 5 degrees, about 0.087 rad.
        return Math.Max(0.0, -ringCurrent / 19.11) * (Math.PI / 180.0);
    }

    public static double ComputeOvalShift(double ringCurrent)
    {
        // The shift is measured from the quiet edge, so a zero ring current gives zero shift.
        return ComputeOvalEdge(ringCurrent) - ComputeOvalEdge(0d);
    }

    private static double ComputeOvalEdge(double ringCurrent)
    {
        // The clamp keeps Acos's input within 0 to 1. A ring current of −100 gives
        // (111.75/2200)^(1/6) ≈ 0.609 and an edge of about 0.916 rad, against about 1.139 rad when
        // quiet.
        return double.Acos(Math.Pow(Math.Clamp((11.75 - ringCurrent) / 2200.0,
            0.0, 1.0), 1.0 / 6.0));
    }

    /// <returns>The gain over quiet: 1 + |Dst|/50, capped at ×10.</returns>
    public static double ComputeBrightnessScale(double ringCurrent)
    {
        // Positive values count as quiet, and −450 or below reaches the cap.
        return Math.Min(10.0, 1.0 + Math.Abs(Math.Min(0.0, ringCurrent)) / 50.0);
    }
}
