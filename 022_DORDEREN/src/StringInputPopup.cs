/*
 * Shows a modal that asks for a filename and passes the text to a success callback. Create builds
 * the popup. Each frame, OnDrawUi draws the prompt, a centered input field and the button row, and
 * the Save button calls the callback only for non-empty input.
 */
using System;
using Ellatix.Numerics;
using Ellatix.ImGuiApi;
using Ellatix.ImGuiApi.Extensions;

namespace DORDEREN;

public class StringInputPopup : SuccessActionPopup<string>
{
    private const int MAX_INPUT_CHARS = 1024;
    private const float INPUT_WIDTH_FRACTION = 0.9f;
    private readonly string _title;
    private readonly string _inputId;
    private string _input = "";

    private StringInputPopup(Action<string> onSuccess, string initial, string title)
    : base(onSuccess)
    {
        _input = initial;
        // The title is shown in upper case, and the input ID is built from PopupId so each popup's
        // field has its own ID.
        _title = title.ToUpperInvariant();
        _inputId = $"####{PopupId}";
    }

    public static StringInputPopup Create(Action<string> action, string initial = "", string title = "")
        => new(action, initial, title);
    protected override void OnDrawUi()
    {
        if (!BeginConsoleModal(WindowId.AsSpan(), _title.AsSpan(), DEFAULT_SIZE_UV))
            return;

        ConsoleStyle.BeginBody();
        ConsoleStyle.PushWidgetStyle();
        CenteredWrappedText("Please enter a filename to continue.".AsSpan());
        CenterNextItem(ImGui.GetContentRegionAvail().X * INPUT_WIDTH_FRACTION);
        _ = ImGuiDorderenEx.InputText(_inputId, ref _input, MAX_INPUT_CHARS);

        EndConsoleBody();
        DrawConsoleButtonRow(this, ButtonMatrix);
        EndConsoleModal();
    }

    private static readonly PopupButton<Popup> PopupButtonSave = CreateButton<Popup>(
        "Save",
        (popup) =>
        {
            // Empty input leaves the popup open without calling the callback. Otherwise the popup
            // closes after the callback runs.
            if (popup is StringInputPopup sip && !string.IsNullOrEmpty(sip._input))
            {
                sip.OnSuccess(sip._input);
                popup.Active = false;
            }
        },
        PopupButtonKind.Primary);
    private static readonly PopupButton<Popup>[] ButtonMatrix =
    [
        PopupButtonSave,
        PopupButtonCancel,
    ];
}
