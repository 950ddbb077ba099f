using DORDEREN;
using Ellatix.FmodApi;
using Xunit;

namespace Tests.Audio;

/// <summary>GameAudio, ModLibrary and the settings are process-wide.</summary>
[CollectionDefinition("GameAudio", DisableParallelization = true)]
public class GameAudioCollection;

[Collection("GameAudio")]
public class GameAudioTests
{
    /// <summary>
    /// The audio as the start brings it up: the system, the Core mod's assets (once in the process,
    /// shared with the Core mod's tests) and their populate. The decouple sound plays
    /// through GameAudio on its channel group, and the [audio] volume of that group reaches it.
    /// </summary>
    [Fact]
    public void SoundPlaysThroughGameAudioAndTheSettingsVolumeReachesItsGroup()
    {
        // Loaded once in the process, as tests/Content loads it.
        _ = Content.CoreModTests.Loaded.Value;
        GameAudio.OnDataLoaded();

        var decouple = ModLibrary.Get<SoundReference>("Decouple")!;
        // No viewport here, so no audio camera to place a 3D sound from: it is heard in 2D.
        decouple.SoundFiles[0].IsTwoD = true;
        GameAudio.Play2DSound(decouple, out var channel);
        Assert.True(channel!.IsPlaying());

        var sfx = ModLibrary.Get<ChannelGroupReference>("Sfx")!.ChannelGroup;
        Assert.Equal(sfx, decouple.ChannelGroup);
        GameSettings.Current.Audio.SfxVolume = 40;
        GameAudio.ApplySettings();
        Assert.Equal(0.4f, sfx.GetVolume());
    }

    private sealed class Picked : SoundReference
    {
        public SoundFileReference Next() => GetNextSound();
    }

    /// <summary>A sound of two files under the Random rule (the default) plays the second too.</summary>
    [Fact]
    public void ARandomSoundPlaysItsLastFileToo()
    {
        var sound = new Picked { SoundFiles = [new SoundFileReference(), new SoundFileReference()] };
        Assert.Contains(Enumerable.Range(0, 64).Select(_ => sound.Next()), file => file == sound.SoundFiles[1]);
    }
}
