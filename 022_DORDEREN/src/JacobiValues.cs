namespace DORDEREN;

// Value struct for Jacobian elliptic functions
public readonly struct JacobiValues(double sn, double cn, double dn)
{
    /// <summary>
    /// Holds the three values computed together for one argument, read-only once constructed.
    /// </summary>
    public readonly double Sn = sn, Cn = cn, Dn = dn;
}
