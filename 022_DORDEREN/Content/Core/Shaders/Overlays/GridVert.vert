#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"
#include "GridPlane.glsl"

// GridPass' disc around the camera's foot on the plane: RING_COUNT rings, the first at the foot
// and the others from the inner to the outer radius in equal ratios, and SPOKE_COUNT spokes; two
// triangles per cell, so GridPass.VERTEX_COUNT = (RING_COUNT - 1) * SPOKE_COUNT * 6.
const int RING_COUNT = 128;
const int SPOKE_COUNT = 192;

layout(location = 0) out vec2 outPlaneOffset;
layout(location = 1) out vec3 outPositionEgo;

float RingRadius(int ring)
{
    if (ring == 0)
        return 0.0;
    float inner = Plane.FootEgoInnerRadius.w;
    return inner * pow(Plane.PlaneUOuterRadius.w / inner, float(ring - 1) / float(RING_COUNT - 2));
}

void main()
{
    const ivec2 corners[6] = ivec2[](ivec2(0, 0), ivec2(1, 0), ivec2(1, 1), ivec2(0, 0), ivec2(1, 1), ivec2(0, 1));
    int cell = gl_VertexIndex / 6;
    ivec2 corner = corners[gl_VertexIndex % 6];
    float angle = 6.28318530718 * float(cell % SPOKE_COUNT + corner.y) / float(SPOKE_COUNT);
    // The offset from the foot along the plane's U and V axes, in metres.
    outPlaneOffset = vec2(cos(angle), sin(angle)) * RingRadius(cell / SPOKE_COUNT + corner.x);
    outPositionEgo = Plane.FootEgoInnerRadius.xyz
        + Plane.PlaneUOuterRadius.xyz * outPlaneOffset.x + Plane.PlaneVCoarsestMod.xyz * outPlaneOffset.y;
    gl_Position = Global.ViewProjection * vec4(outPositionEgo, 1.0);
}
