#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"
#define ATMOSPHERE_SET 2
#include "Atmosphere.glsl"

// The transmittance LUT of the planet's slot (Atmosphere.glsl's mapping): the extinction summed
// over 40 steps of the ray from the texel's radius and zenith cosine to the atmosphere's top.
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
layout(set = 1, binding = 0, rgba16f) uniform writeonly image2DArray Transmittance;

void main()
{
    ivec2 texel = ivec2(gl_GlobalInvocationID.xy);
    ivec2 size = imageSize(Transmittance).xy;
    if (any(greaterThanEqual(texel, size)))
        return;
    vec2 uv = (vec2(texel) + 0.5) / vec2(size);
    float mu = uv.x * 2.0 - 1.0;
    float radius = mix(Atmosphere.BottomRadius, Atmosphere.TopRadius, uv.y);
    vec3 origin = vec3(0.0, radius, 0.0);
    vec3 direction = vec3(sqrt(max(1.0 - mu * mu, 0.0)), mu, 0.0);

    vec3 transmittance = vec3(0.0);
    vec2 ground = RaySphere(origin, direction, Atmosphere.BottomRadius);
    if (ground.x > ground.y || ground.x < 0.0)
    {
        float pathLength = max(RaySphere(origin, direction, Atmosphere.TopRadius).y, 0.0);
        float step = pathLength / 40.0;
        vec3 depth = vec3(0.0);
        for (int i = 0; i < 40; i++)
            depth += Extinction(length(origin + direction * (float(i) + 0.5) * step) - Atmosphere.BottomRadius) * step;
        transmittance = exp(-depth);
    }
    imageStore(Transmittance, ivec3(texel, Atmosphere.AtmosphereLutLayer), vec4(transmittance, 1.0));
}
