#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Lighting.glsl"

// Clutter as a plain greenish grey, lit by a fixed light.
layout(location = 0) in vec3 inNormal;
layout(location = 1) in vec2 inUv;
layout(location = 0) out vec4 outColor;

void main()
{
    outColor = vec4(FlatLit(vec3(0.45, 0.5, 0.4), inNormal), 1.0);
}
