using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Active regions, stellar flares and CMEs of a stellar body. Each is derived from the SpaceWeather seed hash and the
/// bucket index by a stateless hash, so any part of the star's record comes out the same as long as the settings
/// don't change.
/// </summary>
public static class EruptionHistory
{
    private const double REGION_SLOT_SECONDS = 86400.0;     // 1 Earth day
    private const double ERUPTION_BUCKET_SECONDS = 3600.0;  // 1 hour
    private const int MAX_REGIONS_PER_SLOT = 64;
    private const int MAX_ERUPTIONS_PER_BUCKET = 16;

    private const double REGIONS_PER_CME = 0.12;
    private const double BAND_HALF_WIDTH = 5.0 * Math.PI / 180.0;
    private const double REGION_WEIGHT_INDEX = 3.0 / 2.0;
    private const double MAX_REGION_WEIGHT = 100.0;

    private const double BASE_CME_SPEED = 350.0;            // km/s
    private const double SPEED_FLARE_POWER = 0.2;
    private const double SPEED_SCATTER = 0.25;
    private const uint MAX_SPEED_DRAWS = 8;
    private const uint REDRAW_SALT_STEP = 0x20000u;                     // separates the draws within one eruption
    private const double PROTON_FLUX_SPEED_POWER = 10.5;
    private const double CONNECTION_WIDTH = 30.0 * Math.PI / 180.0; // radians

    /// <summary>The peak proton flux of a CME at the maximum CME speed.</summary>
    public const double MAX_PROTON_FLUX = 300000.0;

    /// <summary>The median half-width of a CME, in radians.</summary>
    public const double MEDIAN_WIDTH = 0.5235987755982988;
    private const double WIDTH_SCATTER = 1.08;
    private const double MAX_WIDTH = Math.PI;

    /// <summary>The median mass of a CME of median width at the reference speed.</summary>
    public const double MEDIAN_MASS = 1e12;
    private const double MASS_REFERENCE_SPEED = 400.0;
    private const double MASS_SCATTER = 0.5;

    private const uint REGION_COUNT_SALT = 41921;
    private const uint REGION_BIRTH_SALT = 41922;
    private const uint REGION_LIFETIME_SALT = 41923;
    private const uint REGION_LATITUDE_SALT = 41924;
    private const uint REGION_HEMISPHERE_SALT = 41925;
    private const uint REGION_LONGITUDE_SALT = 41926;
    private const uint REGION_WEIGHT_SALT = 41927;
    private const uint ERUPTION_COUNT_SALT = 59297;
    private const uint ERUPTION_TIME_SALT = 59298;
    private const uint ERUPTION_REGION_SALT = 59299;
    private const uint ERUPTION_LATITUDE_SALT = 59300;
    private const uint ERUPTION_HEMISPHERE_SALT = 59301;
    private const uint ERUPTION_LONGITUDE_SALT = 59302;
    private const uint FLARE_SALT = 59303;
    private const uint SPEED_SALT = 59304;
    private const uint WIDTH_SALT = 59305;
    private const uint MASS_SALT = 59306;

    public static int GetRegionCount(SpaceWeather weather, long slot)
    {
        // Without a rotation period there are no regions, so eruptions take band positions
        // instead.
        if (weather.RotationPeriod == null)
            return 0;

        // Region births track the CME rate, at 0.12 new regions per CME per day.
        double mean = REGIONS_PER_CME * weather.GetCmesPerDay(slot * REGION_SLOT_SECONDS) * (REGION_SLOT_SECONDS / 86400.0);
        double unit = SpaceWeatherHash.Unit(weather.SeedHash, slot, REGION_COUNT_SALT);
        return SamplePoisson(mean, unit, MAX_REGIONS_PER_SLOT);
    }

    public static ActiveRegion GetRegion(SpaceWeather weather, long slot, int number)
    {
        // Numbers below MAX_REGIONS_PER_SLOT keep indices distinct across slots; SamplePoisson is
        // capped at that same value so number stays below it.
        long index = slot * MAX_REGIONS_PER_SLOT + number;
        double birth = GetRegionLife(weather, slot, index, out double death);
        double latitude = GetBandLatitude(weather, birth, index, REGION_LATITUDE_SALT, REGION_HEMISPHERE_SALT);
        double longitude = Math.Tau * SpaceWeatherHash.Unit(weather.SeedHash, index, REGION_LONGITUDE_SALT);
        return new ActiveRegion(index, birth, death, latitude, longitude, GetRegionWeight(weather, index));
    }

