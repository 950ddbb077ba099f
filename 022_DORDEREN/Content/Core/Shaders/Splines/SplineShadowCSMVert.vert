#version 460
#extension GL_GOOGLE_include_directive : require
#define CASCADE_SET 0
#include "../Common/Cascades.glsl"
#define TUBE_SET 1
#include "SplineTube.glsl"

// The tubes into one cascade of the sun's shadow map, the cascade given by the push constant.
layout(push_constant) uniform CascadeIndex { int Index; } cascade;

void main()
{
    vec3 normal;
    vec2 uv;
    vec3 position = TubeVertex(tubes[gl_InstanceIndex], gl_VertexIndex, normal, uv);
    gl_Position = Shadow.Cascades[cascade.Index].ViewProj * vec4(position, 1.0);
}
