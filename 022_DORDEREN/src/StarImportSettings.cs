/*
 * Holds the star import options that Tomlet fills from TOML, each field under the key named in its
 * TomlField attribute and keeping its initializer as the default.
 */
using Tomlet.Attributes;

namespace DORDEREN;

/// <summary>
/// Settings for importing custom star data.
/// </summary>
public class StarImportSettings
{
    [TomlField("delimiter")] public string Delimiter = ",";
    [TomlField("starScale")] public float StarScale = 5f;
    [TomlField("rightAscension")] public StarImportColumn RightAscension = new();
    [TomlField("declination")] public StarImportColumn Declination = new();
    [TomlField("magnitude")] public StarImportColumn Magnitude = new();
    [TomlField("brightness.magnitudeScale")] public float MagnitudeScale = 0.4f;
    [TomlField("brightness.magnitudeOffset")] public float MagnitudeOffset = -1.5f;
    [TomlField("brightness.dimStart")] public float BrightnessDimStart = 2f;
    /// <summary>
    /// Has no initializer, so it is 0 unless the key is set, unlike the other brightness values.
    /// </summary>
    [TomlField("brightness.dimEnd")] public float BrightnessDimEnd;
    [TomlField("bvColor")] public StarImportColumn BvColor = new();
    [TomlField("bvColor.minimum")] public float MinBrightness = 0.1f;
    /// <summary>
    /// A const, so no instance or TOML key carries it.
    /// </summary>
    public const float MAX_SCALE = 30f;
}