    private static double GetRegionLife(SpaceWeather weather, long slot, long index, out double death)
    {
        // Birth is spread uniformly over the slot, so a region of slot s is born in [s, s+1) days;
        // GetRegions and PickRegion rely on this to stop at the slot holding the moment.
        double birth = (slot + SpaceWeatherHash.Unit(weather.SeedHash, index, REGION_BIRTH_SALT)) * REGION_SLOT_SECONDS;

        double lifetime = weather.ActiveRegions.LifetimeRotations;
        double minimum = Math.Min(1.0, lifetime);
        // The lifetime is drawn uniformly between min(1, LifetimeRotations) and LifetimeRotations
        // rotations, so it never exceeds LifetimeRotations rotations; the first slot scanned is
        // chosen from that bound.
        death = birth + (minimum + (lifetime - minimum) * SpaceWeatherHash.Unit(weather.SeedHash, index, REGION_LIFETIME_SALT)) * weather.RotationPeriod.GetSeconds();

        return birth;
    }

    private static double GetRegionWeight(SpaceWeather weather, long index) =>
        Math.Min(Math.Pow(1.0 - SpaceWeatherHash.Unit(weather.SeedHash, index, REGION_WEIGHT_SALT), -1.0 / REGION_WEIGHT_INDEX), MAX_REGION_WEIGHT);

    /// <summary>Every active region alive at a moment.</summary>
    public static void GetRegions(SpaceWeather weather, double seconds, List<ActiveRegion> results)
    {
        if (weather.RotationPeriod is not { } rotationPeriod)
            return;

        double lifeSeconds = weather.ActiveRegions.LifetimeRotations * rotationPeriod.GetSeconds();

        long lastSlot = (long) Math.Floor(seconds / REGION_SLOT_SECONDS);
        // Regions born up to one full lifetime before the moment can still be alive, so the scan
        // starts that far back, rounded down to a whole slot.
        long firstSlot = (long) Math.Floor((seconds - lifeSeconds) / REGION_SLOT_SECONDS);

        for (long slot = firstSlot; slot <= lastSlot; slot++)
        {
            int count = GetRegionCount(weather, slot);
            for (int n = 0; n < count; n++)
            {
                var region = GetRegion(weather, slot, n);
                if (region.IsAliveAt(seconds))
                    results.Add(region);
            }
        }
    }

    public static int GetEruptionCount(SpaceWeather weather, long bucket)
    {
        double mean = weather.GetCmesPerDay(bucket * ERUPTION_BUCKET_SECONDS) * (ERUPTION_BUCKET_SECONDS / 86400.0);
        return mean > 0.0 ? SamplePoisson(mean, SpaceWeatherHash.Unit(weather.SeedHash, bucket, ERUPTION_COUNT_SALT), MAX_ERUPTIONS_PER_BUCKET) : 0;
    }

    public static Eruption GetEruption(SpaceWeather weather, long bucket, int number)
    {
        uint seed = weather.SeedHash;
        // The same packing as regions with MAX_ERUPTIONS_PER_BUCKET, so every eruption gets its
        // own hash counter; GetEruptions rebuilds this index to test the speed early.
        long index = bucket * MAX_ERUPTIONS_PER_BUCKET + number;

        double seconds = (bucket + SpaceWeatherHash.Unit(seed, index, ERUPTION_TIME_SALT)) * ERUPTION_BUCKET_SECONDS;

        long regionIndex = PickRegion(weather, seconds, SpaceWeatherHash.Unit(seed, index, ERUPTION_REGION_SALT), out var region);
        double latitude, longitude;

        if (regionIndex >= 0)
        {
            latitude = region.Latitude;
            longitude = region.Longitude;
        }
        else
        {
            latitude = GetBandLatitude(weather, seconds, index, ERUPTION_LATITUDE_SALT, ERUPTION_HEMISPHERE_SALT);
            longitude = Math.Tau * SpaceWeatherHash.Unit(seed, index, ERUPTION_LONGITUDE_SALT);
        }

        double speed = ComputeSpeed(weather, index, out double flareSize);
        double width = Math.Min(MEDIAN_WIDTH * Math.Exp(WIDTH_SCATTER * SampleNormal(seed, index, WIDTH_SALT)), MAX_WIDTH);
        double ratio = width / MEDIAN_WIDTH;
        // Mass scales with the square of width and linearly with speed: twice the median width at
        // 800 km/s gives 4 * 2 = 8 times MEDIAN_MASS before scatter.
        double mass = MEDIAN_MASS * ratio * ratio * (speed / MASS_REFERENCE_SPEED) * Math.Exp(MASS_SCATTER * SampleNormal(seed, index, MASS_SALT));

        return new Eruption(index, seconds, regionIndex, latitude, longitude, flareSize, speed, width, mass, ComputePeakProtonFlux(weather, speed));
    }

