// One belt volume (RadiationBeltVolumeData).
layout(push_constant) uniform RadiationBeltVolume
{
    vec4 CenterEgoBoundRadius;
    vec4 MagXBodyRadius;
    vec4 MagYDipoleOffset;
    vec4 LossBandDecades;
    vec4 BeltL;
    vec4 BeltWidth;
    vec4 BeltPeak;
    vec4 SolarWind;
} Volume;
