namespace DORDEREN;

/// <summary>
/// State of a parachute's deployment.
/// </summary>
public enum ChuteState : byte
{
    /// <summary>
    /// Declaration order matters: the code compares states with &gt;, &gt;= and a Cut..SeveredLines
    /// range, so a new state must be placed to keep those comparisons true.
    /// </summary>
    Stowed,
    Armed,

    /// <summary>
    /// Bag released; lines paying out. After the line stretch time the state
    /// moves to Reefed.
    /// </summary>
    LineStretch,

    Reefed,
    Disreefing,
    Full,
    Cut,
    Ripped,
    SeveredLines,
}