    /// <summary>The flare drawn for this eruption and the speed it gets, redrawn while the speed reaches the maximum.</summary>
    private static double ComputeSpeed(SpaceWeather weather, long index, out double flareSize)
    {
        uint seed = weather.SeedHash;
        var flares = weather.Eruptions;

        double speed = flares.MaxCmeSpeedKilometersPerSecond;
        flareSize = 1.0;

        for (uint draw = 0; draw < MAX_SPEED_DRAWS; draw++)
        {
            // Each redraw shifts both salts by 0x20000, clear of the 0x10000 offset SampleNormal
            // adds, so no draw reuses another's hash stream.
            uint saltShift = draw * REDRAW_SALT_STEP;

            // Flare size is a Pareto draw with index FlareEnergyIndex - 1, so it is at least 1;
            // the index must exceed 1 or the exponent breaks.
            flareSize = Math.Pow(1.0 - SpaceWeatherHash.Unit(seed, index, FLARE_SALT + saltShift), -1.0 / (flares.FlareEnergyIndex - 1.0));
            // With a flare size of 1 and zero scatter the speed is 350 km/s; a size of 32 doubles
            // it, since 32^0.2 is 2.
            speed = BASE_CME_SPEED * Math.Pow(flareSize, SPEED_FLARE_POWER) * Math.Exp(SPEED_SCATTER * SampleNormal(seed, index, SPEED_SALT + saltShift));

            if (speed < flares.MaxCmeSpeedKilometersPerSecond)
                return speed;
        }

        // Every draw was rejected: the maximum speed is used.
        return flares.MaxCmeSpeedKilometersPerSecond;
    }

    /// <summary>The peak proton flux a CME of this speed gives.</summary>
    private static double ComputePeakProtonFlux(SpaceWeather weather, double speed)
    {
        // At the maximum speed this is MAX_PROTON_FLUX; at half that speed it drops by 2^10.5,
        // about 1450 times.
        return MAX_PROTON_FLUX * Math.Pow(speed / weather.Eruptions.MaxCmeSpeedKilometersPerSecond, PROTON_FLUX_SPEED_POWER);
    }

    /// <summary>The CME speed whose peak proton flux is the given one.</summary>
    public static double ComputeSpeedForProtonFlux(SpaceWeather weather, double flux)
    {
        // The inverse of ComputePeakProtonFlux, so asking for MAX_PROTON_FLUX gives the maximum
        // speed.
        return weather.Eruptions.MaxCmeSpeedKilometersPerSecond * Math.Pow(flux / MAX_PROTON_FLUX, 1.0 / PROTON_FLUX_SPEED_POWER);
    }

    /// <summary>
    /// The eruptions in a window. With a minimum speed, eruptions below it are skipped before they are fully generated.
    /// </summary>
    public static void GetEruptions(SpaceWeather weather, double fromSeconds, double toSeconds, List<Eruption> results, double minimumSpeedKilometersPerSecond = 0.0)
    {
        if (weather.Eruptions == null)
            return;

        long lastBucket = (long) Math.Floor(toSeconds / ERUPTION_BUCKET_SECONDS);
        long firstBucket = (long) Math.Floor(fromSeconds / ERUPTION_BUCKET_SECONDS);

        for (long bucket = firstBucket; bucket <= lastBucket; bucket++)
        {
            int count = GetEruptionCount(weather, bucket);
            for (int n = 0; n < count; n++)
            {
                // ComputeSpeed uses only the seed and index, so this check yields the same speed
                // GetEruption will, letting slow eruptions skip the costly region pick.
                if (minimumSpeedKilometersPerSecond > 0.0 && ComputeSpeed(weather, bucket * MAX_ERUPTIONS_PER_BUCKET + n, out _) < minimumSpeedKilometersPerSecond)
                    continue;

                var eruption = GetEruption(weather, bucket, n);
                // Buckets are whole hours, so the first and last ones can hold eruptions outside
                // the window; the end bound is exclusive.
                if (eruption.Seconds >= fromSeconds && eruption.Seconds < toSeconds)
                    results.Add(eruption);
            }
        }
    }

    #region Direction

    public static double3 GetDirectionEcl(SpaceWeather weather, in Eruption eruption)
    {
        return GetDirectionEcl(weather, eruption.Latitude, eruption.Longitude, eruption.Seconds);
    }

