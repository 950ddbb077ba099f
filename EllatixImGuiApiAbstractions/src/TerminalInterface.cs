using System.Globalization;
using System.Reflection;
using Ellatix.Logging;

namespace Ellatix.ImGuiApi.Abstractions;

/// <summary>
/// The console's commands: methods marked with <see cref="TerminalActionAttribute"/>, run by a
/// line of text that starts with the command's name followed by its arguments.
/// </summary>
public sealed class TerminalInterface
{
    private readonly Dictionary<string, (TerminalActionAttribute Action, Delegate Method)> _commands = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Adds the command that the method's attribute names; a later one of the same name replaces
    /// it. The owner is the object registering it; the command runs through its delegate alone.
    /// </summary>
    public void RegisterCommand(Delegate method, object? owner)
    {
        var action = method.Method.GetCustomAttribute<TerminalActionAttribute>()
            ?? throw new ArgumentException($"{method.Method.Name} has no {nameof(TerminalActionAttribute)}", nameof(method));
        _commands[action.Name] = (action, method);
    }

    /// <summary>
    /// Runs each line as a command.
    /// </summary>
    public void Execute(ReadOnlySpan<string> lines)
    {
        foreach (var line in lines)
            Execute(line);
    }

    /// <summary>
    /// Runs one command line. An unknown command or arguments that do not fit are logged as errors,
    /// as is an exception the command throws; nothing runs then.
    /// </summary>
    public void Execute(string line)
    {
        var text = line.AsSpan().Trim();
        if (text.IsEmpty)
            return;
        var nameEnd = text.IndexOf(' ');
        var name = (nameEnd < 0 ? text : text[..nameEnd]).ToString();
        var rest = nameEnd < 0 ? "" : text[(nameEnd + 1)..].Trim().ToString();
        if (!_commands.TryGetValue(name, out var command))
        {
            DefaultCategory.Log.Error($"unknown command '{name}'");
            return;
        }

        var parameters = command.Method.Method.GetParameters();
        object?[] arguments;
        try
        {
            arguments = command.Action.Mode == ArgParseMode.Space && parameters.Length == 1
                ? [rest]
                : ParseWords(rest, parameters);
        }
        catch (FormatException e)
        {
            DefaultCategory.Log.Error($"{name}: {e.Message}");
            return;
        }

        try
        {
            command.Method.DynamicInvoke(arguments);
        }
        catch (TargetInvocationException e)
        {
            DefaultCategory.Log.Error(e.InnerException ?? e);
        }
    }

    // One word per parameter, converted to its type; a missing word takes the parameter's default
    // value, and a last string parameter takes all remaining words.
    private static object?[] ParseWords(string rest, ParameterInfo[] parameters)
    {
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > parameters.Length && (parameters.Length == 0 || parameters[^1].ParameterType != typeof(string)))
            throw new FormatException($"expected {parameters.Length} arguments, got {words.Length}");

        var arguments = new object?[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
        {
            var parameter = parameters[i];
            if (i >= words.Length)
            {
                arguments[i] = parameter.HasDefaultValue
                    ? parameter.DefaultValue
                    : throw new FormatException($"missing argument '{parameter.Name}'");
                continue;
            }
            var word = i == parameters.Length - 1 ? string.Join(' ', words[i..]) : words[i];
            arguments[i] = Convert(word, parameter);
        }
        return arguments;
    }

    private static object Convert(string word, ParameterInfo parameter)
    {
        var type = parameter.ParameterType;
        try
        {
            if (type.IsEnum)
                return Enum.Parse(type, word, ignoreCase: true);
            return System.Convert.ChangeType(word, type, CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is FormatException or OverflowException or ArgumentException or InvalidCastException)
        {
            throw new FormatException($"'{word}' is not a {type.Name} for '{parameter.Name}'");
        }
    }
}
