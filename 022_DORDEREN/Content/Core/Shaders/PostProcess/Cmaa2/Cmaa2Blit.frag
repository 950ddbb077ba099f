#version 460

// Copies the anti-aliased LDR image to the final pass (Cmaa2BlitData: 1/width, 1/height, width,
// height).
layout(set = 0, binding = 0) uniform sampler2D source;
layout(push_constant) uniform Cmaa2Blit { vec4 RtMetrics; } blit;

layout(location = 0) in vec2 inUv;
layout(location = 0) out vec4 outColor;

void main()
{
    outColor = texture(source, inUv);
}
