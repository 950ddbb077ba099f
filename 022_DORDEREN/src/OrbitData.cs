using System;
using System.Globalization;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// The elements of one conic about a parent: shape, plane and the time of periapsis passage.
/// Lengths are in meters and angles in radians. Open orbits carry a negative semi-major axis
/// (hyperbolic) or an infinite one (parabolic), and no period.
/// </summary>
public readonly struct OrbitData
{
    public readonly UniverseTime TimeAtPeriapsis;
    public readonly double Eccentricity;
    public readonly double SemiMajorAxis;
    public readonly double SemiMinorAxis;
    public readonly double Inclination;
    public readonly double LongitudeOfAscendingNode;
    public readonly double ArgumentOfPeriapsis;
    public readonly double Period;
    public readonly double Periapsis;
    /// <summary>
    /// a(1 + e); negative on a hyperbola and NaN on a parabola.
    /// </summary>
    public readonly double Apoapsis;
    public readonly doubleQuat Orb2ParentCci;

    public OrbitData(UniverseTime timeAtPeriapsis, double eccentricity, double semiMajorAxis, double semiMinorAxis,
        double inclination, double longitudeOfAscendingNode, double argumentOfPeriapsis, double period,
        double periapsis, double apoapsis, doubleQuat orb2ParentCci)
    {
        TimeAtPeriapsis = timeAtPeriapsis;
        Eccentricity = eccentricity;
        SemiMajorAxis = semiMajorAxis;
        SemiMinorAxis = semiMinorAxis;
        Inclination = inclination;
        LongitudeOfAscendingNode = longitudeOfAscendingNode;
        ArgumentOfPeriapsis = argumentOfPeriapsis;
        Period = period;
        Periapsis = periapsis;
        Apoapsis = apoapsis;
        Orb2ParentCci = orb2ParentCci;
    }

    /// <summary>
    /// Derives the rest from periapsis and eccentricity: a = rp / (1 - e), and the period from
    /// the parent's mass for a closed orbit.
    /// </summary>
    public OrbitData(UniverseTime timeAtPeriapsis, double parentMass, double periapsis, double eccentricity,
        double inclination, double longitudeOfAscendingNode, double argumentOfPeriapsis)
    {
        TimeAtPeriapsis = timeAtPeriapsis;
        Eccentricity = eccentricity;
        Periapsis = periapsis;
        Inclination = inclination;
        LongitudeOfAscendingNode = longitudeOfAscendingNode;
        ArgumentOfPeriapsis = argumentOfPeriapsis;
        Orb2ParentCci = Orbit.CreateOrb2ParentCci(longitudeOfAscendingNode, inclination, argumentOfPeriapsis);

        if (Orbit.IsParabolic(eccentricity))
        {
            SemiMajorAxis = double.PositiveInfinity;
            SemiMinorAxis = double.PositiveInfinity;
            Apoapsis = double.NaN;
            Period = double.NaN;
            return;
        }

        SemiMajorAxis = periapsis / (1.0 - eccentricity);
        SemiMinorAxis = SemiMajorAxis * Math.Sqrt(Math.Abs(1.0 - eccentricity * eccentricity));
        Apoapsis = SemiMajorAxis * (1.0 + eccentricity);
        Period = eccentricity < 1.0 ? Orbit.Bound.GetPeriod(parentMass, SemiMajorAxis) : double.NaN;
    }

    public void AppendOrbitTo(TreeString tree)
    {
        // Labels are padded to the longest element name plus one.
        var width = nameof(LongitudeOfAscendingNode).Length + 1;
        tree.Add(nameof(SemiMajorAxis), DistanceReference.FromMeters(SemiMajorAxis), width);
        tree.Add(nameof(Eccentricity), Eccentricity.ToString("F6", CultureInfo.InvariantCulture), width);
        tree.Add(nameof(Inclination), RadianReference.FromRadians(Inclination).ToStringDegrees(), width);
        tree.Add(nameof(LongitudeOfAscendingNode), RadianReference.FromRadians(LongitudeOfAscendingNode).ToStringDegrees(), width);
        tree.Add(nameof(ArgumentOfPeriapsis), RadianReference.FromRadians(ArgumentOfPeriapsis).ToStringDegrees(), width);
        tree.Add(nameof(Periapsis), DistanceReference.FromMeters(Periapsis), width);
        tree.Add(nameof(Apoapsis), DistanceReference.FromMeters(Apoapsis), width);
        tree.Add(nameof(Period), TimeSpanReference.FromSeconds(Period), width);
    }

    public override string ToString() => string.Create(CultureInfo.InvariantCulture,
        $"a={SemiMajorAxis} e={Eccentricity} i={Inclination} Ω={LongitudeOfAscendingNode} ω={ArgumentOfPeriapsis} rp={Periapsis} ra={Apoapsis} T={Period} tp={TimeAtPeriapsis.Seconds()}");
}
