/*
 * Checks orbital building blocks against answers built by hand. Covered are UniverseTime's
 * nanosecond arithmetic and its saturation at the ends of time, and the true, eccentric and mean
 * anomaly round trip. Lambert transfers must recover a circular orbit, and an OrbitTemplate must
 * derive a semi-major axis from its periapsis. Cubemap face choice and unit packing of distances
 * round it out.
 */
using DORDEREN;
using Ellatix.Numerics;
using Xunit;

namespace Tests.Orbit;

public class OrbitTests
{
    /// <summary>
    /// The mu given to the Lambert solver and used for the circular speed sqrt(mu / r), in m³/s².
    /// </summary>
    private const double EARTH_MU = 3.986004418e14;

    [Fact]
    public void UniverseTimeKeepsNanosecondsOverCenturiesAndStaysAtTheEndsOfTime()
    {
        var century = new UniverseTime(100.0 * 365.0 * 86400.0);
        var later = century + new UniverseTime(1e-9);
        // A century is about 3.15e9 s, where a double cannot hold a step of 1e-9 s, so exactly one
        // nanosecond survives only if the time is kept in whole nanoseconds.
        Assert.Equal(Int128.One, (later - century).Nanoseconds);

        Assert.True((UniverseTime.EndOfTime + 1.0).IsEndOfTime());
        Assert.Equal(UniverseTime.BeginningOfTime, UniverseTime.EndOfTime.NegativeValue);
        Assert.Equal(double.PositiveInfinity, UniverseTime.EndOfTime.Seconds());
        Assert.True(new UniverseTime(double.PositiveInfinity).IsSaturated());

        // The remainder keeps the dividend's sign, as GetTimeSincePeriapsisThisOrbit expects.
        Assert.Equal(60.0, (new UniverseTime(260) % new UniverseTime(100)).Seconds());
        // Traced: -250 = -2 × 100 - 50, giving -50, while 260 = 2 × 100 + 60 gives 60.
        Assert.Equal(-50.0, (new UniverseTime(-250) % new UniverseTime(100)).Seconds());
        Assert.Equal(2.5, (new UniverseTime(10) / 4).Seconds());
    }

    [Theory]
    [InlineData(0.0, 0.3)]
    [InlineData(0.1, 2.0)]
    [InlineData(0.7, 5.5)]
    [InlineData(0.95, 0.05)]
    public void EllipticalAnomaliesRoundTripThroughKeplersEquation(double eccentricity, double trueAnomaly)
    {
        var ea = DORDEREN.Orbit.Bound.GetEccentricAnomaly(new TrueAnomaly(trueAnomaly), eccentricity);
        var ma = DORDEREN.Orbit.Bound.GetMeanAnomaly(ea, eccentricity);
        // M = E - e sin E, wrapped to one turn.
        Assert.Equal(MathEx.ToOrbitAngle(ea.Value() - eccentricity * Math.Sin(ea.Value())), ma.Value(), 12);

        // The time from periapsis is the mean anomaly over the mean motion.
        var period = 5400.0;
        var time = DORDEREN.Orbit.Elliptical.GetTimeFromPeTo(new TrueAnomaly(trueAnomaly), eccentricity, period);
        // The mean motion is 2π / period, so with period 5400 an M of π gives 2700 s.
        Assert.Equal(ma.Value() / (double.Tau / period), time.Seconds(), 6);
    }

    [Theory]
    [InlineData(0.25)]
    [InlineData(0.4)]
    [InlineData(0.75)]
    public void LambertArcsAlongACircularOrbitLeaveAtCircularSpeed(double fraction)
    {
        const double radius = 7e6;
        // T = 2π sqrt(r³ / mu), about 5830 s for r = 7e6 m.
        var period = double.Tau * Math.Sqrt(radius * radius * radius / EARTH_MU);
        var angle = double.Tau * fraction;
        var arrival = new double3(radius * Math.Cos(angle), radius * Math.Sin(angle), 0.0);

        // The flight time is the same fraction of the period as the angle is of a turn, so the
        // circular orbit itself is an arc that fits, and the solver must return its velocities.
        Assert.True(OrbitalTransfers.SuperiorLambert(EARTH_MU, new double3(radius, 0, 0), arrival, new UniverseTime(period * fraction), out var departure, out var arriving));

        var circularSpeed = Math.Sqrt(EARTH_MU / radius);
        // Leaving (r, 0, 0) counter-clockwise on the circle means moving along +Y at sqrt(mu / r),
        // about 7546 m/s.
        Assert.True((departure - new double3(0, circularSpeed, 0)).Length() < 1e-3, $"departure {departure}");
        Assert.Equal(circularSpeed, arriving.Length(), 3);
    }

    [Theory]
    [InlineData(0.5, 1.4e7)]
    [InlineData(2.0, -7e6)]
    public void APeriapsisTemplateGivesTheSemiMajorAxisOfItsConic(double eccentricity, double semiMajorAxis)
    {
        // a = q/(1 - e): positive on an ellipse, negative on a hyperbola.
        var template = new OrbitTemplate
        {
            Eccentricity = new DoubleReference(eccentricity),
            Inclination = new RadianReference(0.0),
            ArgumentOfPeriapsis = new RadianReference(0.0),
            LongitudeOfAscendingNode = new RadianReference(0.0),
            Periapsis = new DistanceReference(7e6),
        };
        template.OnDataLoad(Mod.Empty);
        // With q = 7e6, e = 0.5 gives 7e6 / 0.5 = 1.4e7 and e = 2 gives 7e6 / -1 = -7e6.
        Assert.Equal(semiMajorAxis, (double)template.SemiMajorAxis, 3);
    }

    [Fact]
    public void LambertRefusesAZeroFlightTime()
        => Assert.False(OrbitalTransfers.SuperiorLambert(EARTH_MU, new double3(7e6, 0, 0), new double3(0, 7e6, 0), UniverseTime.Zero, out _, out _));

    [Fact]
    public void CubemapFacesFollowTheMajorAxis()
    {
        var uv = Celestial.DirectionToCubemap(double3.UnitX, out var face);
        Assert.Equal(0, face);
        Assert.Equal(0.5, uv.X, 12);
        Assert.Equal(0.5, uv.Y, 12);

        Celestial.DirectionToCubemap(-double3.UnitY, out face);
        Assert.Equal(3, face);
        Celestial.DirectionToCubemap(new double3(0.1, 0.2, -0.9), out face);
        // Z dominates this direction, so the face follows -Z rather than the smaller X or Y.
        Assert.Equal(5, face);
    }

    [Theory]
    [InlineData(0.5, 1)]
    [InlineData(1234.0, 1)]
    [InlineData(4.2e7, 0)]
    public void PackedDistancesUnpackToTheirMeters(double meters, int decimals)
    {
        var packed = UnitPacking.Pack(meters, decimals, UnitMask.Millimeter | UnitMask.Meter | UnitMask.Kilometer | UnitMask.Gigameter, 6, 0);
        var back = UnitPacking.UnpackToMeters(packed, decimals);
        // Five digits of mantissa: the error is below one step of the chosen unit.
        Assert.True(Math.Abs(back - meters) <= Math.Max(meters, 1.0) * 1e-3, $"{meters} packed {packed} came back {back}");
    }
}
