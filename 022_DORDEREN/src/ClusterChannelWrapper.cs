/*
 * Treats several channels as one clustered sound. Other channels subscribe to it, and its 3D
 * position follows the average of theirs. Subscribe and UnSubscribe keep each channel's
 * SubscribedClusterSound back-reference in step with the set. When the last subscriber leaves, the
 * cluster stops itself. The HashSet starts empty; the channel list passed to the constructor goes
 * only to the base class.
 */
using Ellatix.Logging;

namespace DORDEREN;

public class ClusterChannelWrapper(ClusterSound sound, List<IChannel> subscribedChannels) : MultiChannelWrapper(sound, subscribedChannels)
{
    /// <summary>
    /// Seen through this type, a cluster never reports a cluster of its own.
    /// </summary>
    public new ClusterChannelWrapper SubscribedClusterSound => null;
    public ClusterSound ClusterSound => sound;
    public HashSet<IChannel> SubscribedChannels = new();
    public int SubscribedCount => SubscribedChannels.Count;
    public bool IsStopping { get; private set; }

    private SpatialAudio _cachedSpatial;

    public bool Subscribe(IChannel channel)
    {
        // Returns false for null or an already-subscribed channel, and in those cases the
        // back-reference is left untouched.
        if (channel == null) return false;

        var hasNewChannel = SubscribedChannels.Add(channel);

        if (hasNewChannel) channel.SubscribedClusterSound = this;

        return hasNewChannel;
    }

    public void UnSubscribe(IChannel channel)
    {
        if (!SubscribedChannels.Remove(channel)) return;

        channel.SubscribedClusterSound = null;

        // Stopping happens only when a removal empties the set; removing an unknown channel
        // returns early and never stops the cluster.
        if (SubscribedCount == 0)
        {
            Stop();
            IsStopping = true;
        }
    }

    /// <summary>
    /// Clears back-references and the set without calling Stop or setting IsStopping.
    /// </summary>
    public void ClearSubscribers()
    {
        foreach (var sub in SubscribedChannels)
            sub.SubscribedClusterSound = null;

        SubscribedChannels.Clear();
    }

    /// <summary>
    /// Averages the subscribers' SpatialAudio, for example summing two and dividing by 2. With no
    /// subscribers it reuses the last average, which is the default value if none was ever
    /// computed.
    /// </summary>
    public void UpdateSpatialAudio()
    {
        SpatialAudio spatial = default;

        foreach (var sub in SubscribedChannels)
        {
            spatial += sub.SpatialAudio;
        }

        if (SubscribedChannels.Count > 0)
        {
            spatial /= SubscribedCount;
            _cachedSpatial = spatial;
            base.SetSpatialAudio(spatial);
        }
        else
        {
            base.SetSpatialAudio(_cachedSpatial);
        }
    }
}
