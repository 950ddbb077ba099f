namespace DORDEREN;

/// <summary>
/// The state of a burning vehicle at one sample of its arc, in the parent's CCI frame.
/// </summary>
public readonly record struct FiniteBurnSample(double3 PositionCci, double3 VelocityCci);
