#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Lighting.glsl"

layout(location = 0) in vec3 inNormal;
layout(location = 1) in vec4 inColor;
layout(location = 2) in vec2 inUv;
layout(location = 0) out vec4 outColor;

void main()
{
    outColor = vec4(FlatLit(inColor.rgb, inNormal), inColor.a);
}
