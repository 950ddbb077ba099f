#version 460
#extension GL_GOOGLE_include_directive : require
#include "GaussianBloom.glsl"

// BloomRenderer's first pass: the scene's light above BlurThreshold blurred vertically into the
// blur image.
void main()
{
    ivec2 texel = ivec2(gl_GlobalInvocationID.xy);
    if (any(greaterThanEqual(texel, imageSize(Scene))))
        return;
    imageStore(Blur, texel, vec4(Blurred(texel, ivec2(0, 1), true), 1.0));
}
