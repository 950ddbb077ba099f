#version 460
#extension GL_GOOGLE_include_directive : require
#include "Ocean.glsl"
#define ATMOSPHERE_SET 6
#include "../Compute/Atmosphere.glsl"

// The ocean's surface lit by the Sun: its colour (the static block's, packed red in the top byte)
// by Lambert's cosine, and the Sun's glint off the water by Fresnel's share (water's 2% head-on),
// both by the Sun's light left at the surface through the air (the transmittance LUT). The
// waves' slopes tilt the normal. More than a kilometre off, where the mesh's triangles cut under
// the sphere by more than a pixel shows (and are lifted to cover its outline), the pixel takes the
// sphere's own point along its ray and its depth, or none past the outline, so the body's sphere
// at sea level never shows through the water.
layout(set = 3, binding = 0) uniform sampler2DArray TransmittanceLut;

layout(location = 0) in vec3 inPosition;
layout(location = 1) in float inHeight;
layout(location = 0) out vec4 outColor;

const float GLINT_POWER = 120.0;
const float DEPTH_PULL = 2.0e-4;

vec3 SunTransmittance(float radius, float mu)
{
    if (Atmosphere.TopRadius <= Atmosphere.BottomRadius)
        return vec3(1.0);
    return texture(TransmittanceLut, vec3(TransmittanceUv(radius, mu), Atmosphere.AtmosphereLutLayer)).rgb;
}

void main()
{
    vec3 centre = PlanetCentre();
    vec3 direction = normalize(inPosition);
    vec3 position = inPosition;
    float radius = Ocean.OceanRadius + inHeight;
    if (dot(inPosition, inPosition) > 1.0e6)
    {
        // |fromCentre + s direction| = radius: the root nearer the camera, in the form that does
        // not cancel on the near side.
        vec3 fromCentre = inPosition - centre;
        float along = dot(fromCentre, direction);
        float distance = length(fromCentre);
        float offset = (distance - radius) * (distance + radius);
        float discriminant = along * along - offset;
        if (discriminant < 0.0)
            discard;
        float root = sqrt(discriminant);
        float s = along < 0.0 ? offset / (root - along) : -along - root;
        position = inPosition + direction * s;
    }
    // Pulled a five-thousandth of its distance nearer: the rasterizer's depth across the body's sphere
    // (whose corners lie on the same radius) is no finer than that far off.
    vec4 clip = Global.ViewProjection * vec4(position, 1.0);
    gl_FragDepth = clip.z / clip.w * (1.0 + DEPTH_PULL);

    vec3 up = normalize(position - centre);
    vec3 normal = up;
    float nearRange = 0.1 * Ocean.OceanRadius;
    float fade = 1.0 - clamp(length(position) / nearRange - 1.0, 0.0, 1.0);
    if (fade > 0.0)
    {
        vec2 planar = PlanarPosition(up);
        vec2 slope = vec2(0.0);
        for (int i = 0; i < CASCADE_COUNT; i++)
            slope += texture(Slopes[i], CascadeUv(planar, i)).xy;
        normal = normalize(up - fade * (Frame.FrameTangent.xyz * slope.x + Frame.FrameBitangent.xyz * slope.y));
    }

    vec3 sun = normalize(-Global.CameraPosition.xyz - position);
    vec3 toCamera = -direction;
    vec3 sunlight = SUN_ILLUMINANCE * SunTransmittance(length(position - centre), dot(up, sun));
    vec3 albedo = vec3((Ocean.Color >> 24) & 255u, (Ocean.Color >> 16) & 255u, (Ocean.Color >> 8) & 255u) / 255.0;
    float fresnel = 0.02 + 0.98 * pow(1.0 - clamp(dot(normal, toCamera), 0.0, 1.0), 5.0);
    float glint = pow(max(dot(normal, normalize(sun + toCamera)), 0.0), GLINT_POWER) * (GLINT_POWER + 8.0) / (8.0 * PI);
    vec3 color = sunlight * max(dot(normal, sun), 0.0) * (albedo * (1.0 - fresnel) / PI + fresnel * glint);
    outColor = vec4(color, 1.0);
}
