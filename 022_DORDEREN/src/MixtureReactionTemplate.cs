using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

// A MixtureReaction's sidecar: the base Name/Description/Reactant block plus
// one <MixtureRatioCondition> per row of the table, in any order.

public class MixtureReactionTemplate : ReactionTemplate
{
    // The mixture ratio the reaction sits at when nothing overrides it.

    [XmlElement]
    public double? DefaultMixtureRatio;

    [XmlElement("MixtureRatioCondition")]
    public List<MixtureRatioCondition> Rows = new();

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);

        foreach (MixtureRatioCondition row in Rows)
        {
            row.OnDataLoad(mod);
        }
    }

    public override Reaction Create()
    {
        if (Rows.Count <= 0)
        {
            throw new System.Exception("No mixture ratio rows specified for reaction " + Id);
        }

        // The table assumes a strictly-increasing MixtureRatio column and the
        // LnPressure axis is taken from the first row, so the rows are sorted
        // here, once.

        Rows.Sort((a, b) => a.Value.CompareTo(b.Value));

        // The shared axis comes from the lowest-ratio row once the rows are sorted.
        var lnPressure = CreateColumnAxis(Rows[0].Conditions);

        var mixtureRatio = new float[Rows.Count];
        // Temperature is per cell here, rows * columns long, unlike a thermal table.
        var temperature = new float[Rows.Count * lnPressure.Length];
        var properties = new GasProperties[Rows.Count * lnPressure.Length];

        for (int row = 0; row < Rows.Count; row++)
        {
            MixtureRatioCondition mixtureRatioCondition = Rows[row];
            // Narrowed to float, ratios that differ only beyond float precision are rejected as
            // duplicates.
            mixtureRatio[row] = (float)mixtureRatioCondition.Value;

            if (!float.IsFinite(mixtureRatio[row]))
            {
                throw new System.Exception("Mixture ratio rows of reaction " + Id + " must be finite");
            }

            if (row > 0 && mixtureRatio[row] <= mixtureRatio[row - 1])
            {
                throw new System.Exception($"Reaction {Id} has duplicate mixture ratio rows at {mixtureRatio[row]}");
            }

            FillRow(row, mixtureRatioCondition.Conditions, lnPressure, temperature, properties);
        }

        var reactants = CreateReactants();

        // A bipropellant is fuel then oxidizer; nothing else in this class's
        // contract means anything for more than two reactants
        if (reactants.Length != 2)
        {
            throw new System.Exception("Mixture reaction " + Id + " must have exactly two reactants: fuel, then oxidizer");
        }

        // There is no honest default ratio: the optimum depends on the nozzle and
        // the chamber pressure, so an omission should be a load error, not a guess.
        if (DefaultMixtureRatio is not double defaultMixtureRatio)
        {
            throw new System.Exception("Mixture reaction " + Id + " must specify a DefaultMixtureRatio");
        }

        return new MixtureReaction()
        {
            Id = Id,
            Name = Name,
            Description = Description,
            Hash = Hash,
            Category = ResolveCategory(ReactionCategory.Bipropellant),
            DefaultMixtureRatio = (float)defaultMixtureRatio,
            ReactantPhases = PhasesOf(reactants),
            Lut = new MixtureReactionTable()
            {
                MixtureRatio = mixtureRatio,
                LnPressure = lnPressure,
                Temperature = temperature,
                Properties = properties
            }
        };
    }

    public override TableString.Row ToRow() =>
        TableString.Row.Create([nameof(MixtureReaction), Id]);
}
