using Ellatix.FmodApi;

namespace DORDEREN;

/// <summary>
/// Receives what the Sends naming its Id feed in, and mixes it into its own group.
/// </summary>
public class DspReturn : DspReference
{
    public override void OnDataLoad(Mod mod)
    {
        FmodDsp = Fmod.CreateDspByType(GameAudio.System, DspType.Return);
        base.OnDataLoad(mod);
        ModLibrary.Register(this);
    }

    public override SerializedId Populate() => this;
}
