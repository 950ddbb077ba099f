/*
 * A star held at the fixed position its template gives: the position is read once in the
 * constructor and returned unchanged, velocity is always zero, its rank is 0, and its orbit line
 * and name are always shown.
 */
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// A stellar body that does not move!
/// </summary>
public class FixedStar : StellarBody, IIndependentRoot
{
    private readonly double3 _positionEcl;

    public override OrbitUiMode OrbitLineMode => OrbitUiMode.Always;

    public override OrbitUiMode OrbitNameMode => OrbitUiMode.Always;

    public FixedStar(CelestialSystem system, StellarBodyTemplate bodyTemplate, string id = "")
        : base(system, bodyTemplate, id)
    {
        _positionEcl = bodyTemplate.Position.Value;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override double3 GetPositionEcl()
    {
        return _positionEcl;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override double3 GetVelocityEcl()
    {
        return double3.Zero;
    }

    /// <summary>
    /// A NaN sphere of influence in the template yields positive infinity; any other value is used
    /// as given.
    /// </summary>
    public override double SphereOfInfluence => (double)BodyTemplate.SphereOfInfluence is var _t && _t is not double.NaN ? _t : double.PositiveInfinity;
    public override uint Rank => 0;

    /// <summary>
    /// Empty because position and velocity never change.
    /// </summary>
    public override void UpdatePerFrameData() { }

    protected override bool DrawUi(Viewport inViewport)
    {
        return IIndependentRoot.DrawSystemLabel(this, inViewport);
    }
}
