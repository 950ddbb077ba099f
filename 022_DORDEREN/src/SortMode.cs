namespace DORDEREN;

/// <summary>
/// Name is 0 and is the default sort.
/// </summary>
public enum SortMode
{
    Name,
    Date,
    Size,
    Version
}
