// One planet's atmosphere (AtmosphereRenderer's AtmosphereData, a dynamic uniform block in set
// ATMOSPHERE_SET), its air's extinction at an altitude, ray and sphere, the Sun, and the two LUTs'
// mappings. Positions are relative to the planet's centre, in the camera's (ego) axes. The Sun
// stands at the ecliptic origin, so from the camera it is at -Global.CameraPosition;
// SUN_ILLUMINANCE is its light in the scene's HDR units.
// The transmittance LUT (TransmittanceLutCompute): the light left of a ray from radius r at cosine
// mu to the zenith up to the atmosphere's top, 0 where the planet blocks it; u is mu, v the height
// between the bottom and top radii.
// The sky LUT (SkyLutCompute), seen from the camera: the sunlight scattered towards it along each
// direction through the air (rgb) and what is left of the light behind (the second image's rg and
// the first's a for red), up to the ground. v is the angle from the zenith, squeezed towards the
// ground's horizon from above (v < 0.5) and below; u the square root of the azimuth from the
// Sun's, over pi (the sky is symmetric about the Sun's plane).
layout(set = ATMOSPHERE_SET, binding = 0) uniform AtmosphereData
{
    vec4 RayleighCoefficientsAndScaleHeight;
    vec4 MieCoefficientsAndScaleHeight;
    vec4 PlanetPositionAndPackedScreenStartCoords;
    vec4 MiePhaseFunctionAsymmetry;
    vec4 OzoneCoefficientsAndAltitude;
    vec4 Aurora[6];
    float MieAbsorptionMultiplier;
    float BottomRadius;
    float TopRadius;
    float PlanetRadius;
    float OzoneExtent;
    float DistancePrecisionThreshold;
    float VolumetricShadowsOpacity;
    float AuroraPhase;
    int DistantPlanet;
    int AtmosphereLutLayer;
    int VolumetricShadowsUseFlip;
    int AuroraFrameParity;
} Atmosphere;

const float PI = 3.14159265;
const float SUN_ILLUMINANCE = 10.0;

// Rayleigh and Mie scattering per metre at a height above the bottom radius.
vec3 RayleighScattering(float height)
{
    return Atmosphere.RayleighCoefficientsAndScaleHeight.xyz * exp(-height / Atmosphere.RayleighCoefficientsAndScaleHeight.w);
}

vec3 MieScattering(float height)
{
    return Atmosphere.MieCoefficientsAndScaleHeight.xyz * exp(-height / Atmosphere.MieCoefficientsAndScaleHeight.w);
}

// Scattering and absorption together: Mie absorbs a share of its scattering, ozone in a layer
// falling off linearly over OzoneExtent either side of its altitude.
vec3 Extinction(float height)
{
    float ozone = max(0.0, 1.0 - abs(height - Atmosphere.OzoneCoefficientsAndAltitude.w) / max(Atmosphere.OzoneExtent, 1.0));
    return RayleighScattering(height) + MieScattering(height) * Atmosphere.MieAbsorptionMultiplier
        + Atmosphere.OzoneCoefficientsAndAltitude.xyz * ozone;
}

// Where a ray from origin (relative to the sphere's centre) along a unit direction enters and
// leaves the sphere; x > y when it misses.
vec2 RaySphere(vec3 origin, vec3 direction, float radius)
{
    float along = dot(origin, direction);
    vec3 across = origin - along * direction;
    float halfChord = radius * radius - dot(across, across);
    if (halfChord < 0.0)
        return vec2(1.0, -1.0);
    halfChord = sqrt(halfChord);
    return vec2(-along - halfChord, -along + halfChord);
}

// The stretch of a ray from origin that runs through the air, up to the ground; false when none.
bool AirSpan(vec3 origin, vec3 direction, out float near, out float far)
{
    vec2 shell = RaySphere(origin, direction, Atmosphere.TopRadius);
    near = max(shell.x, 0.0);
    far = shell.y;
    vec2 ground = RaySphere(origin, direction, Atmosphere.BottomRadius);
    if (ground.x <= ground.y && ground.x > 0.0)
        far = min(far, ground.x);
    return shell.x <= shell.y && far > near;
}

float RayleighPhase(float cosine)
{
    return 3.0 / (16.0 * PI) * (1.0 + cosine * cosine);
}

// Cornette-Shanks, asymmetry g.
float MiePhase(float cosine, float g)
{
    float g2 = g * g;
    return 3.0 / (8.0 * PI) * (1.0 - g2) * (1.0 + cosine * cosine) / ((2.0 + g2) * pow(max(1.0 + g2 - 2.0 * g * cosine, 1e-4), 1.5));
}

