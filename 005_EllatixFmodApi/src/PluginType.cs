namespace Ellatix.FmodApi;

/// <summary>
/// List of plugin types.
/// </summary>
public enum PluginType : int
{
    /// <summary>
    /// These values are positional, so Output is 0, Codec is 1 and Dsp is 2.
    /// </summary>
    Output,
    Codec,
    Dsp,

    Max       /* Maximum plugin types supported. */
}
