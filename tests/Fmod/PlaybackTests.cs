using System.Text;
using Ellatix;
using Ellatix.FmodApi;
using Ellatix.Strings;
using Xunit;

namespace Tests.Fmod;

public class PlaybackTests
{
    /// <summary>
    /// The path the game takes: start the system, make groups, load a sound file, play it paused
    /// in a group with an EQ DSP added, unpause, and read its state back until it ends.
    /// </summary>
    [Fact]
    public void SoundFromFilePlaysInItsGroupUntilItEnds()
    {
        var path = Path.Combine(Path.GetTempPath(), $"fmod-{Guid.NewGuid():N}.wav");
        WriteWav(path, rate: 8000, frames: 8000);
        var system = Ellatix.FmodApi.Fmod.SystemCreate((uint)Ellatix.FmodApi.Fmod.VERSION);
        try
        {
            system.Init(64, InitFlags.Normal, 0);
            var music = system.CreateChannelGroup((RefString8)"Music"u8);
            system.GetMasterChannelGroup().AddGroup(music, true);
            var sound = system.CreateSound((RefString8)Encoding.UTF8.GetBytes(path + "\0"), Mode._2d | Mode.LoopOff,
                new CreateSoundExInfo { CbSize = 224 });
            Assert.Equal((8000u, 1000u), (sound.GetLength(TimeUnit.Pcm), sound.GetLength(TimeUnit.Ms)));
            sound.GetFormat(out var type, out var format, out var channels, out var bits);
            Assert.Equal((SoundType.Wav, SoundFormat.Pcm16, 1, 16), (type, format, channels, bits));
            sound.GetDefaults(out var frequency, out _);
            Assert.Equal(8000f, frequency);

            Assert.Equal(Result.Ok, system.TryPlaySound(sound, music, true, out var channel));
            Assert.True(channel.GetPaused());
            var eq = system.CreateDspByType(DspType.MultibandEq);
            var numDsps = channel.GetNumDsps();
            channel.AddDsp(numDsps, eq);
            Assert.Equal(numDsps + 1, channel.GetNumDsps());
            channel.SetPaused(false);
            system.Update();
            Assert.True(channel.IsPlaying());
            Assert.False(channel.GetPaused());

            // 8000 samples at 8000 Hz last one second (long enough to be playing still when the test
            // runs on a loaded machine); past them the channel is gone.
            Thread.Sleep(1500);
            system.Update();
            Assert.Equal(Result.ErrInvalidHandle, channel.TryIsPlaying(out Bool32 playing));
            Assert.False(playing);

            var missing = Assert.Throws<FmodResultException>(() =>
                system.CreateSound((RefString8)"/nonexistent/sound.wav"u8, Mode.Default, new CreateSoundExInfo { CbSize = 224 }));
            Assert.Equal(nameof(Result.ErrFileNotFound), missing.Message);
        }
        finally
        {
            system.TryRelease();
            File.Delete(path);
        }
    }

    /// <summary>
    /// Reading the advanced settings back passes the struct in with its size field set, which the
    /// native side requires.
    /// </summary>
    [Fact]
    public void AdvancedSettingsCanBeReadBack()
    {
        var system = Ellatix.FmodApi.Fmod.SystemCreate((uint)Ellatix.FmodApi.Fmod.VERSION);
        try
        {
            Assert.Equal(sizeof(int), system.GetAdvancedSettings().CbSize);
        }
        finally
        {
            system.TryRelease();
        }
    }

    /// <summary>
    /// A mono 16-bit PCM WAV file of silence.
    /// </summary>
    private static void WriteWav(string path, int rate, int frames)
    {
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8);
        writer.Write(36 + frames * 2);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(rate);
        writer.Write(rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(frames * 2);
        writer.Write(new byte[frames * 2]);
    }
}
