using Ellatix.ImGuiApi.Abstractions;
using Ellatix.Numerics;
using Xunit;

namespace Tests.ImGui;

using ImGui = Ellatix.ImGuiApi.ImGui;

[Collection("ImGui")]
public class ConsoleWindowTests
{
    private readonly List<string> _messages = [];

    [TerminalAction("chat", "sends a message")]
    private void Chat(string message) => _messages.Add(message);

    [Fact]
    public void ATypedLineRunsWhenSubmittedAndComesBackWithUp()
    {
        var terminal = new TerminalInterface();
        terminal.RegisterCommand(Chat, this);
        var console = new ConsoleWindow(terminal);
        var ctx = ImGui.CreateContext();
        ImGui.SetCurrentContext(ctx);
        try
        {
            var io = ImGui.GetIO();
            unsafe { io.Ptr->DisplaySize = new float2(1280, 720); }

            Assert.False(console.HandleInputAction(ConsoleWindow.Actions.Submit));
            Assert.True(console.HandleInputAction(ConsoleWindow.Actions.Toggle));
            foreach (var c in "chat hi there")
                io.AddInputCharacter(c);
            ImGui.NewFrame();
            console.Draw();
            ImGui.Render();

            Assert.True(console.HandleInputAction(ConsoleWindow.Actions.Submit));
            Assert.True(console.HandleInputAction(ConsoleWindow.Actions.Up));
            Assert.True(console.HandleInputAction(ConsoleWindow.Actions.Submit));
            Assert.Equal(["hi there", "hi there"], _messages);
        }
        finally
        {
            ImGui.DestroyContext(ctx);
        }
    }
}
