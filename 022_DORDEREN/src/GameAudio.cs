using System.Text;
using Ellatix.FmodApi;
using Ellatix.ImGuiApi;

namespace DORDEREN;

/// <summary>
/// The game's FMOD core system and what plays on it. Initialize starts the system before mod data
/// loads (the data makes its channel groups, sound groups, sounds and DSPs through it) and registers
/// the master group as the Master channel group; OnDataLoaded joins what the data made once it is
/// read; Update runs once a frame; Shutdown releases it.
/// The listener stays at the origin of the audio camera's view axes, where SpatialAudio puts the
/// sounds.
/// </summary>
public static class GameAudio
{
    private const int MAX_CHANNELS = 512;
    private const float MAX_VOLUME = 100f;

    public static FmodSystem System { get; private set; }
    public static readonly Random AudioRandom = new();

    private static int _sampleRate;
    private static readonly List<IChannel> Channels = [];
    private static readonly List<IAudio> Sources = [];
    private static readonly List<ChannelGroupReference> ChannelGroups = [];
    /// <summary>Clusters of sounds played with no owning audio source.</summary>
    private static readonly List<ClusterChannelWrapper> ClusterChannels = [];
    private static string[] _biomeNames = [];
    private static float[] _biomeValues = [];

    public static void Initialize()
    {
        System = Fmod.SystemCreate((uint)Fmod.VERSION);
        System.Init(MAX_CHANNELS, InitFlags._3dRightHanded, 0);
        System.GetSoftwareFormat(out _sampleRate, out _, out _);
        var forward = Camera.ForwardView.Pack();
        var up = Camera.UpView.Pack();
        System.Set3dListenerAttributes(0, float3.Zero, float3.Zero, forward, up);

        var master = new ChannelGroupReference(ChannelGroupType.Master, System.GetMasterChannelGroup());
        ModLibrary.Register(master);
        ChannelGroups.Add(master);
        ApplySettings();
    }

    /// <summary>
    /// Once the mods' files are read, their audio assets populate: channel groups join their parents
    /// with their DSP chains, DSPs take their settings, sounds take their files' sound groups, their
    /// spatial data and channel group. Then the [audio] volumes go on the groups the data made.
    /// </summary>
    public static void OnDataLoaded()
    {
        foreach (var asset in ModLibrary.Lookup.GetList().SelectMany(mod => mod.AssetBundles).SelectMany(bundle => bundle.Assets))
        {
            if (asset is ChannelGroupReference or DspReference or SoundBehavior)
                asset.Populate();
        }

        ApplySettings();
    }

    public static void Shutdown()
    {
        Channels.Clear();
        Sources.Clear();
        ChannelGroups.Clear();
        ClusterChannels.Clear();
        System.Release();
        System = default;
    }

    /// <summary>
    /// Sets the volumes of the [audio] settings, in percent, on the channel groups named after each
    /// channel group type, over the volume their data gives them.
    /// </summary>
    public static void ApplySettings()
    {
        var audio = GameSettings.Current.Audio;
        SetVolume(ChannelGroupType.Master, audio.MasterVolume);
        SetVolume(ChannelGroupType.Sfx, audio.SfxVolume);
        SetVolume(ChannelGroupType.Ui, audio.UiVolume);
        SetVolume(ChannelGroupType.Music, audio.MusicVolume);
    }

    private static void SetVolume(ChannelGroupType type, int volume)
    {
        var group = ChannelGroups.Find(group => group.Id == type.ToString());
        if (group != null) Fmod.TrySetVolume(group.ChannelGroup, group.Volume * volume / MAX_VOLUME);
    }

    public static Camera GetAudioCamera() => Program.GetMainCamera();

    /// <summary>Milliseconds as samples of the mixer, the unit of DSP clocks.</summary>
    public static ulong MsToSamples(double ms) => (ulong)(ms * _sampleRate / 1000.0);

    private static RefString8 Utf8(string text) => (RefString8)Encoding.UTF8.GetBytes(text + "\0");

    public static bool CreateFmodChannelGroup(ChannelGroupReference reference, out ChannelGroup channelGroup, out Result result)
    {
        result = System.TryCreateChannelGroup(Utf8(reference.Id), out channelGroup);
        if (result != Result.Ok) return false;
        ChannelGroups.Add(reference);
        return true;
    }

    public static bool CreateFmodSoundGroup(SoundGroupData data, out SoundGroup soundGroup, out Result result)
    {
        result = System.TryCreateSoundGroup(Utf8(data.Id), out soundGroup);
        return result == Result.Ok;
    }

    /// <summary>
    /// A file streamed from disk is opened as a stream, any other is loaded whole; a looping file
    /// gets its loop points.
    /// </summary>
    public static unsafe bool CreateFmodSound(SoundFileReference file, out Sound sound, out Result result)
    {
        var mode = file.StreamFromDisk ? file.Mode | Mode.CreateStream : file.Mode;
        result = System.TryCreateSound(Utf8(file.ModPath), mode, new CreateSoundExInfo { CbSize = sizeof(CreateSoundExInfo) }, out sound);
        if (result != Result.Ok) return false;
        file.LoopData?.Apply(sound);
        return true;
    }

