/*
 * Presents a start, main and stop channel as one IChannel, forwarding most calls to whichever of
 * the three exist. The stop channel is created paused by CompoundSound.Play. Stop unpauses it
 * while ending the other two, and SetPaused leaves it alone so it stays silent until then. Volume
 * and pitch multipliers set here are copied into each child.
 */
namespace DORDEREN;

public class CompoundChannelWrapper(CompoundSound compoundSound) : IChannel
{
    public CompoundSound CompoundSound => compoundSound;
    public SoundBehavior Sound => compoundSound;
    public ClusterChannelWrapper SubscribedClusterSound { get; set; }
    /// <summary>
    /// Set only by the four-argument constructor; a child that is not a ChannelWrapper becomes null
    /// through the as cast.
    /// </summary>
    public readonly ChannelWrapper ChannelStart;
    public readonly ChannelWrapper Channel;
    public readonly ChannelWrapper ChannelStop;

    private float _volumeMultiplier = 1f;

    public float VolumeMultiplier
    {
        get => _volumeMultiplier;
        // The stored value is pushed to each child at once, and children created later do not
        // receive it.
        set
        {
            _volumeMultiplier = value;
            if (ChannelStart != null) ChannelStart.VolumeMultiplier = VolumeMultiplier;
            if (Channel != null) Channel.VolumeMultiplier = VolumeMultiplier;
            if (ChannelStop != null) ChannelStop.VolumeMultiplier = VolumeMultiplier;
        }
    }

    private float _pitchMultiplier = 1f;

    public float PitchMultiplier
    {
        get => _pitchMultiplier;
        set
        {
            _pitchMultiplier = value;
            if (ChannelStart != null) ChannelStart.PitchMultiplier = PitchMultiplier;
            if (Channel != null) Channel.PitchMultiplier = PitchMultiplier;
            if (ChannelStop != null) ChannelStop.PitchMultiplier = PitchMultiplier;
        }
    }

    public CompoundChannelWrapper(CompoundSound compoundSound, IChannel channelStart, IChannel channel,
        IChannel channelStop) : this(compoundSound)
    {
        ChannelStart = channelStart as ChannelWrapper;
        Channel = channel as ChannelWrapper;
        ChannelStop = channelStop as ChannelWrapper;
    }

    /// <summary>
    /// On a normal stop, start and main follow their own fade-out rules and the stop sound starts
    /// playing. On an immediate stop, all three are stopped and the stop sound never plays.
    /// </summary>
    public void Stop(bool stopImmediate = false)
    {
        ChannelStart?.Stop(stopImmediate);

        Channel?.Stop(stopImmediate);

        if (stopImmediate) ChannelStop?.Stop(true);
        else
        {
            ChannelStop?.Unpause();
        }

        SubscribedClusterSound?.UnSubscribe(this);
    }

    /// <summary>
    /// ChannelStop is left out so that pausing or resuming cannot start the stop sound early.
    /// </summary>
    public void SetPaused(bool isPaused)
    {
        ChannelStart?.SetPaused(isPaused);

        Channel?.SetPaused(isPaused);
    }

    public SpatialAudio SpatialAudio { get; private set; }

    public void SetSpatialAudio(SpatialAudio spatial)
    {
        SpatialAudio = spatial;
        ChannelStart?.SetSpatialAudio(spatial);
        Channel?.SetSpatialAudio(spatial);
        ChannelStop?.SetSpatialAudio(spatial);
    }

    /// <summary>
    /// Each child's SetParameter also forwards to that child's own cluster, if it has one.
    /// </summary>
    public void SetParameter(KeyHash idHash, float value)
    {
        ChannelStart?.SetParameter(idHash, value);
        Channel?.SetParameter(idHash, value);
        ChannelStop?.SetParameter(idHash, value);
        SubscribedClusterSound?.SetParameter(idHash, value);
    }

    public void ApplyParameters()
    {
        ChannelStart?.ApplyParameters();
        Channel?.ApplyParameters();
        ChannelStop?.ApplyParameters();
    }

    public void HandleFade(double deltaTime)
    {
        ChannelStart?.HandleFade(deltaTime);
        Channel?.HandleFade(deltaTime);
        ChannelStop?.HandleFade(deltaTime);
    }

    public void HandleSimSpeedPitch()
    {
        ChannelStart?.HandleSimSpeedPitch();
        Channel?.HandleSimSpeedPitch();
        ChannelStop?.HandleSimSpeedPitch();
    }

    public void StopForSimSpeed()
    {
        ChannelStart?.StopForSimSpeed();
        Channel?.StopForSimSpeed();
        ChannelStop?.StopForSimSpeed();
    }

    public void UpdateVolume()
    {
        ChannelStart?.UpdateVolume();
        Channel?.UpdateVolume();
        ChannelStop?.UpdateVolume();
    }

    public void UpdatePitch()
    {
        ChannelStart?.UpdatePitch();
        Channel?.UpdatePitch();
        ChannelStop?.UpdatePitch();
    }

    public void UpdateLpf()
    {
        ChannelStart?.UpdateLpf();
        Channel?.UpdateLpf();
        ChannelStop?.UpdateLpf();
    }

    public void UpdateHpf()
    {
        ChannelStart?.UpdateHpf();
        Channel?.UpdateHpf();
        ChannelStop?.UpdateHpf();
    }

    /// <summary>
    /// Draws nothing.
    /// </summary>
    public void DrawDebug()
    {
    }

    public bool IsPlaying()
    {
        // True if any of the three is playing, which includes the stop sound after Stop.
        if (ChannelStart is { } startChannel && startChannel.IsPlaying()) return true;
        if (Channel is { } mainChannel && mainChannel.IsPlaying()) return true;
        if (ChannelStop is { } stopChannel && stopChannel.IsPlaying()) return true;
        return false;
    }

    public bool IsVirtual()
    {
        if (ChannelStart is { } startChannel && startChannel.IsVirtual()) return true;
        if (Channel is { } mainChannel && mainChannel.IsVirtual()) return true;
        if (ChannelStop is { } stopChannel && stopChannel.IsVirtual()) return true;
        return false;
    }

    /// <summary>
    /// The stop channel counts only when it is the sole child, because otherwise it is expected to
    /// sit paused until Stop.
    /// </summary>
    public bool IsPaused()
    {
        if (ChannelStart is { } startChannel && startChannel.IsPaused()) return true;
        if (Channel is { } mainChannel && mainChannel.IsPaused()) return true;
        if (ChannelStart == null && Channel == null && ChannelStop is { } stopChannel && stopChannel.IsPaused()) return true;
        return false;
    }
}
