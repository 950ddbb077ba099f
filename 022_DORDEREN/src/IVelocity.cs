/*
 * Gives velocity in Ecl as a double3.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public interface IVelocity
{
    double3 GetVelocityEcl();
}
