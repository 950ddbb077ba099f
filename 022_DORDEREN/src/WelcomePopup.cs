/*
 * Shows a modal welcome popup. Its tagged text is parsed into tokens once at construction, then
 * drawn each frame with an "Always Show" checkbox and a single Okay button.
 */
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.Numerics;

namespace DORDEREN;

public class WelcomePopup : Popup
{
    private static readonly float2 SIZE_UV = new float2(0.426667f, 0.64f);

    /// <summary>
    /// Shared by every instance, this holds only the stock Okay button drawn in the bottom row.
    /// </summary>
    private static readonly PopupButton<Popup>[] ButtonMatrix = new PopupButton<Popup>[] { Popup.PopupButtonOkay };

    private readonly PopupCheckbox<WelcomePopup> _checkbox;

    private readonly PopupToken[] _textList;

    /// <summary>
    /// StringTokenParser handles the tags inside the text (separators, new lines and Action names),
    /// so edits must keep that tag form intact.
    /// </summary>
    private string _text = "Welcome to the DORDEREN pre-alpha.<Separator/>The game currently has you controlling a craft named 'Rocket'. Press <Action:VesselNext />, <Action:VesselPrevious/> to swap between several available craft.<NewLine/>You can press <Action:CameraReferenceFrame/> to switch between the camera modes, or hold right click to pan the camera around. Most UI elements can be repositioned, resized and hidden, by clicking and dragging.<NewLine/>DORDEREN uses fairly traditional craft controls, which can be viewed in the 'Controls' section of the settings menus by pressing <Action:OpenGameSettings/>.<NewLine/>Press <Action:ToggleMap/> to toggle between craft view, and map view. The map view can be useful for planning burns for encounters and exploring the solar system, but controls slightly change while in this mode. You can also use this to prepare burns by left clicking on a point in the orbit.<NewLine/>In the menu bar, you can use 'Universe' -> 'Goto' and you can instantly move to other celestial objects as well as using 'View' -> 'Orbit Lines' to enable or disable orbit lines for the many available celestials. Many other in progress features can be accessed by exploring the menu bar.<NewLine/>Time compression can be increased using <Action:SimSpeedIncrease/> and decreased with <Action:SimSpeedDecrease/>. Ground Tracking can be toggled with <Action:ToggleGroundTracking/> and transfer planning with <Action:ToggleTransferPlan/>.<Separator/>";

    /// <summary>
    /// Setup pop up window.
    /// </summary>
    private WelcomePopup()
    {
        // Toggling the checkbox calls ApplyCheckboxValue with this popup as its parent.
        _checkbox = new PopupCheckbox<WelcomePopup>(
            "Always Show",
            ApplyCheckboxValue);

        _textList = StringTokenParser.Parse(_text).ToArray();
    }

    private static void ApplyCheckboxValue(WelcomePopup parent)
    {
        // The checkbox is stored into the WelcomePopup setting, and the settings are saved at
        // once, so the choice persists without any other save step.
        var current = GameSettings.Current;
        current.WelcomePopup = parent._checkbox;
        current.Save();
    }

    /// <summary>
    /// Create a new WelcomePopup.
    /// </summary>
    public static WelcomePopup Create() => new();

    protected override void OnDrawUi()
    {
        // When the modal is not open, the method returns before any body or end call. The calls
        // below are paired and must stay in this order: the body is ended before the button row,
        // and the modal is closed last.
        if (!BeginConsoleModal(WindowId, "WELCOME", SIZE_UV))
        {
            return;
        }

        ConsoleStyle.BeginBody();
        ConsoleStyle.PushWidgetStyle();
        PopupToken.Draw(_textList);
        _checkbox.DrawUi(this);
        Popup.DrawCheckboxStateTag(_checkbox);
        EndConsoleBody();
        Popup.DrawConsoleButtonRow(this, ButtonMatrix);
        Popup.EndConsoleModal();
    }
}
