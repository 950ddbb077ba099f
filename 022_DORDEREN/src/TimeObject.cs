namespace DORDEREN;

/// <summary>
/// A time unit the planner can show times in; the length in seconds documents the choice.
/// </summary>
public class TimeObject(string name, TimeUnit unit, double seconds) : IComboable
{
    public TimeUnit Unit { get; } = unit;
    public string GetKey() => name;
    public string GetName() => name;
    public bool IsEnabled => true;
}
