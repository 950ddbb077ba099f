namespace DORDEREN;

/// <summary>
/// Ends a braking burn once the speed relative to a body has dropped to Speed (m/s).
/// </summary>
public readonly record struct FiniteBurnStop(IParentBody RelativeTo, double Speed);
