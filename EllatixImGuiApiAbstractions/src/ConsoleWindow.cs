using Ellatix.Numerics;
using Microsoft.Extensions.Logging;

namespace Ellatix.ImGuiApi.Abstractions;

/// <summary>
/// The in-game console: an ImGui window with the log above a line to type commands into, which
/// the terminal runs. As a logger provider it takes every logged message as a line. Toggle shows
/// and hides it; while shown, Submit runs the typed line and Up and Down walk through the lines
/// run before.
/// </summary>
public sealed class ConsoleWindow(TerminalInterface terminal) : ILoggerProvider
{
    public enum Actions
    {
        Toggle,
        Submit,
        Up,
        Down,
    }

    private const int MaxLines = 1000;

    private readonly List<string> _lines = [];
    private readonly List<string> _history = [];
    private readonly ImInputString _input = new(256);
    private int _historyIndex;
    private bool _focusInput;

    public bool IsOpen { get; private set; }

    /// <summary>
    /// The font the window is drawn in; null keeps the current one.
    /// </summary>
    public ImFontPtr FontPtr { get; set; }

    /// <summary>
    /// Returns whether the console took the action: Toggle always, the others only while shown.
    /// </summary>
    public bool HandleInputAction(Actions action)
    {
        if (action == Actions.Toggle)
        {
            IsOpen = !IsOpen;
            _focusInput = IsOpen;
            return true;
        }
        if (!IsOpen)
            return false;

        if (action == Actions.Submit)
            Submit();
        else
            Recall(action == Actions.Up ? -1 : 1);
        return true;
    }

    public void Draw()
    {
        if (!IsOpen)
            return;
        if (!FontPtr.IsNull())
            ImGui.PushFont(FontPtr, FontPtr.LegacySize);

        var open = true;
        ImGui.SetNextWindowSize(new float2(720, 400), ImGuiCond.FirstUseEver);
        if (ImGui.Begin("Console", ref open))
        {
            ImGui.BeginChild("##lines", new float2(0, -ImGui.GetFrameHeight() * 1.5f));
            lock (_lines)
            {
                foreach (var line in _lines)
                    ImGui.Text(line);
            }
            ImGui.EndChild();

            ImGui.SetNextItemWidth(-1);
            if (_focusInput)
            {
                ImGui.SetKeyboardFocusHere();
                _focusInput = false;
            }
            ImGui.InputText("##command", _input);
        }
        ImGui.End();
        IsOpen = open;

        if (!FontPtr.IsNull())
            ImGui.PopFont();
    }

    private void Submit()
    {
        var line = _input.ToString().Trim();
        _input.SetValue(default);
        _focusInput = true;
        if (line.Length == 0)
            return;
        _history.Add(line);
        _historyIndex = _history.Count;
        AddLine("> " + line);
        terminal.Execute(line);
    }

    // Up goes to older lines; Down past the newest gives an empty line again.
    private void Recall(int step)
    {
        if (_history.Count == 0)
            return;
        _historyIndex = Math.Clamp(_historyIndex + step, 0, _history.Count);
        _input.SetValue(_historyIndex < _history.Count ? _history[_historyIndex] : default(ImString));
    }

    private void AddLine(string line)
    {
        lock (_lines)
        {
            if (_lines.Count == MaxLines)
                _lines.RemoveAt(0);
            _lines.Add(line);
        }
    }

    public ILogger CreateLogger(string categoryName) => new LineLogger(this);

    public void Dispose()
    {
    }

    private sealed class LineLogger(ConsoleWindow console) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => console.AddLine(formatter(state, exception));
    }
}