    public static void Register(IChannel channel) => Channels.Add(channel);

    public static void Register(IAudio source) => Sources.Add(source);

    /// <summary>A source that leaves stops its sounds at once.</summary>
    public static void Deregister(IAudio source)
    {
        Sources.Remove(source);
        source.StopAudio(true);
    }

    /// <summary>
    /// A channel lives while it plays or is virtual: FMOD reports a virtualized voice as not
    /// playing while it is still alive. Update drops the others.
    /// </summary>
    public static bool IsStillActive(IChannel channel) => channel.IsPlaying() || channel.IsVirtual();

    public static void Play2DSound(SoundBehavior sound, out IChannel? channel, float volume = 1f, bool startPaused = false) =>
        PlaySound(sound, default, out channel, null, volume, startPaused);

    public static void PlaySound(SoundBehavior sound, out IChannel? channel) => PlaySound(sound, default, out channel);

    /// <summary>The event's sound, when the library has it; else no channel.</summary>
    public static void PlaySound(SoundEvent soundEvent, SpatialAudio spatial, out IChannel? channel, IAudio? owner = null,
        float volume = 1f, bool startPaused = false)
    {
        channel = null;
        var sound = ModLibrary.Get<SoundBehavior>(soundEvent.SoundId);
        if (sound != null) PlaySound(sound, spatial, out channel, owner, volume, startPaused);
    }

    /// <summary>
    /// Plays the sound and, when it has a cluster sound, subscribes the channel to the owner's
    /// playing cluster of that sound, or to a new one started alongside it.
    /// </summary>
    public static void PlaySound(SoundBehavior sound, SpatialAudio spatial, out IChannel? channel, IAudio? owner = null,
        float volume = 1f, bool startPaused = false)
    {
        sound.Play(spatial, volume, out channel, startPaused);
        if (channel == null || sound.ClusterSound == null) return;

        var clusters = owner?.ClusterChannels ?? ClusterChannels;
        var cluster = owner != null
            ? owner.GetPlayingClusterChannel(sound.ClusterSound.Hash)
            : ClusterChannels.Find(c => !c.IsStopping && c.Sound.Hash == sound.ClusterSound.Hash);
        if (cluster == null)
        {
            sound.ClusterSound.Play(spatial, volume, out var clusterChannel, startPaused);
            cluster = (ClusterChannelWrapper)clusterChannel;
            clusters.Add(cluster);
        }

        cluster.Subscribe(channel);
    }

    public static void SetBiomeDebugValue(ReadOnlySpan<string> names, ReadOnlySpan<float> values)
    {
        _biomeNames = names.ToArray();
        _biomeValues = values.ToArray();
    }

    /// <summary>
    /// The frame's audio: sources and explosions update their sounds, clusters follow their
    /// subscribers, channels that ended are dropped and the others apply sim speed, fades and
    /// parameters, the channel groups apply their DSP parameters, and FMOD updates.
    /// </summary>
    public static void Update(double deltaTime)
    {
        foreach (var source in Sources)
        {
            source.UpdateAudio();
            UpdateClusters(source.ClusterChannels);
        }

        ExplosionSoundSystem.UpdateAudio();
        UpdateClusters(ClusterChannels);

        for (var i = Channels.Count - 1; i >= 0; i--)
        {
            var channel = Channels[i];
            if (!IsStillActive(channel))
            {
                Channels.RemoveAt(i);
                continue;
            }

            channel.StopForSimSpeed();
            channel.HandleSimSpeedPitch();
            channel.HandleFade(deltaTime);
            channel.ApplyParameters();
            channel.UpdateVolume();
            channel.UpdatePitch();
            channel.UpdateLpf();
            channel.UpdateHpf();
        }

        foreach (var group in ChannelGroups)
            group.ApplyParameters();

        System.Update();
    }

    /// <summary>A stopping cluster leaves once its own sounds have ended.</summary>
    private static void UpdateClusters(List<ClusterChannelWrapper> clusters)
    {
        for (var i = clusters.Count - 1; i >= 0; i--)
        {
            if (clusters[i].IsStopping && !IsStillActive(clusters[i])) clusters.RemoveAt(i);
            else clusters[i].UpdateSpatialAudio();
        }
    }

    /// <summary>The audio debug window: the biome mix at the camera and every live channel.</summary>
    public static void DrawDebug()
    {
        if (!Program.ShowAudioDebug) return;

        if (ImGui.Begin("Audio"u8, ref Program.ShowAudioDebug))
        {
            for (var i = 0; i < _biomeNames.Length; i++)
                ImGui.Text($"{_biomeNames[i]}: {_biomeValues[i]:F2}");

            ImGui.Separator();
            foreach (var channel in Channels)
                channel.DrawDebug();
        }

        ImGui.End();
    }
}
