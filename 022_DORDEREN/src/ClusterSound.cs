/*
 * Plays every sound in Sounds with the same spatial data and volume, and groups the resulting
 * channels under one ClusterChannelWrapper.
 */
namespace DORDEREN;

public class ClusterSound : MultiSound
{
    public override void Play(SpatialAudio spatial, float volume, out IChannel iChannel, bool startPaused = false)
    {
        List<IChannel> channels = new(Sounds.Count);

        foreach (var sound in Sounds)
        {
            sound.Play(spatial, volume, out var channel, startPaused);
            // Channels that came back null are left out, so the cluster may hold fewer channels
            // than Sounds.
            if (channel != null) channels.Add(channel);
        }

        iChannel = new ClusterChannelWrapper(this, channels);
    }

    public override ClusterSound Get() => ModLibrary.Get<ClusterSound>(Id);

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
    }

    public override ClusterSound Populate()
    {
        // A reference entry resolves to the registered instance with the same Id.
        if (IsReference()) return Get();
        base.Populate();
        return this;
    }
}
