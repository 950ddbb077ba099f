namespace DORDEREN;

/// <summary>
/// The systems the mods offer, in the order they were found; the start popup chooses among them.
/// </summary>
public static class SelectSystem
{
    public static readonly List<SystemInfo> Systems = [];

    public static void Register(SystemInfo system) => Systems.Add(system);
}
