/*
 * Template whose CreateInto builds a TerrestrialBody bound to itself; its table row lists type
 * name and id.
 */
namespace DORDEREN;

public class TerrestrialBodyTemplate : StaticCelestialTemplate
{
    private const string TYPE_NAME = "TerrestrialBodyTemplate";

    public override TableString.Row ToRow() =>
        TableString.Row.Create([TYPE_NAME, Id]);

    public override TerrestrialBody CreateInto(
        CelestialSystem celestialSystem,
        IParentBody parent,
        string id) => new(celestialSystem, this, parent, id);
}
