/*
 * Turns a planned burn into a target for the engine controller: UpdateFromBurn samples the orbit
 * at the burn time, rotates the burn's delta-v from the VLF frame into CCI, and builds a body
 * attitude from it with ComputeBurnBody2Cci. Accumulated delta-v is held beside the target so the
 * remaining delta-v can be read at any time, and SerializeSave packs the state into save data.
 */
using Ellatix.Numerics;
using System.Runtime.CompilerServices;

namespace DORDEREN;

/// <summary>
/// Groups valiables for a specific burn target used for <see cref="EngineController"/>.
/// </summary>
public class BurnTarget
{
    public UniverseTime ImpulsiveInstant = UniverseTime.EndOfTime;
    public UniverseTime IgnitionTime = UniverseTime.EndOfTime;
    public float BurnDuration = 0;
    public doubleQuat BurnBody2Cci = doubleQuat.Identity;
    public double3 BurnPositionCci = double3.Zero;
    public float3 DeltaVTargetCci = float3.Zero;
    public float3 DeltaVAccumCci = float3.Zero;
    /// <summary>
    /// E.g. a target of (10,0,0) with (4,0,0) accumulated leaves (6,0,0) to go.
    /// </summary>
    public float3 DeltaVToGoCci => DeltaVTargetCci - DeltaVAccumCci;
    public float? Throttle = null;
    public bool LastIgnitionDenied = false;

    public BurnTargetData SerializeSave()
    {
        // The attitude is stored as XYZ angles in radians; BurnDuration and LastIgnitionDenied are
        // not written.
        return new BurnTargetData
        {
            ImpulsiveInstant = new UniverseTimeReference(ImpulsiveInstant),
            IgnitionTime = new UniverseTimeReference(IgnitionTime),
            BurnBody2Cci = new Vector3Reference(BurnBody2Cci.ToXyzRadians()),
            BurnPositionCci = new Vector3Reference(BurnPositionCci),
            DeltaVTargetCci = new Vector3Reference(DeltaVTargetCci),
            DeltaVAccumCci = new Vector3Reference(DeltaVAccumCci),
            Throttle = Throttle
        };
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static BurnTarget CreateFromBurn(Burn burn)
    {
        var result = new BurnTarget();
        result.UpdateFromBurn(burn);
        return result;
    }

    public void UpdateFromBurn(Burn burn)
    {
        var stateVectorsAtTime = burn.Patch.Orbit.GetStateVectorsAt(burn.Time);
        var vlf2ParentCci = QuaternionEx.OrIdentity(stateVectorsAtTime.GetVlf2ParentCci());
        var deltaVTargetCci = Double3Ex.Transform(burn.DeltaVVlf, vlf2ParentCci);
        var deltaVTargetDirCci = deltaVTargetCci.NormalizeOrZero();
        // A zero delta-v has no direction, so the previous BurnBody2Cci is kept.
        if (!deltaVTargetDirCci.IsNearlyZero())
        {
            var positionDirCci = stateVectorsAtTime.PositionCci.NormalizeOrZero();
            BurnBody2Cci = ComputeBurnBody2Cci(positionDirCci.Pack(), deltaVTargetDirCci.Pack());
        }

        // IgnitionTime, BurnDuration and DeltaVAccumCci are left as they were.
        BurnPositionCci = burn.Patch.Orbit.GetStateVectorsAt(burn.Time).PositionCci;
        ImpulsiveInstant = burn.Time;
        DeltaVTargetCci = deltaVTargetCci.Pack();
        // Every update resets the throttle to null.
        Throttle = null;
    }

    public static doubleQuat ComputeBurnBody2Cci(float3 positionDirCci, float3 deltaVTargetDirCci)
    {
        // Define orientation such that position points to -Z, DeltaVTarget points to +X.
        // If we're burning radially, this will be zero.
        var sidewaysTarget = Float3Ex.NormalizeOrZero(float3.Cross(deltaVTargetDirCci, positionDirCci));

        // When delta-v is parallel to the position, as in a radial burn, the cross product
        // vanishes, so any direction orthogonal to delta-v is used instead.
        if (sidewaysTarget.IsNearlyZero())
        {
            sidewaysTarget = deltaVTargetDirCci.GetAnyOrthogonalDirection();
        }

        // Down completes it
        var sideways = Float3Ex.Normalized(float3.Cross(deltaVTargetDirCci, sidewaysTarget));

        // Rows are the body axes in CCI: delta-v is +X, the sideways target +Y, and their cross
        // product +Z.
        return doubleQuat.CreateFromRotationMatrix(new double4x4(
            deltaVTargetDirCci.X, deltaVTargetDirCci.Y, deltaVTargetDirCci.Z, 0d,
            sidewaysTarget.X, sidewaysTarget.Y, sidewaysTarget.Z, 0d,
            sideways.X, sideways.Y, sideways.Z, 0d,
            0d, 0d, 0d, 1d
        ));
    }
}
