#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"
#include "../Common/ViewRay.glsl"

// The galaxy band: a soft glow around the galactic plane, added over the sky.
layout(constant_id = 0) const int Quality = 1;

layout(location = 0) in vec2 inUv;
layout(location = 0) out vec4 outColor;

void main()
{
    const vec3 galacticNorth = normalize(vec3(-0.87, -0.20, 0.46));
    float height = dot(ViewRayDirection(gl_FragCoord.xy), galacticNorth);
    float band = exp(-height * height * 40.0) * 0.04;
    outColor = vec4(vec3(0.9, 0.85, 0.8) * band, 0.0);
}
