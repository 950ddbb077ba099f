/*
 * FFT pass constants: the int fields inverseFFT and verticalFFTPass, wind parameters, a
 * precision-split time float4, depth, gravity and a start and end mip level. Two private floats
 * pad the fields toward Size = 64.
 */
using System.Runtime.InteropServices;
using Ellatix.Numerics;

namespace DORDEREN.Rendering.Water.Rendering.ShaderStructs;

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 64)]
public struct FFTData
{
    public int inverseFFT;
    public int verticalFFTPass;
    public float windSpeed;
    public float windDirection;

    public float4 precisionSplitTime;

    public float windDirectionality;
    public float windFetch;
    public float depth;
    public float gravity;
    public int startMipLevel;

    public int endMipLevel;
    private float padding0;
    private float padding1;
}
