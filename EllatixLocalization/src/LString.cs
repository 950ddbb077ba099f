namespace Ellatix.Localization;

/// <summary>
/// A translatable display string: its id and its source text, the template. Parsed values stand in
/// the template in capitals surrounded by braces, such as {NAME}.
/// </summary>
public sealed class LString
{
    public LStringId Id { get; }

    public string Template { get; }

    internal LString(LStringId id, string template)
    {
        Id = id;
        Template = template;
    }

    /// <summary>The text to display.</summary>
    public string Format() => Template;
}
