namespace DORDEREN;

/// <summary>
/// How a flown finite burn ended: the time the engines cut off and the velocity then, in the
/// parent's CCI frame.
/// </summary>
public readonly record struct FiniteBurnResult(UniverseTime Cutoff, double3 VelocityCci);
