#version 460
#extension GL_GOOGLE_include_directive : require
#include "Ocean.glsl"

// The ocean mesh's vertices (one vec4 position each) on the surface, projected.
layout(location = 0) in vec4 inPosition;
layout(location = 0) out vec3 outPosition;
layout(location = 1) out float outHeight;

void main()
{
    vec4 surface = OceanSurface(OnSphere(inPosition));
    outPosition = surface.xyz;
    outHeight = surface.w;
    gl_Position = Global.ViewProjection * vec4(surface.xyz, 1.0);
}
