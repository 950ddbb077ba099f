#version 460
#extension GL_GOOGLE_include_directive : require
#include "PlanetPush.glsl"

// Terrain depth into the sun's terrain shadow map; the push constant's mesh matrix is the light's.
layout(location = 0) in vec4 inPosition;

void main()
{
    gl_Position = Planet.MeshMatrix * vec4(inPosition.xyz, 1.0);
}
