using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

public partial class Orbit
{
    /// <summary>
    /// Calculates if an orbit is elliptical using major axis and gravitational parameter.
    /// </summary>
    /// <param name="semiMajorAxis">Semi-major axis of the orbit in meters.</param>
    /// <param name="mu">Standard gravitational parameter (G*M) in m³/s².</param>
    /// <returns>True if the orbit is elliptical, false otherwise.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsElliptical(double semiMajorAxis, double mu)
    {
        // With positive mu, elliptical means a > 0. a = +∞ gives -0, which is not below zero.
        var specificKineticEnergy = -(mu / (2.0 * semiMajorAxis));
        return specificKineticEnergy < 0.0;
    }

    /// <summary>
    /// Determines if an orbit is parabolic based on the semi-major axis being infinity.
    /// </summary>
    /// <param name="semiMajorAxis">Semi-major axis of the orbit in meters.</param>
    /// <param name="mu">Standard gravitational parameter (G*M) in m³/s² (unused for this calculation).</param>
    /// <returns>True if the semi-major axis is positive infinity, indicating a parabolic orbit.</returns>
    /// <remarks>Specific orbital energy of 0 (infinite semi-major axis directly maps to e = 1)</remarks>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsParabolic(double semiMajorAxis, double mu)
    {
        // Only +∞ counts; any finite a, however large, is classed elliptical or hyperbolic by the
        // other tests.
        return double.IsPositiveInfinity(semiMajorAxis);
    }

    /// <summary>
    /// Determines if an orbit is hyperbolic based on the semi-major axis and gravitational parameter.
    /// </summary>
    /// <param name="semiMajorAxis">Semi-major axis of the orbit in meters (positive for ellipse).</param>
    /// <param name="mu">Gravitational parameter of the central body in m³/s².</param>
    /// <returns>True if the orbit is hyperbolic (specific orbital energy &gt; 0), false otherwise.</returns>
    /// <remarks>Derived from specific orbital energy &lt; 0 for bound objects, classically (-μ/2a)</remarks>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsHyperbolic(double semiMajorAxis, double mu)
    {
        // With positive mu, hyperbolic means a < 0. a = 0 gives -∞ and counts as elliptical
        // instead.
        var specificKineticEnergy = -(mu / (2.0 * semiMajorAxis));

        return specificKineticEnergy > 0.0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsParabolic(double eccentricity) => double.Abs(eccentricity - 1) <= PARABOLIC_TOLERANCE;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsHyperbolic(double eccentricity) => !IsParabolic(eccentricity) && eccentricity > 1;

    // these are here as a very basic access

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsElliptical() => this is Elliptical;

    /// <summary>
    /// The instance predicates test the subclass, not the current elements.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsParabolic() => this is Parabolic;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsHyperbolic() => this is Hyperbolic;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsUnbound() => this is Unbound;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsBound() => this is Bound;
}
