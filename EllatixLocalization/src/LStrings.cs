namespace Ellatix.Localization;

public static class LStrings
{
    /// <summary>Every string made by <see cref="Create"/>, by id; a language file template lists them.</summary>
    public static readonly Dictionary<LStringId, LString> LStringInstances = new();

    public static LString Create(string id, string displayName)
    {
        var lString = new LString(LStringId.From(id), displayName);
        LStringInstances.Add(lString.Id, lString);
        return lString;
    }
}
