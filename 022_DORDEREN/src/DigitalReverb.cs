/*
 * Configures an FMOD SFX reverb DSP from XML attributes, with each field's initializer as the
 * default when the attribute is absent. OnDataLoad creates the DSP and registers the entry.
 * Populate then copies the thirteen fields to DSP parameters 0 to 12, in the same order as they
 * are declared.
 */
using System.Xml.Serialization;
using Ellatix.FmodApi;

namespace DORDEREN;

public class DigitalReverb : DspReference
{
    /// <summary>
    /// Unset attributes keep these defaults, so Populate always writes all thirteen values,
    /// including ones the XML never mentioned.
    /// </summary>
    [XmlAttribute("DecayTime")]
    public float DecayTime = 1500f;

    [XmlAttribute("EarlyDelay")]
    public float EarlyDelay = 20f;

    [XmlAttribute("LateDelay")]
    public float LateDelay = 40f;

    [XmlAttribute("HfReference")]
    public float HfReference = 5000f;

    [XmlAttribute("HfDecayRatio")]
    public float HfDecayRatio = 50f;

    [XmlAttribute("Diffusion")]
    public float Diffusion = 50f;

    [XmlAttribute("Density")]
    public float Density = 50f;

    [XmlAttribute("LowShelfFrequency")]
    public float LowShelfFrequency = 250f;

    [XmlAttribute("LowShelfGain")]
    public float LowShelfGain = 0f;

    [XmlAttribute("HighCut")]
    public float HighCut = 20000f;

    [XmlAttribute("EarlyLateMix")]
    public float EarlyLateMix = 50f;

    [XmlAttribute("WetLevel")]
    public float WetLevel = -6f;

    [XmlAttribute("DryLevel")]
    public float DryLevel = 0f;

    public override void OnDataLoad(Mod mod)
    {
        // The DSP is created before base.OnDataLoad runs, so FmodDsp is already set during the
        // base load.
        FmodDsp = Fmod.CreateDspByType(GameAudio.System, Ellatix.FmodApi.DspType.SfxReverb);
        base.OnDataLoad(mod);
        ModLibrary.Register(this);
    }

    /// <summary>
    /// Each call overwrites every reverb parameter with the current field values and returns this
    /// same instance. Fields changed later reach the DSP only when Populate runs again.
    /// </summary>
    public override SerializedId Populate()
    {
        Fmod.TrySetParameterFloat(FmodDsp, 0, DecayTime);
        Fmod.TrySetParameterFloat(FmodDsp, 1, EarlyDelay);
        Fmod.TrySetParameterFloat(FmodDsp, 2, LateDelay);
        Fmod.TrySetParameterFloat(FmodDsp, 3, HfReference);
        Fmod.TrySetParameterFloat(FmodDsp, 4, HfDecayRatio);
        Fmod.TrySetParameterFloat(FmodDsp, 5, Diffusion);
        Fmod.TrySetParameterFloat(FmodDsp, 6, Density);
        Fmod.TrySetParameterFloat(FmodDsp, 7, LowShelfFrequency);
        Fmod.TrySetParameterFloat(FmodDsp, 8, LowShelfGain);
        Fmod.TrySetParameterFloat(FmodDsp, 9, HighCut);
        Fmod.TrySetParameterFloat(FmodDsp, 10, EarlyLateMix);
        Fmod.TrySetParameterFloat(FmodDsp, 11, WetLevel);
        Fmod.TrySetParameterFloat(FmodDsp, 12, DryLevel);
        return this;
    }
}
