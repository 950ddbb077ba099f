#version 460

// Writes the ambient occlusion output: full light everywhere, nothing being occluded.
layout(local_size_x = 8, local_size_y = 8) in;
layout(set = 0, binding = 2000, r8) uniform writeonly image2D occlusion;

void main()
{
    ivec2 pixel = ivec2(gl_GlobalInvocationID.xy);
    if (any(greaterThanEqual(pixel, imageSize(occlusion))))
        return;
    imageStore(occlusion, pixel, vec4(1.0));
}
