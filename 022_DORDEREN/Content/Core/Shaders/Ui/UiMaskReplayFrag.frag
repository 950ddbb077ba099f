#version 460

// Coverage of a replayed ImGui triangle: the vertex alpha times the texture's alpha, in red.
layout(set = 0, binding = 0) uniform sampler2D uiTexture;

layout(location = 0) in vec2 inUv;
layout(location = 1) in vec4 inColor;

layout(location = 0) out vec4 outCoverage;

void main()
{
    outCoverage = vec4(inColor.a * texture(uiTexture, inUv).a, 0.0, 0.0, 0.0);
}
