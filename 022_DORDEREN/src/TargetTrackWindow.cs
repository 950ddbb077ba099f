/*
 * Draws a small window each frame that reports the chosen vehicle's target, using the ecliptic
 * positions and velocities of both; with no target it shows a single NONE readout.
 */
using Ellatix.ImGuiApi;

namespace DORDEREN;

/// <summary>
/// A vehicle's target as seen from the vehicle: its distance, relative speed and closing rate.
/// </summary>
public class TargetTrackWindow : ImGuiWindow
{
    private readonly Vehicle _vehicle;

    /// <summary>
    /// The window starts at 320 by 140, and the constructor is private, so windows are made through
    /// CreateFor.
    /// </summary>
    private TargetTrackWindow(Vehicle vehicle) : base(new float2(320f, 140f))
    {
        _vehicle = vehicle;
        SetWindowTitle($"{vehicle.Id} Target Track");
    }

    public static TargetTrackWindow CreateFor(Vehicle vehicle) => new(vehicle);

    public override void DrawContent(Viewport viewport)
    {
        if (_vehicle.Target is not { } target)
        {
            ConsoleWidgets.Readout("TARGET".AsSpan(), "NONE".AsSpan());
            return;
        }

        var relativePosition = target.GetPositionEcl() - _vehicle.GetPositionEcl();
        var relativeVelocity = target.GetVelocityEcl() - _vehicle.GetVelocityEcl();
        // The closing rate is the negated projection of relative velocity onto the line of sight:
        // a position of (100, 0, 0) m and a velocity of (-5, 0, 0) m/s give -(-500)/100 = 5 m/s;
        // at zero distance it is 0, so there is no division by zero.
        var distance = relativePosition.Length();
        // Positive while the distance shrinks.
        var closing = distance > 0 ? -double3.Dot(relativePosition, relativeVelocity) / distance : 0;

        ConsoleWidgets.Readout("TARGET".AsSpan(), target.Id.AsSpan());
        ConsoleWidgets.Readout("DISTANCE".AsSpan(), $"{distance:N0} m".AsSpan());
        ConsoleWidgets.Readout("RELATIVE SPEED".AsSpan(), $"{relativeVelocity.Length():N1} m/s".AsSpan());
        ConsoleWidgets.Readout("CLOSING RATE".AsSpan(), $"{closing:N1} m/s".AsSpan());
    }
}
