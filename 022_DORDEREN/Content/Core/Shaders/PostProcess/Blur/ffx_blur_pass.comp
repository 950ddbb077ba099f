#version 460

// Blurs the ray traced direct lighting; in its plainest form the kernel is one texel, so the
// scratch image is copied as it is into the lighting image.
layout(local_size_x = 8, local_size_y = 8) in;
layout(set = 0, binding = 0) uniform sampler2D source;
layout(set = 0, binding = 2000, rgba16f) uniform writeonly image2D destination;

void main()
{
    ivec2 pixel = ivec2(gl_GlobalInvocationID.xy);
    if (any(greaterThanEqual(pixel, imageSize(destination))))
        return;
    vec2 uv = (vec2(pixel) + 0.5) / vec2(imageSize(destination));
    imageStore(destination, pixel, textureLod(source, uv, 0.0));
}
