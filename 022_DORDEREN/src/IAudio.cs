/*
 * Audio contract: per-update refresh, an audible distance and audibility check, stopping, and
 * lookup of playing cluster channels by key hash.
 */
namespace DORDEREN;

public interface IAudio
{
    void UpdateAudio();
    double AudibleDistance { get; }
    bool IsAudible();
    void OnIsAudible(bool isAudible);
    void StopAudio(bool immediate);
    ClusterChannelWrapper GetPlayingClusterChannel(KeyHash hash);
    List<ClusterChannelWrapper> ClusterChannels { get; }
}
