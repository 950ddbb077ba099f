#version 460
#extension GL_GOOGLE_include_directive : require
#define BINDLESS_SET 2
#include "../Common/Bindless.glsl"
#include "../Common/Lighting.glsl"
#include "DistantSphere.glsl"

layout(location = 0) in vec3 inNormal;
layout(location = 1) in vec2 inUv;
layout(location = 0) out vec4 outColor;

void main()
{
    vec3 albedo = SampleBindless(Sphere.DiffuseTextureId, inUv).rgb;
    outColor = vec4(FlatLit(albedo, inNormal), 1.0);
}
