#version 460

// A button's light: its packed colour, brighter towards the middle.
layout(location = 0) in vec2 inUv;
layout(location = 1) flat in uvec4 inData0;
layout(location = 2) flat in uvec4 inData1;
layout(location = 0) out vec4 outColor;

void main()
{
    vec4 color = unpackUnorm4x8(inData0.x);
    float glow = 1.0 - length(fract(inUv) - 0.5);
    outColor = vec4(color.rgb * (0.6 + 0.4 * glow), color.a);
}
