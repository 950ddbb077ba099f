/*
 * Turns a loop's start and end sync points into PCM sample positions for a sound, where each point
 * may be given in PCM samples, milliseconds or PCM bytes. A missing start means sample 0 and a
 * missing end means the sound's full PCM length. LoopData builds it when applying loop points, and
 * TryGetPositionInBounds can then pick a random position inside the loop.
 */
using Ellatix.FmodApi;

namespace DORDEREN;

public readonly struct LoopBounds
{
    public readonly uint LoopStartPcm;
    public readonly uint LoopEndPcm;
    
    public LoopBounds(LoopData loopData, Sound sound)
    {
        uint start = 0u;
        var startUnit = Ellatix.FmodApi.TimeUnit.Pcm;
        if (loopData.LoopStart is not null)
        {
            start = loopData.LoopStart.Value;
            startUnit =  loopData.LoopStart.Unit;
        }

        uint end;
        Ellatix.FmodApi.TimeUnit endUnit;
        if (loopData.LoopEnd is not null)
        {
            end = loopData.LoopEnd.Value;
            endUnit =  loopData.LoopEnd.Unit;
        }
        else
        {
            end = Fmod.GetLength(sound, Ellatix.FmodApi.TimeUnit.Pcm);
            endUnit =  Ellatix.FmodApi.TimeUnit.Pcm;
        }

        if (!TryGetPcm(sound, start, startUnit, out LoopStartPcm)) LoopStartPcm = 0;
        // TryGetPcm fails only in the PCM bytes case when bytes per frame come out as zero; a
        // failed start then falls back to 0 and a failed end to the full length.
        if (!TryGetPcm(sound, end, endUnit, out LoopEndPcm)) LoopEndPcm = Fmod.GetLength(sound, Ellatix.FmodApi.TimeUnit.Pcm);
    }

    public bool IsValid => LoopEndPcm > LoopStartPcm;
    
    const double MS_PER_SECOND = 1000.0;
    const int BITS_PER_BYTE = 8;

    static bool TryGetPcm(Sound sound, uint value, Ellatix.FmodApi.TimeUnit unit, out uint pcm)
    {
        switch (unit)
        {
            case Ellatix.FmodApi.TimeUnit.Pcm:
                pcm = value;
                return true;

            case Ellatix.FmodApi.TimeUnit.Ms:
                Fmod.GetDefaults(sound, out var frequency, out _);
                // Example: 500 ms at 48000 Hz gives 500 * 48000 / 1000 = 24000 samples.
                pcm = (uint)(value * frequency / MS_PER_SECOND);
                return true;

            case Ellatix.FmodApi.TimeUnit.PcmBytes:
                Fmod.GetFormat(
                    sound,
                    out _,
                    out _,
                    out var channelCount,
                    out var bitsPerSample);

                // bytes per frame = channels * (bits / 8)
                var bytesPerSample = channelCount * (bitsPerSample / BITS_PER_BYTE);
                if (bytesPerSample <= 0)
                {
                    pcm = 0;
                    return false;
                }

                // Example: 4000 bytes of 16-bit stereo is 4000 / (2 * 2) = 1000 frames.
                pcm = (uint)(value / bytesPerSample);
                return true;

            default:
                throw new NotImplementedException();
        }
    }

    public bool TryGetPositionInBounds(out uint position, out Ellatix.FmodApi.TimeUnit unit)
    {
        position = 0;
        unit = Ellatix.FmodApi.TimeUnit.Pcm;
        if (!IsValid) return false;

        // NextInt64 excludes its upper bound, so the position runs from LoopStartPcm up to
        // LoopEndPcm - 1.
        position = (uint) Random.Shared.NextInt64(LoopStartPcm, LoopEndPcm);
        return true;
    }
}
