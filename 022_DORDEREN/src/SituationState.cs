/*
 * Situation snapshot: landed flag, orbit, Body2Cce rotation and body rates.
 */
using BepuPhysics;
using Ellatix.Numerics;

namespace DORDEREN;

public struct SituationState
{
    public bool Landed;
    public Orbit Orbit;
    public doubleQuat Body2Cce;
    public double3 BodyRates;
}
