#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"
#include "GridPlane.glsl"

// A square of two triangles spanning the plane's outer radius around its foot.
layout(location = 0) out vec2 outPlaneUv;

void main()
{
    const vec2 corners[6] = vec2[](vec2(-1, -1), vec2(1, -1), vec2(1, 1), vec2(-1, -1), vec2(1, 1), vec2(-1, 1));
    vec2 corner = corners[gl_VertexIndex % 6];
    float radius = Plane.PlaneUOuterRadius.w;
    vec3 position = Plane.FootEgoInnerRadius.xyz
        + (Plane.PlaneUOuterRadius.xyz * corner.x + Plane.PlaneVCoarsestMod.xyz * corner.y) * radius;
    outPlaneUv = corner * radius + Plane.UvOrigin.xy;
    gl_Position = Global.ViewProjection * vec4(position, 1.0);
}
