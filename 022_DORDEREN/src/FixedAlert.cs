// ReSharper disable IdentifierTypo
using Ellatix.Localization;

namespace DORDEREN;

/// <summary>
/// Top-of-viewport HUD alert drawn as centered text while its condition holds.
/// Display names and tones are set at construction so each alert is a single
/// entry in the fixed list drawn by <see cref="DrawList"/>.
/// </summary>
public class FixedAlert : Alert
{
    private enum Tone
    {
        Muted,
        Neutral,
        Warning,
    }

    private static readonly Alert[] All =
    [
        new FixedAlert(LStrings.AlertSimulationPaused,          Tone.Warning, () => Universe.IsPaused() && Program.Editor is null),
        new FixedAlert(LStrings.AlertAutoWarpActive,            Tone.Warning, () => Universe.IsAutoWarpActive),
        new FixedAlert(LStrings.AlertControlNotActive,          Tone.Muted,   Vehicle.NotControllingFollowed),
        new FixedAlert(LStrings.AlertNoEnginesActive,           Tone.Neutral, Vehicle.AreAllEnginesInactive),
        new FixedAlert(LStrings.AlertNoPropellantActive,        Tone.Warning, Vehicle.IsOutOfNeededPropellant),
        new FixedAlert(LStrings.AlertFuelTransferNoPower,       Tone.Warning, Vehicle.IsFuelTransferUnpowered),
        new FixedAlert(LStrings.AlertFuelTransferDonorDisabled, Tone.Warning, Vehicle.IsFuelTransferDonorDisabled),
        new FixedAlert(LStrings.AlertWreckageGroundImpact,      Tone.Warning, () => WreckageMarker.IsFollowedWithCause(VehicleDestructionCause.GroundImpact)),
        new FixedAlert(LStrings.AlertWreckageOceanImpact,       Tone.Warning, () => WreckageMarker.IsFollowedWithCause(VehicleDestructionCause.OceanImpact)),
        new FixedAlert(LStrings.AlertWreckageCollision,         Tone.Warning, () => WreckageMarker.IsFollowedWithCause(VehicleDestructionCause.Collision)),
        new FixedAlert(LStrings.AlertWreckageExcessiveGForce,   Tone.Warning, () => WreckageMarker.IsFollowedWithCause(VehicleDestructionCause.ExcessiveGForce)),
        new FixedAlert(LStrings.AlertWreckageAerodynamicForces, Tone.Warning, () => WreckageMarker.IsFollowedWithCause(VehicleDestructionCause.AerodynamicForces)),
        new FixedAlert(LStrings.AlertWreckageHydrodynamicForces, Tone.Warning, () => WreckageMarker.IsFollowedWithCause(VehicleDestructionCause.HydrodynamicForces)),
    ];

    private readonly LString _displayName;
    private readonly Func<bool> _shouldDraw;
    private readonly Tone _tone;

    /// <summary>
    /// The constructor is private, so the entries in All are the only fixed alerts.
    /// </summary>
    private FixedAlert(LString displayName, Tone tone, Func<bool> shouldDraw)
    {
        _displayName = displayName;
        _tone = tone;
        _shouldDraw = shouldDraw;
    }

    /// <summary>
    /// Neutral, and any tone without its own arm, falls through to the primary text colour.
    /// </summary>
    private static uint ToneColorU32(in Tone tone) => tone switch
    {
        Tone.Warning => ConsoleStyle.PendingU32,
        Tone.Muted => ConsoleStyle.TextLabelU32,
        _ => ConsoleStyle.TextPrimaryU32,
    };

    public override bool Draw(float cursorY, double dt)
    {
        // The condition is checked on every call. Returning false tells DrawList not to reserve a
        // slot for this alert.
        if (!_shouldDraw())
        {
            return false;
        }

        var text = _displayName.Format();
        DrawCenteredAlertText(cursorY, text.AsSpan(), ToneColorU32(_tone), 1f);
        return true;
    }

    /// <summary>
    /// Draw the active fixed alerts stacked downward from <paramref name="cursorY"/>,
    /// advancing the cursor by <paramref name="height"/> for each one drawn.
    /// </summary>
    public static void DrawList(ref float cursorY, double dt, float height)
    {
        var count = All.Length;
        // This walks All from the last entry to the first, so later entries take the higher slots.
        // If the simulation is paused and auto warp is active, auto warp draws at cursorY and
        // paused at cursorY + height.
        while (count-- > 0)
        {
            if (!All[count].Draw(cursorY, dt))
            {
            }
            else
            {
                // Only alerts that were drawn advance the cursor. Hidden ones leave no gap, and
                // the caller's cursorY ends below the last alert drawn.
                cursorY += height;
            }
        }
    }
}
