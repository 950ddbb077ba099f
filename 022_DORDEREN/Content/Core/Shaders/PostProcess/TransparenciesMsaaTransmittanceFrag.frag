#version 460
#extension GL_GOOGLE_include_directive : require
#include "TransparenciesMsaa.glsl"

// Multiplied over the scene: what the transparencies let through.
void main()
{
    outColor = texelFetch(transparenciesTransmittance, ivec2(gl_FragCoord.xy), gl_SampleID);
}
