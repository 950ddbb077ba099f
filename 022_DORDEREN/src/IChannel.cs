/*
 * One sound channel's contract: its sound behavior, subscribed cluster sound, volume and pitch
 * multipliers, fades, pausing, spatial audio, parameters, Lpf and Hpf updates, sim-speed handling
 * and debug drawing.
 */
using Ellatix.FmodApi;

namespace DORDEREN;

public interface IChannel
{
    SoundBehavior Sound { get; }
    ClusterChannelWrapper SubscribedClusterSound { get; set; }
    float VolumeMultiplier { get; set; }
    float PitchMultiplier { get; set; }
    /// <summary>
    /// stopImmediate defaults to false, so a bare Stop() call takes the non-immediate path.
    /// </summary>
    void Stop(bool stopImmediate = false);
    void SetPaused(bool isPaused);
    void SetSpatialAudio(SpatialAudio spatial);
    void ApplyParameters();
    void SetParameter(KeyHash idHash, float value);
    void HandleFade(double deltaTime);
    void HandleSimSpeedPitch();
    void StopForSimSpeed();
    SpatialAudio SpatialAudio { get; }
    void UpdateVolume();
    void UpdatePitch();
    bool IsPlaying();
    bool IsVirtual();
    bool IsPaused();
    void UpdateLpf();
    void UpdateHpf();
    void DrawDebug();
}
