/*
 * Popup bases that store a success callback, one with and one without an output value. Both call
 * the callback only when it is not null. The shared Confirm button runs the callback and then
 * closes the popup.
 */
using System;

namespace DORDEREN
{
    public abstract class SuccessActionPopup<T>(Action<T> onSuccess) : Popup
    {
        protected internal void OnSuccess(T output)
        {
            onSuccess?.Invoke(output);
        }
    }

    public abstract class SuccessActionPopup(Action onSuccess) : Popup
    {
        protected internal void OnSuccess()
        {
            onSuccess?.Invoke();
        }

        protected static readonly PopupButton<Popup> PopupButtonConfirm = CreateButton<Popup>(
            text: "CONFIRM",
            method: popup =>
            {
                if (popup is SuccessActionPopup sap) sap.OnSuccess();
                popup.Active = false;
            }, kind: PopupButtonKind.Neutral);
    }
}
