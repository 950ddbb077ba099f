#version 460
#extension GL_GOOGLE_include_directive : require
#include "TransparenciesMsaa.glsl"

// Added over the scene: the transparencies' own colour.
void main()
{
    outColor = texelFetch(transparenciesColor, ivec2(gl_FragCoord.xy), gl_SampleID);
}
