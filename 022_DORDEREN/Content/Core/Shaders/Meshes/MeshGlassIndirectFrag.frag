#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Lighting.glsl"

// Part glass: a pale blue, mostly see-through surface lit by a fixed light.
layout(location = 0) in vec3 inNormal;
layout(location = 1) in vec2 inUv;
layout(location = 0) out vec4 outColor;

void main()
{
    outColor = vec4(FlatLit(vec3(0.6, 0.7, 0.8), inNormal), 0.3);
}
