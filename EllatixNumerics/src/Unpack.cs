namespace Ellatix.Numerics.Unpack;

/// <summary>
/// How <c>Unpack</c> widens floating-point components. Widening a float to a double is exact, so
/// <see cref="Default"/> is the only mode.
/// </summary>
public enum Float
{
    Default,
}
