/*
 * A radiation belt from XML: centre L, width, peak dose rate and proton fraction. Only the dose
 * rate needs loading.
 */
using System.Xml.Serialization;

namespace DORDEREN
{
    public class RadiationBeltReference : IDataReference
    {
        /// <summary>
        /// L and Width start as NaN, so a belt that lacks them fails IsValid, because every
        /// comparison with NaN is false.
        /// </summary>
        [XmlAttribute("L")]
        public double L = double.NaN;
        [XmlAttribute("Width")]
        public double Width = double.NaN;
        [XmlElement("PeakDoseRate")]
        public RadiationRateReference PeakDoseRate = new();
        [XmlAttribute("ProtonFraction")]
        public double ProtonFraction = 1d;

        public RadiationBeltReference()
        {
        }

        /// <summary>
        /// The peak is given in millisieverts per hour.
        /// </summary>
        public RadiationBeltReference(double l, double width, double peakMilliSievertsPerHour, double protonFraction = 1d)
        {
            L = l;
            Width = width;
            PeakDoseRate = RadiationRateReference.FromMilliSievertsPerHour(peakMilliSievertsPerHour);
            ProtonFraction = protonFraction;
        }

        public bool IsValid() => L > 1d
            && Width > 0d
            && PeakDoseRate.IsValid()
            && ProtonFraction >= 0d
            && ProtonFraction <= 1d;

        public void OnDataLoad(Mod mod)
        {
            PeakDoseRate.OnDataLoad(mod);
        }
    }
}
