/*
 * Modal telling the player a newer version exists, with readouts of the current and master
 * versions. Its "Always Check" checkbox writes the update-check setting and saves settings on
 * every change. GET opens VersionInfo.Master.Url in the system browser and, if the launch
 * succeeds, asks the program to exit; Cancel just closes. Browser launching validates the URL and
 * picks a launcher per operating system, and it logs any failure instead of throwing.
 */
using System;
using System.Diagnostics;
using Ellatix.Numerics;
using Ellatix.ImGuiApi;
using static Ellatix.Logging.DefaultCategory;

namespace DORDEREN;

public class UpdateAvailablePopup : Popup
{
    private static readonly float2 SIZE_UV = new(0.32f, 0.32f);

    private static readonly PopupButton<Popup> OpenSiteUrl = CreateButton<Popup>(
        "GET", popup =>
        {
            // OpenBrowser handles its own errors, so the popup is deactivated whether or not the
            // browser opened.
            OpenBrowser(VersionInfo.Master.Url);
            popup.Active = false;
        },
        PopupButtonKind.Primary);

    private static readonly PopupButton<Popup>[] ButtonMatrix =
            [OpenSiteUrl, PopupButtonCancel];

    private readonly PopupCheckbox<UpdateAvailablePopup> _checkbox;

    private UpdateAvailablePopup()
    {
        // The callback receives the popup, so the static handler can read this instance's
        // checkbox.
        _checkbox = new PopupCheckbox<UpdateAvailablePopup>("Always Check", ApplyCheckboxValue);
    }

    public static UpdateAvailablePopup Create() => new();

    private static void ApplyCheckboxValue(UpdateAvailablePopup parent)
    {
        // The checkbox is assigned to the setting through its conversion, and settings are saved
        // immediately on each change.
        GameSettings.Current.System.CheckForUpdates = parent._checkbox;
        GameSettings.Current.Save();
    }
    
    protected override void OnDrawUi()
    {
        if (!BeginConsoleModal(WindowId, "UPDATE AVAILABLE", SIZE_UV, true))
            return;

        ConsoleStyle.BeginBody();
        ConsoleStyle.PushWidgetStyle();

        ImGui.PushStyleColor(ImGuiCol.Text, ConsoleStyle.TextLabel);
        ImGui.TextWrapped("A new for the game update is available. Select an option below if you want to update the game, "u8
                          + "otherwise select cancel."u8);
        ImGui.PopStyleColor();
        ImGui.NewLine();

        ConsoleWidgets.Readout("YOUR VERSION", VersionInfo.Current.ToString());
        ConsoleWidgets.Readout("AVAILABLE VERSION", VersionInfo.Master.ToString());

        ImGui.NewLine();
        _checkbox.DrawUi(this);

        DrawCheckboxStateTag(_checkbox);

        EndConsoleBody();
        DrawConsoleButtonRow<Popup>(this, ButtonMatrix);
        EndConsoleModal();
    }

    private static void OpenBrowser(string url)
    {
        try
        {
            // A relative or malformed URL throws here; the catch below turns it into a log entry.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                throw new ArgumentException("Invalid URL.", nameof(url));
            }

            // Only http and https are accepted, so no other scheme or local path is handed to the
            // OS launcher.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new ArgumentException("Only HTTP and HTTPS URLs are allowed.", nameof(url));
            }

            if (OperatingSystem.IsWindows())
            {
                // With shell execute, Windows opens the URL with its default handler.
                Process.Start(new ProcessStartInfo
                {
                    FileName = uri.AbsoluteUri,
                    UseShellExecute = true,
                    CreateNoWindow = true
                });
            }
            else if (OperatingSystem.IsLinux())
            {
                // ArgumentList passes the URL to xdg-open as one argument with no shell quoting.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "xdg-open",
                    ArgumentList = { uri.AbsoluteUri },
                    UseShellExecute = false,
                    CreateNoWindow = true
                });

            }
            else if (OperatingSystem.IsMacOS())
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "open",
                    ArgumentList = { uri.AbsoluteUri },
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
            else
            {
                throw new PlatformNotSupportedException(
                    "Cannot determine OS to open browser.");
            }

            // Exit is requested only after Process.Start returned without throwing; any exception
            // skips the exit.
            Program.Instance.RequestExit(0);
            return;
        }
        catch (Exception err)
        {
            // Only the exception message is logged, and the method returns normally.
            Log.Error($"error failed to open browser: {err.Message}");
        }
    }
}
