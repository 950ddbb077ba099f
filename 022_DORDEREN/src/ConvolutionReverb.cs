using System.Text;
using System.Xml.Serialization;
using Ellatix.FmodApi;

namespace DORDEREN;

/// <summary>
/// Reverb from a recorded impulse response: a 16-bit PCM sound file in the mod, at the
/// ImpulseResponse path. Wet and Dry are in dB.
/// </summary>
public class ConvolutionReverb : DspReference
{
    [XmlAttribute("ImpulseResponse")]
    public string ImpulseResponse = "";

    [XmlAttribute("Wet")]
    public float Wet = 0f;

    [XmlAttribute("Dry")]
    public float Dry = 0f;

    [XmlAttribute("Linked")]
    public bool Linked = true;

    public override void OnDataLoad(Mod mod)
    {
        FmodDsp = Fmod.CreateDspByType(GameAudio.System, DspType.ConvolutionReverb);
        base.OnDataLoad(mod);
        ModLibrary.Register(this);
    }

    public override SerializedId Populate()
    {
        if (!string.IsNullOrEmpty(ImpulseResponse)) SetImpulseResponse(Mod.GetPath(ImpulseResponse));
        Fmod.TrySetParameterFloat(FmodDsp, (int)DspConvolutionReverb.ParamWet, Wet);
        Fmod.TrySetParameterFloat(FmodDsp, (int)DspConvolutionReverb.ParamDry, Dry);
        Fmod.TrySetParameterBool(FmodDsp, (int)DspConvolutionReverb.ParamLinked, Linked);
        return this;
    }

    /// <summary>
    /// FMOD takes the response as 16-bit samples after a 16-bit channel count, and copies them, so
    /// the sound is released afterwards.
    /// </summary>
    private unsafe void SetImpulseResponse(string path)
    {
        var result = GameAudio.System.TryCreateSound((RefString8)Encoding.UTF8.GetBytes(path + "\0"), Mode._2d | Mode.CreateSample,
            new CreateSoundExInfo { CbSize = sizeof(CreateSoundExInfo) }, out var sound);
        if (result != Result.Ok)
        {
            Log.Error($"{result}. Failed to load the impulse response of {Id} from '{path}'");
            return;
        }

        sound.GetFormat(out _, out var format, out var channels, out _);
        if (format == SoundFormat.Pcm16)
        {
            sound.Lock(0, sound.GetLength(Ellatix.FmodApi.TimeUnit.PcmBytes), out var samples, out _, out var length, out _);
            var data = new short[1 + length / sizeof(short)];
            data[0] = (short)channels;
            new ReadOnlySpan<short>((void*)samples, data.Length - 1).CopyTo(data.AsSpan(1));
            sound.Unlock(samples, 0, length, 0);
            fixed (short* pointer = data)
                Fmod.TrySetParameterData(FmodDsp, (int)DspConvolutionReverb.ParamIr, (nint)pointer, (uint)(data.Length * sizeof(short)));
        }
        else
        {
            Log.Error($"The impulse response of {Id} is {format}, not 16-bit PCM");
        }

        sound.Release();
    }
}
