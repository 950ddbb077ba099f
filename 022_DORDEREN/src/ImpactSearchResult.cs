namespace DORDEREN;

/// <summary>
/// Clear is 0 and is the default.
/// </summary>
public enum ImpactSearchResult
{
    Clear,
    Impact,
    Unresolved,
}
