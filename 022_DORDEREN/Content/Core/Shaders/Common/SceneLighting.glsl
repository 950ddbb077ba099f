// The scene's light on a surface, in its plainest form: the Sun from its direction (the global
// bindings' SunDirection, whose w is 0 while the camera's nearby body hides it) where the cascaded
// shadow map sees it, the viewport's forward lights (each with a distance and a spot falloff) and a
// faint ambient term, all of it times the ambient occlusion. Positions and normals are relative to
// the camera (ego space). The including shader defines CASCADE_SET (CascadedShadowSystem's set),
// BINDLESS_SET (the texture set whose handles the cascades give) and AO_SET
// (AmbientOcclusionRenderer's set), and includes Global.glsl.
#include "Cascades.glsl"
layout(set = BINDLESS_SET, binding = 0) uniform texture2DArray BindlessTextureArrays[];
layout(set = BINDLESS_SET, binding = 1) uniform sampler BindlessSamplers[];
layout(set = AO_SET, binding = 0) uniform sampler2D ambientOcclusion;
// CascadedShadowSystem.Filter: 0 one sample, else the 3x3 texels around it.
layout(constant_id = 10) const int CASCADE_FILTER = 2;

const float AMBIENT = 0.05;
const float SUN_INTENSITY = 1.2;

// The depth the cascaded shadow map holds at a point of a cascade's layer.
float ShadowMapDepth(vec3 uvLayer)
{
    return texture(sampler2DArray(BindlessTextureArrays[Shadow.TextureHandle], BindlessSamplers[Shadow.PointSamplerHandle]), uvLayer).r;
}

// How much of the Sun reaches the point: 0 where a nearer surface in the first cascade that holds
// it covers it, 1 elsewhere (and outside every cascade).
float CascadeShadow(vec3 position, vec3 normal)
{
    for (int i = 0; i < Shadow.CascadeCount; i++)
    {
        Cascade cascade = Shadow.Cascades[i];
        vec3 offset = normal * min(Shadow.NormalBias * cascade.TexelWorldSize, Shadow.NormalBiasWorldCap);
        vec4 clip = cascade.ViewProj * vec4(position + offset, 1.0);
        vec3 ndc = clip.xyz / clip.w;
        vec2 uv = ndc.xy * 0.5 + 0.5;
        if (any(lessThan(uv, vec2(0.0))) || any(greaterThan(uv, vec2(1.0))) || ndc.z < 0.0 || ndc.z > 1.0)
            continue;
        float depth = ndc.z - Shadow.ConstBias * cascade.TexelWorldSize * cascade.InvDepthRange;
        int reach = CASCADE_FILTER == 0 ? 0 : 1;
        float lit = 0.0;
        for (int y = -reach; y <= reach; y++)
            for (int x = -reach; x <= reach; x++)
                lit += depth <= ShadowMapDepth(vec3(uv + vec2(x, y) * Shadow.InvTextureSize, i)) ? 1.0 : 0.0;
        return lit / float((2 * reach + 1) * (2 * reach + 1));
    }
    return 1.0;
}

// The forward lights' light on the point: range falloff squared, times the spot cone's.
vec3 ForwardLights(vec3 position, vec3 normal)
{
    vec3 light = vec3(0.0);
    for (int i = 0; i < Global.ForwardLightCount; i++)
    {
        vec4 positionRange = Global.ForwardLightPositionRange[i];
        vec4 colorSpotOffset = Global.ForwardLightColorSpotOffset[i];
        vec4 directionSpotScale = Global.ForwardLightDirectionSpotScale[i];
        vec3 toLight = positionRange.xyz - position;
        float distance = length(toLight);
        vec3 direction = toLight / max(distance, 1e-4);
        float falloff = clamp(1.0 - distance / positionRange.w, 0.0, 1.0);
        float spot = clamp(dot(-direction, directionSpotScale.xyz) * directionSpotScale.w + colorSpotOffset.w, 0.0, 1.0);
        light += colorSpotOffset.rgb * falloff * falloff * spot * max(dot(normal, direction), 0.0);
    }
    return light;
}

// The colour of a surface of the given albedo; the Sun only when sunEnabled (not in the editor).
vec3 SceneLit(vec3 albedo, vec3 normal, vec3 position, bool sunEnabled)
{
    vec3 sunDirection = Global.SunDirection.xyz;
    float sun = sunEnabled ? Global.SunDirection.w * max(dot(normal, sunDirection), 0.0) : 0.0;
    if (sun > 0.0)
        sun *= CascadeShadow(position, normal);
    // The occlusion is the main viewport's, as large as its frame; other viewports (and the white
    // stand-in while it is off) take none.
    bool mainFrame = all(equal(textureSize(ambientOcclusion, 0), Global.ScreenSize));
    float occlusion = mainFrame ? texelFetch(ambientOcclusion, ivec2(gl_FragCoord.xy), 0).r : 1.0;
    return albedo * (AMBIENT + SUN_INTENSITY * sun + ForwardLights(position, normal)) * occlusion;
}