    /// <summary>
    /// Where a source on the surface is, at a moment, after the star has turned about its axis since the model epoch.
    /// </summary>
    public static double3 GetDirectionEcl(SpaceWeather weather, double latitude, double longitude, double seconds)
    {
        GetStarAxesEcl(weather, out var nodeEcl, out var quadratureEcl, out var poleEcl);

        // Longitudes are fixed on the star; adding the turned angle since zero seconds puts them
        // in the ecliptic frame at that moment.
        double azimuth = longitude + GetSpinRate(weather) * seconds;
        double cosLatitude = Math.Cos(latitude);

        return nodeEcl * (cosLatitude * Math.Cos(azimuth)) + quadratureEcl * (cosLatitude * Math.Sin(azimuth)) + poleEcl * Math.Sin(latitude);
    }

    /// <summary>
    /// How well a CME's direction matches the field line to a body, as a Gaussian of the angle between them.
    /// </summary>
    public static double ComputeConnection(SpaceWeather weather, in Eruption eruption, double3 bodyFromStarEcl)
    {
        double radius = bodyFromStarEcl.Length();
        // The negated test also returns 0 for NaN lengths, and keeps the field line from dividing
        // by zero.
        if (!(radius > 0.0))
            return 0.0;

        double angle = Math.Acos(Math.Clamp(double3.Dot(GetFieldLineDirectionEcl(weather, bodyFromStarEcl, 0.0), GetDirectionEcl(weather, eruption)), -1.0, 1.0));
        // At 30 degrees off the connection is exp(-0.5), about 0.61; at 60 degrees it is about
        // 0.14.
        double width = angle / CONNECTION_WIDTH;
        return Math.Exp(-0.5 * width * width);
    }

    /// <summary>
    /// Where the field line through the body points back at the star, rotated about the star's pole by how far the
    /// star turned while the wind travelled out.
    /// </summary>
    public static double3 GetFieldLineDirectionEcl(SpaceWeather weather, double3 bodyFromStarEcl, double radius)
    {
        double distance = bodyFromStarEcl.Length();
        GetStarAxesEcl(weather, out _, out var quadratureEcl, out var poleEcl);

        double spinRate = GetSpinRate(weather);
        // The radial wind takes (distance - radius) / speed seconds to reach the body; speed is
        // converted from km/s to m/s, so distances are in metres. A zero spin rate leaves the
        // direction radial.
        double backLag = spinRate * (distance - radius) / (weather.WindSpeedKilometersPerSecond * 1000.0);

        // Rotating forwards about the pole undoes the lag, pointing at where the foot of the field
        // line sat on the star.
        return Rotate(bodyFromStarEcl / distance, poleEcl, backLag);
    }

    #endregion

    #region Internals

    /// <summary>Picks a region alive at a moment by weight, returning its index or -1 when there is none.</summary>
    private static long PickRegion(SpaceWeather weather, double seconds, double unit, out ActiveRegion picked)
    {
        picked = default;

        if (weather.RotationPeriod is not { } rotationPeriod)
            return -1;

        double lifeSeconds = weather.ActiveRegions.LifetimeRotations * rotationPeriod.GetSeconds();
        long firstSlot = (long) Math.Floor((seconds - lifeSeconds) / REGION_SLOT_SECONDS);
        long lastSlot = (long) Math.Floor(seconds / REGION_SLOT_SECONDS);

        // The first pass with an infinite target only totals the weights of every live region.
        double total = SumAliveWeights(weather, seconds, firstSlot, lastSlot, double.PositiveInfinity, out long _, out int _);
        if (!(total > 0.0))
            return -1;

        // The second pass stops at the first region whose running sum passes unit * total,
        // choosing each region with chance proportional to its weight; both passes must scan the
        // same slots in the same order.
        SumAliveWeights(weather, seconds, firstSlot, lastSlot, unit * total, out long slot, out int number);
        picked = GetRegion(weather, slot, number);
        return picked.Index;
    }

    /// <summary>The weights of the regions alive at the moment, pausing at the first one past the target weight.</summary>
    private static double SumAliveWeights(SpaceWeather weather, double seconds, long firstSlot, long lastSlot, double target, out long pickedSlot, out int pickedNumber)
    {
        pickedSlot = 0;
        pickedNumber = 0;

        double sum = 0.0;

        for (long slot = firstSlot; slot <= lastSlot; slot++)
        {
            int count = GetRegionCount(weather, slot);
            for (int n = 0; n < count; n++)
            {
                long index = slot * MAX_REGIONS_PER_SLOT + n;

                // The negated comparisons mirror IsAliveAt: alive when birth <= seconds < death.
                if (!(seconds < GetRegionLife(weather, slot, index, out double death)) && !(seconds >= death))
                {
                    pickedSlot = slot;
                    pickedNumber = n;

                    sum += GetRegionWeight(weather, index);
                    // A unit of 0 with a positive first weight still picks that first region
                    // because the test is strictly greater.
                    if (sum > target)
                        return sum;
                }
            }
        }

        return sum;
    }

