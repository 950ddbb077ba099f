using System.Collections.Generic;
using Ellatix.Numerics;

namespace DORDEREN;

public class FuelLink(Part partA, Part partB, FuelLinkFlow flow)
{
    public Part PartA = partA;
    public Part PartB = partB;
    public FuelLinkFlow Flow = flow;

    // Runtime only, not serialized.
    internal ulong KeyA;
    internal ulong KeyB;

    public bool Enabled = true;
    public readonly FuelLinkRoute Route = new();

    // Manual node positions, stored as offsets in PartA's body frame.
    public readonly List<double3> UserNodeOffsetsPartA = [];

    /// <summary>
    /// Any part other than PartA yields PartA, even one the link does not touch.
    /// </summary>
    public Part OtherPart(Part part) => ReferenceEquals(part, PartA) ? PartB : PartA;

    public bool Touches(Part part) => ReferenceEquals(part, PartA) || ReferenceEquals(part, PartB);

    public int UserNodeCount => UserNodeOffsetsPartA.Count;

    // Current vehicle-level linear frame position of the indexed node, derived on demand from
    // the durable PartA-relative offset.
    public double3 GetUserNodeVehicleAsmb(int index) =>
        Double3Ex.Transform(UserNodeOffsetsPartA[index], PartA.MatrixAsmb2VehicleAsmb);

    // Convert a vehicle-level point back into PartA's current body frame.
    public double3 WorldToPartALocal(double3 vehicleAsmb)
    {
        // Inverted on every call, so the result follows PartA's current placement.
        double4x4.Invert(PartA.MatrixAsmb2VehicleAsmb, out var worldToPartA);
        return Double3Ex.Transform(vehicleAsmb, worldToPartA);
    }

    /// <summary>
    /// Both allows any source, even an unrelated part; any other flow value allows only PartB.
    /// </summary>
    public bool AllowsFlowFrom(Part source) => Flow == FuelLinkFlow.Both
        ? true
        : Flow == FuelLinkFlow.AToB
            ? ReferenceEquals(source, PartA)
            : ReferenceEquals(source, PartB);
}
