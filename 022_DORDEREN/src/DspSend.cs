using System.Xml.Serialization;
using Ellatix.FmodApi;

namespace DORDEREN;

/// <summary>
/// Feeds its group's signal, at Level (linear), to the Return whose Id it names.
/// </summary>
public class DspSend : DspReference
{
    [XmlAttribute("ReturnId")]
    public string ReturnId = "";

    [XmlAttribute("Level")]
    public float Level = 1f;

    public override void OnDataLoad(Mod mod)
    {
        FmodDsp = Fmod.CreateDspByType(GameAudio.System, DspType.Send);
        base.OnDataLoad(mod);
        ModLibrary.Register(this);
    }

    /// <summary>
    /// Every DSP exists once data is loaded, so the Return's FMOD ID can be read here.
    /// </summary>
    public override unsafe SerializedId Populate()
    {
        var dspReturn = ModLibrary.Get<DspReturn>(ReturnId);
        if (dspReturn == null)
        {
            Log.Error($"Send {Id} names no Return '{ReturnId}'");
            return this;
        }

        Fmod.TryGetParameterInt(dspReturn.FmodDsp, (int)Ellatix.FmodApi.DspReturn.Id, out var returnId, null, 0);
        Fmod.TrySetParameterInt(FmodDsp, (int)Ellatix.FmodApi.DspSend.ReturnId, returnId);
        Fmod.TrySetParameterFloat(FmodDsp, (int)Ellatix.FmodApi.DspSend.Level, Level);
        return this;
    }
}