    /// <summary>Where the regions sit now, the latitudes moving linearly across the cycle, plus where a source is within.</summary>
    private static double GetBandLatitude(SpaceWeather weather, double seconds, long index, uint latitudeSalt, uint hemisphereSalt)
    {
        var regions = weather.ActiveRegions;

        double centre = (double) regions.StartLatitude + ((double) regions.EndLatitude - (double) regions.StartLatitude) * weather.GetCyclePhase(seconds);
        // The source sits up to five degrees either side of the band centre.
        double within = BAND_HALF_WIDTH * SpaceWeatherHash.Signed(weather.SeedHash, index, latitudeSalt);

        // The sign mirrors the whole latitude, so both hemispheres follow the same band drift.
        double sign = SpaceWeatherHash.Unit(weather.SeedHash, index, hemisphereSalt) < 0.5 ? 1.0 : -1.0;

        return sign * (centre + within);
    }

    private static double GetSpinRate(SpaceWeather weather)
    {
        return weather.RotationPeriod is { } rotationPeriod ? Math.Tau / rotationPeriod.GetSeconds() : 0.0;
    }

    /// <summary>The ecliptic frame of the star's equator: nodal line, east quadrature and its pole.</summary>
    private static void GetStarAxesEcl(SpaceWeather weather, out double3 nodeEcl, out double3 quadratureEcl, out double3 poleEcl)
    {
        // A missing tilt or node gives a star whose equator lies in the ecliptic.
        double tilt = weather.PoleTilt is { } poleTilt ? (double) poleTilt : 0.0;
        double node = weather.PoleNode is { } poleNode ? (double) poleNode : 0.0;

        nodeEcl = new double3(Math.Cos(node), Math.Sin(node), 0.0);
        poleEcl = new double3(Math.Sin(tilt) * Math.Sin(node), -Math.Sin(tilt) * Math.Cos(node), Math.Cos(tilt));
        // Pole cross node gives the axis 90 degrees east of the node in the equator, completing a
        // right-handed frame.
        quadratureEcl = double3.Cross(poleEcl, nodeEcl);
    }

    /// <summary>Rodrigues' rotation of a vector about a unit axis through an angle, the right-hand way.</summary>
    private static double3 Rotate(double3 vector, double3 axis, double angle)
    {
        double cos = Math.Cos(angle);
        return vector * cos + double3.Cross(axis, vector) * Math.Sin(angle) + axis * (double3.Dot(axis, vector) * (1.0 - cos));
    }

    /// <summary>The Poisson draw of a unit uniform by inverting the CDF, capped so the loop stays bounded.</summary>
    private static int SamplePoisson(double mean, double unit, int max)
    {
        // Starting from P(0) = exp(-mean), each step multiplies by mean/count to get the next
        // Poisson term; a mean of 0 always returns 0.
        double term = Math.Exp(-mean);
        double cumulative = term;
        int count = 0;

        // The cap keeps the loop bounded when unit is at or near 1 and rounding leaves the
        // cumulative sum just below it.
        while (unit > cumulative && count < max)
        {
            count++;
            term *= mean / count;
            cumulative += term;
        }

        return count;
    }

    /// <summary>A standard normal deviate of a counter and salt, by the hash-keyed cosine Box-Muller transform.</summary>
    internal static double SampleNormal(uint seed, long index, uint salt)
    {
        // Using 1 - unit keeps the log argument above zero if Unit can return 0.
        double radius = Math.Sqrt(-2.0 * Math.Log(1.0 - SpaceWeatherHash.Unit(seed, index, salt)));
        // The angle uses the salt offset by 0x10000 so it is independent of the radius draw.
        return radius * Math.Cos(Math.Tau * SpaceWeatherHash.Unit(seed, index, salt + 0x10000));
    }

    #endregion
}

/// <summary>An active region on the star's surface, with its lifetime, position and weight.</summary>
public readonly record struct ActiveRegion(long Index, double BirthSeconds, double DeathSeconds, double Latitude, double Longitude, double Weight)
{
    public bool IsAliveAt(double seconds) => seconds >= BirthSeconds && seconds < DeathSeconds;
}

/// <summary>A flare and the CME it launches from its source on the disc.</summary>
public readonly record struct Eruption(long Index, double Seconds, long RegionIndex, double Latitude, double Longitude, double FlareSize,
    double SpeedKilometersPerSecond, double Width, double Mass, double PeakProtonFlux);
