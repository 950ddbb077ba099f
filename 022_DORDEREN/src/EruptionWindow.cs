namespace DORDEREN;

/// <summary>
/// A cached window of eruptions around universe time, reaching back over the lookback and ahead over the lookahead.
/// </summary>
public sealed class EruptionWindow
{
    /// <summary>How far ahead of universe time the window reaches: two days.</summary>
    public const double LOOKAHEAD_SECONDS = 2.0 * 86400.0;

    private readonly List<Eruption> _eruptions = [];
    private double _toSeconds = double.NaN;

    public ReadOnlySpan<Eruption> Update(SpaceWeather weather, double seconds)
    {
        double fromSeconds = seconds - ParticleEvents.MAX_LOOKBACK_SECONDS;
        double toSeconds = seconds + LOOKAHEAD_SECONDS;

        double flightFloorMps = Math.Min(
            EruptionHistory.ComputeSpeedForProtonFlux(weather, ParticleEvents.MIN_PROTON_FLUX),
            1.5 * weather.WindSpeedKilometersPerSecond);

        // Written negated so the NaN initial state, a step backwards in time, or a jump past the
        // cached end refetches the whole window.
        if (!(toSeconds >= _toSeconds) || !(fromSeconds <= _toSeconds))
        {
            _eruptions.Clear();
            EruptionHistory.GetEruptions(weather, fromSeconds, toSeconds, _eruptions, flightFloorMps);
        }
        else if (toSeconds > _toSeconds)
        {
            // Only the new stretch is appended, then eruptions older than the lookback are trimmed
            // from the front, which relies on the list staying in time order.
            EruptionHistory.GetEruptions(weather, _toSeconds, toSeconds, _eruptions, flightFloorMps);

            int firstToKeep = 0;
            while (firstToKeep < _eruptions.Count && _eruptions[firstToKeep].Seconds < fromSeconds)
            {
                firstToKeep++;
            }

            _eruptions.RemoveRange(0, firstToKeep);
        }

        _toSeconds = toSeconds;
        // The span aliases the list and is invalidated by the next update.
        return System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_eruptions);
    }
}
