#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"
#include "ParticleRenderData.glsl"

layout(location = 0) in vec3 inPosition;
layout(location = 1) in vec3 inNormal;
layout(location = 2) in vec2 inUv;
layout(location = 0) out vec4 outColor;
layout(location = 1) out vec3 outNormal;
layout(location = 2) out vec2 outUv;

void main()
{
    ParticleRenderData particle = particles[gl_InstanceIndex];
    gl_Position = Global.ViewProjection * particle.Model * vec4(inPosition, 1.0);
    outColor = particle.Color;
    outNormal = mat3(particle.Model) * inNormal;
    outUv = inUv;
}
