/*
 * Builds a ThermalReaction whose table has one row per temperature and one column per ln(P). The
 * table holds only gas properties, since the temperature is the row key. Create checks the row and
 * reactant counts, sorts the rows by K, builds the pressure axis from the first row and fills
 * every row against it. It then resolves the single working fluid.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

// A ThermalReaction's sidecar: the base Name/Description/Reactant block plus
// one <TemperatureCondition> per row of the table - a working fluid heated
// to the row's temperature rather than burnt.

public class ThermalReactionTemplate : ReactionTemplate
{
    [XmlElement("TemperatureCondition")]
    public List<TemperatureCondition> Rows = new();

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);

        foreach (TemperatureCondition row in Rows)
        {
            row.OnDataLoad(mod);
        }
    }

    public override Reaction Create()
    {
        if (Rows.Count <= 0)
        {
            throw new System.Exception("No temperature rows specified for reaction " + Id);
        }

        // The raw reference count is checked before any table work, so a second reactant fails
        // even when both names would resolve.
        if (Reactants.Count != 1)
        {
            throw new System.Exception("Thermal reaction " + Id + " must have exactly one working fluid reactant");
        }
        
        // Same contract as a mixture: a free interpolation axis must be
        // strictly increasing, or the bracketing breaks and two columns blend.
        Rows.Sort((a, b) => a.K.CompareTo(b.K));

        // The rows are already sorted, so the lowest-temperature row defines the ln(P) axis that
        // FillRow then holds every other row to.
        var lnPressure = CreateColumnAxis(Rows[0].Conditions);

        var temperature = new float[Rows.Count];
        var properties = new GasProperties[Rows.Count * lnPressure.Length];

        for (int row = 0; row < Rows.Count; row++)
        {
            var temperatureCondition = Rows[row];
            temperature[row] = (float)temperatureCondition.K;

            // double.CompareTo sorts NaN first, so an omitted K reaches row 0 and is caught here.
            // Zero and negative temperatures also throw.
            if (!float.IsFinite(temperature[row]) || temperature[row] <= 0f)
            {
                throw new System.Exception("Temperature rows of reaction " + Id + " must be positive");
            }

            // Values are compared after the float cast, so two K values that differ only beyond
            // float precision also count as duplicates.
            if (row > 0 && temperature[row] <= temperature[row - 1])
            {
                throw new System.Exception($"Reaction {Id} has duplicate temperature rows at {temperature[row]} K");
            }

            // A null temperature array tells FillRow to skip per-cell temperatures. Properties
            // land at row * columns + column; with 4 pressures, row 2 column 1 is index 9.
            FillRow(row, temperatureCondition.Conditions, lnPressure, null, properties);
        }

        var reactants = CreateReactants();

        return new ThermalReaction()
        {
            Id = Id,
            Name = Name,
            Description = Description,
            Hash = Hash,
            Category = ResolveCategory(ReactionCategory.Thermal),
            ReactantPhases = PhasesOf(reactants),
            ReactantMix = new ReactantMix(reactants, Name),
            Lut = new ThermalReactionTable()
            {
                Temperature = temperature,
                LnPressure = lnPressure,
                Properties = properties
            }
        };
    }

    public override TableString.Row ToRow() =>
        TableString.Row.Create([nameof(ThermalReaction), Id]);
}
