/*
 * An XML-defined five-band equaliser effect built on an FMOD multiband EQ DSP. OnDataLoad creates
 * the DSP before the base load step and registers the effect. Populate then pushes each band's
 * filter type, frequency, Q and gain into the DSP. The bands are named A to E, and each starts
 * disabled at 8000 Hz, Q 0.707 and 0 gain.
 */
using Ellatix.FmodApi;
using System.Xml.Serialization;

namespace DORDEREN
{
    public class MultibandEq : DspReference
    {
        [XmlAttribute("AFilter")]
        public DspMultibandEqFilterType AFilter = DspMultibandEqFilterType.Disabled;

        [XmlAttribute("AFrequency")]
        public float AFrequency = 8000f;

        [XmlAttribute("AQ")]
        public float AQ = 0.707f;

        [XmlAttribute("AGain")]
        public float AGain = 0f;

        [XmlAttribute("BFilter")]
        public DspMultibandEqFilterType BFilter = DspMultibandEqFilterType.Disabled;

        [XmlAttribute("BFrequency")]
        public float BFrequency = 8000f;

        [XmlAttribute("BQ")]
        public float BQ = 0.707f;

        [XmlAttribute("BGain")]
        public float BGain = 0f;

        [XmlAttribute("CFilter")]
        public DspMultibandEqFilterType CFilter = DspMultibandEqFilterType.Disabled;

        [XmlAttribute("CFrequency")]
        public float CFrequency = 8000f;

        [XmlAttribute("CQ")]
        public float CQ = 0.707f;

        [XmlAttribute("CGain")]
        public float CGain = 0f;

        [XmlAttribute("DFilter")]
        public DspMultibandEqFilterType DFilter = DspMultibandEqFilterType.Disabled;

        [XmlAttribute("DFrequency")]
        public float DFrequency = 8000f;

        [XmlAttribute("DQ")]
        public float DQ = 0.707f;

        [XmlAttribute("DGain")]
        public float DGain = 0f;

        [XmlAttribute("EFilter")]
        public DspMultibandEqFilterType EFilter = DspMultibandEqFilterType.Disabled;

        [XmlAttribute("EFrequency")]
        public float EFrequency = 8000f;

        [XmlAttribute("EQ")]
        public float EQ = 0.707f;

        [XmlAttribute("EGain")]
        public float EGain = 0f;

        public override void OnDataLoad(Mod mod)
        {
            // A new DSP is created on every call, so loading the same object twice replaces the
            // earlier DSP reference.
            FmodDsp = Fmod.CreateDspByType(GameAudio.System, DspType.MultibandEq);

            // Set data AFTER defining Fmod.
            base.OnDataLoad(mod);
            ModLibrary.Register(this);
        }

        public override SerializedId Populate()
        {
            // Parameter indices come in blocks of four per band, in the order filter type,
            // frequency, Q, gain: band A uses 0 to 3, B uses 4 to 7, and so on. Filter types are
            // passed as their integer enum values. Each TrySet result is discarded, so Populate
            // returns this whether or not a setting was accepted.
            Fmod.TrySetParameterInt(FmodDsp, 0, (int) AFilter);
            Fmod.TrySetParameterFloat(FmodDsp, 1, AFrequency);
            Fmod.TrySetParameterFloat(FmodDsp, 2, AQ);
            Fmod.TrySetParameterFloat(FmodDsp, 3, AGain);

            Fmod.TrySetParameterInt(FmodDsp, 4, (int) BFilter);
            Fmod.TrySetParameterFloat(FmodDsp, 5, BFrequency);
            Fmod.TrySetParameterFloat(FmodDsp, 6, BQ);
            Fmod.TrySetParameterFloat(FmodDsp, 7, BGain);

            Fmod.TrySetParameterInt(FmodDsp, 8, (int) CFilter);
            Fmod.TrySetParameterFloat(FmodDsp, 9, CFrequency);
            Fmod.TrySetParameterFloat(FmodDsp, 10, CQ);
            Fmod.TrySetParameterFloat(FmodDsp, 11, CGain);

            Fmod.TrySetParameterInt(FmodDsp, 12, (int) DFilter);
            Fmod.TrySetParameterFloat(FmodDsp, 13, DFrequency);
            Fmod.TrySetParameterFloat(FmodDsp, 14, DQ);
            Fmod.TrySetParameterFloat(FmodDsp, 15, DGain);

            // Band E closes the layout at indices 16 to 19, the last of the twenty parameters set
            // here.
            Fmod.TrySetParameterInt(FmodDsp, 16, (int) EFilter);
            Fmod.TrySetParameterFloat(FmodDsp, 17, EFrequency);
            Fmod.TrySetParameterFloat(FmodDsp, 18, EQ);
            Fmod.TrySetParameterFloat(FmodDsp, 19, EGain);

            // Returns the same instance; unlike the other Populate methods here, it does no
            // reference lookup.
            return this;
        }
    }
}
