#version 460

// Outlines the selected part in the hover highlight colour: in the offscreen colour (set 1, a
// half-float RGBA image), the pixels within OUTLINE pixels of the selection mask (set 0) take the
// colour and the mask's own pixels are tinted with it.
layout(local_size_x = 8, local_size_y = 8) in;
layout(set = 0, binding = 0, r8) uniform readonly image2D selectionMask;
layout(set = 1, binding = 0, rgba16f) uniform image2D sceneColor;
layout(push_constant) uniform Highlight { float R, G, B; } highlight;

const int OUTLINE = 2;
const float TINT = 0.3;

void main()
{
    ivec2 pixel = ivec2(gl_GlobalInvocationID.xy);
    ivec2 size = imageSize(sceneColor);
    if (any(greaterThanEqual(pixel, size)))
        return;
    float mask = imageLoad(selectionMask, pixel).r;
    float near = 0.0;
    for (int y = -OUTLINE; y <= OUTLINE; y++)
        for (int x = -OUTLINE; x <= OUTLINE; x++)
            near = max(near, imageLoad(selectionMask, clamp(pixel + ivec2(x, y), ivec2(0), size - 1)).r);
    float amount = mask > 0.0 ? TINT * mask : near;
    if (amount <= 0.0)
        return;
    vec4 color = imageLoad(sceneColor, pixel);
    imageStore(sceneColor, pixel, vec4(mix(color.rgb, vec3(highlight.R, highlight.G, highlight.B), amount), color.a));
}
