using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

// XML sidecar schema for a reaction. The subclasses declare the element layout
// of their tables, and each converts itself into its concrete reaction in Create.

// <Reactant> elements name substance phases with an explicit mass share,
// normalized when the reaction is created.

public abstract class ReactionTemplate : SerializedId
{
    [XmlElement("Name")]
    public StringReference Name = new();

    [XmlElement("Description")]
    public StringReference Description = new();

    /// <summary>
    /// Order matters. ReactantMix.SharesReactantSet compares reactants position by position, and a
    /// mixture reaction reads them as fuel, then oxidizer.
    /// </summary>
    [XmlElement("Reactant")]
    public List<ReactantReference> Reactants = new();

    // The reaction's kind - thermal, solid, monopropellant or bipropellant.
    // Omitted is for the class to decide; each class supplies its own default.

    [XmlAttribute]
    public ReactionCategory Category;
    
    /// <summary>
    /// XmlSerializer sets this when the Category attribute is present, which is what lets
    /// ResolveCategory tell an omitted category from the enum's zero value.
    /// </summary>
    [XmlIgnore]
    public bool CategorySpecified;

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);

        foreach (ReactantReference reactant in Reactants)
        {
            reactant.OnDataLoad(mod);
        }

        if (Name.Value.Length <= 0)
        {
            Name.Value = Id;
        }

        ModLibrary.Register(this);
    }

    public abstract Reaction Create();
    
    /* The kind the template declared, else the class's default. */

    protected ReactionCategory ResolveCategory(ReactionCategory fallback) =>
        CategorySpecified ? Category : fallback;

    // Resolves each <Reactant> reference to its substance phase and normalizes
    // the mass shares to sum to 1, in declaration order. This is where a
    // reference fails loudly - an unknown substance or a non-positive share -
    // because everything downstream assumes it resolved.
    
    protected Reactant[] CreateReactants()
    {
        if (Reactants.Count <= 0)
        {
            throw new System.Exception("No reactants specified for reaction " + Id);
        }

        float total = 0f;

        var reactants = new Reactant[Reactants.Count];

        for (int i = 0; i < Reactants.Count; i++)
        {
            ReactantReference reactantReference = Reactants[i];

            // Throws on a reference that names no known substance phase, before its share is
            // checked.
            var substancePhase = SubstanceLibrary.GetSubstancePhaseOrThrow(reactantReference.Hash, reactantReference.Id);
            if (reactantReference.MassShare <= 0.0)
            {
                throw new System.Exception($"Reactant {substancePhase.Id} specified for reaction {Id} with <= 0 mass share");
            }

            total += (float)reactantReference.MassShare;

            reactants[i] = new Reactant()
            {
                Hash = reactantReference.Hash,
                MassFraction = (float)reactantReference.MassShare,
                SubstancePhase = substancePhase
            };
        }

        if (total <= 0.0)
        {
            throw new System.Exception("Reactants specified for reaction " + Id + " add up to <= 0 total mass shares");
        }

        for (int i = 0; i < reactants.Length; i++)
        {
            // Normalization example: shares 1 and 3 sum to 4, giving fractions 0.25 and 0.75.
            reactants[i].MassFraction /= total;
        }

        return reactants;
    }
    
    /// <summary>
    /// Index i of the result is reactant i's phase, so the declared order carries over.
    /// </summary>
    protected static SubstancePhase[] PhasesOf(System.ReadOnlySpan<Reactant> reactants)
    {
        var phases = new SubstancePhase[reactants.Length];

        for (int i = 0; i < reactants.Length; i++)
        {
            phases[i] = reactants[i].SubstancePhase;
        }

        return phases;
    }
    
    /// <summary>
    /// Sorts the caller's list in place, so the template's own Conditions end up in ascending
    /// LnPressure order.
    /// </summary>
    private static void SortConditions(System.Collections.Generic.List<PressureCondition> conditions) => conditions.Sort((a, b) => a.LnPressure.Value.CompareTo(b.LnPressure.Value));

    /// <summary>
    /// Returns the shared column axis, sorted and strictly increasing. Throws on an empty list or a
    /// non-finite LnPressure.
    /// </summary>
    protected float[] CreateColumnAxis(List<PressureCondition> conditions)
    {
        if (conditions.Count <= 0)
        {
            throw new System.Exception("No conditions specified for reaction " + Id);
        }

        // The bracketing and the log-linear gamma interpolation both assume a
        // strictly increasing axis, so it is enforced here, once.

        SortConditions(conditions);

        // Every row shares this same LnPressure axis, taken from the first row.

        var lnPressure = new float[conditions.Count];

        for (int i = 0; i < conditions.Count; i++)
        {
            // The axis is narrowed to float, so two LnPressure values that differ only beyond
            // float precision are rejected as duplicates.
            lnPressure[i] = (float)conditions[i].LnPressure;

            if (!float.IsFinite(lnPressure[i]))
            {
                throw new System.Exception("Reaction " + Id + " has a non-finite LnPressure");
            }

            if (i > 0 && lnPressure[i] <= lnPressure[i - 1])
            {
                throw new System.Exception($"Reaction {Id} has duplicate LnPressure {lnPressure[i]} within a row");
            }
        }
        
        return lnPressure;
    }

    // Fills all columns of one row into the flat [row * columnCount + column] tables.

    protected void FillRow(int rowIdx, List<PressureCondition> conditions, float[] lnPressure, float[]? temperature, GasProperties[] properties)
    {
        // Re sort 
        SortConditions(conditions);

        // Columns are aligned by index, so a short row is not tolerable: it would
        // gather a later row's axis and quietly blend two columns together.
        if (conditions.Count != lnPressure.Length)
        {
            throw new System.Exception("Reaction " + Id + " table is not rectangular");
        }

        for (int column = 0; column < conditions.Count; column++)
        {
            PressureCondition pressureCondition = conditions[column];

            // The ln(P) the table is keyed on.
            float lnP = (float)pressureCondition.LnPressure;

            if (column > 0 && lnP <= (float)conditions[column - 1].LnPressure)
            {
                throw new System.Exception($"Reaction {Id} has duplicate LnPressure {lnP} within a row");
            }

            // The LnPressure axis was written by the first row; a later row that disagrees would
            // gather a different pressure at this index
            if (System.MathF.Abs(lnP - lnPressure[column]) > 1e-5f)
            {
                throw new System.Exception("All rows of reaction " + Id + " must share the same LnPressure axis");
            }

            // Example: row 2 of a 4-column table, column 1, lands at index 2 * 4 + 1 = 9.
            int tableIndex = rowIdx * lnPressure.Length + column;
            // A thermal reaction passes null because its rows are keyed by temperature already.
            if (temperature != null)
            {
                temperature[tableIndex] = (float)pressureCondition.Temperature;
            }

            // 8.31446261815324 is the molar gas constant in J/(mol·K), so R_specific = R / M. With
            // M in kg/mol, 0.018 gives about 461.9 J/(kg·K).
            properties[tableIndex] = new GasProperties()
            {
                Gamma = (float)pressureCondition.Gamma,
                SpecificGasConstant = (float)(8.31446261815324 / (double)pressureCondition.MolarMass)
            };
        }
    }
    
    public override SerializedId Populate() => this;
}
