#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"
#define ATMOSPHERE_SET 2
#include "Atmosphere.glsl"

// The sky LUT of the camera (Atmosphere.glsl's mapping): each texel's direction marched through
// the air in 30 steps.
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
layout(set = 1, binding = 0, rgba16f) uniform writeonly image2D SkyColorRgbTransmittanceR;
layout(set = 1, binding = 1, rg16f) uniform writeonly image2D SkyTransmittanceGb;
layout(set = 1, binding = 2) uniform sampler2DArray TransmittanceLut;

void main()
{
    ivec2 texel = ivec2(gl_GlobalInvocationID.xy);
    ivec2 size = imageSize(SkyColorRgbTransmittanceR);
    if (any(greaterThanEqual(texel, size)))
        return;
    vec3 direction = SkyDirection((vec2(texel) + 0.5) / vec2(size));
    vec3 origin = -PlanetPosition();
    vec3 light = vec3(0.0);
    vec3 transmittance = vec3(1.0);
    float near, far;
    if (AirSpan(origin, direction, near, far))
        MarchSky(origin, direction, near, far, 30, TransmittanceLut, light, transmittance);
    imageStore(SkyColorRgbTransmittanceR, texel, vec4(light, transmittance.r));
    imageStore(SkyTransmittanceGb, texel, vec4(transmittance.gb, 0.0, 0.0));
}
