#version 460
#extension GL_GOOGLE_include_directive : require
#include "GridPlane.glsl"

layout(location = 0) in vec2 inPlaneUv;
layout(location = 0) out vec4 outColor;

// Lines one cell apart, a cell being the plane's coarsest spacing; the colour is premultiplied.
void main()
{
    float spacing = max(Plane.PlaneVCoarsestMod.w, 1.0);
    vec2 cell = abs(fract(inPlaneUv / spacing - 0.5) - 0.5) / fwidth(inPlaneUv / spacing);
    float line = 1.0 - min(min(cell.x, cell.y), 1.0);
    float alpha = Plane.Color.a * line;
    outColor = vec4(Plane.Color.rgb * alpha, alpha);
}
