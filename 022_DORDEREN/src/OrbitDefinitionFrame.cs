/*
 * Frame an orbit is defined in: equatorial or ecliptic.
 */
namespace DORDEREN;

public enum OrbitDefinitionFrame
{
    Equatorial,
    Ecliptic
}
