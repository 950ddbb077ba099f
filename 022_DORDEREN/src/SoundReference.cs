/*
 * Holds an XML-defined sound entry that either lists its own sound files or, when that list is
 * empty, stands in for a registered entry with the same Id. OnDataLoad registers full entries in
 * ModLibrary and loads child data. Populate then resolves references, populates files and spatial
 * data, and looks up the FMOD channel group. Play picks a file by SelectionRule and starts it on
 * that group. Play relies on Populate having set ChannelGroup; until then the default ChannelGroup
 * value is passed to FMOD.
 */
using System.Xml.Serialization;
using Ellatix.FmodApi;

namespace DORDEREN;

public class SoundReference : SoundBehavior
{
    // PERF: use these IDs to avoid making strings
    public const string DEFAULT_SPATIAL_SOUND_DATA = "DefaultSpatialSoundData";
    public const int DEFAULT_PRIORITY = 128;

    [XmlAttribute("ChannelId")] public string? ChannelGroupId; // Group ID
    [XmlIgnore] public ChannelGroup? ChannelGroup { get; private set; } // Group

    [XmlAttribute("SelectionRule")] public CollectionSelectionRule SelectionRule = CollectionSelectionRule.Random;
    [XmlAttribute("Priority")] public int Priority = DEFAULT_PRIORITY;
    [XmlAttribute("SimSpeed")] public SimSpeedRule SimSpeedRule = SimSpeedRule.All;

    [XmlElement("SoundGroup")] public SoundGroupData? SoundGroupData; // Might be inlined.
    [XmlElement("SoundFile", typeof(SoundFileReference))]
    [XmlElement("MusicFile", typeof(MusicFileReference))]
    public List<SoundFileReference> SoundFiles = new();

    /// <summary>
    /// The default carries only an Id and no ranges, so it counts as a reference, and Populate
    /// swaps it for the SpatialSoundData registered under DEFAULT_SPATIAL_SOUND_DATA.
    /// </summary>
    [XmlElement("SpatialSoundData")] public SpatialSoundData? SpatialSoundData = new()
    {
        Id = DEFAULT_SPATIAL_SOUND_DATA
    };

    [XmlElement("Pitch")] public FloatRangeData? PitchData = new();
    [XmlElement("Volume")] public FloatRangeData? VolumeData = new();
    [XmlElement("FadeIn")] public FadeData? FadeIn;
    [XmlElement("FadeOut")] public FadeData? FadeOut;
    [XmlElement("Param")] public List<SoundParameterData>? SoundParameters = new();

    [XmlIgnore] public bool HasFadeData => FadeIn != null || FadeOut != null;

    /// <summary>
    /// Starts at -1 so the first Sequential pick lands on index 0.
    /// </summary>
    [XmlIgnore] private int _lastPlayedIndex = -1;

    public override SoundReference Get() => IsReference() ? ModLibrary.Get<SoundReference>(Id) : this;

    public override void Play(SpatialAudio spatial, float volume, out IChannel? iChannel, bool startPaused = false)
    {
        var soundFile = GetNextSound();
        var channelOut = default(Channel);
        var channelGroup = ChannelGroup ?? default;

        iChannel = null;

        // The sound is started paused so that volume, spatial settings, pitch and start time are
        // applied before any audio is heard; if FMOD fails, iChannel stays null.
        if (Fmod.TryPlaySound(GameAudio.System, soundFile.FmodSound, channelGroup, true, out channelOut) !=
            Result.Ok) return;

        var channel = new ChannelWrapper(channelOut, soundFile, this);

        channel.VolumeMultiplier = volume;
        channel.SetSpatialAudio(spatial);
        channel.UpdateVolume();
        channel.UpdatePitch();
        channel.SetRandomStartTime(soundFile.LoopData);
        channel.SetPaused(startPaused);

        GameAudio.Register(channel);

        iChannel = channel;
    }

    [XmlIgnore] private ShuffleBag? _shuffle;

    /// <summary>
    /// Gets the next sound based on the selection rule.
    /// </summary>
    /// <returns>The next SoundFileReference.</returns>
    protected SoundFileReference GetNextSound()
    {
        SoundFileReference sound;

        // With exactly one file the selection rule is bypassed, and the entry is returned as
        // stored without calling Get().
        if (SoundFiles.Count == 1) sound = SoundFiles[0];
        else
            switch (SelectionRule)
            {
                case CollectionSelectionRule.Sequential:
                    _lastPlayedIndex++;
                    // Wraps around: with 3 files, picks run 0, 1, 2, 0.
                    if (_lastPlayedIndex >= SoundFiles.Count) _lastPlayedIndex = 0;
                    sound = SoundFiles[_lastPlayedIndex].Get();
                    break;
                case CollectionSelectionRule.Random: 
                    // The upper bound of Next is exclusive, so any index from 0 to Count - 1 can
                    // be drawn.
                    sound = SoundFiles[GameAudio.AudioRandom.Next(0, SoundFiles.Count)].Get();
                    break;
                case CollectionSelectionRule.Shuffle:
                    // The bag is built once, on the first Shuffle pick, and kept for later calls.
                    _shuffle ??= ShuffleBag.InitBag(SoundFiles);
                    var index = _shuffle.Next(GameAudio.AudioRandom);
                    sound = SoundFiles[index].Get();
                    break;
                default: throw new ArgumentOutOfRangeException();
            }
        
        return sound;
    }

    public override bool IsReference()
    {
        return SoundFiles.Count == 0;
    }

    public override void OnDataLoad(Mod mod)
    {
        base.OnDataLoad(mod);

        if (!IsReference()) ModLibrary.Register(this);

        foreach (var ptr in SoundFiles)
        {
            ptr.OnDataLoad(mod);
        }
        
        SoundGroupData?.OnDataLoad(mod);
        
        // Walks backwards so that RemoveAt does not shift an unvisited parameter into the current
        // index.
        for (var i = SoundParameters!.Count - 1; i >= 0; i--)
        {
            var parameter = SoundParameters[i];
            if (!parameter.IsValid())
            {
                SoundParameters.RemoveAt(i);
                Log.Error($"Discarded Invalid SoundParameter for {mod.Id}");
                continue;
            }

            parameter.OnDataLoad(mod);
        }

        ClusterSound?.OnDataLoad(mod);
    }

    public override SoundReference Populate()
    {
        // A reference returns the registered entry instead of itself, so callers must keep the
        // returned value.
        if (IsReference()) return Get();

        SoundGroupData = SoundGroupData?.Populate();

        for (var i = 0; i < SoundFiles.Count; i++)
        {
            SoundFiles[i] = SoundFiles[i].Populate();

            // After it is populated, every file is attached to the group's FMOD sound group.
            if (SoundGroupData != null) Fmod.TrySetSoundGroup(SoundFiles[i].FmodSound, SoundGroupData.SoundGroup);
        }

        SpatialSoundData = SpatialSoundData.Populate();
        ClusterSound = ClusterSound?.Populate();

        // A null or empty ChannelGroupId falls back to ChannelGroupReference.DefaultId.
        var channelId = string.IsNullOrEmpty(ChannelGroupId) ? ChannelGroupReference.DefaultId : ChannelGroupId;
        ChannelGroup = ModLibrary.Get<ChannelGroupReference>(channelId).ChannelGroup;

        return this;
    }

    public override TableString.Row ToRow()
    {
        throw new NotSupportedException();
    }
}
