#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/LightShadowFace.glsl"

// Depth of a mesh into a light's shadow face; the push constant places the mesh.
layout(push_constant) uniform Model { mat4 Matrix; } model;
layout(location = 0) in vec3 inPosition;

void main()
{
    gl_Position = Face.ViewProj * model.Matrix * vec4(inPosition, 1.0);
}
