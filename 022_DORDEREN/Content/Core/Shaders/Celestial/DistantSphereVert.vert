#version 460
#extension GL_GOOGLE_include_directive : require
#define GLOBAL_SET 1
#include "../Common/Global.glsl"
#include "DistantSphere.glsl"

layout(location = 0) in vec3 inPosition;
layout(location = 1) in vec3 inNormal;
layout(location = 2) in vec2 inUv;
layout(location = 0) out vec3 outNormal;
layout(location = 1) out vec2 outUv;

void main()
{
    gl_Position = Global.ViewProjection * Sphere.Model * vec4(inPosition, 1.0);
    outNormal = mat3(Sphere.Model) * inNormal;
    outUv = inUv;
}
