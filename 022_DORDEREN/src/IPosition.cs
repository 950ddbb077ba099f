/*
 * Gives position in Ecl and converts positions between Ecl and Cce.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public interface IPosition
{
    double3 GetPositionEcl();
    double3 GetPositionEclFromCce(double3 positionCce);
    double3 GetPositionCceFromEcl(double3 positionEcl);
}
