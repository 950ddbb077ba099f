#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/LightShadowFace.glsl"
#define TUBE_SET 1
#include "SplineTube.glsl"

// The tubes into a light's shadow face.
void main()
{
    vec3 normal;
    vec2 uv;
    vec3 position = TubeVertex(tubes[gl_InstanceIndex], gl_VertexIndex, normal, uv);
    gl_Position = Face.ViewProj * vec4(position, 1.0);
}
