#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"
#include "ParticleRenderData.glsl"

layout(location = 0) in vec3 inPosition;
layout(location = 0) out vec4 outColor;

void main()
{
    ParticleRenderData particle = particles[gl_InstanceIndex];
    gl_Position = Global.ViewProjection * particle.Model * vec4(inPosition, 1.0);
    outColor = particle.Color;
}
