/*
 * Cosmic-ray dose rate from XML, 1.8 millisieverts per day by default, loaded through OnDataLoad.
 */
using System.Xml.Serialization;

namespace DORDEREN
{
    public class CosmicRays
    {
        [XmlElement("DoseRate")]
        public RadiationRateReference DoseRate = RadiationRateReference.FromMilliSievertsPerDay(1.8);

        public void OnDataLoad(Mod mod)
        {
            DoseRate.OnDataLoad(mod);
        }
    }
}
