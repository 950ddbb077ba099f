/*
 * Template whose CreateInto builds an AtmosphericBody bound to itself and whose table row lists
 * its type name and id.
 */
namespace DORDEREN;

public class AtmosphericBodyTemplate : PlanetaryBodyTemplate
{
    private const string TYPE_NAME = "AtmosphericBodyTemplate";

    public override TableString.Row ToRow() =>
        TableString.Row.Create([TYPE_NAME, Id]);

    public override AtmosphericBody CreateInto(
        CelestialSystem celestialSystem,
        IParentBody parent,
        string id) => new(celestialSystem, this, parent, id);
}
