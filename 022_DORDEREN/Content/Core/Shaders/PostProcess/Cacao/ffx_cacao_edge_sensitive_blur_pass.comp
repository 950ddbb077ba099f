#version 460

// Ambient occlusion, fourth pass: ping's light averaged over each texel's 3x3 neighbours in its
// layer, into pong. A group covers a tile of (64 - 2 * passes) x (48 - 2 * passes) texels, as the
// renderer dispatches it.
#ifndef CACAO_BLUR_PASS_COUNT
#define CACAO_BLUR_PASS_COUNT 4
#endif
layout(local_size_x = 16, local_size_y = 16) in;
layout(set = 0, binding = 0) uniform texture2DArray ping;
layout(set = 0, binding = 1000) uniform sampler pointClamp;
layout(set = 0, binding = 2000, rg8) uniform writeonly image2DArray pong;

const ivec2 TILE = ivec2(64 - 2 * CACAO_BLUR_PASS_COUNT, 48 - 2 * CACAO_BLUR_PASS_COUNT);

void main()
{
    int layer = int(gl_WorkGroupID.z);
    ivec2 size = textureSize(sampler2DArray(ping, pointClamp), 0).xy;
    ivec2 origin = ivec2(gl_WorkGroupID.xy) * TILE;
    for (int y = int(gl_LocalInvocationID.y); y < TILE.y; y += 16)
        for (int x = int(gl_LocalInvocationID.x); x < TILE.x; x += 16)
        {
            ivec2 texel = origin + ivec2(x, y);
            if (any(greaterThanEqual(texel, size)))
                continue;
            float light = 0.0;
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    light += texelFetch(sampler2DArray(ping, pointClamp), ivec3(clamp(texel + ivec2(dx, dy), ivec2(0), size - 1), layer), 0).r;
            imageStore(pong, ivec3(texel, layer), vec4(light / 9.0, 0.0, 0.0, 0.0));
        }
}
