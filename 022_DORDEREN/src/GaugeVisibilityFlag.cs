/*
 * Nine gauge visibility categories, numbered 0 through 8 in declared order rather than as bit
 * values.
 */
namespace DORDEREN;

public enum GaugeVisibilityFlag
{
    Burn,
    Engines,
    EVA,
    Vehicle,
    Sequence,
    Target,
    IVA,
    Thrusters,
    Atmosphere
}
