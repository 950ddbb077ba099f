namespace DORDEREN;

/// <summary>
/// Single-point closest-part reduction. Each viewport owns one and offers candidate parts
/// with their distances; the part with the least distance is kept.
/// On ties the first offered part wins.
/// </summary>
public class ViewportPartPicker
{
    public Part Part { get; private set; }
    public double Distance { get; private set; } = double.MaxValue;

    /// <summary>
    /// Offer a part at the given distance, the closest one stays.
    /// Returns <see langword="true"/> when this new point is the closest, so the caller inspects
    /// <see cref="Part"/> rather than it being returned.
    /// </summary>
    public bool TryOffer(double inDistance, Part inPart)
    {
        // Using >= keeps the earlier part on ties. A distance of double.MaxValue is never taken
        // after a reset.
        if (inDistance >= Distance)
        {
            return false;
        }

        Distance = inDistance;
        Part = inPart;
        return true;
    }

    public void Reset()
    {
        // Clears the part and restores the sentinel so the next offer below MaxValue wins.
        Part = null;
        Distance = double.MaxValue;
    }
}
