using System.Runtime.CompilerServices;
using System.Security.Principal;
using Ellatix.Numerics;
using BepuUtilities;

namespace DORDEREN;

using static CoreMath;

/// <summary>
/// Defines the mass and inertia tensor of an object
/// </summary>
public struct MassProperties
{
    /// <summary>
    /// Default object masses: 1 kg, identity inertia tensor
    /// </summary>
    public static MassProperties Default => new()
    {
        Mass = 1,
        Inertia = Symmetric3x3Ex.Identity
    };

    /// <summary>
    /// Zero mass and inertia tensor
    /// </summary>
    public static MassProperties Zero => new()
    {
        Mass = 0,
        Inertia = Symmetric3x3Ex.Zero
    };

    /// <summary>
    /// Total mass of the object
    /// </summary>
    public required float Mass;

    /// <summary>
    /// Moment of inertia of the object about its center of mass
    /// </summary>
    public required Symmetric3x3 Inertia;

    /// <summary>
    /// Uses the parallel axis theorem to evalute the inertia tensor at a relative offset from the COM
    /// </summary>
    /// <param name="offset"></param>
    /// <returns></returns>
    public readonly MassProperties GetPropertiesAtOrigin(float3 offset)
    {
        // Parallel axis theorem: the tensor gains m(|d|² E − d dᵀ). Every term is even in the
        // offset, so its sign does not matter. Example: mass 2 at offset (1, 0, 0) leaves XX and
        // the off-diagonal terms unchanged and adds 2 to YY and ZZ.
        var mass = Mass;
        var x = offset.X;
        var y = offset.Y;
        var z = offset.Z;
        var x2 = x * x;
        var y2 = y * y;
        var z2 = z * z;
        
        return new()
        {
            Mass = mass,
            Inertia = new()
            {
                XX = Inertia.XX + mass * (y2 + z2),
                YX = Inertia.YX + mass * y * -x,
                YY = Inertia.YY + mass * (x2 + z2),
                ZX = Inertia.ZX + mass * z * -x,
                ZY = Inertia.ZY + mass * z * -y,
                ZZ = Inertia.ZZ + mass * (x2 + y2)
            }
        };
    }

    /// <summary>
    /// Returns a version of the object with inverted mass and inertia tensor.
    /// </summary>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly MassProperties GetInverseProperties()
    {
        Symmetric3x3 inertia = default;
        // Zero mass gives an infinite inverse mass under float division.
        Symmetric3x3.Invert(in Inertia, out inertia);
        
        return new()
        {
            Mass = 1f / Mass,
            Inertia = inertia,
        };
    }

    /// <summary>
    /// Only the tensor rotates, and mass stays the same.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly MassProperties Transform(floatQuat local2Other) => new()
        {
            Mass = Mass,
            Inertia = Symmetric3x3Ex.Transform(in Inertia, in local2Other)
        };

    /// <summary>
    /// Mass and inertia both scale linearly, as for a uniform change in density.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly MassProperties Scale(float scale) => new()
    {
        Mass = Mass * scale,
        Inertia = Inertia * scale
    };

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly MassProperties EnsureNonzero()
    {
        var result = this;
        // NaN, infinite, zero or negative mass becomes 1. Inertia becomes identity if any entry is
        // non-finite or any diagonal entry is not positive. Off-diagonal entries are checked only
        // for being finite.
        if (!float.IsFinite(Mass) || Mass <= 0)
            result.Mass = 1;
        
        var inertiaDiag = Symmetric3x3Ex.GetDiagonal(in Inertia);
        if (!Symmetric3x3Ex.IsFinite(in Inertia) || inertiaDiag.X <= 0 || inertiaDiag.Y <= 0 || inertiaDiag.Z <= 0)
            result.Inertia = Symmetric3x3Ex.Identity;
        return result;
    }
}
