namespace DORDEREN;

/// <summary>
/// An <see cref="IComboable"/> whose entries can be disabled and can describe themselves on demand.
/// </summary>
public interface IComboableWithTooltip : IComboable
{
    /// <summary>
    /// Whether this entry may be chosen.
    /// </summary>
    bool IsSelectable { get; }

    /// <summary>
    /// Explains what makes this entry unavailable.
    /// </summary>
    void DrawTooltip();
}
