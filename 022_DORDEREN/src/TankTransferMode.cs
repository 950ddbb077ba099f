namespace DORDEREN;

/// <summary>
/// A tank's part in a manual propellant transfer: none, receiving (In) or giving (Out).
/// </summary>
public enum TankTransferMode
{
    None,
    In,
    Out
}
