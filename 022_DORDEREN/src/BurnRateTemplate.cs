using System.Xml.Serialization;

namespace DORDEREN;

// A '<BurnRate CoefficientMPerS="..." Exponent="..."/>': the power law  r_b = a * p_c^n
// for a solid propellant's surface recession rate, in m/s at pascals.

public class BurnRateTemplate
{
    /// <summary>
    /// Both attributes default to NaN, so omitting either fails FixedReactionTemplate's range
    /// check.
    /// </summary>
    [XmlAttribute]
    public double CoefficientMPerS = double.NaN;

    [XmlAttribute]
    public double Exponent = double.NaN;
}
