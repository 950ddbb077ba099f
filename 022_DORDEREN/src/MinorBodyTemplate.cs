/*
 * Template whose CreateInto builds a MinorBody; its orbit colour has components 128, 128, 128,
 * 255, unlike the asteroid template's all-128 colour.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public class MinorBodyTemplate : TerrestrialBodyTemplate
{
    private const string TYPE_NAME = "MinorBodyTemplate";

    public override TableString.Row ToRow() =>
        TableString.Row.Create([TYPE_NAME, Id]);

    public override byte4 OrbitColor => new byte4(128, 128, 128, 255);

    public override MinorBody CreateInto(
        CelestialSystem celestialSystem,
        IParentBody parent,
        string id) => new(celestialSystem, this, parent, id);
}
