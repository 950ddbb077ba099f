namespace Ellatix.FmodApi.Studio;

/// <summary>
/// Flags that provide additional information about a parameter.
/// </summary>
[Flags]
public enum ParameterFlags : uint
{
    /// <summary>
    /// These are separate bits and several can be set together, for example Discrete together with
    /// Labeled.
    /// </summary>
    ReadOnly = 0x00000001,  /* Parameter will not change in response to parameter value changes. */
    Automatic = 0x00000002,  /* Parameter is calculated by the Studio engine and cannot be set by the user. */
    Global = 0x00000004,  /* Parameter is not specific to an event instance. */
    /// <summary>
    /// Discrete values are whole numbers; Labeled is meaningful only for discrete parameters.
    /// </summary>
    Discrete = 0x00000008,  /* Parameter only has whole number values between minimum and maximum. */
    Labeled = 0x00000010,  /* Parameter discrete values have labels. */
}