vec3 PlanetPosition()
{
    return Atmosphere.PlanetPositionAndPackedScreenStartCoords.xyz;
}

vec3 SunDirection()
{
    return normalize(-Global.CameraPosition.xyz - PlanetPosition());
}

vec2 TransmittanceUv(float radius, float mu)
{
    return vec2(mu * 0.5 + 0.5, clamp((radius - Atmosphere.BottomRadius) / (Atmosphere.TopRadius - Atmosphere.BottomRadius), 0.0, 1.0));
}

// The sky LUT's directions: the camera's zenith, and the Sun's azimuth round it.
void SkyFrame(out vec3 up, out vec3 sunward, out vec3 side)
{
    up = normalize(-PlanetPosition());
    vec3 sun = SunDirection() - up * dot(SunDirection(), up);
    sunward = dot(sun, sun) > 1e-8 ? normalize(sun) : normalize(cross(up, abs(up.z) < 0.9 ? vec3(0.0, 0.0, 1.0) : vec3(1.0, 0.0, 0.0)));
    side = cross(up, sunward);
}

// The horizon's angle from the zenith and the ground's angular radius seen from the camera.
vec2 SkyHorizon()
{
    float radius = max(length(PlanetPosition()), Atmosphere.BottomRadius + 1.0);
    float ground = asin(Atmosphere.BottomRadius / radius);
    return vec2(PI - ground, ground);
}

vec2 SkyUv(vec3 direction)
{
    vec3 up, sunward, side;
    SkyFrame(up, sunward, side);
    vec2 horizon = SkyHorizon();
    float zenith = acos(clamp(dot(direction, up), -1.0, 1.0));
    float v = zenith < horizon.x
        ? 0.5 * (1.0 - sqrt(max(1.0 - zenith / horizon.x, 0.0)))
        : 0.5 + 0.5 * sqrt(min((zenith - horizon.x) / horizon.y, 1.0));
    vec3 across = direction - up * dot(direction, up);
    float azimuth = dot(across, across) > 1e-12 ? acos(clamp(dot(normalize(across), sunward), -1.0, 1.0)) : 0.0;
    return vec2(sqrt(azimuth / PI), v);
}

vec3 SkyDirection(vec2 uv)
{
    vec3 up, sunward, side;
    SkyFrame(up, sunward, side);
    vec2 horizon = SkyHorizon();
    float zenith = uv.y < 0.5
        ? horizon.x * (1.0 - (1.0 - 2.0 * uv.y) * (1.0 - 2.0 * uv.y))
        : horizon.x + horizon.y * (2.0 * uv.y - 1.0) * (2.0 * uv.y - 1.0);
    float azimuth = uv.x * uv.x * PI;
    return up * cos(zenith) + sin(zenith) * (sunward * cos(azimuth) + side * sin(azimuth));
}

// Single scattering of the Sun's light along a ray between two distances from the origin (the
// light added, in units of SUN_ILLUMINANCE) and the transmittance over it.
void MarchSky(vec3 origin, vec3 direction, float near, float far, int steps, sampler2DArray transmittanceLut,
    out vec3 light, out vec3 transmittance)
{
    vec3 sun = SunDirection();
    float cosine = dot(direction, sun);
    float rayleighPhase = RayleighPhase(cosine);
    float miePhase = MiePhase(cosine, Atmosphere.MiePhaseFunctionAsymmetry.x);
    float step = (far - near) / float(steps);
    transmittance = vec3(1.0);
    light = vec3(0.0);
    for (int i = 0; i < steps; i++)
    {
        vec3 position = origin + direction * (near + (float(i) + 0.5) * step);
        float radius = length(position);
        float height = radius - Atmosphere.BottomRadius;
        vec3 extinction = max(Extinction(height), vec3(1e-12));
        vec3 sunlight = texture(transmittanceLut, vec3(TransmittanceUv(radius, dot(position, sun) / radius), Atmosphere.AtmosphereLutLayer)).rgb;
        vec3 scattered = sunlight * (RayleighScattering(height) * rayleighPhase + MieScattering(height) * miePhase);
        vec3 stepTransmittance = exp(-extinction * step);
        // The step's scattering integrated against its own extinction.
        light += transmittance * scattered * (1.0 - stepTransmittance) / extinction;
        transmittance *= stepTransmittance;
    }
}
