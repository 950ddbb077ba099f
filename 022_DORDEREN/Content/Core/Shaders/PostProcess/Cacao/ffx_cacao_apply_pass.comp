#version 460

// Ambient occlusion, last pass: the blurred layers interleaved again into the full-size output
// the lit passes sample (1 = full light).
layout(local_size_x = 8, local_size_y = 8) in;
layout(set = 0, binding = 0) uniform texture2DArray pong;
layout(set = 0, binding = 1000) uniform sampler pointClamp;
layout(set = 0, binding = 2000, r8) uniform writeonly image2D occlusion;

void main()
{
    ivec2 pixel = ivec2(gl_GlobalInvocationID.xy);
    if (any(greaterThanEqual(pixel, imageSize(occlusion))))
        return;
    ivec2 halfSize = textureSize(sampler2DArray(pong, pointClamp), 0).xy;
    int layer = (pixel.x % 2) + 2 * (pixel.y % 2);
    float light = texelFetch(sampler2DArray(pong, pointClamp), ivec3(min(pixel / 2, halfSize - 1), layer), 0).r;
    imageStore(occlusion, pixel, vec4(light));
}
