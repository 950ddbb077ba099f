namespace Ellatix.ImGuiApi.Abstractions;

/// <summary>Makes a method a terminal command, called by Name once registered.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class TerminalActionAttribute(string name, string help, ArgParseMode mode = ArgParseMode.Default) : Attribute
{
    public string Name { get; } = name;
    public string Help { get; } = help;
    public ArgParseMode Mode { get; } = mode;
}
