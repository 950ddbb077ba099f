/*
 * Presents several child channels, one for each sub-sound a MultiSound started, as a single
 * IChannel. Most calls are passed to every child in list order. Volume and pitch multipliers are
 * cached here and pushed to each child when they are set. The query methods combine the children
 * with OR, so the wrapper counts as playing, virtual or paused when any one child is. A cluster
 * wrapper may be subscribed to it; stopping unsubscribes that wrapper, and parameter changes are
 * passed on to it as well.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace DORDEREN;

/// <summary>
/// A generic copy/paste warper to handle wrapping multiple IChannel defitions into one logical channel.
/// Mostly used for multi sound
/// </summary>
public class MultiChannelWrapper : IChannel
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private MultiSound _multiSound;
    public readonly List<IChannel> Channels;

    /// <summary>
    /// The list is stored as given. Both multipliers start at 1, and the constructor does not push
    /// them to the children.
    /// </summary>
    public MultiChannelWrapper(MultiSound multiSound, List<IChannel> channels)
    {
        _multiSound = multiSound;
        Channels = channels;
        _volumeMultiplier = 1;
        _pitchMultiplier = 1;
    }

    public SoundBehavior Sound => _multiSound;
    public ClusterChannelWrapper SubscribedClusterSound { get; set; }
    public MultiSound MultiSound => _multiSound;
    private float _volumeMultiplier;
    public float VolumeMultiplier
    {
        get => _volumeMultiplier;
        set
        {
            // Setting the multiplier overwrites each child's own multiplier with the same value,
            // so any per-child differences are lost.
            _volumeMultiplier = value;
            foreach (var child in Channels)
            {
                child.VolumeMultiplier = value;
            }
        }
    }
    private float _pitchMultiplier;
    public float PitchMultiplier
    {
        get => _pitchMultiplier;
        set
        {
            _pitchMultiplier = value;
            foreach (var child in Channels)
            {
                child.PitchMultiplier = value;
            }
        }
    }

    public void Stop(bool stopImmediate = false)
    {
        foreach (var child in Channels)
            child.Stop(stopImmediate);
        
        // The children are stopped before the cluster subscription is dropped; with no
        // subscription, nothing more happens.
        SubscribedClusterSound?.UnSubscribe(this);
    }

    public void SetPaused(bool isPaused)
    {
        foreach (var child in Channels)
            child.SetPaused(isPaused);
    }

    public SpatialAudio SpatialAudio { get; private set; }

    public virtual void SetSpatialAudio(SpatialAudio spatial)
    {
        this.SpatialAudio = spatial;
        foreach (var child in Channels)
            child.SetSpatialAudio(spatial);
    }

    public void SetParameter(KeyHash idHash, float value)
    {
        foreach (var child in Channels) child.SetParameter(idHash,  value);
        // Parameters reach the subscribed cluster wrapper as well as the children, while
        // ApplyParameters touches only the children.
        SubscribedClusterSound?.SetParameter(idHash, value);
    }
    
    public void ApplyParameters()
    {
        foreach (var child in Channels)
            child.ApplyParameters();
    }

    public void HandleFade(double deltaTime)
    {
        foreach (var child in Channels)
            child.HandleFade(deltaTime);
    }

    public void HandleSimSpeedPitch()
    {
        foreach (var child in Channels)
            child.HandleSimSpeedPitch();
    }

    public void StopForSimSpeed()
    {
        foreach (var child in Channels)
            child.StopForSimSpeed();
    }

    public void UpdateVolume()
    {
        foreach (var child in Channels)
            child.UpdateVolume();
    }

    public void UpdatePitch()
    {
        foreach (var child in Channels)
            child.UpdatePitch();
    }

    public void UpdateLpf()
    {
        foreach (var child in Channels)
            child.UpdateLpf();
    }

    public void UpdateHpf()
    {
        foreach (var child in Channels)
            child.UpdateHpf();
    }

    public void DrawDebug()
    {
        foreach (var child in Channels)
        {
            child.DrawDebug();
        }
    }

    /// <summary>
    /// With an empty list this returns false, so a MultiSound whose sub-sounds all gave no channel
    /// reads as not playing.
    /// </summary>
    public bool IsPlaying()
    {
        foreach (var child in Channels)
        {
            if (child.IsPlaying()) return true;
        }
        return false;
    }

    public bool IsVirtual()
    {
        foreach (var child in Channels)
        {
            if (child.IsVirtual()) return true;
        }

        return false;
    }

    public bool IsPaused()
    {
        foreach (var child in Channels)
        {
            if (child.IsPaused()) return true;
        }

        return false;
    }
}
