using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

using static CoreMath;

/// <summary>
/// <see cref="MassProperties"/> with an offset from the reference frame position.
/// </summary>
public struct OffsetMassProperties
{
    /// <summary>
    /// Default mass properties.
    /// </summary>
    public static OffsetMassProperties Default => new()
    {
        Props = MassProperties.Default,
        Offset = float3.Zero
    };

    /// <summary>
    /// Zero (useful accumulation starting value.)
    /// </summary>
    public static OffsetMassProperties Zero => new()
    {
        Props = MassProperties.Zero,
        Offset = float3.Zero
    };

    /// <summary>
    /// Object offset from origin.
    /// </summary>
    public required float3 Offset;
    
    /// <summary>
    /// Measured quantities specific to the MassProperties type.
    /// </summary>
    public required MassProperties Props;

    /// <summary>
    /// Adds the mass and inertia of two offset mass properties.
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <returns></returns>
    public static OffsetMassProperties operator+(in OffsetMassProperties a, in OffsetMassProperties b)
    {
        // A near-zero total returns Zero instead of dividing by almost nothing.
        var mass = a.Props.Mass + b.Props.Mass;
        if (mass <= MathEx.FloatEpsilon)
            return Zero;
        // The weights sum to 1, so offset is the combined center of mass. Example: 1 kg at (0, 0,
        // 0) plus 3 kg at (4, 0, 0) gives a factor of 0.25 and an offset of (3, 0, 0).
        var massFactor1 = a.Props.Mass / mass;
        var massFactor2 = 1 - massFactor1;

        var offset = massFactor1 * a.Offset + massFactor2 * b.Offset;

        // Both tensors are moved to the combined center before they are added. In the example, YY
        // gains 1·3² + 3·1² = 12. Adding any value with mass above the threshold to Zero returns
        // that value unchanged, so Zero can start a sum.
        var p1 = a.Props.GetPropertiesAtOrigin(a.Offset - offset);
        var p2 = b.Props.GetPropertiesAtOrigin(b.Offset - offset);

        return new()
        {
            Offset = offset,
            Props = new()
            {
                Mass = mass,
                Inertia = Symmetric3x3Ex.Add(in p1.Inertia, in p2.Inertia)
            }
        };
    }

    /// <summary>
    /// Returns <see cref="Props"/> after moving the properties to the origin.
    /// </summary>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly MassProperties GetPropertiesAtOrigin() => Props.GetPropertiesAtOrigin(Offset);

    /// <summary>
    /// Returns <see cref="OffsetMassProperties"/> after transforming by <paramref name="local2Other"/>.
    /// </summary>
    /// <param name="local2Other"></param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly OffsetMassProperties Transform(floatQuat local2Other) => new()
    {
        Offset = Offset.Transform(local2Other),
        Props = Props.Transform(local2Other)
    };

    /// <summary>
    /// Returns the inverse mass properties.
    /// </summary>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public readonly OffsetMassProperties GetInverseProperties()
    {
        // The offset is kept, and only mass and inertia are inverted.
        return new()
        {
            Offset = Offset,
            Props = Props.GetInverseProperties()
        };
    }

    /// <summary>
    /// The offset is kept as is, and only invalid mass and inertia are replaced.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public OffsetMassProperties EnsureNonzero()
    {
        return new()
        {
            Offset = Offset,
            Props = Props.EnsureNonzero()
        };
    }
}
