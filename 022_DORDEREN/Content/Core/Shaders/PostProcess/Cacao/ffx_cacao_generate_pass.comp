#version 460

// Ambient occlusion, third pass: for each texel of each deinterleaved layer, how much of the
// hemisphere over its surface nearby geometry (within the effect radius, in the same layer) hides:
// eight samples on a ring turned per pixel, each counting by how far above the surface plane it
// stands, fading with distance. Written as light (1 = nothing hidden) into ping's red; it fades to
// 1 between FadeOutFrom and FadeOutTo.
layout(local_size_x = 8, local_size_y = 8) in;
layout(set = 0, binding = 0) uniform texture2DArray depths;
layout(set = 0, binding = 1) uniform texture2DArray normals;
layout(set = 0, binding = 1000) uniform sampler pointClamp;
layout(set = 0, binding = 2000, rg8) uniform writeonly image2DArray ping;
// CacaoConstants, std140, as far as this pass reads it.
layout(set = 0, binding = 3000) uniform Constants
{
    vec2 DepthUnpackConsts;
    vec2 CameraTanHalfFov;
    vec2 NdcToViewMul;
    vec2 NdcToViewAdd;
    vec2 DepthBufUvToViewMul;
    vec2 DepthBufUvToViewAdd;
    float EffectRadius;
    float EffectShadowStrength;
    float EffectShadowPow;
    float EffectShadowClamp;
    float EffectFadeOutMul;
    float EffectFadeOutAdd;
    float EffectHorizonAngleThreshold;
    float EffectSamplingRadiusNearLimitRec;
    float DepthPrecisionOffsetMod;
    float NegRecEffectRadius;
    float LoadCounterAvgDiv;
    float AdaptiveSampleCountLimit;
    float InvSharpness;
    int BlurNumPasses;
    float BilateralSigmaSquared;
    float BilateralSimilarityDistanceSigma;
    vec4 PatternRotScaleMatrices[20];
    float NormalsUnpackMul;
    float NormalsUnpackAdd;
    float DetailAOStrength;
    float Dummy0;
    vec2 SSAOBufDim;
    vec2 SSAOBufInvDim;
    vec2 DepthBufDim;
    vec2 DepthBufInvDim;
} cacao;

const int SAMPLES = 8;

// The view-space position of a texel of a layer.
vec3 ViewPosition(ivec2 texel, int layer)
{
    float depth = texelFetch(sampler2DArray(depths, pointClamp), ivec3(texel, layer), 0).r;
    vec2 uv = (vec2(texel * 2 + ivec2(layer % 2, layer / 2)) + 0.5) * cacao.DepthBufInvDim;
    return vec3((uv * cacao.DepthBufUvToViewMul + cacao.DepthBufUvToViewAdd) * depth, depth);
}

void main()
{
    ivec2 texel = ivec2(gl_GlobalInvocationID.xy);
    int layer = int(gl_GlobalInvocationID.z);
    ivec2 size = ivec2(cacao.SSAOBufDim);
    if (any(greaterThanEqual(texel, size)))
        return;
    vec3 normal = texelFetch(sampler2DArray(normals, pointClamp), ivec3(texel, layer), 0).xyz;
    vec3 position = ViewPosition(texel, layer);
    float fade = clamp(position.z * cacao.EffectFadeOutMul + cacao.EffectFadeOutAdd, 0.0, 1.0);
    if (dot(normal, normal) < 0.25 || fade <= 0.0)
    {
        imageStore(ping, ivec3(texel, layer), vec4(1.0, 0.0, 0.0, 0.0));
        return;
    }
    normal = normalize(normal);

    // The radius on the screen, in half-size texels.
    float radius = cacao.EffectRadius;
    float screenRadius = clamp(radius / (2.0 * cacao.CameraTanHalfFov.y * position.z) * cacao.SSAOBufDim.y, 2.0, 48.0);
    float turn = fract(sin(dot(vec2(texel) + float(layer), vec2(12.9898, 78.233))) * 43758.5453) * 6.2831853;
    float hidden = 0.0;
    for (int i = 0; i < SAMPLES; i++)
    {
        float angle = turn + float(i) * 6.2831853 / float(SAMPLES);
        float reach = screenRadius * (0.25 + 0.75 * float(i % 4 + 1) / 4.0);
        ivec2 at = clamp(texel + ivec2(round(vec2(cos(angle), sin(angle)) * reach)), ivec2(0), size - 1);
        vec3 toSample = ViewPosition(at, layer) - position;
        float distance = length(toSample);
        if (distance < 1e-4)
            continue;
        float above = max(dot(normal, toSample / distance) - cacao.EffectHorizonAngleThreshold, 0.0);
        float falloff = clamp(1.0 - distance * distance / (radius * radius), 0.0, 1.0);
        hidden += above * falloff;
    }
    float occlusion = min(hidden / float(SAMPLES) * cacao.EffectShadowStrength * 0.5, cacao.EffectShadowClamp) * fade;
    float light = pow(clamp(1.0 - occlusion, 0.0, 1.0), cacao.EffectShadowPow);
    imageStore(ping, ivec3(texel, layer), vec4(light, 0.0, 0.0, 0.0));
}
