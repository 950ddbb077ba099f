/*
 * Body identity and orientation: IObjectId gives id, hash, class and moon, star and orbit checks;
 * IOrientation adds a body-fixed to Ecl rotation, body rates and axis drawing.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public interface IObjectId
{
    string Id { get; }
    KeyHash Hash { get; }
    string Class { get; }
    bool IsMoon();
    bool IsStar();
    bool HasOrbit();
}

public interface IOrientation : IObjectId, IPosition, IRadius
{
    doubleQuat GetBodyFixed2Ecl();
    double3 GetBodyRates();
    bool ShowAxes { get; set; }
    void DrawAxes(Viewport viewport);
}
