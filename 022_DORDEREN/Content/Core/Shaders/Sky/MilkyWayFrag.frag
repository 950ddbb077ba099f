#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"
#include "../Common/ViewRay.glsl"

// The galaxy band, added over the sky where nothing nearer is drawn: a soft glow round the
// galactic plane, broken into clumps and lanes by Quality / 2 octaves of the noise image, plus the
// MilkyWay texture (an equirectangular map in galactic longitude and latitude).
layout(constant_id = 0) const int Quality = 1;
layout(set = 1, binding = 0) uniform sampler2D MilkyWayMap;
layout(set = 1, binding = 1) uniform sampler2D Noise;

layout(location = 0) in vec2 inUv;
layout(location = 0) out vec4 outColor;

void main()
{
    const vec3 galacticNorth = normalize(vec3(-0.87, -0.20, 0.46));
    const vec3 galacticCentre = normalize(cross(galacticNorth, vec3(0.0, 0.0, 1.0)));
    vec3 direction = ViewRayDirection(gl_FragCoord.xy);
    float height = dot(direction, galacticNorth);
    float longitude = atan(dot(direction, cross(galacticNorth, galacticCentre)), dot(direction, galacticCentre));
    vec2 uv = vec2(longitude / 6.28318531 + 0.5, 0.5 - asin(clamp(height, -1.0, 1.0)) / 3.14159265);

    float clumps = 0.0;
    float amplitude = 0.5;
    for (int octave = 0; octave < Quality / 2; octave++)
    {
        clumps += texture(Noise, uv * vec2(4.0, 2.0) * exp2(float(octave))).r * amplitude;
        amplitude *= 0.5;
    }
    float band = exp(-height * height * 40.0) * 0.04 * (0.4 + 1.2 * clumps);
    outColor = vec4(vec3(0.9, 0.85, 0.8) * band + texture(MilkyWayMap, uv).rgb, 0.0);
}
