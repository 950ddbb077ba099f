#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"
#include "../Common/ViewRay.glsl"
#define ATMOSPHERE_SET 2
#include "Atmosphere.glsl"

// The atmosphere over the resolved scene, in the planet's screen rectangle (its top-left pixel
// packed in PlanetPositionAndPackedScreenStartCoords.w): the scene is dimmed by what is left of
// its light through the air and the sunlight the air scatters towards the camera is added; the
// sky, the limb's glow and the haze over the ground. Along rays that run through the air to the
// ground or out of it the sky LUT holds both; where the scene's depth ends a ray in the air
// first (a vehicle), the ray is marched up to it.
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
layout(set = 1, binding = 0, rgba16f) uniform image2D Scene;
layout(set = 1, binding = 3) uniform sampler2D SceneDepth;
layout(set = 1, binding = 4) uniform sampler2DArray TransmittanceLut;
layout(set = 1, binding = 5) uniform sampler2D SkyColorRgbTransmittanceR;
layout(set = 1, binding = 6) uniform sampler2D SkyTransmittanceGb;

void main()
{
    uint start = floatBitsToUint(Atmosphere.PlanetPositionAndPackedScreenStartCoords.w);
    ivec2 pixel = ivec2(start & 0xFFFFu, start >> 16) + ivec2(gl_GlobalInvocationID.xy);
    if (any(greaterThanEqual(pixel, Global.ScreenSize)))
        return;

    vec3 direction = ViewRayDirection(vec2(pixel) + 0.5);
    vec3 origin = -PlanetPosition();
    float near, far;
    if (!AirSpan(origin, direction, near, far))
        return;

    vec3 light;
    vec3 transmittance;
    float depth = texelFetch(SceneDepth, pixel, 0).r;
    vec2 ndc = (vec2(pixel) + 0.5) / vec2(Global.ScreenSize) * 2.0 - 1.0;
    vec4 viewPoint = Global.InverseProjection * vec4(ndc, depth, 1.0);
    float sceneDistance = depth > 0.0 ? length(viewPoint.xyz / viewPoint.w) : far;
    if (sceneDistance < far * 0.999)
    {
        if (sceneDistance <= near)
            return;
        MarchSky(origin, direction, near, sceneDistance, 16, TransmittanceLut, light, transmittance);
    }
    else
    {
        vec2 uv = SkyUv(direction);
        vec4 sky = texture(SkyColorRgbTransmittanceR, uv);
        light = sky.rgb;
        transmittance = vec3(sky.a, texture(SkyTransmittanceGb, uv).rg);
    }

    vec4 scene = imageLoad(Scene, pixel);
    imageStore(Scene, pixel, vec4(scene.rgb * transmittance + light * SUN_ILLUMINANCE, scene.a));
}
