using System.Xml.Serialization;

namespace DORDEREN;

/// <summary>
/// A medium's hydrogen content, in atoms per cubic centimetre, and the
/// mass density that follows from it.
/// </summary>
public class InterstellarGas
{
    /// <summary>
    /// Density counts hydrogen atoms only.
    /// </summary>
    public const double HYDROGEN_ATOM_MASS = 1.67_35575e-27; // kg

    private const double CUBIC_CENTIMETRES_PER_CUBIC_METRE = 100d * 100 * 100;

    /// <summary>
    /// At the default 0.1 atoms/cm3 this is 0.1 * 1e6 * 1.67e-27, about 1.67e-22 kg/m3.
    /// </summary>
    public double MassDensity => AtomsPerCm3 * CUBIC_CENTIMETRES_PER_CUBIC_METRE * HYDROGEN_ATOM_MASS;

    [XmlAttribute("AtomsPerCm3")]
    public double AtomsPerCm3 = 0.1;
}
