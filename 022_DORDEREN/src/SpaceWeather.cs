using System.Xml.Serialization;
using DORDEREN;

namespace DORDEREN
{
    // A star's space-weather profile: the time-varying stellar wind and magnetic
    // activity (coronal-mass-ejection) environment all orbiting bodies share.
    // A body without one simply has no space weather.
    public class SpaceWeather
    {
        // The star's quiet (activity-minimum) space radiation at 1 AU, the ambient
        // floor of the deep-space dose rate.  The wind and CME layers modulate on
        // top of it.
        [XmlElement("QuietDoseRate")]
        public RadiationRateReference QuietDoseRate = RadiationRateReference.FromMilliSievertsPerDay(0.3d);

        // The ram pressure of the stellar wind at 1 AU, nanopascals.  The main driver
        // of the heliosphere's size.
        [XmlAttribute("WindPressureNanoPascals")]
        public double WindPressureNanoPascals = 2.0d;

        // The plasma speed of the wind, km/s -- ~400 for a sunlike wind.
        // Free input; not used by the math.
        [XmlAttribute("WindSpeedKilometersPerSecond")]
        public double WindSpeedKilometersPerSecond = 400.0d;

        // The optional seed for the star's hashed variation; empty uses the star's id.
        [XmlAttribute("Seed")]
        public string Seed = "";

        // The star's rotation period.  Free input; not used by the math.
        // Omitted for a non rotating star.
        [XmlElement("RotationPeriod")]
        public TimeSpanReference? RotationPeriod;

        // The tilt of the star's magnetic poles off its rotation axis.  Free input;
        // not used by the math.  Omitted for a star whose poles align with its rotation.
        [XmlElement("PoleTilt")]
        public RadianReference? PoleTilt;

        // The roll of the tilted pole about the rotation axis.  Free input; not used
        // by the math.  Omitted for a symmetric magnetic field (0).
        [XmlElement("PoleNode")]
        public RadianReference? PoleNode;

        // The deterministic magnetic activity cycle the wind, CMEs and cosmic rays
        // ride.  Omitted for a body whose space weather is static at every age.
        [XmlElement("Cycle")]
        public ActivityCycle? Cycle;

        // The star's eruption stream: its coronal mass ejections.  Omitted for a
        // static star with no eruptions.
        [XmlElement("Eruptions")]
        public Eruptions? Eruptions;

        // The star's active-region band in heliographic latitude.
        [XmlElement("ActiveRegions")]
        public ActiveRegions ActiveRegions = new ActiveRegions();

        // The significant-eruption detection window; runtime state, not serialized.
        [XmlIgnore]
        public readonly EruptionWindow SignificantEruptions = new EruptionWindow();

        // The per-star hash key: the star's own Seed, else its id.
        [XmlIgnore]
        public uint SeedHash { get; private set; }

        // The quiet dose rate at 1 AU, in sieverts per second.
        public SievertsPerSecond QuietDoseRateAtOneAu => QuietDoseRate.InSievertsPerSecond();

        // Bind the seed key and every nested profile to the mod its XML load ran under.
        public void OnDataLoad(Mod mod, string starId)
        {
            // Seed is hashed when non-empty and the star id otherwise, so two stars without a Seed
            // still draw separate variation.
            SeedHash = KeyHash.Make((Seed.Length > 0 ? Seed : starId).AsSpan()).Code;
            QuietDoseRate.OnDataLoad(mod);
            RotationPeriod?.OnDataLoad(mod);
            PoleTilt?.OnDataLoad(mod);
            PoleNode?.OnDataLoad(mod);
            // The cycle is given SeedHash, so the hash has to be set before this call.
            Cycle?.OnDataLoad(mod, SeedHash);
            ActiveRegions.OnDataLoad(mod);
            Eruptions?.OnDataLoad(mod);
        }

        // The wind pressure at 1 AU, in pascals.
        public double WindPressureAtOneAu => WindPressureNanoPascals * 1.0e-9d;

        // The stagnation radius in meters -- where the wind pressure, falling off with the square of distance, balances the interstellar pressure.
        public double HeliopauseRadius => 1.495978707e+11 * System.Math.Sqrt(WindPressureAtOneAu / 1.3660269107301416e-13);

