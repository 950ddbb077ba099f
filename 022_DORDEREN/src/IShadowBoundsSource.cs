/*
 * Adds its shadow bounds to a PartModelShadowCull for one viewport.
 */
namespace DORDEREN;

public interface IShadowBoundsSource
{
    void AppendShadowBounds(PartModelShadowCull inShadowCull, IViewport inViewport);
}
