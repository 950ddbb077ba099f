namespace Ellatix.ImGuiApi.Abstractions;

/// <summary>
/// How the text after a command's name is turned into its arguments.
/// </summary>
public enum ArgParseMode
{
    /// <summary>One word per parameter; the last string parameter takes what is left.</summary>
    None,

    /// <summary>The whole rest of the line, spaces included, is the one string argument.</summary>
    Space,

    /// <summary>A word naming one of the command's choices, which the command looks up itself.</summary>
    Enum,
}
