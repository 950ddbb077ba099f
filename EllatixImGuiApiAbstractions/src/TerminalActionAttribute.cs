namespace Ellatix.ImGuiApi.Abstractions;

/// <summary>
/// Marks a method as a console command: the name typed to run it, a line of help, and how its
/// arguments are read.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class TerminalActionAttribute(string name, string description, ArgParseMode mode = ArgParseMode.None) : Attribute
{
    public string Name { get; } = name;
    public string Description { get; } = description;
    public ArgParseMode Mode { get; } = mode;
}
