#version 460
#extension GL_GOOGLE_include_directive : require
#include "PlanetPush.glsl"

// Terrain vertices as the mesh generation writes them: position, normal and colour, one vec4
// stream each.
layout(location = 0) in vec4 inPosition;
layout(location = 1) in vec4 inNormal;
layout(location = 2) in vec4 inColor;
layout(location = 0) out vec3 outNormal;
layout(location = 1) out vec4 outColor;

void main()
{
    gl_Position = Planet.MeshMatrix * vec4(inPosition.xyz, 1.0);
    outNormal = inNormal.xyz;
    outColor = inColor;
}
