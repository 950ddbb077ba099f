#version 460

// Tints the offscreen colour (set 1, a half-float RGBA image) with the hover highlight colour
// wherever the selection mask (set 0) is set.
layout(local_size_x = 8, local_size_y = 8) in;
layout(set = 0, binding = 0, r8) uniform readonly image2D selectionMask;
layout(set = 1, binding = 0, rgba16f) uniform image2D sceneColor;
layout(push_constant) uniform Highlight { float R, G, B; } highlight;

void main()
{
    ivec2 pixel = ivec2(gl_GlobalInvocationID.xy);
    if (any(greaterThanEqual(pixel, imageSize(sceneColor))))
        return;
    float mask = imageLoad(selectionMask, pixel).r;
    if (mask <= 0.0)
        return;
    vec4 color = imageLoad(sceneColor, pixel);
    imageStore(sceneColor, pixel, vec4(mix(color.rgb, vec3(highlight.R, highlight.G, highlight.B), 0.5 * mask), color.a));
}
