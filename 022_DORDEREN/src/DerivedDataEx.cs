namespace DORDEREN;

/// <summary>Extension helpers for <see cref="DerivedData"/>.</summary>
public static class DerivedDataEx
{
    /// <summary>Returns whether the bit flags in <paramref name="value"/> contain the given flag.</summary>
    public static bool Has(this DerivedData value, DerivedData flag) => (value & flag) != 0;

    /// <summary>
    /// Expands <paramref name="needed"/> with the flags that the requested data depends on.
    /// </summary>
    public static DerivedData Closure(DerivedData needed)
    {
        if (Has(needed, DerivedData.ResourceGroups) || Has(needed, DerivedData.NozzlePlumeFx))
        {
            // Resource groups and nozzle plume effects both need the solid motor stacks derived
            // first.
            needed |= DerivedData.SolidMotorStacks;
        }

        return needed;
    }
}
