// The ocean's sets, as OceanRenderer's pipeline layout orders them: 0 the global camera block, 1
// the maps every ocean shares (the screen copies, then per FFT cascade the displacement, slope and
// shading maps), 2 the body's ocean (its height map, colour and wind textures, its static block and
// this frame's block), 3 the atmosphere's LUTs, 4 the bindless textures, 5 the cloud shadows, 6 the
// atmosphere's data. Positions are relative to the camera (ego).
#include "../Common/Global.glsl"

const int CASCADE_COUNT = 5;
// OceanFFT's cascades: 2 m across, each 14 times the one before.
const float SMALLEST_CASCADE_SIZE = 2.0;
const float CASCADE_SCALE_FACTOR = 14.0;

layout(set = 1, binding = 2) uniform sampler2D Displacements[CASCADE_COUNT];
layout(set = 1, binding = 3) uniform sampler2D Slopes[CASCADE_COUNT];

layout(set = 2, binding = 3) uniform StaticOceanData
{
    float OceanRadius;
    float OceanLevel;
    uint Color;
    float TransparencyDepth;
    float TessellationEdgeLengthPixels;
    float TessellationRangeMeters;
    float TerrainMinHeight;
    float TerrainMaxHeight;
    float FoamAmount;
    int WaveCount;
    float WaveAmplitude;
    float Wavelength;
    float WaveSpeed;
    float AmplitudePersistence;
    float WavelengthPersistence;
    float SpeedPersistence;
} Ocean;

// The mesh's matrix (its unit sphere, shifted by one along +Z, to the body's mean radius around
// its centre), the wave frame under the camera (normal and time, tangent, bitangent) and each
// cascade's offset in it.
layout(set = 2, binding = 4) uniform DynamicOceanData
{
    mat4 WorldToPlanet;
    mat4 BillboardMatrix;
    vec4 FrameNormalAndTime;
    vec4 FrameTangent;
    vec4 FrameBitangent;
    vec4 CascadeData[CASCADE_COUNT];
} Frame;

vec3 PlanetCentre()
{
    return (Frame.BillboardMatrix * vec4(0.0, 0.0, 1.0, 1.0)).xyz;
}

// The cascade's texture coordinates at a point of the surface, in metres along the wave frame.
vec2 CascadeUv(vec2 planar, int cascade)
{
    return planar / (SMALLEST_CASCADE_SIZE * pow(CASCADE_SCALE_FACTOR, float(cascade))) + Frame.CascadeData[cascade].xy;
}

vec2 PlanarPosition(vec3 up)
{
    return vec2(dot(up, Frame.FrameTangent.xyz), dot(up, Frame.FrameBitangent.xyz)) * Ocean.OceanRadius;
}

// A mesh position on the sphere of the body's mean radius.
vec3 OnSphere(vec4 meshPosition)
{
    return (Frame.BillboardMatrix * vec4(meshPosition.xyz, 1.0)).xyz;
}

// A point of the mean radius's sphere on the ocean's surface: sea level along its direction from
// the body's centre, moved by the waves' displacement, which fades out from a tenth of the radius
// away to twice that (as OceanRenderer's height queries). w is the wave's height. Beyond 10 km
// the point is lifted by a hundredth of its distance past that, up to 15 km, so the mesh's coarse
// triangles (chords, under the sphere) still cover its outline; OceanFrag puts those pixels back
// on the sphere.
vec4 OceanSurface(vec3 onSphere)
{
    vec3 up = normalize(onSphere - PlanetCentre());
    vec3 position = onSphere + up * Ocean.OceanLevel;
    float nearRange = 0.1 * Ocean.OceanRadius;
    float fade = 1.0 - clamp(length(position) / nearRange - 1.0, 0.0, 1.0);
    vec3 displacement = vec3(0.0);
    if (fade > 0.0)
    {
        vec2 planar = PlanarPosition(up);
        for (int i = 0; i < CASCADE_COUNT; i++)
            displacement += textureLod(Displacements[i], CascadeUv(planar, i), 0.0).xyz;
        displacement *= fade;
    }
    position += Frame.FrameTangent.xyz * displacement.x + Frame.FrameBitangent.xyz * displacement.y + up * displacement.z;
    position += up * clamp((length(position) - 10000.0) * 0.01, 0.0, 15000.0);
    return vec4(position, displacement.z);
}
