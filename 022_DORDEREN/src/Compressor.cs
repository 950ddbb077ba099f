/*
 * Configures an FMOD compressor DSP from XML attributes. OnDataLoad creates the DSP and registers
 * the entry, and Populate then writes each field to the parameter index paired with it in the
 * call.
 */
using System.Xml.Serialization;
using Ellatix.FmodApi;

namespace DORDEREN;

public class Compressor : DspReference
{
    [XmlAttribute("Threshold")]
    public float Threshold = 0f;

    [XmlAttribute("Ratio")]
    public float Ratio = 2.5f;

    [XmlAttribute("Attack")]
    public float Attack = 20f;

    [XmlAttribute("Release")]
    public float Release = 100f;

    [XmlAttribute("GainMakeup")]
    public float GainMakeup = 0f;

    [XmlAttribute("Linked")]
    public bool Linked = true;

    public override void OnDataLoad(Mod mod)
    {
        // The DSP is created before base.OnDataLoad runs, so FmodDsp is already set during the
        // base load.
        FmodDsp = Fmod.CreateDspByType(GameAudio.System, Ellatix.FmodApi.DspType.Compressor);
        base.OnDataLoad(mod);
        ModLibrary.Register(this);
    }

    /// <summary>
    /// Writes only to the DSP; setting a field after Populate has no effect until Populate runs
    /// again.
    /// </summary>
    public override SerializedId Populate()
    {
        Fmod.TrySetParameterFloat(FmodDsp, 0, Threshold);
        Fmod.TrySetParameterFloat(FmodDsp, 1, Ratio);
        Fmod.TrySetParameterFloat(FmodDsp, 2, Attack);
        Fmod.TrySetParameterFloat(FmodDsp, 3, Release);
        Fmod.TrySetParameterFloat(FmodDsp, 4, GainMakeup);
        Fmod.TrySetParameterBool(FmodDsp, 6, Linked);
        return this;
    }
}
