/*
 * Byte-sized situation: maneuvering, freefall, rolling, landed, sailing, floating, dragging or
 * bottomed.
 */
namespace DORDEREN;

public enum Situation : byte
{
    Maneuvering,
    Freefall,
    Rolling,
    Landed,
    Sailing,
    Floating,
    Dragging,
    Bottomed
}
