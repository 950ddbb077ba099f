namespace Ellatix.Logging;

/// <summary>The category for code that has none of its own.</summary>
public static class DefaultCategory
{
    public static readonly LogCategory Log = LogCategory.Make("Default");
}
