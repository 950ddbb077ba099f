#version 460
#extension GL_GOOGLE_include_directive : require
#include "KawaseData.glsl"

// A Kawase (dual filter) upsample pass of KawaseBloomRenderer: each texel of the larger image
// (binding 0) averages four bilinear taps of the smaller one (binding 1) on its diagonals, a
// smaller texel out. Into the chain's images the blur replaces the level's own downsample by BlurMixLerp, the
// rest of it averaged with it; into the scene's colour (as tall as ScreenHeight) it is composed,
// the scene times BlurOriginalScalar plus the blur times BlurScalar.
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
layout(set = 1, binding = 0, rgba16f) uniform image2D Larger;
layout(set = 1, binding = 1) uniform sampler2D Smaller;

void main()
{
    ivec2 texel = ivec2(gl_GlobalInvocationID.xy);
    ivec2 size = imageSize(Larger);
    if (any(greaterThanEqual(texel, size)))
        return;
    vec2 uv = (vec2(texel) + 0.5) / vec2(size);
    vec2 offset = 1.0 / vec2(textureSize(Smaller, 0));
    vec3 blur = (texture(Smaller, uv + offset).rgb + texture(Smaller, uv - offset).rgb
        + texture(Smaller, uv + vec2(offset.x, -offset.y)).rgb + texture(Smaller, uv + vec2(-offset.x, offset.y)).rgb) * 0.25;

    vec4 current = imageLoad(Larger, texel);
    vec3 result = size.y == Kawase.ScreenHeight
        ? current.rgb * Kawase.BlurOriginalScalar + blur * Kawase.BlurScalar
        : mix((current.rgb + blur) * 0.5, blur, Kawase.BlurMixLerp);
    imageStore(Larger, texel, vec4(result, current.a));
}
