/*
 * Names three kinds: rects, components, or mixed.
 */
namespace DORDEREN;

public enum MultiKind
{
    Rects,
    Components,
    Mixed
}
