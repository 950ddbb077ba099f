#version 460

// Digits and labels: the font atlas (set 1) at the instance's uv, in its packed colour.
layout(set = 1, binding = 0) uniform sampler2D fontAtlas;
layout(location = 0) in vec2 inUv;
layout(location = 1) flat in uvec4 inData0;
layout(location = 2) flat in uvec4 inData1;
layout(location = 0) out vec4 outColor;

void main()
{
    vec4 color = unpackUnorm4x8(inData0.x);
    outColor = vec4(color.rgb, color.a * texture(fontAtlas, inUv).r);
}
