/*
 * Shows a modal confirmation popup with an uppercased title, a centered message and Confirm and
 * Cancel buttons, where Confirm runs the success action passed to Create.
 */
using System;

using Ellatix.ImGuiApi;

namespace DORDEREN
{
    public class ConfirmActionPopup : SuccessActionPopup
    {
        /// <summary>
        /// Confirm comes from SuccessActionPopup, so it runs the stored action and then closes the
        /// popup.
        /// </summary>
        private static readonly PopupButton<Popup>[] ButtonMatrix =
        [
            PopupButtonConfirm,
            PopupButtonCancel
        ];

        private readonly string _title;
        private readonly string _message;

        private ConfirmActionPopup(Action onSuccess, string title, string message) : base(onSuccess)
        {
            _title = title.ToUpperInvariant();
            _message = message;
        }

        public static ConfirmActionPopup Create(Action action, string title, string message) => new(action, title, message);

        protected override void OnDrawUi()
        {
            // Returns without drawing the body or buttons when the modal is not open this frame.
            if (!BeginConsoleModal(WindowId, _title, DEFAULT_SIZE_UV))
            {
                return;
            }

            ConsoleStyle.BeginBody();
            ConsoleStyle.PushWidgetStyle();
            CenteredWrappedText(_message);
            EndConsoleBody();

            DrawConsoleButtonRow(this, ButtonMatrix);
            EndConsoleModal();
        }
    }
}
