/*
 * Combo entry keyed by its name; None has an empty key but displays as "(none)".
 */
namespace DORDEREN;

public readonly struct KittenComboOption(string name) : IComboable
{
    public string Name { get; } = name;

    public static readonly KittenComboOption None = new(string.Empty);

    public string GetKey() => Name;

    public string GetName() => Name.Length == 0 ? "(none)" : Name;

    public bool IsEnabled => true;
}
