namespace Ellatix.FmodApi;

/// <summary>
/// Reverb environment: times in ms, frequencies in Hz, gains and levels in dB, ratios and mixes
/// in percent.
/// </summary>
public struct ReverbProperties
{
    public float DecayTime;
    public float EarlyDelay;
    public float LateDelay;
    public float HfReference;
    public float HfDecayRatio;
    public float Diffusion;
    public float Density;
    public float LowShelfFrequency;
    public float LowShelfGain;
    public float HighCut;
    public float EarlyLateMix;
    public float WetLevel;
}
