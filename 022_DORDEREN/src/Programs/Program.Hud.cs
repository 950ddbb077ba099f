namespace DORDEREN;

/// <summary>
/// The HUD: the Core mod's gauge canvases the program reads, their bundles built on the gauge
/// context, and the digit rollers they bind set each frame from the game time and the active burn.
/// </summary>
public partial class Program
{
    private void LoadHud()
    {
        GaugeBundle.MakeFontAtlas(_renderer, LinearClampedSampler);
        GaugeCanvas.FinalizeAll(_gaugeContext);
        SequenceCanvas = ModLibrary.Get<GaugeCanvas>("SequenceCanvas");
        GameTimeCanvas = ModLibrary.Get<GaugeCanvas>("GameTimeCanvas");
        BurnCanvas = ModLibrary.Get<GaugeCanvas>("BurnCanvas");
        CrewPortraitsCanvas = ModLibrary.Get<GaugeCanvas>("CrewPortraitsCanvas");
    }

    /// <summary>
    /// The game time the canvas shows (universal, or the controlled vehicle's mission time) in years
    /// of 365 days, days, hours, minutes and seconds, and the active burn's delta-v; then every
    /// roller rolls towards its target.
    /// </summary>
    private static void UpdateHud(double inDeltaTime)
    {
        var seconds = (long)(Universe.GetElapsedSeconds() - (DisplayGameTime ? 0 : ControlledVehicle?.LaunchGameTime.Seconds() ?? 0));
        ElapsedGameTimeSecsRoller.SetTarget((int)(seconds % 60));
        ElapsedGameTimeMinsRoller.SetTarget((int)(seconds / 60 % 60));
        ElapsedGameTimeHoursRoller.SetTarget((int)(seconds / 3600 % 24));
        ElapsedGameTimeDaysRoller.SetTarget((int)(seconds / 86400 % 365));
        ElapsedGameTimeYearsRoller.SetTarget((int)(seconds / 31536000));
        if (ActiveBurn is { } burn)
            BurnEditDeltaVRoller.PackTarget(burn.DeltaVVlf.Length(), 0, UnitMask.Meter | UnitMask.Kilometer);
        GaugeData.AnimateAll(inDeltaTime);
    }
}
