namespace DORDEREN;

/// <summary>
/// What of a copied rect's transform a paste applies to the target rect.
/// </summary>
public enum TransformPasteMode
{
    SizeAndPosition,
    PositionOnly,
    SizeOnly,
}
