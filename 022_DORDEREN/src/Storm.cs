namespace DORDEREN;

/// <summary>
/// The magnetospheric state of a planet. When quiet, the ring current and southward field are 0
/// and the outer belt scale is 1.
/// </summary>
public readonly record struct Storm(double RingCurrent, double SouthwardField, double OuterBeltScale)
{
    /// <summary>
    /// A ring current and southward field of 0, with a belt scale of 1, leave the planet
    /// undisturbed.
    /// </summary>
    public static Storm Quiet => new(0, 0, 1);
}
