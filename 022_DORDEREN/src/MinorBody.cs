/*
 * A TerrestrialBody, itself the base of Asteroid, that names its class "MinorBody" and sets orbit
 * visibility radius to 1000000, ten times Asteroid's.
 */
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

public class MinorBody : TerrestrialBody
{
    private const string TYPE_NAME = "MinorBody";

    public MinorBody(CelestialSystem system, MinorBodyTemplate template, IParentBody parent, string id = "") : base(
        system, template, parent, id)
    {
    }

    public override int OrbitVisibleRadius => 1000000;
    public override string Class => TYPE_NAME;
    public override bool OnDrawUi(Viewport inViewport) => DrawUi(inViewport);
}
