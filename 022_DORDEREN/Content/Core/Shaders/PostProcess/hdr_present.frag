#version 460

// Presents the HDR scene with the UI over it to an HDR swapchain: scRGB (1.0 = 80 nits) or HDR10
// (Rec. 2020 primaries left as they are, SMPTE ST 2084 encoding).
layout(set = 0, binding = 0) uniform sampler2D scene;
layout(set = 0, binding = 1) uniform sampler2D ui;
layout(push_constant) uniform Present { float PaperWhiteNits; uint Format; } present;

layout(location = 0) in vec2 inUv;
layout(location = 0) out vec4 outColor;

vec3 EncodePq(vec3 nits)
{
    vec3 y = pow(clamp(nits / 10000.0, 0.0, 1.0), vec3(0.1593017578125));
    return pow((0.8359375 + 18.8515625 * y) / (1.0 + 18.6875 * y), vec3(78.84375));
}

void main()
{
    vec4 uiColor = texture(ui, inUv);
    vec3 color = mix(texture(scene, inUv).rgb, uiColor.rgb, uiColor.a) * present.PaperWhiteNits;
    outColor = vec4(present.Format == 1u ? EncodePq(color) : color / 80.0, 1.0);
}
