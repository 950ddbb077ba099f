// The cascaded shadow map's cascades (CascadedShadowMap.CascadeUboData), bound with a dynamic
// offset at binding 0 of CASCADE_SET.
struct Cascade { mat4 ViewProj; float SplitNear; float SplitFar; float InvDepthRange; float TexelWorldSize; };
layout(set = CASCADE_SET, binding = 0) uniform CascadeUbo
{
    Cascade Cascades[6];
    int CascadeCount;
    int TextureHandle;
    int PointSamplerHandle;
    int LinearSamplerHandle;
    float InvTextureSize;
    float FadeFraction;
    float ConstBias;
    float SlopeBias;
    float NormalBias;
    float LightAngularRadiusRad;
    float MinPenumbraWorld;
    float MaxPenumbraWorld;
    float NormalBiasWorldCap;
} Shadow;
