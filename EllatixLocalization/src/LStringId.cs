namespace Ellatix.Localization;

/// <summary>The key of a translatable string, as written in language files.</summary>
public readonly record struct LStringId
{
    private readonly string _id;

    private LStringId(string id) => _id = id;

    public static LStringId From(string id) => new(id);

    public override string ToString() => _id;
}
