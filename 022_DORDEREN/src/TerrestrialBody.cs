/*
 * Static celestial built from a TerrestrialBodyTemplate and base of MinorBody; orbit line and name
 * both use Near mode, and it names its class "TerrestrialBody".
 */
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

public class TerrestrialBody : StaticCelestial
{
    private const string TYPE_NAME = "TerrestrialBody";

    public TerrestrialBody(CelestialSystem system, TerrestrialBodyTemplate template, IParentBody parent, string id = "")
        : base(system, template, parent, id) { }

    public override OrbitUiMode OrbitLineMode => OrbitUiMode.Near;
    public override OrbitUiMode OrbitNameMode => OrbitUiMode.Near;
    public override string Class => TYPE_NAME;
    public override bool OnDrawUi(Viewport inViewport) => DrawUi(inViewport);
}
