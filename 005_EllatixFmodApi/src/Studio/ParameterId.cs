namespace Ellatix.FmodApi.Studio;

/// <summary>
/// Identifier for a runtime parameter.
/// </summary>
public struct ParameterId
{
    /// <summary>
    /// The field order and their two 4-byte ints are relied on by ParameterDescription's 8-byte
    /// slot.
    /// </summary>
    public int Data1;  /* Unique identifier (or instance index for local parameters). */
    public int Data2;  /* Unique identifier (or zero for local parameters). */
}
