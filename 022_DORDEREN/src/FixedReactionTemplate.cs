/*
 * Turns a deserialized fixed reaction into a FixedReaction whose lookup table has a single row
 * keyed only by ln(P). Create first builds the pressure axis and fills row 0 through the base
 * class helpers. It then checks the optional burn rate law, deflagration limit, stability limit
 * and condensed exhaust fraction against the resolved category. A solid must declare all four,
 * while other categories fall back to no burn law, 0 Pa, infinity and 0. OnDataLoad has to run
 * before Create so every reference has resolved its value.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

// A FixedReaction's sidecar: the base Name/Description/Reactant block plus its
// pressure conditions. Keyed by ln(P) alone, it is a one-row table.

public class FixedReactionTemplate : ReactionTemplate
{
    [XmlElement]
    public BurnRateTemplate? BurnRate;

    [XmlElement("PressureCondition")]
    public List<PressureCondition> Conditions = new();

    [XmlElement]
    public PressureReference? MinimumBurnPressure;

    [XmlElement]
    public PressureReference? MaxStablePressure;

    [XmlElement]
    public DoubleReference? ExhaustCondensedFraction;

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);

        MinimumBurnPressure?.OnDataLoad(mod);
        MaxStablePressure?.OnDataLoad(mod);
        ExhaustCondensedFraction?.OnDataLoad(mod);

        foreach (PressureCondition condition in Conditions)
        {
            condition.OnDataLoad(mod);
        }
    }

    public override Reaction Create()
    {
        // CreateColumnAxis sorts Conditions in place by ln(P) and throws on an empty, non-finite
        // or repeated axis. The temperature and property arrays get one slot per column because
        // there is only one row.
        var lnPressure = CreateColumnAxis(Conditions);
        var temperature = new float[lnPressure.Length];
        var properties = new GasProperties[lnPressure.Length];
        // Row 0 writes each cell at index 0 * columns + column, so every pressure's temperature
        // and gas properties sit at the same index as its ln(P).
        FillRow(0, Conditions, lnPressure, temperature, properties);

        // The burn rate law is in m/s at pascals. Its coefficient must be positive
        // and its exponent lie in [0, 0.95).

        var category = ResolveCategory(ReactionCategory.Monopropellant);

        BurnRateLaw? burnRate = null;

        if (BurnRate != null)
        {
            // The negated comparisons also reject NaN, which a BurnRate element missing its
            // attributes carries by default. For example, a = 0.005 with n = 0.95 throws because
            // the exponent bound is exclusive.
            if (!(BurnRate.CoefficientMPerS > 0.0) || !(BurnRate.Exponent >= 0.0 && BurnRate.Exponent < 0.95))
            {
                throw new System.Exception($"Reaction {Id} has an implausible burn rate law (a={BurnRate.CoefficientMPerS} m/s, n={BurnRate.Exponent})");
            }

            burnRate = new BurnRateLaw() { CoefficientMPerS = (float)BurnRate.CoefficientMPerS, Exponent = (float)BurnRate.Exponent };
        }

        if (category == ReactionCategory.Solid && burnRate == null)
        {
            throw new System.Exception("Solid reaction " + Id + " must specify a BurnRate");
        }

        float minimumBurnPressure = 0f;

        if (MinimumBurnPressure != null)
        {
            // A zero, negative or NaN limit all fail this test.
            if (!((double)MinimumBurnPressure > 0.0))
            {
                throw new System.Exception($"Reaction {Id} has an implausible minimum burn pressure {(double)MinimumBurnPressure} Pa");
            }

            minimumBurnPressure = (float)(double)MinimumBurnPressure;
        }
        else if (category == ReactionCategory.Solid)
        {
            // A deflagration limit has no honest default, so a solid must declare it.
            throw new System.Exception("Solid reaction " + Id + " must specify a MinimumBurnPressure (its deflagration limit)");
        }

        float maxStablePressure = float.PositiveInfinity;

        if (MaxStablePressure != null)
        {
            // The bound is the resolved minimum, which is 0 when none was given, so a non-positive
            // or NaN max always throws. A max of 5e4 Pa against a minimum of 1e5 Pa also throws.
            if (!((double)MaxStablePressure > minimumBurnPressure))
            {
                throw new System.Exception($"Reaction {Id} has a max stable pressure {(double)MaxStablePressure} Pa at or below its deflagration limit");
            }

            maxStablePressure = (float)(double)MaxStablePressure;
        }
        else if (category == ReactionCategory.Solid)
        {
            throw new System.Exception("Solid reaction " + Id + " must specify a MaxStablePressure (its slope-break limit)");
        }

        float condensedMassFraction = 0f;

        if (ExhaustCondensedFraction != null)
        {
            // The accepted range is [0, 1), so both 1.0 itself and NaN throw.
            if (!(ExhaustCondensedFraction.Value >= 0.0 && ExhaustCondensedFraction.Value < 1.0))
            {
                throw new System.Exception($"Reaction {Id} has an implausible condensed exhaust fraction {ExhaustCondensedFraction.Value}");
            }

            condensedMassFraction = (float)(double)ExhaustCondensedFraction;
        }
        else if (category == ReactionCategory.Solid)
        {
            throw new System.Exception("Solid reaction " + Id + " must specify an ExhaustCondensedFraction");
        }

        // Reactants are resolved and normalized only after the table and limits pass, so table and
        // limit errors surface before an unknown substance does.
        var reactants = CreateReactants();
        
        return new FixedReaction()
        {
            Id = Id,
            Name = Name,
            Description = Description,
            Hash = Hash,
            Category = category,
            ReactantPhases = PhasesOf(reactants),
            ReactantMix = new ReactantMix(reactants, Name),
            BurnRate = burnRate,
            MinimumBurnPressure = minimumBurnPressure,
            MaxStablePressure = maxStablePressure,
            CondensedMassFraction = condensedMassFraction,
            Lut = new FixedReactionTable()
            {
                LnPressure = lnPressure,
                Temperature = temperature,
                Properties = properties
            }
        };
    }

    /// <summary>
    /// One descriptive row naming the reaction type and its Id.
    /// </summary>
    public override TableString.Row ToRow() =>
        TableString.Row.Create([nameof(FixedReaction), Id]);
}
