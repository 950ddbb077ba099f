/*
 * Named color indices 0 through 10, with Invalid fixed at 255 (byte.MaxValue).
 */
namespace DORDEREN;

public enum IndexedColor
{
    Red,
    Green,
    Blue,
    Yellow,
    White,
    DarkGrey,
    Black,
    HalfGrey,
    LightGrey,
    NearWhite,
    AlmostBlack,

    Invalid = byte.MaxValue
}
