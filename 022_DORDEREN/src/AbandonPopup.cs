/*
 * Shows a confirmation dialog for abandoning the vehicle passed to Create. Confirming queues a
 * destroy request for that vehicle, deactivates the popup and closes the escape menu. Cancelling
 * only deactivates the popup.
 */
using Ellatix.Numerics;

namespace DORDEREN;

#nullable enable
public class AbandonPopup : Popup
{
    private static readonly float2 SIZE_UV = new float2(0.32f, 0.213333f);

    /// <summary>
    /// The buttons are static and shared by every instance, so each callback reads the vehicle from
    /// the popup it is given.
    /// </summary>
    private static readonly PopupButton<AbandonPopup> PopupButtonYes = CreateButton<AbandonPopup>("CONFIRM", popup =>
    {
        var info = new InputEvents.VehicleDestroyData { Vehicle = popup._vehicle };
        // The vehicle is not destroyed here; a request is added to a buffer for later handling.
        InputEvents.VehicleDestroyBuffer.Add(info);
        popup.Active = false;
        EscMenu.Open = false;
    }, PopupButtonKind.Danger);

    private static readonly PopupButton<AbandonPopup>[] ButtonMatrix =
    [
        PopupButtonYes,
        CreateButton<AbandonPopup>("CANCEL", popup => popup.Active = false, PopupButtonKind.Neutral),
    ];

    private readonly Vehicle _vehicle;
        
    private AbandonPopup(Vehicle vehicle)
    {
        _vehicle = vehicle;
    }        

    public static AbandonPopup Create(Vehicle vehicle) => new(vehicle);

    protected override void OnDrawUi()
    {
        // When the modal does not begin, the method returns before any matching End call.
        if (!BeginConsoleModal(WindowId, "ABANDON VEHICLE", SIZE_UV)) return;
        ConsoleStyle.BeginBody();
        ConsoleStyle.PushWidgetStyle();

        CenteredWrappedText("Are you sure you want to abandon this vehicle?");

        // The body is closed before the button row is drawn, so the buttons sit outside it and
        // inside the modal.
        EndConsoleBody();
        DrawConsoleButtonRow(this, ButtonMatrix);
        EndConsoleModal();
    }
}
#nullable restore
