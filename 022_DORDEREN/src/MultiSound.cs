/*
 * A sound made of several SoundReference or CompoundSound entries that are started together and
 * wrapped as one channel. An entry with no sub-sounds is a reference to a registered MultiSound
 * and is resolved by Id in Populate.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DORDEREN;

public class MultiSound : SoundBehavior
{
    public override bool IsReference() => Sounds.Count == 0;

    [XmlElement("Sound", typeof(SoundReference))]
    [XmlElement("CompoundSound", typeof(CompoundSound))]
    public List<SoundBehavior> Sounds = new();

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        if (!IsReference()) ModLibrary.Register(this);
        foreach (var sound in Sounds)
        {
            sound.OnDataLoad(mod);
        }
        ClusterSound?.OnDataLoad(mod);
    }

    public override MultiSound Populate()
    {
        // References are replaced by the registered MultiSound with the same Id.
        if (IsReference()) return Get();
        for (int i = 0; i < Sounds.Count; i++)
        {
            Sounds[i] = Sounds[i].Populate();
        }
        ClusterSound = ClusterSound?.Populate();
        return this;
    }

    public override void Play(SpatialAudio spatial, float volume, out IChannel iChannel, bool startPaused = false)
    {
        List<IChannel> channels = new(Sounds.Count);
        foreach (var sound in Sounds)
        {
            sound.Play(spatial, volume, out var channel, startPaused);
            // Sub-sounds that give no channel are skipped, so the wrapper may hold fewer channels
            // than Sounds has entries.
            if (channel != null) channels.Add(channel);
        }

        iChannel = new MultiChannelWrapper(this, channels);
    }

    public override MultiSound Get() => ModLibrary.Get<MultiSound>(Id);
}
