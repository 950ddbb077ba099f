using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Pure helpers for composing the rotations of the celestial-body frame chain.
/// </summary>
public static class CelestialFrameMath
{
    /// <summary>
    /// CCF -> CCI: rotation about UnitZ by time * angular velocity plus the initial rotation.
    /// </summary>
    public static doubleQuat ComputeCcf2Cci(
        double timeSeconds,
        double angularVelocity,
        double initialRotation) =>
        doubleQuat.CreateFromAxisAngle(double3.UnitZ,
            timeSeconds * angularVelocity + initialRotation);

    /// <summary>
    /// CCI -> CCE as the inverse of the parent CCE -> orbit rotation concatenated with
    /// orbit -> CCI.
    /// </summary>
    public static doubleQuat ComposeCci2Cce(
        doubleQuat parentCce2Orb,
        doubleQuat orb2Cci) =>
        QuaternionEx.Inverse(doubleQuat.Concatenate(parentCce2Orb, orb2Cci));

    /// <summary>Chains CCF -> CCI with CCI -> CCE for a final CCF -> CCE for rendering.</summary>
    public static doubleQuat ComposeCcf2Cce(doubleQuat ccf2Cci, doubleQuat cci2Cce) =>
        doubleQuat.Concatenate(ccf2Cci, cci2Cce);

    /// <summary>
    /// CCI -> parent CCI: CCI -> orbit concatenated with orbit -> parent CCI.
    /// </summary>
    public static doubleQuat ComposeCci2ParentCci(
        doubleQuat cci2Orb,
        doubleQuat orb2ParentCci) =>
        doubleQuat.Concatenate(cci2Orb, orb2ParentCci);
}
