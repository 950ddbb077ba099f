#version 460
#extension GL_GOOGLE_include_directive : require
#include "../Common/Global.glsl"
#include "../Common/ViewRay.glsl"
#define ATMOSPHERE_SET 5
#include "Atmosphere.glsl"
#define BINDLESS_SET 4
#include "../Common/Bindless.glsl"

// A cloud layer as a shell halfway between its bottom and top radii, over the resolved scene and
// the atmosphere: where a pixel's ray meets the shell before the ground and the scene's depth,
// the layer's coverage (its 2D texture's alpha, or red when single-channel, round the planet in
// the layer's turning frame: longitude from +X, the pole +Z) covers the scene with the layer's
// colour, lit by the Sun's light left at the shell (the transmittance LUT) and by
// TwoDimensionalCloudLambertian's share of Lambert's cosine, then dimmed by the air between the
// shell and the camera.
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
layout(set = 1, binding = 0, rgba16f) uniform image2D Scene;
layout(set = 1, binding = 3) uniform sampler2D SceneDepth;
layout(set = 2, binding = 0) uniform StaticLayerData
{
    vec4 CloudTypes[8];
    float BottomRadius;
    float TopRadius;
    float InvDetailTextureScale;
    float RaymarchingStepSize;
    float RaymarchingStepSizeIncreaseFactor;
    float RaymarchingMaxStepSize;
    float LightRaymarchingDistance;
    int LightRaymarchingSamples;
    float TransitionStartAltitude;
    float TransitionEndAltitude;
    uint CloudColor;
    uint TwoDimensionalCloudColor;
    float VolumetricFlowMapDisplacement;
    float TwoDimensionalFlowMapDisplacement;
    int CloudTypesCount;
    float TwoDimensionalCloudLambertian;
    int TwoDimensionalColorMapAlphaOnly;
    float MinInvNoiseScale;
    float MaxInvNoiseScale;
    int VolumetricTextureSingleChannel;
    int TwoDimensionalColorSingleChannel;
    int CloudColorTextureId;
    int TwoDimensionalColorTextureId;
    int CloudShapeLutTextureId;
    int DetailMapTextureId;
    int TerrainColorTextureId;
    int VolumetricFlowMapTextureId;
    int TwoDimensionalFlowMapTextureId;
    int VolumetricColorMapTextureId;
    int FlowMapNoiseTextureId;
    int TwoDimensionalNormalMapTextureId;
    int DetailSelectorTextureId;
    int LinearRepeatSamplerId;
} Layer;
layout(set = 2, binding = 1) uniform DynamicLayerData
{
    mat4 WorldToCloud;
} LayerFrame;
layout(set = 3, binding = 0) uniform sampler2DArray TransmittanceLut;

vec3 Transmittance(float radius, float mu)
{
    return texture(TransmittanceLut, vec3(TransmittanceUv(radius, mu), Atmosphere.AtmosphereLutLayer)).rgb;
}

void main()
{
    ivec2 pixel = ivec2(gl_GlobalInvocationID.xy);
    if (any(greaterThanEqual(pixel, Global.ScreenSize)))
        return;

    vec3 direction = ViewRayDirection(vec2(pixel) + 0.5);
    vec3 origin = -PlanetPosition();
    float cameraRadius = length(origin);
    float radius = 0.5 * (Layer.BottomRadius + Layer.TopRadius);
    vec2 shell = RaySphere(origin, direction, radius);
    float distance = cameraRadius > radius ? shell.x : shell.y;
    if (shell.x > shell.y || distance <= 0.0)
        return;
    vec2 ground = RaySphere(origin, direction, Atmosphere.BottomRadius);
    if (ground.x <= ground.y && ground.x > 0.0 && ground.x < distance)
        return;
    float depth = texelFetch(SceneDepth, pixel, 0).r;
    if (depth > 0.0)
    {
        vec2 ndc = (vec2(pixel) + 0.5) / vec2(Global.ScreenSize) * 2.0 - 1.0;
        vec4 viewPoint = Global.InverseProjection * vec4(ndc, depth, 1.0);
        if (length(viewPoint.xyz / viewPoint.w) < distance)
            return;
    }

    vec3 normal = normalize(origin + direction * distance);
    vec3 around = normalize((LayerFrame.WorldToCloud * vec4(direction * distance, 1.0)).xyz);
    vec2 uv = vec2(atan(around.y, around.x) / (2.0 * PI) + 0.5, acos(clamp(around.z, -1.0, 1.0)) / PI);
    vec4 texel = texture(sampler2D(BindlessTextures[nonuniformEXT(Layer.TwoDimensionalColorTextureId)],
        BindlessSamplers[nonuniformEXT(Layer.LinearRepeatSamplerId)]), uv);
    float coverage = Layer.TwoDimensionalColorSingleChannel != 0 ? texel.r : texel.a;
    vec3 color = (Layer.TwoDimensionalColorMapAlphaOnly != 0 || Layer.TwoDimensionalColorSingleChannel != 0 ? vec3(1.0) : texel.rgb)
        * vec3((Layer.TwoDimensionalCloudColor >> 24) & 255u, (Layer.TwoDimensionalCloudColor >> 16) & 255u, (Layer.TwoDimensionalCloudColor >> 8) & 255u) / 255.0;

    float cosine = dot(normal, SunDirection());
    vec3 light = color * Transmittance(radius, cosine) * mix(1.0, max(cosine, 0.0), Layer.TwoDimensionalCloudLambertian) * SUN_ILLUMINANCE / PI;
    // The air between the shell and the camera: from above, what the way out from the shell
    // keeps less what lies beyond the camera; from below, the camera's way up less the shell's.
    vec3 seen;
    float back = dot(normal, -direction);
    if (back > 0.0)
        seen = Transmittance(radius, back) / max(cameraRadius < Atmosphere.TopRadius ? Transmittance(cameraRadius, dot(origin, -direction) / cameraRadius) : vec3(1.0), vec3(1e-6));
    else
        seen = Transmittance(cameraRadius, dot(origin, direction) / cameraRadius) / max(Transmittance(radius, -back), vec3(1e-6));
    vec3 cover = coverage * clamp(seen, 0.0, 1.0);

    vec4 scene = imageLoad(Scene, pixel);
    imageStore(Scene, pixel, vec4(scene.rgb * (1.0 - cover) + light * cover, scene.a));
}
