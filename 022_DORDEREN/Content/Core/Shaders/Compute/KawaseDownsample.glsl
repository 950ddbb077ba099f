// A Kawase (dual filter) downsample pass of KawaseBloomRenderer: each texel of the smaller image
// (binding 0) averages four bilinear taps of the larger one (binding 1) on its diagonals, a larger
// texel out. With THRESHOLD (the chain's first pass of the
// thresholded bloom) each tap keeps only its light above BlurThreshold, by luminance.
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
layout(set = 1, binding = 0, rgba16f) uniform writeonly image2D Smaller;
layout(set = 1, binding = 1) uniform sampler2D Larger;
#ifdef THRESHOLD
#include "KawaseData.glsl"
#endif

vec3 Tap(vec2 uv)
{
    vec3 color = texture(Larger, uv).rgb;
#ifdef THRESHOLD
    float luminance = dot(color, vec3(0.2126, 0.7152, 0.0722));
    color *= max(luminance - Kawase.BlurThreshold, 0.0) / max(luminance, 1e-4);
#endif
    return color;
}

void main()
{
    ivec2 texel = ivec2(gl_GlobalInvocationID.xy);
    ivec2 size = imageSize(Smaller);
    if (any(greaterThanEqual(texel, size)))
        return;
    vec2 uv = (vec2(texel) + 0.5) / vec2(size);
    vec2 offset = 1.0 / vec2(textureSize(Larger, 0));
    vec3 sum = Tap(uv - offset) + Tap(uv + offset) + Tap(uv + vec2(offset.x, -offset.y)) + Tap(uv + vec2(-offset.x, offset.y));
    imageStore(Smaller, texel, vec4(sum * 0.25, 1.0));
}
