#version 460

// Sets the flag when any texel of the pre-pass depth (set 0, binding 0) holds depth other than
// the cleared far value, 0 under reverse-z.
layout(local_size_x = 8, local_size_y = 8) in;
layout(set = 0, binding = 0) uniform sampler2D depthTexture;
layout(set = 0, binding = 1) buffer Flag { uint hasDepth; };

void main()
{
    ivec2 pixel = ivec2(gl_GlobalInvocationID.xy);
    if (any(greaterThanEqual(pixel, textureSize(depthTexture, 0)))) return;
    if (texelFetch(depthTexture, pixel, 0).r != 0.0) atomicOr(hasDepth, 1u);
}
