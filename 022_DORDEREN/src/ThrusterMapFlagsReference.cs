using System.Text;
using Ellatix.Logging;

namespace DORDEREN;

/// <summary>
/// Xml data around <see cref="ThrusterMapFlags"/> interpreted as a csv and serialized at XPath <c>CSV</c>.
/// </summary>
public class ThrusterMapFlagsReference : IDataReference
{
    /// <summary>
    /// Pseudo-csv string of <see cref="ThrusterMapFlags"/>.
    /// </summary>
    [System.Xml.Serialization.XmlAttribute("CSV")] public string Csv = string.Empty;


    /// <summary>
    /// <see cref="ThrusterMapFlags"/> built from <see cref="Csv"/>.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore] public ThrusterMapFlags Flags = ThrusterMapFlags.None;


    /// <summary>
    /// Always true.
    /// </summary>
    public bool IsValid() => true;


    /// <summary>
    /// Builds <see cref="Flags"/> from <see cref="Csv"/>.
    /// </summary>
    public void OnDataLoad(Mod mod)
    {
        // Blank entries are dropped and spaces trimmed, so " RollLeft , ,PitchUp" yields two
        // names. An empty Csv leaves Flags unchanged.
        var parts = Csv.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        foreach (var part in parts)
        {
            // An unknown name is logged and skipped, and loading goes on. Parsed flags are ORed
            // into Flags, which is not reset first.
            if (!System.Enum.TryParse(part, out ThrusterMapFlags flag))
                Log.Error($"\"{part}\" is not a valid thruster map flag");
            else
                Flags |= flag;
        }
    }


    /// <summary>
    /// Returns <see cref="Flags"/> as a csv string.
    /// </summary>
    public string ToCsv()
    {
        var builder = new StringBuilder();
        var values = EnumCollections.ThrusterMapFlags.Values;

        foreach (ThrusterMapFlags value in values)
        {
            if (value == ThrusterMapFlags.None)
                continue;

            // A value is written if it shares any bit with Flags.
            if ((Flags & value) == 0)
                continue;

            if (builder.Length > 0)
                builder.Append(',');

            builder.Append(value.ToString());
        }

        return builder.ToString();
    }
}
