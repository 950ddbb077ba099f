namespace Ellatix;

/// <summary>
/// A value type that holds nothing, for generic slots that need no data.
/// </summary>
public readonly struct EmptyStruct;
