namespace Ellatix.FmodApi;

/// <summary>
/// Specifies the output method (Memory based, or device based) of the plugin.
/// </summary>
public enum OutputMethod : uint
{
    /// <summary>
    /// Values are implicit (0 and 1) and must stay in this order to match the native values.
    /// </summary>
    MixDirect,      /* Mix directly. */
    MixBuffered      /* Mix into FMOD's double buffer. */
}
