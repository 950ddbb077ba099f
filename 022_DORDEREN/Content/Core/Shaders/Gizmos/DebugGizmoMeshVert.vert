#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"

// Sphere gizmos: a unit sphere mesh placed and scaled per instance (GizmosRenderer.GenericGizmo).
struct Sphere { vec3 PositionEgo; float Radius; vec4 Color; };
layout(set = 1, binding = 0) readonly buffer Spheres { Sphere spheres[]; };

layout(location = 0) in vec3 inPosition;
layout(location = 1) in vec3 inTexture0;
layout(location = 0) out vec4 outColor;

void main()
{
    Sphere sphere = spheres[gl_InstanceIndex];
    gl_Position = Global.ViewProjection * vec4(sphere.PositionEgo + inPosition * sphere.Radius, 1.0);
    outColor = sphere.Color;
}
