/*
 * Drives the in-game terminal with typed commands and reads what the console window shows. The
 * terminal starts once per process through a Lazy, which also loads the Core mod's systems.
 * Console points LogCategory.Factory at the console window for one batch of commands and clears
 * the window's line list first. It runs the commands and returns a copy of the lines, then puts
 * the previous factory back.
 */
using System.Reflection;
using DORDEREN;
using Ellatix.ImGuiApi.Abstractions;
using Ellatix.Logging;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Tests.Terminal;

/// <summary>
/// The terminal as the start sets it up, on the Core mod's default system (loaded as the start
/// loads it, without the renderer), with the console window as the log's provider as Main adds it;
/// what the console shows is read from its lines.
/// </summary>
[Collection("LogCategory.Factory")]
public class TerminalTests
{
    /// <summary>
    /// The console keeps its shown lines in a private field, reached by reflection.
    /// </summary>
    private static readonly FieldInfo ConsoleLines = typeof(ConsoleWindow).GetField("_lines", BindingFlags.NonPublic | BindingFlags.Instance)!;

    /// <summary>Once per process: each start of the terminal adds a console handler.</summary>
    private static readonly Lazy<TerminalInterface> Terminal = new(() =>
    {
        new Program([]).StartTerminal();
        Mod.MakeUsing("Core", Path.Combine("Content", "Core", "mod.toml")).LoadSystems();
        return Program.TerminalInterface;
    });

    [Fact]
    public void TypedCommandsOnALoadedSystemShowTheirResultsAndErrorsInTheConsole()
    {
        var lines = Console(terminal =>
        {
            Universe.LoadSystem("Default");
            terminal.Execute("simspeed 10");
            terminal.Execute("time");
            terminal.Execute("celestials");
            terminal.Execute("warpdrive 3");
            terminal.Execute("simspeed fast");
        });
        // simspeed queues its change in InputEvents.SimSpeedBuffer, and ApplyAll applies it before
        // the speed is asserted.
        InputEvents.SimSpeedBuffer.ApplyAll();

        Assert.Equal(10.0, Universe.SimulationSpeed);
        Assert.Contains("set simulation speed to x10", lines);
        Assert.Contains(lines, line => line.EndsWith(" have elapsed"));
        // The Default system holds two celestials, Earth among them.
        Assert.Contains("listing 2 celestials", lines);
        Assert.Contains(lines, line => line.StartsWith("| Earth "));
        Assert.Contains("[Error] unknown command 'warpdrive', 'help' lists the commands", lines);
        Assert.Contains(lines, line => line.StartsWith("[Error] simspeed: 'fast' is no valid <speed>"));
    }

    [Fact]
    public void TheModsThenTheSettingsOnLoadCommandsRunOnceTheSystemIsLoaded()
    {
        // Both lists are reached statically, so the added commands are removed in finally;
        // otherwise later loads in this process would run them too.
        ModLibrary.OnLoad.Add("celestials");
        GameSettings.Current.Console.OnLoad.Add("displaynames false");
        try
        {
            var lines = Console(_ => Universe.LoadSystem("Default"));

            var mods = lines.IndexOf("listing 2 celestials");
            // The mod's line must come before the setting's, so its index lies between 0 and one
            // below the other's, and a missing line gives -1 and fails.
            Assert.InRange(mods, 0, lines.IndexOf("set display names to False") - 1);
            Assert.False(GameSettings.Current.Interface.CelestialNames);
        }
        finally
        {
            ModLibrary.OnLoad.Remove("celestials");
            GameSettings.Current.Console.OnLoad.Remove("displaynames false");
        }
    }

    [Fact]
    public void NetCommandsHostChatListAndStopOnLoopback()
    {
        var lines = Console(terminal =>
        {
            terminal.Execute("nethost 127.0.0.1 50731 2");
            terminal.Execute("netchat \"hello there\"");
            terminal.Execute("netdebug");
            terminal.Execute("netstop");
        });

        Assert.Equal("Game started", lines[0]);
        Assert.Contains("[Host player] hello there", lines);
        Assert.Contains(lines, line => line.StartsWith("| Host player ") && line.Contains(" host "));
        // Only the first and last lines are pinned: hosting prints first and stopping prints last,
        // with chat and the player list between.
        Assert.Equal("Stopped network game", lines[^1]);
    }

    [Theory]
    [InlineData("showorbit   Earth   false", "setting show orbit to 'False' for celestial 'earth'")]
    [InlineData("template", "[Error] error no system id provided")]
    [InlineData("atmo Sun", "[Error] celestial 'Sun' has no atmosphere")]
    [InlineData("settarget Earth", "[Error] settarget: missing <targetId>; ")]
    [InlineData("celestial Earth Sun", "[Error] celestial: expected at most 1 argument(s), got 2; ")]
    [InlineData("help simspeed", "simspeed: set the speed of the simulation, with 1 being real speed")]
    [InlineData("camspeed ,km", "[Error] invalid speed format, expected <number> <distance_unit>")]
    public void TheLineAfterTheNameParsesAsTheCommandsModeSays(string line, string shown)
    {
        // Touching the Lazy runs the one-time start and loads the Core mod's systems before
        // Default is loaded.
        _ = Terminal.Value;
        Universe.LoadSystem("Default");

        var lines = Console(terminal => terminal.Execute(line));

        // Assert.Single requires exactly one console line per command, and StartsWith leaves room
        // for usage text after the shown prefix.
        Assert.StartsWith(shown, Assert.Single(lines));
    }

    private static List<string> Console(Action<TerminalInterface> commands)
    {
        var terminal = Terminal.Value;
        var previous = LogCategory.Factory;
        // Debug is the lowest level that reaches the console, so Trace output stays out of the
        // lines.
        LogCategory.Factory = LoggerFactory.Create(builder => builder.SetMinimumLevel(LogLevel.Debug).AddProvider(Program.ConsoleWindow));
        try
        {
            var lines = (List<string>)ConsoleLines.GetValue(Program.ConsoleWindow)!;
            lines.Clear();
            commands(terminal);
            // Returns a copy, since the next call clears the shared list.
            return [.. lines];
        }
        finally
        {
            LogCategory.Factory = previous;
        }
    }
}
