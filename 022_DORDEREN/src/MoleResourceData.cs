/*
 * XML-bound resource entry pairing a substance phase id with mass and mass fraction references. It
 * is valid only with a non-empty id and both references valid, and OnDataLoad passes the mod to
 * both references.
 */
using System.Xml.Serialization;

namespace DORDEREN
{
    public class MoleResourceData : IDataReference
    {
        [XmlAttribute(AttributeName="SubstancePhaseId")]
        public string SubstancePhaseId = string.Empty;

        [XmlElement(ElementName="Mass")]
        public MassReference Mass = new MassReference();

        [XmlElement(ElementName="MassFraction")]
        public DoubleReference MassFraction = new DoubleReference();

        public bool IsValid()
        {
            return !string.IsNullOrEmpty(SubstancePhaseId) && Mass.IsValid() && MassFraction.IsValid();
        }

        public void OnDataLoad(Mod mod)
        {
            Mass.OnDataLoad(mod);
            MassFraction.OnDataLoad(mod);
        }
    }
}
