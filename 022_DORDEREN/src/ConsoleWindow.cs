/*
 * Acts as an ImGui console window and a logger provider at once. Every logger it creates appends
 * messages to one capped line list, which Draw renders each frame under the same lock, because log
 * calls may come from other threads. Keyboard actions arrive through HandleInputAction, and Draw
 * routes Enter in its text field through the same Submit path. A submitted line is therefore
 * always trimmed, stored in history, echoed with a "> " prefix and only then raised through
 * Submitted. History browsing writes straight into the ImGui input buffer through SetInput.
 */
using System.Text;
using Ellatix.ImGuiApi;
using Microsoft.Extensions.Logging;

namespace Ellatix.ImGuiApi.Abstractions;

/// <summary>
/// The in-game console: shows the log lines it receives as a logger provider, hands each submitted
/// line to Submitted, and walks back through the submitted lines with Up and Down.
/// </summary>
public sealed class ConsoleWindow : ILoggerProvider
{
    public enum Actions
    {
        Toggle,
        Submit,
        Up,
        Down
    }

    /// <summary>
    /// Once the list holds this many lines, AddLine drops the oldest line before adding the new
    /// one.
    /// </summary>
    private const int MAX_LINES = 1000;
    private const int MAX_INPUT_LENGTH = 512;

    private readonly Lock _linesLock = new();
    private readonly List<string> _lines = [];
    private readonly List<string> _history = [];
    private readonly ImInputString _input = new(MAX_INPUT_LENGTH);
    /// <summary>
    /// Ranges from 0 to _history.Count; the value Count means past the newest entry, where the
    /// input is blank.
    /// </summary>
    private int _historyIndex;
    private bool _open;

    public ImFontPtr FontPtr { get; set; }

    public bool IsOpen => _open;

    public event Action<string>? Submitted;

    /// <summary>False when the action does nothing, so the key goes on to the other listeners.</summary>
    public bool HandleInputAction(Actions action)
    {
        if (action == Actions.Toggle)
        {
            _open = !_open;
            DefaultCategory.Log.Debug($"console {(_open ? "opened" : "closed")}");
            return true;
        }
        // While the window is closed, only Toggle is consumed.
        if (!_open) return false;

        switch (action)
        {
            case Actions.Submit:
                var line = _input.ToString().Trim();
                // Blank or whitespace-only input is not added to history, and false is returned.
                if (line.Length == 0) return false;
                _history.Add(line);
                // Resetting past the end makes the next Up recall the line just submitted.
                _historyIndex = _history.Count;
                SetInput("");
                AddLine("> " + line);
                Submitted?.Invoke(line);
                return true;
            // At index 0 the guard fails, so Up falls to default and returns false.
            case Actions.Up when _historyIndex > 0:
                SetInput(_history[--_historyIndex]);
                return true;
            // Stepping Down from the newest entry reaches Count and clears the input: with two
            // entries and index 1, Down sets index 2 and an empty line.
            case Actions.Down when _historyIndex < _history.Count:
                _historyIndex++;
                SetInput(_historyIndex < _history.Count ? _history[_historyIndex] : "");
                return true;
            default:
                return false;
        }
    }

    public void Draw()
    {
        if (!_open) return;

        var font = !FontPtr.IsNull();
        if (font) ImGui.PushFont(FontPtr, FontPtr.LegacySize);
        if (ImGui.Begin("Console", ref _open))
        {
            // A negative height leaves room below the scrolling region for the input row.
            ImGui.BeginChild("ConsoleLines", new float2(0f, -2f * ImGui.GetFrameHeight()));
            // Sampled before the lines are drawn, so the view follows new lines only when it was
            // already at the bottom.
            var atBottom = ImGui.GetScrollY() >= ImGui.GetScrollMaxY();
            lock (_linesLock)
            {
                foreach (var line in _lines)
                    ImGui.Text(line);
            }
            if (atBottom) ImGui.SetScrollY(float.MaxValue);
            ImGui.EndChild();

            if (ImGui.InputText("##ConsoleInput", _input, ImGuiInputTextFlags.EnterReturnsTrue))
            {
                HandleInputAction(Actions.Submit);
                // Focus returns to the input field so typing can go on after Enter.
                ImGui.SetKeyboardFocusHere(-1);
            }
        }
        // ImGui requires End after Begin whatever Begin returned.
        ImGui.End();
        if (font) ImGui.PopFont();
    }

    private void SetInput(string text)
    {
        var buffer = _input.Buffer;
        // Clearing first removes the tail of a longer previous entry; at most MAX_INPUT_LENGTH - 1
        // characters are copied, so the last byte stays zero as a terminator.
        Array.Clear(buffer);
        Encoding.UTF8.GetBytes(text, 0, Math.Min(text.Length, MAX_INPUT_LENGTH - 1), buffer, 0);
    }

    private void AddLine(string line)
    {
        lock (_linesLock)
        {
            if (_lines.Count == MAX_LINES) _lines.RemoveAt(0);
            _lines.Add(line);
        }
    }

    public ILogger CreateLogger(string categoryName) => new Logger(this);

    public void Dispose()
    {
    }

    private sealed class Logger(ConsoleWindow console) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Every level except None is accepted; scopes are ignored, and all categories write to the
        /// same window.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter) =>
            console.AddLine(logLevel >= LogLevel.Warning ? $"[{logLevel}] {formatter(state, exception)}" : formatter(state, exception));
    }
}
