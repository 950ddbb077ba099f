/*
 * Builds a random kitten name. Usually it joins one of 50 first syllables with one of 50 endings;
 * with probability 0.05 it returns an entry of MemorialNames instead.
 */
namespace DORDEREN;

/// <summary>
/// Generates random names for kittens from pairs of syllables, occasionally picking a memorial name instead.
/// </summary>
public static class KittenNameGenerator
{
    /// <summary>
    /// 50 × 50 gives 2500 syllable pairs, each picked with probability 0.95 / 2500 = 0.00038.
    /// </summary>
    static readonly string[] FirstSyllables = new[] {
        "Ba", "Be", "Bi", "Bo", "Bu", "Ca", "Ce", "Co", "Da", "De", "Di", "Do", "Du", "Fa", "Fe", "Fi",
        "Ga", "Ge", "Gi", "Go", "Ha", "He", "Hi", "Ja", "Je", "Ju", "Ka", "Ke", "Ko", "La", "Le", "Li",
        "Lo", "Lu", "Ma", "Me", "Mi", "Mo", "Mu", "Na", "Ne", "Ni", "No", "Nu", "Pa", "Pe", "Pi", "Po",
        "Ra", "Re"
    };

    static readonly string[] SecondSyllables = new[] {
        "kins", "ny", "ster", "belle", "vetta", "worth", "dle", "let", "rick", "ton", "ley", "wick",
        "ford", "well", "dale", "berry", "puff", "fluff", "storm", "spark", "nose", "tail", "bean",
        "cake", "gan", "mond", "ric", "vyn", "dor", "mir", "lyn", "wyn", "dric", "mont", "sley",
        "thorn", "wood", "field", "brook", "crest", "glen", "hollow", "ridge", "vale", "shade",
        "flint", "quartz", "moss", "reed", "fable"
    };

    static readonly string[] MemorialNames = new[] {
        "Kepler"
    };

    /// <summary>
    /// NextDouble returns values in [0, 1), so values below 0.05 take the memorial branch in 5% of
    /// calls on average.
    /// </summary>
    const double MemorialNameChance = 0.05;

    public static string Generate()
    {
        if (System.Random.Shared.NextDouble() < MemorialNameChance)
        {
            return MemorialNames[System.Random.Shared.Next(MemorialNames.Length)];
        }

        // Next(n) returns 0 to n - 1, so every index stays within its array.
        var first = FirstSyllables[System.Random.Shared.Next(FirstSyllables.Length)];
        var second = SecondSyllables[System.Random.Shared.Next(SecondSyllables.Length)];
        return first + second;
    }
}
