/*
 * Reads a star's distance from one import column and returns it as inverse parsecs.
 */
using System.Globalization;
using Ellatix.Numerics;
using Tomlet.Attributes;

namespace DORDEREN;

public class StarImportDistanceColumn : StarImportColumn
{
    [TomlField("parallax")]
    public bool Parallax;

    public float GetInverseParsecs(string[] columns)
    {
        float value = float.Parse(Get(columns), CultureInfo.InvariantCulture);
        // Non-finite or non-positive values give 0. Text that cannot be parsed throws.
        if (!float.IsFinite(value) || value <= 0.0f)
        {
            return 0.0f;
        }
        // Example: a parallax of 100 gives 0.1, and a distance of 10 gives 0.1 too.
        return Parallax ? value / 1000f : 1.0f / value;
    }
}
