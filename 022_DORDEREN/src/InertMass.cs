namespace DORDEREN;

public partial class InertMass
{
    /// <summary>
    /// A part's inert mass in its own assembly frame at the given scale: every inert mass its
    /// template declares, rescaled, plus the inert share of its modules (tank structures and other
    /// IInertMass modules). <paramref name="found"/> counts the contributions, so zero means the
    /// part carries no inert mass at all.
    /// </summary>
    public static OffsetMassProperties ComputeTotalAsmb(Part part, in ScaleFactors scale, out int found)
    {
        var total = OffsetMassProperties.Zero;
        found = 0;

        if (part.Template is { } template)
        {
            foreach (var massTemplate in template.InertMasses)
            {
                total += Rescale(massTemplate.GetMassPropertiesAsmb(), in scale);
                found++;
            }
        }

        foreach (var inert in part.Modules.GetUsing<IInertMass>())
        {
            total += inert.ComputeInertMassPropertiesAsmb(in scale);
            found++;
        }

        return total;
    }
}
