using System.Xml.Serialization;
using Ellatix.FmodApi;

namespace DORDEREN;

/// <summary>
/// Delays every channel of its group by the same time, in ms, up to MaxDelay.
/// </summary>
public class Delay : DspReference
{
    [XmlAttribute("Delay")]
    public float DelayTime = 0f;

    [XmlAttribute("MaxDelay")]
    public float MaxDelay = 10f;

    public override void OnDataLoad(Mod mod)
    {
        FmodDsp = Fmod.CreateDspByType(GameAudio.System, DspType.Delay);
        base.OnDataLoad(mod);
        ModLibrary.Register(this);
    }

    public override SerializedId Populate()
    {
        // The maximum goes first, since it bounds the channel delays.
        Fmod.TrySetParameterFloat(FmodDsp, (int)DspDelay.MaxDelay, MaxDelay);
        for (var channel = DspDelay.Ch0; channel <= DspDelay.Ch15; channel++)
            Fmod.TrySetParameterFloat(FmodDsp, (int)channel, DelayTime);
        return this;
    }
}
