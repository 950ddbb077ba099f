#version 460
#extension GL_GOOGLE_include_directive : require
#include "Ocean.glsl"

// The split triangle's points back on the sphere, then on the surface as OceanVert puts them. A
// point between corners on a sphere of radius r lies below it by r (1 - |sum of w u|), the corners'
// directions u weighted: 1 - |sum of w u|^2 is the sum over corner pairs of w w |u - u|^2, which
// the corners' differences give without the body's centre (far off, so coarse in floats).
layout(triangles, equal_spacing, ccw) in;
layout(location = 0) in vec4 inPosition[];
layout(location = 0) out vec3 outPosition;
layout(location = 1) out float outHeight;

void main()
{
    vec3 weights = gl_TessCoord;
    vec3 corners[3] = vec3[3](OnSphere(inPosition[0]), OnSphere(inPosition[1]), OnSphere(inPosition[2]));
    vec3 chord = weights.x * corners[0] + weights.y * corners[1] + weights.z * corners[2];
    float radius = Ocean.OceanRadius - Ocean.OceanLevel;
    vec3 d01 = corners[0] - corners[1], d12 = corners[1] - corners[2], d20 = corners[2] - corners[0];
    float spread = (weights.x * weights.y * dot(d01, d01) + weights.y * weights.z * dot(d12, d12) + weights.z * weights.x * dot(d20, d20)) / (radius * radius);
    float below = radius * spread / (1.0 + sqrt(max(1.0 - spread, 0.0)));
    vec3 onSphere = chord + normalize(chord - PlanetCentre()) * below;
    vec4 surface = OceanSurface(onSphere);
    outPosition = surface.xyz;
    outHeight = surface.w;
    gl_Position = Global.ViewProjection * vec4(surface.xyz, 1.0);
}
