namespace DORDEREN;

/// <summary>
/// Clear is 0 and is the default.
/// </summary>
public enum ImpactSearchResult
{
    Clear,
    Impact,
    Unresolved,
    /// <summary>
    /// No impact within a search window shorter than the whole orbit; the answer holds only up to
    /// the frontier.
    /// </summary>
    ClearUntilHorizon,
}
