using Ellatix.ImGuiApi.Abstractions;
using Xunit;

namespace Tests.ImGui;

public class TerminalInterfaceTests
{
    private readonly List<string> _calls = [];

    [TerminalAction("settarget", "sets a target")]
    private void SetTarget(string id, string targetId) => _calls.Add($"target {id} {targetId}");

    [TerminalAction("simspeed", "sets the speed")]
    private void SimSpeed(double speed, bool paused = false) => _calls.Add($"speed {speed} {paused}");

    [TerminalAction("chat", "sends a message")]
    private void Chat(string message) => _calls.Add($"chat {message}");

    [TerminalAction("goto", "goes somewhere", ArgParseMode.Space)]
    private void GoTo(string input) => _calls.Add($"goto {input}");

    private TerminalInterface Terminal()
    {
        var terminal = new TerminalInterface();
        terminal.RegisterCommand(SetTarget, this);
        terminal.RegisterCommand(SimSpeed, this);
        terminal.RegisterCommand(Chat, this);
        terminal.RegisterCommand(GoTo, this);
        return terminal;
    }

    [Fact]
    public void CommandLinesRunTheirMethodsWithTypedArguments()
    {
        Terminal().Execute(["settarget kerbin mun", "  SIMSPEED 2.5  ", "simspeed 4 true", "chat hello over there", "goto 10  20 30"]);

        Assert.Equal(["target kerbin mun", "speed 2.5 False", "speed 4 True", "chat hello over there", "goto 10  20 30"], _calls);
    }

    [Fact]
    public void UnknownCommandsAndArgumentsThatDoNotFitRunNothing()
    {
        var terminal = Terminal();
        terminal.Execute("launch now");
        terminal.Execute("simspeed fast");
        terminal.Execute("settarget kerbin");
        terminal.Execute("simspeed 1 true extra");
        terminal.Execute("");

        Assert.Empty(_calls);
    }
}
