#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"
#include "ParticleRenderData.glsl"

// A quad facing the camera at the particle's position, sized by its transform's scale.
layout(location = 0) in vec3 inPosition;
layout(location = 0) out vec4 outColor;
layout(location = 1) out vec2 outCorner;

void main()
{
    ParticleRenderData particle = particles[gl_InstanceIndex];
    vec3 center = particle.Model[3].xyz;
    float size = length(particle.Model[0].xyz);
    vec3 right = vec3(Global.View[0][0], Global.View[1][0], Global.View[2][0]);
    vec3 up = vec3(Global.View[0][1], Global.View[1][1], Global.View[2][1]);
    vec3 position = center + (right * inPosition.x + up * inPosition.y) * size;
    gl_Position = Global.ViewProjection * vec4(position, 1.0);
    outColor = particle.Color;
    outCorner = inPosition.xy;
}
