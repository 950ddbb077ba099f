#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"
#include "../Common/ViewRay.glsl"
#include "RadiationBelt.glsl"

layout(location = 0) out vec4 outColor;

// The belt's bounding sphere as a faint glow, thicker where the view crosses more of it; the
// colour is premultiplied.
void main()
{
    float radius = Volume.CenterEgoBoundRadius.w;
    float chord = ChordLength(ViewRayDirection(gl_FragCoord.xy), Volume.CenterEgoBoundRadius.xyz, radius);
    float alpha = 0.25 * chord / max(2.0 * radius, 1e-6);
    outColor = vec4(vec3(0.4, 0.7, 1.0) * alpha, alpha);
}
