/*
 * Gauge element reacting to hover, click and release, and testing whether a local UV lies inside
 * it.
 */
using Ellatix.Numerics;

namespace DORDEREN;

public interface IGaugeInteractable
{
    void OnHovered();
    void OnReleased();
    void OnClicked();
    bool Contains(float2 localUv);
}
