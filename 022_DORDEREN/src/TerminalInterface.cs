using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Ellatix.ImGuiApi.Abstractions;

/// <summary>
/// Runs typed command lines. A registered [TerminalAction] method is called by its name, with the
/// rest of the line parsed into its parameters as its ArgParseMode says; errors go to the log.
/// </summary>
public partial class TerminalInterface
{
    private sealed record Command(Delegate Method, TerminalActionAttribute Action);

    private readonly SortedDictionary<string, Command> _commands = new(StringComparer.OrdinalIgnoreCase);

    public TerminalInterface()
    {
        RegisterCommand(Help, this);
    }

    /// <summary>
    /// Registers the method under the name of its [TerminalAction]; a later one with the same name
    /// replaces it. <paramref name="data"/> is the object that registers the command.
    /// </summary>
    public void RegisterCommand(Delegate method, object data)
    {
        var action = method.Method.GetCustomAttribute<TerminalActionAttribute>()
            ?? throw new ArgumentException($"method '{method.Method.Name}' has no [TerminalAction]", nameof(method));
        _commands[action.Name] = new Command(method, action);
    }

    public void Execute(ReadOnlySpan<string> lines)
    {
        foreach (var line in lines)
            Execute(line);
    }

    /// <summary>Runs one line; false when it is no known command, its arguments don't parse or it throws.</summary>
    public bool Execute(string line)
    {
        line = line.TrimStart();
        if (line.Length == 0) return false;

        var nameEnd = line.IndexOfAny([' ', '\t']);
        var name = nameEnd < 0 ? line : line[..nameEnd];
        // Only the one separator after the name is dropped, so None mode gets the text as typed.
        var text = nameEnd < 0 ? "" : line[(nameEnd + 1)..];

        if (!_commands.TryGetValue(name, out var command))
        {
            DefaultCategory.Log.Error($"unknown command '{name}', 'help' lists the commands");
            return false;
        }

        object?[] arguments;
        try
        {
            arguments = ParseArguments(command.Method.Method.GetParameters(), text, command.Action.Mode);
        }
        catch (FormatException e)
        {
            DefaultCategory.Log.Error($"{name}: {e.Message}; {command.Action.Help}");
            return false;
        }

        object? result;
        try
        {
            result = command.Method.DynamicInvoke(arguments);
        }
        catch (TargetInvocationException e)
        {
            DefaultCategory.Log.Error(e.InnerException ?? e);
            return false;
        }

        if (result is Task task)
            task.ContinueWith(static t => DefaultCategory.Log.Error(t.Exception!.InnerException ?? t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        else if (result is not null)
            DefaultCategory.Log.Info($"{result}");
        return true;
    }

    private static object?[] ParseArguments(ParameterInfo[] parameters, string text, ArgParseMode mode)
    {
        string[] words = mode switch
        {
            // The text as typed, also when empty: the command tells a missing argument itself.
            ArgParseMode.None => parameters.Length > 0 ? [text] : [],
            ArgParseMode.Space => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries) is { Length: > 0 } spaced ? [string.Join(' ', spaced)] : [],
            // Words in double quotes keep their spaces, so a chat message can be one argument.
            _ => Words().Matches(text).Select(static match => match.Groups[1].Success ? match.Groups[1].Value : match.Value).ToArray(),
        };

        if (words.Length > parameters.Length)
            throw new FormatException($"expected at most {parameters.Length} argument(s), got {words.Length}");

        var arguments = new object?[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
        {
            var parameter = parameters[i];
            if (i < words.Length)
                arguments[i] = Convert(words[i], parameter);
            else if (parameter.HasDefaultValue)
                arguments[i] = parameter.DefaultValue;
            else
                throw new FormatException($"missing <{parameter.Name}>");
        }
        return arguments;
    }

    private static object Convert(string word, ParameterInfo parameter)
    {
        var type = parameter.ParameterType;
        try
        {
            if (type == typeof(string)) return word;
            if (type.IsEnum) return Enum.Parse(type, word, ignoreCase: true);
            return System.Convert.ChangeType(word, type, CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException or ArgumentException)
        {
            throw new FormatException($"'{word}' is no valid <{parameter.Name}> ({type.Name})");
        }
    }

    [GeneratedRegex("\"([^\"]*)\"|\\S+")]
    private static partial Regex Words();

    [TerminalAction("help", "lists the commands, or tells what the named command does")]
    private void Help(string name = "")
    {
        if (name.Length > 0)
        {
            if (_commands.TryGetValue(name, out var command))
                DefaultCategory.Log.Info($"{command.Action.Name}: {command.Action.Help}");
            else
                DefaultCategory.Log.Error($"unknown command '{name}'");
            return;
        }

        foreach (var command in _commands.Values)
            DefaultCategory.Log.Info($"{command.Action.Name,-24} {command.Action.Help}");
    }
}
