namespace Ellatix.Numerics.Pack;

/// <summary>
/// How <c>Pack</c> and <c>Unpack</c> carry floating-point components over to another component
/// type. A double narrowed to float always rounds to the nearest float (<see cref="None"/>,
/// <see cref="RoundToNearest"/> and <see cref="From"/> give the same result there); a float
/// packed into a byte is always read as a normalized [0, 1] value and stored as 0..255.
/// </summary>
public enum Float
{
    None,
    RoundToNearest,
    From,
    Normalized,
}
