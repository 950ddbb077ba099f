/*
 * Shows a modal asking for a restart after settings changes. Restart runs the success action,
 * launches a new process from the current executable and requests exit code 0. Continue runs the
 * action only, and Discard just closes the popup. The window width grows to at least what the
 * three buttons need.
 */
using System.Diagnostics;
using System;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN
{
    public class RequiresRestartPopup : SuccessActionPopup
    {
        private static readonly float2 SIZE_UV = new(0.32f, 0.213333f);

        private static readonly PopupButton<Popup> PopupButtonRestart = CreateButton<Popup>(
            text: "Restart",
            method: popup =>
            {
                if (popup is SuccessActionPopup sap) sap.OnSuccess();
                // The path comes from the running process's main module, so the same executable is
                // launched again.
                string path = Process.GetCurrentProcess().MainModule.FileName;
                Process.Start(path);
                Program.Instance.RequestExit(0);
                popup.Active = false;
            }, kind: PopupButtonKind.Primary);

        private static readonly PopupButton<Popup> PopupButtonApply = CreateButton<Popup>(
            text: "Continue",
            method: popup =>
            {
                if (popup is SuccessActionPopup sap) sap.OnSuccess();
                popup.Active = false;
            }, kind: PopupButtonKind.Neutral);

        private static readonly PopupButton<Popup> PopupButtonDiscard = CreateButton<Popup>(
            text: "Discard",
            method: popup => { popup.Active = false; }, kind: PopupButtonKind.Danger);

        private static readonly PopupButton<Popup>[] ButtonMatrix =
        [
            PopupButtonRestart,
            PopupButtonApply,
            PopupButtonDiscard,
        ];

        /// <summary>
        /// Measures the uppercase labels and adds two item gaps between three buttons plus padding
        /// on both footer sides.
        /// </summary>
        private static float GetMinFooterWidth()
        {
            var style = ImGui.GetStyle();
            string[] buttonStrings = ["RESTART", "CONTINUE", "DISCARD"];
            return ConsoleWidgets.ButtonWidth(buttonStrings[0])
                + ConsoleWidgets.ButtonWidth(buttonStrings[1])
                + ConsoleWidgets.ButtonWidth(buttonStrings[2])
                + style.ItemSpacing.X * 2f
                + ConsoleStyle.FooterHorizontalPaddingPx * 2f;
        }

        private RequiresRestartPopup(Action onSuccess) : base(onSuccess)
        {
        }
        
        public static RequiresRestartPopup Create(Action action) => new(action);

        protected override void OnDrawUi()
        {
            // SIZE_UV is a screen fraction that is turned into pixels and then scaled by the
            // interface scale.
            float2 size = ScreenReference.UvToPixels(SIZE_UV) * GameSettings.GetInterfaceScale();
            // Only the width is raised, to the button footer minimum; the height keeps its scaled
            // value.
            size = new float2(Math.Max(size.X, GetMinFooterWidth()), size.Y);

            if (!BeginConsoleModalSized(WindowId, "REQUIRES RESTART", size))
            {
                return;
            }

            ConsoleStyle.BeginBody();
            ConsoleStyle.PushWidgetStyle();
            CenteredWrappedText("The game needs to be restarted for the changes to take effect.");
            EndConsoleBody();

            DrawConsoleButtonRow(this, ButtonMatrix);
            EndConsoleModal();
        }
    }
}
