/*
 * Bloom parameters packed byte-aligned into a fixed 64-byte block; the eight 4-byte fields fill
 * the first 32 bytes.
 */
using System.Runtime.InteropServices;

namespace DORDEREN;

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 64)]
public struct KawaseBloomRendererData()
{
    public float BlurSizeX;
    public float BlurSizeY;
    public float BlurScalar;
    public float BlurOriginalScalar;
    public float BlurThreshold;
    public int BlurView;
    public int ScreenHeight;
    public float BlurMixLerp;
}
