namespace DORDEREN
{
    /// <summary>
    /// Per-frame context handed to staging controls.
    /// Vehicle == null means no vehicle is in flight.
    /// </summary>
    public readonly struct StagingDrawContext(Vehicle? vehicle, float uiScale = 1f)
    {
        public readonly Vehicle? Vehicle = vehicle;
        /// <summary>
        /// Defaults to 1 when the caller passes no scale.
        /// </summary>
        public readonly float UiScale = uiScale;
        public bool IsFlight => Vehicle is not null;
    }
}
