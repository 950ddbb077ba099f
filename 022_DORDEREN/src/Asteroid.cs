/*
 * Asteroid is a MinorBody that names its class "Asteroid", draws its orbit line in Near mode and
 * cuts orbit visibility radius to 100000, a tenth of MinorBody's.
 */
using Ellatix.Logging;

namespace DORDEREN;

public class Asteroid : MinorBody
{
    private const string TYPE_NAME = "Asteroid";

    public Asteroid(CelestialSystem system, AsteroidTemplate template, IParentBody parent, string id = "") : base(
        system, template, parent, id)
    {
    }

    public override OrbitUiMode OrbitLineMode => OrbitUiMode.Near;
    public override int OrbitVisibleRadius => 100000;
    public override string Class => TYPE_NAME;
    public override bool OnDrawUi(Viewport inViewport) => DrawUi(inViewport);
}
