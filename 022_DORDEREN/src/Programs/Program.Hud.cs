using Ellatix.VulkanApi;

namespace DORDEREN;

/// <summary>
/// The HUD: the Core mod's gauge canvases the program reads, their bundles built on the gauge
/// context (with the settings' context overrides), the navball drawn over its canvas, and the digit rollers they bind set each frame
/// from the game time, the active burn, the simulation speed and the controlled vehicle.
/// </summary>
public partial class Program
{
    private void LoadHud()
    {
        GaugeBundle.MakeFontAtlas(_renderer, LinearClampedSampler);
        GaugeCanvas.FinalizeAll(_gaugeContext);
        GaugeCanvas.ApplyContextOverrides();
        SequenceCanvas = ModLibrary.Get<GaugeCanvas>("SequenceCanvas");
        GameTimeCanvas = ModLibrary.Get<GaugeCanvas>("GameTimeCanvas");
        BurnCanvas = ModLibrary.Get<GaugeCanvas>("BurnCanvas");
        CrewPortraitsCanvas = ModLibrary.Get<GaugeCanvas>("CrewPortraitsCanvas");
        NavBallCanvas = ModLibrary.Get<GaugeCanvas>("NavBallCanvas");
        _navBallRenderer = new NavBallRenderer(_gaugeContext);
    }

    public static GaugeCanvas? NavBallCanvas;
    private static NavBallRenderer _navBallRenderer;

    /// <summary>The navball over its canvas, in the swapchain's pass, while the canvas is drawn.</summary>
    private static void RenderNavBall(CommandBuffer inCommandBuffer)
    {
        if (NavBallCanvas?.IsDrawn == true)
            _navBallRenderer.Render(inCommandBuffer, MainViewport, Instance.ResourceFrameIndex);
    }

