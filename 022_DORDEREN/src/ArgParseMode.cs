namespace Ellatix.ImGuiApi.Abstractions;

/// <summary>How TerminalInterface turns the text after a command's name into its arguments.</summary>
public enum ArgParseMode
{
    /// <summary>Words split on white space (a run in double quotes is one word), one per parameter, each converted to its type.</summary>
    Default,
    /// <summary>The text as typed goes to the single parameter, unparsed.</summary>
    None,
    /// <summary>The words, joined by single spaces, go to the single parameter.</summary>
    Space,
    /// <summary>One word naming an enum member, given to the parameter like Default.</summary>
    Enum
}
