#version 460

// The UI coverage mask's replay of ImGui's vertices: positions to clip space through the pushed
// scale and translate, with the texture coordinate and the vertex colour passed on.
layout(push_constant) uniform Replay
{
    vec2 Scale;
    vec2 Translate;
} replay;

layout(location = 0) in vec2 inPosition;
layout(location = 1) in vec2 inUv;
layout(location = 2) in vec4 inColor;

layout(location = 0) out vec2 outUv;
layout(location = 1) out vec4 outColor;

void main()
{
    outUv = inUv;
    outColor = inColor;
    gl_Position = vec4(inPosition * replay.Scale + replay.Translate, 0.0, 1.0);
}
