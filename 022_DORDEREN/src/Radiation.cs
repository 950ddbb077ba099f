/*
 * Estimates radiation dose rates for positions around celestial bodies and tracks how an acute
 * dose builds up and decays. ComputeDoseRates drives the main path. It finds the parent body's
 * solar wind and turns it into a FieldState of magnetopause L, cutoff shift and outer belt scale.
 * It then samples a dipole L shell for belt rates and field shielding, adds the host field for
 * moons, and applies atmosphere, star occlusion and cosmic-ray modulation.
 * TryComputeOrbitDoseRates reads orbit averages from a cache, and ComputeOrbitAverage samples
 * SampleField over orbit positions and rotation phases. The acute dose methods model a constant
 * rate against exponential decay.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance;

namespace DORDEREN;

public static class Radiation
{
  /// <summary>
  /// Each factor converts by multiplication; 1 mSv/h is 1e-3 Sv over 3600 s, which gives the first
  /// value.
  /// </summary>
  public const double MILLISIEVERTS_PER_HOUR_TO_SIEVERTS_PER_SECOND = 2.7777777777777776E-07;
  public const double MILLISIEVERTS_PER_DAY_TO_SIEVERTS_PER_SECOND = 1.1574074074074074E-08;
  public const double SIEVERTS_PER_SECOND_TO_MICROSIEVERTS_PER_HOUR = 3.6E+09;

  /// <summary>
  /// Mirror altitudes between these bounds fade belt dose in through SmoothStep. Below the bottom
  /// ComputeBeltDoseRate returns zero, above the top it applies full strength, and at the midpoint
  /// 4E+05 the factor is 0.5.
  /// </summary>
  public const double LOSS_ALTITUDE_BOTTOM = 2E+05;
  public const double LOSS_ALTITUDE_TOP = 6E+05;

  /// <summary>
  /// Exponent applied to the dipole field ratio in ComputeTrappedFraction; 2 squares it.
  /// </summary>
  public const double TRAPPED_PITCH_ANGLE_INDEX = 2d;

  /// <summary>
  /// Smallest field shielding factor, reached at L of 1 or below in ComputeFieldShielding. Star
  /// dose is multiplied by it and cosmic dose by its square root, about 0.224.
  /// </summary>
  public const double SURFACE_FIELD_SHIELDING = 0.05d;

  /// <summary>
  /// Column mass in kg per square metre that attenuates dose by a factor of e, so 1000 kg/m² leaves
  /// about 0.37.
  /// </summary>
  public const double ATMOSPHERE_ATTENUATION_COLUMN = 1000d;

  /// <summary>
  /// Star dose factor when the line to the star crosses the occluding body.
  /// </summary>
  public const double STAR_OCCLUDED_FRACTION = 0.5d;

  public const double AURORA_TOP_ALTITUDE = 5E+05;

  /// <summary>
  /// Strength of day-night shell compression. At the magnetopause the compression factor runs from
  /// 0.5 at local noon to 1.5 at midnight.
  /// </summary>
  public const double SOLAR_WIND_COMPRESSION = 0.5d;

  public const double MAGNETOPAUSE_FIELD_BOOST = 2.44d;

  /// <summary>
  /// Cap in body radii on the magnetopause standoff, also returned when there is no wind pressure.
  /// </summary>
  public const double MAX_MAGNETOPAUSE_STANDOFF = 200d;

  /// <summary>
  /// Wind pressure above which a star's cosmic-ray modulation applies in ComputeCosmicDoseRate.
  /// </summary>
  public const double INTERSTELLAR_PRESSURE = 1.3660269107301416E-13;

  private const double VACUUM_PERMEABILITY = 1.2566370614359173E-06;

  /// <summary>
  /// Flaring exponent of the magnetopause profile in ComputeMagnetopauseRadius.
  /// </summary>
  public const double MAGNETOPAUSE_FLARING = 0.58d;

  public const double BOW_SHOCK_STANDOFF_RATIO = 1.3d;

  public const double BOW_SHOCK_ECCENTRICITY = 0.81d;

  /// <summary>
  /// Bisection steps in ComputeShellDipoleL; 48 halvings shrink the bracket by a factor of 2^48.
  /// </summary>
  private const int SHELL_DIPOLE_L_ITERATIONS = 48;

  public const double ORBIT_AVERAGE_MAGNETOPAUSE_TOLERANCE = 0.01d;

  /// <summary>
  /// 0.25 degrees expressed in radians.
  /// </summary>
  public const double ORBIT_AVERAGE_CUTOFF_TOLERANCE = 0.25d * System.Math.PI / 180d;

  /// <summary>
  /// The orbit average takes 64 times 8, or 512, samples.
  /// </summary>
  public const int ORBIT_AVERAGE_ANOMALY_SAMPLES = 64;
  public const int ORBIT_AVERAGE_ROTATION_SAMPLES = 8;

  /// <summary>
  /// Half lives in seconds: 2.592E+06 s is 30 days in flight, and 604800 s is 7 days at rest.
  /// </summary>
  public const double ACUTE_DOSE_HALF_LIFE_IN_FLIGHT = 2.592E+06;
  public const double ACUTE_DOSE_HALF_LIFE_RESTING = 604800d;

  /// <summary>
  /// One degree expressed as a cosine, and a 5% ratio expressed as a natural-log difference.
  /// </summary>
  public static readonly double ORBIT_AVERAGE_SUN_TOLERANCE_COS = System.Math.Cos(System.Math.PI / 180d);
  public static readonly double ORBIT_AVERAGE_OUTER_BELT_TOLERANCE = System.Math.Log(1.05d);

  /// <summary>
  /// Acute dose thresholds in sieverts.
  /// </summary>
  public static readonly Sieverts RADIATION_SICKNESS_DOSE = new(1d);

  public static readonly Sieverts SEVERE_RADIATION_SICKNESS_DOSE = new(2d);

  public static readonly Sieverts LETHAL_ACUTE_DOSE = new(4d);

  public static readonly Sieverts LIFETIME_DOSE_LIMIT = new(0.6);

  /// <summary>
  /// Acute dose level that ComputeRecoveryTime treats as recovered.
  /// </summary>
  public static readonly Sieverts ACUTE_DOSE_RECOVERED = new Sieverts(0.001);

  /// <summary>
  /// Computed once at type initialization; ComputeMagnetopauseL divides a standoff by it.
  /// </summary>
  private static readonly double MagnetopauseNoseFraction = SolveMagnetopauseNoseFraction();

  /// <summary>
  /// Returns the dipole L shell r / (R cos² latitude) and the sine of magnetic latitude. At the
  /// magnetic equator at twice the body radius L is 2, and on the pole axis cos² is 0, so L is
  /// infinite.
  /// </summary>
  public static double ComputeL(double3 positionMag, double bodyRadius, out double sinLatitude)
  {
    double distance = positionMag.Length();
    sinLatitude = positionMag.Z / distance;
    double cosLatitudeSquared = 1d - sinLatitude * sinLatitude;
    return distance / (bodyRadius * cosLatitudeSquared);
  }

  /// <summary>
  /// Cosine of the angle between position and sun direction projected onto the magnetic equatorial
  /// plane: 1 at local noon and -1 at midnight. A zero or NaN projection returns 0, which has the
  /// same effect as dawn or dusk.
  /// </summary>
  public static double ComputeCosLocalTime(double3 positionMag, double3 sunDirectionMag)
  {
    double positionLength = System.Math.Sqrt(positionMag.X * positionMag.X + positionMag.Y * positionMag.Y);
    double sunLength = System.Math.Sqrt(sunDirectionMag.X * sunDirectionMag.X + sunDirectionMag.Y * sunDirectionMag.Y);
    if (!(positionLength * sunLength > 0d)) return 0d;

    return (positionMag.X * sunDirectionMag.X + positionMag.Y * sunDirectionMag.Y) / (positionLength * sunLength);
  }

  /// <summary>
  /// Squeezes shells on the dayside and stretches them on the nightside, growing with the cube of l
  /// over magnetopauseL capped at 1. SampleField divides L by this factor. At noon with l = 5 and a
  /// magnetopause at 10, the ratio is 0.5, the factor is 1 - 0.5 × 0.125 = 0.9375, and the
  /// effective L is about 5.33.
  /// </summary>
  public static double ComputeCompression(double l, double magnetopauseL, double cosLocalTime)
  {
    double ratio = System.Math.Min(l / magnetopauseL, 1d);
    return 1d - SOLAR_WIND_COMPRESSION * ratio * ratio * ratio * cosLocalTime;
  }

  /// <summary>
  /// Inverts the SampleField mapping by bisection, looking for m in [0.5 l, 1.5 l] with m /
  /// ComputeCompression(m) equal to l. This assumes the mapped value rises with m; if no such m
  /// lies in the bracket, the search settles on an endpoint.
  /// </summary>
  public static double ComputeShellDipoleL(double l, double magnetopauseL, double cosLocalTime)
  {
    double low = l * 0.5d;
    double high = l * 1.5d;
    for (int i = 0; i < SHELL_DIPOLE_L_ITERATIONS; i++)
    {
      double middle = 0.5d * (low + high);
      if (middle / ComputeCompression(middle, magnetopauseL, cosLocalTime) < l)
      {
        low = middle;
      }
      else
      {
        high = middle;
      }
    }
    return 0.5d * (low + high);
  }

  /// <summary>
  /// Newton iteration on 0.5x³ + x - 1 = 0, starting from x = 1, with derivative 1.5x² + 1. The
  /// root is about 0.771, so ComputeMagnetopauseL gives an L roughly 1.30 times the standoff.
  /// </summary>
  private static double SolveMagnetopauseNoseFraction()
  {
    double x = 1d;
    for (int i = 0; i < 16; i++)
    {
      x -= (0.5d * x * x * x + x - 1d) / (1.5d * x * x + 1d);
    }
    return x;
  }

  public static double ComputeMagnetopauseStandoff(MagnetosphereReference magnetosphere, double windPressure)
  {
    // Non-positive or NaN pressure returns the cap instead of dividing by zero.
    if (!(windPressure > 0d)) return MAX_MAGNETOPAUSE_STANDOFF;
    // Converts microtesla to tesla.
    double field = magnetosphere.EquatorialFieldMicroTesla.Value * 1e-6d;
    // 5.9536 is MAGNETOPAUSE_FIELD_BOOST squared, so this is the magnetic pressure (2.44 B)² / (2
    // μ0), divided by the wind pressure. A dipole's magnetic pressure falls with the sixth power
    // of distance, so the sixth root turns this into a standoff in body radii.
    double loss = 5.9536d * field * field / (2d * VACUUM_PERMEABILITY * windPressure);
    return System.Math.Min(magnetosphere.Inflation.Value * System.Math.Pow(loss, 1d / 6d), MAX_MAGNETOPAUSE_STANDOFF);
  }

  public static double ComputeMagnetopauseL(double standoff) => standoff / MagnetopauseNoseFraction;

  public static double ComputeMagnetopauseL(MagnetosphereReference magnetosphere, double windPressure) => ComputeMagnetopauseL(ComputeMagnetopauseStandoff(magnetosphere, windPressure));

  /// <summary>
  /// Scales the pressure-based standoff by the wind's StandoffScale, then applies the cap again
  /// after scaling.
  /// </summary>
  public static double ComputeMagnetopauseStandoff(MagnetosphereReference magnetosphere, in SolarWind wind) => System.Math.Min(ComputeMagnetopauseStandoff(magnetosphere, wind.Pressure) * wind.StandoffScale, MAX_MAGNETOPAUSE_STANDOFF);

  public static double ComputeMagnetopauseL(MagnetosphereReference magnetosphere, in SolarWind wind) => ComputeMagnetopauseL(ComputeMagnetopauseStandoff(magnetosphere, in wind));

  /// <summary>
  /// Bundles magnetopause L, cutoff shift and outer belt scale for SampleField.
  /// </summary>
  public static FieldState ComputeFieldState(MagnetosphereReference magnetosphere, in SolarWind wind) => new(ComputeMagnetopauseL(magnetosphere, in wind), wind.CutoffShift, wind.OuterBeltScale);

  /// <summary>
  /// Magnetopause distance at an angle from the star direction. It equals the standoff at
  /// cosFromStar = 1, about 1.49 times it at 90 degrees, and is infinite at -1, where the
  /// denominator is 0.
  /// </summary>
  public static double ComputeMagnetopauseRadius(double standoff, double cosFromStar) => standoff * System.Math.Pow(2 / (1 + cosFromStar), MAGNETOPAUSE_FLARING);

  /// <summary>
  /// Conic bow shock: 1.3 times the magnetopause standoff toward the star, and 1.3 × 1.81 ≈ 2.35
  /// times it at 90 degrees.
  /// </summary>
  public static double ComputeBowShockRadius(double magnetopauseStandoff, double cosFromStar) => magnetopauseStandoff * BOW_SHOCK_STANDOFF_RATIO * (1d + BOW_SHOCK_ECCENTRICITY) / (1 + BOW_SHOCK_ECCENTRICITY * cosFromStar);

  /// <summary>
  /// Combines a turn about Y by the colatitude (pi/2 minus latitude) with a turn about Z by the
  /// longitude.
  /// </summary>
  public static doubleQuat ComputePole2Ccf(double latitude, double longitude) => doubleQuat.Concatenate(doubleQuat.CreateFromAxisAngle(double3.UnitY, 1.5707963267948966 - latitude), doubleQuat.CreateFromAxisAngle(double3.UnitZ, longitude));

  /// <summary>
  /// Magnetic latitude where shell l meets the surface, from cos² latitude = 1/l; l = 4 gives 60
  /// degrees. An l below 1 gives NaN.
  /// </summary>
  public static double ComputeFootLatitude(double l) => System.Math.Acos(System.Math.Sqrt(1 / l));

  /// <summary>
  /// Dipole ratio of equatorial to local field strength along a shell, (1 - sin²)³ / sqrt(1 + 3
  /// sin²), raised to TRAPPED_PITCH_ANGLE_INDEX. It is 1 at the magnetic equator and falls to about
  /// 0.319² ≈ 0.10 at 30 degrees latitude.
  /// </summary>
  public static double ComputeTrappedFraction(double sinLatitude)
  {
    double y2 = sinLatitude * sinLatitude;
    double c = 1 - y2;
    return System.Math.Pow(c * c * c / System.Math.Sqrt(1 + 3 * y2), TRAPPED_PITCH_ANGLE_INDEX);
  }

  /// <summary>
  /// Approximates height above the surface by subtracting the dipole offset length from the
  /// distance to the magnetic origin.
  /// </summary>
  public static double ComputeMirrorAltitude(double3 positionMag, double3 dipoleOffset, double bodyRadius) => positionMag.Length() - dipoleOffset.Length() - bodyRadius;

  [SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
  public static BeltDoseRate ComputeBeltDoseRate(List<RadiationBeltReference> belts, double l, double sinLatitude, double mirrorAltitude, double outerBeltScale = 1d)
  {
    // Fades belts in as mirror altitude rises through the loss band; zero means the point sits
    // below the band and nothing is trapped.
    double appreciable = SmoothStep(LOSS_ALTITUDE_BOTTOM, LOSS_ALTITUDE_TOP, mirrorAltitude);
    if (appreciable <= 0d) return new BeltDoseRate();

    // Finds the outermost belt L, so only belts at that L receive outerBeltScale. An empty list
    // leaves both sums at zero.
    double l1 = double.NegativeInfinity;
    foreach (var belt in belts)
    {
      l1 = System.Math.Max(l1, belt.L);
    }

    SievertsPerSecond protons = SievertsPerSecond.Zero;
    SievertsPerSecond electrons = SievertsPerSecond.Zero;
    foreach (var belt in belts)
    {
      // Gaussian in L: one width from a belt centre gives exp(-1) ≈ 0.37 of its peak, and two
      // widths gives about 0.018.
      double d = (l - belt.L) / belt.Width;
      SievertsPerSecond rate = belt.PeakDoseRate.InSievertsPerSecond() * (System.Math.Exp(-d * d) * (belt.L == l1 ? outerBeltScale : 1d));
      // ProtonFraction splits each belt's rate, and the remainder goes to electrons.
      protons += rate * belt.ProtonFraction;
      electrons += rate * (1 - belt.ProtonFraction);
    }

    // The latitude and loss-band factors scale both species together.
    return new BeltDoseRate(protons, electrons) * (ComputeTrappedFraction(sinLatitude) * appreciable);
  }

  public static void SampleField(MagnetosphereReference magnetosphere, double bodyRadius, double3 positionCcf, double3 sunDirectionCcf, in FieldState field, out BeltDoseRate beltDoseRate, out double fieldShielding)
  {
    // Works in the magnetic frame. The compressed L (l1) drives both belts and shielding, so the
    // day-night distortion affects both.
    double3 positionMag = magnetosphere.ToMag(positionCcf);
    double sinLatitude;
    double l = ComputeL(positionMag, bodyRadius, out sinLatitude);
    double cosLocalTime = ComputeCosLocalTime(positionMag, Double3Ex.Transform(sunDirectionCcf, magnetosphere.Ccf2Mag));
    double l1 = l / ComputeCompression(l, field.MagnetopauseL, cosLocalTime);
    double mirrorAltitude = ComputeMirrorAltitude(positionMag, magnetosphere.OffsetCcf, bodyRadius);

    beltDoseRate = ComputeBeltDoseRate(magnetosphere.Belts, l1, sinLatitude, mirrorAltitude, field.OuterBeltScale);
    // The cutoff shift changes only the shielding, not where the belts sit.
    fieldShielding = ComputeFieldShielding(ShiftCutoff(l1, field.CutoffShift), field.MagnetopauseL);
  }

  public static double ShiftCutoff(double l, double cutoffShift)
  {
    // No shift, a NaN shift, or a shell at or inside the surface returns l unchanged.
    if (!(cutoffShift > 0d) || !(l > 1d)) return l;

    // Moves the foot latitude poleward by cutoffShift radians and maps it back through L = 1/cos².
    // For example, l = 4 at 60 degrees shifted by 1 degree gives about 4.25. Reaching 90 degrees
    // yields infinite L, which ComputeFieldShielding treats as no shielding.
    double latitude = ComputeFootLatitude(l) + cutoffShift;
    if (!(latitude < System.Math.PI / 2))
    {
      return double.PositiveInfinity;
    }
    double cos = System.Math.Cos(latitude);
    return 1 / (cos * cos);
  }

  public static double ComputeFieldShielding(double l, double magnetopauseL)
  {
    // At or beyond the magnetopause, or with a NaN l, the field gives no shielding (a factor of
    // 1).
    if (!(l < magnetopauseL)) return 1d;

    // Depth inside the magnetosphere: 0 at the magnetopause and 1 at L = 1. With a magnetopause L
    // of 11 and l of 6, exposure is 0.5 and shielding is sqrt(0.05) ≈ 0.224.
    double exposure = System.Math.Clamp((magnetopauseL - l) / (magnetopauseL - 1d), 0d, 1d);
    return System.Math.Pow(SURFACE_FIELD_SHIELDING, exposure);
  }

  public static double ComputeAtmosphereAttenuation(double columnKgPerSquareMeter) => System.Math.Exp(-columnKgPerSquareMeter / ATMOSPHERE_ATTENUATION_COLUMN);

  /// <summary>
  /// Fraction of the sky hidden by a sphere of angular radius asin(R/d), computed as (1 - cos)/2; d
  /// = 2R gives about 0.067. At or inside the sphere it returns 0.5, half the sky.
  /// </summary>
  public static double ComputeSkyFractionHidden(double sphereRadius, double distance)
  {
    if (!(distance > sphereRadius)) return 0.5d;

    double sin = sphereRadius / distance;
    return 0.5d * (1 - System.Math.Sqrt(1 - sin * sin));
  }

  /// <summary>
  /// Tests whether the segment from the source to the point hits the body's sphere.
  /// </summary>
  public static bool IsOccluded(double3 sourceEcl, double3 pointEcl, double3 bodyEcl, double bodyRadius) => new Line(sourceEcl, pointEcl).Raycast(new BoundingSphere3D(bodyEcl, bodyRadius), out _);

  public static SievertsPerSecond ComputeStarDoseRate(SpaceWeather weather, double distanceToStar, bool occluded)
  {
    // Distance in astronomical units for an inverse-square falloff; 2 AU gives a quarter of the
    // one-AU rate.
    double au = distanceToStar / 1.495978707E+11;
    SievertsPerSecond doseRate = weather.QuietDoseRateAtOneAu / (au * au);
    if (occluded)
    {
      return doseRate * STAR_OCCLUDED_FRACTION;
    }

    return doseRate;
  }

  public static SievertsPerSecond ComputeStarDoseRate(double3 positionEcl, IParentBody? occluder)
  {
    SievertsPerSecond sum = SievertsPerSecond.Zero;

    foreach (var star in Universe.Stars)
    {
      var sourcePositionEcl = star.GetPositionEcl();
      // Occlusion applies only for a non-null occluder that is not a star. The orbit path passes
      // null, so orbit rates skip occlusion.
      bool occluded = occluder is not null && occluder is not StellarBody && IsOccluded(sourcePositionEcl, positionEcl, occluder.GetPositionEcl(), occluder.MeanRadius);

      sum += ComputeStarDoseRate(star.BodyTemplate.SpaceWeather, (positionEcl - sourcePositionEcl).Length(), occluded);
    }

    return sum;
  }

  public static SolarWind ComputeSolarWind(IParentBody body, double fromSeconds = double.NaN)
  {
    // Stars get the default wind.
    if (body is StellarBody) return default;

    // A body with a corotating flow pressure orbiting an Astronomical parent takes its flow
    // direction from the parent's velocity minus its own. It uses that pressure with neutral
    // effects instead of stellar wind.
    if (body is Celestial celestial
      && celestial.BodyTemplate is not null
      && celestial.BodyTemplate.MagnetosphereReference is not null
      && celestial.BodyTemplate.MagnetosphereReference.CorotatingFlowPressure is { } corotatingPressure
      && celestial.Parent is Astronomical parent)
    {
      return new SolarWind(Double3Ex.Transform(Double3Ex.Normalized(parent.GetVelocityEcl() - celestial.GetVelocityEcl()), QuaternionEx.Inverse(body.GetCci2Cce())), (double)corotatingPressure, 1d, 0d, 1d);
    }

    // Otherwise the star with the strongest wind at the body drives the result; if there is none,
    // the default wind is returned.
    if (!FindStrongestWind(body.GetPositionEcl(), out var star, out var toStar, out double pressure))
    {
      return default;
    }

    double until = Universe.GetElapsedSeconds();
    // A window shorter than 1800 seconds, or a NaN start, is dropped, so the factors use the
    // current time alone.
    if (!(until - fromSeconds >= 1800d))
    {
      fromSeconds = double.NaN;
    }

    // Samples at the window midpoint when a valid start remains; a NaN start fails the comparison
    // and uses until.
    double seconds = fromSeconds < until ? 0.5d * (fromSeconds + until) : until;

    // Scales the base pressure by the star's time-varying factor and by the sheath factor along
    // the star-to-body direction.
    pressure *= star.BodyTemplate.SpaceWeather.GetWindPressureFactor(seconds) * SheathPressure.GetFactor(star, body, -toStar, fromSeconds, until);

    // Direction toward the star, rotated into the body's inertial frame.
    var directionCci = Double3Ex.Transform(Double3Ex.Normalized(toStar), QuaternionEx.Inverse(body.GetCci2Cce()));
    // Only bodies with a magnetosphere take storm effects.
    if (body is Celestial { BodyTemplate.MagnetosphereReference: not null } environment)
    {
      var effects = StormState.GetEffects(environment, fromSeconds, until);
      return new SolarWind(directionCci, pressure, effects.StandoffScale, effects.CutoffShift, effects.OuterBeltScale);
    }

    return new SolarWind(directionCci, pressure, 1d, 0d, 1d);
  }

  public static bool TryGetWindStar(IParentBody body, out StellarBody star, out double3 bodyFromStarEcl) => TryGetWindStar(body.GetPositionEcl(), out star, out bodyFromStarEcl);

  /// <summary>
  /// Like ComputeSolarWind, but for a single given time and a bare position. The outputs stay zero
  /// and it returns false when no star has wind there.
  /// </summary>
  public static bool TryComputeSolarWindAt(double3 positionEcl, double seconds, out double speed, out double pressure, out double northwardField)
  {
    speed = 0d;
    northwardField = 0d;
    if (!FindStrongestWind(positionEcl, out var star, out var toStar, out pressure)) return false;

    var weather = star.BodyTemplate.SpaceWeather;
    pressure *= weather.GetWindPressureFactor(seconds) * SheathPressure.ComputeFactor(weather, star.MeanRadius, -toStar, seconds);
    StormState.GetWindAt(weather, star.MeanRadius, -toStar, seconds, out speed, out northwardField);
    return true;
  }

  public static bool TryGetWindStar(double3 positionEcl, out StellarBody star, out double3 fromStarEcl)
  {
    bool found = FindStrongestWind(positionEcl, out star, out var toStar, out _);
    // Negated so the vector points from the star to the position.
    fromStarEcl = -toStar;
    return found;
  }

  /// <summary>
  /// Picks the star with the highest WindPressureAtOneAu / au²; a star at 2 AU with pressure 1
  /// (giving 0.25) beats one at 1 AU with 0.2. Co-located stars and NaN values are skipped, ties
  /// keep the first star, and false leaves star null.
  /// </summary>
  static bool FindStrongestWind(double3 positionEcl, out StellarBody star, out double3 toStar, out double pressure)
  {
    star = null!;
    toStar = double3.Zero;
    pressure = 0d;

    foreach (var candidate in Universe.Stars)
    {
      var offset = candidate.GetPositionEcl() - positionEcl;
      double au = offset.Length() / 1.495978707E+11;
      if (!(au > 0d)) continue;

      double candidatePressure = candidate.BodyTemplate.SpaceWeather.WindPressureAtOneAu / (au * au);
      if (!(candidatePressure > pressure)) continue;

      star = candidate;
      toStar = offset;
      pressure = candidatePressure;
    }

    return pressure > 0d;
  }

  public static SievertsPerSecond ComputeCosmicDoseRate(double3 positionEcl)
  {
    // The base rate comes from the current system, or is zero without one.
    SievertsPerSecond cosmicRateAtOneAu = Universe.CurrentSystem?.CosmicRays.DoseRate.InSievertsPerSecond() ?? SievertsPerSecond.Zero;
    if (FindStrongestWind(positionEcl, out var star, out _, out var pressure))
    {
      // Modulation applies only when the strongest wind exceeds the interstellar pressure.
      if (pressure > INTERSTELLAR_PRESSURE)
      {
        cosmicRateAtOneAu *= star.BodyTemplate.SpaceWeather.GetCosmicRayFactor(Universe.GetElapsedSeconds());
      }
    }

    return cosmicRateAtOneAu;
  }

  public static SievertsPerSecond ComputeDoseRate(IParentBody parent, double3 positionCci, double3 positionEcl) => ComputeDoseRates(parent, positionCci, positionEcl).Total;

  /// <summary>the per-source rates of a position.</summary>
  public static DoseRates ComputeDoseRates(IParentBody parent, double3 positionCci, double3 positionEcl, double fromSeconds = double.NaN)
  {
    // Defaults when there is no magnetosphere: no belts and full transmission.
    BeltDoseRate belt = new();
    double bodyShielding = 1d;
    if (parent is Celestial parentCelestial && parentCelestial.BodyTemplate.MagnetosphereReference is { } magnetosphere)
    {
      var cci2Ccf = parentCelestial.GetCci2Ccf();
      var wind = ComputeSolarWind(parent, fromSeconds);
      var field = ComputeFieldState(magnetosphere, in wind);

      // Position and wind direction are moved from inertial to body-fixed coordinates before
      // sampling.
      SampleField(magnetosphere, parent.MeanRadius, Double3Ex.Transform(positionCci, cci2Ccf), Double3Ex.Transform(wind.DirectionCci, cci2Ccf), in field, out belt, out bodyShielding);
    }

    if (parent is Celestial parentCelestial2)
    {
      // For a moon inside its host's field, the host belts are attenuated by the moon's own
      // shielding and the two shieldings multiply. With no host field, the neutral outputs leave
      // both unchanged.
      SampleHostField(parentCelestial2, positionEcl, out var hostBelt, out var hostShielding, fromSeconds);
      belt += hostBelt * bodyShielding;
      bodyShielding *= hostShielding;
    }

    var atmosphere = parent.GetAtmosphereReference();
    double columnShielding = 1;
    double distanceToOrigin = positionCci.Length();
    double altitude = distanceToOrigin - parent.MeanRadius;
    // Below the atmosphere top, pressure at the clamped altitude divided by gravity at the current
    // radius gives the column mass overhead. For example, 5000 Pa at gravity 10 gives 500 kg/m²
    // and attenuation exp(-0.5) ≈ 0.61.
    if (atmosphere is not null && altitude < atmosphere.Physical.Height)
    {
      double columnKgPerSquareMeter = atmosphere.Physical.GetAtmosphericPressureAtAltitude(System.Math.Max(altitude, 0d));
      double surfaceGravity = parent.Mu / (distanceToOrigin * distanceToOrigin);
      columnShielding = ComputeAtmosphereAttenuation(columnKgPerSquareMeter / surfaceGravity);
    }

    var starDoseRate = ComputeStarDoseRate(positionEcl, parent);
    // Despite its name, this holds the visible sky fraction: 1 minus the hidden part.
    double skyFractionHidden = 1d - ComputeSkyFractionHidden(parent.MeanRadius, distanceToOrigin);
    // Star dose takes the full field shielding, while cosmic dose takes its square root times the
    // visible sky; belts take none. StarExposure records bodyShielding, and the final multiply
    // applies column shielding to every field, including StarExposure.
    return new DoseRates(starDoseRate * bodyShielding, ComputeCosmicDoseRate(positionEcl) * System.Math.Sqrt(bodyShielding) * skyFractionHidden, belt, bodyShielding) * columnShielding;
  }

  public static void SampleHostField(Celestial moon, double3 positionEcl, out BeltDoseRate beltDoseRate, out double fieldShielding, double fromSeconds = double.NaN)
  {
    // A moon whose parent has no magnetosphere gets no belts and full transmission.
    if (moon.Parent is not Celestial { BodyTemplate.MagnetosphereReference: { } magnetosphere } host)
    {
      beltDoseRate = default;
      fieldShielding = 1d;
      return;
    }

    // Moves the ecliptic position into the host's inertial frame, then into its body-fixed frame.
    var positionCci = Double3Ex.Transform(positionEcl - host.GetPositionEcl(), QuaternionEx.Inverse(host.GetCci2Cce()));
    var cci2Ccf = host.GetCci2Ccf();
    var wind = ComputeSolarWind(host, fromSeconds);
    var field = ComputeFieldState(magnetosphere, in wind);
    SampleField(magnetosphere, host.MeanRadius, Double3Ex.Transform(positionCci, cci2Ccf), Double3Ex.Transform(wind.DirectionCci, cci2Ccf), in field, out beltDoseRate, out fieldShielding);
  }

  public static bool TryComputeOrbitDoseRates(Vehicle vehicle, OrbitDoseAverageCache cache, out DoseRates doseRates, double fromSeconds = double.NaN) => TryComputeOrbitDoseRates(vehicle.Orbit, vehicle.GetPositionEcl(), cache, out doseRates, fromSeconds);

  public static bool TryComputeOrbitDoseRate(Orbit orbit, double3 positionEcl, OrbitDoseAverageCache cache, out SievertsPerSecond doseRate)
  {
    bool result = TryComputeOrbitDoseRates(orbit, positionEcl, cache, out var rates);
    doseRate = rates.Total;
    return result;
  }

  public static bool TryComputeOrbitDoseRates(Orbit orbit, double3 positionEcl, OrbitDoseAverageCache cache, out DoseRates doseRates, double fromSeconds = double.NaN)
  {
    var parent = orbit.Parent;
    // Averages need a parent with a magnetosphere and a periapsis altitude above 0; otherwise the
    // method returns false with default rates.
    if (parent is Celestial { BodyTemplate.MagnetosphereReference: { } magnetosphere } parentCelestial && orbit.PeriapsisAltitude > 0d)
    {
      var wind = ComputeSolarWind(parent, fromSeconds);
      var field = ComputeFieldState(magnetosphere, in wind);
      // The cache receives the orbit, field state and wind direction. On a hit, host field
      // effects, unoccluded star dose and cosmic dose at the current position complete the rates.
      if (cache.TryGet(orbit, magnetosphere, parent.MeanRadius, wind.DirectionCci, in field, out var average))
      {
        SampleHostField(parentCelestial, positionEcl, out var hostBelt, out var hostTransmission, fromSeconds);
        doseRates = average.InHostField(hostBelt, hostTransmission).ComputeDoseRates(ComputeStarDoseRate(positionEcl, null), ComputeCosmicDoseRate(positionEcl));
        return true;
      }
    }

    doseRates = default;
    return false;
  }

  public static OrbitDoseAverage ComputeOrbitAverage(Orbit orbit, MagnetosphereReference magnetosphere, double bodyRadius, double3 sunDirectionCci, in FieldState field)
  {
    BeltDoseRate belt = default;
    double transmission = 0d;
    double doseTransmission = 0d;
    // Mean anomaly steps uniformly, so each sample stands for an equal span of time along the
    // orbit.
    for (int i = 0; i < ORBIT_AVERAGE_ANOMALY_SAMPLES; i++)
    {
      var meanAnomaly = new MeanAnomaly(2 * System.Math.PI * i / ORBIT_AVERAGE_ANOMALY_SAMPLES);
      var positionCci = orbit.GetPositionCci(meanAnomaly);
      // The sky fraction depends only on distance, so it is taken before rotation.
      double sky = 1d - ComputeSkyFractionHidden(bodyRadius, positionCci.Length());
      for (int j = 0; j < ORBIT_AVERAGE_ROTATION_SAMPLES; j++)
      {
        // Turning position and sun direction together about Z keeps their relative geometry while
        // changing where they sit in the body-fixed frame. This averages over the body's rotation
        // phase.
        var rotate = doubleQuat.CreateFromAxisAngle(double3.UnitZ, -2 * System.Math.PI * j / ORBIT_AVERAGE_ROTATION_SAMPLES);
        SampleField(magnetosphere, bodyRadius, Double3Ex.Transform(positionCci, rotate), Double3Ex.Transform(sunDirectionCci, rotate), in field, out var sampleBelt, out var shielding);

        belt += sampleBelt;
        transmission += shielding;
        // Mirrors the cosmic-ray factor in ComputeDoseRates: the square root of shielding times
        // the visible sky.
        doseTransmission += System.Math.Sqrt(shielding) * sky;
      }
    }

    // Each sum becomes a mean over the 512 samples.
    const double scale = ORBIT_AVERAGE_ANOMALY_SAMPLES * ORBIT_AVERAGE_ROTATION_SAMPLES;
    return new OrbitDoseAverage(belt / scale, transmission / scale, doseTransmission / scale);
  }

  /// <summary>
  /// Exponential decay: after one half life the dose has halved.
  /// </summary>
  public static Sieverts DecayAcuteDose(Sieverts acuteDose, double seconds, double halfLife) => acuteDose * System.Math.Exp(-System.Math.Log(2d) * seconds / halfLife);

  /// <summary>an acute dose after seconds at a dose rate with a decay half life.</summary>
  public static Sieverts IntegrateAcuteDose(Sieverts acuteDose, SievertsPerSecond doseRate, double seconds, double halfLife)
  {
    // Solves dD/dt = rate - kD exactly, where doseRate.Integrate(1/k) is the equilibrium dose
    // rate/k. After one half life, remaining is 0.5, so the result is half the old dose plus half
    // the equilibrium.
    double kDecay = System.Math.Log(2d) / halfLife;
    double remaining = System.Math.Exp(-kDecay * seconds);
    return acuteDose * remaining + doseRate.Integrate(1d / kDecay) * (1d - remaining);
  }

  /// <summary>a rate's time to an acute dose, infinite if a decay never reaches it.</summary>
  public static double ComputeTimeToAcuteDose(Sieverts acuteDose, SievertsPerSecond doseRate, double halfLife, Sieverts threshold)
  {
    // Inverts IntegrateAcuteDose to find when the dose reaches the threshold. Starting from 0 with
    // an equilibrium twice the threshold, the result is ln 2 / k, one half life. A dose already at
    // or above the threshold, or an equilibrium not above it, returns infinity.
    double kDecay = System.Math.Log(2d) / halfLife;
    var limit = doseRate.Integrate(1d / kDecay);
    if (!(acuteDose < threshold) || !(limit > threshold))
    {
      return double.PositiveInfinity;
    }
    return System.Math.Log((limit - acuteDose) / (limit - threshold)) / kDecay;
  }

  public static double ComputeRecoveryTime(Sieverts acuteDose, double halfLife) => ComputeTimeToHealTo(acuteDose, ACUTE_DOSE_RECOVERED, halfLife);

  /// <summary>the time for a dose to decay to a threshold.</summary>
  public static double ComputeTimeToHealTo(Sieverts acuteDose, Sieverts targetDose, double halfLife) => !(acuteDose > targetDose) ? 0d : halfLife * System.Math.Log2(acuteDose / targetDose);

  /// <summary>the standard smoothstep on its clamped argument.</summary>
  public static double SmoothStep(double edge0, double edge1, double x)
  {
    // With edges 2E+05 and 6E+05, x = 4E+05 gives t = 0.5 and a result of 0.5. The clamp makes
    // values outside the edges return 0 or 1.
    double t = System.Math.Clamp((x - edge0) / (edge1 - edge0), 0d, 1d);
    return t * t * (3d - 2d * t);
  }
}
