/*
 * Cursor target with settable hover state: eligibility, hit, marker flag and depth.
 */
namespace DORDEREN;

public interface ICursorHoverable : ICursorTarget
{
    bool CursorHoverEligible { get; set; }
    bool CursorHoverHit { get; set; }
    bool CursorHoverIsMarker { get; set; }
    double CursorHoverDepth { get; set; }
}
