namespace DORDEREN;

/// <summary>
/// Calendar units for times typed or shown with a unit; months count as 30 days and years as 365.
/// </summary>
public enum TimeUnit
{
    Undefined,
    Seconds,
    Minutes,
    Hours,
    Days,
    Weeks,
    Months,
    Years
}
