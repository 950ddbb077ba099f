namespace DORDEREN;

/// <summary>
/// A stretch of a finite burn at constant thrust and mass flow, starting from StartMass and lasting
/// at most MaxSeconds (infinite when open-ended). Staging marks a stage dropped when it ends.
/// </summary>
public record struct FiniteBurnPhase(double Thrust, double MassFlowRate, double StartMass, double MaxSeconds, bool Staging);
