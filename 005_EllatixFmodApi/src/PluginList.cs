using System.Runtime.InteropServices;

namespace Ellatix.FmodApi;

/// <summary>
/// Structure to define a list of plugin types.
///
/// Used to list the types and number of plugins in a binary.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 16)]
public struct PluginList
{
    /// <summary>
    /// Type is a 4-byte enum that is padded out so that Description aligns at offset 8, giving a
    /// total of 16 bytes.
    /// </summary>
    [FieldOffset(0)]
    public PluginType Type;        /* The type of the plugin. */
    [FieldOffset(8)]
    public nint Description;  /* Points to the FmodOutputDescription, FmodCodecDescription or FmodDspDescription of the plugin. */
}
