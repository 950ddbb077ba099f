/*
 * Loads every change-log JSON file under the Versions app folder, keeps the logs sorted newest
 * revision first, and shows them as a four-column table in a lazily created ImGui window.
 * Initialize reads the files and creates the window at once only when OpenOnFirstLoad was called
 * earlier and the display-on-change setting is on; otherwise the window first appears through
 * Toggle. The window reads the shared static list directly, both for the table rows and for the
 * entry count in its footer. Its menu-bar checkbox writes the display-on-change setting and saves
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Ellatix.ImGuiApi;
using Ellatix.Logging;
using Ellatix.Numerics;

namespace DORDEREN;

public static class VersionHistory
{
    private static VersionHistoryWindow? _instance;

    private static List<ChangeLog> _changeLogs = new();

    private static bool _openOnFirstLoad = false;

    /// <summary>
    /// False until Initialize or Toggle has created a window.
    /// </summary>
    public static bool IsOpen => _instance?.IsShown ?? false;

    public static void Initialize()
    {
        string[] jsonFiles = Directory.GetFiles(ModLibrary.GetAppPath("Versions"), "*.json", SearchOption.AllDirectories);

        // A file that fails to read or deserialize is logged and skipped, so one bad file does not
        // stop the rest; a file that deserializes to null is skipped without a log entry.
        foreach (string jsonFile in jsonFiles)
        {
            try
            {
                string jsonContent = File.ReadAllText(jsonFile);
                var changeLog = JsonSerializer.Deserialize<ChangeLog>(jsonContent);
                if (changeLog != null)
                {
                    changeLog.OnLoad();
                    _changeLogs.Add(changeLog);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to load change log from {jsonFile}: {ex.Message}");
            }
        }

        // Sorts descending by ToRevision, so index 0 holds the newest change log; DrawContent
        // relies on this when it flags the first row.
        _changeLogs.Sort((a, b) => { return b.ToRevision.CompareTo(a.ToRevision); });

        var showWindow = GameSettings.Current.System.DisplayChangelogOnChange && _openOnFirstLoad;
        if (showWindow && _instance == null)
            _instance = new VersionHistoryWindow(new(1200, 600), true);
    }

    public static void Toggle()
    {
        if (_instance == null)
            _instance = new VersionHistoryWindow(new(1200, 600), true);
        _instance.Toggle();
    }

    /// <summary>
    /// Must be called before Initialize for the window to open at load; the window constructor also
    /// copies this flag into its initial shown state.
    /// </summary>
    public static void OpenOnFirstLoad()
    {
        _openOnFirstLoad = true;
    }

    private class VersionHistoryWindow : ImGuiWindow, IStaticWindow
    {
        private static readonly string VersionChangeText = "Show on Version Change";

        private const float CHECKBOX_RIGHT_MARGIN = 50f;

        internal VersionHistoryWindow(float2 initialSize, bool lockAspectRatio = false)
            : base(initialSize, lockAspectRatio, true)
        {
            SetWindowTitle("VERSION HISTORY");
            _show = VersionHistory._openOnFirstLoad;
            UseConsoleChrome = true;
            ConsoleSignature = "DORDEREN-VER";
        }

        public override void DrawMenuBar()
        {
            base.DrawMenuBar();

            float2 cursor = ImGui.GetCursorPos();
            float windowWidth = cursor.X + ImGui.GetContentRegionAvail().X;

            // Measure the checkbox label so the checkbox hugs the right edge instead of floating in the middle
            float labelWidth = ImGui.CalcTextSize(VersionChangeText).X;
            // Right-aligns the checkbox: with a window width of 1000, a label 150 wide and
            // interface scale 1, x = 1000 - 150 - 50 = 800.
            float2 checkboxPos = new(windowWidth - labelWidth - CHECKBOX_RIGHT_MARGIN * GameSettings.GetInterfaceScale(), cursor.Y);
            ImGui.SetCursorPos(checkboxPos);
            if (ImGuiHelper.DrawCheckbox(VersionChangeText, ref GameSettings.Current.System.DisplayChangelogOnChange))
            {
                GameSettings.Current.Save();
            }
        }

        // footer status: the change log entry count
        protected override void DrawConsoleFooter()
        {
            var entryCount = VersionHistory._changeLogs.Count;
            // The count text is built in a stack buffer; a count of 1 gives 1 ENTRY and a count of
            // 0 gives 0 ENTRIES.
            Span<char> lit = stackalloc char[128];
            var text = new Core.SpanBuilder(lit);
            text.Append(entryCount, default);
            text.Append(entryCount == 1 ? " ENTRY" : " ENTRIES");
            ConsoleStyle.FooterStatus(text);
        }

        public override void DrawContent(Viewport viewport)
        {
            var tableFlags = ImGuiTableFlags.BordersInner |
                             ImGuiTableFlags.BordersOuter |
                             ImGuiTableFlags.RowBg |
                             ImGuiTableFlags.Resizable |
                             ImGuiTableFlags.ScrollY;
            
            if (ImGui.BeginTable("changegelogs", 4, tableFlags))
            {
                // Freezes the header row so it stays visible while the table scrolls.
                ImGui.TableSetupScrollFreeze(0, 1);

                ImGui.TableSetupColumn("Info", ImGuiTableColumnFlags.WidthStretch);
                ImGui.TableSetupColumn("Rev", ImGuiTableColumnFlags.WidthStretch, 0.1f);
                ImGui.TableSetupColumn("Author", ImGuiTableColumnFlags.WidthStretch, 0.15f);
                ImGui.TableSetupColumn("Date", ImGuiTableColumnFlags.WidthStretch, 0.15f);
                ImGui.TableHeadersRow();

                for (var index = 0; index < VersionHistory._changeLogs.Count; index++)
                {
                    VersionHistory._changeLogs[index].DrawInTable(index == 0);
                }

                // EndTable is called only when BeginTable returned true, as ImGui requires.
                ImGui.EndTable();
            }
            
        }
    }
}
