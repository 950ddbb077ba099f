// KawaseBloomRenderer's per-frame data (KawaseBloomRendererData), a dynamic uniform block in set 2.
layout(set = 2, binding = 0) uniform KawaseData
{
    float BlurSizeX;
    float BlurSizeY;
    float BlurScalar;
    float BlurOriginalScalar;
    float BlurThreshold;
    int BlurView;
    int ScreenHeight;
    float BlurMixLerp;
} Kawase;
