/*
 * Required principal axes data: Paf-to-body rotation, inertia in Paf, and inertia type.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public struct PrincipalAxes
{
    public required doubleQuat Paf2Body;
    public required double3 InertiaPaf;
    public required InertiaType InertiaType;
}
