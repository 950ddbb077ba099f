/*
 * Horizontal placement of text: left, centred or right.
 */
namespace DORDEREN;

public enum TextAlignment
{
    Left,
    Center,
    Right
}
