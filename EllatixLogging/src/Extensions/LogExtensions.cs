namespace Ellatix.Logging.Extensions;

/// <summary>Logs a message string to <see cref="DefaultCategory"/>.</summary>
public static class LogExtensions
{
    public static void LogError(this string message) => DefaultCategory.Log.Error(message);

    public static void LogDebug(this string message) => DefaultCategory.Log.Debug(message);
}
