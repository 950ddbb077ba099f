#version 460

// Ambient occlusion, in its plainest form (AmbientOcclusionRenderer's five passes, each file on
// its own: the compiler takes no includes here). First pass: the pre-pass depth, deinterleaved
// into four half-size layers (layer p holds the pixels at (p % 2, p / 2) of each 2x2 block) as
// view depth in metres, into mip 0 (the generation reads only it).
layout(local_size_x = 8, local_size_y = 8) in;
layout(set = 0, binding = 0) uniform texture2D sourceDepth;
layout(set = 0, binding = 1000) uniform sampler pointClamp;
layout(set = 0, binding = 2000, r16f) uniform writeonly image2DArray depthMips[4];
// CacaoConstants, as far as this pass reads it: view depth is x / (y - depth).
layout(set = 0, binding = 3000) uniform Constants { vec2 DepthUnpackConsts; } cacao;

void main()
{
    ivec2 texel = ivec2(gl_GlobalInvocationID.xy);
    ivec2 size = textureSize(sampler2D(sourceDepth, pointClamp), 0);
    if (any(greaterThanEqual(texel * 2, size)))
        return;
    for (int layer = 0; layer < 4; layer++)
    {
        ivec2 pixel = min(texel * 2 + ivec2(layer % 2, layer / 2), size - 1);
        float depth = texelFetch(sampler2D(sourceDepth, pointClamp), pixel, 0).r;
        float viewDepth = cacao.DepthUnpackConsts.x / (cacao.DepthUnpackConsts.y - depth);
        imageStore(depthMips[0], ivec3(texel, layer), vec4(min(viewDepth, 65000.0)));
    }
}
