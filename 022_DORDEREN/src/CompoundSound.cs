/*
 * Describes a sound made of an optional start, main and stop sound, loaded from XML. It is either
 * a full definition registered in ModLibrary or a reference resolved to one by Id. Play starts all
 * three, with the stop sound always paused, and wraps them in a CompoundChannelWrapper.
 */
using System.Xml.Serialization;

namespace DORDEREN;

public class CompoundSound : SoundBehavior
{
    [XmlElement("StartSound")] public SoundReference StartSound;
    [XmlElement("Sound")] public SoundReference Sound;
    [XmlElement("StopSound")] public SoundReference StopSound;
    /// <summary>
    /// With neither a main nor a start sound, the entry only points to a registered definition; a
    /// StopSound alone does not make it a full definition.
    /// </summary>
    public override bool IsReference() => Sound == null && StartSound == null;

    public override void Play(SpatialAudio spatial, float volume, out IChannel channel, bool startPaused = false)
    {
        IChannel channelStart = null;
        IChannel channel1 = null;
        IChannel channelStop = null;
        StartSound?.Play(spatial, volume, out channelStart, startPaused);
        Sound?.Play(spatial, volume, out channel1, startPaused);
        // Always started paused, whatever startPaused is; CompoundChannelWrapper.Stop unpauses it.
        StopSound?.Play(spatial, volume, out channelStop, true);
        channel = new CompoundChannelWrapper(this, channelStart, channel1, channelStop);
    }

    public override CompoundSound Get() => ModLibrary.Get<CompoundSound>(Id);

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        if (!IsReference()) ModLibrary.Register(this);
        StartSound?.OnDataLoad(mod);
        Sound?.OnDataLoad(mod);
        StopSound?.OnDataLoad(mod);
        ClusterSound?.OnDataLoad(mod);
    }

    /// <summary>
    /// Replaces each part with its populated form, which may be a different registered instance for
    /// references.
    /// </summary>
    public override CompoundSound Populate()
    {
        if (IsReference()) return Get();

        StartSound = StartSound?.Populate();
        Sound = Sound?.Populate();
        StopSound = StopSound?.Populate();
        ClusterSound = ClusterSound?.Populate();

        return this;
    }

    public override TableString.Row ToRow()
    {
        return TableString.Row.Create(["CompoundSound", Id]);
    }
}
