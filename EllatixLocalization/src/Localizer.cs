namespace Ellatix.Localization;

/// <summary>Named by <c>using static</c> in the game's files, which call none of its members yet.</summary>
public static class Localizer
{
}