    /// <summary>
    /// The game time the canvas shows (universal, or the controlled vehicle's mission time) in years
    /// of 365 days, days, hours, minutes and seconds, the active burn's delta-v and times, the
    /// simulation speed (packed by thousands) and the controlled vehicle's figures; then every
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
        {
            BurnEditDeltaVRoller.PackTarget(burn.DeltaVVlf.Length(), 0, UnitMask.Meter | UnitMask.Kilometer);
            BurnEditTimeToRoller.SetTimeTarget((burn.Time - Universe.GetElapsedTime()).Seconds());
            BurnEditGameTimeRoller.SetTimeTarget(burn.Time.Seconds());
        }
        GameSpeedRoller.SetTarget(DigitRoller.PackValue(Universe.SimulationSpeed, GameSpeedRoller.Digits - 1, 999));
        if (ControlledVehicle is { } vehicle)
            UpdateVehicleRollers(vehicle);
        GaugeData.AnimateAll(inDeltaTime);
    }

    /// <summary>
    /// The controlled vehicle's figures as its navball frame reckons them: attitude (degrees) and
    /// its rates (tenths of a degree a second), altitude (over the ground in the surface frame),
    /// speed, the active sequence's delta-v, throttle (percent, at least the engines' minimum while
    /// open), propellant mass (kilograms, packed by thousands), apoapsis and periapsis altitudes (off
    /// while there is none: an escape's apoapsis, a periapsis below the centre), thrust-to-weight
    /// (hundredths); the flight computer's burn (delta-v to go, time to its instant and to its
    /// ignition, duration) and the target's distance, relative speed and closest approach, each off
    /// while there is none. Distances and speeds pack with their unit (UnitPacking), times with theirs.
    /// </summary>
    private static void UpdateVehicleRollers(Vehicle inVehicle)
    {
        const UnitMask distance = UnitMask.Meter | UnitMask.Kilometer | UnitMask.Gigameter | UnitMask.AU;
        const UnitMask speed = UnitMask.Meter | UnitMask.Kilometer;
        var nav = inVehicle.NavBallData;
        var now = Universe.GetElapsedTime();
        // The control frame's axes: X forward (roll), Y pitch, Z yaw.
        AttitudeRoll.SetTarget(nav.AttitudeAngles.X);
        AttitudePitch.SetTarget(nav.AttitudeAngles.Y);
        AttitudeYaw.SetTarget(nav.AttitudeAngles.Z);
        AttitudeRollVel.SetTarget((int)Math.Round(nav.AttitudeRates.X * Constants.RADIANS_TO_DEGREES * 10));
        AttitudePitchVel.SetTarget((int)Math.Round(nav.AttitudeRates.Y * Constants.RADIANS_TO_DEGREES * 10));
        AttitudeYawVel.SetTarget((int)Math.Round(nav.AttitudeRates.Z * Constants.RADIANS_TO_DEGREES * 10));
        AltitudeRoller.PackTarget(nav.Frame == VehicleReferenceFrame.EnuBody ? inVehicle.GetRadarAltitude() : nav.Altitude, 0, distance);
        VelocityRoller.PackTarget(nav.Speed, 0, speed);
        DeltaVRoller.PackTarget(nav.DeltaV, 0, speed);
        var throttle = inVehicle.GetManualThrottle();
        ThrottleRoller.SetTarget((int)Math.Round((throttle > 0f ? Math.Max(throttle, inVehicle.GetMinThrottle()) : 0f) * 100f));
        PropellantMassRoller.SetTarget(DigitRoller.PackValue(inVehicle.PropellantMass, PropellantMassRoller.Digits - 1, 9999));
        var radius = inVehicle.Parent.MeanRadius;
        var apoapsis = inVehicle.Apoapsis;
        ApoapsisRoller.SetTargetNotNegative(apoapsis > 0 ? UnitPacking.Pack(apoapsis - radius, 0, distance, ApoapsisRoller.Digits, 0) : -1);
        PeriapsisRoller.SetTargetNotNegative(UnitPacking.Pack(inVehicle.Periapsis - radius, 0, distance, PeriapsisRoller.Digits, 0));
        ThrustWeightRatioRoller.SetTarget((int)Math.Round(nav.ThrustWeightRatio * 100));

        var burnTarget = inVehicle.FlightComputer.Burn;
        BurnDeltaVRoller.SetTargetNotZero(burnTarget is null ? 0 : UnitPacking.Pack(burnTarget.DeltaVToGoCci.Length(), 0, speed, BurnDeltaVRoller.Digits, 0));
        TimeToBurnRoller.SetTimeTarget(burnTarget is null ? double.NaN : (burnTarget.ImpulsiveInstant - now).Seconds());
        StartBurnInRoller.SetTimeTarget(burnTarget is null ? double.NaN : (burnTarget.IgnitionTime - now).Seconds());
        BurnTimeRoller.SetTimeTarget(burnTarget is null ? double.NaN : burnTarget.BurnDuration);

        var target = inVehicle.Target;
        TgtRelDistanceRoller.SetTargetNotZero(target is null ? 0 : UnitPacking.Pack((target.GetPositionEcl() - inVehicle.GetPositionEcl()).Length(), 0, distance, TgtRelDistanceRoller.Digits, 0));
        TgtRelVelocityRoller.SetTargetNotZero(target is null ? 0 : UnitPacking.Pack((target.GetVelocityEcl() - inVehicle.GetVelocityEcl()).Length(), 0, speed, TgtRelVelocityRoller.Digits, 0));
        var approach = target is not null && inVehicle.Patch.HasCloseApproach;
        TgtClosestDistanceRoller.SetTargetNotZero(approach ? UnitPacking.Pack(inVehicle.Patch.ClosestApproachDistance, 0, distance, TgtClosestDistanceRoller.Digits, 0) : 0);
        TgtClosestTimeRoller.SetTimeTarget(approach ? (inVehicle.Patch.ClosestApproachTime - now).Seconds() : double.NaN);
    }
}
