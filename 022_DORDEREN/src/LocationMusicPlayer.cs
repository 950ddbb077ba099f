using Ellatix.FmodApi;

namespace DORDEREN;

/// <summary>
/// Plays the playlist of the followed object, or of its nearest ancestor that has one, and
/// crossfades between tracks at a sync point.
/// </summary>
public static class LocationMusicPlayer
{
    public static MusicPlayList? CurrentPlaylist;
    public static ChannelWrapper? PreviousChannel;
    public static ChannelWrapper? CurrentChannel;

    public static Dictionary<KeyHash, MusicPlayList> PlaylistLookup = new();

    public static void Initialise()
    {
        foreach (var playlist in ModLibrary.AllMusicPlaylists.GetList())
        {
            var astroidUniqueId = KeyHash.Make(playlist.AstronomicalParentId.AsSpan());
            // For a duplicate parent id, the later playlist replaces the earlier one.
            if (!PlaylistLookup.TryAdd(astroidUniqueId, playlist))
            {
                PlaylistLookup.Remove(astroidUniqueId);
                PlaylistLookup.Add(astroidUniqueId, playlist);
            }
        }
    }

    public static MusicPlayList? GetLocationPlaylist(IFollowable? location)
    {
        if (location == null) return null;

        if (PlaylistLookup.TryGetValue(location.Hash, out var playlist))
        {
            return playlist;
        }
        
        // Iterate all parents to see if any of them have a playlist
        if (location is IOrbiter orbiter)
        {
            // Recurses through orbiter parents. A non-orbiter without its own playlist gets none.
            return GetLocationPlaylist(orbiter.Parent);
        }
        return null;
    }

    public static void ScheduleNext(MusicPlayList nextPlaylist, float fadeTimeMs = 4000)
    {
        // Stays 0 when nothing is playing or the DSP clock is unavailable.
        ulong expectedStartTime = 0;

        if (CurrentChannel != null && CurrentChannel.IsPlaying())
        {
            var getDspClockResult = Fmod.TryGetDspClock(CurrentChannel.Channel, out ulong dspClock, out ulong dspBufferLengthSamples);

            if (getDspClockResult == Result.Ok)
            {
                Fmod.GetSoftwareFormat(GameAudio.System, out int sampleRateOutput, out SpeakerMode speakerModeOutput, out int rawSpeakersOutput);
                // Buffered audio in ms. For example, 19200 samples at 48000 Hz with two speakers
                // gives 19200 / 48000 / 2 * 1000 = 200 ms.
                double sampleToMs = (double)dspBufferLengthSamples / sampleRateOutput / rawSpeakersOutput * 1000.0;

                MusicFileReference musicFileReference = (CurrentChannel.SoundFile as MusicFileReference)!;

                // We disable FMOD audio block when loading
                // The next block takes a while to load, need to consider worst case
                //  Ensure that there is one audio block loaded in the future  
                //  Assume audio block loaded at 32768 samples, 48000 sample rate, 2 channels, = 333ms (we also leave margins)
                //  Play music, my track/file is 110bpm
                //  Seems ~500ms are played before FMOD even reports it is being played
                //  First block load, 0ms => 333ms (can be modeled as average case)
                // Second block load, 333ms => 666ms (worst case addition that we should factor in)
                
                double blockLength = 32768.0 / sampleRateOutput / rawSpeakersOutput * 1000.0;
                // At 48000 Hz stereo a block is about 341 ms, so two blocks allow about 683 ms.
                double worstCaseLoadPoints = blockLength * 2;

                Fmod.TryGetLength(musicFileReference.FmodSound, out uint trackLengthMs, Ellatix.FmodApi.TimeUnit.Ms);

                double nextSyncPointMs1 = trackLengthMs;  // Fallback when no sync point lies far enough ahead
                
                if (musicFileReference.SyncPoints.Count == 0)
                {
                    // No sync points: switch as soon as the buffered audio has played
                    nextSyncPointMs1 = sampleToMs + worstCaseLoadPoints;       // Game will read ahead by at max 2 block loads 
                }
                else
                {
                    for (int index = 0; index < musicFileReference.SyncPoints.Count; index++)
                    {
                        uint nextSyncPointMs = musicFileReference.SyncPoints[index].GetValueMs();
                        // Takes the first sync point, in list order, that leaves room for the
                        // buffer, two blocks and the fade. For example, 200 + 683 + 4000 needs a
                        // point beyond 4883 ms.
                        if (sampleToMs + worstCaseLoadPoints + fadeTimeMs < nextSyncPointMs)
                        {
                            nextSyncPointMs1 = nextSyncPointMs;
                            break;
                        }
                    }
                }
                
                PreviousChannel = CurrentChannel;
                // The old channel is at full volume fadeTime before the switch point, silent at
                // it, and stopped there by the delay that follows.
                Fmod.AddFadePoint(PreviousChannel.Channel, GameAudio.MsToSamples(nextSyncPointMs1) - GameAudio.MsToSamples(fadeTimeMs), 1.0f);
                Fmod.AddFadePoint(PreviousChannel.Channel, GameAudio.MsToSamples(nextSyncPointMs1), 0.0f);
                
                // Prepare on stopping current music
                Fmod.TrySetDelay(PreviousChannel.Channel, 0, GameAudio.MsToSamples(nextSyncPointMs1), false);

                // Prepare to start next song
                expectedStartTime = GameAudio.MsToSamples(nextSyncPointMs1 - sampleToMs - fadeTimeMs / 4); 
            }
        }
        
        // After a switch is scheduled, the new track is timed to start a quarter of the fade
        // early. A switch point of 6000, buffer of 200 and fade of 4000 give 4800 ms.
        nextPlaylist.PlayMusic(out var channel, expectedStartTime);
        
        CurrentChannel = channel;
        CurrentPlaylist = nextPlaylist;
    }

    /// <summary>
    /// Reschedules only when the playlist changes or nothing is playing. Stops when no playlist
    /// applies.
    /// </summary>
    public static void Update(double deltaTime)
    {
        var following = GameAudio.GetAudioCamera().Following;
        MusicPlayList? playlist = GetLocationPlaylist(following);

        if(playlist == null)
        {
            Stop();
            return;
        }

        // A followed vehicle only keeps location music while viewed in the orbit or parent frame
        if (GameAudio.GetAudioCamera().Following is Vehicle vehicle)
        {
            CameraReferenceFrame referenceFrame = vehicle.OrbitView.ReferenceFrame;
            
            if (referenceFrame != CameraReferenceFrame.Orbit && referenceFrame != CameraReferenceFrame.Parent)
            {
                Stop();
                return;
            }
        }
            
        bool nothingPlays = !(CurrentChannel != null && CurrentChannel.IsPlaying());
        bool samePlaylist = playlist == CurrentPlaylist;

        if (samePlaylist && nothingPlays == false)
            return;

        ScheduleNext(playlist, 4000);
    }

    public static void Stop(bool stopImmediate = false)
    {
        // Both channels are stopped, including one still fading out.
        PreviousChannel?.Stop(stopImmediate);
        CurrentChannel?.Stop(stopImmediate);
        
        PreviousChannel = null;
        CurrentChannel = null;
    }
}