        // -- Per-global-second readers (the body layers call these) --------
        //
        // level(t): the star's magnetic activity.  A body with no cycle sits
        // at the declared 0.5 mean activity, so its modulations read neutral.
        public double GetActivity(double seconds) => Cycle?.GetActivity(seconds) ?? global::DORDEREN.ActivityCycle.MEAN_ACTIVITY;

        // The CME rate in eruptions per day NOW: blends the star's own per-activity
        // rates with level(t).  Zero when the star declares no eruptions.
        public double GetCmesPerDay(double seconds)
        {
            // With no eruptions the rate is 0; otherwise it is linear in activity, so activity 0.5
            // with rates 1 and 5 gives 3 per day.
            var inactive = Eruptions;
            if (inactive == null)
            {
                return 0.0d;
            }
            // Activity can exceed 1 when the peak multiplier or modulation pushes it higher, and
            // then the rate goes past CmesPerDayAtMaximum.
            return inactive.CmesPerDayAtMinimum + (inactive.CmesPerDayAtMaximum - inactive.CmesPerDayAtMinimum) * GetActivity(seconds);
        }

        // Cosmic-ray intensity as a multiple of its cycle-mean, from the cycle -- 1 for a star with no cycle.
        public double GetCosmicRayFactor(double seconds) => Cycle?.GetCosmicRayFactor(seconds) ?? 1.0d;

        // The wind pressure at 1 AU as a multiple of its cycle-mean (1 = no cycle).
        public double GetWindPressureFactor(double seconds) => Cycle?.GetWindPressureFactor(seconds) ?? 1.0d;

        // The activity cycle's place on its own clock, 0 at a trough up through the crest to the next trough.
        public double GetCyclePhase(double seconds) => Cycle?.GetCyclePhase(seconds) ?? global::DORDEREN.ActivityCycle.MEAN_ACTIVITY;

        // The cycle's index (the count of whole cycles since the epoch) and whether activity is rising this instant.
        public long GetCycle(double seconds, out bool rising)
        {
            // Without a cycle the method returns index 0 with rising set to true.
            rising = true;
            return Cycle?.GetCycle(seconds, out rising) ?? 0;
        }

        // The star is valid when its quiet floor and wind are set and positive and
        // its optional rotation, poles, cycle, active regions, and eruptions all validate.
        public bool IsValid()
        {
            // Wind pressure may be zero, but wind speed must be strictly positive.
            return QuietDoseRate.IsValid()
                && WindPressureNanoPascals >= 0.0d
                && WindSpeedKilometersPerSecond > 0.0d
                && (RotationPeriod == null || RotationPeriod.GetSeconds() > 0.0d)
                && (PoleTilt == null || PoleTilt.IsValid())
                && (PoleNode == null || PoleNode.IsValid())
                && (Cycle == null || Cycle.IsValid())
                && ActiveRegions.IsValid()
                && (Eruptions == null || Eruptions.IsValid());
        }
    }

    // The star's hashed per-star random variation in the cycle and in the eruption stream: each drawn per cycle or per eruption index, a pure hashed read.
    public static class SpaceWeatherHash
    {
        // The avalanche mix: the star's seed crossed with a 64-bit index, multiplied
        // and xor-shifted out to a scrambled code.  Hashing the index rather than
        // seeding a generator means no RNG state, so every read is reproducible in
        // any order.  The constants are the splitmix64 golden-ratio increment and its
        // two finalizer multipliers.
        public static ulong Mix(uint seed, long index, uint salt)
        {
            // The seed fills the high 32 bits and the salt the low 32, so different salts give
            // unrelated streams for the same seed and index.
            var value = ((long)seed << 32 | salt) ^ index * unchecked((long)0x9E3779B97F4A7C15);
            value = (value ^ (long)((ulong)value >> 30)) * unchecked((long)0xBF58476D1CE4E5B9);
            value = (value ^ (long)((ulong)value >> 27)) * unchecked((long)0x94D049BB133111EB);
            return (ulong)(value ^ (long)((ulong)value >> 31));
        }

        // A uniform draw in [0, 1)
        public static double Unit(uint seed, long index, uint salt)
        {
            // The top 53 bits times 2^-53 give every double in [0, 1) on an even grid, and never
            // 1.
            return (Mix(seed, index, salt) >> 11) * 1.1102230246251565e-16;
        }

        // A uniform draw in [-1, 1): the per-index variation around a declared value.
        public static double Signed(uint seed, long index, uint salt)
        {
            return 2.0d * Unit(seed, index, salt) - 1.0d;
        }
    }
}
