/*
 * Drives music from the current playlist using two channel slots, one current and one next, chosen
 * by a flag. Update must be called repeatedly. It pauses music when the camera is away from the
 * primary vehicle. When the current slot has stopped, it starts a new track into the next slot and
 * swaps the slots. When the current slot is paused, it unpauses. MusicPlayList sets the playlist
 * when a non-reference playlist loads.
 */
using Ellatix.FmodApi;

namespace DORDEREN;

public static class MusicPlayer
{
    public static MusicPlayList CurrentPlaylist;
    
    private static IChannel _channel0;
    private static IChannel _channel1;

    private static bool _channel0IsCurrent;

    public static IChannel CurrentChannel => _channel0IsCurrent ? _channel0 : _channel1;

    public static IChannel NextChannel => _channel0IsCurrent ? _channel1 : _channel0;

    public static void SetNext(IChannel iChannel)
    {
        if (_channel0IsCurrent)
        {
            _channel1 = iChannel;
        }
        else
        {
            _channel0 = iChannel;
        }
    }

    public static void Update()
    {
        // This should never happen¯\_(ツ)_/¯
        if (CurrentPlaylist == null)
        {
            Stop();
            return;
        }
        
        var isPrimaryVehicle = false;
        var audioCamera = GameAudio.GetAudioCamera();
        if (audioCamera.Following is Vehicle vehicle)
        {
            var reference = vehicle.OrbitView.ReferenceFrame;
            if (reference is CameraReferenceFrame.Orbit or CameraReferenceFrame.Parent)
                isPrimaryVehicle = true;
        }

        // With no controlled vehicle, music counts as primary whatever the camera is doing.
        if (Program.ControlledVehicle == null) isPrimaryVehicle = true;

        var isCurrentChannelPlaying = CurrentChannel != null && CurrentChannel.IsPlaying();
        var isCurrentChannelPaused = CurrentChannel != null && CurrentChannel.IsPaused();
        var isNextChannelPlaying = NextChannel != null && NextChannel.IsPlaying();

        if (!isPrimaryVehicle)
        {
            if (CurrentChannel != null && isCurrentChannelPlaying) CurrentChannel.SetPaused(true);
            if (NextChannel != null && isNextChannelPlaying) NextChannel.SetPaused(true);
        }
        // Start a playlist if there isn't one.
        else if (isPrimaryVehicle &!isCurrentChannelPlaying)
        {
            IChannel iChannel = null;
            CurrentPlaylist?.Play(default, 1f, out iChannel);
            if (iChannel != null) SetNext(iChannel);
            // The flag flips even when Play gave no channel. The current slot then becomes
            // whatever the next slot held, possibly null or a stopped channel, and the next Update
            // tries again.
            _channel0IsCurrent = !_channel0IsCurrent;
        }
        // If its already playing unpause it.
        else if (isPrimaryVehicle && isCurrentChannelPaused)
        {
            // Only channels that report playing are unpaused, matching the pause branch above.
            if (CurrentChannel != null && isCurrentChannelPlaying) CurrentChannel.SetPaused(false);
            if (NextChannel != null && isNextChannelPlaying) NextChannel.SetPaused(false);
        }
    }

    public static void Stop()
    {
        CurrentChannel?.Stop();
        NextChannel?.Stop();
    }
}
