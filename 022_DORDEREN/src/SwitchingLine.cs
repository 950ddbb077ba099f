namespace DORDEREN;

/// <summary>
/// The two curves of the attitude controller's phase plane.
/// </summary>
public enum SwitchingLine
{
    Lower,
    Upper
}
