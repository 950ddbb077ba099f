/*
 * Template for asteroids: orbit colour has all four components at 128, the table row holds type
 * name and id, and CreateInto builds an Asteroid bound to this template.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public class AsteroidTemplate : MinorBodyTemplate
{
    private const string TYPE_NAME = "AsteroidTemplate";
    public override byte4 OrbitColor => new byte4(128, 128, 128, 128);

    public override TableString.Row ToRow() =>
        TableString.Row.Create([TYPE_NAME, Id]);

    public override Asteroid CreateInto(
        CelestialSystem celestialSystem,
        IParentBody parent,
        string id) => new(celestialSystem, this, parent, id);
}
