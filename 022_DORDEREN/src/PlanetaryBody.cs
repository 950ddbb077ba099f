/*
 * Static celestial built from a PlanetaryBodyTemplate and base of AtmosphericBody; orbit line and
 * name both use Dynamic mode, and orbit visibility radius is 10000000, ten times MinorBody's.
 */
namespace DORDEREN;

public class PlanetaryBody : StaticCelestial
{
    private const string TYPE_NAME = "PlanetaryBody";

    public PlanetaryBody(CelestialSystem system, PlanetaryBodyTemplate template, IParentBody parent, string id = "")
        : base(system, template, parent, id) { }

    public override OrbitUiMode OrbitLineMode => OrbitUiMode.Dynamic;
    public override OrbitUiMode OrbitNameMode => OrbitUiMode.Dynamic;
    public override int OrbitVisibleRadius => 10000000;
    public override string Class => TYPE_NAME;
    public override bool OnDrawUi(Viewport inViewport) => DrawUi(inViewport);
}
