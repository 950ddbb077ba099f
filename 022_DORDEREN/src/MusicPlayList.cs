using System.Xml.Serialization;
using Ellatix.FmodApi;
using Ellatix.Logging;

namespace DORDEREN;

// Probably shouldn't be treated as a sound, like ever, unless maybe we find a weird usage.
public class MusicPlayList : SoundReference
{
    [XmlAttribute("LocationId")]
    public string AstronomicalParentId = "";
    
    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);
        if (!IsReference())
        {
            ModLibrary.Register(this);
            // Each non-reference playlist that loads becomes current, so the last one loaded wins.
            MusicPlayer.CurrentPlaylist = this;
        }
    }

    /// <summary>
    /// Starts a music player.
    /// </summary>
    /// <param name="iChannel">the created player, null if something goes wrong</param>
    /// <param name="delaySamples">seamless transition; longer delay is necessary for longer buffers</param>
    public void PlayMusic(out ChannelWrapper iChannel, ulong delaySamples = 0)
    {
        var nextSound = GetNextSound();
        var channelGroup = ChannelGroup ?? default;
        
        // Don't add/instantiate a sound we can't play.
        iChannel = null;
        // Started paused, so the delay, volume and pitch can be set before anything is heard.
        var fmodResult = Fmod.TryPlaySound(
            GameAudio.System,
            nextSound.FmodSound,
            channelGroup,
            true,
            out var fmodChannel);

        // On failure nothing is created or registered, and iChannel stays null.
        if (fmodResult == Result.Ok)
        {
            Fmod.TryGetDspClock(channelGroup, out var _, out var dspTime);
            // The start is scheduled delaySamples past the group's current DSP clock, which lets
            // it follow the previous track without a gap. A delay of 0 starts it at once.
            Fmod.TrySetDelay(fmodChannel, dspTime + delaySamples, 0, false);
            
            // If this fails for some reason the channel doesn't get registered
            // and we lose this reference and it *will* leak but what are you gonna do.
            var channel = new ChannelWrapper(fmodChannel, nextSound, this);
            channel.UpdateVolume();
            channel.UpdatePitch();
            // Unpaused only after the delay and levels are in place.
            channel.SetPaused(false);
            GameAudio.Register(channel);

            iChannel = channel;

        }
    }
}
