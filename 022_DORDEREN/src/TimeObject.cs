namespace DORDEREN;

/// <summary>
/// A time unit the planner can show times in, and its length in seconds.
/// </summary>
public class TimeObject(string name, TimeUnit unit, double seconds) : IComboable
{
    public TimeUnit Unit { get; } = unit;
    public double Seconds { get; } = seconds;
    public string GetKey() => name;
    public string GetName() => name;
    public bool IsEnabled => true;
}
