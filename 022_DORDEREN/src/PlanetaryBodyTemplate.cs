/*
 * Template whose CreateInto builds a PlanetaryBody bound to itself; its table row lists type name
 * and id.
 */
using Ellatix.Logging;

namespace DORDEREN;

public class PlanetaryBodyTemplate : StaticCelestialTemplate
{
    private const string TYPE_NAME = "PlanetaryBodyTemplate";

    public override TableString.Row ToRow() =>
        TableString.Row.Create([TYPE_NAME, Id]);

    public override PlanetaryBody CreateInto(
        CelestialSystem celestialSystem,
        IParentBody parent,
        string id) => new(celestialSystem, this, parent, id);
}
